using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using MPKICrypto;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Tokens;
using Xunit;

namespace MPKISigning.Tests
{
    /// <summary>
    /// The library's jobs against the stand-in, in both modes: false is the AP service, true the
    /// MSSP.
    /// </summary>
    public class SigningJobTests
    {
        /// <summary>
        /// Every signature must be valid, name the test signer, carry a TSA certificate and have a
        /// timestamp no more than 10 minutes from the local clock, early or late; the count must
        /// match exactly.
        /// </summary>
        static void AssertSignedBy(string pdf, int count)
        {
            var sigs = new PdfVerifier(pdf).Verify();
            Assert.Equal(count, sigs.Count);
            foreach (PDFSignatureInfo s in sigs)
            {
                Assert.Equal(SignatureValidity.Valid, s.SignatureStatus);
                Assert.Equal(Support.SignerName, new CertInfo(s.SignerCert).CommonName);
                Assert.NotNull(s.TSACert);
                Assert.True(Math.Abs((s.TspValue - DateTime.Now).TotalMinutes) < 10);
            }
        }

        /// <summary>
        /// Single() fails on a page with no annotation or with more than one, so each signed page
        /// here must hold exactly one widget.
        /// </summary>
        static UglyToad.PdfPig.Core.PdfRectangle Box(string pdf, int page)
        {
            using (PdfDocument doc = PdfDocument.Open(pdf))
                return doc.GetPage(page).GetAnnotations().Single().Rectangle;
        }

        [Theory, InlineData(false), InlineData(true)]
        public void SignApprove_signs_in_a_box_above_the_signer_name(bool mssp)
        {
            string output = Support.Temp(".pdf");
            PdfSigner signer = Support.NewSigner(Support.MakeContract(), output, Support.Phone, Support.SignerName, mssp);
            signer.Reason = "Phê duyệt";
            signer.SignApprove();
            AssertSignedBy(output, 1);
            var box = Box(output, 2);
            var name = Common.PdfUtil.LocateText(output, Support.SignerName).Single().Locations[0];
            // The box must start at or above the top of the signer name and no more than two name
            // heights plus 11 points above it; for a name at Y 100 with height 10, the bottom must
            // lie between 110 and 141.
            Assert.InRange(box.Bottom, name.Y + name.Height, name.Y + 3 * name.Height + 11);
            // The centres of the box and the name must line up within one point.
            Assert.InRange(box.Left + box.Width / 2 - (name.X + name.Width / 2), -1, 1);
            Assert.Equal("Phê duyệt", Reason(output, 2));
        }

        static string Reason(string pdf, int page)
        {
            using (PdfDocument doc = PdfDocument.Open(pdf))
            {
                var widget = doc.GetPage(page).GetAnnotations().Single().AnnotationDictionary;
                // The widget's V entry must be an indirect reference to the signature dictionary;
                // the casts throw if it is inline or has another type.
                var sig = (DictionaryToken)doc.Structure.GetObject(((IndirectReferenceToken)widget.Data["V"]).Data).Data;
                return ((IDataToken<string>)sig.Data["Reason"]).Data;
            }
        }

        [Theory, InlineData(false), InlineData(true)]
        public void Initial_signs_at_the_last_marker(bool mssp)
        {
            string output = Support.Temp(".pdf");
            PdfSigner signer = Support.NewSigner(Support.MakeContract(), output, Support.Phone, "", mssp);
            signer.SignatureWidth = 60;
            signer.SignatureHeight = 40;
            signer.Initial();
            AssertSignedBy(output, 1);
            var box = Box(output, 2);
            var mark = Common.PdfUtil.LocateText(output, "*IDGNS*").Single().Locations[0];
            // 30 is half the 60-point width, so the box must be centred on the marker's right end,
            // within one point; a marker ending at X 400 puts the left edge between 369 and 371.
            Assert.InRange(box.Left, mark.X + mark.Width - 31, mark.X + mark.Width - 29);
        }

        [Theory, InlineData(false), InlineData(true)]
        public void SignLoc_signs_twice_at_given_boxes(bool mssp)
        {
            string first = Support.Temp(".pdf"), second = Support.Temp(".pdf");
            Support.NewSigner(Support.MakeContract(), first, Support.Phone, "", mssp).SignLoc(1, 50, 600, 150, 80);
            // The second signer reads the first output, so both signatures must survive in one
            // file and both must verify.
            Support.NewSigner(first, second, Support.Phone, "", mssp).SignLoc(2, 300, 100, 150, 80);
            AssertSignedBy(second, 2);
            // A precision of 0 compares the values rounded to whole points.
            Assert.Equal(50, Box(second, 1).Left, 0);
            Assert.Equal(300, Box(second, 2).Left, 0);
        }

        [Fact]
        public void PreviewSignature_draws_the_box_without_signing()
        {
            string output = Support.Temp(".pdf");
            PdfSigner signer = Support.NewSigner(Support.MakeContract(), output, "", Support.SignerName);
            signer.PreviewSignature();
            Assert.True(PdfSigner.IsPDF(output));
            Assert.Equal(180, Box(output, 2).Width, 0);
            // The preview leaves a signature field with no readable contents, so verification must
            // report it as unreadable rather than invalid.
            Assert.Equal(SignatureValidity.Unreadable, new PdfVerifier(output).Verify().Single().SignatureStatus);
        }

        [Theory, InlineData(false), InlineData(true)]
        public void CalculateVC_then_SignFinal_signs_with_the_code_shown(bool mssp)
        {
            string temp = Support.Temp(".pdf"), output = Support.Temp(".pdf");
            PdfSigner first = Support.NewSigner(Support.MakeContract(), temp, Support.Phone, Support.SignerName, mssp);
            ValidationInfo vi = first.CalculateVC();
            Assert.Matches("^[0-9]{6}$", vi.ValicationCode);
            // Only what survives a JSON round trip reaches SignFinal, as it would for a caller
            // that stores the code between the two steps.
            var json = new System.Web.Script.Serialization.JavaScriptSerializer();
            vi = json.Deserialize<ValidationInfo>(json.Serialize(vi));
            // The second step comes later (the signer compares the code first): the signed
            // attributes must come out the same at another time.
            System.Threading.Thread.Sleep(1100);
            // This is a new signer with no signer name, so SignFinal must work from the prepared
            // file and the deserialised info alone.
            PdfSigner final = Support.NewSigner(temp, output, Support.Phone, "", mssp);
            final.SignFinal(vi);
            AssertSignedBy(output, 1);
        }

        [Fact]
        public void SignFinal_into_the_temp_file_itself_keeps_it_until_signed()
        {
            string temp = Support.Temp(".pdf");
            PdfSigner signer = Support.NewSigner(Support.MakeContract(), temp, Support.Phone, Support.SignerName);
            ValidationInfo vi = signer.CalculateVC();
            byte[] prepared = File.ReadAllBytes(temp);
            // An unknown phone makes SignFinal fail; the prepared file must then be byte for byte
            // as CalculateVC left it, so that a retry with the same info succeeds.
            signer.Phone = Support.UnknownPhone;
            Assert.ThrowsAny<Exception>(() => signer.SignFinal(vi));
            Assert.Equal(prepared, File.ReadAllBytes(temp));
            signer.Phone = Support.Phone;
            signer.SignFinal(vi);
            AssertSignedBy(temp, 1);
        }

        /// <summary>
        /// Checks the signature with the certificate's public key through BouncyCastle; algorithm
        /// names follow BouncyCastle, where SHA256withRSAandMGF1 means RSA-PSS.
        /// </summary>
        static void AssertSignature(string algorithm, X509Certificate2 cert, byte[] data, byte[] signature)
        {
            ISigner v = SignerUtilities.GetSigner(algorithm);
            v.Init(false, new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(cert.RawData).GetPublicKey());
            v.BlockUpdate(data, 0, data.Length);
            Assert.True(v.VerifySignature(signature));
        }

        [Fact]
        public void AP_service_fetches_the_certificate_and_signs_pkcs1_and_pss()
        {
            var cert = new X509Certificate2(new AP_API().GetCert(Support.Phone));
            Assert.Equal(Support.SignerName, new CertInfo(cert).CommonName);
            byte[] data = System.Text.Encoding.UTF8.GetBytes("dữ liệu cần ký");
            // The two AP classes take the hash name in different spellings, "SHA-256" here and
            // "SHA256" below.
            AssertSignature("SHA256withRSA", cert, data, new APSignature(Support.Phone, "Ký", cert, "SHA-256").Sign(data));
            var pss = new APPSSSignature(Support.Phone, "Ký", cert, "SHA256");
            Assert.Equal("RSA", pss.GetEncryptionAlgorithm());
            AssertSignature("SHA256withRSAandMGF1", cert, data, pss.Sign(data));
        }

        [Fact]
        public void MSSP_fetches_the_certificate_and_signs_pkcs1_and_pss()
        {
            MSSP_API api = Support.NewMssp();
            // Three requests within a second: the MSSP refuses a transaction id used before.
            var cert = new X509Certificate2(api.GetCert(Support.Phone));
            Assert.Equal(Support.SignerName, new CertInfo(cert).CommonName);
            byte[] data = System.Text.Encoding.UTF8.GetBytes("dữ liệu cần ký");
            AssertSignature("SHA256withRSA", cert, data, new MSSP_Signature(Support.Phone, api, "Ký", cert, "SHA256").Sign(data));
            AssertSignature("SHA256withRSAandMGF1", cert, data, api.SignPSS(Support.Phone, "Ký", data));
        }

        [Fact]
        public void Unknown_phone_is_refused_by_both_services()
        {
            // Both fetching the certificate and signing must be refused, on both services.
            Assert.ThrowsAny<Exception>(() => new AP_API().GetCert(Support.UnknownPhone));
            Assert.ThrowsAny<Exception>(() => new AP_API().Sign(Support.UnknownPhone, "Ký", new byte[51]));
            Assert.ThrowsAny<Exception>(() => Support.NewMssp().GetCert(Support.UnknownPhone));
            Assert.ThrowsAny<Exception>(() => Support.NewMssp().Sign(Support.UnknownPhone, "Ký", new byte[51]));
        }
    }
}
