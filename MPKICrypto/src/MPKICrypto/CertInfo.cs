using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;

namespace MPKICrypto
{
    /// <summary>
    /// Display details of a certificate: the subject's name, e-mail and organization. Missing
    /// attributes are given as "" (never null).
    /// </summary>
    public class CertInfo
    {
        private readonly X509Certificate2 x509;
        private readonly X509Name subject;

        public CertInfo(X509Certificate2 cert)
        {
            if (cert == null)
                throw new ArgumentNullException("cert");
            x509 = cert;
            Org.BouncyCastle.X509.X509Certificate bcCert = new X509CertificateParser().ReadCertificate(cert.RawData);
            if (bcCert == null)
                throw new ArgumentException("Not a certificate", "cert");
            subject = bcCert.SubjectDN;
            CommonName = First(X509Name.CN);
            O = First(X509Name.O);
            OU = First(X509Name.OU);
            Email = First(X509Name.EmailAddress);
            if (Email == "")
                Email = SanEmail(bcCert);
        }

        /// <summary>DER (or PEM) encoded certificate.</summary>
        public CertInfo(byte[] certData) : this(new X509Certificate2(certData))
        {
        }

        public string CommonName { get; private set; }
        public string Email { get; private set; }
        public string O { get; private set; }
        public string OU { get; private set; }
        public X509Certificate2 X509 { get { return x509; } }

        /// <summary>
        /// One line naming the certificate, e.g. "Nguyễn Văn A (S/N 0123AB)"; used in the signature
        /// reason.
        /// </summary>
        public override string ToString()
        {
            string name = CommonName != "" ? CommonName : subject.ToString();
            return string.Format("{0} (S/N {1})", name, x509.SerialNumber);
        }

        // First value of a subject attribute, "" when absent.
        private string First(DerObjectIdentifier oid)
        {
            IList<string> values = subject.GetValueList(oid);
            return values.Count > 0 ? values[0] : "";
        }

        // First rfc822Name of the subject alternative name extension, "" when there is none.
        private static string SanEmail(Org.BouncyCastle.X509.X509Certificate cert)
        {
            Asn1OctetString ext = cert.GetExtensionValue(X509Extensions.SubjectAlternativeName);
            if (ext == null)
                return "";
            GeneralNames names = GeneralNames.GetInstance(X509ExtensionUtilities.FromExtensionValue(ext));
            foreach (GeneralName name in names.GetNames())
            {
                if (name.TagNo == GeneralName.Rfc822Name)
                    return DerIA5String.GetInstance(name.Name).GetString();
            }
            return "";
        }
    }
}
