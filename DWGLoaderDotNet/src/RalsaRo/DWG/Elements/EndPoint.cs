/*
 * Two small drawing elements live here: EndPoint holds a single position, and UCS holds three
 * Double2 values, written to XML as origin, x and y. Both implement the DWGElement hooks for
 * translating, scaling, updating the AABS bounds and emitting lines, and both round-trip through
 * WriteXml and ReadXml. Translate and Scale only ever move EndPoint.pos and UCS.o. EndPoint feeds
 * the bounds but emits no lines, and UCS does neither. UCS can also be built from a split text
 * record through Parse.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Xml.Linq;
using RalsaRo.Geometry2D;
using RalsaRo;

namespace RalsaRo.DWG.Elements
{
    public class EndPoint : DWGElement
    {
        /// <summary>
        /// The only value that Translate, Scale and UpdateBS act on.
        /// </summary>
        public Double2 pos;

        public EndPoint(Double2 a)
        {
            pos = a;
        }

        public override string ToString()
        {
            return "Endpoint " + pos.X + " " + pos.Y;
        }

        public override void Translate(Double2 offset)
        {
            pos += offset;
        }

        public override void Scale(double s)
        {
            pos *= s;
        }

        public override void UpdateBS(AABS aabs)
        {
            aabs.Update(pos);
        }

        /// <summary>
        /// Left empty, so an EndPoint counts toward the bounds but never adds to the line output.
        /// </summary>
        public override void AddLines(ref List<Double2> lines, ref List<int> colors, AABS aabs)
        {
        }

        /// <summary>
        /// When addLayer is false the conditional yields null, and LINQ to XML skips null content,
        /// so no layer attribute is written.
        /// </summary>
        public override XElement WriteXml(bool addLayer)
        {
            return new XElement("EndPoint",
                new XAttribute("p", this.pos.ToString()),
                addLayer ? new XAttribute("layer", layerid) : null);
        }

        /// <summary>
        /// Only "p" is read back, so a "layer" attribute written by WriteXml is not applied here.
        /// </summary>
        internal static EndPoint ReadXml(XElement node)
        {
            return new EndPoint(
                Double2.Parse(node.Attribute("p").Value));
        }
    }

    public class UCS : DWGElement
    {
        public Double2 o;
        public Double2 x;
        public Double2 y;

        public UCS(Double2 ot, Double2 xt, Double2 yt)
        {
            o = ot;
            x = xt;
            y = yt;
        }

        public override string ToString()
        {
            return "UCS " + o.X + " " + o.Y + " " + x.X + " " + x.Y + " " + y.X + " " + y.Y;
        }

        /// <summary>
        /// Only o moves; x and y stay unchanged under both Translate and Scale.
        /// </summary>
        public override void Translate(Double2 offset)
        {
            o += offset;
        }

        public override void Scale(double s)
        {
            o *= s;
        }

        /// <summary>
        /// Adds nothing to the bounds.
        /// </summary>
        public override void UpdateBS(AABS aabs)
        {
        }

        public override void AddLines(ref List<Double2> lines, ref List<int> colors, AABS aabs)
        {
        }

		/// <summary>
		/// tokens[0] is skipped, and tokens 1 to 6 are read as o.X, o.Y, x.X, x.Y, y.X, y.Y with
		/// Globals.nfi. An array shorter than seven entries throws IndexOutOfRangeException.
		/// </summary>
		public static UCS Parse(string[] tokens)
        {
            return new UCS(new Double2(double.Parse(tokens[1], Globals.nfi),
                                         double.Parse(tokens[2], Globals.nfi)),
                             new Double2(double.Parse(tokens[3], Globals.nfi),
                                         double.Parse(tokens[4], Globals.nfi)),
                             new Double2(double.Parse(tokens[5], Globals.nfi),
                                         double.Parse(tokens[6], Globals.nfi)));
        }

        public override XElement WriteXml(bool addLayer)
        {
            return new XElement("UCS",
                new XAttribute("origin", this.o.ToString()),
                new XAttribute("x", this.x.ToString()),
                new XAttribute("y", this.y.ToString()),
                addLayer ? new XAttribute("layer", layerid) : null);
        }

        /// <summary>
        /// Mirrors WriteXml. A missing attribute makes Attribute() return null, so reading .Value
        /// throws NullReferenceException.
        /// </summary>
        internal static UCS ReadXml(XElement node)
        {
            return new UCS(Double2.Parse(node.Attribute("origin").Value), 
                            Double2.Parse(node.Attribute("x").Value), 
                            Double2.Parse(node.Attribute("y").Value));
        }
    }
}
