// Stands in for iTextSharp 5.5: PdfPKCS7. For verifying it hands on to iTextSharp.LGPLv2.Core's
// PdfPkcs7; for external signing it builds the CMS SignedData itself with BouncyCastle, with the
// signed attributes 5.5 writes (content type, message digest, the OCSP response), so that the same
// attributes come out again from the same document digest at any later time (the package adds
// the current time, which breaks signing in two steps).
extern alias lgpl;
using System;
using System.Collections.Generic;
using System.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Attribute = Org.BouncyCastle.Asn1.Cms.Attribute;
using IssuerAndSerialNumber = Org.BouncyCastle.Asn1.Cms.IssuerAndSerialNumber;
using ContentInfo = Org.BouncyCastle.Asn1.Cms.ContentInfo;
using SignedData = Org.BouncyCastle.Asn1.Cms.SignedData;
using SignerInfo = Org.BouncyCastle.Asn1.Cms.SignerInfo;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;
using LP = lgpl::iTextSharp.text.pdf;

namespace iTextSharp.text.pdf.security
{
    public class PdfPKCS7
    {
        // Adobe's revocation information attribute, which carries the OCSP response.
        private static readonly DerObjectIdentifier AdbeRevocation = new DerObjectIdentifier("1.2.840.113583.1.1.8");

        private readonly LP.PdfPkcs7 inner;
        private readonly List<X509Certificate> chain;
        private readonly AlgorithmIdentifier digestAlgorithm;
        private byte[] externalDigest;

        internal PdfPKCS7(LP.PdfPkcs7 inner) { this.inner = inner; }

        /// <summary>
        /// For external signing only: privKey is not used (the project passes null); the signature
        /// comes later through SetExternalDigest.
        /// </summary>
        public PdfPKCS7(ICipherParameters privKey, ICollection<X509Certificate> certChain, string hashAlgorithm, bool hasRSAdata)
        {
            chain = new List<X509Certificate>(certChain);
            digestAlgorithm = new AlgorithmIdentifier(new DerObjectIdentifier(DigestAlgorithms.GetAllowedDigests(hashAlgorithm)), DerNull.Instance);
        }

        /// <summary>The DER signed attributes over the document digest; these are what gets signed.</summary>
        public byte[] getAuthenticatedAttributeBytes(byte[] secondDigest, byte[] ocsp, ICollection<byte[]> crlBytes, CryptoStandard sigtype)
        {
            return AuthenticatedAttributes(secondDigest, ocsp).GetEncoded(Asn1Encodable.Der);
        }

        // Content type, message digest and, when there is one, the OCSP response. The callers
        // never have CRLs to embed.
        private static DerSet AuthenticatedAttributes(byte[] secondDigest, byte[] ocsp)
        {
            Asn1EncodableVector v = new Asn1EncodableVector(
                new Attribute(CmsAttributes.ContentType, new DerSet(PkcsObjectIdentifiers.Data)),
                new Attribute(CmsAttributes.MessageDigest, new DerSet(new DerOctetString(secondDigest))));
            if (ocsp != null)
            {
                OcspResponse response = new OcspResponse(new OcspResponseStatus(OcspResponseStatus.Successful),
                    new ResponseBytes(OcspObjectIdentifiers.PkixOcspBasic, new DerOctetString(ocsp)));
                v.Add(new Attribute(AdbeRevocation, new DerSet((Asn1Encodable)new DerSequence(new DerTaggedObject(true, 1, new DerSequence(response))))));
            }
            return DerSet.FromVector(v);
        }

        /// <summary>
        /// Sets the signature made outside. The encryption name is the bare key algorithm name;
        /// the stand-in knows "RSA" (PKCS#1 v1.5) alone and refuses any other name.
        /// </summary>
        public void SetExternalDigest(byte[] digest, byte[] RSAdata, string digestEncryptionAlgorithm)
        {
            if (digestEncryptionAlgorithm != null && digestEncryptionAlgorithm != "RSA")
                throw new ArgumentException("Unknown key algorithm: " + digestEncryptionAlgorithm);
            externalDigest = digest;
        }

        /// <summary>
        /// The detached CMS SignedData: the chain, the signed attributes over secondDigest, the
        /// external signature and, with a TSA client, a timestamp of that signature.
        /// </summary>
        public byte[] GetEncodedPKCS7(byte[] secondDigest, ITSAClient tsaClient, byte[] ocsp, ICollection<byte[]> crlBytes, CryptoStandard sigtype)
        {
            X509Certificate signer = chain[0];
            Asn1Set unsigned = null;
            if (tsaClient != null)
            {
                // SHA-1, the imprint the package's VerifyTimestampImprint checks.
                byte[] token = tsaClient.GetTimeStampToken(DigestUtilities.CalculateDigest("SHA-1", externalDigest));
                unsigned = new DerSet(new Attribute(PkcsObjectIdentifiers.IdAASignatureTimeStampToken, new DerSet(Asn1Object.FromByteArray(token))));
            }
            SignerInfo signerInfo = new SignerInfo(
                new SignerIdentifier(new IssuerAndSerialNumber(signer.IssuerDN, signer.SerialNumber)),
                digestAlgorithm, AuthenticatedAttributes(secondDigest, ocsp),
                new AlgorithmIdentifier(PkcsObjectIdentifiers.RsaEncryption, DerNull.Instance),
                new DerOctetString(externalDigest), unsigned);
            SignedData signedData = new SignedData(new DerSet(digestAlgorithm), new ContentInfo(PkcsObjectIdentifiers.Data, null),
                new DerSet(chain.Select(c => (Asn1Encodable)c.CertificateStructure).ToArray()), null, new DerSet(signerInfo));
            return new ContentInfo(PkcsObjectIdentifiers.SignedData, signedData).GetEncoded(Asn1Encodable.Der);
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
    }
}
