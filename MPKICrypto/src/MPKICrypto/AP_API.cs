/*
 * Calls the remote signing web service: Sign and SignPSS forward signing requests, and GetCert
 * fetches the signer's certificate for a phone number. Every method first sets process-wide
 * ServicePointManager options, then builds a fresh proxy that uses the caller's default
 * credentials. Transport failures in the two signing calls become one generic exception, while
 * GetCert checks a status code in the JSON the service returns.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace MPKICrypto
{
    public class AP_API : ISIM_API
    {
        public AP_API()
        {
        }
        /// <summary>
        /// Accepts the server certificate only when .NET reports no SSL policy errors.
        /// </summary>
        private static bool CustomCertificateValidation(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors error)
        {
            return error == SslPolicyErrors.None;
        }
        public virtual byte[] Sign(string phone, string messageToBeDisplayed, byte[] message)
        {
            // ServicePointManager settings apply to the whole application domain, so these lines
            // also change every later HTTP request the process makes, not just this call.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            System.Net.ServicePointManager.Expect100Continue = false;
            // The handler is added with +=, so each call adds another copy of it to the shared
            // delegate.
            System.Net.ServicePointManager.ServerCertificateValidationCallback += new System.Net.Security.RemoteCertificateValidationCallback(CustomCertificateValidation);

            VELTARA.APService.APWS webservice = new VELTARA.APService.APWS();
            webservice.UseDefaultCredentials = true;
            byte[] sign = null;
            // The bare catch swallows the original exception, so callers get only this message
            // with no inner exception.
            try
            {
                sign = webservice.Sign(phone, messageToBeDisplayed, message);
            }
            catch
            {
                throw new Exception("Khong the truy cap AP API");
            }
            return sign;
        }
        /// <summary>
        /// Same flow as Sign, except the request goes to the service's PSS operation.
        /// </summary>
        public virtual byte[] SignPSS(string phone, string messageToBeDisplayed, byte[] message)
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            System.Net.ServicePointManager.Expect100Continue = false;
            System.Net.ServicePointManager.ServerCertificateValidationCallback += new System.Net.Security.RemoteCertificateValidationCallback(CustomCertificateValidation);

            VELTARA.APService.APWS webservice = new VELTARA.APService.APWS();
            webservice.UseDefaultCredentials = true;
            byte[] sign = null;
            try
            {
                sign = webservice.SignPSS(phone, messageToBeDisplayed, message);
            }
            catch
            {
                throw new Exception("Khong the truy cap AP API");
            }
            return sign;
        }

        /// <summary>
        /// The service returns JSON with Value, Status and StatusDescription. A non-zero Status
        /// throws; otherwise Value is decoded from Base64 into the certificate bytes. Unlike the
        /// signing methods, failures of the call itself are not wrapped.
        /// </summary>
        public virtual byte[] GetCert(string phone)
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            System.Net.ServicePointManager.Expect100Continue = false;
            System.Net.ServicePointManager.ServerCertificateValidationCallback += new System.Net.Security.RemoteCertificateValidationCallback(CustomCertificateValidation);

            VELTARA.APService.APWS webservice = new VELTARA.APService.APWS();
            webservice.UseDefaultCredentials = true;
            System.Web.Script.Serialization.JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            Cert apResult = serializer.Deserialize<Cert>(webservice.GetCert(phone));
            if (apResult.Status != 0) throw new Exception("Co loi trong qua trinh lay chung thu so!");
            return Convert.FromBase64String(apResult.Value);

        }

        /// <summary>
        /// JavaScriptSerializer fills the private fields through these public setters.
        /// </summary>
        private class Cert
        {
            string value;
            int status;
            string statusDescription;

            public string Value
            {
                get
                {
                    return value;
                }
                set
                {
                    this.value = value;
                }
            }

            public int Status
            {
                get
                {
                    return status;
                }
                set
                {
                    status = value;
                }
            }

            public string StatusDescription
            {
                get
                {
                    return statusDescription;
                }
                set
                {
                    statusDescription = value;
                }
            }
        }
    }
}
