/*
 * Plain data classes that describe the outcome of checking a PDF's signatures, nested as a tree.
 * PdfVerificationResult holds the file name, an overall status, a checking time and one
 * PdfSignatureStatus per signature. Each signature entry holds its signing data in SignatureInfo
 * and the integrity, signer certificate and TSA certificate statuses in SignatureStatusDetails.
 * All times and certificate dates are kept as strings.
 */
using System.Collections.Generic;

namespace MPKISignService
{
    /// <summary>
    /// Pairs a numeric status with its text; the document, each signature, integrity and both
    /// certificate statuses all reuse this shape.
    /// </summary>
    public class StatusDescription
    {
        public int Status { get; set; }
        public string Description { get; set; }
    }

    public class SignatureInfo
    {
        public string SigningTime { get; set; }
        public JsonCertInfo SignerCert { get; set; }
        public JsonCertInfo TSACert { get; set; }
        public string TspValue { get; set; }
    }

    public class SignatureStatusDetails
    {
        public StatusDescription Integrity { get; set; }
        public StatusDescription SignerCertStatus { get; set; }
        public StatusDescription TSACertStatus { get; set; }
    }

    public class JsonCertInfo
    {
        public string Subject { get; set; }
        public string Email { get; set; }
        public string Issuer { get; set; }
        public string SerialNumber { get; set; }
        public string ValidFrom { get; set; }
        public string ValidTo { get; set; }
        public string Base64Data { get; set; }
        public string Thumbprint { get; set; }
    }

    public class PdfSignatureStatus
    {
        public string SignatureName { get; set; }
        public StatusDescription ValidationStatus { get; set; }
        public SignatureInfo SigInfo { get; set; }
        public SignatureStatusDetails ValidationDetails { get; set; }
    }

    public class PdfVerificationResult
    {
        public string Filename { get; set; }
        public StatusDescription DocumentStatus { get; set; }
        public string CheckingTime { get; set; }
        public List<PdfSignatureStatus> SignatureDetails { get; set; }
    }
}
