namespace MPKICrypto
{
    /// <summary>
    /// A remote party that signs on the subscriber's SIM.
    /// </summary>
    public interface ISIM_API
    {
        byte[] Sign(string phone, string messageToBeDisplayed, byte[] message);
    }
}
