using System;
using System.Web.Services.Protocols;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1;

namespace MPKICrypto
{
    using System;
    using System.Linq;
    using System.Security.Cryptography.X509Certificates;

    using iTextSharp.text.pdf.security;

	using Org.BouncyCastle.Asn1;
	using Org.BouncyCastle.Asn1.Cms;
	using Org.BouncyCastle.Asn1.CryptoPro;
	using Org.BouncyCastle.Asn1.Nist;
	using Org.BouncyCastle.Asn1.X509;
	using Org.BouncyCastle.Cms;
	using Org.BouncyCastle.Crypto;
	using Org.BouncyCastle.Crypto.Digests;
	using Org.BouncyCastle.Crypto.Encodings;
	using Org.BouncyCastle.Crypto.Engines;
	using Org.BouncyCastle.Math;
	using Org.BouncyCastle.Security;
	using Org.BouncyCastle.X509;
    using System.Net.Security;


    /// <summary>
    /// Provides an implementation of
    /// <see cref="IExternalSignature"/> for signing using
    /// the mobile signature service.
    /// </summary>
    /// <remarks>
    /// The DER encoded DigestInfo of the message is sent to the service for a PKCS1 signature.
    /// </remarks>
    public class MSSP_Signature : IExternalSignature
    {
        private string hashAlgorithm;
        private string encryptionAlgorithm;
        private string requestedMessage;
        private string phoneNumber;

        private MSSP_API MSSP_API;

        private X509Certificate2 signerCert;

        /// <summary>
        /// Construct a signature.  The Hash algorithm is 
        /// parsed as an OID using <see cref="DigestAlgorithms.GetDigest(string)"/> 
        /// and store the encryption algorithm for retrieval.
        /// </summary>
        /// <param name="phoneNumber">Phone number, EG 01012345678</param>
        /// <param name="api">The authenticating <code>MSSP_API</code> object</param>
        /// <param name="messageToBeDisplayed">Message displayed on the controlling phone</param>
        /// <param name="signerCert">The signing certificate.</param>
        /// <param name="hashAlgorithm">
        /// the Hash algorithm name.
        /// </param>
        public MSSP_Signature(string phoneNumber, MSSP_API api, string messageToBeDisplayed, X509Certificate2 signerCert, string hashAlgorithm)
        {
            requestedMessage = messageToBeDisplayed;
            this.phoneNumber = phoneNumber;
            this.signerCert = signerCert;
            // The name is mapped to an OID and back, so an alias is normalised to the library's
            // canonical digest name.
            this.hashAlgorithm = DigestAlgorithms.GetDigest(DigestAlgorithms.GetAllowedDigests(hashAlgorithm));
            // The key algorithm is fixed whatever digest was chosen; iTextSharp takes its bare name.
            this.encryptionAlgorithm = "RSA";
            this.MSSP_API = api;
        }

        /// <summary>
        /// Return the Hash algorithm used in the construction of the
        /// signature.
        /// </summary>
        /// <returns><code>hashAlgorithm</code></returns>
        public virtual string GetHashAlgorithm()
        {
            return this.hashAlgorithm;
        }

        /// <summary>
        /// Return the Encryption Algorithm.  
        /// </summary>
        /// <returns><c>RSA</c></returns>
        public virtual string GetEncryptionAlgorithm()
        {
            return this.encryptionAlgorithm;
        }

        /// <summary>
        /// Human Comparison String algorithm.  
        /// Applies a SHA256 hash to the input byte array and reads the last two
        /// and the first two bytes of the result as numbers.  From each, the last
        /// <code>vcLen</code> / 2 digits are taken and concatenated.
        /// </summary>
        /// <param name="documentHash">Hash Digest of the document, digested again internally</param>
        /// <param name="vcLen">Character Length of the HCS</param>
        /// <returns>Human Comparison String</returns>
        public static string calculateVC(byte[] documentHash, int vcLen)
        {
            // An odd length is rejected because each of the two numbers contributes half the
            // digits.
            if (vcLen % 2 != 0)
               throw new Exception("VC length must be an even number!");
                 
            // The minimum keeps at least three digits from each number.
            if (vcLen < 6)
                throw new System.Exception("VC length must be at least 6!");

            // The input is hashed again with SHA-256 whatever digest produced it; a null input
            // throws here.
            Sha256Digest digest = new Sha256Digest();
            byte[] hash = new byte[digest.GetDigestSize()];   
            digest.BlockUpdate(documentHash, 0, documentHash.Length);
            digest.DoFinal(hash, 0);
            int suffixLen = 2;
            int lastPosition = hash.Length - suffixLen;
            // BitConverter uses machine byte order, so on little-endian hardware bytes 0x12, 0x34
            // give 0x3412.
            short num = System.BitConverter.ToInt16(new byte[] { hash[lastPosition], hash[lastPosition + 1] }, 0);

            short num2 = System.BitConverter.ToInt16(new byte[] { hash[0], hash[1] }, 0);

            // The mask turns the signed short into 0 to 65535, so negative values do not add a
            // minus sign.
            int intValue = num & 0xffff;
            int intValue2 = num2 & 0xffff;

            string result = intValue.ToString();
            string result2 = intValue2.ToString();

            // Each number is padded with zeros on the left before taking the last vcLen/2
            // characters, so the result is right-aligned; for vcLen 6, 7 gives "007", 42 gives
            // "042" and 65535 gives "535".
            result = result.PadLeft(vcLen / 2, '0');
            result2 = result2.PadLeft(vcLen / 2, '0');
            return result.Substring(result.Length - (vcLen / 2)) + result2.Substring(result2.Length - (vcLen / 2));
        }

        /// <summary>
        /// Blocks until the signature is returned by the service.
        /// </summary>
        /// <param name="message">document hash to be signed.</param>
        /// <returns>PKCS1-Padded signature, returned from URL Endpoint in 'SOAP'</returns>
        public virtual byte[] Sign(byte[] message)
        {
            // The stored name is converted back to its OID so that the digest and the DigestInfo
            // use the same algorithm.
            DerObjectIdentifier objectIdentifier = new DerObjectIdentifier(DigestAlgorithms.GetAllowedDigests(this.hashAlgorithm));

            // The NULL parameter matches the usual DER form of a PKCS1 DigestInfo.
            AlgorithmIdentifier digestAlgorithmIdentifier = new AlgorithmIdentifier(objectIdentifier, DerNull.Instance);

            IDigest digest = DigestUtilities.GetDigest(objectIdentifier);
            byte[] hash = new byte[digest.GetDigestSize()];

            // The incoming message is hashed here, so the service gets a digest and not the
            // message itself.
            digest.BlockUpdate(message, 0, message.Length);

            digest.DoFinal(hash, 0);

            DigestInfo digestInfo = new DigestInfo(digestAlgorithmIdentifier, hash);
            byte[] derEncoded = digestInfo.GetDerEncoded();


            // The service gets the DER DigestInfo, not the raw digest, so its PKCS1 signature
            // covers the algorithm identifier as well.
            return this.MSSP_API.Sign(this.phoneNumber, this.requestedMessage, derEncoded);
        }


    }
}
