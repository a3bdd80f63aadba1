// Stands in for iTextSharp 5.5: OcspClientBouncyCastle with the 5.5 call shape (certificates and
// URL given per call), handing on to iTextSharp.LGPLv2.Core's OcspClientBouncyCastle.
extern alias lgpl;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;
using LP = lgpl::iTextSharp.text.pdf;
using LS = lgpl::iTextSharp.text.pdf.security;

namespace iTextSharp.text.pdf.security
{
    public class OcspClientBouncyCastle : IOcspClient
    {
        /// <summary>
        /// The encoded OCSP response for checkCert, asked at url or else at the certificate's own
        /// OCSP address. As in 5.5, null (no exception) when there is no address or the request
        /// fails.
        /// </summary>
        public byte[] GetEncoded(X509Certificate checkCert, X509Certificate rootCert, string url)
        {
            try
            {
                if (url == null) url = LS.CertificateUtil.GetOcspUrl(checkCert);
                if (string.IsNullOrEmpty(url)) return null;
                return new LP.OcspClientBouncyCastle(checkCert, rootCert, url).GetEncoded();
            }
            catch (System.Exception)
            {
                return null;
            }
        }
    }
}
