using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace Common
{
    /// <summary>
    /// The places of a text on one page: one rectangle per occurrence.
    /// </summary>
    public class TextPosition
    {
        public int Page { get; set; }
        public List<System.util.RectangleJ> Locations { get; set; }
    }

    public static class PdfUtil
    {
        /// <summary>
        /// Finds every occurrence of text in the PDF, page by page. White space is left out on
        /// both sides, so a gap drawn by positioning instead of a space glyph still matches.
        /// Each rectangle is in PDF user space, with X and Y at its lower-left corner.
        /// </summary>
        public static List<TextPosition> LocateText(string path, string text)
        {
            List<TextPosition> ret = new List<TextPosition>();
            string wanted = new string(text.Normalize(NormalizationForm.FormC).Where(c => !char.IsWhiteSpace(c)).ToArray());
            using (PdfDocument doc = PdfDocument.Open(path))
            {
                foreach (Page page in doc.GetPages())
                {
                    List<Letter> letters = page.Letters.Where(l => !string.IsNullOrWhiteSpace(l.Value)).ToList();
                    StringBuilder sb = new StringBuilder();
                    List<int> owner = new List<int>();  // index of the letter behind each character
                    for (int i = 0; i < letters.Count; i++)
                    {
                        foreach (char c in letters[i].Value.Normalize(NormalizationForm.FormC))
                        {
                            sb.Append(c);
                            owner.Add(i);
                        }
                    }
                    string content = sb.ToString();
                    List<System.util.RectangleJ> locations = new List<System.util.RectangleJ>();
                    for (int at = content.IndexOf(wanted, StringComparison.Ordinal); wanted.Length > 0 && at >= 0; at = content.IndexOf(wanted, at + wanted.Length, StringComparison.Ordinal))
                    {
                        IEnumerable<Letter> hit = letters.Skip(owner[at]).Take(owner[at + wanted.Length - 1] - owner[at] + 1);
                        double left = hit.Min(l => l.GlyphRectangle.Left), right = hit.Max(l => l.GlyphRectangle.Right);
                        double bottom = hit.Min(l => l.GlyphRectangle.Bottom), top = hit.Max(l => l.GlyphRectangle.Top);
                        locations.Add(new System.util.RectangleJ((float)left, (float)bottom, (float)(right - left), (float)(top - bottom)));
                    }
                    if (locations.Count > 0)
                        ret.Add(new TextPosition { Page = page.Number, Locations = locations });
                }
            }
            return ret;
        }
    }
}
