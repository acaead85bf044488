/*
 * Circular and elliptic arc drawing elements. Each one stores its geometry, moves and scales it,
 * grows a bounding box (AABS) to the arc's real extent, emits itself as a chain of segment pairs,
 * and is read from tokens or XML and written to XML. Arc keeps three points and treats the curve
 * as the sweep of increasing angle from start to end; its top property, UpdateBS and AddLines all
 * rely on that sweep. EllipticArc keeps a center, two radii, a major-axis rotation and parametric
 * start and end angles. ToElipticArc maps an Arc into that form with equal radii and no rotation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RalsaRo.Geometry2D;
using RalsaRo.Geometry3D;
using System.Xml.Linq;


namespace RalsaRo.DWG.Elements
{
    /// <summary>
    /// The radius is not stored, so methods derive it from the distances to center. UpdateBS and
    /// AddLines both read start equal to end as a full circle.
    /// </summary>
    public class Arc : DWGElement
    {
        public Double2 start;
        public Double2 end;
        public Double2 center;
        /// <summary>
        /// The parameters a, b and c are start, end and center in that order; col and layer go to
        /// the inherited rgb and layerid.
        /// </summary>
        public Arc(Double2 a, Double2 b, Double2 c, int col, int layer)
        {
            start = a;
            end = b;
            center = c;
            this.rgb = col;
            this.layerid = layer;
        }


        public override void Translate(Double2 offset)
        {
            start += offset;
            end += offset;
            center += offset;
        }

        /// <summary>
        /// Multiplying the coordinates scales about the origin, not about center, so the arc moves
        /// as well as grows; the radius follows from the scaled points.
        /// </summary>
        public override void Scale(double s)
        {
            start *= s;
            end *= s;
            center *= s;
        }

        /// <summary>
        /// Grows aabs to hold the whole arc: first the endpoints, then each axis-extreme point
        /// (circle angle 0, π/2, π or 3π/2) that lies inside the sweep, since only there can a
        /// circular arc reach past its endpoints.
        /// </summary>
        public override void UpdateBS(AABS aabs)
        {
            aabs.Update(start);
            aabs.Update(end);
            // The radius here comes from start alone; AddLines instead averages the start and end
            // distances.
            double r = (this.start - this.center).Length();
            double a1 = this.GetAngle(this.start);
            double a2 = this.GetAngle(this.end);

            // The z of this cross product gives the winding of the triangle start–top–end, where
            // top is the middle of the sweep. Example: center at the origin, start (1,0) and end
            // (0,1) give top ≈ (0.707, 0.707) and z ≈ −0.414, so there is no swap, a1 = 0 and a2 =
            // π/2.
            Double3 z1 = Double3.Cross(new Double3(this.start.X - this.top.X, this.start.Y - this.top.Y, 0), new Double3(this.end.X - this.top.X, this.end.Y - this.top.Y, 0));

            // Swap a1 and a2 if necessary
            if (z1.Z > 0)
            {
                // With a positive z the span below is measured from the end angle instead of the
                // start angle.
                double h = a1;
                a1 = a2;
                a2 = h;
            }


            // This is the angular length from a1 to a2, wrapped into [0, 2π); adding 2π before the
            // modulo keeps it non-negative. For the quarter arc above it is π/2.
            double angleSpan = (a2 - a1 + Math.PI * 2) % (Math.PI * 2);
            // Equal endpoints would give a span of 0, so they are taken as a full circle.
            if (this.start == this.end)
                angleSpan = Math.PI * 2;

            for (double a0 = 0; a0 < Math.PI * 2; a0 += Math.PI / 2)
            {
                // An axis angle is inside the arc when its offset from a1, wrapped into [0, 2π),
                // does not exceed the span. For the quarter arc this admits 0 and π/2 and rejects
                // π and 3π/2.
                if ((a0 - a1 + Math.PI * 2) % (Math.PI * 2) <= angleSpan)
                    aabs.Update(this.center + new Double2(r * Math.Cos(a0), r * Math.Sin(a0)));
            }
        }

        /// <summary>
        /// Returns the direction from center to the point as an angle in [0, 2π). Atan2 gives
        /// values in (−π, π], and adding 2π before the modulo lifts negatives, so −π/2 becomes
        /// 3π/2. The dot test checks that the unit vector at that angle points the same way as the
        /// normalized offset; if it does not, the angle is turned by π.
        /// </summary>
        private double GetAngle(Double2 pointOnArc)
        {
            Double2 dif = pointOnArc - this.center;
            dif.Normalize();
            double angle = (Math.Atan2(dif.Y, dif.X) + Math.PI * 2) % (Math.PI * 2);
            if (Double2.Dot(dif, new Double2(Math.Cos(angle), Math.Sin(angle))) > 0) return angle;
            return (angle + Math.PI) % (Math.PI * 2);
        }


        /// <summary>
        /// Uses the segments AddLines makes with no box, so the step is 0.15 rad. It reads the list
        /// in pairs and writes one "Line x1 y1 x2 y2 " group per segment.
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

        /// <summary>
        /// tokens[0] is skipped. Tokens 1–6 are the start, end and center coordinates, parsed with
        /// Globals.nfi, and tokens 7 and 8 are color and layer. Too few tokens or a bad number
        /// throws.
        /// </summary>
        public static Arc Parse(string[] tokens)
        {
            return new Arc(
                new Double2(double.Parse(tokens[1], RalsaRo.Globals.nfi), double.Parse(tokens[2], RalsaRo.Globals.nfi)),
                new Double2(double.Parse(tokens[3], RalsaRo.Globals.nfi), double.Parse(tokens[4], RalsaRo.Globals.nfi)),
                new Double2(double.Parse(tokens[5], RalsaRo.Globals.nfi), double.Parse(tokens[6], RalsaRo.Globals.nfi)),
                int.Parse(tokens[7]), int.Parse(tokens[8]));
        }

        /// <summary>
        /// The layer attribute appears only when addLayer is set; LINQ to XML ignores null content,
        /// so otherwise nothing is added.
        /// </summary>
        public override XElement WriteXml(bool addLayer)
        {
            return new XElement("Arc",
                new XAttribute("start", start.ToString()),
                new XAttribute("end", end.ToString()),
                new XAttribute("center", center.ToString()),
                new XAttribute("rgb", rgb.ToString()),
                addLayer ? new XAttribute("layer", layerid.ToString()) : null
                ); ;
        }

        internal static Arc ReadXml(XElement node, int layerId)
        {
            int rgb = 0;
            // rgb stays 0 when the attribute is missing or not an integer, because TryParse writes
            // 0 on failure. The layer comes from layerId, not from the element, and a missing
            // start, end or center attribute makes .Value throw.
            if (node.Attribute("rgb") != null) int.TryParse(node.Attribute("rgb").Value, out rgb);
            return new Arc(
                Double2.Parse(node.Attribute("start").Value),
                Double2.Parse(node.Attribute("end").Value),
                Double2.Parse(node.Attribute("center").Value),
                rgb, layerId);
        }

        /// <summary>
        /// Each iteration adds one segment: a start and an end point to lines and two copies of rgb
        /// to colors, so both lists grow by two and stay index-aligned. aabs is only read, to pick
        /// the step, and may be null.
        /// </summary>
        public override void AddLines(ref List<Double2> lines, ref List<int> colors, AABS aabs)
        {
            Double2 start1 = this.start - this.center;
            Double2 end1 = this.end - center;

            Double2 pos = start1;
            double startAngle = Math.Atan2(start1.Y, start1.X);
            double endAngle = Math.Atan2(end1.Y, end1.X);
            // The radius is the mean of the start and end distances, which tolerates endpoints
            // that are not exactly equidistant from center.
            double r = (start1.Length() + end1.Length()) * 0.5;
            double teta = startAngle;

            const double dA = 0.15f;
            double angleStep = dA;
            // With a box, the step depends on the radius relative to the box's larger side: above
            // 2% it is 0.05 rad, below 0.1% it is 0.3 rad, and otherwise it stays 0.15. Example: a
            // box side of 1000 and r = 30 give 0.05.
            if (aabs != null)
            {
                Double2 difAABS = aabs.Max - aabs.Min;
                double maxAABB = Math.Max(difAABS.X, difAABS.Y);

                if (r > maxAABB * 0.02)
                {
                    angleStep = 0.05f;
                }
                else if ((r < maxAABB * 0.001))
                {
                    angleStep = 0.300f;
                }
            }

            // Atan2 angles lie in (−π, π], so an arc crossing the ±π direction, or a full circle
            // with start equal to end, needs 2π added to keep the sweep increasing. The r > 0 test
            // keeps a zero-size arc from becoming a full loop.
            if (startAngle >= endAngle && r > 0)
                endAngle += (float)(Math.PI * 2);

            // Example: a quarter arc from 0 to π/2 ≈ 1.571 at step 0.15 runs with teta = 0, 0.15,
            // …, 1.5, which gives 11 segments.
            while (teta < endAngle)
            {
                colors.Add(rgb);
                colors.Add(rgb);

                lines.Add(this.center + pos);

                teta += angleStep;
                if (teta < endAngle)
                {
                    pos.X = (float)(Math.Cos(teta) * r);
                    pos.Y = (float)(Math.Sin(teta) * r);
                }
                else
                {
                    // The last segment ends on end1 itself rather than on a computed point, so the
                    // chain closes exactly on the stored endpoint.
                    pos = end1;
                }

                lines.Add(this.center + pos);
            }
        }


        /// <summary>
        /// Returns the point halfway along the increasing-angle sweep from start to end, at the
        /// averaged radius. Example: center at the origin, start at 3π/4 and end at −3π/4; end
        /// wraps to 5π/4, middle is π, and top is (−r, 0).
        /// </summary>
        public Double2 top
        {
            get
            {
                Double2 start = this.start - center;
                Double2 end = this.end - center;

                double startAngle = Math.Atan2(start.Y, start.X);
                double endAngle = Math.Atan2(end.Y, end.X);
                double r = (start.Length() + end.Length()) * 0.5;
                if (startAngle >= endAngle)
                    endAngle += Math.PI * 2;
                double middle = (startAngle + endAngle) / 2;
                return center + new Double2(Math.Cos(middle) * r, Math.Sin(middle) * r);
            }
        }

        /// <summary>
        /// Returns an EllipticArc with zero major-axis angle, both radii set to the averaged
        /// radius, and Atan2 start and end angles. The end angle is raised by 2π when it is not
        /// above the start angle, the same sweep rule AddLines uses.
        /// </summary>
        public EllipticArc ToElipticArc()
        {
            Double2 start1 = this.start - this.center;
            Double2 end1 = this.end - center;
            double r = (start1.Length() + end1.Length()) * 0.5;
            double startAngle = Math.Atan2(start1.Y, start1.X);
            double endAngle = Math.Atan2(end1.Y, end1.X);
            if (startAngle >= endAngle)
                endAngle += (float)(Math.PI * 2);
            return new EllipticArc(this.center, 0, r, r, startAngle, endAngle, this.rgb, this.layerid);
        }


    }


    /// <summary>
    /// A point at parameter t is (majorrad·cos t, minorrad·sin t), rotated by majorangle and moved
    /// to center. startangle and endangle are such parameters, not polar angles.
    /// </summary>
    public class EllipticArc : DWGElement
    {
        public Double2 center;
        public double majorrad;     // Radius of the major axis
        public double minorrad;     // Radius of the minor axis
        public double majorangle;       // Angle of the major axis
        public double startangle;     // starting angle on the ellipse
        public double endangle;

        public EllipticArc(Double2 c, double majorangle, double majorrad, double minorrad, double startangle, double endangle, int col, int layer)
        {
            this.center = c;
            this.majorangle = majorangle;
            this.majorrad = majorrad;
            this.minorrad = minorrad;
            this.startangle = startangle;
            this.endangle = endangle;
            this.rgb = col;
            this.layerid = layer;
        }


        public static EllipticArc Parse(string[] tokens)
        {
            return new EllipticArc(
                new Double2(double.Parse(tokens[1], RalsaRo.Globals.nfi), double.Parse(tokens[2], RalsaRo.Globals.nfi)),
                double.Parse(tokens[3], RalsaRo.Globals.nfi),
                double.Parse(tokens[4], RalsaRo.Globals.nfi),
                double.Parse(tokens[5], RalsaRo.Globals.nfi),
                double.Parse(tokens[6], RalsaRo.Globals.nfi),
                double.Parse(tokens[7], RalsaRo.Globals.nfi),
                int.Parse(tokens[8]), int.Parse(tokens[9]));
        }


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


        /// <summary>
        /// Only center moves; the radii and angles are relative to it.
        /// </summary>
        public override void Translate(Double2 offset)
        {
            center += offset;
        }

        /// <summary>
        /// Scales about the origin: center moves and both radii scale, while the angles stay as
        /// they are.
        /// </summary>
        public override void Scale(double s)
        {
            center *= s;
            majorrad *= s;
            minorrad *= s;
        }

        /// <summary>
        /// Grows aabs with the two endpoints, then with each tangent parameter that lies within the
        /// arc's span.
        /// </summary>
        public override void UpdateBS(AABS aabs)
        {
            aabs.Update(GetPointOnEllipse(startangle));
            aabs.Update(GetPointOnEllipse(endangle));

            // This is the parameter span from startangle to endangle, wrapped into [0, 2π). A
            // difference of 2π or more would wrap to something smaller, so the next line forces a
            // full turn.
            double angleSpan = NormalizeAngle((endangle - startangle));
            if (endangle - startangle >= Math.PI * 2) angleSpan = Math.PI * 2;
            // A major-axis angle within 1e-4 of a multiple of π/2 counts as aligned. The three
            // tests cover remainders near 0, +π/2 and −π/2, because % keeps the sign of
            // majorangle.
            const double maxError = 0.0001;
            // if the ellipse is aligned with the coordinate system, only check points aligned with the axes
            if (Math.Abs(majorangle % (Math.PI / 2)) < maxError || Math.Abs(majorangle % (Math.PI / 2) - Math.PI / 2) < maxError ||
                Math.Abs(majorangle % (Math.PI / 2) + Math.PI / 2) < maxError)
            {
                // When the ellipse is aligned, the parameters 0, π/2, π and 3π/2 are checked.
                for (double angle = 0; angle < Math.PI * 2; angle += Math.PI / 2)
                    if (NormalizeAngle(angle - startangle) <= angleSpan)
                        aabs.Update(GetPointOnEllipse(angle));
            }
            else
            { // otherwise, compute the tangents
                // Atan returns one parameter in (−π/2, π/2); adding π gives the point on the
                // opposite side. Each is kept only if its offset from startangle, wrapped by
                // NormalizeAngle, is within the span, which also handles negative Atan results.
                double tanAngle = Math.Atan(-minorrad / majorrad * Math.Tan(majorangle));
                if (NormalizeAngle(tanAngle - startangle) <= angleSpan)
                    aabs.Update(GetPointOnEllipse(tanAngle));
                tanAngle += Math.PI;
                if (NormalizeAngle(tanAngle - startangle) <= angleSpan)
                    aabs.Update(GetPointOnEllipse(tanAngle));
                // The second pair divides by tan(majorangle), which is not near zero here because
                // aligned angles took the other branch.
                tanAngle = Math.Atan(minorrad / majorrad / Math.Tan(majorangle));
                if (NormalizeAngle(tanAngle - startangle) <= angleSpan)
                    aabs.Update(GetPointOnEllipse(tanAngle));
                tanAngle += Math.PI;
                if (NormalizeAngle(tanAngle - startangle) <= angleSpan)
                    aabs.Update(GetPointOnEllipse(tanAngle));
            }
        }

        /// <summary>
        /// Double2.Rotate turns the local point by majorangle before center is added.
        /// </summary>
        private Double2 GetPointOnEllipse(double angle)
        {
            Double2 point = new Double2(majorrad * Math.Cos(angle), minorrad * Math.Sin(angle));
            point.Rotate(majorangle);
            return point + center;
        }

        /// <summary>
        /// Wraps any angle into [0, 2π). The first % leaves a value in (−2π, 2π) with the input's
        /// sign, and adding 2π before the second % makes it non-negative. Example: −π/2 becomes
        /// 3π/2.
        /// </summary>
        private double NormalizeAngle(double angle)
        {
            angle %= Math.PI * 2;
            return (angle + Math.PI * 2) % (Math.PI * 2);
        }


        /// <summary>
        /// The doubles are written with Globals.nfi, the same format ReadXml parses with; center
        /// uses Double2.ToString.
        /// </summary>
        public override XElement WriteXml(bool addLayer)
        {
            return new XElement("EllipticArc",
                new XAttribute("center", center.ToString()),
                new XAttribute("r_major", majorrad.ToString(RalsaRo.Globals.nfi)),
                new XAttribute("r_minor", minorrad.ToString(RalsaRo.Globals.nfi)),
                new XAttribute("v_major", majorangle.ToString(RalsaRo.Globals.nfi)),
                new XAttribute("v_start", startangle.ToString(RalsaRo.Globals.nfi)),
                new XAttribute("v_end", endangle.ToString(RalsaRo.Globals.nfi)),
                new XAttribute("rgb", rgb.ToString()),
                addLayer ? new XAttribute("layer", layerid.ToString()) : null
                ); ;
        }

        /// <summary>
        /// rgb defaults to 0 when missing or unparsable, and all other attributes are required.
        /// v_major is passed first because the constructor takes majorangle ahead of the radii.
        /// </summary>
        internal static EllipticArc ReadXml(XElement node, int layerId)
        {
            int rgb = 0;
            if (node.Attribute("rgb") != null) int.TryParse(node.Attribute("rgb").Value, out rgb);

            return new EllipticArc(
                Double2.Parse(node.Attribute("center").Value),
                double.Parse(node.Attribute("v_major").Value, Globals.nfi),
                double.Parse(node.Attribute("r_major").Value, Globals.nfi),
                double.Parse(node.Attribute("r_minor").Value, Globals.nfi),
                double.Parse(node.Attribute("v_start").Value, Globals.nfi),
                double.Parse(node.Attribute("v_end").Value, Globals.nfi),
                rgb, layerId);
        }

        /// <summary>
        /// Walks s = π − θ upward from π − endangle to π − startangle. With x = majorrad·cos s and
        /// y = minorrad·sin s, the negated X yields (majorrad·cos θ·cos φ − minorrad·sin θ·sin φ,
        /// majorrad·cos θ·sin φ + minorrad·sin θ·cos φ), where φ = majorangle. So the curve is
        /// drawn from endangle back to startangle.
        /// </summary>
        public override void AddLines(ref List<Double2> lines, ref List<int> colors, AABS aabs)
        {
            // Instead of flipping the Y we need to flip the X and Y angles

            double startAngle = this.startangle;
            double endAngle = this.endangle;

            double t = startAngle;
            startAngle = endAngle;
            endAngle = t;

            startAngle = Math.PI - startAngle;
            endAngle = Math.PI - endAngle;


            // As in Arc, a non-increasing range is lifted by 2π so the loop runs forward; equal
            // start and end angles therefore draw a full turn.
            if (startAngle >= endAngle)
                endAngle += Math.PI * 2;

            double x, y;
            x = Math.Cos(startAngle) * majorrad;
            y = Math.Sin(startAngle) * minorrad;
            Double2 pos;

            double majrot_x = Math.Cos(this.majorangle);
            double majrot_y = Math.Sin(this.majorangle);

            pos.X = -(majrot_x * x + majrot_y * y);
            pos.Y = majrot_x * y - majrot_y * x;



            const double dA = 0.15;
            double angleStep = dA;
            if (aabs != null)
            {
                Double2 difAABS = aabs.Max - aabs.Min;
                double maxAABB = Math.Max(difAABS.X, difAABS.Y);

                // The step is chosen as in Arc.AddLines, but keyed to majorrad.
                if (majorrad > maxAABB * 0.02)
                {
                    angleStep = 0.05f;
                }
                else if ((majorrad < maxAABB * 0.001))
                {
                    angleStep = 0.300f;
                }
            }

            while (startAngle < endAngle)
            {
                colors.Add(rgb);
                colors.Add(rgb);

                lines.Add(this.center + pos);

                startAngle += angleStep;
                // Clamping to endAngle puts the last point exactly at the arc's end, and the loop
                // then stops because startAngle < endAngle no longer holds.
                if (startAngle > endAngle)
                    startAngle = endAngle;

                x = Math.Cos(startAngle) * majorrad;
                y = Math.Sin(startAngle) * minorrad;
                pos.X = -(majrot_x * x + majrot_y * y);
                pos.Y = (majrot_x * y - majrot_y * x);

                lines.Add(this.center + pos);
            }
        }
    }
}
