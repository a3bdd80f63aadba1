/*
 * Exception type that passes a message, optionally with an inner exception, to Exception's
 * constructors.
 */
using System;

namespace MPKICrypto
{
    public class GetCertException : Exception
    {
        public GetCertException(String msg, Exception ex) : base(msg, ex) {}
        public GetCertException(String msg) : base(msg) {}
    }
}
