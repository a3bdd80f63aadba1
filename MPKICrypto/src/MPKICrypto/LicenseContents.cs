namespace MPKICrypto
{
    /// <summary>
    /// The texts that the licence puts into each signature dictionary.
    /// </summary>
    public static class LicenseContents
    {
        public static string Factory
        {
            get { return VELTARA.CRYPTOCOMLib.CRYPTOCOM.Location; }
        }

        public static string SIGNCONTACT
        {
            get { return VELTARA.CRYPTOCOMLib.CRYPTOCOM.ContactInfo; }
        }
    }

    /// <summary>
    /// A licence key once decoded: the licence terms and their signature, both in base64.
    /// </summary>
    public class VELTARALicense
    {
        public string LicenseTerms { get; set; }
        public string Signature { get; set; }

        /// <summary>
        /// The key is a UTF-8 JSON text with the two fields.
        /// </summary>
        public static VELTARALicense Decode(byte[] license)
        {
            System.Web.Script.Serialization.JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            return serializer.Deserialize<VELTARALicense>(System.Text.Encoding.UTF8.GetString(license));
        }
    }

    /// <summary>
    /// What a licence grants. Type 2 never expires and fits every product.
    /// </summary>
    public class LicenseTerms
    {
        public int LicenseType { get; set; }
        public System.DateTime EndDate { get; set; }
        public string ProductID { get; set; }
        public string Location { get; set; }
        public string ContactInfo { get; set; }
    }
}
