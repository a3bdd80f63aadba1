/*
 * Exposes two ASMX web methods that ask a mobile signing service to sign data for a phone number
 * and return the result as a JSON string. Each call validates its arguments, reads signer settings
 * from the application's AppSettings and registers the license key. It then signs through the
 * ISIM_API interface with either MSSP_API or AP_API. SignData first hashes the data and wraps the
 * hash in a PKCS#1 DigestInfo, while Sign hands the raw bytes to the signer. Both turn failures
 * into a numeric code plus message instead of throwing, so errors reach the caller inside a
 * Pkcs1Response.
 */
using System;
using System.Web;
using System.Web.Configuration;
using System.Web.UI;
using System.Web.Security;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Web.Services;
using System.ComponentModel;
using Org.BouncyCastle.Security;
using System.Web.Script.Serialization;
using MPKICrypto;
using log4net.Config;
using log4net;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1;

namespace MPKISignService
{
	[WebService(Namespace = "http://ca.example/")]
	[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
	[ToolboxItem(false)]
    public class Pkcs1 : System.Web.Services.WebService
    {
		/// <summary>
		/// Hashes message with the named algorithm and signs the DER DigestInfo for that hash
		/// through the configured service. On success Code is 0, Message is empty and Signature
		/// holds the Base64 signature; on failure Code is one of 501–516 and Signature stays null.
		/// </summary>
		[WebMethod]
		public string SignData(string messageToBeDisplayed, string phone, byte[] message, string hashAlgorithm)
		{
            // log4net is configured from the application config on every request, before the
            // logger is fetched.
            XmlConfigurator.Configure();
            ILog app_log = LogManager.GetLogger(typeof(Pkcs1));

            String mssg = "";
            int code = 0;

            byte[] signatureValue = null;
            byte[] hashValue = null;
            byte[] toBeSigned = null;

            Pkcs1Response response;
            try
            {
                #region Kiem tra tham so
                // Checks run in order and the first failure wins, so an empty messageToBeDisplayed
                // together with a null message yields 501, not 503. Each check sets code before
                // throwing so that the outer catch keeps it.
                if (string.IsNullOrEmpty(messageToBeDisplayed))
                {
                    code = 501;
                    throw new ArgumentException("Nội dung thông báo ký số không hợp lệ");
                }

                if (string.IsNullOrEmpty(phone))
                {
                    code = 502;
                    throw new ArgumentException("Số điện thoại ký số không hợp lệ");
                }

                if (message == null)
                {
                    code = 503;
                    throw new ArgumentException("Nội dung dữ liệu ký số không hợp lệ");
                }

                if (string.IsNullOrEmpty(hashAlgorithm))
                {
                    code = 504;
                    throw new ArgumentException("Thuật toán HASH không hợp lệ");
                }
                #endregion

                #region Kiem tra cau hinh
                // A missing LICENSE_KEY is thrown as a plain Exception, so it ends in the generic
                // catch, keeping code 505 and taking the process-error prefix.
                string license_key = WebConfigurationManager.AppSettings["LICENSE_KEY"];
                if (string.IsNullOrEmpty(license_key))
                {
                    code = 505;
                    throw new Exception("Thông tin mã đăng ký chưa được thiết lập");
                }
                Authorization.SetKey(license_key);

                string mssp_mode = WebConfigurationManager.AppSettings["MSSP_MODE"];
                string ap_cert = WebConfigurationManager.AppSettings["AP_CERT_PATH"];
                string ap_cert_pwd = WebConfigurationManager.AppSettings["AP_CERT_PWD"];
                string ap_id = WebConfigurationManager.AppSettings["AP_ID"];
                string ap_id_pwd = WebConfigurationManager.AppSettings["AP_ID_PWD"];
                string crlChecking = WebConfigurationManager.AppSettings["REVOCATION_CHECKING_CRL"];
                string ocspChecking = WebConfigurationManager.AppSettings["REVOCATION_CHECKING_OCSP"];
                #endregion

                #region Tao giá tri bam
                // The OID comes from iTextSharp's digest name table; for "SHA-256" the
                // BouncyCastle digest yields 32 bytes, and DigestInfo wraps them with the
                // algorithm identifier and a NULL parameter into the 51-byte DER structure used by
                // PKCS#1 v1.5 signatures. Any failure in the name lookup, OID parsing or hashing
                // becomes code 506.
                try
                {
                    DerObjectIdentifier algId = new DerObjectIdentifier(iTextSharp.text.pdf.security.DigestAlgorithms.GetAllowedDigests(hashAlgorithm));
                    AlgorithmIdentifier digestAlgorithm = new AlgorithmIdentifier(algId, DerNull.Instance);
                    Org.BouncyCastle.Crypto.IDigest digest = Org.BouncyCastle.Security.DigestUtilities.GetDigest(algId);
                    hashValue = new byte[digest.GetDigestSize()];
                    digest.BlockUpdate(message, 0, message.Length);
                    digest.DoFinal(hashValue, 0);

                    // toBeSigned, not hashValue, is what the signer receives below.
                    toBeSigned = (new DigestInfo(digestAlgorithm, hashValue)).GetDerEncoded();
                }
                catch (Exception ex)
                {
                    code = 506;
                    throw new Exception(string.Format("Lỗi tính toán giá trị băm dữ liệu. Kiểm tra lại thuật toán Hash ({0})", hashAlgorithm), ex);
                }
                #endregion

                // MSSP_MODE missing, empty or "0" selects AP_API and needs no AP settings; any
                // other value, such as "1", requires all four AP settings and selects MSSP_API.
                ISIM_API signer = null;
                if (!(string.IsNullOrEmpty(mssp_mode) || mssp_mode == "0"))
                {
                    if (string.IsNullOrEmpty(ap_cert))
                    {
                        code = 507;
                        throw new Exception("Chưa cấu hình đường dẫn chứng thư số AP");
                    }

                    if (string.IsNullOrEmpty(ap_cert_pwd))
                    {
                        code = 508;
                        throw new Exception("Chưa cấu hình mật khẩu chứng thư số AP");
                    }

                    if (string.IsNullOrEmpty(ap_id))
                    {
                        code = 509;
                        throw new Exception("Chưa cấu hình định danh AP để truy cập MSSP");
                    }

                    if (string.IsNullOrEmpty(ap_id_pwd))
                    {
                        code = 510;
                        throw new Exception("Chưa cấu hình mật khẩu truy cập MSSP");
                    }

                    // The MSSP_API constructor sits outside the inner try, so an exception from it
                    // is not turned into code 511; it reaches the outer catches with code 0 and
                    // receives that handler's fallback code.
                    signer = new MSSP_API(ap_id, ap_id_pwd, ap_cert, ap_cert_pwd);

                    // Any exception from signing, including GetCertException, is wrapped in
                    // SignatureException with code 511, so the outer handler reports it under the
                    // signing-error prefix.
                    try
                    {
                        signatureValue = signer.Sign(phone, messageToBeDisplayed, toBeSigned);
                        app_log.Info("Ký số thành công.");
                    }
                    catch (Exception ex)
                    {
                        code = 511;
                        throw new SignatureException("Không lấy được thông tin chứng thư số tương ứng với số điện thoại qua MSSP", ex);
                    }
                }
                else
                {
                    try
                    {
                        // Construction of AP_API is inside the try, so its failures map to code
                        // 512 just like signing failures.
                        signer = new AP_API();

                        signatureValue = signer.Sign(phone, messageToBeDisplayed, toBeSigned);
                        app_log.Info("Ký số thành công.");
                    }
                    catch (Exception ex)
                    {
                        code = 512;
                        throw new SignatureException("Không lấy được thông tin chứng thư số tương ứng với số điện thoại qua AP", ex);
                    }
                }
            }
            catch (ArgumentException ex)
            {
                // The code set at the throw site is kept; 513 is only a fallback for an
                // ArgumentException, or a derived type, raised where no code was assigned.
                mssg = "Lỗi tham số ký: " + ex.Message;
                if (code == 0) code = 513;
                app_log.Error(mssg, ex);
            }
            catch (MPKICrypto.GetCertException ex)
            {
                // Reached only by a GetCertException thrown outside the inner signing try blocks,
                // because those wrap every exception in SignatureException.
                mssg = "Lỗi kết nối dịch vụ ký số di động: " + ex.Message;
                if (code == 0) code = 514;
                app_log.Error(mssg, ex);
            }
            catch (SignatureException ex)
            {
                mssg = "Lỗi ký số: " + ex.Message;
                if (code == 0) code = 515;
                app_log.Error(mssg, ex);
            }
            catch (Exception ex)
            {
                // The plain Exceptions for 505 and 507–510 and the wrapped hashing error 506 all
                // land here and keep their codes.
                mssg = "Lỗi tiến trình: " + ex.Message;
                if (code == 0) code = 516;
                app_log.Error(mssg, ex);
            }

            // Signature is set only when the signer returned bytes, so a failure serializes
            // Signature as null, and a null return without an exception gives code 0 with no
            // signature.
            response = new Pkcs1Response { Code = code, Message = mssg };
            if (signatureValue != null) response.Signature = Convert.ToBase64String(signatureValue);

            // JavaScriptSerializer turns the response into a JSON object string with Code, Message
            // and Signature members.
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            return serializer.Serialize(response);
        }

		/// <summary>
		/// Same flow as SignData without hashing: message goes to the signer unchanged, so putting
		/// the bytes in the form the service should sign is left to the caller. Codes match
		/// SignData's for the shared checks; 504 and 506 never occur here.
		/// </summary>
		[WebMethod]
        public string Sign(string messageToBeDisplayed, string phone, byte[] message)
		{
            XmlConfigurator.Configure();
            ILog app_log = LogManager.GetLogger(typeof(Pkcs1));

            String mssg = "";
            int code = 0;
            byte[] signatureValue = null;

            Pkcs1Response response;
            try
            {
                #region Kiem tra tham so
                // The first failing check wins and its code survives the outer catch.
                if (string.IsNullOrEmpty(messageToBeDisplayed))
                {
                    code = 501;
                    throw new ArgumentException("Nội dung thông báo ký số không hợp lệ");
                }

                if (string.IsNullOrEmpty(phone))
                {
                    code = 502;
                    throw new ArgumentException("Số điện thoại ký số không hợp lệ");
                }

                if (message == null)
                {
                    code = 503;
                    throw new ArgumentException("Nội dung dữ liệu ký số không hợp lệ");
                }
                #endregion

                #region Kiem tra cau hinh
                string license_key = WebConfigurationManager.AppSettings["LICENSE_KEY"];
                if (string.IsNullOrEmpty(license_key))
                {
                    code = 505;
                    throw new Exception("Thông tin mã đăng ký chưa được thiết lập");
                }
                Authorization.SetKey(license_key);

                string mssp_mode = WebConfigurationManager.AppSettings["MSSP_MODE"];
                string ap_cert = WebConfigurationManager.AppSettings["AP_CERT_PATH"];
                string ap_cert_pwd = WebConfigurationManager.AppSettings["AP_CERT_PWD"];
                string ap_id = WebConfigurationManager.AppSettings["AP_ID"];
                string ap_id_pwd = WebConfigurationManager.AppSettings["AP_ID_PWD"];
                string crlChecking = WebConfigurationManager.AppSettings["REVOCATION_CHECKING_CRL"];
                string ocspChecking = WebConfigurationManager.AppSettings["REVOCATION_CHECKING_OCSP"];
                #endregion

                ISIM_API signer = null;
                // Same mode rule as SignData: missing, empty or "0" uses AP_API, any other value
                // requires the four AP settings.
                if (!(string.IsNullOrEmpty(mssp_mode) || mssp_mode == "0"))
                {
                    if (string.IsNullOrEmpty(ap_cert))
                    {
                        code = 507;
                        throw new Exception("Chưa cấu hình đường dẫn chứng thư số AP");
                    }

                    if (string.IsNullOrEmpty(ap_cert_pwd))
                    {
                        code = 508;
                        throw new Exception("Chưa cấu hình mật khẩu chứng thư số AP");
                    }

                    if (string.IsNullOrEmpty(ap_id))
                    {
                        code = 509;
                        throw new Exception("Chưa cấu hình định danh AP để truy cập MSSP");
                    }

                    if (string.IsNullOrEmpty(ap_id_pwd))
                    {
                        code = 510;
                        throw new Exception("Chưa cấu hình mật khẩu truy cập MSSP");
                    }

                    signer = new MSSP_API(ap_id, ap_id_pwd, ap_cert, ap_cert_pwd);

                    try
                    {
                        // The raw message is signed as given; any exception here becomes code 511.
                        signatureValue = signer.Sign(phone, messageToBeDisplayed, message);
                        app_log.Info("Ký số thành công.");
                    }
                    catch (Exception ex)
                    {
                        code = 511;
                        throw new SignatureException("Lỗi ký số qua MSSP", ex);
                    }
                }
                else
                {
                    try
                    {
                        signer = new AP_API();

                        // Errors from constructing AP_API or from signing both map to code 512.
                        signatureValue = signer.Sign(phone, messageToBeDisplayed, message);
                        app_log.Info("Ký số thành công.");
                    }
                    catch (Exception ex)
                    {
                        code = 512;
                        throw new SignatureException("Lỗi ký số qua AP.", ex);
                    }
                }
            }
            catch (ArgumentException ex)
            {
                mssg = "Lỗi tham số ký: " + ex.Message;
                if (code == 0) code = 513;
                app_log.Error(mssg, ex);
            }
            catch (MPKICrypto.GetCertException ex)
            {
                mssg = "Lỗi kết nối dịch vụ ký số di động: " + ex.Message;
                if (code == 0) code = 514;
                app_log.Error(mssg, ex);
            }
            catch (SignatureException ex)
            {
                mssg = "Lỗi ký số: " + ex.Message;
                if (code == 0) code = 515;
                app_log.Error(mssg, ex);
            }
            catch (Exception ex)
            {
                mssg = "Lỗi tiến trình: " + ex.Message;
                if (code == 0) code = 516;
                app_log.Error(mssg, ex);
            }
            
            // Same response rule as SignData: Signature is Base64 only when bytes came back.
            response = new Pkcs1Response { Code = code, Message = mssg };
            if (signatureValue != null) response.Signature = Convert.ToBase64String(signatureValue);

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            return serializer.Serialize(response);
        }
    }
}
