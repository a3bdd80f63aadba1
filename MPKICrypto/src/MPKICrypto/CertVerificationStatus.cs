namespace MPKICrypto
{
    /// <summary>
    /// Outcome of CertChecker.Check, numbered as the checker's status codes; keep every value as
    /// it is.
    /// </summary>
    public enum CertVerificationStatus
    {
        Valid = 0,
        Expired = 1,
        NotYetValid = 2,
        DownloadError = 3,      // CRL or OCSP answer could not be fetched (or no OCSP URL)
        BadCRLLinks = 4,        // no usable CRL distribution point in the certificate
        BadCRL = 5,             // CRL unreadable or not signed by the issuer
        BadChain = 6,           // no chain to a trusted root
        NoCRLCheckOnline = 7,   // good so far, revocation not looked up (online checking off)
        CheckingFailed = 8,     // certificate unreadable
        Revoked = 9,
        OCSPUnknown = 10,       // OCSP answered unknown, or its answer could not be trusted
        CARevoked = 11          // kept for the numbering; CertChecker checks only the end certificate
    }
}
