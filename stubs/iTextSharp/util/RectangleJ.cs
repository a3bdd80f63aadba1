// Stands in for iTextSharp 5.5: System.util.RectangleJ, a plain rectangle (lower-left corner,
// width, height). iTextSharp.LGPLv2.Core has no such type, so it is written here.
namespace System.util
{
    public class RectangleJ
    {
        public RectangleJ(float x, float y, float width, float height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public float X { get; private set; }
        public float Y { get; private set; }
        public float Width { get; private set; }
        public float Height { get; private set; }
    }
}
