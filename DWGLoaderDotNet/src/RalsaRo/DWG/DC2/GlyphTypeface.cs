/*
 * Implements the font manager and the typeface interface on top of WPF's GlyphTypeface. Embedded
 * font bytes are written to a new folder under the font directory so WPF can open them by URI.
 * System fonts are looked up by family name, style and weight. The wrapper turns WPF glyph
 * outlines into flattened contours in em units, with y pointing up and shifted by the glyph's
 * bearing and baseline metrics. It also answers glyph coverage, advance and bounds queries from
 * the same WPF tables. The finalizer disposes embedded font streams and deletes the written files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.IO;
using System.Windows.Media;
using RalsaRo.Geometry2D;
using LibTessDotNet;

namespace RalsaRo.DWG.DC2
{
    using Text = RalsaRo.DWG.Elements.Text;
    public class GlyphTypefaceFontManager : FontManager
    {
        protected string FontDir;
        /// <summary>
        /// Every folder created by LoadFont, recorded before creation so the finalizer can attempt
        /// cleanup even when writing fails.
        /// </summary>
        protected List<string> UniqueTempDirs = new List<string>();
        public GlyphTypefaceFontManager(string fontDir)
        {
            FontDir = fontDir;
        }
        /// <summary>
        /// Disposes the embedded typefaces first so their font streams are closed before the
        /// temporary files are deleted. Delete failures are ignored.
        /// </summary>
        ~GlyphTypefaceFontManager()
        {
            foreach (string key in TypefaceByEmbeddedFontKeyName.Keys.ToList())
            {
                ((GlyphTypefaceWrapper)TypefaceByEmbeddedFontKeyName[key])?.Dispose();
                TypefaceByEmbeddedFontKeyName[key] = null;
            }
            foreach (string uniqueTempDir in UniqueTempDirs)
            {
                foreach (string file in Directory.GetFiles(uniqueTempDir))
                {
                    try
                    {
                        File.Delete(file);
                        Directory.Delete(uniqueTempDir);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Each call writes to its own GUID-named folder, so two fonts never share a path. Empty or
        /// null data, and any exception, give null.
        /// </summary>
        public override ITypeface LoadFont(byte[] fontData, StyleSimulations styleSimulations)
        {
            if (fontData != null && fontData.Length > 0)
            {
                // Write the file to a stream.
                // The stream may be discarded - so create a new directory with unique path, and write the file into it
                try
                {
                    string uniqueTempDir = Path.Combine(FontDir, Guid.NewGuid().ToString());
                    UniqueTempDirs.Add(uniqueTempDir);
                    Directory.CreateDirectory(uniqueTempDir);
                    string uniqueFilePath = Path.Combine(uniqueTempDir, "0.ttf");
                    File.WriteAllBytes(uniqueFilePath, fontData);
                    File.SetAttributes(uniqueFilePath, FileAttributes.Normal);
                    // The style simulations are fixed here, when the WPF typeface is created, and
                    // cannot be changed later.
                    GlyphTypefaceWrapper typeface = new GlyphTypefaceWrapper(new Uri(uniqueFilePath), styleSimulations);
                    if (typeface.ValidateFont())
                    {
                        return typeface;
                    }
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Stretch is always normal. If WPF cannot produce a glyph typeface for the request, or
        /// throws, the result is null.
        /// </summary>
        public override ITypeface LoadFontByNameAndStyle(string fontName, FontStyle fontStyle, FontWeight fontWeight)
        {
            Typeface typeface = new Typeface(new FontFamily(fontName), fontStyle, fontWeight, FontStretches.Normal);
            try
            {
                if (typeface.TryGetGlyphTypeface(out GlyphTypeface glyphTypeface))
                {
                    return new GlyphTypefaceWrapper(glyphTypeface);
                }
            }
            catch (Exception)
            {
            }
            return null;
        }
    }

    public class GlyphTypefaceWrapper : ITypeface, IDisposable
    {
        private GlyphTypeface GlyphTypeface;

        internal GlyphTypefaceWrapper(GlyphTypeface glyphTypeface)
        {
            GlyphTypeface = glyphTypeface;
        }
        internal GlyphTypefaceWrapper(Uri fontUri, StyleSimulations styleSimulations)
        {
            GlyphTypeface = new GlyphTypeface(fontUri, styleSimulations);
        }

        internal bool ValidateFont()
        {
            return true;
        }
        public void Dispose()
        {
            GlyphTypeface.GetFontStream()?.Dispose();
        }
        /// <summary>
        /// Moves x so the outline's left edge sits at the glyph's left side bearing.
        /// </summary>
        protected double GetPositionX(double val, uint glyphIdx, AABS aabs)
        {
            return val - aabs.Min.X + GlyphTypeface.LeftSideBearings[(ushort)glyphIdx];
        }
        /// <summary>
        /// Flips y, because WPF outlines grow downward. The bounding box bottom becomes 0, then the
        /// whole glyph is lowered by the baseline-to-bottom distance. Example: with minY −0.7,
        /// height 0.7 and distance 0, the top point y=−0.7 maps to 0.7 and y=0 maps to 0.
        /// </summary>
        protected double GetPositionY(double val, uint glyphIdx, AABS aabs)
        {
            return aabs.Size.Y - (val - aabs.Min.Y) - GlyphTypeface.DistancesFromHorizontalBaselineToBlackBoxBottom[(ushort)glyphIdx];
        }

        // -------------- ITypeface members
        public double GetHeight()
        {
            return GlyphTypeface.Height;
        }
        public uint GetGlyphIdx(char character)
        {
            // An unmapped character leaves the out value at 0, so glyph 0 is returned.
            GlyphTypeface.CharacterToGlyphMap.TryGetValue(character, out ushort glyphIdx);
            return glyphIdx;
        }
        public double GetAdvance(uint glyphIdx)
        {
            return GlyphTypeface.AdvanceWidths[(ushort)glyphIdx];
        }
        public char GetCharacter(uint glyphIdx)
        {
            // Reverse lookup by linear scan of the map. If no character maps to the index, the
            // default key 0 gives '\0'.
            return (char)GlyphTypeface.CharacterToGlyphMap.FirstOrDefault(x => x.Value == glyphIdx).Key;
        }
        public double GetKerningX(uint glyphIdxLeft, uint glyphIdxRight)
        {
            return 0.0;
        }
        public double GetBaselineOffset(uint glyphIdx)
        {
            return GlyphTypeface.DistancesFromHorizontalBaselineToBlackBoxBottom[(ushort)glyphIdx];
        }
        public AABS GetAABS(uint glyphIdx)
        {
            return GetAABS((ushort)glyphIdx);
        }
        /// <summary>
        /// Black box from WPF metrics: min is (left bearing, −distance below baseline); max x is
        /// advance minus right bearing; max y adds the advance height less top and bottom bearings
        /// to min y.
        /// </summary>
        protected AABS GetAABS(ushort glyphIdx)
        {
            AABS aabs = new AABS();
            double posY = -GlyphTypeface.DistancesFromHorizontalBaselineToBlackBoxBottom[glyphIdx];
            double sizeY = posY + GlyphTypeface.AdvanceHeights[glyphIdx] - GlyphTypeface.BottomSideBearings[glyphIdx] - GlyphTypeface.TopSideBearings[glyphIdx];
            Double2 min = new Double2(GlyphTypeface.LeftSideBearings[glyphIdx], posY);
            Double2 max = new Double2(GlyphTypeface.AdvanceWidths[glyphIdx] - GlyphTypeface.RightSideBearings[glyphIdx], sizeY);
            aabs.Update(min);
            aabs.Update(max);
            return aabs;
        }

        public void CorrectIndexList(uint glyphIdx, int[] indexList)
        {
            if (GlyphTypeface?.FamilyNames?.Values != null && GlyphTypeface.FamilyNames.Values.ToList().Contains("Arial Unicode MS"))
            {
                if (glyphIdx == 49 && GlyphTypeface.Weight == FontWeights.Bold)
                {
                    // This particular indexlist of "11" has some sort of issue - corrupt triangulation. Use 10 instead.
                    indexList[8] = 10;
                }
            }
        }
        public uint GetCidFromGlyphIndex(uint glyphIdx)
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// Returns one point list per closed figure, already shifted and flipped by GetPositionX
        /// and GetPositionY, using the bounds of the raw outline.
        /// </summary>
        public List<List<Double2>> GetContours(uint glyphIdx)
        {
            // Divide by emSize to give us normalized positions. 
            double emSize = 10.0;
            double renderingEmSize = 0.0;
            AABS aabs = new AABS();
            // The outline is produced at size 10 and every coordinate is divided by 10, which
            // gives the same em-relative values at any size.
            PathGeometry pathGeometry = GlyphTypeface.GetGlyphOutline((ushort)glyphIdx, emSize, renderingEmSize) as PathGeometry;
            List<List<Double2>> contours = new List<List<Double2>>();
            double quality = 0.003;
            // Flattening with relative tolerance turns curves into polyline segments. Any other
            // segment type makes the glyph fail with an exception.
            foreach (PathFigure pathFigure in pathGeometry.GetFlattenedPathGeometry(quality, ToleranceType.Relative).Figures)
            {
                List<Double2> contour = new List<Double2>();
                Double2 surfacePoint = new Double2(pathFigure.StartPoint.X / emSize, pathFigure.StartPoint.Y / emSize);
                contour.Add(surfacePoint);
                aabs.Update(surfacePoint);
                foreach (PathSegment segment in pathFigure.Segments)
                {
                    PolyLineSegment polyLineSegment = segment as PolyLineSegment;
                    if (polyLineSegment == null) throw new Exception("Not a polyline segment");

                    foreach (Point point in polyLineSegment.Points)
                    {
                        Double2 position = new Double2(point.X / emSize, point.Y / emSize);
                        contour.Add(position);
                        aabs.Update(position);
                    }
                }
                contours.Add(contour);
            }

            for (int i = 0; i < contours.Count; i++)
            {
                for (int j = 0; j < contours[i].Count; j++)
                {
                    contours[i][j] = new Double2(GetPositionX(contours[i][j].X, glyphIdx, aabs), GetPositionY(contours[i][j].Y, glyphIdx, aabs));
                }
            }
            return contours;
        }

        public WindingRule GetWindingRule()
        {
            return WindingRule.NonZero;
        }

        /// <summary>
        /// In glyph-ID mode each ID must be the target of some character in the map. In text mode
        /// each character on every non-blank line must be mapped.
        /// </summary>
        public bool ContainsAllGlyphs(Text textElement, bool bailIfNotsupported)
        {
            if (textElement.useGlyphIds)
            {
                for (int i = 0; i < textElement.glyphIds.Count; i++)
                {
                    int glyphId = textElement.glyphIds[i];
                    if (GlyphTypeface.CharacterToGlyphMap.FirstOrDefault(x => x.Value == glyphId).Value != glyphId)
                    {
                        return false;
                    }
                }
            }
            else
            {
                string[] strings = textElement.text.Split('\n');
                foreach (string s in strings)
                {
                    // Lines made only of whitespace are skipped entirely. Whitespace inside other
                    // lines must still be mapped.
                    if (s.Trim() == "") continue;

                    for (int i = 0; i < s.Length; i++)
                    {
                        char ch = s[i];

                        if (!GlyphTypeface.CharacterToGlyphMap.TryGetValue(ch, out ushort _))
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }
        public Uri GetFontUri()
        {
            return GlyphTypeface.FontUri;
        }
        public Stream GetDataStream()
        {
            return GlyphTypeface.GetFontStream();
        }
    }
}
