/*
 * Groups other DWGElements into one element. Moves, scaling, bounding-box updates and segment
 * output are forwarded to each member in list order, and the polyline's own color plays no part in
 * them. Text and XML output wrap the members' own output, and ReadXml rebuilds the members from
 * the nested XML.
 */
using RalsaRo.Geometry2D;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;


namespace RalsaRo.DWG.Elements
{
    public class Polyline : DWGElement
    {
        /// <summary>
        /// The constructor stores the given list reference rather than a copy, so later changes to
        /// that list show up here.
        /// </summary>
        public List<DWGElement> primitives;

        public Polyline(List<DWGElement> primitives, int col, int layer)
        {
            this.primitives = primitives;
            this.rgb = col;
            this.layerid = layer;
        }

        public override string ToString()
        {
            // Each member's text sits on its own line between PolylineStart and PolylineEnd; a
            // curve member's several segments stay on that one line.
            string str = "PolylineStart\n";
            foreach (DWGElement prim in primitives)
            {
                str += prim.ToString() + '\n';
            }
            str += "PolylineEnd";
            return str;
        }

        public override void Translate(Double2 offset)
        {
            foreach (DWGElement prim in primitives)
            {
                prim.Translate(offset);
            }
        }

        public override void Scale(double s)
        {
            foreach (DWGElement prim in primitives)
            {
                prim.Scale(s);
            }
        }

        public override void UpdateBS(AABS aabs)
        {
            foreach (DWGElement prim in primitives)
            {
                prim.UpdateBS(aabs);
            }
        }

        /// <summary>
        /// Members append to the same lists in turn, so lines and colors stay paired; aabs is
        /// passed on so curve members can pick their step.
        /// </summary>
        public override void AddLines(ref List<Double2> lines, ref List<int> colors, AABS aabs)
        {
            foreach (DWGElement prim in primitives)
            {
                prim.AddLines(ref lines, ref colors, aabs);
            }
        }

        /// <summary>
        /// Ignores the tokens and returns an empty polyline with color 0 and layer −1.
        /// </summary>
        public static Polyline Parse(string[] tokens)
        {
            return new Polyline(new List<DWGElement>(), 0, -1);
        }

        /// <summary>
        /// When addLayer is set, the layer attribute goes on the polyline element and on each
        /// member.
        /// </summary>
        public override XElement WriteXml(bool addLayer)
        {
            XElement node = new XElement("Polyline", addLayer ? new XAttribute("layer", layerid) : null);
            foreach (DWGElement prim in primitives)
            {
                node.Add(prim.WriteXml(addLayer));
            }
            return node;
        }

        /// <summary>
        /// Descendants yields nested elements at every depth, not only direct children. Each one is
        /// passed to ReadXmlNode with the same layerId, null results are skipped, and the
        /// polyline's own color is set to 0.
        /// </summary>
        internal static Polyline ReadXml(XElement node, int layerId)
        {
            List<DWGElement> primitives = new List<DWGElement>();
            foreach (XElement primNode in node.Descendants().ToList())
            {
                DWGElement elem = ReadXmlNode(primNode, layerId);
                if (elem != null) primitives.Add(elem);
            }
            return new Polyline(primitives, 0, layerId);
        }
    }
}
