// Stands in for iTextSharp 5.5: the exception PdfReader throws for a file that is not a PDF.
// Written here; iTextSharp.LGPLv2.Core throws a plain IOException for a missing header, and
// PdfReader turns that into this type.
using System.IO;

namespace iTextSharp.text.exceptions
{
    public class InvalidPdfException : IOException
    {
        public InvalidPdfException(string message) : base(message) { }
    }
}
