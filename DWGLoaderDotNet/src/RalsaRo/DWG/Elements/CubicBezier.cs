/*
 * Cubic Bézier curve element with four control points and a line width. GetPoint evaluates the
 * curve. UpdateBS bounds it using the endpoints plus the real roots of the derivative, found per
 * axis by SolveQuadraticEquation. AddLines samples it into fixed-size segments, Parse and ReadXml
 * build it from tokens or XML, and WriteXml writes it back.
 */
using System;
using System.Collections.Generic;
using RalsaRo.Geometry2D;
using RalsaRo.Geometry3D;
using System.Xml.Linq;

namespace RalsaRo.DWG.Elements
{
    public class CubicBezier : DWGElement
    {
        /// <summary>
        /// Holds the four points set in the constructor; GetPoint(0) is Points[0] and GetPoint(1)
        /// is Points[3].
        /// </summary>
        Double2[] Points;
        /// <summary>
        /// Scaled together with the points in Scale and written to XML.
        /// </summary>
        double LineWidth;
        public CubicBezier(Double2 point0, Double2 point1, Double2 point2, Double2 point3, int color, int layer, double lineWidth)
        {
            Points = new Double2[4];
            Points[0] = point0;
            Points[1] = point1;
            Points[2] = point2;
            Points[3] = point3;
            this.rgb = color;
            this.layerid = layer;
            LineWidth = lineWidth;
        }
        /// <summary>
        /// B(t) = (1−t)³P0 + 3(1−t)²t·P1 + 3(1−t)t²·P2 + t³P3, meant for t in [0, 1].
        /// </summary>
        protected Double2 GetPoint(double t)
        {
            return Points[0] * (1 - t) * (1 - t) * (1 - t) + Points[1] * 3 * (1 - t) * (1 - t) * t + Points[2] * 3 * (1 - t) * t * t + Points[3] * t * t * t;
        }

        public override void Translate(Double2 offset)
        {
            for (int i = 0; i < 4; i++)
                Points[i] += offset;
        }
        /// <summary>
        /// Scales about the origin. LineWidth scales too, while Translate leaves it unchanged.
        /// </summary>
        public override void Scale(double s)
        {
            for (int i = 0; i < 4; i++)
                Points[i] *= s;
            LineWidth *= s;
        }

        /// <summary>
        /// Returns the real roots of a·t² + b·t + c. The coefficients are first divided by the
        /// largest magnitude, so the 1e-10 cut-offs are relative and tiny values count as zero.
        /// When a is zero it falls back to the linear root −c/b; a double root is returned once,
        /// and a negative discriminant gives an empty list.
        /// </summary>
        private List<double> SolveQuadraticEquation(double a, double b, double c)
        {
            double absMax = Math.Abs(a);
            if (absMax == 0 || Math.Abs(b) > absMax) absMax = Math.Abs(b);
            if (absMax == 0 || Math.Abs(c) > absMax) absMax = Math.Abs(c);

            if (absMax < 1.0E-15)
                return new List<double>(); // all coefficients are zero: the derivative has no roots

            a /= absMax;
            if (Math.Abs(a) < 1.0E-10) a = 0.0;
            b /= absMax;
            if (Math.Abs(b) < 1.0E-10) b = 0.0;
            c /= absMax;
            if (Math.Abs(c) < 1.0E-10) c = 0.0;

            List<double> roots = new List<double>();
            if (a == 0.0)
            {
                if (b == 0.0)
                    return roots; // both a and b are zero: a constant derivative has no roots

                roots.Add(-c / b);
                return roots;
            }

            double D = b * b - 4 * a * c;
            // A discriminant near zero is snapped to 0, so a nearly touching pair is reported as
            // one root.
            if (Math.Abs(D) < 1.0E-10)
                D = 0.0;

            if (D < 0)
                return roots;

            roots.Add((-b + Math.Sqrt(D)) / (2 * a));
            if (D > 0)
            {
                roots.Add((-b - Math.Sqrt(D)) / (2 * a));
            }

            return roots;
        }

        public override void UpdateBS(AABS aabs)
        {
            // The endpoints are added here because the root checks below exclude t = 0 and t = 1.
            aabs.Update(GetPoint(0));
            aabs.Update(GetPoint(1));

            // The derivative, up to how its terms are grouped, is D·t² + E·t + F; its roots in (0,
            // 1) are where x or y turns back. Example: points (0,0), (0,1), (1,1), (1,0) give D.Y
            // = 0, E.Y = −6 and F.Y = 3, so the root is t = 0.5 and GetPoint(0.5).Y = 0.75 widens
            // the box.
            Double2 D = -Points[0] * 3 + Points[1] * 9 - Points[2] * 9 + Points[3] * 3;
            Double2 E = Points[0] * 6 - Points[1] * 12 + Points[2] * 6;
            Double2 F = Points[1] * 3 - Points[0] * 3;

            foreach (double x in SolveQuadraticEquation(D.X, E.X, F.X))
            {
                if (x > 0 && x < 1)
                {
                    aabs.Update(GetPoint(x));
                }
            }
            foreach (double x in SolveQuadraticEquation(D.Y, E.Y, F.Y))
            {
                if (x > 0 && x < 1)
                {
                    aabs.Update(GetPoint(x));
                }
            }
        }


        public override XElement WriteXml(bool addLayer)
        {
            return new XElement("CubicBezier",
                new XAttribute("Point0", Points[0].ToString()),
                new XAttribute("Point1", Points[1].ToString()),
                new XAttribute("Point2", Points[2].ToString()),
                new XAttribute("Point3", Points[3].ToString()),
                new XAttribute("rgb", rgb.ToString()),
                new XAttribute("LineWidth", LineWidth),
                addLayer ? new XAttribute("layer", layerid.ToString()) : null
                ); ;
        }


        /// <summary>
        /// Makes 50 segments of 0.02 in t no matter what aabs holds. The test t &lt; 1 − dt/2 keeps
        /// floating-point drift in t from adding a 51st. Each segment adds two points and two
        /// colors.
        /// </summary>
        public override void AddLines(ref List<Double2> lines, ref List<int> colors, AABS aabs)
        {
            double dt = 0.02;
            for (double t = 0; t < 1 - dt / 2; t += dt)
            {
                lines.Add(GetPoint(t));
                lines.Add(GetPoint(t + dt));
                colors.Add(rgb);
                colors.Add(rgb);
            }
        }

        /// <summary>
        /// rgb defaults to 0. The four points and LineWidth are required, and LineWidth is parsed
        /// with Globals.nfi.
        /// </summary>
        internal static CubicBezier ReadXml(XElement node, int layerId)
        {
            int rgb = 0;
            if (node.Attribute("rgb") != null) int.TryParse(node.Attribute("rgb").Value, out rgb);
            return new CubicBezier(
                Double2.Parse(node.Attribute("Point0").Value),
                Double2.Parse(node.Attribute("Point1").Value),
                Double2.Parse(node.Attribute("Point2").Value),
                Double2.Parse(node.Attribute("Point3").Value),
                rgb, layerId, double.Parse(node.Attribute("LineWidth").Value, Globals.nfi));
        }
        /// <summary>
        /// Token layout: 1–8 are the x and y of the four points, 9 is color, 10 is layer and 11 is
        /// line width.
        /// </summary>
        public static CubicBezier Parse(string[] tokens)
        {
            Double2 p0 = new Double2(double.Parse(tokens[1], Globals.nfi), double.Parse(tokens[2], Globals.nfi));
            Double2 p1 = new Double2(double.Parse(tokens[3], Globals.nfi), double.Parse(tokens[4], Globals.nfi));
            Double2 p2 = new Double2(double.Parse(tokens[5], Globals.nfi), double.Parse(tokens[6], Globals.nfi));
            Double2 p3 = new Double2(double.Parse(tokens[7], Globals.nfi), double.Parse(tokens[8], Globals.nfi));
            int color = int.Parse(tokens[9]);
            int layer = int.Parse(tokens[10]);
            double lineWidth = double.Parse(tokens[11], Globals.nfi);
            return new CubicBezier(p0, p1, p2, p3, color, layer, lineWidth);
        }

        /// <summary>
        /// Uses the same per-segment text format as Arc.ToString.
        /// </summary>
        public override string ToString()
        {
            List<Double2> lines = new List<Double2>();
            List<int> colors = new List<int>();
            AddLines(ref lines, ref colors, null);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < lines.Count; i += 2)
                sb.Append("Line " + lines[i].X.ToString() + " " + lines[i].Y.ToString() + " " + lines[i + 1].X.ToString() + " " + lines[i + 1].Y.ToString() + " ");

            return sb.ToString();
        }

    }
}
