// Stands in for iTextSharp 5.5: iTextSharp.awt.geom.AffineTransform, only construction.
// iTextSharp.LGPLv2.Core has no such type, so it is written here.
namespace iTextSharp.awt.geom
{
    public class AffineTransform
    {
        // a b c d e f, as in the PDF "cm" operator: x' = a*x + c*y + e, y' = b*x + d*y + f.
        internal readonly double[] Matrix;

        /// <summary>The identity.</summary>
        public AffineTransform() : this(1, 0, 0, 1, 0, 0) { }

        public AffineTransform(double m00, double m10, double m01, double m11, double m02, double m12)
        {
            Matrix = new double[] { m00, m10, m01, m11, m02, m12 };
        }
    }
}
