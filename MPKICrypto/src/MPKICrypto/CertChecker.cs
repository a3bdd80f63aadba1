using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace MPKICrypto
{
    /// <summary>
    /// Checks one certificate as of a given time: validity period, chain to a root in the
    /// machine's trust store (Root store of the current user or of the machine), and - when online
    /// checking is allowed - revocation of that certificate by OCSP or by its CRL. CA certificates
    /// of the chain are not checked for revocation.
    /// </summary>
    public class CertChecker
    {
        private const int MaxChainLength = 10;
        private const int HttpTimeoutMs = 15000;

        private X509Certificate2 certificate;
        private DateTime checkingTime;
        private X509Certificate2Collection extraCertificates;
        private X509Certificate[] chain;

        /// <param name="certificate">The certificate to check.</param>
        /// <param name="checkingTime">The time at which it must be valid.</param>
        /// <param name="onlineCheckingAllowed">Initial value of OnlineCheckingAllowed.</param>
        /// <param name="checkingViaOcsp">Initial value of CheckingViaOcsp.</param>
        /// <param name="extraCertificates">Intermediate CA certificates to build the chain with,
        /// besides those of the CA store; may be null.</param>
        public CertChecker(X509Certificate2 certificate, DateTime checkingTime, bool onlineCheckingAllowed, bool checkingViaOcsp, X509Certificate2Collection extraCertificates)
        {
            this.certificate = certificate;
            this.checkingTime = checkingTime;
            this.OnlineCheckingAllowed = onlineCheckingAllowed;
            this.CheckingViaOcsp = checkingViaOcsp;
            this.extraCertificates = extraCertificates;
        }

        /// <summary>When false, Check makes no network request and ends with NoCRLCheckOnline.</summary>
        public bool OnlineCheckingAllowed { get; set; }

        /// <summary>When true, revocation is asked of the OCSP responder named in the
        /// certificate; otherwise the CRL of its distribution point is used.</summary>
        public bool CheckingViaOcsp { get; set; }

        /// <summary>The chain found by the last Check: the certificate first, the trusted root
        /// last. Null when no chain was built.</summary>
        public X509Certificate[] Chain
        {
            get { return chain; }
        }

        public CertVerificationStatus Check()
        {
            chain = null;
            X509Certificate cert = ReadCertificate(certificate);
            if (cert == null)
                return CertVerificationStatus.CheckingFailed;

            // BouncyCastle gives the validity period in UTC.
            DateTime time = checkingTime.ToUniversalTime();
            if (time < cert.NotBefore)
                return CertVerificationStatus.NotYetValid;
            if (time > cert.NotAfter)
                return CertVerificationStatus.Expired;

            List<X509Certificate> built = BuildChain(cert);
            if (built == null)
                return CertVerificationStatus.BadChain;
            chain = built.ToArray();

            if (!OnlineCheckingAllowed)
                return CertVerificationStatus.NoCRLCheckOnline;
            // A trusted self-signed certificate is its own issuer.
            X509Certificate issuer = built.Count > 1 ? built[1] : built[0];
            return CheckingViaOcsp ? CheckOcsp(cert, issuer) : CheckCrl(cert, issuer);
        }

        // ---- chain ----

        // Walks from the certificate up to a certificate of the Root stores. Returns null when
        // the walk stops before a trusted root.
        private List<X509Certificate> BuildChain(X509Certificate cert)
        {
            List<X509Certificate> roots = new List<X509Certificate>();
            AddStore(roots, StoreName.Root, StoreLocation.CurrentUser);
            AddStore(roots, StoreName.Root, StoreLocation.LocalMachine);

            List<X509Certificate> intermediates = new List<X509Certificate>();
            if (extraCertificates != null)
            {
                foreach (X509Certificate2 c in extraCertificates)
                    AddCertificate(intermediates, c);
            }
            AddStore(intermediates, StoreName.CertificateAuthority, StoreLocation.CurrentUser);
            AddStore(intermediates, StoreName.CertificateAuthority, StoreLocation.LocalMachine);

            List<X509Certificate> result = new List<X509Certificate>();
            result.Add(cert);
            X509Certificate current = cert;
            while (result.Count <= MaxChainLength)
            {
                X509Certificate root = FindIssuer(current, roots);
                if (root != null)
                {
                    if (!root.Equals(current))
                        result.Add(root);
                    return result;
                }
                X509Certificate next = FindIssuer(current, intermediates);
                // An intermediate must be a CA certificate, and a loop ends the walk.
                if (next == null || next.GetBasicConstraints() < 0 || result.Contains(next))
                    return null;
                result.Add(next);
                current = next;
            }
            return null;
        }

        private static X509Certificate FindIssuer(X509Certificate child, List<X509Certificate> candidates)
        {
            foreach (X509Certificate c in candidates)
            {
                if (c.SubjectDN.Equivalent(child.IssuerDN) && IsSignedBy(child, c))
                    return c;
            }
            return null;
        }

        private static bool IsSignedBy(X509Certificate child, X509Certificate issuer)
        {
            try
            {
                child.Verify(issuer.GetPublicKey());
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void AddStore(List<X509Certificate> list, StoreName name, StoreLocation location)
        {
            X509Store store = new X509Store(name, location);
            try
            {
                store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                foreach (X509Certificate2 c in store.Certificates)
                    AddCertificate(list, c);
            }
            catch (CryptographicException)
            {
                // A store that does not exist holds nothing.
            }
            finally
            {
                store.Close();
            }
        }

        private static void AddCertificate(List<X509Certificate> list, X509Certificate2 c)
        {
            X509Certificate bc = ReadCertificate(c);
            if (bc != null)
                list.Add(bc);
        }

        private static X509Certificate ReadCertificate(X509Certificate2 c)
        {
            try
            {
                return c == null ? null : new X509CertificateParser().ReadCertificate(c.RawData);
            }
            catch (Exception)
            {
                return null;
            }
        }

        // ---- CRL ----

        private static CertVerificationStatus CheckCrl(X509Certificate cert, X509Certificate issuer)
        {
            List<string> urls = CrlUrls(cert);
            if (urls.Count == 0)
                return CertVerificationStatus.BadCRLLinks;

            byte[] data = null;
            foreach (string url in urls)
            {
                try
                {
                    data = HttpGet(url);
                    break;
                }
                catch (WebException) { }
                catch (IOException) { }
            }
            if (data == null)
                return CertVerificationStatus.DownloadError;

            X509Crl crl;
            try
            {
                crl = new X509CrlParser().ReadCrl(data);
                if (crl == null || !crl.IssuerDN.Equivalent(issuer.SubjectDN))
                    return CertVerificationStatus.BadCRL;
                crl.Verify(issuer.GetPublicKey());
            }
            catch (Exception)
            {
                return CertVerificationStatus.BadCRL;
            }
            return crl.GetRevokedCertificate(cert.SerialNumber) != null ? CertVerificationStatus.Revoked : CertVerificationStatus.Valid;
        }

        // The http(s) addresses of the full-name distribution points.
        private static List<string> CrlUrls(X509Certificate cert)
        {
            List<string> urls = new List<string>();
            Asn1OctetString ext = cert.GetExtensionValue(X509Extensions.CrlDistributionPoints);
            if (ext == null)
                return urls;
            CrlDistPoint dps = CrlDistPoint.GetInstance(X509ExtensionUtilities.FromExtensionValue(ext));
            foreach (DistributionPoint dp in dps.GetDistributionPoints())
            {
                DistributionPointName dpName = dp.DistributionPointName;
                if (dpName == null || dpName.Type != DistributionPointName.FullName)
                    continue;
                foreach (GeneralName name in GeneralNames.GetInstance(dpName.Name).GetNames())
                {
                    string url = HttpUrl(name);
                    if (url != null)
                        urls.Add(url);
                }
            }
            return urls;
        }

        // ---- OCSP ----

        private static CertVerificationStatus CheckOcsp(X509Certificate cert, X509Certificate issuer)
        {
            string url = OcspUrl(cert);
            if (url == null)
                return CertVerificationStatus.DownloadError;

            CertificateID id = new CertificateID(CertificateID.HashSha1, issuer, cert.SerialNumber);
            OcspReqGenerator gen = new OcspReqGenerator();
            gen.AddRequest(id);
            byte[] request = gen.Generate().GetEncoded();

            byte[] answer;
            try
            {
                answer = HttpPost(url, "application/ocsp-request", request);
            }
            catch (WebException)
            {
                return CertVerificationStatus.DownloadError;
            }
            catch (IOException)
            {
                return CertVerificationStatus.DownloadError;
            }

            BasicOcspResp basic;
            try
            {
                OcspResp resp = new OcspResp(answer);
                // tryLater, internalError and the like: no answer was had.
                if (resp.Status != OcspRespStatus.Successful)
                    return CertVerificationStatus.DownloadError;
                basic = resp.GetResponseObject() as BasicOcspResp;
            }
            catch (Exception)
            {
                // Not an OCSP response: no answer was had either.
                return CertVerificationStatus.DownloadError;
            }
            // An answer not signed by the issuer says nothing about the certificate.
            if (basic == null || !VerifyResponse(basic, issuer.GetPublicKey()))
                return CertVerificationStatus.OCSPUnknown;

            foreach (SingleResp single in basic.Responses)
            {
                CertificateID rid = single.GetCertID();
                if (!rid.SerialNumber.Equals(id.SerialNumber)
                    || !Arrays.AreEqual(rid.GetIssuerNameHash(), id.GetIssuerNameHash())
                    || !Arrays.AreEqual(rid.GetIssuerKeyHash(), id.GetIssuerKeyHash()))
                    continue;
                object status = single.GetCertStatus();
                if (status == CertificateStatus.Good)
                    return CertVerificationStatus.Valid;
                if (status is RevokedStatus)
                    return CertVerificationStatus.Revoked;
                return CertVerificationStatus.OCSPUnknown;
            }
            return CertVerificationStatus.OCSPUnknown;
        }

        private static bool VerifyResponse(BasicOcspResp basic, AsymmetricKeyParameter key)
        {
            try
            {
                return basic.Verify(key);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string OcspUrl(X509Certificate cert)
        {
            Asn1OctetString ext = cert.GetExtensionValue(X509Extensions.AuthorityInfoAccess);
            if (ext == null)
                return null;
            AuthorityInformationAccess aia = AuthorityInformationAccess.GetInstance(X509ExtensionUtilities.FromExtensionValue(ext));
            foreach (AccessDescription ad in aia.GetAccessDescriptions())
            {
                if (!ad.AccessMethod.Equals(AccessDescription.IdADOcsp))
                    continue;
                string url = HttpUrl(ad.AccessLocation);
                if (url != null)
                    return url;
            }
            return null;
        }

        // ---- HTTP ----

        // The address of a URI general name when it is a well-formed http or https one.
        private static string HttpUrl(GeneralName name)
        {
            if (name.TagNo != GeneralName.UniformResourceIdentifier)
                return null;
            string url = DerIA5String.GetInstance(name.Name).GetString();
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
                return null;
            return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps ? url : null;
        }

        private static byte[] HttpGet(string url)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.Timeout = HttpTimeoutMs;
            req.ReadWriteTimeout = HttpTimeoutMs;
            return ReadResponse(req);
        }

        private static byte[] HttpPost(string url, string contentType, byte[] body)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = contentType;
            req.ContentLength = body.Length;
            req.Timeout = HttpTimeoutMs;
            req.ReadWriteTimeout = HttpTimeoutMs;
            using (Stream s = req.GetRequestStream())
            {
                s.Write(body, 0, body.Length);
            }
            return ReadResponse(req);
        }

        // A status other than 2xx comes out as a WebException.
        private static byte[] ReadResponse(HttpWebRequest req)
        {
            using (WebResponse resp = req.GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (MemoryStream ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
