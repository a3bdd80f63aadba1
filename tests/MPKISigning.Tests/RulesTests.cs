using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Common;
using MPKICrypto;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

namespace MPKISigning.Tests
{
    /// <summary>
    /// The rules the jobs rest on: certificate checks, signature verification, the validation
    /// code, text location, SignFinal's refusals, the licence and the argument checks.
    /// </summary>
    public class RulesTests
    {
        static X509Certificate2 Subscriber(string phone)
        {
            // Reads the certificate the stub PKI issued for the phone number from its .cer file.
            return new X509Certificate2(File.ReadAllBytes(Path.Combine(Support.Pki, phone + ".cer")));
        }

        /// <summary>
        /// Only the online and OCSP switches vary between the cases; the other constructor
        /// arguments stay fixed.
        /// </summary>
        static CertVerificationStatus Check(X509Certificate2 cert, DateTime at, bool online, bool ocsp)
        {
            CertChecker checker = new CertChecker(cert, at, true, false, null);
            checker.OnlineCheckingAllowed = online;
            checker.CheckingViaOcsp = ocsp;
            return checker.Check();
        }

        [Fact]
        public void CertChecker_finds_revocation_by_crl_and_by_ocsp_only_when_online()
        {
            X509Certificate2 good = Subscriber(Support.Phone), revoked = Subscriber(Support.RevokedPhone);
            // Offline, a revoked certificate is not reported as Revoked: with no CRL fetch
            // allowed, the checker answers NoCRLCheckOnline.
            Assert.Equal(CertVerificationStatus.NoCRLCheckOnline, Check(revoked, DateTime.Now, false, false));
            Assert.Equal(CertVerificationStatus.Valid, Check(good, DateTime.Now, true, false));
            // Revocation must be caught both through the CRL and through OCSP, and a good
            // certificate must pass both ways.
            Assert.Equal(CertVerificationStatus.Revoked, Check(revoked, DateTime.Now, true, false));
            Assert.Equal(CertVerificationStatus.Valid, Check(good, DateTime.Now, true, true));
            Assert.Equal(CertVerificationStatus.Revoked, Check(revoked, DateTime.Now, true, true));
            CertChecker checker = new CertChecker(good, DateTime.Now, true, false, null);
            checker.Check();
            // The chain holds the subscriber certificate and one CA above it, with the signer's
            // own certificate first.
            Assert.Equal(2, checker.Chain.Length);
            Assert.Equal(Support.SignerName, new CertInfo(checker.Chain[0].GetEncoded()).CommonName);
        }

        [Fact]
        public void CertChecker_refuses_dates_out_of_range_and_an_untrusted_chain()
        {
            X509Certificate2 good = Subscriber(Support.Phone);
            // One day past NotAfter gives Expired, and one day before NotBefore gives NotYetValid.
            Assert.Equal(CertVerificationStatus.Expired, Check(good, good.NotAfter.AddDays(1), false, false));
            Assert.Equal(CertVerificationStatus.NotYetValid, Check(good, good.NotBefore.AddDays(-1), false, false));

            // A fresh self-signed CA outside the stub's PKI, valid now, so only the chain can make
            // it fail, even with online checking on.
            var keys = new RsaKeyPairGenerator();
            keys.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(new SecureRandom(), 2048));
            AsymmetricCipherKeyPair key = keys.GenerateKeyPair();
            var gen = new X509V3CertificateGenerator();
            gen.SetSerialNumber(BigInteger.One);
            gen.SetIssuerDN(new X509Name("CN=Untrusted CA"));
            gen.SetSubjectDN(new X509Name("CN=Untrusted CA"));
            gen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            gen.SetNotAfter(DateTime.UtcNow.AddDays(30));
            gen.SetPublicKey(key.Public);
            var selfSigned = new X509Certificate2(gen.Generate(new Asn1SignatureFactory("SHA256WithRSA", key.Private)).GetEncoded());
            Assert.Equal(CertVerificationStatus.BadChain, Check(selfSigned, DateTime.Now, true, false));
        }

        [Fact]
        public void PdfVerifier_tells_intact_changed_and_unsigned_files_apart()
        {
            string signed = Support.SignedPdf(Support.Phone);
            Assert.Equal(SignatureValidity.Valid, new PdfVerifier(signed).Verify().Single().SignatureStatus);
            string changed = Support.Temp(".pdf");
            File.WriteAllBytes(changed, Support.Tampered(signed));
            // Modified is tested as a flag, so other bits set for a changed file do not break the
            // assertion.
            Assert.Equal(SignatureValidity.Modified, new PdfVerifier(changed).Verify().Single().SignatureStatus & SignatureValidity.Modified);
            // An unsigned file gives an empty list, not an entry with a status.
            Assert.Empty(new PdfVerifier(Support.MakeContract()).Verify());
        }

        [Fact]
        public void CalculateVC_keeps_the_last_digits_and_pads_short_numbers()
        {
            // Lengths 7 and 4 are refused; 6 and 8 are accepted below.
            Assert.ThrowsAny<Exception>(() => MSSP_Signature.calculateVC(new byte[32], 7));
            Assert.ThrowsAny<Exception>(() => MSSP_Signature.calculateVC(new byte[32], 4));
            // An input whose second number has a single digit.
            for (int i = 0; ; i++)
            {
                byte[] input = BitConverter.GetBytes(i);
                byte[] h = DigestUtilities.CalculateDigest("SHA-256", input);
                // << binds tighter than |, so each number is low byte plus high byte times 256.
                // Example: last = 7 and first = 12345 give "007345" for 6 digits and "00072345"
                // for 8.
                int last = h[30] | h[31] << 8, first = h[0] | h[1] << 8;
                if (last >= 10) continue;
                Assert.Equal((last % 1000).ToString("D3") + (first % 1000).ToString("D3"), MSSP_Signature.calculateVC(input, 6));
                Assert.Equal(last.ToString("D4") + (first % 10000).ToString("D4"), MSSP_Signature.calculateVC(input, 8));
                break;
            }
        }

        [Fact]
        public void LocateText_finds_each_occurrence_on_its_page()
        {
            // Page one holds unrelated text. Page two has the name twice, once inside a longer
            // line, and both must come back under that single page.
            string pdf = Support.MakePdf(new[] { ("Trang một", 50.0, 700.0) },
                new[] { (Support.SignerName, 300.0, 500.0), ("Ông " + Support.SignerName, 100.0, 200.0) });
            TextPosition hit = PdfUtil.LocateText(pdf, Support.SignerName).Single();
            Assert.Equal(2, hit.Page);
            Assert.Equal(2, hit.Locations.Count);
            Assert.Equal(300, hit.Locations[0].X, 0);
            Assert.InRange(hit.Locations[0].Y, 495, 501);
            Assert.InRange(hit.Locations[0].Height, 8, 16);
            // Text found on no page gives an empty result, not null.
            Assert.Empty(PdfUtil.LocateText(pdf, "Ngày ký"));
        }

        [Fact]
        public void SignFinal_refuses_an_unknown_field_and_a_missing_temp_file()
        {
            string temp = Support.Temp(".pdf");
            // CalculateVC prepares the temp file and returns the field name and the digests that
            // SignFinal needs.
            ValidationInfo vi = Support.NewSigner(Support.MakeContract(), temp, Support.Phone, Support.SignerName).CalculateVC();
            string output = Support.Temp(".pdf");
            // A field name absent from the temp file must raise DocumentException and leave no
            // output file behind.
            Assert.Throws<iTextSharp.text.DocumentException>(() => Support.NewSigner(temp, output, Support.Phone).SignFinal(
                new ValidationInfo { FieldName = "Khác", TempFileName = temp, SignerCert = vi.SignerCert, Digest = vi.Digest, SecondDigest = vi.SecondDigest }));
            Assert.False(File.Exists(output));
            // A new temp name with nothing written to it; SignFinal must refuse it with
            // SignatureException.
            vi.TempFileName = Support.Temp(".pdf");
            Assert.Throws<SignatureException>(() => Support.NewSigner(temp, output, Support.Phone).SignFinal(vi));
        }

        [Fact]
        public void Licence_refuses_no_key_and_a_made_up_key()
        {
            try
            {
                // SetKey is static, so the finally block resets it to null even when an assertion
                // fails.
                Authorization.SetKey(null);
                Exception none = Assert.ThrowsAny<Exception>(() => new PdfSigner(Support.MakeContract(), Support.Temp(".pdf"), Support.Phone));
                Assert.Contains("License key not found", none.InnerException.Message);
                var json = new System.Web.Script.Serialization.JavaScriptSerializer();
                string terms = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json.Serialize(new LicenseTerms { LicenseType = 2, EndDate = DateTime.Now.AddYears(1) })));
                // A well-formed key whose signature is made up: it parses, but must still be
                // refused.
                string key = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json.Serialize(new VELTARALicense { LicenseTerms = terms, Signature = Convert.ToBase64String(new byte[256]) })));
                Authorization.SetKey(key);
                Exception made = Assert.ThrowsAny<Exception>(() => new PdfSigner(Support.MakeContract(), Support.Temp(".pdf"), Support.Phone));
                // Both refusals share the outer message, so a caller can only tell them apart
                // through InnerException.
                Assert.Equal(none.Message, made.Message);
                Assert.NotNull(made.InnerException);
            }
            finally
            {
                Authorization.SetKey(null);
            }
        }

        [Fact]
        public void PdfSigner_checks_its_arguments_before_signing()
        {
            string contract = Support.MakeContract(), output = Support.Temp(".pdf");
            // Each failure here comes before any signature: empty phone, no image, a file that is
            // not a PDF, and an empty signer name each give ArgumentException.
            Assert.Throws<ArgumentException>(() => Support.NewSigner(contract, output, "", Support.SignerName).SignApprove());
            PdfSigner noImage = Support.NewSigner(contract, output, Support.Phone, Support.SignerName);
            noImage.SignatureImage = null;
            Assert.Throws<ArgumentException>(() => noImage.SignApprove());
            string text = Support.Temp(".txt");
            File.WriteAllText(text, "không phải PDF");
            Assert.False(PdfSigner.IsPDF(text));
            Assert.True(PdfSigner.IsPDF(contract));
            Assert.Throws<ArgumentException>(() => Support.NewSigner(text, output, Support.Phone, Support.SignerName).SignApprove());
            Assert.Throws<ArgumentException>(() => Support.NewSigner(contract, output, Support.Phone, "").SignApprove());
            // A signer name other than the subscriber's gives SignatureException. An unknown phone
            // fails at the certificate request, and a revoked certificate fails at the certificate
            // check.
            Assert.Throws<SignatureException>(() => Support.NewSigner(contract, output, Support.Phone, "Người Khác").SignApprove());
            Assert.Throws<GetCertException>(() => Support.NewSigner(contract, output, Support.UnknownPhone, Support.SignerName).SignApprove());
            Assert.Throws<CertCheckingException>(() => Support.NewSigner(contract, output, Support.RevokedPhone, Support.SignerName).SignApprove());
            // None of the refused calls may leave an output file.
            Assert.False(File.Exists(output));
        }
    }
}
