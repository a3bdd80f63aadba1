// Stands in for iTextSharp 5.5: TSAClientBouncyCastle, an RFC 3161 client. Written here with
// BouncyCastle: the 5.5 constructor takes a digest name, and the request's hash algorithm has to
// match the imprint it is given, which the package's client does not promise.
using System;
using System.IO;
using System.Net;
using System.Text;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Tsp;

namespace iTextSharp.text.pdf.security
{
    public class TSAClientBouncyCastle : ITSAClient
    {
        private readonly string tsaURL;
        private readonly string tsaUsername;
        private readonly string tsaPassword;
        private readonly string digestAlgorithm;

        public TSAClientBouncyCastle(string url, string username, string password, int tokSzEstimate, string digestAlgorithm)
        {
            tsaURL = url;
            tsaUsername = username;
            tsaPassword = password;
            this.digestAlgorithm = digestAlgorithm;
        }

        /// <summary>
        /// Asks the TSA to stamp the imprint and returns the encoded token. The hash algorithm
        /// named in the request follows the imprint's length (20: SHA-1, 32: SHA-256, 48:
        /// SHA-384, 64: SHA-512), else the digest given to the constructor.
        /// </summary>
        public byte[] GetTimeStampToken(byte[] imprint)
        {
            TimeStampRequestGenerator generator = new TimeStampRequestGenerator();
            generator.SetCertReq(true);
            BigInteger nonce = BigInteger.ValueOf(DateTime.Now.Ticks);
            TimeStampRequest request = generator.Generate(DigestOid(imprint.Length), imprint, nonce);
            TimeStampResponse response = new TimeStampResponse(Post(request.GetEncoded()));
            response.Validate(request);
            if (response.TimeStampToken == null)
                throw new IOException("Invalid TSA '" + tsaURL + "' response, code " + response.Status + ": " + response.GetStatusString());
            return response.TimeStampToken.GetEncoded();
        }

        private string DigestOid(int imprintLength)
        {
            switch (imprintLength)
            {
                case 20: return DigestAlgorithms.GetAllowedDigests("SHA1");
                case 32: return DigestAlgorithms.GetAllowedDigests("SHA256");
                case 48: return DigestAlgorithms.GetAllowedDigests("SHA384");
                case 64: return DigestAlgorithms.GetAllowedDigests("SHA512");
                default: return DigestAlgorithms.GetAllowedDigests(digestAlgorithm);
            }
        }

        private byte[] Post(byte[] body)
        {
            HttpWebRequest con = (HttpWebRequest)WebRequest.Create(tsaURL);
            con.Method = "POST";
            con.ContentType = "application/timestamp-query";
            con.ContentLength = body.Length;
            if (!string.IsNullOrEmpty(tsaUsername))
            {
                string auth = Convert.ToBase64String(Encoding.UTF8.GetBytes(tsaUsername + ":" + tsaPassword));
                con.Headers["Authorization"] = "Basic " + auth;
            }
            using (Stream outp = con.GetRequestStream())
                outp.Write(body, 0, body.Length);
            using (HttpWebResponse response = (HttpWebResponse)con.GetResponse())
            using (Stream inp = response.GetResponseStream())
            using (MemoryStream ms = new MemoryStream())
            {
                inp.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
