/*
 * Represents a placed text string with position, rotation, scale, alignment, colour, font name,
 * style flags and optional glyph ids. Parse builds one from a split record plus the raw line,
 * taking the text after the first colon. It decodes that text with DecodeText, or, for PDF input,
 * with DecodeUnicode alone, which also sets glyph ids and skew. UpdateBS approximates the extent
 * from the character count, since no glyph metrics are available here. WriteXml and ReadXml
 * round-trip all fields, and attributes left at their default values are omitted.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Linq;
using RalsaRo;
using RalsaRo.Geometry2D;
using System.Text.RegularExpressions;

namespace RalsaRo.DWG.Elements
{
    public class Text : DWGElement
    {
        /// <summary>
        /// May be null: WriteXml then writes "", and ReadXml supplies "" when the attribute is
        /// missing.
        /// </summary>
        public string fontname;
        public Double2 pos;
        public float rot;
        /// <summary>
        /// Acts as the text height: UpdateBS uses it as the box height and half of it as the width
        /// of each character.
        /// </summary>
        public float scale;
        public float stretch;
        public float skewX;
        public float skewY;
        public string text;
        public List<int> glyphIds; // for pdf
        public bool bold;
        public bool italic;
        public bool underline;
        public bool useGlyphIds;  // for pdf
        public Alignment align = Alignment.Left;


        /// <summary>
        /// Parse passes its PDF height percentage into the stretch parameter.
        /// </summary>
        public Text(Double2 pos, float rot, float scale, Alignment alignment, int col, string text, int layer, string fontname = null, bool bold = false, bool italic = false, bool useGlyphIds = false, float stretch = 1, float skewX = 0, float skewY = 0, List<int> glyphIds = null)
        {
            this.pos = pos;
            this.rot = rot;
            this.text = text;
            this.scale = scale;
            align = alignment;
            rgb = col;
            layerid = layer;
            this.fontname = fontname;
            this.bold = bold;
            this.italic = italic;
            this.useGlyphIds = useGlyphIds;
            this.glyphIds = glyphIds;
            this.stretch = stretch;
            this.skewX = skewX;
            this.skewY = skewY;
        }

        public override string ToString()
        {
            // Leaves out the font, colour, layer and style flags.
            return "Text " + pos.X + " " + pos.Y + " " + rot + " " + scale + " " + (int)align + " " + text;
        }

        public override void Translate(Double2 offset)
        {
            pos += offset;
        }

        /// <summary>
        /// The size is scaled with the position so the text keeps its proportions relative to the
        /// geometry.
        /// </summary>
        public override void Scale(double s)
        {
            pos *= s;
            scale*=(float)s;
        }

        public override void AddLines(ref List<Double2> lines, ref List<int> colors, AABS aabs)
        {
        }

        /// <summary>
        /// Width is estimated as 0.5 * scale per character, with 10% of the height below the
        /// baseline. For scale 2 and "abcd", len = 4 and ofs = (-4, -0.2), which becomes (0, -0.2)
        /// for Left and (-2, -0.2) for Center. ofsa = (4, 2), and both vectors are rotated by rot.
        /// Only these two opposite corners reach aabs.
        /// </summary>
        public override void UpdateBS(AABS aabs)
        {
            // 10% of text height
            double len = scale * text.Length * 0.5;
            Double2 ofs = new Double2(-len, -scale * 0.1);
            if (align == Alignment.Left)
                ofs.X = 0;
            else if (align == Alignment.Center)
                ofs.X *= 0.5;
            ofs.Rotate(rot);
            RalsaRo.Geometry2D.Double2 ofsa = new RalsaRo.Geometry2D.Double2(len, scale);
            ofsa.Rotate(rot);

            aabs.Update(pos + ofs);
            aabs.Update(pos + ofs + ofsa);
        }

        /// <summary>
        /// These numbers are what ToString and the XML "alignment" attribute store.
        /// </summary>
        public enum Alignment
        {
            Left = -1,
            Center = 0,
            Right = 1
        }

        /// <summary>
        /// Tokens: [1],[2] position, [3] rot, [4] scale, [5] non-zero gives Center and zero gives
        /// Left (never Right), [6] colour, [7] layer, [9],[10] bold and italic as 0/1; [8] is not
        /// read. If the line has no colon, IndexOf returns -1 and txtind is 0, so the whole line
        /// becomes the text. PDF records add [11] height percent, [12],[13] skew, [14] glyph count
        /// and glyph ids from [15].
        /// </summary>
        public static Text Parse(string[] tokens, string line, string font, bool isPdf)
        {
            int txtind = line.IndexOf(":") + 1;
            int align = int.Parse(tokens[5]) != 0 ? 0 : -1;
            int nglyphs;
            bool usingGlyphIds = false;
            List<int> glyphids = new List<int>();
            string text;
            float txtHeightPercent = 1;
            float skewX = 0;
            float skewY = 0;
            if (isPdf)
            {
                txtHeightPercent = float.Parse(tokens[11], Globals.nfi);
                skewX = float.Parse(tokens[12], Globals.nfi);
                skewY = float.Parse(tokens[13], Globals.nfi);
                nglyphs = int.Parse(tokens[14]);
                usingGlyphIds = true;
                int glyphindex = 15;
                text = DecodeUnicode(line.Substring(txtind), true);
                for (int j = glyphindex; j < nglyphs + glyphindex; j++)
                {
                    glyphids.Add(int.Parse(tokens[j]));
                }
            }
            else
                text = DecodeText(line.Substring(txtind), true);

            return new Text(new Double2(double.Parse(tokens[1], Globals.nfi), double.Parse(tokens[2], Globals.nfi)),
                                             float.Parse(tokens[3], Globals.nfi),
                                             float.Parse(tokens[4], Globals.nfi),
                                             (Alignment)align,
                                             int.Parse(tokens[6]),
                                             text, int.Parse(tokens[7]),
                                             font, Convert.ToBoolean(int.Parse(tokens[9])),
                                             Convert.ToBoolean(int.Parse(tokens[10])), usingGlyphIds,
                                             txtHeightPercent, skewX, skewY, glyphids);
        }

        /// <summary>
        /// Removes a backslash, the code letter and everything up to the next ';', then calls
        /// itself again until no match with a later ';' remains. For example, "\fArial;Hi" with "f"
        /// gives "Hi". Matching is case-sensitive, which is why "f" and "F" are stripped
        /// separately.
        /// </summary>
        private static string StripCode(string s, string code)
        {
            int n = s.IndexOf("\\" + code);
            if (n < 0 || s.IndexOf(";", n) < 0) return s;
            return StripCode(s.Substring(0, n) + s.Substring(s.IndexOf(";", n) + 1), code);
        }

        /// <summary>
        /// Matches a backslash, "u" and exactly four letters or digits, and captures those four
        /// characters as "Value".
        /// </summary>
        private static Regex _regex = new Regex(@"\\u(?<Value>[a-zA-Z0-9]{4})", RegexOptions.Compiled);

        private static string DecodeUnicode(string value, bool hasUnicode)
        {
            if (value.Contains(@"\U+"))
            {
                value = hasUnicode ? value.Replace("U+", "u") : value.Replace(@"\U+", @"\");
                return _regex.Replace(value, m => ((char)int.Parse(m.Groups["Value"].Value, System.Globalization.NumberStyles.HexNumber)).ToString());
            }
            return value;
        }

        /// <summary>
        /// Order matters: fixed symbols, paragraph breaks, braces and marker characters are
        /// replaced first. The "\U+2082" literal is handled before the generic Unicode step,
        /// formatting codes are stripped, and escaped code points are decoded last.
        /// </summary>
        public static string DecodeText(string s, bool hasUnicode)
        {
            s = s.Replace("%%c", "Ø");
            s = s.Replace("%%197", "Å");
            s = s.Replace("\\P", "\n");
            s = s.Replace("{", "").Replace("}", "");
            s = s.Replace("\x0001", "");
            s = s.Replace("\x0002", "");
            s = s.Replace(@"\o\l", "");
            s = s.Replace(@"\U+2082", "₂");

            s = StripCode(s, "f");
            s = StripCode(s, "F");
            s = StripCode(s, "W");
            s = StripCode(s, "C");
            s = StripCode(s, "A");
            s = StripCode(s, "p");
            s = StripCode(s, "H");
            s = StripCode(s, "T");
            s = DecodeUnicode(s, hasUnicode);

            return s;
        }

        /// <summary>
        /// Writes both the numeric "alignment" and the legacy boolean "align", which is true only
        /// for Center; ReadXml prefers "alignment". Skew, stretch and glyphs are written only when
        /// they differ from their defaults.
        /// </summary>
        public override XElement WriteXml(bool addLayer)
        {
            return new XElement("Text",
                new XAttribute("p", this.pos.ToString()),
                new XAttribute("rot", this.rot.ToString(Globals.nfi)),
                new XAttribute("scale", this.scale.ToString(Globals.nfi)),
                new XAttribute("alignment", ((int)this.align).ToString()),
                new XAttribute("align", (this.align == Alignment.Center).ToString()),
                new XAttribute("fontname", fontname == null ? "" : LoadDWG.XmlSafe(fontname, "_")),
                new XAttribute("bold", bold.ToString()),
                new XAttribute("italic", italic.ToString()),
                new XAttribute("underline", underline.ToString()),
                new XAttribute("rgb", rgb.ToString()),
                skewX != 0 ? new XAttribute("skewX", skewX.ToString(Globals.nfi)) : null,
                skewY != 0 ? new XAttribute("skewY", skewY.ToString(Globals.nfi)) : null,
                stretch != 1 ? new XAttribute("stretch", stretch.ToString(Globals.nfi)) : null,
                useGlyphIds ? new XAttribute("glyphs", string.Join(",", glyphIds)) : null,
                addLayer ? new XAttribute("layer", layerid) : null,
                new XAttribute("txt", LoadDWG.XmlSafe(text, " ")));
        }

        /// <summary>
        /// The layer comes from layerId. Colour defaults to 0, and a missing or unparsable "rgb"
        /// leaves it 0.
        /// </summary>
        internal static Text ReadXml(XElement node, int layerId)
        {
            Alignment align = Alignment.Left;
            if (node.Attribute("alignment") != null)
            {
                align = (Alignment)int.Parse(node.Attribute("alignment").Value);
            }
            else if (node.Attribute("align") != null) // backwards compatibility
            {
                align = bool.Parse(node.Attribute("align").Value) ? Alignment.Center : Alignment.Left;
            }

            int rgb = 0;
            if (node.Attribute("rgb") != null)
            {
                Int32.TryParse(node.Attribute("rgb").Value, out rgb);
            }

            Text text = new Text(
                Double2.Parse(node.Attribute("p").Value),
                float.Parse(node.Attribute("rot").Value, Globals.nfi),
                float.Parse(node.Attribute("scale").Value, Globals.nfi),
                align,
                rgb,
                node.Attribute("txt").Value, layerId, node.Attribute("fontname") != null ? node.Attribute("fontname").Value : "");
            // TryParse writes false or 0 into its out field on failure. A malformed "stretch"
            // therefore sets stretch to 0, not the constructor's 1.
            XAttribute attr = node.Attribute("bold");
            if (attr != null)
                Boolean.TryParse(attr.Value, out text.bold);
            attr = node.Attribute("italic");
            if (attr != null)
                Boolean.TryParse(attr.Value, out text.italic);
            attr = node.Attribute("underline");
            if (attr != null)
                Boolean.TryParse(attr.Value, out text.underline);

            attr = node.Attribute("glyphs");
            if (attr != null)
            {
                // Each comma-separated piece goes through int.Parse, so any piece that is not an
                // integer throws FormatException.
                text.useGlyphIds = true;
                text.glyphIds = new List<int>();
                string[] gs = attr.Value.Split(',');
                for (int i = 0; i < gs.Length; i++)
                    text.glyphIds.Add(int.Parse(gs[i]));
            }

            attr = node.Attribute("skewX");
            if (attr != null)
                float.TryParse(attr.Value, System.Globalization.NumberStyles.Float, Globals.nfi, out text.skewX);

            attr = node.Attribute("skewY");
            if (attr != null)
                float.TryParse(attr.Value, System.Globalization.NumberStyles.Float, Globals.nfi, out text.skewY);

            attr = node.Attribute("stretch");
            if (attr != null)
                float.TryParse(attr.Value, System.Globalization.NumberStyles.Float, Globals.nfi, out text.stretch);
            return text;
        }
    }
}
