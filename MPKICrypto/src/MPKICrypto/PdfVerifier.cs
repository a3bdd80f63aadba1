using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;

namespace MPKICrypto
{
    /// <summary>
    /// The outcome of checking one signature's bytes, as flags.
    /// </summary>
    [Flags]
    public enum SignatureValidity
    {
        Valid = 0,
        Modified = 1,
        Unreadable = 2
    }

    /// <summary>
    /// One signature of a PDF: who signed, when, and whether the signed bytes are intact.
    /// TspValue is DateTime.MaxValue and TSACert null when the signature has no timestamp.
    /// </summary>
    public class PDFSignatureInfo
    {
        public string SignatureName { get; set; }
        public DateTime SigningTime { get; set; }
        public byte[] SignerCert { get; set; }
        public byte[] TSACert { get; set; }
        public DateTime TspValue { get; set; }
        public SignatureValidity SignatureStatus { get; set; }
    }

    /// <summary>
    /// Reads every signature of a PDF file and checks its integrity and timestamp imprint;
    /// certificates are left to CertChecker.
    /// </summary>
    public class PdfVerifier
    {
        private string pdfPath;

        public PdfVerifier(string pdfPath)
        {
            this.pdfPath = pdfPath;
        }

        public List<PDFSignatureInfo> Verify()
        {
            List<PDFSignatureInfo> ret = new List<PDFSignatureInfo>();
            PdfReader reader = new PdfReader(pdfPath);
            try
            {
                AcroFields af = reader.AcroFields;
                foreach (string name in af.GetSignatureNames())
                {
                    PDFSignatureInfo info = new PDFSignatureInfo { SignatureName = name, TspValue = DateTime.MaxValue };
                    try
                    {
                        PdfPKCS7 pk = af.VerifySignature(name);
                        info.SigningTime = pk.SignDate;
                        info.SignerCert = pk.SigningCertificate.GetEncoded();
                        bool intact = pk.Verify();
                        if (pk.TimeStampToken != null)
                        {
                            info.TspValue = pk.TimeStampDate;
                            info.TSACert = pk.TimeStampToken.GetCertificates().EnumerateMatches(pk.TimeStampToken.SignerID).First().GetEncoded();
                            intact = intact && pk.VerifyTimestampImprint();
                        }
                        info.SignatureStatus = intact ? SignatureValidity.Valid : SignatureValidity.Modified;
                    }
                    catch (Exception ex)
                    {
                        LogUtil.Error(ex);
                        info.SignatureStatus = SignatureValidity.Unreadable;
                    }
                    ret.Add(info);
                }
            }
            finally
            {
                reader.Close();
            }
            return ret;
        }
    }
}
