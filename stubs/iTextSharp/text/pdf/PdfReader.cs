// Stands in for iTextSharp 5.5: PdfReader, its AcroFields and its SafeFile, handing on to
// iTextSharp.LGPLv2.Core's PdfReader and AcroFields. SafeFile (RandomAccessFileOrArray) is
// written here over the file's bytes.
extern alias lgpl;
using System.Collections.Generic;
using System.IO;
using iTextSharp.text.exceptions;
using iTextSharp.text.io;
using iTextSharp.text.pdf.security;
using LP = lgpl::iTextSharp.text.pdf;

namespace iTextSharp.text.pdf
{
    public class PdfReader
    {
        internal readonly LP.PdfReader Inner;
        private readonly byte[] fileBytes;
        private AcroFields acroFields;

        /// <summary>
        /// Reads the whole file into memory. Bytes that are no PDF throw InvalidPdfException, as
        /// in 5.5 (the package throws a plain IOException for a missing header).
        /// </summary>
        public PdfReader(string filename)
        {
            fileBytes = File.ReadAllBytes(filename);
            try
            {
                Inner = new LP.PdfReader(fileBytes);
            }
            catch (IOException e)
            {
                throw new InvalidPdfException(e.Message);
            }
        }

        public bool IsEncrypted() { return Inner.IsEncrypted(); }

        public int NumberOfPages { get { return Inner.NumberOfPages; } }

        public AcroFields AcroFields
        {
            get
            {
                if (acroFields == null) acroFields = new AcroFields(Inner.AcroFields);
                return acroFields;
            }
        }

        public RandomAccessFileOrArray SafeFile { get { return new RandomAccessFileOrArray(fileBytes); } }

        public void Close() { Inner.Close(); }
    }

    public class RandomAccessFileOrArray
    {
        private readonly byte[] bytes;

        internal RandomAccessFileOrArray(byte[] bytes) { this.bytes = bytes; }

        public IRandomAccessSource CreateSourceView() { return new ArrayRandomAccessSource(bytes); }
    }

    public class AcroFields
    {
        private readonly LP.AcroFields inner;

        internal AcroFields(LP.AcroFields inner) { this.inner = inner; }

        public List<string> GetSignatureNames() { return new List<string>(inner.GetSignatureNames()); }

        public PdfDictionary GetSignatureDictionary(string name)
        {
            LP.PdfDictionary d = inner.GetSignatureDictionary(name);
            return d == null ? null : new PdfDictionary(d);
        }

        public bool SignatureCoversWholeDocument(string name) { return inner.SignatureCoversWholeDocument(name); }

        public PdfPKCS7 VerifySignature(string name)
        {
            LP.PdfPkcs7 pk = inner.VerifySignature(name);
            return pk == null ? null : new PdfPKCS7(pk);
        }
    }
}
