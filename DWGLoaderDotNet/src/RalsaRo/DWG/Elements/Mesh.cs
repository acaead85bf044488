/*
 * Holds a 2D mesh as one shared vertex list plus index lists: Triangles holds vertex indices three
 * per filled triangle, and Lines holds them two per outline segment. A mesh is filled by Parse
 * from a token record, by AddPolygon or AddEvenOddPolygons appending geometry, or by ReadXml from
 * comma-separated attributes. Polygons are triangulated through Mesher2D or Mesher2DLibTess, whose
 * indices are local to the input, so each caller offsets or remaps them to positions in Vertices
 * before appending. Translate and Scale change vertices in place, which keeps every stored index
 * valid.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using RalsaRo.Geometry2D;
using RalsaRo;

namespace RalsaRo.DWG.Elements
{
    public class Mesh : DWGElement
    {
        public List<Double2> Vertices = new List<Double2>();
        public List<int> Triangles = new List<int>();
        /// <summary>
        /// Read in pairs by consumers; AddLines emits one point per entry, so an odd count leaves a
        /// trailing unpaired point.
        /// </summary>
        public List<int> Lines = new List<int>();
        public int FillRGB;
        /// <summary>
        /// Optional. UV is written and read only when this is non-null.
        /// </summary>
        public byte[] TextureFile;
        public List<Double2> UV = new List<Double2>();
        public double LineWidth;
        /// <summary>
        /// Written as linecap="0" only when false, and ReadXml sets it false whenever the attribute
        /// exists, whatever its value.
        /// </summary>
        public bool linecap = true;  //legacy care

        /// <summary>
        /// The base rgb field serves as the outline colour, and FillRGB as the fill colour.
        /// </summary>
        public Mesh(int linecol, int fillcol, double linewidth, int layer, byte[] tex = null)
        {
            rgb = linecol;
            FillRGB = fillcol;
            LineWidth = linewidth;
            layerid = layer;
            TextureFile = tex;
        }

        public override void Translate(Double2 offset)
        {
            for (int i = 0; i < Vertices.Count; i++)
                Vertices[i] += offset;
        }

        /// <summary>
        /// LineWidth is scaled as well so stroke thickness stays in proportion with the geometry.
        /// </summary>
        public override void Scale(double s)
        {
            for (int i = 0; i < Vertices.Count; i++)
                Vertices[i] *= s;
            LineWidth*=s;
        }

        public override void UpdateBS(AABS aabs)
        {
            foreach (var v in Vertices)
                aabs.Update(v);
        }

        /// <summary>
        /// Each Lines entry adds its vertex and one matching colour, keeping olines and colors the
        /// same length; aabs is not used.
        /// </summary>
        public override void AddLines(ref List<Double2> olines, ref List<int> colors, AABS aabs)
        {
            foreach(var l in Lines)
            {
                olines.Add(Vertices[l]);
                colors.Add(rgb);
            }
        }

        public override string ToString()
        {
            return "Mesh;" + GetStringList(Vertices) + ";" + GetStringList(Lines) + ";" + GetStringList(Triangles);
        }

        /// <summary>
        /// Token layout: [1] line colour, [2] fill colour, [3] line width, [4] layer, [5] vertex
        /// count, [6] count of index tokens, then vertex X,Y pairs from [7]. With nVert = 2 the
        /// coordinates take tokens 7 to 10 and k = 6 + 1 + 4 = 11.
        /// </summary>
        public static Mesh Parse(string[] tokens)
        {
            Mesh mesh = new Mesh(int.Parse(tokens[1]), int.Parse(tokens[2]), double.Parse(tokens[3], Globals.nfi), int.Parse(tokens[4]));
            int v = 5;
            int t = 6;

            int nVert = int.Parse(tokens[v]);
            int nTri = int.Parse(tokens[t]);

            for (int i = 0; i < nVert; i++)
                mesh.Vertices.Add(new Double2(double.Parse(tokens[v + 2 + i * 2], Globals.nfi), double.Parse(tokens[v + 3 + i * 2], Globals.nfi)));

            int j = 0;
            int k = t + 1 + nVert * 2;
            // This is for legacy reasons, as "tri" -4 marked the vertices of a polygon until the next 4 <vertices>
            
            List<List<Double2>> intriangles = new List<List<Double2>>();

            intriangles.Add(new List<Double2>());
            // j counts tokens, not triangles: each record is a size s followed by s vertex
            // indices, so "3 0 1 2" uses four of the nTri tokens.
            while (nTri > j)
            {
                int s = int.Parse(tokens[k + j++]);
                s = Math.Abs(s); //negative no longer needed, but should support to not break compatibility with imported DWGs
                if (s == 3)
                {
                    mesh.Triangles.Add(int.Parse(tokens[k + j++]));
                    mesh.Triangles.Add(int.Parse(tokens[k + j++]));
                    mesh.Triangles.Add(int.Parse(tokens[k + j++]));
                }
                else
                {
                    // The single list in intriangles is reused for each polygon record, so it must
                    // be cleared before the next one fills it.
                    intriangles[0].Clear();
                    int[] si = new int[s];
                    for (int i = 0; i < s; i++)
                    {
                        si[i] = int.Parse(tokens[k + j++]);
                        intriangles[0].Add(mesh.Vertices[si[i]]);
                    }
                    // The returned indices point into this polygon's own vertex list, so each
                    // local index i is mapped back through si[i]. For example, local 2 becomes the
                    // third mesh index read for the record.
                    int[] tinds = Mesher2DLibTess.Triangulate(intriangles, LibTessDotNet.WindingRule.EvenOdd);
                    foreach (int i in tinds)
                        mesh.Triangles.Add(si[i]);
                }
            }
            return mesh;
        }

        /// <summary>
        /// Adds a polygon to mesh
        /// </summary>
        public void AddPolygon(List<Double2> verts, bool outline, bool fill)
        {
            // Every index added below is shifted by this count, because verts are appended after
            // the existing vertices.
            int currentVertexCount = Vertices.Count;
            Vertices.AddRange(verts);
            if (outline)
            {
                // A list of n points gives n - 1 segments from consecutive points; a closing
                // segment appears only if the last point repeats the first.
                for (int i = 0; i < verts.Count - 1; i++)
                {
                    Lines.Add(i + currentVertexCount);
                    Lines.Add(i + 1 + currentVertexCount);
                }
            }

            // This runs after AddRange, so Vertices keeps the repeated point while the mesher gets
            // one point fewer, and its indices still land on the first n - 1 appended vertices. It
            // also removes the point from the caller's list. An empty list throws here.
            if(verts[verts.Count-1] == verts[0]) {  // Mesher cant handle the loop back to the starting vertex
				verts.RemoveAt (verts.Count-1);
			}
			if(fill) {
				int[] tris = new Mesher2D().CreateMesh(verts.ToArray(), false);
				
				foreach (int tri in tris)
					Triangles.Add(tri + currentVertexCount);
			}
        }

        public void AddEvenOddPolygons(List<List<Double2>> polygons, bool outline, bool fill)
        {
            // With neither outline nor fill requested, nothing is added and the input lists are
            // left unchanged.
            if (!outline && !fill)
                return;
            // remove duplicate vertices
            foreach(var p in polygons)
            {
                // Collapses only adjacent equal points and edits the caller's lists in place. A
                // last point equal to the first is kept.
                int i = 1;
                while(i < p.Count)
                {
                    if (p[i - 1] == p[i])
                        p.RemoveAt(i);
                    else
                        i++;
                }
            }
            // Lists of two points or fewer cannot be filled, so they are dropped here. With
            // outline on, they stay: they become line segments and are also passed to the
            // triangulator.
            if (!outline) // remove polylines
                polygons = polygons.Where(x => x.Count > 2).ToList();

            int currentVertexCount = Vertices.Count;
            foreach(var p in polygons)
            {
                if(outline)
                    for (int i = 0; i < p.Count-1; i++)
                    {
                        // Vertices.Count is read before p is appended, so these indices point at
                        // where p's points will land.
                        Lines.Add(Vertices.Count + i);
                        Lines.Add(Vertices.Count + i + 1);
                    }
                Vertices.AddRange(p);
            }

            if (fill)
            {
                // All polygons are triangulated together under the even-odd rule, so rings nested
                // inside others become holes. Adding currentVertexCount maps the results into
                // Vertices only as far as they follow the order in which the polygons were
                // appended above.
                var tris = Mesher2DLibTess.Triangulate(polygons, LibTessDotNet.WindingRule.EvenOdd);
                if (currentVertexCount > 0)
                    tris = Array.ConvertAll<int, int>(tris, x => x + currentVertexCount);
                Triangles.AddRange(tris);
            }
                

        }

        /// <summary>
        /// Used for the int lists. For List&lt;Double2&gt;, overload resolution prefers the
        /// non-generic overload below, so vertices and UVs get their own number format.
        /// </summary>
        private static string GetStringList<T>(List<T> list)
        {
            StringBuilder sb = new StringBuilder();
            bool first = true;
            foreach(var s in list)
            {
                if (!first)
                    sb.Append(",");
                first = false;
                sb.Append(s.ToString());
            }
            return sb.ToString();
        }

        /// <summary>
        /// Passes "0.######" to Double2.ToString, the same format that ToString and WriteXml use
        /// for Vertices and UV.
        /// </summary>
        private static string GetStringList(List<Double2> list)
        {
            StringBuilder sb = new StringBuilder();
            bool first = true;
            foreach (var s in list)
            {
                if (!first)
                    sb.Append(",");
                first = false;
                sb.Append(s.ToString("0.######"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Line width is written with the invariant culture so ReadXml can parse it the same way on
        /// any machine. Null entries from the conditionals add no attribute.
        /// </summary>
        public override XElement WriteXml(bool addLayer)
        {
            XElement el = new XElement("Mesh",
                new XAttribute("rgb", rgb),
                new XAttribute("fillrgb", FillRGB),
                new XAttribute("linewidth", LineWidth.ToString(CultureInfo.InvariantCulture)),
                new XAttribute("vertices", GetStringList(Vertices)),
                new XAttribute("triangles", GetStringList(Triangles)),
                new XAttribute("lines", GetStringList(Lines)),
                addLayer ? new XAttribute("layer", layerid) : null,
                linecap ? null : new XAttribute("linecap", 0));
            if (TextureFile != null)
            {
                el.Add(new XAttribute("texturefile", Convert.ToBase64String(TextureFile)));
                if (UV.Count > 0)
                    el.Add(new XAttribute("UV", GetStringList(UV)));
            }
            return el;
        }

        /// <summary>
        /// The layer comes from layerId, not from the node. RemoveEmptyEntries turns an empty
        /// attribute into an empty list instead of a parse failure.
        /// </summary>
        internal static Mesh ReadXml(XElement node, int layerId)
        {
            Mesh mesh = new Mesh(int.Parse(node.Attribute("rgb").Value), int.Parse(node.Attribute("fillrgb").Value), double.Parse(node.Attribute("linewidth").Value, CultureInfo.InvariantCulture), layerId);
            string[] vertices = node.Attribute("vertices").Value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            string[] triangles = node.Attribute("triangles").Value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            string[] lines = node.Attribute("lines").Value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            mesh.Vertices = vertices.Select(x => Double2.Parse(x)).ToList();
            mesh.Triangles = triangles.Select(x => int.Parse(x)).ToList();
            mesh.Lines = lines.Select(x => int.Parse(x)).ToList();
            // The attribute's presence alone switches linecap off, matching how WriteXml writes
            // it.
            if (node.Attribute("linecap") != null)
                mesh.linecap = false;

            XAttribute attr = node.Attribute("texturefile");
            if (attr != null)
            {
                mesh.TextureFile = Convert.FromBase64String(attr.Value);
                if (node.Attribute("UV") != null)
                {
                    string[] uv = node.Attribute("UV").Value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    mesh.UV = uv.Select(x => Double2.Parse(x)).ToList();
                }
            }
            return mesh;
        }
    }
}
