// STAND-IN, for tests and local runs only: one HTTP listener on 127.0.0.1 that plays every remote
// party MPKI signing talks to: the AP service (/ap), the MSSP (/mssp/signature, /mssp/registration),
// the CA (/ca/crl, /ca/ocsp) and an RFC 3161 TSA (/tsa). Not the real services.
// Usage: mono MobileSignStub.exe <port> <pkiDir>
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace MobileSignStub
{
    static class Program
    {
        static int Main(string[] args)
        {
            int port;
            if (args.Length != 2 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: mono MobileSignStub.exe <port> <pkiDir>");
                return 2;
            }
            string subscribers = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "subscribers.txt");
            Pki pki = new Pki(args[1], port, subscribers);

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("listening on http://127.0.0.1:" + port + "/ (pki: " + Path.GetFullPath(args[1]) + ")");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(context, pki));
            }
        }

        static void Handle(HttpListenerContext context, Pki pki)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath.TrimEnd('/');
            int status = 200;
            string type = "text/plain; charset=utf-8";
            string note = "";
            byte[] output;
            try
            {
                byte[] body;
                using (MemoryStream ms = new MemoryStream())
                {
                    request.InputStream.CopyTo(ms);
                    body = ms.ToArray();
                }
                switch (path)
                {
                    case "/ap":
                    case "/mssp/signature":
                    case "/mssp/registration":
                        type = "text/xml; charset=utf-8";
                        XDocument answer;
                        try
                        {
                            answer = Soap.Handle(path, request.Headers["SOAPAction"], XDocument.Load(new MemoryStream(body)), pki, out note);
                        }
                        catch (Exception e)
                        {
                            SoapFault fault = e as SoapFault ?? new SoapFault("Server", e.Message);
                            note = "fault: " + fault.Message;
                            status = 500;
                            answer = Soap.Fault(fault);
                        }
                        using (MemoryStream ms = new MemoryStream())
                        {
                            answer.Save(ms, SaveOptions.DisableFormatting);
                            output = ms.ToArray();
                        }
                        break;
                    case "/ca/crl":
                        output = pki.Crl();
                        type = "application/pkix-crl";
                        break;
                    case "/ca/ocsp":
                        // RFC 6960 lets an OCSP client send its request by GET, with the request
                        // in the URL, as well as by POST; this stub accepts only POST and answers
                        // any other method with 400 and a plain-text message.
                        if (request.HttpMethod != "POST") throw new InvalidOperationException("POST an application/ocsp-request");
                        output = pki.Ocsp(body, out note);
                        type = "application/ocsp-response";
                        break;
                    case "/tsa":
                        if (request.HttpMethod != "POST") throw new InvalidOperationException("POST an application/timestamp-query");
                        output = pki.Timestamp(body, out note);
                        type = "application/timestamp-reply";
                        break;
                    default:
                        status = 404;
                        output = Encoding.UTF8.GetBytes("not found\n");
                        break;
                }
            }
            catch (Exception e)
            {
                status = 400;
                note = e.Message;
                output = Encoding.UTF8.GetBytes(e.Message + "\n");
            }
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + request.HttpMethod + " " + path + " -> " + status + " " + note);
            try
            {
                context.Response.StatusCode = status;
                context.Response.ContentType = type;
                context.Response.ContentLength64 = output.Length;
                context.Response.OutputStream.Write(output, 0, output.Length);
                context.Response.Close();
            }
            catch (Exception e)
            {
                Console.WriteLine("  response not sent: " + e.Message);
            }
        }
    }
}
