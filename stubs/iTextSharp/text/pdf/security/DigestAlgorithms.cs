// Stands in for iTextSharp 5.5: DigestAlgorithms, handing on to iTextSharp.LGPLv2.Core's.
extern alias lgpl;
using System.IO;
using LS = lgpl::iTextSharp.text.pdf.security;

namespace iTextSharp.text.pdf.security
{
    public static class DigestAlgorithms
    {
        /// <summary>The name for a digest OID, e.g. "SHA256".</summary>
        public static string GetDigest(string oid) { return LS.DigestAlgorithms.GetDigest(oid); }

        /// <summary>The OID for a digest name allowed in PDF ("SHA256", "SHA-256", ...), or null.</summary>
        public static string GetAllowedDigests(string name) { return LS.DigestAlgorithms.GetAllowedDigests(name); }

        public static byte[] Digest(Stream data, string hashAlgorithm) { return LS.DigestAlgorithms.Digest(data, hashAlgorithm); }
    }
}
