/*
 * Turns a drawing file into a flat list of drawing elements and writes such lists back out as XML.
 * The main GetDWGData overload picks a source by file extension. DWFx and DVG files go to their
 * own parsers. Every other file goes through a native loader that returns up to 50 text streams.
 * Each stream line is split into tokens and dispatched on its first token to small Create*
 * helpers, which append to a shared result list, a set of endpoints, font and image caches, and
 * metadata XML. After the streams are read, layer ids are checked, unit scaling is applied and
 * far-away elements and unusable text are dropped. The remaining helpers work on the finished
 * lists: bounding boxes, moving to the origin, culling, outlier removal and XML output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Runtime.InteropServices;
using System.IO;

using RalsaRo.Geometry2D;
using RalsaRo.DWG.Elements;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.RegularExpressions;

namespace RalsaRo.DWG
{
    using Text = RalsaRo.DWG.Elements.Text;
    /// <summary>
    /// Holds only static helpers and the nested layer type; no state is kept between calls, so each
    /// load builds its own dictionaries and lists.
    /// </summary>
    public class LoadDWG
    {
        /// <summary>
        /// One layer record from a "Layer" line; id is also the index of the layer in the list
        /// GetDWGData returns.
        /// </summary>
        public class DWGLayer
        {
            public int id;
            /// <summary>
            /// True when either of the two flag tokens parsed in Parse is positive.
            /// </summary>
            public bool off;
            public string name;
            public override string ToString()
            {
                // Text form puts the off flag as 1 or 0 and swaps spaces in the name for
                // underscores, so a layer named "Wall A" that is off gives "Layer 1 Wall_A".
                return "Layer " + (off ? 1 : 0) + " " + this.name.Replace(" ", "_");
            }

            public XElement WriteXml()
            {
                // The name goes through XmlSafe with "_", so characters outside the XML character
                // ranges cannot break the written document.
                return new XElement("Layer", new XAttribute("name", XmlSafe(name, "_")), new XAttribute("off", off.ToString()));
            }

            /// <summary>
            /// Expects tokens from the same line split on spaces and commas: tokens[1] is the id
            /// and tokens[2] and tokens[3] are flags. The name is taken from the raw line after the
            /// first colon, so spaces and commas in it survive. For "Layer 3 0 1 :Walls" the result
            /// is id 3, off true and name "Walls". If there is no colon, IndexOf gives -1, the
            /// start index becomes 0 and the whole line is the name.
            /// </summary>
            public static DWGLayer Parse(string[] tokens, string line)
            {
                DWGLayer l = new DWGLayer();
                l.id = int.Parse(tokens[1], Globals.nfi);
                l.off = (int.Parse(tokens[2], Globals.nfi) + int.Parse(tokens[3], Globals.nfi)) > 0;
                var ind = line.IndexOf(":") + 1;
                l.name = line.Substring(ind);
                return l;
            }
        }
        /// <summary>
        /// Chosen from the file extension by GetFileTypeFromFileName; unknown is not rejected and
        /// is loaded along the same path as dwg in GetDWGData.
        /// </summary>
        public enum filetypes
        {
            unknown,
            dwg,
            dgn,
            dwfx,
            pdf,
            dvg
        }

        /// <summary>
        /// Grows one fresh AABS through every element's UpdateBS. The text check compares exact
        /// runtime types, so only elements whose type is exactly Text are skipped. An empty list
        /// returns the AABS just as it was constructed.
        /// </summary>
        public static AABS GetBoundingSquare(List<DWGElement> list, bool excludeTextElements)
        {
            AABS a = new AABS();

            foreach (DWGElement e in list)
            {
                if (!excludeTextElements || e.GetType() != typeof(Text))
                {
                    e.UpdateBS(a);
                }
            }
            return a;
        }

        /// <summary>
        /// Shifts every element by minus the bounding-box minimum, so that corner lands on (0,0); a
        /// minimum of (10,-5) means a shift of (-10,5). With excludeText, text does not count
        /// toward the box but is still moved.
        /// </summary>
        public static void TranslateToOrigo(List<DWGElement> list, bool excludeText)
        {
            AABS a = GetBoundingSquare(list, excludeText);

            foreach (DWGElement e in list)
            {
                e.Translate(new Double2(-a.Min.X, -a.Min.Y));
            }
        }
        /// <summary>
        /// Finds one tightly packed cluster in an otherwise sparse drawing. Five sample points of
        /// each element's box are counted into a grid of at most 32x32 cells over the overall box.
        /// If one cell holds most of the hits and over 90% of the cells are empty, only the
        /// elements near that cell are returned. Otherwise the input list is returned unchanged.
        /// </summary>
        public static List<DWGElement> RemoveOutliers(List<DWGElement> list)
        {
            int res = 32;
            int resY = 32;
            // The limit is 0.9 * 5 * count, that is 90% of all hits, because each element adds
            // exactly five hits. With 100 elements there are 500 hits and the limit is 450. No two
            // cells can both pass it, so at most one cell is ever treated as dense.
            float percentageLimit = ((float)(list.Count * 0.9));
            percentageLimit *= 5;

            AABS ab = GetBoundingSquare(list, false);
            // The longer side gets 32 cells and the shorter side gets a proportional count of at
            // least 1; a 200 x 50 box gives res 32 and resY (int)(32 / 200 * 50) = 8.
            double ratio = ab.Size.X / ab.Size.Y;
            if (ratio > 1)
            {
                res = 32;
                resY = Math.Min(32, Math.Max(1, (int)(32 / ab.Size.X * ab.Size.Y)));
            }
            else
            {
                resY = 32;
                res = Math.Min(32, Math.Max(1, (int)(32 / ab.Size.Y * ab.Size.X)));
            }

            float[,] grid = new float[res, resY];
            // Elements whose own box has Max.X equal to the Max.X of a newly constructed AABS are
            // also taken into the culled list below.
            double maxX = (new AABS()).Max.X;

            foreach (DWGElement e in list)
            {
                AABS a = new AABS();

                e.UpdateBS(a);
                // The samples are the element's box center and its four corners, each measured
                // from the overall box minimum.
                Double2[] ps = new Double2[] { a.Center - ab.Min, a.Min - ab.Min, new Double2(a.Max.X, a.Min.Y) - ab.Min, new Double2(a.Min.X, a.Max.Y) - ab.Min, a.Max - ab.Min };

                foreach (Double2 p in ps)
                {
                    // Clamping keeps a point on the far edge, where p.X equals Size.X and the raw
                    // index equals res, inside the last cell.
                    int gx = Math.Min(res - 1, Math.Max(0, (int)(p.X / ab.Size.X * res)));
                    int gy = Math.Min(resY - 1, Math.Max(0, (int)(p.Y / ab.Size.Y * resY)));
                    grid[gx, gy] += 1f;
                }

            }
            float max = res * resY;
            float count = 0;
            List<DWGElement> culledList = new List<DWGElement>();
            bool cull = false;
            for (int i = 0; i < res; i++)
            {
                for (int j = 0; j < resY; j++)
                {
                    // A cell counts as empty when it received no hits.
                    if (grid[i, j] < 0.1)
                    {
                        count = count + 1f;
                    }
                    if (grid[i, j] > percentageLimit)
                    {
                        // mid is the dense cell's center in drawing coordinates and ms is one
                        // cell's size. An element is taken when its box center is less than one
                        // full cell width and height from mid, so it may sit in the dense cell or
                        // partly in a neighbouring one.
                        Double2 mid = new Double2(i * ab.Size.X / res + ab.Size.X / res / 2 + ab.Min.X, j * ab.Size.Y / resY + ab.Size.Y / resY / 2 + ab.Min.Y);
                        Double2 ms = new Double2(ab.Size.X / res, ab.Size.Y / resY);
                        foreach (DWGElement e in list)
                        {
                            AABS a = new AABS();

                            e.UpdateBS(a);
                            if (a.Max.X == maxX || (Math.Abs(mid.X - a.Center.X) < ms.X && Math.Abs(mid.Y - a.Center.Y) < ms.Y))
                                culledList.Add(e);
                        }
                        cull = true;
                    }
                }
            }
            // Both conditions must hold: the drawing is over 90% empty cells and a dense cell was
            // found.
            if ((count / max > 0.9) & cull)
            {
                return culledList;
            }
            return list;
        }

        /// <summary>
        /// Keeps only the elements that lie fully inside cullBox, using a test that depends on the
        /// element type. A polyline is not kept itself; its primitives are culled one by one and
        /// the survivors are added singly, so the result can hold pieces of a polyline. Fonts and
        /// UCS records are always kept. Any element type not tested here is dropped.
        /// </summary>
        public static List<DWGElement> CullElements(List<DWGElement> elements, AABS cullBox)
        {
            List<DWGElement> culled = new List<DWGElement>();
            foreach (DWGElement e in elements)
            {
                if (e is Arc)
                {
                    Arc f = e as Arc;
                    if (cullBox.Contains(f.start) && cullBox.Contains(f.end))
                        culled.Add(f);
                }
                else if (e is Line)
                {
                    Line f = e as Line;
                    if (cullBox.Contains(f.start) && cullBox.Contains(f.end))
                        culled.Add(f);
                }
                else if (e is Text)
                {
                    Text f = e as Text;
                    // The box starts at the text anchor and is grown by the text's own extent, so
                    // both the anchor and the full extent must be inside.
                    AABS aabs = new AABS(f.pos, f.pos);
                    f.UpdateBS(aabs);
                    if (cullBox.Contains(aabs.Min) && cullBox.Contains(aabs.Max))
                        culled.Add(f);
                }
                else if (e is EndPoint)
                {
                    EndPoint f = e as EndPoint;
                    if (cullBox.Contains(f.pos))
                        culled.Add(f);
                }
                else if (e is Polyline)
                {
                    Polyline p = e as Polyline;
                    culled.AddRange(LoadDWG.CullElements(p.primitives, cullBox));
                }
                else if (e is EllipticArc)
                {
                    EllipticArc p = e as EllipticArc;
                    List<Double2> ps = new List<Double2>();
                    List<int> ty = new List<int>();
                    // The arc is flattened to points and every point must be inside; an arc that
                    // yields no points is dropped.
                    p.AddLines(ref ps, ref ty, null);
                    bool allInside = ps.Count > 0;
                    foreach (Double2 f in ps)
                    {
                        if (!cullBox.Contains(f))
                        {
                            allInside = false;
                            break;
                        }
                    }
                    if (allInside)
                        culled.Add(p);
                }
                else if (e is Mesh)
                {
                    Mesh p = e as Mesh;
                    // A mesh with no vertices counts as outside and is dropped.
                    bool allInside = p.Vertices.Count > 0;
                    foreach (Double2 f in p.Vertices)
                    {
                        if (!cullBox.Contains(f))
                        {
                            allInside = false;
                            break;
                        }
                    }
                    if (allInside)
                        culled.Add(p);
                }
                else if ((e is Elements.Font) || (e is UCS))
                {
                    culled.Add(e);
                }
            }
            return culled;
        }
        /// <summary>
        /// Convenience overload: loads only the default layers and throws away the layer list.
        /// </summary>
        public static List<DWGElement> GetDWGData(string fileName, bool includepoints, bool ignoreUnitScaling, bool getPolylines, bool vectorized, Dictionary<string, string[]> arguments)
        {
            List<LoadDWG.DWGLayer> layers;
            return GetDWGData(fileName, includepoints, ignoreUnitScaling, false, out layers, getPolylines, vectorized, arguments);
        }
        /// <summary>
        /// Passes straight through to the full overload and discards the detected file type.
        /// </summary>
        public static List<DWGElement> GetDWGData(string fileName, bool includepoints, bool ignoreUnitScaling, bool includeAllLayers, out List<LoadDWG.DWGLayer> layers, bool getPolylines, bool vectorized, Dictionary<string, string[]> arguments, bool simplifycurves = false, bool scaleImages = false)
        {
            LoadDWG.filetypes filetype;
            return GetDWGData(fileName, includepoints, ignoreUnitScaling, includeAllLayers, out layers, out filetype, getPolylines, vectorized, arguments, simplifycurves, scaleImages);
        }
        /// <summary>
        /// Full loader. fileType is set from the extension before anything is read. For DWFx and
        /// DVG it is the only work done before handing off to their parsers.
        /// </summary>
        public static List<DWGElement> GetDWGData(string fileName, bool includepoints, bool ignoreUnitScaling, bool includeAllLayers, out List<LoadDWG.DWGLayer> layers, out LoadDWG.filetypes fileType, bool getPolylines, bool vectorized, Dictionary<string, string[]> arguments, bool simplifycurves = false, bool scaleImages = false)
        {
            fileType = GetFileTypeFromFileName(fileName);
            // Text from the PDF, DGN and vectorized DWG paths is later rescaled about its own
            // anchor by this factor; plain DWG loading leaves it at 1.
            double textCompensation = 1.0;
            // Up to 50 readers. The loop below reads only the slots that are not null, so loaders
            // can fill any subset of them.
            StringReader[] data = new StringReader[50];
            DateTime start = DateTime.Now;
            if (fileType == filetypes.pdf)
            {
                textCompensation = 0.870000;
                data = PDFLoaderDotNet.PDFLoaderWrapper.LoadVectorizedPDF(fileName, 0);
            }
            else if (fileType == filetypes.dgn)
            {
                textCompensation = 1.225000;
                data = DWGLoaderWrapper.LoadDGNGeometry(fileName, includeAllLayers);
            }
            else if (fileType == filetypes.dwfx)
            {
                // DWFx and DVG skip the line parser entirely; their parsers fill layers, and only
                // CleanElementList runs on the result.
                return CleanElementList(DWFxParser.GetDWFxData(fileName, out layers, arguments, scaleImages));
            }
            else if (fileType == filetypes.dvg)
            {

                return CleanElementList(DVGParser.GetDVGData(fileName, out layers, out fileType, arguments));
            }
            else if (vectorized)
            {
                textCompensation = 1.225000;
                data = DWGLoaderWrapper.LoadVectorizedGeometry(fileName, includeAllLayers, false, simplifycurves, false);
            }
            else
            {
                // Covers dwg and unknown extensions when vectorized is false; the bool becomes the
                // loader's 1/0 all-layers flag.
                data = DWGLoaderWrapper.LoadGeometry(fileName, includeAllLayers == true ? 1 : 0);
            }
            // A null result from the loader is reported as an exception rather than as an empty
            // drawing.
            if (data == null)
                throw new Exception("File is too complex to be loaded");
            DateTime loadTime = DateTime.Now;

            Dictionary<Double2, int> endpoints = new Dictionary<Double2, int>();

            List<DWGElement> result = new List<DWGElement>();

            string line;

            double unitScale = 1;
            double insunitScale = 1;
            // The default extents span ±1e13 so every point passes Inside until an "Extents" line
            // narrows them; the same value later bounds RemoveInvalidElements.
            double max = 1e13;
            Double2 min = new Double2(-max, -max);
            Double2 max2 = new Double2(max, max);
            Double2 center = new Double2(0.0, 0.0);
            Double2 left = new Double2(1.0, 0.0);
            Double2 up = new Double2(0.0, 1.0);

            Dictionary<int, string> fonts = new Dictionary<int, string>();

            Dictionary<string, byte[]> images = new Dictionary<string, byte[]>();

            Dictionary<string, XElement> annotations = new Dictionary<string, XElement>();
            var AnnotationsByIdentifier = new Dictionary<string, List<XElement>>();

            var clipPaths = new List<List<Double2>>();

            XDocument pdfMetaData = new XDocument(new XElement("DlxPDFMeta"));
            XElement weblinks = new XElement("WebLinks");
            XElement pdflinks = new XElement("PDFLinks");
            XElement annotationElement = new XElement("Annotations");
            // Filled by "Layer" lines; the list index always equals the layer id, with
            // placeholders padding any gaps.
            layers = new List<DWGLayer>();

            for (int i = 0; i < 50; i++)
            {
                if (data[i] == null)
                    continue;
                StringReader tr = data[i];


                while ((line = tr.ReadLine()) != null)
                {

                    try
                    {
                        // Splitting on both spaces and commas with empty entries removed means "1,
                        // 2" and "1 2" give the same tokens.
                        var tokens = line.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);

                        if (tokens.Length < 1)
                            continue;
                        // Dispatch on the record keyword; lines with any other keyword are skipped
                        // silently.
                        switch (tokens[0])
                        {
                            // A loader-side error arrives as an "Exception" record. Its text after
                            // the first colon is thrown as NotSupportedException, the only
                            // exception type the catch below lets through.
                            case "Exception":
                                int i_ex = line.IndexOf(":") + 1;
                                throw new NotSupportedException(line.Substring(i_ex));
                            case "Layer":
                                DWGLayer l = DWGLayer.Parse(tokens, line);
                                while (layers.Count <= l.id) layers.Add(new DWGLayer { id = layers.Count, name = "" });
                                layers[l.id] = l;
                                break;
                            case "UCS":
                                result.Add(UCS.Parse(tokens));
                                break;
                            case "UnitScale":
                                unitScale = Double.Parse(tokens[1], Globals.nfi);
                                break;
                            case "InsUnitScale":
                                insunitScale = Double.Parse(tokens[1], Globals.nfi);
                                break;
                            case "Extents":
                                min = new Double2(Double.Parse(tokens[1], Globals.nfi), Double.Parse(tokens[2], Globals.nfi));
                                max2 = new Double2(Double.Parse(tokens[3], Globals.nfi), Double.Parse(tokens[4], Globals.nfi));
                                // Both lines grow the box by about 5% before clipping, the second
                                // using the already-moved min. For min (0,0) and max (100,100) the
                                // box becomes min (-5,-5) and max (105.25,105.25).
                                min += (min - max2) * 0.05;
                                max2 += (max2 - min) * 0.05;
                                break;
                            case "Line":
                                CreateLine(tokens, result, min, max2, includepoints, endpoints);
                                break;
                            case "PolylineEnd":
                            // Either keyword hands the same reader to CreatePolyLine, which
                            // consumes lines up to "PolylineEnd". With getPolylines false nothing
                            // is consumed, and the Line and Arc lines inside the group are picked
                            // up one at a time by this loop.
                            case "PolylineStart":
                                if (getPolylines == false) break;
                                Polyline p = CreatePolyLine(data[i], min, max2, includepoints, endpoints);
                                if (p != null)
                                    result.Add(p);
                                break;
                            case "Polyline":
                                // A "Polyline" record does not become a Polyline element; it is
                                // expanded into separate Line segments.
                                CreatePolyLinePath(tokens, result);
                                break;
                            case "Arc":
                                CreateArc(tokens, result, min, max2, includepoints, endpoints);
                                break;
                            case "Font":
                                // The font id is tokens[1] and the name is the decoded text after
                                // the first colon. A repeated id is ignored, so the first
                                // definition wins and no second Font element is added.
                                int ind = line.IndexOf(":") + 1;
                                string text = Text.DecodeText(line.Substring(ind), true);
                                if (fonts.ContainsKey(int.Parse(tokens[1]))) break;
                                fonts.Add(int.Parse(tokens[1]), text);
                                byte[] fontFile = new byte[0];
                                // For PDF input only, a font file named after the font id and
                                // placed beside the source file is read into the Font element and
                                // then deleted; a failed delete is ignored. Otherwise the font
                                // carries an empty byte array.
                                if (fileType == filetypes.pdf && File.Exists(Path.GetDirectoryName(fileName) + "\\" + tokens[1] + ".ttf"))
                                {
                                    var fontPath = Path.GetDirectoryName(fileName) + "\\" + tokens[1] + ".ttf";
                                    if (File.Exists(fontPath))
                                    {
                                        fontFile = File.ReadAllBytes(fontPath);
                                        try
                                        {
                                            File.Delete(fontPath);
                                        }
                                        catch (Exception) { }
                                    }
                                }
                                result.Add(new Elements.Font(text, fontFile));
                                break;
                            case "Text":
                                string fnt = null;
                                // tokens[8] is the font id; an unknown id leaves fnt null rather
                                // than failing.
                                fonts.TryGetValue(int.Parse(tokens[8]), out fnt);
                                Text tx = Text.Parse(tokens, line, fnt, fileType == filetypes.pdf);
                                if (textCompensation != 1)
                                {
                                    // Moving the text to the origin, scaling it and moving it back
                                    // changes only its size, not its anchor.
                                    var oldpos = tx.pos;
                                    tx.Translate(-oldpos);
                                    tx.Scale(textCompensation);
                                    tx.Translate(oldpos);
                                }
                                // Text is kept only when its anchor lies inside the padded
                                // extents.
                                if (Inside(min, max2, tx.pos))
                                    result.Add(tx);
                                break;
                            case "Ellip":
                                EllipticArc p2 = EllipticArc.Parse(tokens);
                                List<Double2> ps = new List<Double2>();
                                List<int> ty = new List<int>();
                                p2.AddLines(ref ps, ref ty, null);
                                // Unlike lines and arcs, an elliptic arc is kept when any one
                                // flattened point is inside. Its endpoints are the first and last
                                // flattened points.
                                foreach (Double2 point2 in ps)
                                {
                                    if (Inside(min, max2, point2))
                                    {
                                        result.Add(p2);
                                        if (includepoints)
                                        {
                                            endpoints[ps[0]] = 1;
                                            endpoints[ps[ps.Count - 1]] = 1;
                                        }
                                        break;
                                    }
                                }
                                break;
                            case "CubicBezier":
                                CubicBezier q = CubicBezier.Parse(tokens);
                                List<Double2> qs = new List<Double2>();
                                List<int> tz = new List<int>();
                                q.AddLines(ref qs, ref tz, null);
                                // Same rule as for elliptic arcs: one flattened point inside is
                                // enough to keep the curve.
                                foreach (Double2 point2 in qs)
                                {
                                    if (Inside(min, max2, point2))
                                    {
                                        result.Add(q);
                                        if (includepoints)
                                        {
                                            endpoints[qs[0]] = 1;
                                            endpoints[qs[qs.Count - 1]] = 1;
                                        }
                                        break;
                                    }
                                }
                                break;
                            case "Mesh":
                                Mesh m = Mesh.Parse(tokens);
                                result.Add(m);
                                break;
                            case "MeshContours":
                                CreateMeshFromContours(tokens, line, result);
                                break;
                            case "PolylineMesh":
                                CreatePolyLineMesh(tokens, result);
                                break;
                            case "ClipPath":
                                // Clip contours build up here and are used by the next "XrefImage"
                                // record.
                                CreateClipPath(tokens, clipPaths);
                                break;
                            case "EmbeddedImage":
                                CreateEmbeddedImage(tokens, images, result, fileType);
                                break;
                            case "XrefImage":
                                CreateXRefImage(tokens, Path.GetDirectoryName(fileName), line, images, result, clipPaths);
                                // Clearing after each image means a clip path applies only to the
                                // image that follows it.
                                clipPaths.Clear();
                                break;
                            case "PageCount":
                                var count = int.Parse(tokens[1]);
                                pdfMetaData.Root.SetAttributeValue("PageCount", count);
                                break;
                            case "PageSize":
                                pdfMetaData.Root.SetAttributeValue("PageNum", int.Parse(tokens[1]));
                                pdfMetaData.Root.SetAttributeValue("PageHeight", int.Parse(tokens[2]));
                                pdfMetaData.Root.SetAttributeValue("PageWidth", int.Parse(tokens[3]));
                                break;
                            case "BMark":
                                // One "BMark" line carries the whole bookmark tree, which is added
                                // under the metadata root.
                                var bookMarks = CreateBookMarks(line);
                                pdfMetaData.Root.Add(bookMarks);
                                break;
                            case "WebLink":
                                var weblink = new XElement("WebLink");
                                // tokens[2] to tokens[5] give the link rectangle; the URL is
                                // everything after the first colon, so it may contain spaces and
                                // commas.
                                weblink.SetAttributeValue("Left", double.Parse(tokens[2], Globals.nfi));
                                weblink.SetAttributeValue("Top", double.Parse(tokens[3], Globals.nfi));
                                weblink.SetAttributeValue("Right", double.Parse(tokens[4], Globals.nfi));
                                weblink.SetAttributeValue("Bottom", double.Parse(tokens[5], Globals.nfi));
                                var wind = line.IndexOf(":") + 1;
                                weblink.SetAttributeValue("Url", line.Substring(wind));
                                break;
                            case "BookmarkLink":
                                var pdflink = new XElement("PdfLink");
                                // Besides the rectangle, tokens[6] to tokens[9] give the target
                                // page, position and zoom.
                                pdflink.SetAttributeValue("Left", double.Parse(tokens[2], Globals.nfi));
                                pdflink.SetAttributeValue("Top", double.Parse(tokens[3], Globals.nfi));
                                pdflink.SetAttributeValue("Right", double.Parse(tokens[4], Globals.nfi));
                                pdflink.SetAttributeValue("Bottom", double.Parse(tokens[5], Globals.nfi));
                                pdflink.SetAttributeValue("TargetPageNumber", int.Parse(tokens[6]));
                                pdflink.SetAttributeValue("TargetX", double.Parse(tokens[7], Globals.nfi));
                                pdflink.SetAttributeValue("TargetY", double.Parse(tokens[8], Globals.nfi));
                                pdflink.SetAttributeValue("TargetZoom", double.Parse(tokens[9], Globals.nfi));
                                break;
                            case "Annotation":
                                var annotationXml = new XElement("Annotation");
                                // The annotation rectangle comes from tokens[2] to tokens[5].
                                annotationXml.SetAttributeValue("Left", double.Parse(tokens[2], Globals.nfi));
                                annotationXml.SetAttributeValue("Top", double.Parse(tokens[3], Globals.nfi));
                                annotationXml.SetAttributeValue("Right", double.Parse(tokens[4], Globals.nfi));
                                annotationXml.SetAttributeValue("Bottom", double.Parse(tokens[5], Globals.nfi));
                                var R = int.Parse(tokens[6]);
                                var G = int.Parse(tokens[7]);
                                var B = int.Parse(tokens[8]);
                                var A = int.Parse(tokens[9]);
                                // The color comes from RGBA tokens 6 to 9. ColorTranslator.ToHtml
                                // writes it as "#RRGGBB", so alpha does not appear in the
                                // attribute.
                                annotationXml.SetAttributeValue("Color", ColorTranslator.ToHtml(System.Drawing.Color.FromArgb(A, R, G, B)));
                                var identifier = tokens[10];
                                annotationXml.SetAttributeValue("GUID", identifier);
                                annotationXml.SetAttributeValue("Type", tokens[11]);
                                annotationXml.SetAttributeValue("ModifiedBy", tokens[14]);
                                var ind2 = line.IndexOf(";") + 1;
                                // The annotation text is taken after the first ';' rather than the
                                // first colon.
                                annotationXml.SetAttributeValue("Text", line.Substring(ind2));
                                // Tokens 16 to 18 may name other annotations. Each one that is not
                                // blank files this annotation under that id in
                                // AnnotationsByIdentifier, and LinkType ends up as the last kind
                                // that matched.
                                var refersTo = tokens[16];
                                var hasSpecialLinkedAnnotation = false;
                                if (!string.IsNullOrWhiteSpace(refersTo))
                                {
                                    hasSpecialLinkedAnnotation = true;
                                    annotationXml.SetAttributeValue("LinkType", "IRT");
                                    if (!AnnotationsByIdentifier.ContainsKey(refersTo))
                                        AnnotationsByIdentifier[refersTo] = new List<XElement>();
                                    AnnotationsByIdentifier[refersTo].Add(annotationXml);
                                }
                                var refersToPopupIconAnnotation = tokens[17];
                                if (!string.IsNullOrWhiteSpace(refersToPopupIconAnnotation))
                                {
                                    hasSpecialLinkedAnnotation = true;
                                    annotationXml.SetAttributeValue("LinkType", "Popup");
                                    if (!AnnotationsByIdentifier.ContainsKey(refersToPopupIconAnnotation))
                                        AnnotationsByIdentifier[refersToPopupIconAnnotation] = new List<XElement>();
                                    AnnotationsByIdentifier[refersToPopupIconAnnotation].Add(annotationXml);
                                }
                                var refersToParentAnnotation = tokens[18];
                                if (!string.IsNullOrWhiteSpace(refersToParentAnnotation))
                                {
                                    hasSpecialLinkedAnnotation = true;
                                    annotationXml.SetAttributeValue("LinkType", "Parent");
                                    if (!AnnotationsByIdentifier.ContainsKey(refersToParentAnnotation))
                                        AnnotationsByIdentifier[refersToParentAnnotation] = new List<XElement>();
                                    AnnotationsByIdentifier[refersToParentAnnotation].Add(annotationXml);
                                }
                                // Only annotations that link to no other annotation go under
                                // annotationElement. Every annotation is indexed by its own id,
                                // and a later one with the same id replaces the earlier.
                                if (!hasSpecialLinkedAnnotation)
                                    annotationElement.Add(annotationXml);
                                annotations[identifier] = annotationXml;
                                break;
                        }

                    }
                    catch (Exception ex)
                    {
                        // Loader errors pass through; any other parse failure drops just that line
                        // and reading continues with the next one.
                        if (ex is NotSupportedException)
                            throw ex;
                        //Ignore
                    }

                }
                // Each reader is closed once its lines are used up, including any lines consumed
                // inside CreatePolyLine.
                tr.Close();
            }
            foreach (DWGElement item in result)
            {
                // Element layer ids that no "Layer" line defined are set to -1; with no layer
                // lines at all, every id that is 0 or more becomes -1.
                if (item.layerid >= layers.Count)
                {
                    item.layerid = -1;
                }
            }
            if (includepoints)
            {
                // Dictionary keys remove exact duplicates, so a point shared by several segments
                // gives a single EndPoint.
                foreach (KeyValuePair<Double2, int> kvp in endpoints)
                {
                    result.Add(new EndPoint(kvp.Key));
                }
            }
            // An insertion scale of 0 falls back to the unit scale, and if that is also 0, to
            // 0.001.
            if (insunitScale == 0)
                insunitScale = unitScale == 0 ? 0.001 : unitScale;
            // Scaling changes each element in place, after endpoints are added, so EndPoint
            // elements are scaled too.
            if (insunitScale != 1 && !ignoreUnitScaling)
            {
                foreach (DWGElement item in result)
                {
                    item.Scale(insunitScale);
                }
            }
            // The per-element range check runs only when the scaled extents reach beyond ±1e13.
            if (min.X * insunitScale < -max || max2.X * insunitScale > max || min.Y * insunitScale < -max || max2.Y * insunitScale > max)
            {
                result = LoadDWG.RemoveInvalidElements(result, max);
            }
            // Callers receive null, not an empty list, when no layers were read.
            if (layers.Count < 1)
            {
                layers = null;
            }
            return CleanElementList(result);
        }
        /// <summary>
        /// Drops only Text whose scale is zero or negative; all other elements pass. Null in gives
        /// null out.
        /// </summary>
        protected static List<DWGElement> CleanElementList(List<DWGElement> elements)
        {
            if (elements == null) return null;
            var L = new List<DWGElement>();
            foreach (var e in elements)
            {
                if (!((e is Text) && (e as Text).scale <= 0))
                {
                    L.Add(e);
                }
            }
            return L;
        }
        /// <summary>
        /// Keeps an element only when its whole box lies strictly within ±MaxFromOrigo on both
        /// axes.
        /// </summary>
        protected static List<DWGElement> RemoveInvalidElements(List<DWGElement> elements, double MaxFromOrigo)
        {
            if (elements == null) return null;
            var L = new List<DWGElement>();
            foreach (var e in elements)
            {
                AABS a = new AABS();
                e.UpdateBS(a);

                if (a.Min.X > -MaxFromOrigo && a.Min.Y > -MaxFromOrigo && a.Max.X < MaxFromOrigo && a.Max.Y < MaxFromOrigo)
                {
                    L.Add(e);
                }
            }
            return L;
        }

        /// <summary>
        /// The name is lowercased before the extension is taken, so "A.DWG" maps to dwg and a name
        /// without an extension maps to unknown.
        /// </summary>
        internal static filetypes GetFileTypeFromFileName(string filename)
        {
            switch (Path.GetExtension(filename.ToLower()))
            {
                case ".dwg":
                    return filetypes.dwg;
                case ".dwfx":
                    return filetypes.dwfx;
                case ".dgn":
                    return filetypes.dgn;
                case ".pdf":
                    return filetypes.pdf;
                case ".dvg":
                    return filetypes.dvg;
                default:
                    return filetypes.unknown;

            }
        }
        /// <summary>
        /// Parses an already loaded DVG XML tree with empty arguments and discards the detected
        /// file type.
        /// </summary>
        public static List<DWGElement> GetDVGData(XElement dvg, out List<DWGLayer> layers, Func<string, bool> elementTypeMatcher = null)
        {
            LoadDWG.filetypes temp;
            return DVGParser.GetDVGData(dvg, out layers, out temp, new Dictionary<string, string[]>(), elementTypeMatcher);
        }

        /// <summary>
        /// Reads lines from the shared reader until one equals "PolylineEnd" exactly. Only Line and
        /// Arc records become segments; other lines are skipped. The polyline takes its color and
        /// layer from the first kept segment and is null when every segment fell outside the
        /// extents.
        /// </summary>
        internal static Polyline CreatePolyLine(TextReader tr, Double2 min, Double2 max, bool includepoints, Dictionary<Double2, int> endpoints)
        {
            var line = tr.ReadLine();
            var L = new List<DWGElement>();
            while (line != "PolylineEnd")
            {
                var tokens = line.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length < 1)
                {
                    line = tr.ReadLine();
                    continue;
                }
                if (tokens[0] == "Line")
                    CreateLine(tokens, L, min, max, includepoints, endpoints);
                else if (tokens[0] == "Arc")
                    CreateArc(tokens, L, min, max, includepoints, endpoints);

                line = tr.ReadLine();
            }
            if (L.Count > 0)
                return new Polyline(L, L[0].rgb, L[0].layerid);
            return null;
        }

        /// <summary>
        /// A line is kept only when both ends are inside the extents; its ends then go into the
        /// endpoint set.
        /// </summary>
        private static void CreateLine(string[] tokens, List<DWGElement> result, Double2 min, Double2 max, bool includepoints, Dictionary<Double2, int> endpoints)
        {
            var f = Line.Parse(tokens);
            if (Inside(min, max, f.start) && Inside(min, max, f.end))
            {
                result.Add(f);
                if (includepoints)
                {
                    endpoints[f.start] = 1;
                    endpoints[f.end] = 1;
                }
            }
        }
        /// <summary>
        /// Arcs follow the same rule as lines: both the start and the end point must be inside.
        /// </summary>
        private static void CreateArc(string[] tokens, List<DWGElement> result, Double2 min, Double2 max, bool includepoints, Dictionary<Double2, int> endpoints)
        {
            Arc p2 = Arc.Parse(tokens);
            if (Inside(min, max, p2.start) && Inside(min, max, p2.end))
            {
                result.Add(p2);
                if (includepoints)
                {
                    endpoints[p2.start] = 1;
                    endpoints[p2.end] = 1;
                }
            }
        }

        /// <summary>
        /// Replaces the mesh's vertices with all path points in order and its triangles with
        /// indices from LibTess. The even-odd rule means an area covered by an even number of
        /// contours, such as a hole, gets no triangles.
        /// </summary>
        private static void CreateMesh(Mesh m, List<List<Double2>> paths)
        {
            m.Vertices.Clear();
            m.Triangles.Clear();
            foreach (List<Double2> arr in paths) m.Vertices.AddRange(arr);
            foreach (int o in Mesher2DLibTess.Triangulate(paths, LibTessDotNet.WindingRule.EvenOdd))
            {
                m.Triangles.Add(o);
            }
        }
        /// <summary>
        /// tokens[2] is passed twice and tokens[1] last to the Mesh constructor, and tokens[3] is
        /// parsed as a double. Vertex pairs start at tokens[5]. Lines get consecutive index pairs
        /// forming an open strip: 4 vertices give 0-1, 1-2 and 2-3. A nonzero tokens[4] sets
        /// linecap.
        /// </summary>
        private static void CreatePolyLineMesh(string[] tokens, List<DWGElement> res)
        {
            Mesh m = new Mesh(int.Parse(tokens[2]), int.Parse(tokens[2]), Double.Parse(tokens[3], Globals.nfi), int.Parse(tokens[1]));
            for (int i = 5; i < tokens.Count(); i = i + 2)
            {
                m.Vertices.Add(new Double2(Double.Parse(tokens[i], Globals.nfi), Double.Parse(tokens[i + 1], Globals.nfi)));
            }
            for (int i = 0; i < m.Vertices.Count() - 1; i++)
            {
                m.Lines.Add(i);
                m.Lines.Add(i + 1);
            }
            m.linecap = Convert.ToBoolean(int.Parse(tokens[4]));
            res.Add(m);
        }
        /// <summary>
        /// Coordinate pairs start at tokens[4], and every consecutive pair of points becomes one
        /// Line carrying tokens[1] and tokens[2]. n points give n-1 lines, so a single point gives
        /// none.
        /// </summary>
        private static void CreatePolyLinePath(string[] tokens, List<DWGElement> res)
        {
            var verts = new List<Double2>();
            for (int i = 4; i < tokens.Count(); i = i + 2)
            {
                verts.Add(new Double2(Double.Parse(tokens[i], Globals.nfi), Double.Parse(tokens[i + 1], Globals.nfi)));
            }
            for (int i = 0; i < verts.Count() - 1; i++)
            {
                Line l = new Line(verts[i], verts[i + 1], int.Parse(tokens[1]), int.Parse(tokens[2]));
                res.Add(l);
            }
        }
        /// <summary>
        /// The header comes from the full token list. Each ';'-separated piece of the raw line,
        /// including the first, is parsed as its own mesh whose vertices become one contour. The
        /// contours are then triangulated together.
        /// </summary>
        private static void CreateMeshFromContours(string[] tokens, string line, List<DWGElement> res)
        {
            var contours = line.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            Mesh m = Mesh.Parse(tokens);
            var verts = new List<List<Double2>>();
            for (int i = 0; i < contours.Count(); i++)
            {
                Mesh m2 = Mesh.Parse(contours[i].Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries));
                verts.Add(m2.Vertices);
            }
            CreateMesh(m, verts);
            res.Add(m);
        }

        /// <summary>
        /// Only the first "ClipPath" since the last clear is read; later ones are ignored while the
        /// list is not empty. Pairs start at tokens[2], and a "newSeg" token starts a new contour
        /// and is skipped. For tokens "ClipPath", an unused tokens[1], then "0 0 10 0 newSeg 5 5 6
        /// 6", the contours are {(0,0),(10,0)} and {(5,5),(6,6)}.
        /// </summary>
        private static void CreateClipPath(string[] tokens, List<List<Double2>> clipPaths)
        {
            if (clipPaths.Count < 1)
            {
                clipPaths.Add(new List<Double2>());
                for (int i = 0; 2 + i + 1 < tokens.Count(); i = i + 2)
                {
                    if (tokens[2 + i] == "newSeg")
                    {
                        clipPaths.Add(new List<Double2>());
                        i = i + 1;
                    }
                    clipPaths.Last().Add(new Double2(Double.Parse(tokens[2 + i], Globals.nfi), Double.Parse(tokens[2 + i + 1], Globals.nfi)));
                }
            }
        }

        /// <summary>
        /// Splitting on the keyword gives one string per bookmark, each starting with its depth,
        /// then page, x, y and zoom, with the title after the first colon.
        /// </summary>
        private static XElement CreateBookMarks(string line)
        {
            var parentsBookmark = new Dictionary<int, XElement>();
            var bookmarks = new XElement("Bookmarks");
            var strings = line.Split(new string[] { "BMark" }, StringSplitOptions.RemoveEmptyEntries);
            GetBookMarks(strings, 0, bookmarks);
            return bookmarks;

        }
        /// <summary>
        /// Adds one bookmark per call and recurses on the next entry, comparing its depth with the
        /// current one. A deeper next entry becomes a child of this bookmark, an equal one a
        /// sibling, and a shallower one climbs one parent per level of difference. For depths 0, 1,
        /// 1, 0, the second and third entries nest under the first and the fourth returns to the
        /// root.
        /// </summary>
        private static void GetBookMarks(string[] bookmarkStrings, int index, XElement bookmarks)
        {
            if (index > bookmarkStrings.Count() - 1) return;
            var currentTokens = bookmarkStrings[index].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string[] nextTokens = null;
            if (index < bookmarkStrings.Count() - 2)
            {
                nextTokens = bookmarkStrings[index + 1].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            }

            var bookMarkXml = new XElement("Bookmark");
            bookMarkXml.SetAttributeValue("TargetPageNumber", currentTokens[1]);
            bookMarkXml.SetAttributeValue("TargetX", double.Parse(currentTokens[2], Globals.nfi));
            bookMarkXml.SetAttributeValue("TargetY", double.Parse(currentTokens[3], Globals.nfi));
            bookMarkXml.SetAttributeValue("TargetZoom", double.Parse(currentTokens[4], Globals.nfi));
            var ind = bookmarkStrings[index].IndexOf(":") + 1;
            bookMarkXml.SetAttributeValue("Text", bookmarkStrings[index].Substring(ind));
            var currentDepth = int.Parse(currentTokens[0]);
            var nextDepth = 0;
            if (nextTokens != null)
            {
                nextDepth = int.Parse(nextTokens[0]);
            }
            bookmarks.Add(bookMarkXml);
            if (nextDepth > currentDepth)
            {
                GetBookMarks(bookmarkStrings, index + 1, bookMarkXml);
            }
            else if (nextDepth == currentDepth)
            {
                GetBookMarks(bookmarkStrings, index + 1, bookmarks);
            }
            else
            {
                var backToParent = bookmarks;
                for (int i = nextDepth; i < currentDepth; i++)
                {
                    backToParent = backToParent.Parent;
                }
                GetBookMarks(bookmarkStrings, index + 1, backToParent);
            }
        }

        /// <summary>
        /// The image file name is taken after the first colon, with any directory stripped, and
        /// looked up beside the drawing. If it is missing, nothing is added. UV pairs follow the
        /// header, the vertex pairs and the line indices, so 4 vertices and 6 line indices put them
        /// at token 7 + 8 + 6 + 1 = 22.
        /// </summary>
        private static void CreateXRefImage(string[] tokens, string fileDir, string line, Dictionary<string, byte[]> images, List<DWGElement> result, List<List<Double2>> clipPaths)
        {
            var ind = line.IndexOf(":") + 1;
            var f = Path.GetFileName(line.Substring(ind));
            var p = fileDir + @"\" + f;
            if (File.Exists(p))
            {
                Mesh m = Mesh.Parse(tokens);

                int vertCount = int.Parse(tokens[5]);
                int lineCount = int.Parse(tokens[6]);
                int uvOffset = 7 + vertCount * 2 + lineCount + 1;
                // With a clip path, the image quad is clipped and retriangulated. New UVs are then
                // found by solving each vertex in the basis of the edges from vertex 3 to 2 (u)
                // and from vertex 3 to 0 (v), using perpendicular vectors divided by the
                // determinant. For origo (0,0), edge1 (10,0) and edge2 (0,5), nom is 0.02, so
                // vertex (5,2.5) gets UV (0.5,0.5).
                if (clipPaths.Count > 0)
                {
                    var origo = m.Vertices[3];
                    var edge1 = m.Vertices[2] - origo;
                    var edge2 = m.Vertices[0] - origo;
                    var perpendicularEdge1 = new Double2(edge2.Y, -edge2.X);
                    var perpendicularEdge2 = new Double2(-edge1.Y, edge1.X);
                    var nom = 1.0 / (edge1.X * edge2.Y - edge2.X * edge1.Y);
                    var paramdotX = perpendicularEdge1 * nom;
                    var paramdotY = perpendicularEdge2 * nom;
                    var newVerts = ClipperWrapper2.ClipMesh(new List<List<Double2>>() { m.Vertices }, clipPaths);
                    CreateMesh(m, newVerts);
                    // If the clip leaves nothing, no mesh is added and the image file is not read.
                    if (m.Vertices.Count == 0) return;
                    for (int i = 0; i < m.Vertices.Count; i++)
                    {
                        double u = paramdotX.X * (m.Vertices[i] - origo).X + paramdotX.Y * (m.Vertices[i] - origo).Y;
                        double v = paramdotY.X * (m.Vertices[i] - origo).X + paramdotY.Y * (m.Vertices[i] - origo).Y;
                        var uv = new Double2(u, v);
                        m.UV.Add(uv);
                    }

                }
                else
                {
                    for (int i = 0; i < vertCount * 2; i = i + 2)
                    {
                        m.UV.Add(new Double2(Double.Parse(tokens[uvOffset + i], Globals.nfi), Double.Parse(tokens[uvOffset + i + 1], Globals.nfi)));
                    }
                }
                var pngData = File.ReadAllBytes(p);
                // Images are keyed by content hash, so meshes showing identical files share one
                // byte array.
                var hash = RalsaRo.Util.MD5Tool.Calculate(pngData);
                if (images.ContainsKey(hash))
                {
                    pngData = images[hash];
                }
                else
                {
                    images.Add(hash, pngData);
                }
                m.TextureFile = pngData;
                result.Add(m);
            }
        }

        /// <summary>
        /// The last token is the hex address of a native buffer and the one before it is its
        /// length. The bytes are copied into a managed array, and for DWG and DGN sources the
        /// buffer is released through the wrapper. For any other type this throws, and the caller's
        /// catch then skips just this record. A zero address adds nothing.
        /// </summary>
        private static void CreateEmbeddedImage(string[] tokens, Dictionary<string, byte[]> images, List<DWGElement> result, LoadDWG.filetypes fileType)
        {
            var pntr = new IntPtr(Convert.ToInt64(tokens[tokens.Length - 1], 16));
            if (pntr == IntPtr.Zero) return;
            byte[] data = new byte[int.Parse(tokens[tokens.Length - 2])];
            Marshal.Copy(pntr, data, 0, int.Parse(tokens[tokens.Length - 2]));
            if (fileType == filetypes.dwg || fileType == filetypes.dgn)
            {
                DWGLoaderWrapper.FreeTextBuffer(pntr);
            }
            else
            {
                throw new Exception("Filetype does not support embedded images");
            }
            Mesh m = Mesh.Parse(tokens);

            int vertCount = int.Parse(tokens[5]);
            int lineCount = int.Parse(tokens[6]);
            // This gives the same position as in CreateXRefImage: 8 + 2 * vertCount + lineCount.
            int uvOffset = 6 + lineCount + 2 + vertCount * 2;
            var hash = RalsaRo.Util.MD5Tool.Calculate(data);
            if (images.ContainsKey(hash))
            {
                data = images[hash];
            }
            else
            {
                images.Add(hash, data);
            }
            m.TextureFile = data;
            for (int i = 0; i < vertCount * 2; i = i + 2)
            {
                m.UV.Add(new Double2(Double.Parse(tokens[uvOffset + i], Globals.nfi), Double.Parse(tokens[uvOffset + i + 1], Globals.nfi)));
            }

            result.Add(m);
        }
        /// <summary>
        /// Each pair of hex characters becomes one byte, so "0AFF" gives {0x0A, 0xFF}. An odd
        /// length makes the final Substring throw ArgumentOutOfRangeException.
        /// </summary>
        public static byte[] StringToByteArray(string hex)
        {
            return Enumerable.Range(0, hex.Length)
                             .Where(x => x % 2 == 0)
                             .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                             .ToArray();
        }

        /// <summary>
        /// All four edges count as inside.
        /// </summary>
        private static bool Inside(Double2 min, Double2 max, Double2 p)
        {
            return (p.X >= min.X && p.Y >= min.Y && p.X <= max.X && p.Y <= max.Y);
        }
        /// <summary>
        /// Scales the caller's elements in place, writes the XML by hand so each layer and element
        /// sits on its own tab-indented line, then scales by 1/scale to put them back. The bs_min
        /// and bs_max attributes hold the box of the scaled elements as "x y". A null layer list
        /// writes no layers.
        /// </summary>
        public static void WriteDVGToFile(List<DWGElement> elements, List<LoadDWG.DWGLayer> layers, LoadDWG.filetypes filetype, string filename, double scale = 1.0)
        {
            if (scale != 1)
            {
                foreach (var e in elements)
                {
                    e.Scale(scale);
                }
            }
            AABS boundingSquare = GetBoundingSquare(elements, false);

            using (StreamWriter w = new StreamWriter(filename))
            {
                w.Write("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                w.Write("<CalbedexVectorGraphics Version=\"2.0\" bs_min=\"" + boundingSquare.Min.X.ToString(Globals.nfi) + " " + boundingSquare.Min.Y.ToString(Globals.nfi) + "\" bs_max=\"" + boundingSquare.Max.X.ToString(Globals.nfi) + " " + boundingSquare.Max.Y.ToString(Globals.nfi) + "\" Filetype=\"" + filetype.ToString() + "\">");
                foreach (var l in layers ?? new List<DWGLayer>())
                {
                    w.Write("\n\t" + new XElement(l.WriteXml()).ToString());
                }
                foreach (var e in elements)
                {
                    w.Write("\n\t" + new XElement(e.WriteXml(true)).ToString());
                }
                w.Write("\n</CalbedexVectorGraphics>");
            }
            if (scale != 1)
            {
                foreach (var e in elements)
                {
                    e.Scale(1 / scale);
                }
            }
        }
        /// <summary>
        /// Builds the same document as an XElement. For null elements the root carries only the
        /// Version attribute; otherwise the elements are scaled and restored exactly as in
        /// WriteDVGToFile.
        /// </summary>
        public static XElement WriteDVG(List<DWGElement> elements, List<LoadDWG.DWGLayer> layers, double scale = 1.0)
        {
            XElement dvg = new XElement("CalbedexVectorGraphics");
            dvg.Add(new XAttribute("Version", "2.0"));
            if (elements != null)
            {
                if (scale != 1)
                {
                    foreach (var e in elements)
                    {
                        e.Scale(scale);
                    }
                }
                AABS boundingSquare = GetBoundingSquare(elements, false);
                dvg.Add(new XAttribute("bs_min", boundingSquare.Min.X.ToString(Globals.nfi) + " " + boundingSquare.Min.Y.ToString(Globals.nfi)));
                dvg.Add(new XAttribute("bs_max", boundingSquare.Max.X.ToString(Globals.nfi) + " " + boundingSquare.Max.Y.ToString(Globals.nfi)));
                foreach (var l in layers ?? new List<DWGLayer>())
                {
                    dvg.Add(l.WriteXml());
                }
                foreach (var e in elements)
                {
                    dvg.Add(e.WriteXml(true));
                }
                if (scale != 1)
                {
                    foreach (var e in elements)
                    {
                        e.Scale(1 / scale);
                    }
                }
            }
            return dvg;
        }


        /// <summary>
        /// Same conversion at scale 1.
        /// </summary>
        public static void DWG2DVG(string srcFile, string dstFile, bool ignoreUnitScaling, bool includeAllLayers, bool getPolylines)
        {
            DWG2DVG(srcFile, dstFile, ignoreUnitScaling, includeAllLayers, 1f, getPolylines);
        }
        /// <summary>
        /// Always loads vectorized geometry without endpoints. Scaling is applied permanently to
        /// the freshly loaded list, so WriteDVG is called with 1. File.WriteAllText writes UTF-8
        /// without a byte order mark.
        /// </summary>
        public static void DWG2DVG(string srcFile, string dstFile, bool ignoreUnitScaling, bool includeAllLayers, double scale, bool getPolylines)
        {
            List<LoadDWG.DWGLayer> layers = null;
            var dwg = GetDWGData(srcFile, false, ignoreUnitScaling, includeAllLayers, out layers, getPolylines, true, null);
            foreach (var e in dwg)
            {
                e.Scale(scale);
            }
            var xml = WriteDVG(dwg, layers, 1.0).ToString();
            xml = xml.Replace("”", "&#8221;") // u+201D (8221) right double quotation mark
                                .Replace("“", "&#8220;") // u+201C (8220) left double quotation mark
                                .Replace("„", "&#8222;") // u+201E (8222) double low - 9 quotation mark
                                .Replace("«", "&#171;") // u+00AB(171) left-pointing double angle quotation mark
                                .Replace("‹", "&#8249;") // u+2039(8249) single left-pointing angle quotation mark
                                .Replace("»", "&#187;") // u+00BB(187) right-pointing double angle quotation mark
                                .Replace("›", "&#8250;"); // u+203A(8250) single right-pointing angle quotation mark
            File.WriteAllText(dstFile, xml);
        }
        /// <summary>
        /// Same as the previous overload, except the caller chooses between vectorized and plain
        /// loading.
        /// </summary>
        public static void DWG2DVG(string srcFile, string dstFile, bool ignoreUnitScaling, bool includeAllLayers, double scale, bool getPolylines, bool vectorized)
        {
            List<LoadDWG.DWGLayer> layers = null;
            var dwg = GetDWGData(srcFile, false, ignoreUnitScaling, includeAllLayers, out layers, getPolylines, vectorized, null);
            foreach (var e in dwg)
            {
                e.Scale(scale);
            }
            var xml = WriteDVG(dwg, layers, 1).ToString();
            xml = xml.Replace("”", "&#8221;") // u+201D (8221) right double quotation mark
                                .Replace("“", "&#8220;") // u+201C (8220) left double quotation mark
                                .Replace("„", "&#8222;") // u+201E (8222) double low - 9 quotation mark
                                .Replace("«", "&#171;") // u+00AB(171) left-pointing double angle quotation mark
                                .Replace("‹", "&#8249;") // u+2039(8249) single left-pointing angle quotation mark
                                .Replace("»", "&#187;") // u+00BB(187) right-pointing double angle quotation mark
                                .Replace("›", "&#8250;"); // u+203A(8250) single right-pointing angle quotation mark
            File.WriteAllText(dstFile, xml);
        }

        /// <summary>
        /// The negated character class matches every character outside the listed ranges, and each
        /// match is replaced separately, so XmlSafe("a\x01b", "_") gives "a_b".
        /// </summary>
        public static string XmlSafe(string value, string replacement)
        {
            // Valid characters:
            // 0x9 | 0xA | 0xD | [0x20 - 0xD7FF] | [0xE000 - 0xFFFD] | [0x10000 - 0x10FFF]
            string validXml = "[^" +
                "\x09" + // 0x9
                "\x0A" + // 0xA
                "\x0D" + // 0xD 
                "\x20-\uD7FF" + // 0x20-0xD7FF
                "\uE000-\uFFFD" + // 0xE000-0xFFFD
                "\u10000-\u10FFFF" + // Unicode 4 extended ranges (SMP, SIP, etc.)
                "]";

            return Regex.Replace(value, validXml, replacement);
        }

        /// <summary>
        /// Parses a date string of the form "D:YYYY" followed by optional month, day, hour, minute,
        /// second and zone. Blank input or "null" returns an empty string. A '-' zone adds its
        /// hours and minutes and a '+' zone subtracts them, so "+02'30'" takes 2 hours and 30
        /// minutes off the parsed time. The result uses the current culture's default DateTime
        /// format. Input that does not start with "D:" and four digits makes int.Parse throw
        /// FormatException.
        /// </summary>
        private static string GetDateTimeFromPDFFormat(string input)
        {
            if (string.IsNullOrWhiteSpace(input) || input == "null") return "";

            var parser = "^D:(\\d{4})(\\d{2})?(\\d{2})?(\\d{2})?(\\d{2})?(\\d{2})?([Z|+|-])?(\\d{2})?'?(\\d{2})?'?";
            var matches = Regex.Match(input, parser);
            var y = int.Parse(matches.Groups[1].Value);
            int.TryParse(matches.Groups[2].Value, out var M);
            int.TryParse(matches.Groups[3].Value, out var d);
            int.TryParse(matches.Groups[4].Value, out var h);
            int.TryParse(matches.Groups[5].Value, out var m);
            int.TryParse(matches.Groups[6].Value, out var s);
            var tz = matches.Groups[7]?.Value;
            int.TryParse(matches.Groups[8].Value, out var hz);
            int.TryParse(matches.Groups[9].Value, out var mz);
            if (tz == "-")
            {
                h += hz;
                m += mz;
            }
            else if (tz == "+")
            {
                h -= hz;
                m -= mz;
            }

            return new DateTime(y, M, d, h, m, s).ToString();
        }

    }
}
