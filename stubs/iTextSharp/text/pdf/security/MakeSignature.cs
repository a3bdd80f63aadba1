// Stands in for iTextSharp 5.5: MakeSignature.SignExternalContainer, handing on to
// iTextSharp.LGPLv2.Core's MakeSignature with the container wrapped for the package.
extern alias lgpl;
using System.IO;
using LP = lgpl::iTextSharp.text.pdf;
using LS = lgpl::iTextSharp.text.pdf.security;

namespace iTextSharp.text.pdf.security
{
    public static class MakeSignature
    {
        /// <summary>Reserves estimatedSize bytes for /Contents and writes there what the container returns.</summary>
        public static void SignExternalContainer(PdfSignatureAppearance sap, IExternalSignatureContainer externalSignatureContainer, int estimatedSize)
        {
            LS.MakeSignature.SignExternalContainer(sap.Inner, new ContainerAdapter(externalSignatureContainer), estimatedSize);
        }

        private sealed class ContainerAdapter : LS.IExternalSignatureContainer
        {
            private readonly IExternalSignatureContainer container;

            internal ContainerAdapter(IExternalSignatureContainer container) { this.container = container; }

            public byte[] Sign(Stream data) { return container.Sign(data); }

            public void ModifySigningDictionary(LP.PdfDictionary signDic) { container.ModifySigningDictionary(new PdfDictionary(signDic)); }
        }
    }
}
