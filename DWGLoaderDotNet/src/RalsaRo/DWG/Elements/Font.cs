/*
 * Carries a font's name and raw file bytes as an element with no geometry, so every transform,
 * bounds and line override does nothing. The bytes go to XML as Base64 and come back through
 * Convert.FromBase64String.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Xml.Linq;
using RalsaRo.Geometry2D;

namespace RalsaRo.DWG.Elements
{
    public class Font : DWGElement
    {
        public string name;
        /// <summary>
        /// Must be non-null when WriteXml runs, because Convert.ToBase64String throws
        /// ArgumentNullException on null.
        /// </summary>
        public byte[] file;

        public override void Translate(Double2 offset)
        {
        }

        public override void Scale(double scale)
        {
        }

        public override void UpdateBS(AABS aabs)
        {
        }

        public override void AddLines(ref List<Double2> lines, ref List<int> colors, AABS aabs)
        {
        }

        public Font(string name, byte[] data)
        {
            this.name = name;
            file = data;
        }

        /// <summary>
        /// The name is written through LoadDWG.XmlSafe, and ReadXml takes the attribute as stored,
        /// so the name that comes back is the sanitised form.
        /// </summary>
        public override XElement WriteXml(bool addLayer)
        {
            return new XElement("Font",
                new XAttribute("name", LoadDWG.XmlSafe(name, "_")),
                new XAttribute("file", Convert.ToBase64String(file)),
                addLayer ? new XAttribute("layer", layerid) : null);
        }

        internal static Font ReadXml(XElement node)
        {
            return new Font(
                node.Attribute("name").Value,
                Convert.FromBase64String(node.Attribute("file").Value));
        }
    }
}
