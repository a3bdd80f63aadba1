/*
 * Builds ETSI TS 102 204 requests and sends them as synchronous SOAP calls to a mobile signature
 * service, returning raw bytes from the reply. The constructors store the application provider id,
 * password and client certificate. The two service URLs are read from application settings when
 * the object is created. Sign and SignPSS build the same MSS_Signature request and differ only in
 * the MSS_Format URI they send. GetCert sends an MSS_Registration request carrying the same AP and
 * MSSP info and returns the first certificate in the reply. Each call sets process-wide
 * ServicePointManager options before creating its binding.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Math;
using System.Web.Services.Protocols;

namespace MPKICrypto
{
    /// <summary>
    /// Provides an implementation of
    /// <see cref="ISIM_API"/> for signing and retrieving certificates through
    /// a mobile signature service (ETSI TS 102 204).
    /// </summary>
    /// <remarks>
    /// Requests are authenticated with the application provider's client certificate.
    /// </remarks>
    public class MSSP_API : ISIM_API
    {
        /// <summary>
        /// Secure Socket Layer Certificate.
        /// </summary>
        private X509Certificate2 certificate = null;

        /// <summary>
        /// URL for the MSS_Registration service.
        /// </summary>
        private String urlRegistrationService = System.Configuration.ConfigurationManager.AppSettings["MSSP_REGISTRATION_URL"];

        /// <summary>
        /// URL for the MSS_Signature service.
        /// </summary>
        private String urlSignatureService = System.Configuration.ConfigurationManager.AppSettings["MSSP_SIGNATURE_URL"];

        /// <summary>
        /// Description of the AP_ID
        /// </summary>
        private String apID;

        /// <summary>
        /// Description of the AP_PWD
        /// </summary>
        private String apPwd;

        /// <summary>
        /// Description of the MSSP_ID
        /// </summary>
        private string mspID = "";

        /// <summary>
        /// Binding Type URI for PKCS7
        /// </summary>
        private String bindingType = @"http://uri.etsi.org/ts102204/v1.1.2#pkcs7";

        /// <summary>
        /// Signature format URI used by <see cref="SignPSS"/>.
        /// </summary>
        private String signatureFormat = @"http://uri.etsi.org/TS102204/v1.1.2#authenticateOnlySig";

        /// <summary>
        /// Creates the API client, loading the client certificate from a P12 file.
        /// </summary>
        /// <param name="apId">Application provider identifier.</param>
        /// <param name="apPwd">Application provider password.</param>
        /// <param name="apP12">Path of the client certificate P12 file.</param>
        /// <param name="apP12Pwd">Password of the P12 file.</param>
        public MSSP_API(String apId, String apPwd, String apP12, String apP12Pwd)
        {
            // The id and password are kept in plain fields and copied into the AP_Info block of
            // every request this object sends.
            this.apID = apId;
            this.apPwd = apPwd;
            try
            {
                // MachineKeySet places the private key in the machine key store rather than the
                // user profile. PersistKeySet keeps that key container after the certificate
                // object is released. Exportable allows the private key to be exported later.
                this.certificate =
                    new X509Certificate2(
                        apP12,
                        apP12Pwd,
                        X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
            }
            catch (Exception ex)
            {
                // Any failure while loading is rethrown as an ArgumentException, whether from a
                // wrong password, a missing file or bad content. The original exception is kept as
                // the inner exception for diagnosis.
                throw new ArgumentException("Could not load P12 file. Invalid password or bad file?", ex);
            }
        }

        /// <summary>
        /// Creates the API client with an already loaded client certificate.
        /// </summary>
        /// <param name="apId">Application provider identifier.</param>
        /// <param name="apPwd">Application provider password.</param>
        /// <param name="apCert">Client certificate.</param>
        public MSSP_API(String apId, String apPwd, X509Certificate2 apCert)
        {
            this.apID = apId;
            this.apPwd = apPwd;
            // The certificate is kept as given and added to each binding's ClientCertificates for
            // TLS client authentication. It has to carry a private key for that handshake to
            // succeed.
            this.certificate = apCert;
        }

        /// <summary>
        /// Requests a PKCS7 signature of the message from the user's phone.
        /// </summary>
        /// <param name="phone">Phone number of the user.</param>
        /// <param name="messageToBeDisplayed">Displayed on the user's phone.</param>
        /// <param name="message">Data to be signed.</param>
        /// <returns>The signature returned by the service.</returns>
        public virtual byte[] Sign(string phone, String messageToBeDisplayed, byte[] message)
        {
            // Every request carries a transaction id of its own, as the service requires.
            String transactionId = "PDF-" + Guid.NewGuid().ToString("N");
            // This is the SignaturePropagation profile URI. It is passed through new Uri below, so
            // a malformed value would throw before any request is sent.
            String profileType = "http://uri.etsi.org/TS102204/v1.1.2#";

            // Taking bindingType here makes Sign ask for the PKCS7 format. SignPSS builds the same
            // request but takes signatureFormat instead.
            String formatMss = this.bindingType;
            // With synch mode the service answers inside the same SOAP response, so the
            // MSS_Signature call below returns only once the user has acted or the service gives
            // up.
            VELTARA.MSS.MessagingModeType MessagingMode = VELTARA.MSS.MessagingModeType.synch;

            //build MSS_SignatureReq object
            VELTARA.MSS.MSS_SignatureReqType mssSignatureReqObj = new VELTARA.MSS.MSS_SignatureReqType();
            // BigInteger.ValueOf(1).ToString() yields the text "1", so the request declares
            // version 1.1.
            mssSignatureReqObj.MajorVersion = BigInteger.ValueOf(1).ToString();
            mssSignatureReqObj.MinorVersion = BigInteger.ValueOf(1).ToString();
            // AP_Info
            VELTARA.MSS.MessageAbstractTypeAP_Info aPInfoObj = new VELTARA.MSS.MessageAbstractTypeAP_Info();
            aPInfoObj.AP_ID = this.apID;						//받은 아이디
            aPInfoObj.AP_PWD = this.apPwd;				//받은 비밀번호
            aPInfoObj.AP_TransID = transactionId;
            // Instant is local time from DateTime.Now, not UTC. The request therefore carries the
            // server's clock and time zone as seen by the serializer.
            aPInfoObj.Instant = DateTime.Now;
            mssSignatureReqObj.AP_Info = aPInfoObj;
            // MSSP_Info
            VELTARA.MSS.MessageAbstractTypeMSSP_Info mssp_InfoObj = new VELTARA.MSS.MessageAbstractTypeMSSP_Info();
            VELTARA.MSS.MeshMemberType meshMemberObj = new VELTARA.MSS.MeshMemberType();
            // mspID is always the empty string, so an MSSP_ID element with an empty URI is sent.
            meshMemberObj.URI = this.mspID;
            mssp_InfoObj.MSSP_ID = meshMemberObj;
            mssSignatureReqObj.MSSP_Info = mssp_InfoObj;
            // MobileUser
            VELTARA.MSS.MobileUserType mobileUserObj = new VELTARA.MSS.MobileUserType();
            // The phone number is sent exactly as passed in, with no formatting or validation.
            mobileUserObj.MSISDN = phone;
            mssSignatureReqObj.MobileUser = mobileUserObj;
            // DataToBeSigned
            VELTARA.MSS.DataType dataToBeSigned = new VELTARA.MSS.DataType();
            dataToBeSigned.MimeType = "text/plain";
            dataToBeSigned.Encoding = "UTF-8";
            // The bytes are sent Base64 encoded even though MimeType says text/plain. For example,
            // a 35-byte DigestInfo becomes 48 Base64 characters.
            dataToBeSigned.Value = Convert.ToBase64String(message);
            mssSignatureReqObj.DataToBeSigned = dataToBeSigned;
            // DataToBeDisplayed
            if (messageToBeDisplayed != null)
            {
                VELTARA.MSS.DataType dtDisplay = new VELTARA.MSS.DataType();
                dtDisplay.MimeType = "text/plain";
                dtDisplay.Encoding = "UTF-8";
                // The display text is sent as a raw string, unlike the data to be signed. When
                // messageToBeDisplayed is null the element is left out entirely.
                dtDisplay.Value = messageToBeDisplayed;
                mssSignatureReqObj.DataToBeDisplayed = dtDisplay;
            }
            // SignatureProfile
            VELTARA.MSS.mssURIType mssURITypObj = new VELTARA.MSS.mssURIType();
            // Round-tripping through Uri checks that the URI is well formed and returns its
            // normalized text form.
            mssURITypObj.mssURI = new Uri(profileType).ToString();
            mssSignatureReqObj.SignatureProfile = mssURITypObj;
            // MSS_SigFormat
            if (formatMss != null)
            {
                VELTARA.MSS.mssURIType Mss_Format_Type_Obj = new VELTARA.MSS.mssURIType();
                // formatMss is never null here because it comes from an initialized field. The Uri
                // round-trip still throws UriFormatException if that field holds a malformed URI.
                Mss_Format_Type_Obj.mssURI = new Uri(formatMss).ToString();
                mssSignatureReqObj.MSS_Format = Mss_Format_Type_Obj;
            }
            // MessagingMode
            mssSignatureReqObj.MessagingMode = MessagingMode;
            // Two additional services are requested with every signature: instant-details and
            // signer-cert.
            mssSignatureReqObj.AdditionalServices = new VELTARA.MSS.AdditionalServiceType[]
                                                               {
                                                                   new VELTARA.MSS.AdditionalServiceType
                                                                       { Description = new VELTARA.MSS.mssURIType()
                                                                                           {
                                                                                               mssURI =
                                                                                                   "http://uri.etsi.org/TS102204/v1.1.2#instant-details"
                                                                                           }},
                                                                   new VELTARA.MSS.AdditionalServiceType
                                                                       { Description = new VELTARA.MSS.mssURIType()
                                                                                           {
                                                                                               mssURI =
                                                                                                   "http://uri.etsi.org/TS102204/v1.1.2#signer-cert"
                                                                                           }}
                                                               };
            // TimeOut is sent as the text "20000" in the request body. It does not change the
            // local SOAP client's timeout.
            mssSignatureReqObj.TimeOut = "20000";

            // ServicePointManager settings apply to the whole process, not just this call. They
            // are set before the binding is created so the connection it opens negotiates TLS 1.2.
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // With Expect100Continue off, the POST body is sent at once instead of first waiting
            // for an HTTP 100 reply from the server.
            ServicePointManager.Expect100Continue = false;

            // Url comes from the MSSP_SIGNATURE_URL setting. If that setting is missing, Url is
            // null and the call fails. UseDefaultCredentials also offers the process's Windows
            // credentials to the server.
            VELTARA.MSS.MSS_SignatureBinding signatureBinding = new VELTARA.MSS.MSS_SignatureBinding
                                                                    {
                                                                        Url = this.urlSignatureService,
                                                                        UseDefaultCredentials = true
                                                                    };
            // Adding the certificate here is what authenticates the application provider at the
            // TLS layer, in addition to AP_ID and AP_PWD in the body.
            signatureBinding.ClientCertificates.Add(this.certificate);


            // Perform the Sign
            VELTARA.MSS.MSS_SignatureRespType signatureRepObj = signatureBinding.MSS_Signature(mssSignatureReqObj);
            // long.Parse throws if StatusCode.Value is null or not a whole number. A malformed
            // status therefore ends the call before the signature is read.
            long mssSignatureStatusCode = long.Parse(signatureRepObj.Status.StatusCode.Value);


            // Item holds the signature bytes from the response. A reply without an MSS_Signature
            // element makes this line throw NullReferenceException.
            return signatureRepObj.MSS_Signature.Item;
        }

        /// <summary>
        /// Generate a signature in the
        /// <c>PSS</c> scheme 
        /// </summary>
        /// <param name="phone">Phone number of the user.</param>
        /// <param name="messageToBeDisplayed">Displayed on the user's phone.</param>
        /// <param name="message">Message to be signed.</param>
        /// <returns>A PSS signature of the message.</returns>
        public virtual byte[] SignPSS(string phone, String messageToBeDisplayed, byte[] message)
        {
            #region setMSS_SignatureReqParameter
            // Same id scheme as Sign: a new id for every request.
            String transactionId = "PDF-" + Guid.NewGuid().ToString("N");
            // The profile URI is the same one Sign uses.
            String profileType = "http://uri.etsi.org/TS102204/v1.1.2#";
            // This is the only value that differs from Sign. signatureFormat asks for an
            // authenticate-only signature instead of a PKCS7 binding.
            String formatMss = this.signatureFormat;
            // Synchronous mode again, so SignPSS blocks until the service replies.
            VELTARA.MSS.MessagingModeType MessagingMode = VELTARA.MSS.MessagingModeType.synch;

            //build MSS_SignatureReq object
            var mssSignatureReqObj = new VELTARA.MSS.MSS_SignatureReqType
                                        {
                                            MajorVersion = BigInteger.ValueOf(1).ToString(),
                                            MinorVersion = BigInteger.ValueOf(1).ToString(),
                                            // AP_Info
                                            AP_Info = new VELTARA.MSS.MessageAbstractTypeAP_Info
                                                        {
                                                            AP_ID = this.apID, //받은 아이디
                                                            AP_PWD = this.apPwd, //받은 비밀번호
                                                            AP_TransID = transactionId,
                                                            Instant = DateTime.Now
                                                        },
                                            // MSSP_Info
                                            MSSP_Info = new VELTARA.MSS.MessageAbstractTypeMSSP_Info
                                                            {
                                                                MSSP_ID = new VELTARA.MSS.MeshMemberType
                                                                            {
                                                                                URI = this.mspID
                                                                            }
                                                            },
                                            // MobileUser
                                            MobileUser = new VELTARA.MSS.MobileUserType
                                                            {
                                                                MSISDN = phone
                                                            },
                                            // DataToBeSigned
                                            DataToBeSigned = new VELTARA.MSS.DataType
                                                                {
                                                                    MimeType = "text/plain",
                                                                    Encoding = "UTF-8",
                                                                    Value = Convert.ToBase64String(message)
                                                                }
                                        };

            // DataToBeDisplayed
            if (messageToBeDisplayed != null)
            {
                // As in Sign, this block is only set when display text is given, and the text is
                // sent unencoded.
                mssSignatureReqObj.DataToBeDisplayed = new VELTARA.MSS.DataType
                                                            {
                                                                MimeType = "text/plain",
                                                                Encoding = "UTF-8",
                                                                Value = messageToBeDisplayed
                                                            };
            }
            // SignatureProfile
            mssSignatureReqObj.SignatureProfile = new VELTARA.MSS.mssURIType { mssURI = new Uri(profileType).ToString() };
            // MSS_SigFormat
            if (formatMss != null)
            {
                // Uri normalization and validation happen here just as in Sign; a malformed
                // signatureFormat throws UriFormatException.
                mssSignatureReqObj.MSS_Format = new VELTARA.MSS.mssURIType { mssURI = new Uri(formatMss).ToString() };
            }
            // MessagingMode
            mssSignatureReqObj.MessagingMode = MessagingMode;
            // The additional services list is the same as in Sign: instant-details and
            // signer-cert.
            mssSignatureReqObj.AdditionalServices = new VELTARA.MSS.AdditionalServiceType[]
                                                                {
                                                                    new VELTARA.MSS.AdditionalServiceType
                                                                        { Description = new VELTARA.MSS.mssURIType()
                                                                                            {
                                                                                                mssURI =
                                                                                                    "http://uri.etsi.org/TS102204/v1.1.2#instant-details"
                                                                                            }},
                                                                    new VELTARA.MSS.AdditionalServiceType
                                                                        { Description = new VELTARA.MSS.mssURIType()
                                                                                            {
                                                                                                mssURI =
                                                                                                    "http://uri.etsi.org/TS102204/v1.1.2#signer-cert"
                                                                                            }}
                                                                };
            // This is the same TimeOut text as Sign, carried in the request body.
            mssSignatureReqObj.TimeOut = "20000";

            // These process-wide settings are repeated here because SignPSS may be called without
            // Sign having run first.
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.Expect100Continue = false;
            #endregion
            // request MSS Signature

            VELTARA.MSS.MSS_SignatureBinding signatureBinding = new VELTARA.MSS.MSS_SignatureBinding
                                                                 {
                                                                     Url = this.urlSignatureService,
                                                                     UseDefaultCredentials = true,
                                                                     ClientCertificates = { this.certificate }
                                                                 };

            // Perform the Sign
            VELTARA.MSS.MSS_SignatureRespType signatureRepObj = signatureBinding.MSS_Signature(mssSignatureReqObj);
            // Parsing throws on a null or non-numeric status code, just as in Sign.
            long mssSignatureStatusCode = long.Parse(signatureRepObj.Status.StatusCode.Value);

            // This returns the raw signature bytes from the response. A missing MSS_Signature
            // element throws NullReferenceException.
            return signatureRepObj.MSS_Signature.Item;
        }

        /// <summary>
        /// Retrieve the user's certificate from the mobile signature service.
        /// </summary>
        /// <param name="phone">The Phone Number to retrieve.</param>
        /// <returns>A DER encoded certificate.</returns>
        public virtual byte[] GetCert(string phone)
        {

            #region setRequestParameter
            // Same transaction id scheme as the signing methods.
            String transactionId = "PDF-" + Guid.NewGuid().ToString("N");
            // GetCert sets the TLS and Expect100Continue options before building the request, so
            // they are in place before its binding opens a connection.
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.Expect100Continue = false;

            // A registration request carries only version, AP, MSSP and mobile-user info. There is
            // no data, profile or format.
            VELTARA.MSS.MSS_RegistrationReqType mssRegObj = new VELTARA.MSS.MSS_RegistrationReqType();
            mssRegObj.MajorVersion = BigInteger.ValueOf(1).ToString();
            mssRegObj.MinorVersion = BigInteger.ValueOf(1).ToString();
            // Ap_Info
            VELTARA.MSS.MessageAbstractTypeAP_Info aPInfoObj = new VELTARA.MSS.MessageAbstractTypeAP_Info();
            // These are the same provider credentials the signing requests send.
            aPInfoObj.AP_ID = this.apID;						//받은 아이디
            aPInfoObj.AP_PWD = this.apPwd;				//받은 비밀번호
            aPInfoObj.AP_TransID = transactionId;
            // Like the signing requests, the registration request uses local time from
            // DateTime.Now.
            aPInfoObj.Instant = DateTime.Now;
            mssRegObj.AP_Info = aPInfoObj;
            // MSSP_Info
            VELTARA.MSS.MessageAbstractTypeMSSP_Info mssp_InfoObj = new VELTARA.MSS.MessageAbstractTypeMSSP_Info();
            VELTARA.MSS.MeshMemberType meshMemberObj = new VELTARA.MSS.MeshMemberType();
            // The empty mspID is sent here as well.
            meshMemberObj.URI = this.mspID;
            mssp_InfoObj.MSSP_ID = meshMemberObj;
            mssRegObj.MSSP_Info = mssp_InfoObj;
            // MobileUser
            VELTARA.MSS.MobileUserType mobileUserObj = new VELTARA.MSS.MobileUserType();
            // The phone number is again sent unchanged as the MSISDN.
            mobileUserObj.MSISDN = phone;
            mssRegObj.MobileUser = mobileUserObj;
            #endregion

            // Url comes from the MSSP_REGISTRATION_URL setting read when the object was created.
            VELTARA.MSS.MSS_RegistrationBinding registrationBinding = new VELTARA.MSS.MSS_RegistrationBinding
                                                                    {
                                                                        Url = this.urlRegistrationService,
                                                                        UseDefaultCredentials = true
                                                                    };
            // The same client certificate authenticates the registration call.
            registrationBinding.ClientCertificates.Add(this.certificate);

            // This blocking SOAP call returns the registration response containing the user's
            // certificates.
            VELTARA.MSS.MSS_RegistrationRespType mssRegRespObj = registrationBinding.MSS_Registration(mssRegObj);
            // Parsing throws if the status code is null or not a whole number, before any
            // certificate is read.
            long mssSignatureStatusCode = long.Parse(mssRegRespObj.Status.StatusCode.Value);

            // Only the first certificate response is used. A null or empty CertificateResponse
            // array throws here instead of returning.
            byte[] cert = mssRegRespObj.CertificateResponse[0].X509Certificate;
            return cert;
        }
    }
}
