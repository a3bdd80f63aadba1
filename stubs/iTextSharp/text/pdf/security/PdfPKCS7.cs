// Stands in for iTextSharp 5.5: PdfPKCS7, for external signing and for verifying, handing on to
// iTextSharp.LGPLv2.Core's PdfPkcs7.
extern alias lgpl;
using System;
using System.Collections.Generic;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Tsp;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;
using LP = lgpl::iTextSharp.text.pdf;
using LS = lgpl::iTextSharp.text.pdf.security;

namespace iTextSharp.text.pdf.security
{
    public class PdfPKCS7
    {
        private readonly LP.PdfPkcs7 inner;

        internal PdfPKCS7(LP.PdfPkcs7 inner) { this.inner = inner; }

        /// <summary>
        /// For external signing only: privKey is not used (the project passes null); the signature
        /// comes later through SetExternalDigest.
        /// </summary>
        public PdfPKCS7(ICipherParameters privKey, ICollection<X509Certificate> certChain, string hashAlgorithm, bool hasRSAdata)
        {
            inner = new LP.PdfPkcs7(certChain, hashAlgorithm, hasRSAdata);
        }

        internal static LS.CryptoStandard Map(CryptoStandard sigtype)
        {
            return sigtype == CryptoStandard.CADES ? LS.CryptoStandard.Cades : LS.CryptoStandard.Cms;
        }

        /// <summary>The DER signed attributes over the document digest; these are what gets signed.</summary>
        public byte[] getAuthenticatedAttributeBytes(byte[] secondDigest, byte[] ocsp, ICollection<byte[]> crlBytes, CryptoStandard sigtype)
        {
            return inner.GetAuthenticatedAttributeBytes(secondDigest, ocsp, crlBytes, Map(sigtype));
        }

        /// <summary>
        /// Sets the signature made outside. Any encryption name with RSA in it ("RSA",
        /// "SHA256WithRSA", "SHA256withRSA") is taken as RSA PKCS#1 v1.5.
        /// </summary>
        public void SetExternalDigest(byte[] digest, byte[] RSAdata, string digestEncryptionAlgorithm)
        {
            string alg = digestEncryptionAlgorithm;
            if (alg != null && alg.IndexOf("RSA", StringComparison.OrdinalIgnoreCase) >= 0) alg = "RSA";
            inner.SetExternalDigest(digest, RSAdata, alg);
        }

        public byte[] GetEncodedPKCS7(byte[] secondDigest, ITSAClient tsaClient, byte[] ocsp, ICollection<byte[]> crlBytes, CryptoStandard sigtype)
        {
            return inner.GetEncodedPkcs7(secondDigest, tsaClient == null ? null : new TsaClientAdapter(tsaClient), ocsp, crlBytes, Map(sigtype));
        }

        /// <summary>Integrity: false when the signed bytes or the signed attributes changed.</summary>
        public bool Verify() { return inner.Verify(); }

        public X509Certificate SigningCertificate { get { return inner.SigningCertificate; } }

        /// <summary>
        /// The signing time as local time. The package reads /M into the UTC clock time marked
        /// Local, so it is marked UTC here and turned into local time.
        /// </summary>
        public DateTime SignDate
        {
            get
            {
                DateTime d = inner.SignDate;
                return d.Kind == DateTimeKind.Unspecified ? d : DateTime.SpecifyKind(d, DateTimeKind.Utc).ToLocalTime();
            }
        }

        /// <summary>The signature's timestamp token, or null.</summary>
        public TimeStampToken TimeStampToken { get { return inner.TimeStampToken; } }

        /// <summary>The timestamp's time, or DateTime.MaxValue when there is none.</summary>
        public DateTime TimeStampDate { get { return inner.TimeStampToken == null ? DateTime.MaxValue : inner.TimeStampDate; } }

        /// <summary>True when the timestamp's imprint is the hash of this signature.</summary>
        public bool VerifyTimestampImprint() { return inner.VerifyTimestampImprint(); }

        /// <summary>Lets the package call a 5.5-style TSA client.</summary>
        private sealed class TsaClientAdapter : LP.ITsaClient
        {
            private readonly ITSAClient client;

            internal TsaClientAdapter(ITSAClient client) { this.client = client; }

            public byte[] GetTimeStampToken(LP.PdfPkcs7 caller, byte[] imprint) { return client.GetTimeStampToken(imprint); }

            public int GetTokenSizeEstimate()
            {
                TSAClientBouncyCastle bc = client as TSAClientBouncyCastle;
                return bc != null ? bc.TokenSizeEstimate : 4096;
            }
        }
    }
}
