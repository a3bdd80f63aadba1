// Stands in for iTextSharp 5.5: drawing into a signature layer (PdfContentByte, PdfTemplate,
// ColumnText, BaseFont, PdfWriter's run direction), handing on to the same types of
// iTextSharp.LGPLv2.Core. ColumnText.FitText hands on to the package's
// PdfSignatureAppearance.FitText.
extern alias lgpl;
using iTextSharp.awt.geom;
using LP = lgpl::iTextSharp.text.pdf;

namespace iTextSharp.text.pdf
{
    public class PdfContentByte
    {
        internal readonly LP.PdfContentByte Inner;

        internal PdfContentByte(LP.PdfContentByte inner) { Inner = inner; }

        /// <summary>Concatenates the transformation to the current matrix (the "cm" operator).</summary>
        public void Transform(AffineTransform af)
        {
            double[] m = af.Matrix;
            Inner.ConcatCtm((float)m[0], (float)m[1], (float)m[2], (float)m[3], (float)m[4], (float)m[5]);
        }
    }

    public class PdfTemplate : PdfContentByte
    {
        internal PdfTemplate(LP.PdfTemplate inner) : base(inner) { }
    }

    /// <summary>
    /// Only the run-direction constant is kept; unlike 5.5's PdfWriter, this static class cannot be
    /// instantiated or obtained through GetInstance.
    /// </summary>
    public static class PdfWriter
    {
        public const int RUN_DIRECTION_NO_BIDI = LP.PdfWriter.RUN_DIRECTION_NO_BIDI;
    }

    public class BaseFont
    {
        public const string IDENTITY_H = LP.BaseFont.IDENTITY_H;

        internal readonly LP.BaseFont Inner;

        private BaseFont(LP.BaseFont inner) { Inner = inner; }

        public static BaseFont CreateFont(string name, string encoding, bool embedded, bool cached, byte[] ttfAfm, byte[] pfb)
        {
            return new BaseFont(LP.BaseFont.CreateFont(name, encoding, embedded, cached, ttfAfm, pfb));
        }

        public bool Subset { get { return Inner.Subset; } set { Inner.Subset = value; } }
    }

    public class ColumnText
    {
        private readonly LP.ColumnText inner;

        public ColumnText(PdfContentByte canvas) { inner = new LP.ColumnText(canvas.Inner); }

        public int RunDirection { get { return inner.RunDirection; } set { inner.RunDirection = value; } }

        public float YLine { get { return inner.YLine; } }

        public void SetSimpleColumn(float llx, float lly, float urx, float ury, float leading, int alignment)
        {
            inner.SetSimpleColumn(llx, lly, urx, ury, leading, alignment);
        }

        public void SetSimpleColumn(Phrase phrase, float llx, float lly, float urx, float ury, float leading, int alignment)
        {
            inner.SetSimpleColumn(phrase.Inner, llx, lly, urx, ury, leading, alignment);
        }

        public void AddElement(Phrase element) { inner.AddElement(element.Inner); }

        public int Go() { return inner.Go(); }

        public int Go(bool simulate) { return inner.Go(simulate); }

        /// <summary>The largest font size, at most maxFontSize, at which text fits in rect.</summary>
        public static float FitText(Font font, string text, Rectangle rect, float maxFontSize, int runDirection)
        {
            return LP.PdfSignatureAppearance.FitText(font.Inner, text, rect.Inner, maxFontSize, runDirection);
        }
    }
}
