// Stands in for iTextSharp 5.5: the interfaces and the enum of iTextSharp.text.pdf.security that
// the project implements or passes (IExternalSignature, IExternalSignatureContainer, ITSAClient,
// IOcspClient, ICrlClient, CryptoStandard). PdfPKCS7 and MakeSignature turn them into the
// iTextSharp.LGPLv2.Core ones where they hand on to the package.
using System.Collections.Generic;
using System.IO;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace iTextSharp.text.pdf.security
{
    public interface IExternalSignature
    {
        string GetHashAlgorithm();
        string GetEncryptionAlgorithm();
        byte[] Sign(byte[] message);
    }

    public interface IExternalSignatureContainer
    {
        byte[] Sign(Stream data);
        void ModifySigningDictionary(PdfDictionary signDic);
    }

    public interface ITSAClient
    {
        /// <summary>The encoded RFC 3161 token for an imprint (a hash of the data to stamp).</summary>
        byte[] GetTimeStampToken(byte[] imprint);
    }

    public interface IOcspClient
    {
        byte[] GetEncoded(X509Certificate checkCert, X509Certificate rootCert, string url);
    }

    public interface ICrlClient
    {
        ICollection<byte[]> GetEncoded(X509Certificate checkCert, string url);
    }

    public enum CryptoStandard { CMS, CADES }
}
