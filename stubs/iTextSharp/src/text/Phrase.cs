// Stand-in for iTextSharp.text.Phrase and iTextSharp.text.Chunk (iTextSharp 5, not served here): runs of text
// in one font with horizontal scaling and skew, as DrawingPDFExporter uses them.
using System.Collections.Generic;

namespace iTextSharp.text
{
    public class Phrase
    {
        private readonly List<Chunk> chunks = new List<Chunk>();

        public IList<Chunk> Chunks { get { return chunks; } }
    }

    public class Chunk
    {
        internal readonly string content;
        internal readonly Font font;
        internal float horizontalScaling = 1f;
        internal float skewAlpha, skewBeta;

        internal Chunk(string content, Font font)
        {
            this.content = content;
            this.font = font;
        }

        /// <summary>1 is 100 %.</summary>
        public Chunk SetHorizontalScaling(float scale)
        {
            horizontalScaling = scale;
            return this;
        }

        /// <summary>Skews the text by alpha degrees (baseline) and beta degrees (upright strokes).</summary>
        public Chunk SetSkew(float alpha, float beta)
        {
            skewAlpha = alpha;
            skewBeta = beta;
            return this;
        }
    }
}
