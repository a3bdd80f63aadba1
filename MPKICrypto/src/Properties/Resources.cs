namespace MPKICrypto.Properties
{
    /// <summary>
    /// The library's embedded files: the signature font and the certificate whose key signs
    /// licences.
    /// </summary>
    internal static class Resources
    {
        internal static byte[] times
        {
            get { return Read("MPKICrypto.Resources.times"); }
        }

        internal static byte[] VELTARALicenseKeyGenerator
        {
            get { return Read("MPKICrypto.Resources.VELTARALicenseKeyGenerator"); }
        }

        private static byte[] Read(string name)
        {
            using (System.IO.Stream s = typeof(Resources).Assembly.GetManifestResourceStream(name))
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
