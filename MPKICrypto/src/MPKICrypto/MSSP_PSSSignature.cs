using System.Security.Cryptography.X509Certificates;
using iTextSharp.text.pdf.security;

namespace MPKICrypto
{
    /// <summary>
    /// Provides an implementation of
    /// <see cref="IExternalSignature"/> that passes the message to
    /// <see cref="MSSP_API.SignPSS"/>.
    /// </summary>
    internal class MSSP_PSSSignature : IExternalSignature
    {
        private string hashAlgorithm;
        private string encryptionAlgorithm;
        private string phoneNumber;
        private string requestedMessage;
        private X509Certificate2 signerCert;
        private MSSP_API MSSP_API;

        /// <summary>
        /// Construct a signature.
        /// </summary>
        /// <param name="phoneNumber">Phone number of the user.</param>
        /// <param name="api">The authenticating <code>MSSP_API</code> object</param>
        /// <param name="messageToBeDisplayed">Message displayed on the controlling phone</param>
        /// <param name="signerCert">The signing certificate.</param>
        /// <param name="hashAlgorithm">the Hash algorithm name.</param>
        public MSSP_PSSSignature(string phoneNumber, MSSP_API api, string messageToBeDisplayed, X509Certificate2 signerCert, string hashAlgorithm)
        {
            this.requestedMessage = messageToBeDisplayed;
            this.phoneNumber = phoneNumber;
            this.signerCert = signerCert;
            this.hashAlgorithm = DigestAlgorithms.GetDigest(DigestAlgorithms.GetAllowedDigests(hashAlgorithm));
            // iTextSharp takes the bare key algorithm name.
            this.encryptionAlgorithm = "RSA";
            this.MSSP_API = api;
        }

        /// <summary>
        /// Sends the message to the service, blocking until the signature is returned.
        /// </summary>
        /// <param name="message">Data to be signed.</param>
        /// <returns>The signature returned by the service.</returns>
        public virtual byte[] Sign(byte[] message)
        {
            // The message is passed on unchanged; no digest or DigestInfo is built here, unlike
            // MSSP_Signature.
            return this.MSSP_API.SignPSS(this.phoneNumber, this.requestedMessage, message);
        }

        /// <summary>
        /// Return the Hash algorithm.
        /// </summary>
        public virtual string GetHashAlgorithm()
        {
            return this.hashAlgorithm;
        }

        /// <summary>
        /// Return the Encryption Algorithm.
        /// </summary>
        public virtual string GetEncryptionAlgorithm()
        {
            return this.encryptionAlgorithm;
        }
    }
}
