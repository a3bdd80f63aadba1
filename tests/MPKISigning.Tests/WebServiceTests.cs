using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using MPKICrypto;
using Xunit;

namespace MPKISigning.Tests
{
    /// <summary>
    /// The web methods over SOAP 1.1 to the started service (scripts/start.sh). Its Web.config
    /// has no licence key, so the signing methods are tried up to their licence answer.
    /// </summary>
    public class WebServiceTests
    {
        /// <summary>
        /// These namespaces must match the ones the service declares, or the SOAP calls are not
        /// recognised.
        /// </summary>
        const string SignNs = "http://signing.example/", Pkcs1Ns = "http://ca.example/";
        static readonly string Log = Path.Combine(Support.Top, "MPKISignService", "src", "logs", "MPKISignService.log");
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        [Fact]
        public void GetCert_returns_and_caches_the_phone_certificate()
        {
            string b64 = Support.Soap("SignPDF", SignNs, "GetCert", ("phone", Support.Phone));
            Assert.Equal(Support.SignerName, new CertInfo(Convert.FromBase64String(b64)).CommonName);
            // The service keeps the certificate it returned in certs as "_" + phone + ".cer", with
            // the same bytes.
            Assert.Equal(Convert.FromBase64String(b64), File.ReadAllBytes(Path.Combine(Support.Top, "MPKISignService", "src", "certs", "_" + Support.Phone + ".cer")));
            Assert.Contains("Không lấy được thông tin chứng thư số", Assert.ThrowsAny<Exception>(() => Support.Soap("SignPDF", SignNs, "GetCert", ("phone", Support.UnknownPhone))).Message);
        }

        /// <summary>
        /// Each entry is a web method with its named arguments. SignFinal gets a fresh file id that
        /// no CalculateVC produced, so the licence answer must come before the id is looked up.
        /// </summary>
        public static IEnumerable<object[]> LicensedCalls()
        {
            byte[] pdf = File.ReadAllBytes(Support.MakeContract()), png = Support.MakePng();
            string tsa = Support.StubUrl + "/tsa";
            yield return new object[] { "Sign", new (string, object)[] { ("inPdf", pdf), ("messageToBeDisplayed", "Ký"), ("phone", Support.Phone), ("signerName", Support.SignerName), ("imgBuff", png), ("width", 180), ("height", 100), ("tsaUrl", tsa) } };
            yield return new object[] { "Initial", new (string, object)[] { ("inPdf", pdf), ("messageToBeDisplayed", "Ký"), ("phone", Support.Phone), ("imgBuff", png), ("width", 60), ("height", 40), ("tsaUrl", tsa) } };
            yield return new object[] { "SignLoc", new (string, object)[] { ("inPdf", pdf), ("messageToBeDisplayed", "Ký"), ("phone", Support.Phone), ("signerName", Support.SignerName), ("imgBuff", png), ("page", 1), ("llx", 50), ("lly", 600), ("width", 150), ("height", 80), ("tsaUrl", tsa) } };
            yield return new object[] { "PreviewSignature", new (string, object)[] { ("inPdf", pdf), ("signerName", Support.SignerName), ("imgBuff", png), ("width", 180), ("height", 100) } };
            yield return new object[] { "CalculateVC", new (string, object)[] { ("inPdf", pdf), ("phone", Support.Phone), ("signerName", Support.SignerName), ("imgBuff", png), ("width", 180), ("height", 100) } };
            yield return new object[] { "SignFinal", new (string, object)[] { ("messageToBeDisplayed", "Ký"), ("phone", Support.Phone), ("fileId", Guid.NewGuid().ToString("D")), ("tsaUrl", tsa) } };
        }

        [Theory, MemberData(nameof(LicensedCalls))]
        public void Signing_methods_answer_a_fault_without_a_licence_key_and_log_it(string method, (string, object)[] args)
        {
            // The log may not exist yet; a start of 0 then reads it all.
            long before = File.Exists(Log) ? new FileInfo(Log).Length : 0;
            Exception fault = Assert.ThrowsAny<Exception>(() => Support.Soap("SignPDF", SignNs, method, args));
            Assert.Contains("Thông tin mã đăng ký chưa được thiết lập", fault.Message);
            string added;
            // ReadWrite sharing lets the file open while the service still has it open for
            // writing.
            using (var s = new FileStream(Log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Skipping to the old length means only the lines this call added are searched.
                s.Seek(before, SeekOrigin.Begin);
                added = new StreamReader(s).ReadToEnd();
            }
            Assert.Contains("Thông tin mã đăng ký chưa được thiết lập", added);
        }

        [Theory, InlineData("SignData"), InlineData("Sign")]
        public void Pkcs1_answers_505_without_a_licence_key(string method)
        {
            var args = new List<(string, object)> { ("messageToBeDisplayed", "Ký"), ("phone", Support.Phone), ("message", new byte[] { 1, 2, 3 }) };
            // Only SignData takes a hash algorithm; Sign is called without one.
            if (method == "SignData") args.Add(("hashAlgorithm", "SHA256"));
            var answer = Json.Deserialize<Dictionary<string, object>>(Support.Soap("Pkcs1", Pkcs1Ns, method, args.ToArray()));
            // With every argument present, the missing licence gives 505 and no signature.
            Assert.Equal(505, answer["Code"]);
            Assert.Null(answer["Signature"]);
        }

        [Fact]
        public void Pkcs1_reports_the_first_missing_argument()
        {
            Func<(string, object)[], object> code = a => Json.Deserialize<Dictionary<string, object>>(Support.Soap("Pkcs1", Pkcs1Ns, "SignData", a))["Code"];
            // Each call leaves out one argument: messageToBeDisplayed gives 501, phone 502,
            // message 503 and hashAlgorithm 504.
            Assert.Equal(501, code(new (string, object)[] { ("phone", Support.Phone), ("message", new byte[1]), ("hashAlgorithm", "SHA256") }));
            Assert.Equal(502, code(new (string, object)[] { ("messageToBeDisplayed", "Ký"), ("message", new byte[1]), ("hashAlgorithm", "SHA256") }));
            Assert.Equal(503, code(new (string, object)[] { ("messageToBeDisplayed", "Ký"), ("phone", Support.Phone), ("hashAlgorithm", "SHA256") }));
            Assert.Equal(504, code(new (string, object)[] { ("messageToBeDisplayed", "Ký"), ("phone", Support.Phone), ("message", new byte[1]) }));
        }

        static Dictionary<string, object> Verify(byte[] pdf, bool revocationChecking = true)
        {
            return Json.Deserialize<Dictionary<string, object>>(Support.Soap("VerifyPDF", SignNs, "Verify", ("inPdf", pdf), ("revocationChecking", revocationChecking)));
        }

        static int Status(Dictionary<string, object> d, string key)
        {
            return (int)((Dictionary<string, object>)d[key])["Status"];
        }

        [Fact]
        public void Verify_gives_a_verdict_per_signature_and_document()
        {
            var ok = Verify(File.ReadAllBytes(Support.SignedPdf(Support.Phone)));
            // The status codes expected here are 0 for valid, 2 for invalid, 200 for an unsigned
            // document and 503 for input that is not a PDF.
            Assert.Equal(0, Status(ok, "DocumentStatus"));
            var sig = (Dictionary<string, object>)((System.Collections.ArrayList)ok["SignatureDetails"])[0];
            Assert.Equal(Support.SignerName, ((Dictionary<string, object>)((Dictionary<string, object>)sig["SigInfo"])["SignerCert"])["Subject"]);
            Assert.Equal(0, Status((Dictionary<string, object>)sig["ValidationDetails"], "TSACertStatus"));

            var plain = Verify(File.ReadAllBytes(Support.MakeContract()));
            Assert.Equal(200, Status(plain, "DocumentStatus"));
            Assert.Equal("Tài liệu chưa được ký số", ((Dictionary<string, object>)plain["DocumentStatus"])["Description"]);
            Assert.Equal(503, Status(Verify(System.Text.Encoding.UTF8.GetBytes("không phải PDF")), "DocumentStatus"));
        }

        [Fact]
        public void Verify_rates_a_revoked_signer_and_a_changed_file_invalid()
        {
            // Signed without an online check, which would have refused the revoked certificate.
            var answer = Verify(File.ReadAllBytes(Support.SignedPdf(Support.RevokedPhone, false)));
            // The file itself is intact (integrity 0), so the revoked signer alone must make the
            // document invalid.
            Assert.Equal(2, Status(answer, "DocumentStatus"));
            var sig = (Dictionary<string, object>)((System.Collections.ArrayList)answer["SignatureDetails"])[0];
            Assert.Equal(2, Status((Dictionary<string, object>)sig["ValidationDetails"], "SignerCertStatus"));
            Assert.Equal(0, Status((Dictionary<string, object>)sig["ValidationDetails"], "Integrity"));

            var changed = (Dictionary<string, object>)((System.Collections.ArrayList)Verify(Support.Tampered(Support.SignedPdf(Support.Phone)))["SignatureDetails"])[0];
            Assert.Equal(2, Status((Dictionary<string, object>)changed["ValidationDetails"], "Integrity"));
        }

        static int SignerCertStatus(Dictionary<string, object> answer)
        {
            var sig = (Dictionary<string, object>)((System.Collections.ArrayList)answer["SignatureDetails"])[0];
            return Status((Dictionary<string, object>)sig["ValidationDetails"], "SignerCertStatus");
        }

        // Written beside it and renamed over it, so that the service never reads half a file; a
        // request made while the service starts again can hang, so none is made for a while.
        static void SetConfig(string config, string text)
        {
            File.WriteAllText(config + ".new", text);
            // File.Replace needs the target to exist already; with a null backup no copy of the
            // old file is kept.
            File.Replace(config + ".new", config, null);
            System.Threading.Thread.Sleep(3000);
        }

        [Fact]
        public void Verify_checks_revocation_online_when_the_caller_asks_whatever_the_setting()
        {
            string config = Path.Combine(Support.Top, "MPKISignService", "src", "Web.config");
            // Kept so that the finally block can put the file back exactly as it was.
            string shipped = File.ReadAllText(config);
            byte[] revoked = File.ReadAllBytes(Support.SignedPdf(Support.RevokedPhone, false));
            try
            {
                // The service starts again on the changed setting; unasked, it then checks offline only.
                SetConfig(config, shipped.Replace("\"REVOCATION_CHECKING_CRL\" value=\"1\"", "\"REVOCATION_CHECKING_CRL\" value=\"0\""));
                // Polls for up to 60 × 500 ms = 30 s until the restarted service answers offline
                // with status 0.
                for (int i = 0; i < 60 && SignerCertStatus(Verify(revoked, false)) != 0; i++) System.Threading.Thread.Sleep(500);
                Assert.Equal(0, SignerCertStatus(Verify(revoked, false)));
                // Asked by the caller, the check goes online despite the setting and finds the
                // revocation.
                Assert.Equal(2, SignerCertStatus(Verify(revoked, true)));
            }
            finally
            {
                SetConfig(config, shipped);
                // Waits until offline verification reports the revocation again, so that later
                // tests see the original setting; after 30 s it gives up without failing.
                for (int i = 0; i < 60 && SignerCertStatus(Verify(revoked, false)) != 2; i++) System.Threading.Thread.Sleep(500);
            }
        }
    }
}
