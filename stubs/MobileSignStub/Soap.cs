// STAND-IN, for tests and local runs only: plays the remote SOAP 1.1 services that MPKICrypto calls,
// the application provider's AP service (VELTARA.APService.APWS: Sign, SignPSS, GetCert) and the
// mobile signature service provider, ETSI TS 102 204 (VELTARA.MSS: MSS_Signature, MSS_Registration).
// It reads the requests exactly as those client proxies write them. Not the real services.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml.Linq;

namespace MobileSignStub
{
    class SoapFault : Exception
    {
        public readonly string Code;
        public SoapFault(string code, string message) : base(message) { Code = code; }
    }

    static class Soap
    {
        public static readonly XNamespace Env = "http://schemas.xmlsoap.org/soap/envelope/";
        // APWS: document/literal, wrapped; SOAPAction "http://tempuri.org/<operation>".
        static readonly XNamespace Ap = "http://tempuri.org/";
        // MSSP: wrapper elements in the WSDL namespace, the request/response element unqualified inside,
        // its content in the ETSI TS 102 204 v1.1.2 namespace (registration: the ext namespace).
        static readonly XNamespace Wsdl = "http://uri.etsi.org/TS102204/etsi204-kiuru.wsdl";
        static readonly XNamespace Mss = "http://uri.etsi.org/TS102204/v1.1.2#";
        static readonly XNamespace Ext = "http://ae.mobile-id.vn/TS102204/ext/v1.0.0";
        static int transactions;
        // The AP transaction ids seen so far, per AP: the MSSP refuses one used before.
        static readonly HashSet<string> apTransIds = new HashSet<string>();

        /// <summary>Answers one SOAP request on path; returns the response envelope (a fault throws SoapFault).</summary>
        public static XDocument Handle(string path, string soapAction, XDocument request, Pki pki, out string note)
        {
            XElement body = request.Root?.Element(Env + "Body");
            XElement op = body?.Elements().FirstOrDefault();
            if (op == null) throw new SoapFault("Client", "No SOAP 1.1 Body");
            string expected = path == "/ap" ? Ap.NamespaceName + op.Name.LocalName : "#" + op.Name.LocalName;
            // SOAP 1.1 over HTTP requires a SOAPAction header on every request, but this stub lets
            // a request without one through; only a header that is present must match the
            // operation, with its quotes trimmed.
            if (soapAction != null && soapAction.Trim('"') != expected)
                throw new SoapFault("Client", "SOAPAction " + soapAction + " does not match " + expected);
            note = op.Name.LocalName;
            XElement result;
            if (path == "/ap")
                result = HandleAp(op, pki, ref note);
            else if (path == "/mssp/signature" && op.Name == Wsdl + "MSS_Signature")
                result = MssSignature(op, pki, ref note);
            else if (path == "/mssp/registration" && op.Name == Ext + "MSS_Registration")
                result = MssRegistration(op, pki, ref note);
            else
                throw new SoapFault("Client", "Unknown operation " + op.Name + " on " + path);
            return Envelope(result);
        }

        public static XDocument Fault(SoapFault fault)
        {
            return Envelope(new XElement(Env + "Fault",
                new XElement("faultcode", "soap:" + fault.Code),
                new XElement("faultstring", fault.Message),
                new XElement("detail")));
        }

        static XDocument Envelope(XElement content)
        {
            return new XDocument(new XElement(Env + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soap", Env),
                new XElement(Env + "Body", content)));
        }

        static XElement HandleAp(XElement op, Pki pki, ref string note)
        {
            string name = op.Name.LocalName;
            if (op.Name.Namespace != Ap || (name != "Sign" && name != "SignPSS" && name != "GetCert"))
                throw new SoapFault("Client", "Unknown operation " + op.Name);
            string phone = (string)op.Element(Ap + "phone");
            note += " " + phone;
            Subscriber s = pki.Find(phone);
            string result;
            if (name == "GetCert")
            {
                Dictionary<string, object> json = new Dictionary<string, object>();
                if (s != null)
                {
                    json["Value"] = Convert.ToBase64String(s.Cert.GetEncoded());
                    json["Status"] = 0;
                    json["StatusDescription"] = "Success";
                }
                else
                {
                    json["Status"] = 1;
                    json["StatusDescription"] = "Subscriber not found: " + phone;
                }
                note += s != null ? " found" : " unknown";
                result = new JavaScriptSerializer().Serialize(json);
            }
            else
            {
                if (s == null) throw new SoapFault("Client", "Subscriber not found: " + phone);
                byte[] message = Convert.FromBase64String((string)op.Element(Ap + "message") ?? "");
                byte[] signature = name == "Sign" ? Pki.SignDigestInfo(s.Key, message) : Pki.SignPss(s.Key, message);
                note += " signed " + message.Length + " bytes";
                result = Convert.ToBase64String(signature);
            }
            return new XElement(Ap + (name + "Response"), new XElement(Ap + (name + "Result"), result));
        }

        static XElement MssSignature(XElement op, Pki pki, ref string note)
        {
            XElement req = op.Element("MSS_SignatureReq");
            if (req == null) throw new SoapFault("Client", "No MSS_SignatureReq");
            string phone = (string)req.Element(Mss + "MobileUser")?.Element(Mss + "MSISDN");
            note += " " + phone;
            Subscriber s = pki.Find(phone);
            if (s == null) throw new SoapFault("Client", "105 UNKNOWN_CLIENT: " + phone);
            string format = (string)req.Element(Mss + "MSS_Format")?.Element(Mss + "mssURI") ?? "";
            byte[] data = Convert.FromBase64String((string)req.Element(Mss + "DataToBeSigned") ?? "");
            byte[] signature;
            if (format.EndsWith("#pkcs7", StringComparison.OrdinalIgnoreCase))
                signature = Pki.SignDigestInfo(s.Key, data);
            else if (format.EndsWith("#authenticateOnlySig", StringComparison.OrdinalIgnoreCase))
                signature = Pki.SignPss(s.Key, data);
            else
                throw new SoapFault("Client", "109 UNSUPPORTED_PROFILE: MSS_Format " + format);
            note += " " + format.Substring(format.IndexOf('#') + 1) + " signed " + data.Length + " bytes";
            return new XElement(Wsdl + "MSS_SignatureResponse",
                new XElement("MSS_SignatureResp",
                    Header(req),
                    new XAttribute("MSSP_TransID", "MSSP" + Interlocked.Increment(ref transactions)),
                    new XElement(Mss + "MobileUser", new XElement(Mss + "MSISDN", s.Phone)),
                    new XElement(Mss + "MSS_Signature", new XElement(Mss + "Base64Signature", Convert.ToBase64String(signature))),
                    Status(Mss, "500", "SIGNATURE")));
        }

        static XElement MssRegistration(XElement op, Pki pki, ref string note)
        {
            XElement req = op.Element("MSS_RegistrationReq");
            if (req == null) throw new SoapFault("Client", "No MSS_RegistrationReq");
            string phone = (string)req.Element(Ext + "MobileUser")?.Element(Mss + "MSISDN");
            note += " " + phone;
            Subscriber s = pki.Find(phone);
            if (s == null) throw new SoapFault("Client", "105 UNKNOWN_CLIENT: " + phone);
            return new XElement(Ext + "MSS_RegistrationResponse",
                new XElement("MSS_RegistrationResp",
                    Header(req),
                    Status(Ext, "100", "REQUEST_OK"),
                    new XElement(Ext + "CertificateResponse",
                        new XElement(Ext + "X509Certificate", Convert.ToBase64String(s.Cert.GetEncoded())))));
        }

        /// <summary>
        /// Version attributes, and AP_Info and MSSP_Info echoed from the request; a transaction id
        /// the AP has used before is refused.
        /// </summary>
        static object[] Header(XElement req)
        {
            XElement ap = req.Element(Mss + "AP_Info");
            string transId = (string)ap?.Attribute("AP_ID") + " " + (string)ap?.Attribute("AP_TransID");
            lock (apTransIds)
                if (!apTransIds.Add(transId)) throw new SoapFault("Client", "101 WRONG_PARAM: AP_TransID used before: " + transId);
            return new object[] {
                new XAttribute("MajorVersion", "1"),
                new XAttribute("MinorVersion", "1"),
                new XElement(req.Element(Mss + "AP_Info")),
                new XElement(req.Element(Mss + "MSSP_Info")) };
        }

        static XElement Status(XNamespace ns, string code, string message)
        {
            return new XElement(ns + "Status",
                new XElement(Mss + "StatusCode", new XAttribute("Value", code)),
                new XElement(Mss + "StatusMessage", message));
        }
    }
}
