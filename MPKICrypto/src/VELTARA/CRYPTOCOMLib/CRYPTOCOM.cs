namespace VELTARA.CRYPTOCOMLib
{
    /// <summary>
    /// The signer location and contact text written into every signature; a valid licence
    /// carrying both replaces them.
    /// </summary>
    public static class CRYPTOCOM
    {
        public static string Location = "";
        public static string ContactInfo = "";
    }
}
