/*
 * Exposes a SOAP web service that puts a signature image on a PDF and signs it through
 * MPKICrypto's PdfSigner, either in one call or in two steps. Each signing method reads
 * application settings and finds the signer's certificate. It uses a cached .cer file under
 * ~/certs if one exists; otherwise it fetches the certificate by phone from an MSSP or AP service
 * and caches it. It then writes its inputs to GUID-named files under ~/files, lets PdfSigner write
 * an output file, and returns that file's bytes. CalculateVC and SignFinal must be called in that
 * order: the first leaves a JSON state file keyed by a GUID, which the second reads and removes
 * once it succeeds. Failures are logged and sent back to the client as a SoapException with the
 * server fault code.
 */
using System;
using System.ComponentModel.Design;
using System.ComponentModel.Design.Serialization;
using System.IO;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using System.Web.Configuration;
using System.Web.Script.Serialization;
using System.Web.Services;
using System.Web.Services.Protocols;
using iTextSharp.text.pdf;
using log4net;
using log4net.Config;
using MPKICrypto;
using Org.BouncyCastle.Security;

namespace MPKISignService
{
    /// <summary>
    /// The class declares no fields, so each call builds its own logger, settings and PdfSigner.
    /// Calls share state only through files on disk: cached certificates in ~/certs, and the
    /// GUID-named PDF and JSON files in ~/files.
    /// </summary>
    [WebService(Namespace = "http://signing.example/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class SignPDF : System.Web.Services.WebService
    {

        /// <summary>
        /// Signs the document in one call and returns the signed PDF. No page or position is
        /// passed, unlike SignLoc. Control leaves in one of two ways. The return inside try runs
        /// finally first, which deletes the working files. Otherwise a catch block fills
        /// respMessage, finally runs, and the SoapException at the end is thrown.
        /// </summary>
        [WebMethod]
        public byte[] Sign(byte[] inPdf, String messageToBeDisplayed, String phone, String signerName, byte[] imgBuff, int width, int height, string tsaUrl)
        {
          
            // Reloads the log4net configuration from the application configuration file on every
            // request; the logger is fetched here per call.
            XmlConfigurator.Configure();
            var log = LogManager.GetLogger(typeof(SignPDF));

            // These locals start as null so finally can tell what was created before a failure:
            // File.Exists(null) returns false, and sigImg is disposed only if the image was
            // loaded.
            Image sigImg = null;
            String tempFile = null;
            String filename = null;

            String outPdf = null;

            byte[] certBuff = null;

            // Stays empty on success; each catch block replaces it with a non-empty, prefixed
            // message that becomes the text of the SOAP fault.
            String respMessage = "";
            try
            {
                // Only null is rejected here; an empty array is not checked and is left to the
                // later image and PDF steps, where a failure lands in the general catch.
                if (inPdf == null)
                    throw new ArgumentException("Nội dung tệp PDF không hợp lệ");
                if (imgBuff == null)
                    throw new ArgumentException("Nội dung ảnh chữ ký không hợp lệ");

                //License
                string LICENSE_KEY = WebConfigurationManager.AppSettings["LICENSE_KEY"];
                // A missing or empty LICENSE_KEY throws a plain Exception, reported by the last
                // catch as a process error. The key is handed to Authorization before any
                // PdfSigner is created.
                if (string.IsNullOrEmpty(LICENSE_KEY)) throw new Exception("Thông tin mã đăng ký chưa được thiết lập");
                Authorization.SetKey(LICENSE_KEY);

                // All settings are read up front even when a branch does not use them. A missing
                // key yields null, which the IsNullOrEmpty and == "1" tests below treat as unset
                // or off.
                string mssp_mode = WebConfigurationManager.AppSettings["MSSP_MODE"];
                string APcertPath = WebConfigurationManager.AppSettings["AP_CERT_PATH"];
                string APcertPassword = WebConfigurationManager.AppSettings["AP_CERT_PWD"];
                string APfullId = WebConfigurationManager.AppSettings["AP_ID"];
                string APpwd = WebConfigurationManager.AppSettings["AP_ID_PWD"];
                string CRLmode = WebConfigurationManager.AppSettings["REVOCATION_CHECKING_CRL"];
                string OCSPmode = WebConfigurationManager.AppSettings["REVOCATION_CHECKING_OCSP"];

                // GetCertFilePath maps the phone to ~/certs/_<phone>.cer. It throws
                // ArgumentException when the phone would place the file outside that folder, so
                // the first catch reports that case as a parameter error.
                var file = GetCertFilePath(phone);
                log.Info("Set cert file name: " + file);
                PdfSigner signer;
                // The cached certificate is tried first. If the file exists but cannot be parsed,
                // only a warning is logged and certBuff stays null. The branch below then fetches
                // the certificate again and overwrites the cache file.
                if (File.Exists(file))
                {
                    try
                    {
                        X509Certificate2 filecert = new X509Certificate2(file);
                        certBuff = filecert.RawData;
                        log.Info(string.Format("Get Cert from file name: {0}", file));
                    }
                    catch (Exception e)
                    {
                        log.Warn(String.Format("Lỗi đọc CTS trong thư mục: {0}", file), e);
                    }
                }

                // MSSP mode is on for any non-empty value other than "0", for example "1" or
                // "true"; a missing setting selects the AP branch. The four AP settings are
                // checked even when the certificate came from the cache, because they are also
                // given to PdfSigner further down.
                if (!String.IsNullOrEmpty(mssp_mode) && mssp_mode != "0")
                {
                    if (String.IsNullOrEmpty(APcertPath))
                        throw new Exception("Chưa cấu hình đường dẫn chứng thư số AP");

                    if (String.IsNullOrEmpty(APcertPassword))
                        throw new Exception("Chưa cấu hình mật khẩu chứng thư số AP");
                    if (String.IsNullOrEmpty(APfullId))
                        throw new Exception("Chưa cấu hình định danh AP để truy cập MSSP");
                    if (String.IsNullOrEmpty(APpwd))
                        throw new Exception("Chưa cấu hình mật khẩu truy cập MSSP");
                    // The remote lookup runs only when no usable cached certificate was found, so
                    // a valid cache file avoids any network call for the certificate.
                    if (certBuff == null)
                    {
                        // Built with the AP identity and password plus the AP certificate path and
                        // password, in that order.
                        MSSP_API mssp = new MSSP_API(APfullId, APpwd, APcertPath, APcertPassword);
                        try
                        {
                            // The fetch and the cache write share one try. If saving the .cer file
                            // fails, that is also reported as GetCertException, with the original
                            // exception kept as the inner exception.
                            certBuff = mssp.GetCert(phone);
                            log.Info(string.Format("Get cert from MSSP, phone={0}", phone));

                            File.WriteAllBytes(file, certBuff);
                            log.Info("Ghi nội dung certificate vào filename");
                        }
                        catch (Exception e)
                        {
                            throw new GetCertException("Không lấy được thông tin chứng thư số tương ứng với số điện thoại qua MSSP", e);
                        }
                    }
                }
                else
                {

                    // The AP branch needs none of the AP settings; AP_API is created without
                    // arguments and only the phone is passed to it.
                    if (certBuff == null)
                    {
                        try
                        {
                            AP_API ap = new AP_API();
                            certBuff = ap.GetCert(phone);
                            log.Info(string.Format("Get cert from AP, phone={0}", phone));

                            File.WriteAllBytes(file, certBuff);
                            log.Info("Ghi nội dung certificate vào filename");
                        }
                        catch (Exception e)
                        {
                            throw new GetCertException("Không lấy được thông tin chứng thư số tương ứng với số điện thoại qua AP", e);
                        }
                    }

                }
                // Path.GetTempFileName creates an empty file at once, so tempFile exists from this
                // point and finally must delete it.
                tempFile = Path.GetTempFileName();

                log.Info("Tạo file tạm temp: " + tempFile);

                // A new GUID in "D" format names the working copy, so concurrent requests use
                // different files. For example, a file
                // ~/files/1b4e28ba-2fa1-11d2-883f-0016d3cca427.pdf gets the output
                // 1b4e28ba-2fa1-11d2-883f-0016d3cca427.signed.pdf in the same folder.
                filename =
                    Server.MapPath(String.Format("~/files/{0}.pdf", System.Guid.NewGuid().ToString("D")));
                log.Info("Set filename: " + filename);
                
                outPdf = Path.Combine(Path.GetDirectoryName(filename), 
                    String.Format("{0}.signed.pdf", Path.GetFileNameWithoutExtension(filename)));
                log.Info("Set outPdf: " + outPdf);
                // The image bytes go through a file because Image.FromFile takes a path. GDI+
                // keeps that file locked while the image is alive, so finally disposes sigImg
                // before deleting tempFile.
                File.WriteAllBytes(tempFile, imgBuff);
                log.Info("Ghi nội dung ảnh imgBuff vào file temp");

                sigImg = Image.FromFile(tempFile);
                log.Info("Đọc file ảnh temp vào sigImg");

                // PdfSigner works with paths: it reads this file and writes its result to outPdf,
                // so both names must be set before it is constructed.
                File.WriteAllBytes(filename, inPdf);

                log.Info("Ghi nội dung pdf vào đường dẫn filename");

                signer = new PdfSigner(filename, outPdf, phone, signerName);
                log.Info("Khởi tạo PdfSigner với Số ĐT: " + phone + " và Tên người ký: " + signerName);

                // The bytes come from the cache or the remote lookup above. If they are not a
                // valid certificate, the constructor throws a CryptographicException, which the
                // last catch reports as a process error.
                signer.Cert = new X509Certificate2(certBuff);

                // Revocation checking is turned on only when the setting is exactly "1"; any other
                // value, including a missing one, turns it off.
                signer.AllowOnlineCheckingCert = CRLmode == "1";
                signer.AllowCheckingCertViaOCSP = OCSPmode == "1";

                // Repeats the MSSP_MODE test from above, so the signer receives the AP credentials
                // only in MSSP mode and runs with MSSPMode false otherwise.
                if (!String.IsNullOrEmpty(mssp_mode) && mssp_mode != "0")
                {
                    signer.MSSPMode = true;
                    signer.APCertPath = APcertPath;
                    signer.APCertPassword = APcertPassword;
                    signer.APID = APfullId;
                    signer.APPWD = APpwd;
                }
                else
                {
                    signer.MSSPMode = false;
                }

                signer.MessageToBeDisplayed = messageToBeDisplayed;
                // GRAPHIC rendering draws only the supplied image in the signature field. The
                // image is sized by the width and height the caller passed.
                signer.SignatureAppearance = PdfSignatureAppearance.RenderingMode.GRAPHIC;
                signer.SignatureImage = sigImg;
                signer.SignatureWidth = width;
                signer.SignatureHeight = height;
                signer.TsaUrl = tsaUrl;
                // SignApprove reads filename and writes outPdf; the result must be read back
                // before finally deletes it.
                signer.SignApprove();
                log.Info("Ký số thành công.");

                // The byte array is produced before finally runs, so deleting outPdf there does
                // not affect what the client receives.
                return File.ReadAllBytes(outPdf);
            }
            catch (ArgumentException ae)
            {
                // Catch order matters: the specific exception types come before Exception. Each
                // adds its own prefix, so the client can tell parameter, certificate-lookup,
                // signing and other failures apart by the fault text.
                respMessage = "Lỗi tham số ký: " + ae.Message;
                log.Error(respMessage, ae);
            }
            catch (GetCertException ge)
            {
                respMessage = "Lỗi kết nối dịch vụ ký số di động: " + ge.Message;
                log.Error(respMessage, ge);
            }
            catch (SignatureException se)
            {
                respMessage = "Lỗi ký số: " + se.Message;
                log.Error(respMessage, se);
            }
            catch (Exception ex)
            {
                respMessage = "Lỗi tiến trình: " + ex.Message;
                log.Error(respMessage, ex);
            }
            finally
            {
                // Disposing the image first releases the GDI+ lock on tempFile, so the delete
                // below can succeed.
                if (sigImg != null) sigImg.Dispose();
                // Errors while deleting are logged and swallowed, so they cannot replace the
                // returned result or the original error message.
                try
                {
                    if (File.Exists(tempFile)) File.Delete(tempFile);
                    if (File.Exists(filename)) File.Delete(filename);
                    if (File.Exists(outPdf)) File.Delete(outPdf);
                } catch (Exception e)
                {
                    log.Error("Xóa file tạm lỗi: " + e.Message, e);
                }       
                
            }
            // Reached only after a catch block ran, because a successful call returns from inside
            // try.
            throw new SoapException(respMessage, SoapException.ServerFaultCode);
        }

        /// <summary>
        /// First half of the two-step flow. It prepares the document exactly as Sign does and asks
        /// PdfSigner.CalculateVC for a ValidationInfo, which it stores as JSON in
        /// ~/files/&lt;fileId&gt;.json. It returns a JSON string holding the validation code and
        /// the fileId, and the client must pass that fileId to SignFinal.
        /// </summary>
        [WebMethod]
        public String CalculateVC(byte[] inPdf, String phone, String signerName, byte[] imgBuff, int width, int height)
        {

            XmlConfigurator.Configure();
            var log = LogManager.GetLogger(typeof(SignPDF));

            String respMessage = "";

            Image sigImg = null;
            String tempFile = null;
            // fileId is the key shared with SignFinal: the working PDF, the intermediate output
            // and the JSON state file are all named after it.
            String fileId = null;
            String filename = null;

            String outPdf = null;

            String fileIdPath = null;

            byte[] certBuff = null;

            try
            {
                if (inPdf == null)
                    throw new ArgumentException("Nội dung tệp PDF không hợp lệ");
                if (imgBuff == null)
                    throw new ArgumentException("Nội dung ảnh chữ ký không hợp lệ");

                //License
                string LICENSE_KEY = WebConfigurationManager.AppSettings["LICENSE_KEY"];
                if (string.IsNullOrEmpty(LICENSE_KEY)) throw new Exception("Thông tin mã đăng ký chưa được thiết lập");
                Authorization.SetKey(LICENSE_KEY);

                string mssp_mode = WebConfigurationManager.AppSettings["MSSP_MODE"];
                string APcertPath = WebConfigurationManager.AppSettings["AP_CERT_PATH"];
                string APcertPassword = WebConfigurationManager.AppSettings["AP_CERT_PWD"];
                string APfullId = WebConfigurationManager.AppSettings["AP_ID"];
                string APpwd = WebConfigurationManager.AppSettings["AP_ID_PWD"];
                string CRLmode = WebConfigurationManager.AppSettings["REVOCATION_CHECKING_CRL"];
                string OCSPmode = WebConfigurationManager.AppSettings["REVOCATION_CHECKING_OCSP"];

                // Certificate lookup and caching follow the same rules as in Sign: cache first,
                // then MSSP or AP depending on MSSP_MODE.
                var file = GetCertFilePath(phone);
                log.Info("Set cert file name: " + file);
                PdfSigner signer;
                if (File.Exists(file))
                {
                    try
                    {
                        X509Certificate2 filecert = new X509Certificate2(file);
                        certBuff = filecert.RawData;
                        log.Info(string.Format("Get Cert from file name: {0}", file));
                    }
                    catch (Exception e)
                    {
                        log.Warn(String.Format("Lỗi đọc CTS trong thư mục: {0}", file), e);
                    }
                }

                if (!String.IsNullOrEmpty(mssp_mode) && mssp_mode != "0")
                {
                    if (String.IsNullOrEmpty(APcertPath))
                        throw new Exception("Chưa cấu hình đường dẫn chứng thư số AP");

                    if (String.IsNullOrEmpty(APcertPassword))
                        throw new Exception("Chưa cấu hình mật khẩu chứng thư số AP");
                    if (String.IsNullOrEmpty(APfullId))
                        throw new Exception("Chưa cấu hình định danh AP để truy cập MSSP");
                    if (String.IsNullOrEmpty(APpwd))
                        throw new Exception("Chưa cấu hình mật khẩu truy cập MSSP");
                    if (certBuff == null)
                    {
                        MSSP_API mssp = new MSSP_API(APfullId, APpwd, APcertPath, APcertPassword);
                        try
                        {
                            certBuff = mssp.GetCert(phone);
                            log.Info(string.Format("Get cert from MSSP, phone={0}", phone));

                            File.WriteAllBytes(file, certBuff);
                            log.Info("Ghi nội dung certificate vào filename");
                        }
                        catch (Exception e)
                        {
                            throw new GetCertException("Không lấy được thông tin chứng thư số tương ứng với số điện thoại qua MSSP", e);
                        }
                    }
                }
                else
                {

                    if (certBuff == null)
                    {
                        try
                        {
                            AP_API ap = new AP_API();
                            certBuff = ap.GetCert(phone);
                            log.Info(string.Format("Get cert from AP, phone={0}", phone));

                            File.WriteAllBytes(file, certBuff);
                            log.Info("Ghi nội dung certificate vào filename");
                        }
                        catch (Exception e)
                        {
                            throw new GetCertException("Không lấy được thông tin chứng thư số tương ứng với số điện thoại qua AP", e);
                        }
                    }

                }
                tempFile = Path.GetTempFileName();
                log.Info("Tạo file tạm temp: " + tempFile);

                // The GUID is kept in fileId instead of being built inline as in Sign, because it
                // is also returned to the client and used for the JSON path.
                fileId = System.Guid.NewGuid().ToString("D");
                log.Info("Set fileId: " + fileId);

                filename = Server.MapPath(String.Format("~/files/{0}.pdf", fileId));
                log.Info("Set filename: " + filename);
                
                // The intermediate output is named <fileId>.temp.pdf. SignFinal writes
                // <fileId>.signed.pdf in the same folder, so the two files do not collide.
                outPdf = Path.Combine(Path.GetDirectoryName(filename), String.Format("{0}.temp.pdf", fileId));
                log.Info("Set outPdf: " + outPdf);

                // The JSON state file sits next to the PDFs in ~/files, so SignFinal can rebuild
                // its path from the fileId alone.
                fileIdPath = Server.MapPath(string.Format("~/files/{0}.json", fileId));
                log.Info("Set fileIdPath: " + fileIdPath);
                File.WriteAllBytes(tempFile, imgBuff);
                log.Info("Ghi nội dung ảnh imgBuff vào file temp");

                sigImg = Image.FromFile(tempFile);
                log.Info("Đọc file ảnh temp vào sigImg");

                File.WriteAllBytes(filename, inPdf);
                log.Info("Ghi nội dung pdf vào đường dẫn filename");

                signer = new PdfSigner(filename, outPdf, phone, signerName);
                log.Info("Khởi tạo PdfSigner với Số ĐT: " + phone + " và Tên người ký: " + signerName);

                signer.Cert = new X509Certificate2(certBuff);

                signer.AllowOnlineCheckingCert = CRLmode == "1";
                signer.AllowCheckingCertViaOCSP = OCSPmode == "1";

                if (!String.IsNullOrEmpty(mssp_mode) && mssp_mode != "0")
                {
                    signer.MSSPMode = true;
                    signer.APCertPath = APcertPath;
                    signer.APCertPassword = APcertPassword;
                    signer.APID = APfullId;
                    signer.APPWD = APpwd;
                }
                else
                {
                    signer.MSSPMode = false;
                }

                // The display message and the TSA address are fixed for this step; the caller's
                // own message and TSA URL are given to SignFinal, which sets them on a new
                // PdfSigner.
                signer.MessageToBeDisplayed = "Calculate VC";
                signer.SignatureAppearance = PdfSignatureAppearance.RenderingMode.GRAPHIC;
                signer.SignatureImage = sigImg;
                signer.SignatureWidth = width;
                signer.SignatureHeight = height;
                signer.TsaUrl = "http://signing.example/tsa";

                // The returned ValidationInfo is the only state carried over to SignFinal.
                ValidationInfo valInfo = signer.CalculateVC();
                log.Info("Tính mã xác thực thành công.");

                // JavaScriptSerializer writes the object's public properties as JSON, and
                // SignFinal reads the file back into ValidationInfo with the same serializer.
                JavaScriptSerializer js = new JavaScriptSerializer();
                String validationInfoStr = js.Serialize(valInfo);
                log.Info("Chuyển mã xác thực sang dạng chuỗi: " + validationInfoStr);

                // Written only after CalculateVC succeeded, so a JSON file exists only for
                // documents that were prepared without error.
                File.WriteAllText(fileIdPath, validationInfoStr);
                log.Info("Ghi mã xác thực vào fileIdPath: Mã xác thực ("+ valInfo.ValicationCode+") FileID ("+fileId+")");

                // Only the validation code and the fileId go back to the client; the rest of
                // ValidationInfo stays on the server in the JSON file.
                ValidationResp response = new ValidationResp()
                {
                    ValidationCode = valInfo.ValicationCode,
                    FileID = fileId,
                };
                // The response is a JSON string rather than a typed SOAP object, so the client
                // must parse it to get FileID for the second call.
                return js.Serialize(response);
            }
            catch (ArgumentException ae)
            {
                respMessage = "Lỗi tham số ký: " + ae.Message;
                log.Error(respMessage, ae);
            }
            catch (GetCertException ge)
            {
                respMessage = "Lỗi kết nối dịch vụ ký số di động: " + ge.Message;
                log.Error(respMessage, ge);
            }
            catch (SignatureException se)
            {
                respMessage = "Lỗi ký số: " + se.Message;
                log.Error(respMessage, se);
            }
            catch (Exception ex)
            {
                respMessage = "Lỗi tiến trình: " + ex.Message;
                log.Error(respMessage, ex);
            }
            finally
            {
                // Only the image, tempFile and filename are cleaned up here. outPdf and the JSON
                // file are left on disk so the prepared state is still there when SignFinal runs.
                if (sigImg != null) sigImg.Dispose();
                try
                {
                    if (File.Exists(tempFile)) File.Delete(tempFile);
                    if (File.Exists(filename)) File.Delete(filename);
                }
                catch (Exception e)
                {
                    log.Error("Xóa file tạm lỗi: " + e.Message, e);
                }

            }
            throw new SoapException(respMessage, SoapException.ServerFaultCode);
        }

        /// <summary>
        /// Second half of the two-step flow. It loads the ValidationInfo that CalculateVC stored
        /// under fileId and lets PdfSigner.SignFinal finish with the caller's message and TSA URL.
        /// It returns the resulting &lt;fileId&gt;.signed.pdf. No certificate lookup, image or
        /// revocation setting is involved here.
        /// </summary>
        [WebMethod]
        public Byte[] SignFinal(String messageToBeDisplayed, String phone, String fileId, String tsaUrl)
        {
            XmlConfigurator.Configure();
            var log = LogManager.GetLogger(typeof(SignPDF));

            String respMessage = "";
            String filename = null;
            String tempFile = null;

            String fileIdPath = null;

            String outPdf = null;
            try
            {

                // Because these inputs are strings, both null and empty are rejected before any
                // setting or file is touched.
                if (String.IsNullOrEmpty(messageToBeDisplayed))
                    throw new ArgumentException("Nội dung chuỗi xác nhận không hợp lệ");
                if (String.IsNullOrEmpty(phone))
                    throw new ArgumentException("Số điện thoại người ký không hợp lệ");
                Guid parsedFileId;
                // Requiring the exact "D" GUID format (32 hex digits grouped 8-4-4-4-12) keeps
                // fileId from carrying path characters into the MapPath calls below.
                if (String.IsNullOrEmpty(fileId) || !Guid.TryParseExact(fileId, "D", out parsedFileId))
                    throw new ArgumentException("Định danh file ký số không hợp lệ");

                //License
                string LICENSE_KEY = WebConfigurationManager.AppSettings["LICENSE_KEY"];
                if (string.IsNullOrEmpty(LICENSE_KEY)) throw new Exception("Thông tin mã đăng ký chưa được thiết lập");
                Authorization.SetKey(LICENSE_KEY);

                
                string mssp_mode = WebConfigurationManager.AppSettings["MSSP_MODE"];
                string APcertPath = WebConfigurationManager.AppSettings["AP_CERT_PATH"];
                string APcertPassword = WebConfigurationManager.AppSettings["AP_CERT_PWD"];
                string APfullId = WebConfigurationManager.AppSettings["AP_ID"];
                string APpwd = WebConfigurationManager.AppSettings["AP_ID_PWD"];

                // Only the MSSP settings are validated here; the revocation settings are not read
                // because no certificate is given to this signer.
                if (!String.IsNullOrEmpty(mssp_mode) && mssp_mode != "0")
                {
                    log.Info("MSSP_MODE: true");
                    if (String.IsNullOrEmpty(APcertPath))
                        throw new Exception("Chưa cấu hình đường dẫn chứng thư số AP");
                    log.Info("AP_CERT_PATH: " + APcertPath);

                    if (String.IsNullOrEmpty(APcertPassword))
                        throw new Exception("Chưa cấu hình mật khẩu chứng thư số AP");
                    // Passwords are masked in the log, while the AP certificate path and the AP
                    // identity are logged as they are.
                    log.Info("AP_CERT_PWD: ******");
                    if (String.IsNullOrEmpty(APfullId))
                        throw new Exception("Chưa cấu hình định danh AP để truy cập MSSP");
                    log.Info("AP_ID: " + APfullId);
                    if (String.IsNullOrEmpty(APpwd))
                        throw new Exception("Chưa cấu hình mật khẩu truy cập MSSP");
                    log.Info("AP_ID_PWD: ******");
                }
                else
                {
                    log.Info("MSSP_MODE: false");
                }

                // The path is rebuilt from fileId exactly as CalculateVC built it, so both calls
                // resolve to the same JSON file.
                fileIdPath = Server.MapPath(string.Format("~/files/{0}.json", fileId));
                log.Info("Set fileIdPath: " + fileIdPath);
                
                outPdf = Path.Combine(Path.GetDirectoryName(fileIdPath), String.Format("{0}.signed.pdf", fileId));
                log.Info("Set outPdf: " + outPdf);

                JavaScriptSerializer js = new JavaScriptSerializer();
                // A missing JSON file makes ReadAllText throw, which is reported as a process
                // error. This happens when CalculateVC never ran for this fileId or a previous
                // SignFinal already succeeded and deleted it.
                String valInfoJsonTxt = File.ReadAllText(fileIdPath);

                ValidationInfo valInfo = js.Deserialize<ValidationInfo>(valInfoJsonTxt);
                // The working-file paths come from the stored state, not from the request. They
                // are kept in filename and tempFile so finally can delete them after a successful
                // signature.
                filename = valInfo.FileName;
                tempFile = valInfo.TempFileName;

                log.Info("Get ValidationInfo: " + valInfoJsonTxt);

                // The signer reads tempFile, the path stored in the state, and writes outPdf. No
                // signer name, certificate or image is set on this instance; valInfo is what links
                // it to the first step.
                PdfSigner signer = new PdfSigner(tempFile, outPdf, phone, "");
                log.Info("Khởi tạo PdfSigner");

                if (!String.IsNullOrEmpty(mssp_mode) && mssp_mode != "0")
                {
                    signer.MSSPMode = true;
                    signer.APCertPath = APcertPath;
                    signer.APCertPassword = APcertPassword;
                    signer.APID = APfullId;
                    signer.APPWD = APpwd;
                }
                else
                {
                    signer.MSSPMode = false;
                }
                signer.MessageToBeDisplayed = messageToBeDisplayed;
                signer.TsaUrl = tsaUrl;

                log.Info("Set tham số PdfSigner");
                // Must run after MSSPMode, the credentials, the message and the TSA URL are set,
                // since these are plain properties read by the signer.
                signer.SignFinal(valInfo);

                log.Info("Ký số thành công");
                return File.ReadAllBytes(outPdf);
            }
            catch (ArgumentException ae)
            {
                respMessage = "Lỗi tham số ký: " + ae.Message;
                log.Error(respMessage, ae);
            }
            catch (GetCertException ge)
            {
                respMessage = "Lỗi kết nối dịch vụ ký số di động: " + ge.Message;
                log.Error(respMessage, ge);
            }
            catch (SignatureException se)
            {
                respMessage = "Lỗi ký số: " + se.Message;
                log.Error(respMessage, se);
            }
            catch (Exception ex)
            {
                respMessage = "Lỗi tiến trình: " + ex.Message;
                log.Error(respMessage, ex);
            }
            finally
            {
                try
                {
                    // outPdf is always removed, since its bytes were either already returned or
                    // the call failed.
                    if (File.Exists(outPdf)) File.Delete(outPdf);
                    // After a failure the stored state stays, so SignFinal can be called again.
                    if (respMessage == "")
                    {
                        // Success is detected by respMessage still being empty. Every catch sets a
                        // non-empty prefixed message, so any caught failure skips these three
                        // deletions.
                        if (File.Exists(filename)) File.Delete(filename);
                        if (File.Exists(fileIdPath)) File.Delete(fileIdPath);
                        if (File.Exists(tempFile)) File.Delete(tempFile);
                    }
                }
                catch (Exception e)
                {
                    log.Error("Xóa file tạm lỗi: " + e.Message, e);
                }

            }
            // Like the other methods, this throw runs only when a catch block set respMessage.
            throw new SoapException(respMessage, SoapException.ServerFaultCode);
        }

        /// <summary>
        /// Same flow as Sign, except that the caller chooses where the image goes: page, llx, lly,
        /// width and height are passed to SignLoc instead of SignApprove.
        /// </summary>
        [WebMethod]
        public byte[] SignLoc(byte[] inPdf, String messageToBeDisplayed, String phone, String signerName, byte[] imgBuff, int page, int llx, int lly, int width, int height, string tsaUrl)
        {
            XmlConfigurator.Configure();
            var log = LogManager.GetLogger(typeof(SignPDF));

            Image sigImg = null;
            String tempFile = null;

            String filename = null;

            String outPdf = null;

            byte[] certBuff = null;

            String respMessage = "";
            try
            {
                if (inPdf == null)
                    throw new ArgumentException("Nội dung tệp PDF không hợp lệ");
                if (imgBuff == null)
                    throw new ArgumentException("Nội dung ảnh chữ ký không hợp lệ");

                //License
                string LICENSE_KEY = WebConfigurationManager.AppSettings["LICENSE_KEY"];
                if (string.IsNullOrEmpty(LICENSE_KEY)) throw new Exception("Thông tin mã đăng ký chưa được thiết lập");
                Authorization.SetKey(LICENSE_KEY);

                string mssp_mode = WebConfigurationManager.AppSettings["MSSP_MODE"];
                string APcertPath = WebConfigurationManager.AppSettings["AP_CERT_PATH"];
                string APcertPassword = WebConfigurationManager.AppSettings["AP_CERT_PWD"];
                string APfullId = WebConfigurationManager.AppSettings["AP_ID"];
                string APpwd = WebConfigurationManager.AppSettings["AP_ID_PWD"];
                string CRLmode = WebConfigurationManager.AppSettings["REVOCATION_CHECKING_CRL"];
                string OCSPmode = WebConfigurationManager.AppSettings["REVOCATION_CHECKING_OCSP"];

                // Certificate lookup here is the same cache-then-remote sequence as in Sign, with
                // the same exceptions for bad configuration and failed fetches.
                var file = GetCertFilePath(phone);
                log.Info("Set cert file name: " + file);
                PdfSigner signer;
                if (File.Exists(file))
                {
                    try
                    {
                        X509Certificate2 filecert = new X509Certificate2(file);
                        certBuff = filecert.RawData;
                        log.Info(string.Format("Get Cert from file name: {0}", file));
                    }
                    catch (Exception e)
                    {
                        log.Warn(String.Format("Lỗi đọc CTS trong thư mục: {0}", file), e);
                    }
                }

                if (!String.IsNullOrEmpty(mssp_mode) && mssp_mode != "0")
                {
                    if (String.IsNullOrEmpty(APcertPath))
                        throw new Exception("Chưa cấu hình đường dẫn chứng thư số AP");

                    if (String.IsNullOrEmpty(APcertPassword))
                        throw new Exception("Chưa cấu hình mật khẩu chứng thư số AP");
                    if (String.IsNullOrEmpty(APfullId))
                        throw new Exception("Chưa cấu hình định danh AP để truy cập MSSP");
                    if (String.IsNullOrEmpty(APpwd))
                        throw new Exception("Chưa cấu hình mật khẩu truy cập MSSP");
                    if (certBuff == null)
                    {
                        MSSP_API mssp = new MSSP_API(APfullId, APpwd, APcertPath, APcertPassword);
                        try
                        {
                            certBuff = mssp.GetCert(phone);
                            log.Info(string.Format("Get cert from MSSP, phone={0}", phone));

                            File.WriteAllBytes(file, certBuff);
                            log.Info("Ghi nội dung certificate vào filename");
                        }
                        catch (Exception e)
                        {
                            throw new GetCertException("Không lấy được thông tin chứng thư số tương ứng với số điện thoại qua MSSP", e);
                        }
                    }
                }
                else
                {

                    if (certBuff == null)
                    {
                        try
                        {
                            AP_API ap = new AP_API();
                            certBuff = ap.GetCert(phone);
                            log.Info(string.Format("Get cert from AP, phone={0}", phone));

                            File.WriteAllBytes(file, certBuff);
                            log.Info("Ghi nội dung certificate vào filename");
                        }
                        catch (Exception e)
                        {
                            throw new GetCertException("Không lấy được thông tin chứng thư số tương ứng với số điện thoại qua AP", e);
                        }
                    }

                }
                tempFile = Path.GetTempFileName();

                log.Info("Tạo file tạm temp: " + tempFile);

                filename =
                    Server.MapPath(String.Format("~/files/{0}.pdf", Guid.NewGuid().ToString("D")));
                log.Info("Set filename: " + filename);

                // For a working file <guid>.pdf the output is <guid>.signed.pdf in the same
                // folder, the same naming as in Sign.
                outPdf = Path.Combine(Path.GetDirectoryName(filename), String.Format("{0}.signed.pdf", Path.GetFileNameWithoutExtension(filename)));
                log.Info("Set outPdf: " + outPdf);
                File.WriteAllBytes(tempFile, imgBuff);
                log.Info("Ghi nội dung ảnh imgBuff vào file temp");

                sigImg = Image.FromFile(tempFile);
                log.Info("Đọc file ảnh temp vào sigImg");

                File.WriteAllBytes(filename, inPdf);

                log.Info("Ghi nội dung pdf vào đường dẫn filename");

                signer = new PdfSigner(filename, outPdf, phone, signerName);
                log.Info("Khởi tạo PdfSigner với Số ĐT: " + phone + " và Tên người ký: " + signerName);

                // The certificate is set before the signing call; only the cache or remote bytes
                // found above are used.
                signer.Cert = new X509Certificate2(certBuff);

                signer.AllowOnlineCheckingCert = CRLmode == "1";
                signer.AllowCheckingCertViaOCSP = OCSPmode == "1";

                if (!String.IsNullOrEmpty(mssp_mode) && mssp_mode != "0")
                {
                    signer.MSSPMode = true;
                    signer.APCertPath = APcertPath;
                    signer.APCertPassword = APcertPassword;
                    signer.APID = APfullId;
                    signer.APPWD = APpwd;
                }
                else
                {
                    signer.MSSPMode = false;
                }

                signer.MessageToBeDisplayed = messageToBeDisplayed;
                signer.SignatureAppearance = PdfSignatureAppearance.RenderingMode.GRAPHIC;
                signer.SignatureImage = sigImg;
                signer.SignatureWidth = width;
                signer.SignatureHeight = height;
                signer.TsaUrl = tsaUrl;
                // The same width and height are set as properties above and are passed here again
                // together with the page and llx/lly values.
                signer.SignLoc(page, llx, lly, width, height);
                log.Info("Ký số thành công.");

                return File.ReadAllBytes(outPdf);
            }
            catch (ArgumentException ae)
            {
                respMessage = "Lỗi tham số ký: " + ae.Message;
                log.Error(respMessage, ae);
            }
            catch (GetCertException ge)
            {
                respMessage = "Lỗi kết nối dịch vụ ký số di động: " + ge.Message;
                log.Error(respMessage, ge);
            }
            catch (SignatureException se)
            {
                respMessage = "Lỗi ký số: " + se.Message;
                log.Error(respMessage, se);
            }
            catch (Exception ex)
            {
                respMessage = "Lỗi tiến trình: " + ex.Message;
                log.Error(respMessage, ex);
            }
            finally
            {
                // Cleanup matches Sign: dispose the image to release the file lock, then delete
                // all three working files and log any deletion error.
                if (sigImg != null) sigImg.Dispose();
                try
                {
                    if (File.Exists(tempFile)) File.Delete(tempFile);
                    if (File.Exists(filename)) File.Delete(filename);
                    if (File.Exists(outPdf)) File.Delete(outPdf);
                }
                catch (Exception e)
                {
                    log.Error("Xóa file tạm lỗi: " + e.Message, e);
                }

            }
            throw new SoapException(respMessage, SoapException.ServerFaultCode);
        }

        /// <summary>
        /// Puts the signature image on the document without any certificate, phone or MSSP/AP
        /// settings and returns the result as &lt;guid&gt;.preview.pdf. Of all the settings, only
        /// the license key is read.
        /// </summary>
        [WebMethod]
        public Byte[] PreviewSignature(byte[] inPdf, String signerName, byte[] imgBuff, int width, int height)
        {
            XmlConfigurator.Configure();
            var log = LogManager.GetLogger(typeof(SignPDF));

            Image sigImg = null;
            String tempFile = null;

            String filename = null;


            String outPdf = null;


            String respMessage = "";
            try
            {
                if (inPdf == null)
                    throw new ArgumentException("Nội dung tệp PDF không hợp lệ");
                if (imgBuff == null)
                    throw new ArgumentException("Nội dung ảnh chữ ký không hợp lệ");

                //License
                string LICENSE_KEY = WebConfigurationManager.AppSettings["LICENSE_KEY"];
                if (string.IsNullOrEmpty(LICENSE_KEY)) throw new Exception("Thông tin mã đăng ký chưa được thiết lập");
                Authorization.SetKey(LICENSE_KEY);

                // The temp image file and the GUID-named PDF follow the same pattern as in Sign,
                // so finally's cleanup works the same way.
                tempFile = Path.GetTempFileName();

                log.Info("Tạo file tạm temp: " + tempFile);

                filename =
                    Server.MapPath(String.Format("~/files/{0}.pdf", Guid.NewGuid().ToString("D")));
                log.Info("Set filename: " + filename);

                outPdf = Path.Combine(Path.GetDirectoryName(filename), String.Format("{0}.preview.pdf", Path.GetFileNameWithoutExtension(filename)));
                log.Info("Set outPdf: " + outPdf);
                File.WriteAllBytes(tempFile, imgBuff);
                log.Info("Ghi nội dung ảnh imgBuff vào file temp");

                sigImg = Image.FromFile(tempFile);
                log.Info("Đọc file ảnh temp vào sigImg");

                File.WriteAllBytes(filename, inPdf);

                log.Info("Ghi nội dung pdf vào đường dẫn filename");

                // The phone is passed as empty, and no Cert, revocation flag or MSSP setting is
                // given to this signer.
                PdfSigner signer = new PdfSigner(filename, outPdf, "", signerName);
                log.Info("Khởi tạo PdfSigner preview signature với Tên người ký: " + signerName);

                signer.MessageToBeDisplayed = "Preview Signature";
                signer.SignatureAppearance = PdfSignatureAppearance.RenderingMode.GRAPHIC;
                signer.SignatureImage = sigImg;
                signer.SignatureWidth = width;
                signer.SignatureHeight = height;
                // PreviewSignature reads filename and writes outPdf; the bytes are read back
                // before finally deletes both files.
                signer.PreviewSignature();
                log.Info("Ký số thành công.");

                return File.ReadAllBytes(outPdf);
            }
            catch (ArgumentException ae)
            {
                respMessage = "Lỗi tham số ký: " + ae.Message;
                log.Error(respMessage, ae);
            }
            catch (GetCertException ge)
            {
                respMessage = "Lỗi kết nối dịch vụ ký số di động: " + ge.Message;
                log.Error(respMessage, ge);
            }
            catch (SignatureException se)
            {
                respMessage = "Lỗi ký số: " + se.Message;
                log.Error(respMessage, se);
            }
            catch (Exception ex)
            {
                respMessage = "Lỗi tiến trình: " + ex.Message;
                log.Error(respMessage, ex);
            }
            finally
            {
                if (sigImg != null) sigImg.Dispose();
                try
                {
                    // All three working files are deleted here, so no preview output stays in
                    // ~/files.
                    if (File.Exists(tempFile)) File.Delete(tempFile);
                    if (File.Exists(filename)) File.Delete(filename);
                    if (File.Exists(outPdf)) File.Delete(outPdf);
                }
                catch (Exception e)
                {
                    log.Error("Xóa file tạm lỗi: " + e.Message, e);
                }

            }
            throw new SoapException(respMessage, SoapException.ServerFaultCode);
        }

        /// <summary>
        /// Fetches the certificate from the MSSP or AP service on every call, without reading the
        /// cache. It then overwrites the cached .cer file that the signing methods read first, and
        /// returns the certificate as a Base64 string.
        /// </summary>
        [WebMethod]
        public String GetCert(String phone)
        {
            XmlConfigurator.Configure();
            var log = LogManager.GetLogger(typeof(SignPDF));
            String respMessage = "";
            try {
                // This method does not read LICENSE_KEY or call Authorization, unlike the signing
                // methods.
                if (String.IsNullOrEmpty(phone)) throw new ArgumentException("Số điện thoại không hợp lệ (0x001)");


                string mssp_mode = WebConfigurationManager.AppSettings["MSSP_MODE"];
                string APcertPath = WebConfigurationManager.AppSettings["AP_CERT_PATH"];
                string APcertPassword = WebConfigurationManager.AppSettings["AP_CERT_PWD"];
                string APfullId = WebConfigurationManager.AppSettings["AP_ID"];
                string APpwd = WebConfigurationManager.AppSettings["AP_ID_PWD"];

                byte[] filecertBuff = null;

                // Mode selection and the four required settings for MSSP follow the same rule as
                // the signing methods: any non-empty value other than "0" means MSSP.
                if (!String.IsNullOrEmpty(mssp_mode) && mssp_mode != "0")
                {
                    if (String.IsNullOrEmpty(APcertPath))
                        throw new Exception("Chưa cấu hình đường dẫn chứng thư số AP");

                    if (String.IsNullOrEmpty(APcertPassword))
                        throw new Exception("Chưa cấu hình mật khẩu chứng thư số AP");
                    if (String.IsNullOrEmpty(APfullId))
                        throw new Exception("Chưa cấu hình định danh AP để truy cập MSSP");
                    if (String.IsNullOrEmpty(APpwd))
                        throw new Exception("Chưa cấu hình mật khẩu truy cập MSSP");
                    
                    MSSP_API mssp = new MSSP_API(APfullId, APpwd, APcertPath, APcertPassword);
                    try
                    {
                        filecertBuff = mssp.GetCert(phone);
                        log.Info(string.Format("Get cert from MSSP, phone={0}", phone));

                    }
                    catch (Exception e)
                    {
                        throw new GetCertException("Không lấy được thông tin chứng thư số tương ứng với số điện thoại qua MSSP", e);
                    }
                }
                else
                {
                    try
                    {
                        AP_API ap = new AP_API();
                        filecertBuff = ap.GetCert(phone);
                        log.Info(string.Format("Get cert from AP, phone={0}", phone));

                    }
                    catch (Exception e)
                    {
                        throw new GetCertException("Không lấy được thông tin chứng thư số tương ứng với số điện thoại qua AP", e);
                    }
                }
                // The cache path is resolved after the remote lookup, so a phone rejected by
                // GetCertFilePath still causes the fetch first and then ends in the single catch
                // below.
                var file = GetCertFilePath(phone);
                log.Info("Set cert file name: " + file);
                // Overwrites any existing cache file, so the next signing call for this phone uses
                // the certificate fetched here.
                File.WriteAllBytes(file, filecertBuff);
                log.Info("Ghi nội dung certificate vào filename");

                // Base64 lets the certificate bytes travel in the string return type; the client
                // must decode it to get the raw certificate.
                return Convert.ToBase64String(filecertBuff);
            }
            catch (Exception e)
            {
                // A single catch handles every failure here, so parameter, lookup and file errors
                // all get the same generic prefix, unlike the four-way split in the signing
                // methods.
                respMessage = "Lỗi: " + e.Message;
                log.Error(respMessage, e);
            }

            throw new SoapException(respMessage, SoapException.ServerFaultCode);
        }


        /// <summary>
        /// Same flow as Sign, but there is no signerName parameter: the signer is created with an
        /// empty name and signer.Initial() is called instead of SignApprove.
        /// </summary>
        [WebMethod]
        public byte[] Initial(byte[] inPdf, String messageToBeDisplayed, String phone, byte[] imgBuff, int width, int height, string tsaUrl)
        {

            XmlConfigurator.Configure();
            var log = LogManager.GetLogger(typeof(SignPDF));

            Image sigImg = null;
            String tempFile = null;
            String filename = null;


            String outPdf = null;

            byte[] certBuff = null;

            String respMessage = "";
            try
            {
                if (inPdf == null)
                    throw new ArgumentException("Nội dung tệp PDF không hợp lệ");
                if (imgBuff == null)
                    throw new ArgumentException("Nội dung ảnh chữ ký không hợp lệ");

                //License
                string LICENSE_KEY = WebConfigurationManager.AppSettings["LICENSE_KEY"];
                if (string.IsNullOrEmpty(LICENSE_KEY)) throw new Exception("Thông tin mã đăng ký chưa được thiết lập");
                Authorization.SetKey(LICENSE_KEY);

                string mssp_mode = WebConfigurationManager.AppSettings["MSSP_MODE"];
                string APcertPath = WebConfigurationManager.AppSettings["AP_CERT_PATH"];
                string APcertPassword = WebConfigurationManager.AppSettings["AP_CERT_PWD"];
                string APfullId = WebConfigurationManager.AppSettings["AP_ID"];
                string APpwd = WebConfigurationManager.AppSettings["AP_ID_PWD"];
                string CRLmode = WebConfigurationManager.AppSettings["REVOCATION_CHECKING_CRL"];
                string OCSPmode = WebConfigurationManager.AppSettings["REVOCATION_CHECKING_OCSP"];

                // The certificate is looked up and cached exactly as in Sign, so Initial and Sign
                // share the same ~/certs cache file for a phone.
                var file = GetCertFilePath(phone);
                log.Info("Set cert file name: " + file);
                PdfSigner signer;
                if (File.Exists(file))
                {
                    try
                    {
                        X509Certificate2 filecert = new X509Certificate2(file);
                        certBuff = filecert.RawData;
                        log.Info(string.Format("Get Cert from file name: {0}", file));
                    }
                    catch (Exception e)
                    {
                        log.Warn(String.Format("Lỗi đọc CTS trong thư mục: {0}", file), e);
                    }
                }

                if (!String.IsNullOrEmpty(mssp_mode) && mssp_mode != "0")
                {
                    if (String.IsNullOrEmpty(APcertPath))
                        throw new Exception("Chưa cấu hình đường dẫn chứng thư số AP");

                    if (String.IsNullOrEmpty(APcertPassword))
                        throw new Exception("Chưa cấu hình mật khẩu chứng thư số AP");
                    if (String.IsNullOrEmpty(APfullId))
                        throw new Exception("Chưa cấu hình định danh AP để truy cập MSSP");
                    if (String.IsNullOrEmpty(APpwd))
                        throw new Exception("Chưa cấu hình mật khẩu truy cập MSSP");
                    if (certBuff == null)
                    {
                        MSSP_API mssp = new MSSP_API(APfullId, APpwd, APcertPath, APcertPassword);
                        try
                        {
                            certBuff = mssp.GetCert(phone);
                            log.Info(string.Format("Get cert from MSSP, phone={0}", phone));

                            File.WriteAllBytes(file, certBuff);
                            log.Info("Ghi nội dung certificate vào filename");
                        }
                        catch (Exception e)
                        {
                            throw new GetCertException("Không lấy được thông tin chứng thư số tương ứng với số điện thoại qua MSSP", e);
                        }
                    }
                }
                else
                {

                    if (certBuff == null)
                    {
                        try
                        {
                            AP_API ap = new AP_API();
                            certBuff = ap.GetCert(phone);
                            log.Info(string.Format("Get cert from AP, phone={0}", phone));

                            File.WriteAllBytes(file, certBuff);
                            log.Info("Ghi nội dung certificate vào filename");
                        }
                        catch (Exception e)
                        {
                            throw new GetCertException("Không lấy được thông tin chứng thư số tương ứng với số điện thoại qua AP", e);
                        }
                    }

                }
                tempFile = Path.GetTempFileName();

                log.Info("Tạo file tạm temp: " + tempFile);

                filename =
                    Server.MapPath(String.Format("~/files/{0}.pdf", Guid.NewGuid().ToString("D")));
                log.Info("Set filename: " + filename);

                outPdf = Path.Combine(Path.GetDirectoryName(filename), String.Format("{0}.signed.pdf", Path.GetFileNameWithoutExtension(filename)));
                log.Info("Set outPdf: " + outPdf);
                File.WriteAllBytes(tempFile, imgBuff);
                log.Info("Ghi nội dung ảnh imgBuff vào file temp");

                sigImg = Image.FromFile(tempFile);
                log.Info("Đọc file ảnh temp vào sigImg");

                File.WriteAllBytes(filename, inPdf);

                log.Info("Ghi nội dung pdf vào đường dẫn filename");

                // The empty string takes the place of the signer name; the phone is still passed
                // and logged.
                signer = new PdfSigner(filename, outPdf, phone, "");
                log.Info("Khởi tạo PdfSigner để ký nháy với Số ĐT: " + phone);

                signer.Cert = new X509Certificate2(certBuff);

                signer.AllowOnlineCheckingCert = CRLmode == "1";
                signer.AllowCheckingCertViaOCSP = OCSPmode == "1";

                if (!String.IsNullOrEmpty(mssp_mode) && mssp_mode != "0")
                {
                    signer.MSSPMode = true;
                    signer.APCertPath = APcertPath;
                    signer.APCertPassword = APcertPassword;
                    signer.APID = APfullId;
                    signer.APPWD = APpwd;
                }
                else
                {
                    signer.MSSPMode = false;
                }

                signer.MessageToBeDisplayed = messageToBeDisplayed;
                signer.SignatureAppearance = PdfSignatureAppearance.RenderingMode.GRAPHIC;
                signer.SignatureImage = sigImg;
                signer.SignatureWidth = width;
                signer.SignatureHeight = height;
                signer.TsaUrl = tsaUrl;
                // Initial reads filename and writes outPdf, which is read back before finally
                // deletes it.
                signer.Initial();
                log.Info("Ký số thành công.");

                return File.ReadAllBytes(outPdf);
            }
            catch (ArgumentException ae)
            {
                respMessage = "Lỗi tham số ký: " + ae.Message;
                log.Error(respMessage, ae);
            }
            catch (GetCertException ge)
            {
                respMessage = "Lỗi kết nối dịch vụ ký số di động: " + ge.Message;
                log.Error(respMessage, ge);
            }
            catch (SignatureException se)
            {
                respMessage = "Lỗi ký số: " + se.Message;
                log.Error(respMessage, se);
            }
            catch (Exception ex)
            {
                respMessage = "Lỗi tiến trình: " + ex.Message;
                log.Error(respMessage, ex);
            }
            finally
            {
                // Cleanup matches Sign: dispose the image first, then delete tempFile, filename
                // and outPdf, logging any deletion error.
                if (sigImg != null) sigImg.Dispose();
                try
                {
                    if (File.Exists(tempFile)) File.Delete(tempFile);
                    if (File.Exists(filename)) File.Delete(filename);
                    if (File.Exists(outPdf)) File.Delete(outPdf);
                }
                catch (Exception e)
                {
                    log.Error("Xóa file tạm lỗi: " + e.Message, e);
                }

            }
            throw new SoapException(respMessage, SoapException.ServerFaultCode);
        }

        /// <summary>
        /// Maps a phone number to the cache file ~/certs/_&lt;phone&gt;.cer and rejects any value
        /// that resolves outside that folder. Both paths are normalized with GetFullPath and
        /// compared case-insensitively. Example: "0901234567" gives ~/certs/_0901234567.cer, whose
        /// folder equals certs, so the path is returned. "a/b" gives ~/certs/_a/b.cer, whose folder
        /// is certs/_a, so ArgumentException is thrown.
        /// </summary>
        private string GetCertFilePath(String phone)
        {
            // Trailing separators are trimmed because GetDirectoryName returns a folder without
            // one; otherwise the comparison below would never match.
            var certDir = Path.GetFullPath(Server.MapPath("~/certs")).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var file = Path.GetFullPath(Server.MapPath(String.Format("~/certs/_{0}.cer", phone)));
            // Comparing the folder, not a prefix of the path, also rejects subfolders of certs,
            // not only paths that climb out of it.
            if (!String.Equals(Path.GetDirectoryName(file), certDir, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Số điện thoại không hợp lệ");
            return file;
        }
    }
}
