/*
 * Adapts iTextSharp's external signing to a remote PKCS#1 v1.5 signer. Sign hashes the bytes
 * iTextSharp supplies, wraps the hash in a DER DigestInfo and sends that encoding to AP_API.Sign.
 * The digest name fixed in the constructor is used both for the local hash and for what
 * GetHashAlgorithm reports, so the two stay in step.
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
    public class APSignature : IExternalSignature
    {
        private string digestName;
        private string encryptionName;
        private String phoneNumber;
        private String messageToBeDisplayed;
        private X509Certificate2 signerCert;
        public APSignature(String phoneNumber, String messageToBeDisplayed, X509Certificate2 signerCert, String hashAlgorithm)
        {
            this.messageToBeDisplayed = messageToBeDisplayed;
            this.phoneNumber = phoneNumber;
            this.signerCert = signerCert;
            // The same name-to-OID-to-name round trip normalises the digest name that
            // GetHashAlgorithm later reports.
            digestName = DigestAlgorithms.GetDigest(DigestAlgorithms.GetAllowedDigests(hashAlgorithm));
            encryptionName = "RSA";
        }
        private static bool CustomCertificateValidation(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors error)
        {
            return true;
        }
        /// <summary>
        /// With SHA-256 the hash is 32 bytes and the DigestInfo wraps it as a sequence of the
        /// algorithm identifier and an octet string; the remote side gets this whole encoding, not
        /// the bare hash.
        /// </summary>
        public virtual byte[] Sign(byte[] message)
        {
            // Turns the stored canonical name back into its OID string, the form
            // DerObjectIdentifier needs.
            DerObjectIdentifier objectIdentifier = new DerObjectIdentifier(DigestAlgorithms.GetAllowedDigests(digestName));
            // DerNull is the explicit NULL parameter placed in the algorithm identifier alongside
            // the digest OID.
            AlgorithmIdentifier algorithmIdentifier = new AlgorithmIdentifier(objectIdentifier, DerNull.Instance);
            IDigest digest = DigestUtilities.GetDigest(objectIdentifier);
            Byte[] hash = new byte[digest.GetDigestSize()];
            digest.BlockUpdate(message, 0, message.Length);
            digest.DoFinal(hash, 0);
            DigestInfo digestInfo = new DigestInfo(algorithmIdentifier, hash);
            byte[] plainDigest = digestInfo.GetDerEncoded();
            byte[] sign = new AP_API().Sign(phoneNumber, messageToBeDisplayed, plainDigest);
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
