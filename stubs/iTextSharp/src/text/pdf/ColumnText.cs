// Stand-in for iTextSharp.text.pdf.ColumnText and iTextSharp.text.pdf.FontSelector (iTextSharp 5, not served
// here): one aligned line of text, and the split of a string into chunks of fonts holding its characters,
// as DrawingPDFExporter uses them.
using System.Collections.Generic;
using System.Text;

namespace iTextSharp.text.pdf
{
    public static class ColumnText
    {
        public const int ALIGN_LEFT = 0;
        public const int ALIGN_CENTER = 1;
        public const int ALIGN_RIGHT = 2;

        public static void ShowTextAligned(PdfContentByte canvas, int alignment, Phrase phrase, float x, float y, float rotation)
        {
            canvas.ShowText(alignment, phrase, x, y, rotation);
        }
    }

    public class FontSelector
    {
        private readonly List<Font> fonts = new List<Font>();

        public void AddFont(Font font)
        {
            // A Font without BaseFont is dropped here; iTextSharp adds it with its calculated
            // standard base font.
            if (font.BaseFont != null)
            {
                fonts.Add(font);
            }
        }

        /// <summary>Chunks of the text, each in the first added font that has its characters; characters no font has are dropped.</summary>
        public Phrase Process(string text)
        {
            var phrase = new Phrase();
            var run = new StringBuilder();
            Font current = null;
            foreach (char c in text)
            {
                Font font = fonts.Find(f => f.BaseFont.CharExists(c));
                if (font == null)
                {
                    continue;
                }
                if (font != current && run.Length > 0)
                {
                    phrase.Chunks.Add(new Chunk(run.ToString(), current));
                    run.Clear();
                }
                current = font;
                run.Append(c);
            }
            if (run.Length > 0)
            {
                phrase.Chunks.Add(new Chunk(run.ToString(), current));
            }
            return phrase;
        }
    }
}
