/*
 * Checks a license key before the library is used. SetKey stores a Base64 license in a static
 * field, and the internal ValidateLicense decodes it and verifies its signature against the public
 * key in an embedded certificate. It then reads the JSON terms and checks license type, expiry
 * date and product GUID. If valid terms carry both Location and ContactInfo, it copies them into
 * static CRYPTOCOM settings, so validation has to run before code that reads them.
 */
namespace MPKICrypto
{
    public class Authorization
    {
        #region Constructor
        public Authorization()
        {
        }
        #endregion

        #region Property
        /// <summary>
        /// Shared by every caller in the process; the last SetKey wins.
        /// </summary>
        static string licenseKey;
        #endregion

        #region API
        public static void SetKey(string key)
        {
            licenseKey = key;
        }
        /// <summary>
        /// Reads the assembly's GuidAttribute and lowercases it; with no attribute it returns an
        /// empty string, which matches only a license whose ProductID is empty.
        /// </summary>
        static string GetLibraryGuid()
        {
            object[] assemblyAttrs = System.Reflection.Assembly.GetAssembly(typeof(Authorization)).GetCustomAttributes(typeof(System.Runtime.InteropServices.GuidAttribute), false);
            if (assemblyAttrs.Length == 0) return string.Empty;
            return ((System.Runtime.InteropServices.GuidAttribute)assemblyAttrs[0]).Value.ToLower();
        }
        internal static void ValidateLicense()
        {
            if (string.IsNullOrEmpty(licenseKey))
                throw new System.Exception("License key not found. Please purchase to get the license");
            string license = licenseKey;
            ValidateLicense(license);
        }
        static void ValidateLicense(string strLicense)
        {
            VELTARALicense vLicense = VELTARALicense.Decode(System.Convert.FromBase64String(strLicense));
            LicenseTerms terms = GetLicenseInfo(vLicense);
            if (terms == null) throw new System.Exception("License key not found. Please purchase to get the license");
            // License type 2 returns here, skipping the expiry check, the product check and the
            // Location/ContactInfo copy.
            if (terms.LicenseType == 2) return;
            // Compares local time with EndDate, so a license stops working as soon as local time
            // passes that value.
            if (System.DateTime.Now.CompareTo(terms.EndDate) > 0) throw new System.Exception("The license key has expired on " + terms.EndDate.ToShortDateString());
            if (!GetLibraryGuid().Equals(terms.ProductID, System.StringComparison.InvariantCultureIgnoreCase))
                throw new System.Exception("The license key is not valid for this product. This product is not the " + terms.ProductID);
            if (!string.IsNullOrEmpty(terms.Location) && !string.IsNullOrEmpty(terms.ContactInfo))
            {
                VELTARA.CRYPTOCOMLib.CRYPTOCOM.Location = terms.Location;
                VELTARA.CRYPTOCOMLib.CRYPTOCOM.ContactInfo = terms.ContactInfo;
            }
        }
        /// <summary>
        /// Throws when the signature does not match, so bad input never yields terms; the terms are
        /// deserialized only after verification succeeds.
        /// </summary>
        static LicenseTerms GetLicenseInfo(VELTARALicense vLicense)
        {
            string publicKey = "RSA";
            string hashName = "Whirlpool";
            byte[] h1 = null;
            Org.BouncyCastle.X509.X509Certificate certificate = new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(Properties.Resources.VELTARALicenseKeyGenerator);
            byte[] licenseInfo = System.Convert.FromBase64String(vLicense.LicenseTerms);
            byte[] signedhash = System.Convert.FromBase64String(vLicense.Signature);
            Org.BouncyCastle.Crypto.IDigest digest = Org.BouncyCastle.Security.DigestUtilities.GetDigest(hashName);
            digest.BlockUpdate(licenseInfo, 0, licenseInfo.Length);
            h1 = Org.BouncyCastle.Security.DigestUtilities.DoFinal(digest);
            // The signer hashes its input again, so verification runs over the Whirlpool hash of
            // h1 rather than over the raw terms. A license passes only if it was signed in that
            // same double-hashed form.
            Org.BouncyCastle.Crypto.ISigner signer = Org.BouncyCastle.Security.SignerUtilities.GetSigner(hashName + "with" + publicKey);
            signer.Init(false, certificate.GetPublicKey());
            signer.BlockUpdate(h1, 0, h1.Length);
            if (signer.VerifySignature(signedhash))
            {
                System.Web.Script.Serialization.JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                return serializer.Deserialize<LicenseTerms>(System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(vLicense.LicenseTerms)));
            }
            else throw new System.Exception("License key not found. Please purchase to get the license");
        }
        #endregion
    }
}
