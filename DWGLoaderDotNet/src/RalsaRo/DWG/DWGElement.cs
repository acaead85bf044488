/*
 * Defines the abstract base for drawing elements and turns XML back into them. Each subclass
 * carries an rgb colour value and a layer id, and implements moving, scaling, growing an AABS,
 * emitting line data and writing itself back to XML. ReadXmlNode picks the subclass reader from
 * the node's element name.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;
using RalsaRo.Geometry2D;

namespace RalsaRo.DWG
{
    public abstract class DWGElement
    {
        public int rgb;
        public int layerid;
        public abstract void Translate(Double2 offset);
        public abstract void Scale(double scale);
        /// <summary>
        /// Update the bounding box with the boundaries of this element
        /// </summary>
        /// <param name="aabs"></param>
        public abstract void UpdateBS(AABS aabs);
        /// <summary>
        /// Every element appends to the same caller-owned lines and colors lists, which are passed
        /// in by ref.
        /// </summary>
        public abstract void AddLines(ref List<Double2> lines, ref List<int> colors, AABS aabs);
        public abstract XElement WriteXml(bool addLayer = false);

        /// <summary>
        /// Creates the element described by the node, or null for unknown nodes
        /// </summary>
        public static DWGElement ReadXmlNode(XElement node, int layerId)
        {
            // A non-element node yields null, the same result as an unknown element name.
            if (node.NodeType != XmlNodeType.Element)
                return null;
            // Matching uses only the local name, so a namespace on the node does not change which
            // reader runs. The comparison is case-sensitive, so "line" falls to default and
            // returns null.
            switch (node.Name.LocalName)
            {
                case "Arc":
                    return Elements.Arc.ReadXml(node, layerId);
                case "EllipticArc":
                    return Elements.EllipticArc.ReadXml(node, layerId);
                // The EndPoint, Opening, Font and UCS readers take no layer id. Every other reader
                // receives layerId.
                case "EndPoint":
                    return Elements.EndPoint.ReadXml(node);
                case "Line":
                    return Elements.Line.ReadXml(node, layerId);
                case "Opening":
                    return Elements.Opening.ReadXml(node);
                case "Polyline":
                    return Elements.Polyline.ReadXml(node, layerId);
                case "Text":
                    return Elements.Text.ReadXml(node, layerId);
                case "Wall":
                    return Elements.Wall.ReadXml(node, layerId);
                case "Mesh":
                    return Elements.Mesh.ReadXml(node, layerId);
                case "Font":
                    return Elements.Font.ReadXml(node);
                case "UCS":
                    return Elements.UCS.ReadXml(node);
                case "CubicBezier":
                    return Elements.CubicBezier.ReadXml(node, layerId);
                default:
                    return null;
            }
        }

    }
}
