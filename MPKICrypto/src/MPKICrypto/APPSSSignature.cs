/*
 * Two iTextSharp external-signature adapters that hand PDF signing to a remote service reached
 * through AP_API, identified by a phone number and a prompt shown to the signer. This one passes
 * the bytes iTextSharp gives it straight to the PSS endpoint without hashing them locally. The
 * constructor fixes the digest name and key algorithm that iTextSharp reads back when it builds
 * the signature container.
 */
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace MPKICrypto
{
    public class APPSSSignature : IExternalSignature
    {
        private string digestName;
        private string encryptionName;
        private String phoneNumber;
        private String messageToBeDisplayed;
        private X509Certificate2 signerCert;
        public APPSSSignature(String phoneNumber, String messageToBeDisplayed, X509Certificate2 signerCert, String hashAlgorithm)
        {
            this.messageToBeDisplayed = messageToBeDisplayed;
            this.phoneNumber = phoneNumber;
            this.signerCert = signerCert;
            // GetAllowedDigests maps the caller's name to its OID and GetDigest maps that OID back
            // to iTextSharp's canonical name, so spellings such as "SHA256" and "SHA-256" end up
            // as one name.
            digestName = DigestAlgorithms.GetDigest(DigestAlgorithms.GetAllowedDigests(hashAlgorithm));
            // iTextSharp takes the bare key algorithm name for the signature algorithm entry.
            encryptionName = "RSA";
        }
        private static bool CustomCertificateValidation(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors error)
        {
            return true;
        }
        /// <summary>
        /// Returns whatever the PSS endpoint sends back, unchanged; a service failure comes out as
        /// the exception thrown by AP_API.SignPSS.
        /// </summary>
        public virtual byte[] Sign(byte[] message)
        {
            byte[] sign = new AP_API().SignPSS(phoneNumber, messageToBeDisplayed, message);
            return sign;
        }
        public virtual String GetHashAlgorithm()
        {
            return digestName;
        }
        public virtual String GetEncryptionAlgorithm()
        {
            return encryptionName;
        }
    }
}
