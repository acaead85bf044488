/*
 * Turns XPS fixed-page markup (Canvas, Path and Glyphs elements) into intermediate elements, and
 * those into DWG elements. ParseElement walks the XML tree recursively and passes a
 * RenderTransform down. Each Canvas with a RenderTransform or Clip composes a new one onto its
 * parent's matrix and clip region. Paths parse their Data string into polygons, map them to page
 * space with Y negated, and clip them against a box or a polygon. Glyphs become text.
 * ParseProperties then attaches Id and Guid from the object definitions. Callers emit Mesh, Text
 * or EllipticArc through ToDWGElements. The shared extensions object also carries the RenderPaths
 * flag and the page lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using RalsaRo.DWG.Elements;
using RalsaRo.Geometry2D;
using RalsaRo.Geometry3D;
using Color = System.Windows.Media.Color;
using System.Globalization;
using DWFxParser;


namespace RalsaRo.DWG
{
    using Text = RalsaRo.DWG.Elements.Text;
    using RenditionSyncElement = DWFxParser.GraphicsExtensions2D.RenditionSyncElement;
    
    /// <summary>
    /// Holds the nested element types and the static recursive parser; it keeps no instance state
    /// of its own.
    /// </summary>
    class XpsDataParser
    {
        #region Transform handling
        /// <summary>
        /// Accumulated affine transform and clip region for one level of the XPS tree; children
        /// build theirs from this one.
        /// </summary>
        public class RenderTransform
        {
            /// <summary>
            /// XPS matrix order {m11, m12, m21, m22, offsetX, offsetY}, so x' = x*m[0] + y*m[2] +
            /// m[4] and y' = x*m[1] + y*m[3] + m[5].
            /// </summary>
            public double[] m; // Stored as 2x3 matrix order RenderTransform
            /// <summary>
            /// Set when the clip geometry is a four-vertex shape; it is then narrowed to the
            /// parent's box. Null means no box clipping at this level.
            /// </summary>
            public AABS clipbox; // Optional clipbox
            /// <summary>
            /// Polygon clip in page coordinates, used when the clip geometry has any vertex count
            /// other than four; XpsPath reads it only when clipbox is null.
            /// </summary>
            public List<List<Double2>> clipPath = null;

            public RenderTransform()
            {
                // Identity matrix, so TransformCoordinate returns points unchanged.
                m = new double[] { 1, 0, 0, 1, 0, 0 };
            }

            /// <summary>
            /// Parses invariant-culture numbers and also accepts the spellings 1.#INF, -1.#INF and
            /// -1.#IND (with or without 00). These map to infinity or NaN instead of failing.
            /// </summary>
            private static double DoubleParseMore(string s) {
                double v = 0;
                if(!double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out v)) {
                    switch(s.ToUpper()) {
                        case "-1.#IND":
                        case "-1.#IND00": v = double.NaN; break;
                        case "-1.#INF":
                        case "-1.#INF00": v = double.NegativeInfinity; break;
                        case "1.#INF":
                        case "1.#INF00": v = double.PositiveInfinity; break;
                        // Any other unparsable text goes to double.Parse with the current culture,
                        // which throws a FormatException for text that culture cannot read either.
                        default: v = double.Parse(s); break; // Might throw a nice exception
                    }
                }

                return v;
            }

            public RenderTransform(string spec, string clip = null, RenderTransform parent = null)
            {
                // A null spec stands for the identity; otherwise the comma-separated list is
                // expected to hold six numbers in the order of m.
                double[] m0 = spec == null ? new double[] { 1, 0, 0, 1, 0, 0 } : spec.Split(',').Select( (e) => DoubleParseMore(e) ).ToArray();
                // Without a parent the local matrix is used as is; with a parent, the child is
                // applied first and then the parent.
                if (parent == null)
                {
                    m = m0;
                }
                else
                {

                    double[] m1 = parent.m;
                    m = new double[6];

                    // Matrix product parent × child. Example: parent {1,0,0,1,10,0} (shift x by
                    // 10) and child {2,0,0,2,0,0} (scale 2) give {2,0,0,2,10,0}, so (1,1) maps to
                    // (12,2).
                    m[0] = m1[0] * m0[0] + m1[2] * m0[1];
                    m[1] = m1[1] * m0[0] + m1[3] * m0[1];
                    m[2] = m1[0] * m0[2] + m1[2] * m0[3];
                    m[3] = m1[1] * m0[2] + m1[3] * m0[3];
                    m[4] = m1[0] * m0[4] + m1[2] * m0[5] + m1[4];
                    m[5] = m1[1] * m0[4] + m1[3] * m0[5] + m1[5];
                }

                // The clip geometry is in the parent's space, so it is parsed with the parent
                // transform and ends up in page coordinates with Y negated, like every path.
                if (clip != null)
                {
                    clipbox = null;
                    // Builds the clip through the same path parser as drawn paths, with no colors
                    // and no texture.
                    XpsPath clipPath = new XpsPath(null, null, null, null, clip, parent);
                    // An empty clip returns here with clipbox null and clipPath null, so nothing
                    // from the parent is inherited in that case.
                    if (clipPath.polygons.Count == 0 || clipPath.polygons[0].Count <= 0)
                        return;
                    // Exactly four vertices in the first subpath are treated as a rectangle and
                    // reduced to its bounding box. Other subpaths are ignored on this branch.
                    if (clipPath.polygons[0].Count == 4)
                    {
                        AABS box = clipPath.GetBoundingBox();
                        // Intersects with the parent box so nested clips can only shrink. A parent
                        // that clips by polygon is not combined here.
                        if (parent != null && parent.clipbox != null)
                        {
                            box.Min.X = Math.Max(box.Min.X, parent.clipbox.Min.X);
                            box.Min.Y = Math.Max(box.Min.Y, parent.clipbox.Min.Y);
                            box.Max.X = Math.Min(box.Max.X, parent.clipbox.Max.X);
                            box.Max.Y = Math.Min(box.Max.Y, parent.clipbox.Max.Y);
                        }
                        clipbox = box;
                    }
                    else
                    {
                        // Non-rectangular clips keep every subpath and leave clipbox null, so
                        // XpsPath takes its polygon-clipping branch.
                        this.clipPath = clipPath.polygons;
                    }
                }
                else
                {
                    // With no Clip attribute the parent's box or polygon is inherited unchanged.
                    clipbox = (parent == null) ? null : parent.clipbox;
                    clipPath = (parent == null) ? null : parent.clipPath;
                }
            }

            /// <summary>
            /// Applies m to a point with no Y flip. Callers negate Y themselves where they need it.
            /// </summary>
            public Double2 TransformCoordinate(Double2 v)
            {
                return new Double2(v.X * m[0] + v.Y * m[2] + m[4], v.X * m[1] + v.Y * m[3] + m[5]);
            }

            /// <summary>
            /// Averages two rotation estimates and negates the result to match the Y-down to Y-up
            /// flip. Example: a pure rotation by θ, {cos θ, sin θ, −sin θ, cos θ}, returns −θ.
            /// </summary>
            public double Rotation()
            {
                return -(Math.Atan2(m[1], m[3]) + Math.Atan2(-m[2], m[0])) * 0.5;
            }

            /// <summary>
            /// Mean of the lengths of (m[0], m[2]) and (m[1], m[3]). Example: {2,0,0,3} gives
            /// (2+3)/2 = 2.5.
            /// </summary>
            public double Scale()
            {
                return (Math.Sqrt(m[0] * m[0] + m[2] * m[2]) + Math.Sqrt(m[1] * m[1] + m[3] * m[3])) * 0.5;
            }

            /// <summary>
            /// Smaller of the same two lengths; {2,0,0,3} gives 2. Glyph sizes use this so that
            /// non-uniform scaling does not enlarge the text.
            /// </summary>
            public double MinimumScale()
            {
                return Math.Min(Math.Sqrt(m[0] * m[0] + m[2] * m[2]), Math.Sqrt(m[1] * m[1] + m[3] * m[3]));
            }
        }
        #endregion

        #region XpsElement
        /// <summary>
        /// Base for parsed elements. Id and Guid are filled by ParseProperties after construction,
        /// and ToDWGElements produces the output geometry.
        /// </summary>
        public abstract class XpsElement
        {
            /// <summary>
            /// -1 when no object definition supplies one; it feeds the id-based color.
            /// </summary>
            public int Id;
            public int FpageNumber;
            public string Guid;
            /// <summary>
            /// Color used for output when id coloring is off.
            /// </summary>
            public int strokeColor;

            public XpsElement(int strokeColor)
            {
                this.strokeColor = strokeColor;
            }

            /// <summary>
            /// Convenience wrapper that collects the output of the abstract overload into a fresh
            /// list.
            /// </summary>
            public List<DWGElement> ToDWGElements(int col, int layer)
            {
                List<DWGElement> output = new List<DWGElement>();
                ToDWGElements(output, col, layer);
                return output;
            }

            /// <summary>
            /// Same as above, but the color is chosen by idColoring instead of being passed in.
            /// </summary>
            public List<DWGElement> ToDWGElements(int layer, bool idColoring) {
                List<DWGElement> output = new List<DWGElement>();
                ToDWGElements(output, layer, idColoring);
                return output;
            }

            /// <summary>
            /// Appends to the caller's list so many elements can share one output.
            /// </summary>
            public void ToDWGElements(List<DWGElement> output, int layer, bool idColoring) {
                int col = strokeColor;
                if (idColoring) {
                    // Encodes the id as a color offset past 256 + 65536. Example: Id -1 gives
                    // 65792 and Id 0 gives 65793. The Max only matters for ids below -65793.
                    col = Math.Max(0, Id + 1 + 256 + 65536);
                }
                ToDWGElements(output, col, layer);
            }

            /// <summary>
            /// Each subclass appends its own DWG elements using the given color and layer.
            /// </summary>
            public abstract void ToDWGElements(List<DWGElement> output, int col, int layer);

        }
        #endregion

        #region XpsText
        /// <summary>
        /// One run of glyphs, already positioned in page space with Y negated.
        /// </summary>
        class XpsText : XpsElement
        {
            string txt;
            string fontname;

            Double2 position;
            float rotation;
            float scale;

            Text.Alignment align;
            bool bold = false;
            bool italic = false;
            bool underline = false;


            /// <summary>
            /// The color argument becomes the base strokeColor, which the idColoring overload uses
            /// as the default col.
            /// </summary>
            public XpsText(Double2 pos, float rotation, float scale, Text.Alignment align, int color, string fontname, bool bold, bool italic, bool underline, string txt)
                : base(color)
            {
                this.fontname = fontname;
                this.bold = bold;
                this.italic = italic;
                this.underline = underline;
                this.txt = txt;
                position = pos;
                this.rotation = rotation;
                this.scale = scale;
                this.align = align;
            }

            /// <summary>
            /// Uses col instead of the stored color; the style flags are set after construction
            /// because the Text constructor does not take them.
            /// </summary>
            public override void ToDWGElements(List<DWGElement> output, int col, int layer)
            {
                var el = new Text(position, rotation, scale, align, col, txt, layer, fontname);
                el.bold = bold;
                el.italic = italic;
                el.underline = underline;
                output.Add(el);
            }

        }
        #endregion

        #region XpsEllipticArc

        /// <summary>
        /// Elliptical arc segment of a path, described by its center, radii, major-axis angle and
        /// start/end angles in radians.
        /// </summary>
        class XpsEllipticArc : XpsElement
        {
            public Double2 center;
            public double majorrad;
            public double minorrad;
            public double majorangle;
            public double startangle;
            public double endangle;
            public bool clockwise;

            
            /// <summary>
            /// Takes the current point and the displacement to the end point in XPS coordinates; Y
            /// is negated on entry and negated back for the center.
            /// </summary>
            public XpsEllipticArc(Double2 startpoint, Double2 radii, double rotation, bool isLarge, bool isClockwise, Double2 displacement, int col)
                : base(col)
            {
                startpoint.Y *= -1;
                displacement.Y *= -1;
                majorangle = rotation * Math.PI / 180.0;
                clockwise = isClockwise;
                /// Algorithm from SVG specifications
                /// http://www.w3.org/TR/SVG/implnote.html#ArcCalculations

                Double2 relpoint = displacement.XY;
                // Rotates into the ellipse's own frame. Halving by the radii measures the chord
                // against the ellipse diameter.
                relpoint.Rotate(-majorangle);

                relpoint.X /=  2.0 *  radii.X;
                relpoint.Y /=  2.0 *  radii.Y;
                // Clamping keeps the Atan2/Asin inputs in range when the radii are too small to
                // reach the end point. The radii themselves stay as given.
                if (relpoint.X > 1) relpoint.X = 1;
                if (relpoint.X < -1) relpoint.X = -1;
                if (relpoint.Y > 1) relpoint.Y = 1;
                if (relpoint.Y < -1) relpoint.Y = -1;

                // theta is the direction from the start toward the end in the ellipse frame;
                // thetac is half the angle the chord subtends. Example: radii (1,1) and
                // displacement (2,0) give relpoint (1,0), theta −π/2 and thetac π/2.
                var theta = Math.Atan2(-relpoint.X, relpoint.Y);
                var thetac = Math.Asin(Math.Min(1.0, relpoint.Length()));
                // The large arc takes the complementary sweep. In the example, the small arc gives
                // start −π and end 0.
                if (isLarge)
                {
                    startangle = theta - Math.PI + thetac;
                    endangle = theta + Math.PI - thetac;
                }
                else
                {
                    startangle = theta - thetac;
                    endangle = theta + thetac;
                }
                majorrad = radii.X;
                minorrad = radii.Y;

                // The start point's offset from the center at startangle; the example gives
                // (−1,0), so the center lies one unit right of the start, midway along the chord.
                Double2 p = new Double2(radii.X * Math.Cos(startangle), radii.Y * Math.Sin(startangle));
                p.Rotate(majorangle);

                center = startpoint - p;
                center.Y *= -1;
            }

            void swap<T>(ref T a, ref T b)
            {
                T t = a;
                a = b;
                b = t;
            }

            /// <summary>
            /// Samples the arc into vertices. With skipfirst the start point is left out because
            /// the path already holds it as its current position.
            /// </summary>
            public void AddToPolygon(List<Double2> vertices, bool skipfirst)
            {
                var angle = startangle;
                var endangle = this.endangle;

                // Mirrors the angles about π to match the sign convention of the vertex formula
                // below. A clockwise arc gets a full turn added to its end so the sweep runs the
                // other way.
                angle = Math.PI - angle;
                endangle = Math.PI - endangle;
                if (clockwise) endangle += 2 * Math.PI;

                var ax = Math.Cos(angle) * majorrad;
                var ay = Math.Sin(angle) * minorrad;
                var sina = Math.Sin(majorangle);
                var cosa = Math.Cos(majorangle);
                Double2 v;
                v.X = -(cosa * ax + sina * ay);
                v.Y = -(cosa * ay - sina * ax);
                // Steps of 0.15 rad toward the end angle. Example: a sweep of π needs 21 steps, so
                // 21 vertices are added when skipfirst is true.
                var dir = Math.Sign(endangle - angle);
                var maxangle = 0.15 * dir;
                // Ends once the remaining angle changes sign; the step that overshoots is snapped
                // to endangle so the exact end point is always emitted.
                while (dir == Math.Sign(endangle - angle))
                {
                    if (!skipfirst) vertices.Add(center + v);
                    skipfirst = true;

                    angle += maxangle;
                    if (dir != Math.Sign(endangle - angle)) angle = endangle;
                    ax = Math.Cos(angle) * majorrad;
                    ay = Math.Sin(angle) * minorrad;
                    v.X = -(cosa * ax + sina * ay);
                    v.Y = -(cosa * ay - sina * ax);
                    vertices.Add(center + v);
                }
            }

            /// <summary>
            /// Swaps the angles for clockwise arcs so EllipticArc always gets them in one
            /// direction.
            /// </summary>
            public override void ToDWGElements(List<DWGElement> output, int col, int layer)
            {
                double sa = startangle;
                double ea = endangle;

                if (clockwise)
                {
                    sa = endangle;
                    ea = startangle;
                }

                output.Add(new Elements.EllipticArc(center, majorangle, majorrad, minorrad, sa, ea, col, layer));
            }
        }
        #endregion

        #region XpsPath
        /// <summary>
        /// Geometry of one XPS Path: polygons parsed from the Data string, mapped to page space,
        /// clipped by the parent transform, and optionally textured.
        /// </summary>
        public class XpsPath : XpsElement
        {
            private int? StrokeColor;
            private int? FillColor;
            public double? StrokeWidth;

            byte[] TextureFile;

            /// <summary>
            /// Each inner list is one subpath, or after box clipping a list of segment endpoint
            /// pairs; coordinates are in page space with Y negated.
            /// </summary>
            internal List<List<Double2>> polygons = new List<List<Double2>>();
            /// <summary>
            /// One UV per vertex of polygons[0]; filled only for textured paths clipped by a
            /// polygon.
            /// </summary>
            internal List<Double2> UV = new List<Double2>(); // UV for texture  

            /// <summary>
            /// strokecolor is nullable and the base color falls back to 0. parent must not be null,
            /// because every vertex goes through it.
            /// </summary>
            public XpsPath(int? strokecolor, int? fillcolor, double? strokewidth, byte[] texturefile, string data, RenderTransform parent)
                : base(strokecolor.HasValue ? strokecolor.Value : 0)
            {
                this.StrokeColor = strokecolor;
                this.FillColor = fillcolor;
                this.TextureFile = texturefile;
                this.StrokeWidth = strokewidth;

                // These letters split the Data string. Text between two markers is the argument
                // list of the earlier letter.
                char[] markers = new char[] { 'M', 'm', 'l', 'L', 'v', 'V', 'h', 'H', 'a', 'A', 'z', 'Z', 'c', 'C' };

                // The first character is taken as the first command, so data must start with a
                // letter such as M.
                char prev = data[0];
                char cur = '\0';
                int curpos = 1;
                Double2 pos = new Double2();
                List<Double2> coords = null;

                do
                {
                    // Finds the next command letter; when none is left, the rest of the string
                    // belongs to the current command and the loop stops after it.
                    int spos = data.IndexOfAny(markers, curpos);
                    string substring;
                    if (spos == -1)
                    {
                        substring = data.Substring(curpos);
                        cur = '\0';
                    }
                    else
                    {
                        substring = data.Substring(curpos, spos - curpos);
                        cur = data[spos];
                    }

                    // Dispatches on prev, whose arguments were just cut out. H, V, L, Z and A
                    // append to coords, so they need an earlier M.
                    switch (prev)
                    {
                        case 'M':
                        case 'm':
                            // Absolute M starts from the origin and relative m adds to the current
                            // point. The pair is split at its first comma, so it must be written
                            // as x,y.
                            if (prev == 'M')
                                pos = Double2.Zero;

                            pos += new Double2(
                                double.Parse(substring.Substring(0, substring.IndexOf(',')), CultureInfo.InvariantCulture),
                                double.Parse(substring.Substring((substring.IndexOf(',') + 1)), CultureInfo.InvariantCulture));

                            // Starting a new subpath stores the previous one only if it has at
                            // least two points; a lone move is dropped.
                            if (coords != null && coords.Count > 1)
                                polygons.Add(coords);

                            coords = new List<Double2>();
                            coords.Add(pos);
                            break;
                        // Closes the subpath by going back to its first point and appending it
                        // again, so the closing edge appears as a real segment.
                        case 'z':
                        case 'Z':
                            pos = coords[0];
                            coords.Add(pos);
                            break;
                        case 'h':
                        case 'H':
                            // Absolute H/V replace one coordinate and relative h/v add to it; the
                            // other coordinate is kept.
                            pos.X = (prev == 'h' ? pos.X : 0) + double.Parse(substring, CultureInfo.InvariantCulture);
                            coords.Add(pos);
                            break;
                        case 'v':
                        case 'V':
                            pos.Y = (prev == 'v' ? pos.Y : 0) + double.Parse(substring, CultureInfo.InvariantCulture);
                            coords.Add(pos);
                            break;
                        case 'L':
                        case 'l':
                            // One L may carry several coordinate pairs, each appended in turn;
                            // relative l chains each pair from the previous point.
                            string[] parts = substring.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            for (int i = 0; i < parts.Length; i += 2)
                            {
                                double tx = double.Parse(parts[i], CultureInfo.InvariantCulture);
                                double ty = double.Parse(parts[i + 1], CultureInfo.InvariantCulture);
                                pos = prev == 'l' ? pos + new Double2(tx, ty) : new Double2(tx, ty);
                                coords.Add(pos);
                            }
                            break;

                        case 'a':
                        case 'A':
                            // Seven numbers: radii, rotation in degrees, the large-arc flag, the
                            // sweep flag and the end point, which is absolute for A and relative
                            // for a.
                            string[] subs = substring.Split(new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                            Double2 radius = new Double2(
                                double.Parse(subs[0], CultureInfo.InvariantCulture),
                                double.Parse(subs[1], CultureInfo.InvariantCulture));

                            // A zero radius becomes 0.0001 of the other, so a flat ellipse still
                            // has two usable radii.
                            if (radius.X == 0)
                                radius.X = radius.Y * 0.0001;
                            if (radius.Y == 0)
                                radius.Y = radius.X * 0.0001;


                            // Only the exact text "1" counts as set for either flag.
                            double rotation = double.Parse(subs[2], CultureInfo.InvariantCulture);
                            bool islarge = subs[3] == "1";
                            bool isclockwise = subs[4] == "1";
                            Double2 displacement = new Double2(
                                double.Parse(subs[5], CultureInfo.InvariantCulture),
                                double.Parse(subs[6], CultureInfo.InvariantCulture));
                            // Absolute end points are turned into a displacement because
                            // XpsEllipticArc works from the start point plus an offset.
                            if (prev == 'A')
                                displacement -= pos;

                            // Both radii stay zero only when both were zero in the data; the
                            // segment then just moves the current point without adding vertices.
                            if (radius.X == 0 && radius.Y == 0)
                            {
                                pos += displacement;
                                break;
                            }
                                

                            // pos is the current point before the move; the arc is sampled
                            // straight into coords, after its existing start point.
                            var arc = new XpsEllipticArc(pos.XY, radius,
                                rotation, islarge, isclockwise, displacement, strokeColor);
                            pos += displacement;

                            arc.AddToPolygon(coords, true);
                            break;
                    }

                    // Continues just past the marker. When spos is -1, cur is '\0' and the loop
                    // ends before this position is used.
                    curpos = spos + 1;
                    if (cur != ' ')
                        prev = cur;

                } while (cur != '\0');

                // Stores the last subpath, under the same two-point rule as a new M.
                if (coords != null && coords.Count > 1)
                    polygons.Add(coords);

                Double2 pt;
                // Maps every vertex through the parent transform and negates Y, so stored polygons
                // share the page orientation of clipbox and clipPath.
                foreach (List<Double2> pathnode in polygons)
                {
                    for (int i = 0; i < pathnode.Count; i++)
                    {
                        pt = parent.TransformCoordinate(pathnode[i]);
                        pathnode[i] = new Double2(pt.X, -pt.Y);
                    }
                }

                // Box clipping wins over polygon clipping when both could apply.
                if (parent.clipbox != null)
                {
                    // The box is grown by one unit on each side, so geometry on or just outside
                    // the clip edge is kept.
                    var clipbox = new AABS(new Double2(parent.clipbox.Min.X - 1.0, parent.clipbox.Min.Y - 1.0), new Double2(parent.clipbox.Max.X + 1.0, parent.clipbox.Max.Y + 1.0));
                    // Exception being made for textures because
                    // we need to know everything else in order to compute 
                    // the UV coordinates
                    if (texturefile != null)
                    {
                        // Textured paths are kept or dropped whole: any subpath with at least one
                        // vertex inside survives unclipped, so the texture mapping still sees its
                        // full shape.
                        polygons = polygons.Where(x => x.Any(y => clipbox.Contains(y))).ToList();        
                    }
                    else
                    {
                        // Subpaths fully inside stay as they are. The others are replaced by the
                        // clipped segment pairs from AABSClipPolygon, no longer a closed ring.
                        for (int i = 0; i < polygons.Count; i++)
                                if (!polygons[i].All((x) => clipbox.Contains(x)))
                                    polygons[i] = AABSClipPolygon(polygons[i], clipbox);
                    }
                }
                else if (parent.clipPath != null)
                {
                    // The first subpath's vertices 3, 2 and 0 are used as the image
                    // parallelogram's corners. Its first four vertices must exist.
                    if (texturefile != null)
                    {
                        // p is the texture origin; t1 and t0 are the edges toward vertex 2 and
                        // vertex 0.
                        Double2 p = polygons[0][3];
                        Double2 t1 = polygons[0][2] - p;
                        Double2 t0 = polygons[0][0] - p;
                        Double2 v0 = new Double2(t0.Y, -t0.X);
                        Double2 v1 = new Double2(-t1.Y, t1.X);
                        // u and v form the dual basis of (t1, t0). Vertex 3 maps to (0,0), vertex
                        // 2 to (1,0) and vertex 0 to (0,1).
                        double invx = 1.0 / (t1.X * t0.Y - t0.X * t1.Y);
                        Double2 u = v0 * invx;
                        Double2 v = v1 * invx;
                        List<Double2> polytriangles = new List<Double2>();
                        // The clipped pieces are concatenated into one vertex list that replaces
                        // the first subpath; the other subpaths are left as they were.
                        foreach (var pnt in ClipperWrapper2.ClipMesh(polygons, parent.clipPath, 10000f)) 
                            polytriangles.AddRange(pnt);
                        polygons[0] = polytriangles;

                        // Each clipped vertex gets its UV from the same basis, so the texture
                        // stays fixed while its outline is cut.
                        for (int i = 0; i < polytriangles.Count; i++)
                        {
                            double cu = u.X * (polytriangles[i] - p).X + u.Y * (polytriangles[i] - p).Y;
                            double cv = v.X * (polytriangles[i] - p).X + v.Y * (polytriangles[i] - p).Y;
                            Double2 np = new Double2(cu, cv);
                            UV.Add(np);
                        }
                    }
                    else
                    {
                        // Stroked paths are clipped as open lines; unstroked paths are clipped as
                        // filled areas.
                        var ps = StrokeWidth.HasValue ? ClipLine(polygons, parent.clipPath) : ClipperWrapper2.ClipMesh(polygons, parent.clipPath, 10000f);
                        if (ps.Count == 0)
                            polygons.Clear();
                        polygons = ps;
                    }
                }
            }

            /// <summary>
            /// Emits one Mesh per path and nothing when clipping left no polygons. Colors come from
            /// the path's own stroke and fill values.
            /// </summary>
            public override void ToDWGElements(List<DWGElement> output, int col, int layer)
            {                
                if (this.polygons.Count > 0)
                {
                    List<IntersectingContour> intersectingcontours = new List<IntersectingContour>();
                    // Grouping by overlapping boxes is done only for filled paths, so separate
                    // filled shapes are passed to AddEvenOddPolygons as separate even-odd sets.
                    if (FillColor.HasValue)
                    {
                        intersectingcontours = GetIntersectingContours(polygons);
                    }

                    // A path with only a stroke uses the stroke color as its fill color too.
                    int fillcol = FillColor.HasValue ? FillColor.Value : 0;
                    if (StrokeColor.HasValue && !FillColor.HasValue)
                        fillcol = StrokeColor.Value;

                    // A missing stroke width becomes 0. The texture bytes may be null.
                    var mesh = new Elements.Mesh(
                        StrokeColor.HasValue ? StrokeColor.Value : 0, 
                        fillcol, 
                        StrokeWidth.HasValue ? StrokeWidth.Value : 0,
                        layer,
                        TextureFile);

                    // UV is set only when the textured polygon-clip branch filled it.
                    if (UV.Count > 0)
                        mesh.UV = UV;

                    if ( intersectingcontours.Count > 0 ) {
                        for (int i = 0; i < intersectingcontours.Count; i++)
                        {
                            // The second flag is false only for fill-only paths; the third is true
                            // whenever a fill is present.
                            mesh.AddEvenOddPolygons(intersectingcontours[i].contours, StrokeColor.HasValue || (!StrokeColor.HasValue && !FillColor.HasValue), FillColor.HasValue);
                        }
                    }
                    else
                    {
                        mesh.AddEvenOddPolygons(polygons, StrokeColor.HasValue || (!StrokeColor.HasValue && !FillColor.HasValue), FillColor.HasValue);
                    }

                    output.Add(mesh);
                }
            }

            /// <summary>
            /// A group of contours whose bounding boxes overlap, with aabs growing to cover every
            /// member.
            /// </summary>
            class IntersectingContour
            {
                public List<List<Double2>> contours = new List<List<Double2>>();
                public AABS aabs = new AABS();

                public IntersectingContour(AABS aabs, List<Double2> contour)
                {
                    this.aabs = aabs;
                    contours.Add(contour);
                }
            }

            /// <summary>
            /// Greedy single pass: a contour joins every existing group whose box it touches and
            /// widens it. Example: with A, C disjoint and B touching both, order A, C, B makes two
            /// groups that both receive B.
            /// </summary>
            private List<IntersectingContour> GetIntersectingContours(List<List<Double2>> polygonslist)
            {
                List<AABS> AABSs = new List<AABS>();
                // Boxes come from the polygons field while the contours come from the argument;
                // the only caller passes the same list.
                for (int cont = 0; cont < polygons.Count; cont++)
                {
                    AABS aabs = new AABS();
                    foreach (var point in polygons[cont])
                        aabs.Update(point);
                    AABSs.Add(aabs);
                }

                List<IntersectingContour> contours = new List<IntersectingContour>();
                for (int i = 0; i < AABSs.Count; i++)
                {
                    bool foundcontour = false;
                    for (int j = 0; j < contours.Count; j++)
                    {
                        // Groups are never merged, so a contour that bridges two groups is added
                        // to each of them.
                        if (AABSs[i].Intersects(contours[j].aabs))
                        {
                            foundcontour = true;
                            contours[j].aabs.Update(AABSs[i].Min);
                            contours[j].aabs.Update(AABSs[i].Max);
                            contours[j].contours.Add(polygonslist[i]);
                        }
                    }

                    if (!foundcontour)
                    {
                        contours.Add(new IntersectingContour(AABSs[i], polygonslist[i]));
                    }
                }

                return contours;
            }

            /// <summary>
            /// Union box over every vertex of every subpath, in page coordinates.
            /// </summary>
            public AABS GetBoundingBox()
            {
                AABS aabs = new AABS();
                foreach (List<Double2> polygon in polygons)
                {
                    foreach (Double2 vertex in polygon)
                    {
                        aabs.Update(vertex);
                    }
                }
                return aabs;
            }

            /// <summary>
            /// Clips each open subpath against a clip region expanded outward first. Pieces from
            /// all subpaths are returned in one flat list.
            /// </summary>
            List<List<Double2>> ClipLine(List<List<Double2>> polygon, List<List<Double2>> clipPath)
            {
                // The outset is 0.002 plus 60% of the stroke width; a width of 1 gives 0.602, so
                // strokes along the clip edge are not cut off.
                double offset = 0.002;
                if (StrokeWidth.HasValue) offset += StrokeWidth.Value * 0.6;
                clipPath = ClipperWrapper2.OffsetPath(clipPath, offset, 10000f);
                List<List<Double2>> tmp = new List<List<Double2>>();
                foreach (List<Double2> pl in polygon)
                {
                    tmp.AddRange(ClipperWrapper2.ClipLines(pl, clipPath, 10000f));
                }
                return tmp;
            }

            /// <summary>
            /// Clips each edge i→i+1 with Cohen–Sutherland. A kept edge adds its two endpoints, so
            /// shared vertices repeat. The closing edge is included only when the last vertex
            /// repeats the first, as Z produces.
            /// </summary>
            List<Double2> AABSClipPolygon(List<Double2> polygon, AABS clipbox)
            {
                // Bits: 1 left of Min.X, 2 right of Max.X, 4 below Min.Y, 8 above Max.Y; 0 means
                // inside.
                Func<double, double, AABS, int> outcode = (double x, double y, AABS box) => {
                    int code = 0;

                    if (x < box.Min.X) code |= 1;
                    else if (x > box.Max.X) code |= 2;

                    if (y < box.Min.Y) code |= 4;
                    else if (y > box.Max.Y) code |= 8;

                    return code;
                };

                var newpolygon = new List<Double2>();
                for (int i = 0; i < polygon.Count-1; i++)
                {
                    Double2 p0 = polygon[i];
                    Double2 p1 = polygon[i+1];
                    double x0 = p0.X; 
                    double x1 = p1.X;
                    double y0 = p0.Y; 
                    double y1 = p1.Y;
                    int c0 = outcode(x0, y0, clipbox);
                    int c1 = outcode(x1, y1, clipbox);
                    bool accept = false;

                    while (true)
                    {
                        // Both inside: keep the edge. A shared outside bit: both ends are past the
                        // same side, so drop the edge.
                        if ((c0 | c1) == 0) // Trivial accept
                        {
                            accept = true;
                            break;
                        }
                        else if ((c0 & c1) > 0) // Trivial reject
                        {
                            break;
                        }
                        else
                        {
                            double x = 0, y = 0;
                            // Moves the outside endpoint onto the boundary it crosses, then
                            // recomputes its outcode. Example: box (0,0)-(10,10) and edge
                            // (5,5)-(15,5) give c1 = 2, so the end moves to (10,5) and the edge is
                            // kept.
                            int cpick = c0 > 0 ? c0 : c1;

                            if ( (cpick & 8) > 0)
                            {
                                x = x0 + (x1 - x0) * (clipbox.Max.Y - y0) / (y1 - y0); 
                                y = clipbox.Max.Y; 
                            }
                            else if ( (cpick & 4) > 0)
                            {
                                x = x0 + (x1 - x0) * (clipbox.Min.Y - y0) / (y1 - y0);
                                y = clipbox.Min.Y; 
                            }
                            else if ((cpick & 2) > 0)
                            {
                                y = y0 + (y1 - y0) * (clipbox.Max.X - x0) / (x1 - x0);
                                x = clipbox.Max.X; 
                            }
                            else if ((cpick & 1) > 0)
                            {
                                y = y0 + (y1 - y0) * ( (clipbox.Min.X - x0) / (x1 - x0));
                                x = clipbox.Min.X; 
                            }

                            if (cpick == c0)
                            {
                                x0 = x;
                                y0 = y;
                                c0 = outcode(x0, y0, clipbox);
                            }
                            else
                            {
                                x1 = x;
                                y1 = y;
                                c1 = outcode(x1, y1, clipbox);
                            }
                        }
                    }
                    if (accept)
                    {
                        newpolygon.Add(new Double2(x0, y0));            
                        newpolygon.Add(new Double2(x1, y1));        
                    }
                }
                return newpolygon;
            }



        }

        #endregion

        #region Parse element

        /// <summary>
        /// Returns the elements for one XML node and its subtree. Unknown element names give an
        /// empty list. A node's transform and rendition sync are passed to its children only.
        /// </summary>
        internal static List<XpsElement> ParseElement(System.Xml.Linq.XElement xelement,
            RenderTransform parent,
            DWFxParser.GraphicsExtensions2D extensions,
            DWFxParser.ObjectDefinitions definitions,
            DWFxParser.GraphicsDictionary resources,
            Dictionary<string, FontReference> fonts,
            string basePath = null,
            RenditionSyncElement renditionSync = null,
            string packageDir = null
            )
        {


            // Nodes without a Name use the empty string as their lookup key.
            string pageString = xelement.Attribute("Name") != null ? xelement.Attribute("Name").Value : "";

            object outel;
            // A matching rendition sync entry replaces the inherited one for this node and its
            // children.
            if (extensions.fpageNameLookup.TryGetValue(pageString, out outel) && outel is RenditionSyncElement)
            {
                renditionSync = (RenditionSyncElement)outel;
                if (renditionSync.StartPoint != null)
                {
                    // The start point is given as x,y in the node's parent space. It is
                    // transformed and then flipped against PageHeight, not negated like path
                    // coordinates.
                    string[] s = renditionSync.StartPoint.Split(',');
                    Double2 startpoint = new Double2(double.Parse(s[0], CultureInfo.InvariantCulture), double.Parse(s[1], CultureInfo.InvariantCulture));
                    renditionSync.StartPointTransformed = parent.TransformCoordinate(startpoint);
                    renditionSync.StartPointTransformed.Y = extensions.PageHeight - renditionSync.StartPointTransformed.Y;
                }
            }

            List<XpsElement> parsedElement = new List<XpsElement>();
            switch (xelement.Name.LocalName)
            {
                // RenderPaths lives on the shared extensions object, so each Canvas visited
                // overwrites it; it is true only for names ending in "_1".
                case "Canvas":
                    if (pageString.Length > 0 && pageString.EndsWith("_1"))
                        extensions.RenderPaths = true;
                    else
                        extensions.RenderPaths = false;

                    string clip = xelement.Attribute("Clip") == null ? null : xelement.Attribute("Clip").Value;
                    string renderTransform = xelement.Attribute("RenderTransform") == null ? null : xelement.Attribute("RenderTransform").Value;
                    // A Canvas without Clip or RenderTransform passes the parent through,
                    // including its clip region.
                    if (clip != null || renderTransform != null)
                        parent = new RenderTransform(renderTransform, clip, parent);

                    // Children see the composed transform and the current rendition sync.
                    foreach (var element in xelement.Elements())
                        parsedElement.AddRange(ParseElement(element, parent, extensions, definitions, resources, fonts, basePath, renditionSync, packageDir));
                    break;                
                case "Path":

                    // Colors stay null when an attribute is missing, which XpsPath and its Mesh
                    // handle as no stroke or no fill.
                    int? strokecolor = null, fillcolor = null;
                    double? strokewidth = null;
                    var fillxelement = xelement.Attribute("Fill");
                    XElement xelementpathfill = null;
                    // The Path.Fill child element is used only when there is no Fill attribute.
                    if (xelement.HasElements) {
                        foreach (XElement el in xelement.Elements()) {
                            if (el.Name.LocalName == "Path.Fill") {
                                xelementpathfill = el;
                            }
                        }
                    }

                    var strokexelement = xelement.Attribute("Stroke");
                    var data = xelement.Attribute("Data");
                    var strokethickness = xelement.Attribute("StrokeThickness");
                    GraphicsDictionary.Resource fillimage=null;

                    if (fillxelement != null)
                    {
                        // A plain color is "#" plus hex digits, parsed after the first character
                        // as one integer.
                        if (!fillxelement.Value.StartsWith("{"))
                        {
                            fillcolor = int.Parse(fillxelement.Value.Substring(1),
                                System.Globalization.NumberStyles.AllowHexSpecifier);
                        }
                        else if (fillxelement.Value.StartsWith("{StaticResource "))
                        {
                            // The key is the text between "{StaticResource " and "}"; an unknown
                            // key leaves the path without fill or texture.
                            string key = fillxelement.Value.Replace("{StaticResource ", "").Replace("}", "");
                            if (!resources.Resources.TryGetValue(key, out fillimage))
                            {
                                fillimage = null;
                            }
                            else
                            {
                                fillcolor = 16777215; //COLOR.WHITE
                                // Image bytes are read once and kept on the shared resource
                                // object, so later paths using the same key reuse them.
                                if (fillimage.Data == null && System.IO.File.Exists(fillimage.Path))
                                {
                                    fillimage.Data = System.IO.File.ReadAllBytes(fillimage.Path);
                                }
                                // Data under 10 bytes is discarded and the path keeps only the
                                // fill color.
                                if (fillimage.Data != null && fillimage.Data.Length < 10) fillimage.Data = null;
                            }
                        }
                    }
                    else if (xelementpathfill != null)
                    {

                        // The first ImageBrush with an ImageSource is used; its path is resolved
                        // against the package and the part's base path.
                        foreach (XElement fills in xelementpathfill.Elements())
                        {
                            if (fills.Name.LocalName == "ImageBrush" && fills.Attribute("ImageSource") != null)
                            {
                                fillcolor = 16777215; //COLOR.WHITE

                                fillimage = new GraphicsDictionary.Resource();
                                // A new resource is built for each path here, so this file is read
                                // again for every path that uses it.
                                fillimage.Path = DWFxParser.PartPath(packageDir, basePath, fills.Attribute("ImageSource").Value);
                                if (fillimage.Data == null && System.IO.File.Exists(fillimage.Path))
                                {
                                    fillimage.Data = System.IO.File.ReadAllBytes(fillimage.Path);
                                }
                                // Both branches leave the loop; only data under 10 bytes is
                                // cleared first.
                                if (fillimage.Data == null || fillimage.Data.Length >= 10)
                                    break;
                                fillimage.Data = null;
                                break;
                            }
                        }
                    }



                    // Stroke color uses the same "#" hex form as Fill.
                    if (strokexelement != null)
                        strokecolor = int.Parse(strokexelement.Value.Substring(1),
                            System.Globalization.NumberStyles.AllowHexSpecifier);
                    // Width is kept only when there is a stroke color, and is scaled into page
                    // units. Example: thickness 0.5 with Scale 2 gives 1.0.
                    if (strokethickness != null && strokecolor != null)
                        strokewidth = double.Parse(strokethickness.Value, CultureInfo.InvariantCulture) * parent.Scale();

                    // Paths without Data, or whose Data refers to a resource, produce nothing.
                    if (data == null || data.Value.StartsWith("{"))
                        break;

                    parsedElement.Add(
                        new XpsPath(strokecolor, fillcolor, strokewidth, fillimage != null ? fillimage.Data : null, data.Value, parent)
                    );
                    // The list holds only this path, so index 0 is the element just added.
                    ParseProperties(parsedElement[0], pageString, extensions, definitions);

                    break;
                // UnicodeString, FontUri, FontRenderingEmSize, OriginX and OriginY are read
                // without null checks, so a Glyphs element must carry all of them.
                case "Glyphs":

                    float rotation = 0.0F;

                    string txt = xelement.Attribute("UnicodeString").Value;
                    int col = 0;
                    // Only "#" hex fills set the color; anything else leaves 0.
                    var fill_attribute = xelement.Attribute("Fill");
                    if (fill_attribute != null)
                        if (fill_attribute.Value.StartsWith("#"))
                            col = int.Parse(fill_attribute.Value.Substring(1), System.Globalization.NumberStyles.AllowHexSpecifier);
                    string fontname = null;
                    // The font is matched by the file name of the URI; with no registered font
                    // that name itself is used as the font name.
                    string fonturi = Path.GetFileName(xelement.Attribute("FontUri").Value);
                    if (!string.IsNullOrEmpty(fonturi))
                    {
                        fontname = fonts.ContainsKey(fonturi) ? fonts[fonturi].FamilyName : fonturi;

                    }


                    float scale = 0.869F; // Pixel to point multiplier
                    // Example: an em size of 10 gives 8.69 before scaling, and 17.38 after a
                    // minimum scale of 2.
                    scale *= float.Parse(xelement.Attribute("FontRenderingEmSize").Value, CultureInfo.InvariantCulture);
                    Double2 origin = new Double2(
                        float.Parse(xelement.Attribute("OriginX").Value, CultureInfo.InvariantCulture),
                        float.Parse(xelement.Attribute("OriginY").Value, CultureInfo.InvariantCulture));

                    // The glyph's own RenderTransform is composed onto the parent without a clip;
                    // without one the parent is used directly.
                    RenderTransform renderTransform2 = xelement.Attribute("RenderTransform") == null ? parent : new RenderTransform(xelement.Attribute("RenderTransform").Value, null, parent);

                    origin = renderTransform2.TransformCoordinate(origin);
                    rotation = (float)renderTransform2.Rotation();
                    // The minimum of the two axis scales keeps text from growing under non-uniform
                    // scaling.
                    scale *= (float)renderTransform2.MinimumScale();

                    Text.Alignment align = Text.Alignment.Left;
                    bool bold = false;
                    bool italic = false;
                    bool underline = false;
                    // Alignment and style come from the rendition sync entry; any value other than
                    // Right or Center means left.
                    if (renditionSync != null)
                    {
                        switch (renditionSync.Text_HAlign)
                        {
                            case "Right": align = Text.Alignment.Right; break;
                            case "Center": align = Text.Alignment.Center; break;
                            default: align = Text.Alignment.Left; break;
                        }
                        bold = renditionSync.Bold;
                        italic = renditionSync.Italic;
                        underline = renditionSync.Underline;

                        // The sync start point replaces the glyph origin when present. The
                        // negation below then also applies to it.
                        if (renditionSync.StartPoint != null)
                        {
                            origin = renditionSync.StartPointTransformed;
                        }
                    }
                    // Only the exact values "ItalicSimulation" and "BoldSimulation" are
                    // recognized.
                    if (xelement.Attribute("StyleSimulations") != null && xelement.Attribute("StyleSimulations").Value == "ItalicSimulation")
                        italic = true;
                    if (xelement.Attribute("StyleSimulations") != null && xelement.Attribute("StyleSimulations").Value == "BoldSimulation")
                        bold = true;
                    // Negates Y so text uses the same orientation as path vertices.
                    origin.Y *= -1;

                    parsedElement.Add(new XpsText(origin,
                        rotation,
                        scale, // Font size in points
                        align,
                        col,
                        fontname,
                        bold,
                        italic,
                        underline,
                        txt));

                    // As with paths, the list holds only this text element.
                    ParseProperties(parsedElement[0], pageString, extensions, definitions);
                    break;
            }

            return parsedElement;
        }
        #endregion


        /// <summary>
        /// Resets Id to -1 and Guid to empty, then fills them from the instance properties of the
        /// object element registered under the page name.
        /// </summary>
        internal static void ParseProperties(XpsElement xps, string fpageName, DWFxParser.GraphicsExtensions2D extensions, DWFxParser.ObjectDefinitions definitions)
        {
            // Set default values
            xps.Id = -1;
            xps.Guid = "";

            // Needs definitions, a lookup entry for the name, and an entry that is an
            // ObjectElement; otherwise the defaults stay.
            if (definitions != null && extensions.fpageNameLookup.ContainsKey(fpageName))
            {
                var element = extensions.fpageNameLookup[fpageName] as DWFxParser.GraphicsExtensions2D.ObjectElement;
                if (element != null)
                {
                    if (definitions.InstanceProperties.ContainsKey(element.Name))
                    {
                        var props = definitions.InstanceProperties[element.Name];
                        if (props.ContainsKey("Id"))
                        {
                            // Id is parsed with the current culture and throws on text that is not
                            // an integer.
                            xps.Id = int.Parse(props["Id"]);
                        }
                        if (props.ContainsKey("Guid"))
                        {
                            xps.Guid = props["Guid"];
                        }
                    }
                }
            }

        }
    }
}
