/*
 * Result that Pkcs1's web methods serialize: code, message, Base64 signature.
 */
namespace MPKISignService
{
    public class Pkcs1Response
    {
        public int Code { get; set; }
        public string Message { get; set; }
        public string Signature { get; set; }
    }
}
