/*
 * Works out which typeface draws each visible text element, then builds triangle meshes for
 * glyphs. GenerateTypefaces runs over the text elements and tries three sources in turn: the font
 * file embedded in the drawing, then a system font found by name and style, then the default font.
 * Each result is cached per font key, and null marks a failed attempt. Every success or fallback
 * is also written to TypefaceByFontKeyName. GlyphMesh.GenerateGlyphMeshes later reads that
 * dictionary by the same font key, so the typefaces must be generated first.
 */
using RalsaRo.DWG.Elements;
using RalsaRo.Geometry2D;
using LibTessDotNet;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace RalsaRo.DWG.DC2
{
    using Text = RalsaRo.DWG.Elements.Text;
    public abstract class FontManager
    {
        /// <summary>
        /// Combined lookup from font key to the typeface in use, filled by embedded, system and
        /// default loads alike. A later successful load for the same key overwrites an earlier
        /// entry.
        /// </summary>
        public Dictionary<string, ITypeface> TypefaceByFontKeyName = new Dictionary<string, ITypeface>();
        /// <summary>
        /// Embedded loads copy the text element's useGlyphIds flag. System and default loads always
        /// store false.
        /// </summary>
        internal Dictionary<string, bool> UseGlyphIDsByFontKeyName = new Dictionary<string, bool>();
        /// <summary>
        /// A null value means the embedded load for this key already failed. Later texts with that
        /// key skip straight to the system path instead of reloading the file.
        /// </summary>
        protected Dictionary<string, ITypeface> TypefaceByEmbeddedFontKeyName = new Dictionary<string, ITypeface>();
        /// <summary>
        /// A null value means the system load for this key already failed. GenerateTypefaces then
        /// falls back to the default font without trying again.
        /// </summary>
        public Dictionary<string, ITypeface> TypefaceBySystemFontKeyName = new Dictionary<string, ITypeface>();
        /// <summary>
        /// Keys whose embedded typeface was loaded with bold or italic simulation applied to the
        /// regular font file.
        /// </summary>
        public HashSet<string> FontKeyNameStyleSimulation = new HashSet<string>();
        public abstract ITypeface LoadFont(byte[] fontData, StyleSimulations styleSimulations);
        public abstract ITypeface LoadFontByNameAndStyle(string fontName, FontStyle fontStyle, FontWeight fontWeight);
        /// <summary>
        /// Two passes. The first records which embedded font files are used by plain text. The
        /// second resolves a typeface for each visible text. A typeface is accepted only if
        /// ContainsAllGlyphs holds for the text; otherwise the next source is tried.
        /// FallbackToDefaultFont can rewrite a text element's fontname.
        /// </summary>
        public void GenerateTypefaces(
            List<KeyValuePair<Text, int>> DWGTextElements,
            List<LoadDWG.DWGLayer> DWGLayers,
            Dictionary<string, Font> fontElementByFontname,
            LoadDWG.filetypes fileType,
            bool bailIfNotSupported)
        {
            // Check for texts with the same font, but with different styles - in that case the style simulation will set on the font stream - not elegant. 
            Dictionary<string, byte[]> fontFileByFontname = new Dictionary<string, byte[]>();
            // Only texts that are neither bold nor italic and whose font element has a non-empty
            // file are recorded. This lets styled texts with the same font name tell that the file
            // is the regular face.
            foreach (KeyValuePair<Text, int> pair in DWGTextElements)
            {
                Text textElement = pair.Key;
                if ((!textElement.bold && !textElement.italic) && (fontElementByFontname.TryGetValue(textElement.fontname ?? "", out Font fontElement))
                    && fontElement.file != null && fontElement.file.Length > 0)
                {
                    fontFileByFontname[textElement.fontname ?? ""] = fontElement.file;
                }
            }
            // Insert the typefaces into "TypefaceByEmbeddedFontKeyName" & "TypefaceBySystemFontKeyName"
            foreach (KeyValuePair<Text, int> pair in DWGTextElements)
            {
                Text textElement = pair.Key;
                // Empty texts, texts with a negative layer id and texts on layers that are off get
                // no typeface.
                if (textElement.text == "" || textElement.layerid < 0 || DWGLayers[textElement.layerid].off) continue;
                string fontKeyName = TextMeshGenerator.FontKeyName(textElement);
                FontStyle fontStyle = textElement.italic ? FontStyles.Italic : FontStyles.Normal;
                FontWeight fontWeight = textElement.bold ? FontWeights.Bold : FontWeights.Normal;
                string fontName = textElement.fontname ?? "";

                // Check if font-element is found in dictionary
                if (!fontElementByFontname.TryGetValue(fontName, out Font fontElement))
                {
                    // With no font element for this name, neither the embedded path nor the system
                    // path runs.
                    FallbackToDefaultFont(textElement, fontStyle, fontWeight);
                    continue;
                }

                //Check if typeface has already been created using our fontKeyName
                if (TypefaceByEmbeddedFontKeyName.TryGetValue(fontKeyName, out ITypeface typeface))
                {
                    // A cached null, or a cached typeface that lacks some glyph of this text,
                    // falls through to the system-font path rather than retrying the file.
                    if (typeface != null && typeface.ContainsAllGlyphs(textElement, bailIfNotSupported))
                    {
                        continue;
                    }
                }
                else
                {
                    // Simulation is only requested when the font name also appears on a plain text
                    // with a file, so the file is treated as the regular face. For example, a bold
                    // text in a font that plain text also uses gets BoldSimulation.
                    StyleSimulations simulations = StyleSimulations.None;
                    if (fontFileByFontname.TryGetValue(fontName, out byte[] fontData))
                    {
                        if (fontData.SequenceEqual(fontElement.file))
                        {
                            if (textElement.italic)
                            {
                                simulations |= StyleSimulations.ItalicSimulation;
                            }
                            if (textElement.bold)
                            {
                                simulations |= StyleSimulations.BoldSimulation;
                            }
                        }
                    }

                    // On failure this call has already stored null for the key, so execution
                    // continues to the system-font path.
                    if (TryLoadTypefaceByEmbeddedFontKeyName(textElement, fontKeyName, fontElement.file, simulations, bailIfNotSupported))
                    {
                        if (simulations != StyleSimulations.None)
                        {
                            FontKeyNameStyleSimulation.Add(fontKeyName);
                        }
                        continue;
                    }
                }

                // For PDF input the stored name may carry style suffixes or a subset prefix, which
                // DecodeFontName strips before the name is used for a system lookup.
                if (fileType == LoadDWG.filetypes.pdf)
                {
                    fontName = DecodeFontName(fontName);
                }

                // Check if a font with this name and fontstyle exists, otherwise load with params
                if (TypefaceBySystemFontKeyName.TryGetValue(fontKeyName, out typeface))
                {
                    // A cached null or a typeface that misses glyphs goes to the default font
                    // below, without another system load.
                    if (typeface != null && typeface.ContainsAllGlyphs(textElement, bailIfNotSupported))
                    {
                        continue;
                    }
                }
                else if (TryLoadTypefaceBySystemFontKeyName(textElement, fontKeyName, fontName, fontStyle, fontWeight))
                {
                    continue;
                }

                // Reached when every other source failed or lacked a needed glyph.
                FallbackToDefaultFont(textElement, fontStyle, fontWeight);
            }
        }
        /// <summary>
        /// Loads the embedded file through the subclass's LoadFont. Any exception is logged and
        /// treated as a failure. The typeface is stored only if it covers every glyph of this text.
        /// </summary>
        private bool TryLoadTypefaceByEmbeddedFontKeyName(Text textElement, string fontKeyName, byte[] fontData, StyleSimulations style, bool bailIfNotSupported)
        {
            try
            {
                ITypeface typeface = LoadFont(fontData, style);
                if (typeface != null && typeface.ContainsAllGlyphs(textElement, bailIfNotSupported))
                {
                    TypefaceByFontKeyName[fontKeyName] = typeface;
                    TypefaceByEmbeddedFontKeyName[fontKeyName] = typeface;
                    UseGlyphIDsByFontKeyName[fontKeyName] = textElement.useGlyphIds;
                    return true;
                }
            }
            catch (Exception e)
            {
                DC2.LogWarning("Error loading embedded font: " + e.ToString());
            }
            // Don't try loading the same font multiple times. 
            TypefaceByEmbeddedFontKeyName[fontKeyName] = null;
            return false;
        }
        /// <summary>
        /// Asks the subclass for an installed font matching name, style and weight. Exceptions are
        /// logged, and the key is marked null on failure.
        /// </summary>
        private bool TryLoadTypefaceBySystemFontKeyName(Text textElement, string fontKeyName, string fontName, FontStyle fontStyle, FontWeight fontWeight)
        {
            try
            {
                ITypeface typeface = LoadFontByNameAndStyle(fontName, fontStyle, fontWeight);
                // Passes false for the bail flag, unlike the embedded path, which forwards the
                // caller's value.
                if (typeface != null && typeface.ContainsAllGlyphs(textElement, false))
                {
                    TypefaceByFontKeyName[fontKeyName] = typeface;
                    TypefaceBySystemFontKeyName[fontKeyName] = typeface;
                    UseGlyphIDsByFontKeyName[fontKeyName] = false;
                    return true;
                }
            }
            catch (Exception e)
            {
                DC2.LogWarning("Error loading system font: " + e.ToString());
            }
            TypefaceBySystemFontKeyName[fontKeyName] = null;
            return false;
        }
        /// <summary>
        /// Switches the text to the default font. The default typeface is cached once per key
        /// without any glyph check, and a null result is cached as well.
        /// </summary>
        private void FallbackToDefaultFont(Text textElement, FontStyle fontStyle, FontWeight fontWeight)
        {
            // Changes the text element itself, so later FontKeyName calls for it, such as in
            // GenerateGlyphMeshes, resolve to the default font's key.
            textElement.fontname = DC2.DEFAULTFONT;
            string fontKeyName = TextMeshGenerator.FontKeyName(textElement);
            if (!TypefaceBySystemFontKeyName.TryGetValue(fontKeyName, out ITypeface typeface))
            {
                typeface = LoadFontByNameAndStyle(DC2.DEFAULTFONT, fontStyle, fontWeight);
                TypefaceByFontKeyName[fontKeyName] = typeface;
                TypefaceBySystemFontKeyName[fontKeyName] = typeface;
                UseGlyphIDsByFontKeyName[fontKeyName] = false;
            }
        }
        /// <summary>
        /// Example: "ABCDEF+Arial-BoldMT" has no underscore. It is cut at the dash to
        /// "ABCDEF+Arial", the part before the plus is removed to leave "Arial", and the switch
        /// maps that to "Arial Unicode MS".
        /// </summary>
        private string DecodeFontName(string fontName)
        {
            // Sometimes the font is describead with the font style attached to the font name - remove that. 
            int idxDash = fontName.IndexOf("_");
            if (idxDash >= 0)
            {
                fontName = fontName.Substring(0, idxDash);
            }
            // The style suffix is cut before the prefix is removed. A dash in the prefix would
            // therefore cut the name first.
            idxDash = fontName.IndexOf("-");
            if (idxDash >= 0)
            {
                fontName = fontName.Substring(0, idxDash);
            }
            // Sometimes a prefix defines some substitution information - Remove it 
            idxDash = fontName.IndexOf("+");
            if (idxDash >= 0)
            {
                fontName = fontName.Substring(idxDash + 1, fontName.Length - idxDash - 1);
            }
            // Sometimesthe font name has a special way of describing the font - correction to normal font names
            switch (fontName)
            {
                case "TimesNewRomanPSMT":
                    fontName = "Times New Roman";
                    break;
                case "ArialNarrow":
                    fontName = "Arial Narrow";
                    break;
                case "CenturyGothic":
                    fontName = "Century Gothic";
                    break;
                case "ArialMT":
                    fontName = "Arial Unicode MS";
                    break;
                case "Arial":
                    fontName = "Arial Unicode MS";
                    break;
            }
            return fontName;
        }
    }

    /// <summary>
    /// Triangulated outline of one glyph in typeface units after the text's stretch and skew. When
    /// indexed, it is stored as shared positions with triangle indices; otherwise as a plain
    /// triangle list.
    /// </summary>
    public class GlyphMesh
    {
        public char Character;
        public string GlyphKeyName;
        public Double2[] Positions;
        public int[] Indices;
        public double BaselineOffset;
        public AABS Aabs = new AABS();

        /// <summary>
        /// Characters that the typeface does not map come through with whatever index GetGlyphIdx
        /// returns for them, which is 0 for the WPF wrapper.
        /// </summary>
        internal GlyphMesh(ITypeface typeface, string glyphKeyName, char character, Text textElement, bool indexed)
        {
            uint glyphIdx = typeface.GetGlyphIdx(character);
            Init(typeface, glyphKeyName, character, glyphIdx, textElement, indexed);
        }
        internal GlyphMesh(ITypeface typeface, string glyphKeyName, char character, uint glyphIdx, Text textElement, bool indexed)
        {
            Init(typeface, glyphKeyName, character, glyphIdx, textElement, indexed);
        }
        private void Init(ITypeface typeface, string glyphKeyName, char character, uint glyphIdx, Text textElement, bool indexed)
        {
            Character = character;
            GlyphKeyName = glyphKeyName;
            List<List<Double2>> contours = null;
            try
            {
                contours = typeface.GetContours(glyphIdx);
                for (int i = 0; i < contours.Count; i++)
                {
                    for (int j = 0; j < contours[i].Count; j++)
                    {
                        // x' = x·stretch + y·skewY and y' = y + x·stretch·skewX. For example, with
                        // stretch 2 and both skews 0, the point (0.5, 0.3) becomes (1.0, 0.3).
                        contours[i][j] = new Double2(contours[i][j].X * textElement.stretch + contours[i][j].Y * textElement.skewY,
                            contours[i][j].Y + contours[i][j].X * textElement.stretch * textElement.skewX);
                    }
                }
            }
            catch
            {
                // Attempt to trace the error.
                GlyphTypefaceWrapper gtw = typeface as GlyphTypefaceWrapper;
                if (gtw != null)
                {
                    Uri fontUri = gtw.GetFontUri();
                    // Only adds a log line for typefaces that did not come from a local file. The
                    // original exception is rethrown either way.
                    if (!fontUri.IsFile)
                    {
                        DC2.LogError("Font file does not exist. Uri: " + fontUri.ToString());
                    }
                }
                throw;
            }
            // Contours are concatenated in order. The triangulator's indices are then used
            // directly as indices into this flat array, so the two orders must match.
            List<Double2> positions = new List<Double2>();
            foreach (List<Double2> contour in contours)
            {
                foreach (Double2 p in contour)
                {
                    positions.Add(p);
                }
            }
            for (int i = 0; i < positions.Count; i++)
            {
                // Bounds are taken from the transformed points, so they include stretch and skew.
                Aabs.Update(positions[i]);
            }
            Double2[] posArray = positions.ToArray();
            int[] indexList = Mesher2DLibTess.Triangulate(contours, typeface.GetWindingRule());

            // The typeface may patch specific triangle indices in place before they are stored.
            typeface.CorrectIndexList(glyphIdx, indexList);
            if (indexed)
            {
                Positions = posArray;
                Indices = indexList;
            }
            else
            {
                // Non-indexed form: each index is expanded to its position, three per triangle,
                // and Indices stays null.
                Positions = new Double2[indexList.Length];
                for (int i = 0; i < indexList.Length; i++)
                {
                    Positions[i] = posArray[indexList[i]];
                }
            }
            // The baseline offset comes from the untransformed font metrics and is not stretched
            // or skewed.
            BaselineOffset = typeface.GetBaselineOffset(glyphIdx);
        }

        /// <summary>
        /// Builds one mesh per distinct glyph key. The glyph-index and character lists of each text
        /// element are parallel nested lists, indexed [i][j]. A text whose font key is missing from
        /// the dictionary makes the dictionary lookup throw.
        /// </summary>
        internal static Dictionary<string, GlyphMesh> GenerateGlyphMeshes(
            Dictionary<Text, List<List<uint>>> glyphIndicesByTextElement,
            Dictionary<Text, List<List<char>>> charactersByTextElement,
            Dictionary<string, ITypeface> typefaceByFontKeyName)
        {
            Dictionary<string, GlyphMesh> glyphMeshByGlyphKeyName = new Dictionary<string, GlyphMesh>();
            foreach (KeyValuePair<Text, List<List<uint>>> pair in glyphIndicesByTextElement)
            {
                Text textElement = pair.Key;
                string fontKeyName = TextMeshGenerator.FontKeyName(textElement);
                ITypeface typeface = typefaceByFontKeyName[fontKeyName];
                List<List<uint>> glyphIndices = pair.Value;
                List<List<char>> characters = charactersByTextElement[textElement];
                for (int i = 0; i < glyphIndices.Count; i++)
                {
                    for (int j = 0; j < glyphIndices[i].Count; j++)
                    {
                        // The key combines glyph index and text element properties, so repeated
                        // glyphs with the same key are built only once.
                        string glyphKeyName = TextMeshGenerator.GlyphKeyName(glyphIndices[i][j], textElement);
                        uint glyphIdx = glyphIndices[i][j];
                        if (!glyphMeshByGlyphKeyName.TryGetValue(glyphKeyName, out GlyphMesh glyphMesh))
                        {
                            glyphMesh = new GlyphMesh(typeface, glyphKeyName, characters[i][j], glyphIdx, textElement, true);
                            // Meshes with fewer than three positions or indices, such as a space,
                            // are not stored. They are rebuilt each time the same key occurs
                            // again.
                            if (glyphMesh.Positions.Length >= 3 && (glyphMesh.Indices == null || glyphMesh.Indices.Length >= 3))
                            {
                                glyphMeshByGlyphKeyName.Add(glyphKeyName, glyphMesh);
                            }
                        }
                    }
                }
            }

            return glyphMeshByGlyphKeyName;
        }
    }
}
