// Stands in for iTextSharp 5.5: PdfStamper.CreateSignature and PdfSignatureAppearance, handing on
// to the same types of iTextSharp.LGPLv2.Core. RenderingMode, SignatureRenderingMode and
// Certificate are kept here: the project draws layer 2 itself, so the package never needs them.
extern alias lgpl;
using System;
using System.Collections.Generic;
using System.IO;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;
using LP = lgpl::iTextSharp.text.pdf;

namespace iTextSharp.text.pdf
{
    public class PdfStamper
    {
        private readonly LP.PdfStamper inner;
        private PdfSignatureAppearance appearance;

        private PdfStamper(LP.PdfStamper inner) { this.inner = inner; }

        public static PdfStamper CreateSignature(PdfReader reader, Stream os, char pdfVersion, string tempFile, bool append)
        {
            return new PdfStamper(LP.PdfStamper.CreateSignature(reader.Inner, os, pdfVersion, tempFile, append));
        }

        public PdfSignatureAppearance SignatureAppearance
        {
            get
            {
                if (appearance == null) appearance = new PdfSignatureAppearance(inner.SignatureAppearance);
                return appearance;
            }
        }
    }

    public class PdfSignatureAppearance
    {
        public enum RenderingMode { DESCRIPTION, NAME_AND_DESCRIPTION, GRAPHIC_AND_DESCRIPTION, GRAPHIC }

        public const int CERTIFIED_FORM_FILLING = LP.PdfSignatureAppearance.CERTIFIED_FORM_FILLING;

        internal readonly LP.PdfSignatureAppearance Inner;
        private Image signatureGraphic;
        private Font layer2Font;
        private PdfDictionary cryptoDictionary;

        internal PdfSignatureAppearance(LP.PdfSignatureAppearance inner) { Inner = inner; }

        /// <summary>
        /// Only stored: nothing passes it on to the package, so it changes no drawing, whereas 5.5
        /// draws layer 2 by this mode.
        /// </summary>
        public RenderingMode SignatureRenderingMode { get; set; }

        public X509Certificate Certificate { get; set; }

        public Image SignatureGraphic
        {
            get { return signatureGraphic; }
            set { signatureGraphic = value; Inner.SignatureGraphic = value == null ? null : value.Inner; }
        }

        public string Layer2Text { get { return Inner.Layer2Text; } set { Inner.Layer2Text = value; } }

        public Font Layer2Font
        {
            get { return layer2Font; }
            set { layer2Font = value; Inner.Layer2Font = value == null ? null : value.Inner; }
        }

        public DateTime SignDate { get { return Inner.SignDate; } set { Inner.SignDate = value; } }
        public string Reason { get { return Inner.Reason; } set { Inner.Reason = value; } }
        public string Location { get { return Inner.Location; } set { Inner.Location = value; } }
        public string Contact { get { return Inner.Contact; } set { Inner.Contact = value; } }
        public string SignatureCreator { get { return Inner.SignatureCreator; } set { Inner.SignatureCreator = value; } }
        public bool Acro6Layers { get { return Inner.Acro6Layers; } set { Inner.Acro6Layers = value; } }
        public int CertificationLevel { get { return Inner.CertificationLevel; } set { Inner.CertificationLevel = value; } }

        public PdfDictionary CryptoDictionary
        {
            get { return cryptoDictionary; }
            set { cryptoDictionary = value; Inner.CryptoDictionary = value == null ? null : value.Dict; }
        }

        public void SetVisibleSignature(Rectangle pageRect, int page, string fieldName)
        {
            Inner.SetVisibleSignature(pageRect.Inner, page, fieldName);
        }

        public string GetNewSigName() { return Inner.GetNewSigName(); }

        /// <summary>
        /// Each call makes a new wrapper, so two calls give different objects over the same package
        /// layer, where 5.5 returns the same PdfTemplate each time.
        /// </summary>
        public PdfTemplate GetLayer(int layer) { return new PdfTemplate(Inner.GetLayer(layer)); }

        public void AddDeveloperExtension(PdfDeveloperExtension de) { Inner.AddDeveloperExtension(de.Inner); }

        public void PreClose(Dictionary<PdfName, int> exclusionSizes)
        {
            var sizes = new lgpl::System.util.NullValueDictionary<LP.PdfName, int>();
            foreach (KeyValuePair<PdfName, int> e in exclusionSizes) sizes[(LP.PdfName)e.Key.Inner] = e.Value;
            Inner.PreClose(sizes);
        }

        public Stream GetRangeStream() { return Inner.RangeStream; }

        public void Close(PdfDictionary update) { Inner.Close(update.Dict); }
    }
}
