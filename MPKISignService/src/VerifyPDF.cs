/*
 * Checks the digital signatures in a PDF sent to a SOAP web method and returns the result as a
 * JSON string. Verify writes the bytes to a temporary file for this request, confirms the file is
 * a PDF and lets PdfVerifier list its signatures. Each signature is then rated on three parts:
 * content integrity, the signer certificate and the timestamp authority certificate. Those three
 * ratings give a verdict for the signature, and the signature verdicts give one for the document.
 * Statuses are 0 valid, 1 insufficient and 2 invalid, with 200 for an unsigned document and 503
 * for a failed request.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Web;
using System.Web.Configuration;
using System.Web.Script.Serialization;
using System.Web.Services;
using log4net;
using MPKICrypto;

namespace MPKISignService
{
    /// <summary>
    /// Holds a validation code and a file ID as plain settable strings, both null until assigned.
    /// </summary>
    public class ValidationResp
    {
        /// <summary>
        /// Free-form string with no format enforced by this class.
        /// </summary>
        public string ValidationCode { get; set; }
        public string FileID { get; set; }
    }

    /// <summary>
    /// The attributes publish the class as an ASMX SOAP service in that XML namespace, claim WS-I
    /// Basic Profile 1.1 conformance and keep it out of the designer toolbox.
    /// </summary>
    [WebService(Namespace = "http://signing.example/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    public class VerifyPDF : WebService
    {
        /// <summary>
        /// Takes the raw PDF bytes and returns a JSON string, not a typed SOAP object. Passing
        /// revocationChecking as true can turn online revocation lookups on when the configuration
        /// leaves them off, but false cannot turn them off when the setting is "1".
        /// </summary>
        [WebMethod]
        public string Verify(byte[] inPdf, bool revocationChecking)
        {
            // Logging is configured again on each call, before anything can be logged.
            log4net.Config.XmlConfigurator.Configure();
            // The logger is taken per call, after configuration, and is used by the error catch
            // and the cleanup in finally.
            var logger = log4net.LogManager.GetLogger(typeof(VerifyPDF));

            // Filled only on the error paths, where it becomes the Description of the 503 result.
            string errMessage = "";
            // Starts as null so the cleanup can tell whether a file was ever written; File.Exists
            // returns false for null, so a request rejected before writing deletes nothing.
            string filename = null;

            // Each branch assigns this before serializing it, so it is always set when it is
            // returned.
            PdfVerificationResult result;
            // JavaScriptSerializer turns the public properties into JSON keys; properties left
            // null, such as SignatureDetails on the early returns, are written as null.
            JavaScriptSerializer j = new JavaScriptSerializer();
            // Two levels are needed: the inner catch turns any failure into a 503 JSON reply, and
            // the outer finally deletes the temporary file after that reply or any other return
            // value has been computed.
            try
            {
                // Every exception raised while handling the PDF lands in the single catch at the
                // end of this block.
                try
                {
                    // A null body goes to the catch below and returns status 503 with the message,
                    // rather than throwing out of the web method.
                    if (inPdf == null)
                        throw new ArgumentException("Nội dung tệp PDF không hợp lệ");

                    // Read once per request and reused for both certificate checks; a missing key
                    // yields null, which never equals "1", so the caller's flag then decides
                    // alone.
                    var revokeChecking = WebConfigurationManager.AppSettings["REVOCATION_CHECKING_CRL"];

                    // A fresh GUID per request keeps concurrent calls from writing to the same
                    // temporary file.
                    filename = Server.MapPath(String.Format("~/files/{0}.pdf", Guid.NewGuid().ToString("D")));
                    // The full server path is logged so a leftover temporary file can be matched
                    // to its request.
                    logger.Info("Set filename: " + filename);

                    // WriteAllBytes creates the file or overwrites it; if the files folder does
                    // not exist it throws, and the request ends as a 503.
                    System.IO.File.WriteAllBytes(filename, inPdf);
                    logger.Info("Ghi nội dung pdf vào đường dẫn filename");
                    // The content is written to disk first because the PDF check and the verifier
                    // both work on a file path.
                    if (!PdfSigner.IsPDF(filename))
                    {
                        // The prefix matches the one the general catch adds, so both invalid-input
                        // paths read alike.
                        errMessage = "Lỗi xác thực: Nội dung tệp PDF không hợp lệ";
                        // Uses the same 503 code as an exception, so a caller cannot tell a
                        // non-PDF upload apart from an internal failure by status alone.
                        result = new PdfVerificationResult
                        {
                            DocumentStatus = new StatusDescription
                            {
                                Status = 503,
                                Description = errMessage
                            },
                            CheckingTime = DateTime.Now.ToString()
                        };
                        // Returning here still runs the finally block, so the rejected file is
                        // removed.
                        return j.Serialize(result);
                    }
                    
                    // The verifier gets the path written above, not the byte array.
                    PdfVerifier v = new PdfVerifier(filename);

                    // Each entry describes one signature and is processed in list order, which is
                    // also the order of SignatureDetails in the reply.
                    List<PDFSignatureInfo> signatures = v.Verify();
                    // A well-formed PDF with no signatures is a success (status 200) and carries
                    // no SignatureDetails list.
                    if (signatures.Count == 0)
                    {
                        result = new PdfVerificationResult
                        {
                            DocumentStatus = new StatusDescription
                            {
                                Status = 200,
                                Description = "Tài liệu chưa được ký số"
                            },
                            CheckingTime = DateTime.Now.ToString()
                        };
                        // The finally block still deletes the file after this return.
                        return j.Serialize(result);
                        
                    }

                    // DocumentStatus is a placeholder here and is replaced after the loop, once
                    // every signature has been rated.
                    result = new PdfVerificationResult
                    {
                        DocumentStatus = new StatusDescription(),
                        CheckingTime = DateTime.Now.ToString(),
                        SignatureDetails = new List<PdfSignatureStatus>()
                    };

                    // Each signature is rated on its own; a failed certificate check is turned
                    // into a status for that signature, while other exceptions in the loop abort
                    // the whole request.
                    foreach (PDFSignatureInfo sig in signatures)
                    {
                        // Certificate fields start as null and TspValue as an empty string, so a
                        // missing TSA certificate or timestamp shows up as null or empty in the
                        // JSON. The three ValidationDetails statuses are set by the branches
                        // below, and each path through them sets every one.
                        PdfSignatureStatus sigstatus = new PdfSignatureStatus
                        {
                            SignatureName = sig.SignatureName,
                            SigInfo = new SignatureInfo
                            {
                                SigningTime = sig.SigningTime.ToString(),
                                SignerCert = null,
                                TspValue = "",
                                TSACert = null

                            },

                            ValidationDetails = new SignatureStatusDetails(),
                            ValidationStatus = new StatusDescription()
                        };
                        
                        // The signer certificate is read without a null check, unlike the TSA
                        // certificate below; a failure here falls through to the outer catch and
                        // fails the whole request.
                        CertInfo signerInfo = new CertInfo(sig.SignerCert);

                        // Dates use DateTime.ToString, so their format follows the server's
                        // current culture, and Base64Data carries the certificate bytes exactly as
                        // the signature supplied them.
                        sigstatus.SigInfo.SignerCert = new JsonCertInfo{
                            Subject = signerInfo.CommonName,
                            Email = signerInfo.Email,
                            ValidTo = signerInfo.X509.NotAfter.ToString(),
                            ValidFrom = signerInfo.X509.NotBefore.ToString(),
                            SerialNumber = signerInfo.X509.SerialNumber,
                            Base64Data = Convert.ToBase64String(sig.SignerCert)
                        };

                        // Only the TSA certificate is optional, and when it is missing
                        // SigInfo.TSACert stays null.
                        if (sig.TSACert != null)
                        {
                            CertInfo tspInfo = new CertInfo(sig.TSACert);

                            sigstatus.SigInfo.TSACert = new JsonCertInfo{
                                Subject = tspInfo.CommonName,
                                Email = tspInfo.Email,
                                ValidTo = tspInfo.X509.NotAfter.ToString(),
                                ValidFrom = tspInfo.X509.NotBefore.ToString(),
                                SerialNumber = tspInfo.X509.SerialNumber,
                                Base64Data = Convert.ToBase64String(sig.TSACert)
                            };
                        }

                        // The timestamp value is left as an empty string when the signature
                        // carries the MaxValue marker.
                        if (sig.TspValue != DateTime.MaxValue)
                            sigstatus.SigInfo.TspValue = sig.TspValue.ToString();


                        // SignatureStatus is tested as flags: only an exact Valid counts as
                        // intact, any result with the Modified bit is reported as changed content,
                        // and any other value is treated as a malformed signature.
                        if (sig.SignatureStatus == SignatureValidity.Valid)
                        {
                            // Signature OK
                            sigstatus.ValidationDetails.Integrity = new StatusDescription
                            {
                                Status = 0,
                                Description = "Nội dung tài liệu chưa bị thay đổi"
                            };
                        }
                        else if ((sig.SignatureStatus & SignatureValidity.Modified) != 0)
                        {
                            // Any status with the Modified bit lands here, even if other bits are
                            // set too.
                            sigstatus.ValidationDetails.Integrity = new StatusDescription
                            {
                                Status = 2,
                                Description = "Nội dung tài liệu đã bị thay đổi"
                            };
                        }
                        else
                        {
                            // Reached for any non-Valid status without the Modified bit.
                            sigstatus.ValidationDetails.Integrity = new StatusDescription
                            {
                                Status = 1,
                                Description = "Lỗi khuôn dạng chữ ký số"
                            };
                        }

                        // DateTime.MaxValue marks a signature without a timestamp value; in that
                        // case certificates are checked as of the signing time the PDF claims,
                        // otherwise as of the timestamp.
                        var chkDate = sig.TspValue == DateTime.MaxValue ? sig.SigningTime : sig.TspValue;
                        // The catches below turn every failure in this check into a status for
                        // this signature, so a bad signer certificate never stops the other
                        // signatures from being rated.
                        try
                        {
                            // The certificate is parsed again from the same bytes into an
                            // X509Certificate2. Any exception other than CertCheckingException
                            // raised here or in Check ends as status 1, not as a request failure.
                            CertChecker chk = new CertChecker(new System.Security.Cryptography.X509Certificates.X509Certificate2(sig.SignerCert), chkDate, true, false, null);
                            // Online revocation lookups are made when the caller asks for them
                            // (revocationChecking) or the REVOCATION_CHECKING_CRL setting is
                            // exactly "1".
                            chk.OnlineCheckingAllowed = revocationChecking || revokeChecking == "1";
                            // With OCSP turned off, revocation can only be checked through CRLs,
                            // and only when online checking is allowed.
                            chk.CheckingViaOcsp = false;

                            // The result is mapped to a status only through the switch below.
                            CertVerificationStatus status = chk.Check();

                            // Outcomes that say the certificate itself is bad throw
                            // CertCheckingException and end up as status 2 (invalid); outcomes
                            // that only mean the check could not finish, such as a download or CRL
                            // problem, throw a plain Exception and end up as status 1
                            // (insufficient). Keep that split when adding cases, since the catch
                            // order below depends on it.
                            switch (status)
                            {
                                case CertVerificationStatus.Revoked:
                                    throw new CertCheckingException("Chứng thư số đã bị thu hồi");
                                case CertVerificationStatus.Expired:
                                    throw new CertCheckingException("Chứng thư số đã hết hạn sử dụng");
                                case CertVerificationStatus.NotYetValid:
                                    throw new CertCheckingException("Chứng thư số chưa có hiệu lực");
                                case CertVerificationStatus.DownloadError:
                                    throw new Exception("Lỗi tải danh sách chứng thư bị thu hồi");
                                case CertVerificationStatus.CARevoked:
                                    throw new CertCheckingException("Chứng thư số CA đã bị thu hồi");
                                case CertVerificationStatus.BadChain:
                                    throw new CertCheckingException("Đường dẫn chứng thực không hợp lệ");
                                case CertVerificationStatus.BadCRL:
                                    throw new Exception("Danh sách CTS bị thu hồi không hợp lệ");
                                case CertVerificationStatus.BadCRLLinks:
                                    throw new Exception("Lỗi cấu trúc CTS - đường dẫn danh sách CTS bị thu hồi không hợp lệ");
                                case CertVerificationStatus.OCSPUnknown:
                                    throw new Exception("Dịch vụ OCSP trả về kết quả UNKNOWN");
                                case CertVerificationStatus.CheckingFailed:
                                    // A certificate that cannot be trusted counts as invalid
                                    // (status 2), not as missing information.
                                    throw new CertCheckingException("Chứng thư số không tin cậy");                                    
                                // When revocation was not checked online the certificate is still
                                // reported as status 0, so the signature can be rated valid
                                // without any CRL lookup.
                                case CertVerificationStatus.NoCRLCheckOnline:
                                    sigstatus.ValidationDetails.SignerCertStatus = new StatusDescription
                                    {
                                        Status = 0,
                                        Description = "Chứng thư số không được kiểm tra trực tuyến"
                                    };
                                    break;
                                // Any outcome not listed above counts as a valid certificate, so a
                                // new CertVerificationStatus value is rated 0 unless it gets its
                                // own case.
                                default:
                                    sigstatus.ValidationDetails.SignerCertStatus = new StatusDescription
                                    {
                                        Status = 0,
                                        Description = "Chứng thư số hợp lệ"
                                    };
                                    break;
                            }
                        }
                        catch (CertCheckingException te)
                        {
                            // This catch must come before the general one, since C# rejects a
                            // catch that an earlier catch of a base type already covers.
                            sigstatus.ValidationDetails.SignerCertStatus = new StatusDescription
                            {
                                Status = 2,
                                Description = "Không hợp lệ: " + te.Message                                
                            };
                        }
                        catch (Exception tee)
                        {
                            // The Exception messages from the switch, and any error raised by the
                            // checker itself, are shown after the prefix.
                            sigstatus.ValidationDetails.SignerCertStatus = new StatusDescription
                            {
                                Status = 1,
                                Description = "Không đủ thông tin kiểm tra: " + tee.Message
                            };
                        }

                        // A signature with no timestamp gets TSA status 1, so by the rule below it
                        // can never be fully valid, at best insufficient.
                        if (sig.TSACert == null)
                        {
                            sigstatus.ValidationDetails.TSACertStatus = new StatusDescription
                            {
                                Status = 1,
                                Description = "Chữ ký không được cấp dấu thời gian"
                            };
                        }
                        else
                        {
                            // This block mirrors the signer check above with the same mapping of
                            // outcomes to statuses; a change to one should normally be made in
                            // both.
                            try
                            {
                                // The TSA certificate is checked at the same chkDate as the
                                // signer, which is the timestamp or, when there is none, the
                                // claimed signing time.
                                CertChecker chk = new CertChecker(new System.Security.Cryptography.X509Certificates.X509Certificate2(sig.TSACert), chkDate, true, false, null);
                                chk.OnlineCheckingAllowed = revocationChecking || revokeChecking == "1";
                                chk.CheckingViaOcsp = false;

                                CertVerificationStatus status = chk.Check();

                                switch (status)
                                {
                                    case CertVerificationStatus.Revoked:
                                        throw new CertCheckingException("Chứng thư số đã bị thu hồi");
                                    case CertVerificationStatus.Expired:
                                        throw new CertCheckingException("Chứng thư số đã hết hạn sử dụng");
                                    case CertVerificationStatus.NotYetValid:
                                        throw new CertCheckingException("Chứng thư số chưa có hiệu lực");
                                    case CertVerificationStatus.DownloadError:
                                        throw new Exception("Lỗi tải danh sách chứng thư bị thu hồi");
                                    case CertVerificationStatus.CARevoked:
                                        throw new CertCheckingException("Chứng thư số CA đã bị thu hồi");
                                    case CertVerificationStatus.BadChain:
                                        throw new CertCheckingException("Đường dẫn chứng thực không hợp lệ");
                                    case CertVerificationStatus.BadCRL:
                                        throw new Exception("Danh sách CTS bị thu hồi không hợp lệ");
                                    case CertVerificationStatus.BadCRLLinks:
                                        throw new Exception("Lỗi cấu trúc CTS - đường dẫn danh sách CTS bị thu hồi không hợp lệ");
                                    case CertVerificationStatus.OCSPUnknown:
                                        throw new Exception("Dịch vụ OCSP trả về kết quả UNKNOWN");                                    
                                    case CertVerificationStatus.CheckingFailed:
                                        throw new CertCheckingException("Chứng thư số không tin cậy");

                                    // As with the signer, a check made without an online lookup
                                    // still gives status 0.
                                    case CertVerificationStatus.NoCRLCheckOnline:
                                        sigstatus.ValidationDetails.TSACertStatus = new StatusDescription
                                        {
                                            Status = 0,
                                            Description = "Chứng thư số không được kiểm tra trực tuyến"
                                        };
                                        break;
                                    // Unlisted outcomes count as valid, as in the signer switch.
                                    default:
                                        sigstatus.ValidationDetails.TSACertStatus = new StatusDescription
                                        {
                                            Status = 0,
                                            Description = "Chứng thư số hợp lệ"
                                        };
                                        break;
                                }
                            }
                            catch (CertCheckingException te)
                            {
                                // Status 2 here makes the whole signature invalid by the rule
                                // below.
                                sigstatus.ValidationDetails.TSACertStatus = new StatusDescription
                                {
                                    Status = 2,
                                    Description = "Không hợp lệ: " + te.Message
                                };
                                
                            }
                            catch (Exception tee)
                            {
                                // Status 1 here can make the signature insufficient at worst,
                                // never invalid.
                                sigstatus.ValidationDetails.TSACertStatus = new StatusDescription
                                {
                                    Status = 1,
                                    Description = "Không đủ thông tin kiểm tra: " + tee.Message
                                };
                            }
                        }

                        // The verdict for one signature needs all three parts at status 0 to be
                        // valid, and any single status 2 makes it invalid; everything else, such
                        // as a missing timestamp (TSA status 1) with a good integrity and signer,
                        // counts as insufficient information.
                        if (sigstatus.ValidationDetails.Integrity.Status == 0 &&
                            sigstatus.ValidationDetails.SignerCertStatus.Status == 0 &&
                            sigstatus.ValidationDetails.TSACertStatus.Status == 0
                            )
                        {
                            // ValidationStatus was created in the initializer, so its fields are
                            // set directly instead of being replaced.
                            sigstatus.ValidationStatus.Status = 0;
                            sigstatus.ValidationStatus.Description = "Chữ ký hợp lệ";
                        }
                        else if (sigstatus.ValidationDetails.Integrity.Status == 2 ||
                            sigstatus.ValidationDetails.SignerCertStatus.Status == 2 ||
                            sigstatus.ValidationDetails.TSACertStatus.Status == 2
                            )
                        {
                            // Example: integrity 0, signer 1 and TSA 2 give 2 here, because the
                            // first test fails and one part is 2.
                            sigstatus.ValidationStatus.Status = 2;
                            sigstatus.ValidationStatus.Description = "Chữ ký không hợp lệ";
                        }
                        else
                        {
                            // Example: integrity 0, signer 0 and TSA 1 (no timestamp) fail both
                            // tests above and end here as 1.
                            sigstatus.ValidationStatus.Status = 1;
                            sigstatus.ValidationStatus.Description = "Không đủ thông tin xác thực chữ ký";
                        }
                            

                        // Added only after all three parts and the verdict are set, so no entry in
                        // the list is half filled.
                        result.SignatureDetails.Add(sigstatus);                        
                    }

                    // The document verdict takes the worst signature: one invalid signature makes
                    // status 2 even when others are only insufficient, then any insufficient gives
                    // 1, otherwise 0. With three signatures rated 0, 1 and 2 the document is 2.
                    bool atLeastOneInvalid = false;
                    // Both flags start false, so a list of signatures that are all status 0 leaves
                    // them false and gives document status 0.
                    bool atLeastOneInsufficient = false;
                    // The list always has at least one entry here, since an empty signature list
                    // returned earlier.
                    foreach (var si in result.SignatureDetails)
                    {
                        // Because this is an else-if, a signature rated 0 sets neither flag.
                        if (si.ValidationStatus.Status == 2)
                            atLeastOneInvalid = true;
                        else if (si.ValidationStatus.Status == 1)
                            atLeastOneInsufficient = true;
                    }

                    // Invalid is tested first, so it wins over insufficient when both flags are
                    // set.
                    if (atLeastOneInvalid)
                    {
                        result.DocumentStatus = new StatusDescription
                        {
                            Status = 2,
                            Description = "Ít nhất một chữ ký số  trên tài liệu không hợp lệ"
                        };
                    }
                    else if (atLeastOneInsufficient)
                    {
                        result.DocumentStatus = new StatusDescription
                        {
                            Status = 1,
                            Description = "Ít nhất một chữ ký số  trên tài liệu không đủ thông tin xác thực"
                        };
                    }
                    else
                    {
                        // Reached only when every signature was rated 0.
                        result.DocumentStatus = new StatusDescription
                        {
                            Status = 0,
                            Description = "Tất cả chữ ký số trên tài liệu đều hơp lệ"
                        };
                    }

                    // The finally block runs after the JSON is built, so the file is deleted once
                    // the reply is ready.
                    return j.Serialize(result);
                }
                catch (Exception e)
                {
                    // The exception message is shown to the caller after the same prefix the
                    // non-PDF path uses.
                    errMessage = "Lỗi xác thực: " + e.Message;
                    // The exception object is passed as well, so the log keeps its stack trace,
                    // which the JSON reply does not carry.
                    logger.Error(errMessage, e);
                    // Like the early returns, this reply has no SignatureDetails, so partial
                    // results from the loop are dropped.
                    result = new PdfVerificationResult
                    {
                        DocumentStatus = new StatusDescription
                        {
                            Status = 503,
                            Description = errMessage
                        },
                        CheckingTime = DateTime.Now.ToString()
                    };
                    return j.Serialize(result);
                }
            }
            finally
            {
                // Cleanup errors are caught here so that a failed delete cannot replace the JSON
                // already being returned with an exception.
                try
                {
                    // Exists guards both a null filename and a write that never happened.
                    if (System.IO.File.Exists(filename))
                        System.IO.File.Delete(filename);
                }
                catch (Exception fe)
                {
                    // A failed delete is only logged, so the temporary file stays in the files
                    // folder.
                    logger.Error("Xóa file tạm lỗi: " + fe.Message, fe);
                }
            }
        }
    }
}
