/*
 * Loads a DVG XML document into DWGElement objects and a layer list. The XElement overload walks
 * top-level children. "Layer" elements create numbered layers and contribute all their
 * descendants. Any other element is placed on the layer named by its "layer" attribute. The file
 * overload handles a parse failure by cleaning the raw text and parsing it again; it then reads
 * every element type, because it passes no matcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using RalsaRo.Geometry2D;
using RalsaRo.Common;
using RalsaRo.DVG;
using System.Windows.Media.Media3D;
namespace RalsaRo.DWG
{
    internal class DVGParser
    {
        internal static List<DWGElement> GetDVGData(XElement dvg, out List<LoadDWG.DWGLayer> layers, out LoadDWG.filetypes fileType, Dictionary<string, string[]> arguments, Func<string, bool> ElementTypeMatcher = null)
        {

            var dwgElements = new List<DWGElement>();
            layers = new List<LoadDWG.DWGLayer>();
            fileType = LoadDWG.filetypes.unknown;
            // For null input the out values stay as an empty layer list and unknown file type, and
            // null is returned instead of an empty list.
            if (dvg == null)
                return null;
            if (dvg.Attribute("Filetype") != null)
                fileType = (LoadDWG.filetypes)Enum.Parse(typeof(LoadDWG.filetypes), dvg.Attribute("Filetype").Value);
            foreach (var element in dvg.Elements())
            {
                if (element.NodeType == XmlNodeType.Element)
                {
                    if (element.Name == "Layer")
                    {
                        // A layer's id is its position among the Layer elements seen so far, which
                        // the contained elements reference.
                        var layer_id = layers.Count();
                        var layer = new LoadDWG.DWGLayer
                        {
                            id = layer_id,
                            name = element.Attribute("name").Value,
                            off = bool.Parse(element.Attribute("off").Value)
                        };
                        layers.Add(layer);
                        // Descendants covers nested elements at any depth, not only direct
                        // children, and each one gets this layer's id.
                        foreach (var el in element.Descendants().ToList())
                        {

                            // The optional matcher filters by local element name; a null matcher
                            // accepts everything.
                            if (ElementTypeMatcher != null && !ElementTypeMatcher(el.Name.LocalName)) continue;

                            var element_base = DWGElement.ReadXmlNode(el, layer_id);
                            if (element_base != null)
                                dwgElements.Add(element_base);
                        }
                    }
                    else
                    {
                        if (ElementTypeMatcher != null && !ElementTypeMatcher(element.Name.LocalName)) continue;
                        var layer_id = int.Parse(element.Attribute("layer").Value);

                        var element_base = DWGElement.ReadXmlNode(element, layer_id);
                        if (element_base != null)
                            dwgElements.Add(element_base);
                    }

                }
            }
            return dwgElements;
        }

        internal static List<DWGElement> GetDVGData(string fileName, out List<LoadDWG.DWGLayer> layers, out LoadDWG.filetypes fileType, Dictionary<string, string[]> arguments)
        {
            XElement dvg;
            try
            {
                dvg = XElement.Load(fileName);
            }
            catch (XmlException exception)
            {
                // Fallback after a parse failure: reread the raw text, drop the character
                // references named in the error, then clean txt attribute values.
                var text = File.ReadAllText(fileName);

                if (exception.Message.Contains("0x0E"))
                {
                    text = text.Replace("&#xE;", string.Empty);
                }

                if (exception.Message.Contains("0x1E"))
                {
                    text = text.Replace("&#x1E;", string.Empty);
                }

                var sb = new System.Text.StringBuilder();
                int prev = 0;
                var open = "txt=\"";
                var p = text.IndexOf(open, prev, System.StringComparison.Ordinal);
                // For every txt=" value up to the next `" />`, removes quotes and angle brackets
                // inside it. For example, say "hi" becomes say hi.
                while (p != -1)
                {
                    var s = p + open.Length;
                    sb.Append(text, prev, s - prev);
                    var close = "\" />";
                    var ec = text.IndexOf(close, s, System.StringComparison.Ordinal);
                    var tx = text.Substring(s, ec - s).Replace("\"", string.Empty);
                    tx = tx.Replace("<", string.Empty);
                    tx = tx.Replace(">", string.Empty);
                    sb.Append(tx);
                    // prev points at the closing `" />`, so it is copied unchanged on the next
                    // append.
                    prev = ec;
                    p = text.IndexOf(open, prev, System.StringComparison.Ordinal);
                }
                sb.Append(text, prev, text.Length - prev);
                dvg = XElement.Parse(sb.ToString());
            }
            return GetDVGData(dvg, out layers, out fileType, arguments);
        }
    }
}
