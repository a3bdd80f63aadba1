// Stands in for iTextSharp 5.5: the layout elements the project uses (Rectangle, Element, Phrase,
// Paragraph, Chunk, Image, Font, DocumentException), each handing on to the same type of
// iTextSharp.LGPLv2.Core.
extern alias lgpl;
using System.Drawing.Imaging;
using System.IO;
using LT = lgpl::iTextSharp.text;

namespace iTextSharp.text
{
    /// <summary>
    /// Only read-only getters for the edges and size are here, whereas iTextSharp's Rectangle also
    /// lets them be set and carries border and colour members.
    /// </summary>
    public class Rectangle
    {
        internal readonly LT.Rectangle Inner;

        public Rectangle(float llx, float lly, float urx, float ury) { Inner = new LT.Rectangle(llx, lly, urx, ury); }
        public Rectangle(float urx, float ury) { Inner = new LT.Rectangle(urx, ury); }

        public float Left { get { return Inner.Left; } }
        public float Bottom { get { return Inner.Bottom; } }
        public float Right { get { return Inner.Right; } }
        public float Top { get { return Inner.Top; } }
        public float Width { get { return Inner.Width; } }
        public float Height { get { return Inner.Height; } }
    }

    /// <summary>
    /// Only two alignment constants exist here, while iTextSharp's Element class defines many more,
    /// such as ALIGN_CENTER and ALIGN_RIGHT.
    /// </summary>
    public static class Element
    {
        public const int ALIGN_LEFT = LT.Element.ALIGN_LEFT;
        public const int ALIGN_MIDDLE = LT.Element.ALIGN_MIDDLE;
    }

    public class Phrase
    {
        internal readonly LT.Phrase Inner;

        internal Phrase(LT.Phrase inner) { Inner = inner; }
        public Phrase(string str, Font font) : this(new LT.Phrase(str, font.Inner)) { }

        public bool Add(Chunk chunk) { return Inner.Add(chunk.Inner); }
    }

    public class Paragraph : Phrase
    {
        public Paragraph() : base(new LT.Paragraph()) { }
        public Paragraph(float leading) : base(new LT.Paragraph(leading)) { }
    }

    public class Chunk
    {
        internal readonly LT.Chunk Inner;

        public Chunk(Image image, float offsetX, float offsetY, bool changeLeading)
        {
            Inner = new LT.Chunk(image.Inner, offsetX, offsetY, changeLeading);
        }
    }

    public class Image
    {
        internal readonly LT.Image Inner;

        private Image(LT.Image inner) { Inner = inner; }

        /// <summary>Encodes the picture in the given format (PNG for an in-memory bitmap) and reads it back.</summary>
        public static Image GetInstance(System.Drawing.Image image, ImageFormat format)
        {
            if (format == null || format.Guid == ImageFormat.MemoryBmp.Guid) format = ImageFormat.Png;
            using (MemoryStream ms = new MemoryStream())
            {
                image.Save(ms, format);
                return new Image(LT.Image.GetInstance(ms.ToArray()));
            }
        }

        public void ScaleToFit(float fitWidth, float fitHeight) { Inner.ScaleToFit(fitWidth, fitHeight); }
        public float ScaledWidth { get { return Inner.ScaledWidth; } }
        public float ScaledHeight { get { return Inner.ScaledHeight; } }
    }

    public class Font
    {
        internal readonly LT.Font Inner;

        public Font(pdf.BaseFont bf, float size, int style) { Inner = new LT.Font(bf.Inner, size, style); }

        public float CalculatedSize { get { return Inner.CalculatedSize; } }
    }

    public class DocumentException : System.Exception
    {
        public DocumentException(string message) : base(message) { }
    }
}
