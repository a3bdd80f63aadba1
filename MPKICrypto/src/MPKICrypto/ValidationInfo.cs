namespace MPKICrypto
{
    /// <summary>
    /// What CalculateVC hands on to SignFinal; the web service keeps it as JSON between the two
    /// calls.
    /// </summary>
    public class ValidationInfo
    {
        public string ValicationCode { get; set; }
        public string FieldName { get; set; }
        public byte[] Digest { get; set; }
        public byte[] SecondDigest { get; set; }
        public string FileName { get; set; }
        public string TempFileName { get; set; }
        public byte[] SignerCert { get; set; }
    }
}
