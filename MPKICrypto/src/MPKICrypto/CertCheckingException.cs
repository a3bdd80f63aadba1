using System;

namespace MPKICrypto
{
    /// <summary>
    /// Thrown by callers of CertChecker when a certificate is found bad, so they can tell it
    /// apart from failures of the check itself.
    /// </summary>
    public class CertCheckingException : Exception
    {
        public CertCheckingException(String msg, Exception ex) : base(msg, ex) {}
        public CertCheckingException(String msg) : base(msg) {}
    }
}
