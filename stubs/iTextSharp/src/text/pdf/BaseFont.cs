// Stand-in for iTextSharp.text.pdf.BaseFont (iTextSharp 5, not served here): a TrueType/OpenType font from a
// file or from bytes, measured through SixLabors.Fonts and embedded by PdfSharpCore when text is drawn,
// as DrawingPDFExporter uses it.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharpCore.Drawing;
using PdfSharpCore.Fonts;
using PdfSharpCore.Pdf;
using SixLabors.Fonts;
using SixLabors.Fonts.Unicode;

namespace iTextSharp.text.pdf
{
    public class BaseFont
    {
        public const string IDENTITY_H = "Identity-H";

        private static readonly Dictionary<string, BaseFont> cache = new Dictionary<string, BaseFont>();
        private static readonly Dictionary<string, byte[]> fileByFaceKey = new Dictionary<string, byte[]>();

        internal readonly string familyName;
        private readonly string faceKey;
        private readonly string encoding;
        private readonly FontMetrics metrics;

        private BaseFont(byte[] data, string encoding)
        {
            FontDescription description;
            FontFamily family = new FontCollection().Add(new MemoryStream(data), out description);
            metrics = family.CreateFont(12, description.Style).FontMetrics;
            familyName = description.FontFamilyInvariantCulture;
            this.encoding = encoding;
            lock (fileByFaceKey)
            {
                if (GlobalFontSettings.FontResolver == null)
                {
                    GlobalFontSettings.FontResolver = new Resolver();
                }
                faceKey = "BaseFont" + fileByFaceKey.Count;
                fileByFaceKey[faceKey] = data;
            }
        }

        /// <summary>The font of the file <paramref name="name"/>, or of <paramref name="ttfAfm"/> when given.</summary>
        public static BaseFont CreateFont(string name, string encoding, bool embedded, bool cached, byte[] ttfAfm, byte[] pfb)
        {
            BaseFont font;
            lock (cache)
            {
                // embedded and pfb are ignored here, and the cache key leaves embedded out; in
                // iTextSharp it is part of the key.
                if (!cached || !cache.TryGetValue(name + "|" + encoding, out font))
                {
                    font = new BaseFont(ttfAfm ?? File.ReadAllBytes(name), encoding);
                    if (cached)
                    {
                        cache[name + "|" + encoding] = font;
                    }
                }
            }
            return font;
        }

        /// <summary>Width of the text in points at that font size.</summary>
        public float GetWidthPoint(string text, float fontSize)
        {
            float units = 0;
            foreach (char c in text)
            {
                units += metrics.GetGlyphMetrics(new CodePoint(c), ColorFontSupport.None).First().AdvanceWidth;
            }
            return units * fontSize / metrics.UnitsPerEm;
        }

        /// <summary>Height of the font's ascender above the baseline in points at that font size.</summary>
        public float GetAscentPoint(string text, float fontSize)
        {
            // text is ignored here and below: these give the font's ascender and descender, where
            // iTextSharp measures the glyphs of the text.
            return metrics.Ascender * fontSize / metrics.UnitsPerEm;
        }

        /// <summary>Depth of the font's descender (negative) in points at that font size.</summary>
        public float GetDescentPoint(string text, float fontSize)
        {
            return metrics.Descender * fontSize / metrics.UnitsPerEm;
        }

        internal bool CharExists(char c)
        {
            return metrics.GetGlyphMetrics(new CodePoint(c), ColorFontSupport.None).First().GlyphType != GlyphType.Fallback;
        }

        /// <summary>The font for PdfSharpCore; bold and italic style bits are simulated.</summary>
        internal XFont GetXFont(float size, int style)
        {
            var options = new XPdfFontOptions(encoding == IDENTITY_H ? PdfFontEncoding.Unicode : PdfFontEncoding.WinAnsi);
            return new XFont(faceKey, size, (XFontStyle)(style & Font.BOLDITALIC), options);
        }

        // Hands PdfSharpCore the font files of the BaseFonts by their face keys.
        private class Resolver : IFontResolver
        {
            public string DefaultFontName { get { return "BaseFont0"; } }

            public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
            {
                return new FontResolverInfo(familyName, isBold, isItalic);
            }

            public byte[] GetFont(string faceName)
            {
                lock (fileByFaceKey)
                {
                    return fileByFaceKey[faceName];
                }
            }
        }
    }
}
