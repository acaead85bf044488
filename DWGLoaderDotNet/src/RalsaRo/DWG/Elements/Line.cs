/*
 * Straight segment element: it moves, scales, bounds, emits, prints and serializes itself by
 * acting directly on its two endpoints.
 */
using System;
using System.Collections.Generic;
using RalsaRo.Geometry2D;
using RalsaRo.Geometry3D;
using System.Xml.Linq;

namespace RalsaRo.DWG.Elements {
    public class Line : DWGElement {

        public Double2 start;
        public Double2 end;

        public Line(Double2 a, Double2 b, int col, int layer) {
            this.start = a;
            this.end = b;
            this.rgb = col;
            this.layerid = layer;
        }

        public override string ToString() {
            // Produces a single group with no trailing space, unlike the curve elements, which end
            // every group with a space.
            return "Line " + start.X.ToString() + " " + start.Y.ToString() + " " + end.X.ToString() + " " + end.Y.ToString();
        }
        
        public override void Translate(Double2 offset)
        {
            start += offset;
            end += offset;
        }

        /// <summary>
        /// Multiplying the coordinates scales about the origin.
        /// </summary>
        public override void Scale(double s)
        {
            start *= s;
            end *= s;
        }

        /// <summary>
        /// A straight segment never reaches past its endpoints, so they alone bound it.
        /// </summary>
        public override void UpdateBS(AABS aabs)
        {
            aabs.Update(start);
            aabs.Update(end);
        }

        /// <summary>
        /// Adds exactly one segment, two points with two matching colors; aabs is not needed.
        /// </summary>
        public override void AddLines(ref List<Double2> lines, ref List<int> colors, AABS aabs)
        {
            lines.Add(start);
            lines.Add(end);
            colors.Add(rgb);
            colors.Add(rgb);
        }

        /// <summary>
        /// Token layout: 1–4 are the start and end coordinates, 5 is color and 6 is layer.
        /// </summary>
        public static Line Parse(string[] tokens) {
            return new Line(new Double2(double.Parse(tokens[1], RalsaRo.Globals.nfi), double.Parse(tokens[2], RalsaRo.Globals.nfi)),
                            new Double2(double.Parse(tokens[3], RalsaRo.Globals.nfi), double.Parse(tokens[4], RalsaRo.Globals.nfi)),
                            int.Parse(tokens[5]), int.Parse(tokens[6]));
        }


        /// <summary>
        /// The points go through Double2.ToString with the pattern "0.#######", whereas Arc uses
        /// the default form.
        /// </summary>
        public override XElement WriteXml(bool addLayer)
        {
            return new XElement("Line",
                new XAttribute("start", start.ToString("0.#######")),
                new XAttribute("end", end.ToString("0.#######")),
                new XAttribute("rgb", rgb.ToString()),
                addLayer ? new XAttribute("layer", layerid.ToString()) : null
                );
        }

        /// <summary>
        /// rgb defaults to 0 when it is missing or not an integer, and the layer comes from the
        /// caller.
        /// </summary>
        internal static Line ReadXml(XElement node, int layerId)
        {
            int rgb = 0;
            if (node.Attribute("rgb") != null) int.TryParse(node.Attribute("rgb").Value, out rgb);
            return new Line(
                Double2.Parse(node.Attribute("start").Value),
                Double2.Parse(node.Attribute("end").Value),
                rgb, layerId);
        }
    }
}
