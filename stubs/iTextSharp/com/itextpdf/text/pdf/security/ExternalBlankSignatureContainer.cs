// Stands in for iTextSharp 5.5: ExternalBlankSignatureContainer, which leaves the reserved
// /Contents empty. iTextSharp.LGPLv2.Core has no such class, so it is written here.
extern alias lgpl;
using System.IO;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using LP = lgpl::iTextSharp.text.pdf;

namespace com.itextpdf.text.pdf.security
{
    public class ExternalBlankSignatureContainer : IExternalSignatureContainer
    {
        private readonly PdfName filter;
        private readonly PdfName subFilter;

        public ExternalBlankSignatureContainer(PdfName filter, PdfName subFilter)
        {
            this.filter = filter;
            this.subFilter = subFilter;
        }

        public byte[] Sign(Stream data) { return new byte[0]; }

        public void ModifySigningDictionary(PdfDictionary signDic)
        {
            signDic.Dict.Put(LP.PdfName.Filter, filter.Inner);
            signDic.Dict.Put(LP.PdfName.Subfilter, subFilter.Inner);
        }
    }
}
