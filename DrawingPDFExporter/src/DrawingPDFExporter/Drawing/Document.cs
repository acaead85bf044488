/*
 * Renders loaded DWG drawing elements onto one PDF page with iTextSharp, mapping drawing
 * coordinates to page points through a single affine transform. A caller loads elements and layers
 * with LoadDrawing and may copy settings in with LoadOptions. It then calls either Export, which
 * sizes the page, writes a new file, builds fonts with CreateFonts and draws, or Write, which
 * draws into the caller's content on a page taken from a canvas box after RegisterFonts.
 * DrawContent builds the transform (rotation about the drawing's centre, then the fit from
 * GetTransform), optionally clips the element list, drops hidden layers and sends each element
 * through DrawElement to the arc, line, mesh, text or texture painters. The fields transform,
 * scale, pdfUserUnit, pdfPageSize, clippingBB and the font dictionaries are written by these setup
 * steps and read by every painter, so a drawing must be loaded before exporting and fonts must be
 * built before drawing.
 */
using iTextSharp.awt.geom;
using iTextSharp.text;
using iTextSharp.text.pdf;
using System;
using System.Collections.Generic;
using RalsaRo.Geometry2D;
using RalsaRo.Geometry3D;
using RalsaRo.DWG.Elements;
using RalsaRo.DWG;
using DWGLayer = RalsaRo.DWG.LoadDWG.DWGLayer;
using Rectangle = iTextSharp.text.Rectangle;
using Point = iTextSharp.awt.geom.Point;
using System.IO;
using Calbedex.Utilities.DrawingPDFExporter.OBJToPDF;
using System.Diagnostics;
using System.Linq;
using RalsaRo.DWG.DC2;
using Calbedex.Utilities.DrawingPDFExporter.OBJToPDF.Extensions;
using System.Drawing;
using System.Windows;
using System.Drawing.Imaging;

namespace Calbedex.Utilities.DrawingPDFExporter.Drawing
{
    /// <summary>
    /// Creates a .pdf-file with a drawing in it.
    /// </summary>
    public class Document
    {
        /// <summary>
        /// The maximum size of the pdf page is 14400 pdf units (1 adobe pt = 1/72 of an inch. So the pdf
        /// page dimensions must not exceed 200 inches). If a page size is created to big, adobe reader
        /// in normal mode will no longer show it.
        /// </summary>
        private const int PDF_MAX_SIZE = 14400;

        /// <summary>
        /// Extra multiplier on text height: DrawText uses text.scale * FONTSCALE * scale as the
        /// point size, so a text scale of 2.5 at a drawing scale of 10 gives 2.5 * 1.16 * 10 = 29
        /// points.
        /// </summary>
        private const double FONTSCALE = 1.16;

        /// <summary>
        /// Default line width in page units; arcs and lines use it directly and meshes use it as
        /// their minimum width.
        /// </summary>
        private double strokeWidth = 0.15;
        /// <summary>
        /// The line width of the drawings linework.
        /// </summary>
        public double StrokeWidth { get { return strokeWidth; } set { strokeWidth = value; } }

        /// <summary>
        /// Rotation in degrees.
        /// </summary>
        public double Rotation { get; set; }

        /// <summary>
        /// Use round capped lines.
        /// </summary>
        public bool RoundCap { get; set; }

        /// <summary>
        /// Perform clipping, based on the Clip function.
        /// </summary>
        public bool Clipping { get; set; }


        /// <summary>
        /// Sets the page size of the pdf.
        /// </summary>
        public PageSize PageSize
        {
            // Reading returns the enum even after CalculatePageSize has picked a size
            // automatically.
            get { return pageSize; }
            // Marking the size as manual stops CalculatePageSize from choosing a sheet, and
            // forcing Scale makes GetTransform fit the drawing to the page dimensions; LoadOptions
            // assigns ScaleOrGrow again afterwards, which replaces this value.
            set { pageSize = value; pageSizeSetManually = true; ScaleOrGrow = ScaleOrGrow.Scale; }            
        }
        /// <summary>
        /// Sets the orientation of the pdf.
        /// </summary>
        public Orientation Orientation
        {
            // Returns the orientation that CalculatePageSize chose when none was set manually.
            get { return orientation; }
            // The manual flag makes CalculatePageSize keep this orientation instead of deriving it
            // from the drawing's aspect ratio.
            set { orientation = value; orientationSetManually = true; ScaleOrGrow = ScaleOrGrow.Scale; }
        }
        /// <summary>
        /// Decides the placement of the drawing on the page. Default is Center
        /// </summary>
        public Placement Placement { get; set; }

        /// <summary>
        /// Decides how the drawing is zoomed to fit onto the page. 
        /// </summary>
        public ZoomBehavior ZoomBehavior { get; set; }

        /// <summary>
        /// The fixed center of the drawing. used when using ZoomBehavior.Fixed explicitly.
        /// </summary>
        public Double2 FixedCenter { get; set; }

        /// <summary>
        /// Decides which layers are hidden, by layer name and off state.
        /// </summary>
        public Func<string, bool, bool> HideLayer { get; set; }
        /// <summary>
        /// Decides whether or not filled shapes are drawn.
        /// </summary>
        public bool IgnoreFills { get; set; }

        /// <summary>
        /// Only used if a custom size has been set and grow if needed is used.
        /// </summary>
        public ScaleOrGrow ScaleOrGrow { get; set; }

        /// <summary>
        /// Only set through LoadOptions, and only handed on to TextUtils inside RegisterFonts, so
        /// it affects the Write path and not Export.
        /// </summary>
        private bool AllowDefaultFontFallback { get; set; }

        /// <summary>
        /// The bounding box of the drawing elements.
        /// </summary>
        private AABS boundingBox = new AABS(new Double2(0.0, 0.0), new Double2(0.0, 0.0));
        /// <summary>
        /// Divisor for page coordinates when the page would exceed PDF_MAX_SIZE; it is written to
        /// PdfWriter.Userunit and divides the scale in GetTransform. A 30000-point width gives
        /// ceil(30000 / 14400) = 3 and a 10000-point page.
        /// </summary>
        private int pdfUserUnit = 1;
        /// <summary>
        /// Scale denominator for ZoomBehavior.Fixed: with the default 50, one drawing unit becomes
        /// MillimetersToPoints(1000) / 50, about 2834.6 / 50 = 56.69 points.
        /// </summary>
        private double fixedScale = 50.0;
        /// <summary>
        /// Points per drawing unit, filled by GetTransform in DrawContent or copied from the
        /// options with an external transform; DrawMesh and DrawText use it to scale line widths
        /// and font sizes.
        /// </summary>
        private double scale = 1.0;
        /// <summary>
        /// Lower-left corner of the option rectangle in points, already divided by pdfUserUnit;
        /// only the CenterIfNeeded placement without growth subtracts it.
        /// </summary>
        private Float2 pageRectangleOffset = Float2.Zero;
        /// <summary>
        /// Sets the width and height of the pdf page.
        /// </summary>
        public Rectangle PageRectangle { set { pdfPageSize = value; rectangleSetFromOptions = true; pageSizeSetManually = true;} }
        /// <summary>
        /// When true, bounding-box sizes are read as meters and turned into points through
        /// millimeters (size * 1000) in GetTransform, CalculatePageSize and the Fixed zoom; when
        /// false, GetTransform uses the raw sizes.
        /// </summary>
        private bool isMillimeter = true;
        /// <summary>
        /// All the drawing elements that make up the drawing.
        /// </summary>
        private List<DWGElement> DrawingElements;
        /// <summary>
        /// Reversed in place on load. DrawElement checks element layer ids against its count, and
        /// DrawContent builds the hide map from its entries.
        /// </summary>
        private List<DWGLayer> DrawingLayers;
        /// <summary>
        /// Colour that replaces element colours, with components from 0 to 1; it is only applied
        /// while overrideColors is true.
        /// </summary>
        private Double3 colorOverride;
        /// <summary>
        /// Set by SetAllColors; makes arcs, lines, mesh strokes and text use colorOverride, and
        /// switches mesh fills to the mapping in DrawMesh.
        /// </summary>
        private bool overrideColors;

        /// <summary>
        /// The rectangle of the pdf page. This can be set to a custom size.
        /// </summary>
        private Rectangle pdfPageSize;
        /// <summary>
        /// Once true, Export keeps pdfPageSize instead of building it from PageSize and
        /// Orientation, and CalculatePageSize may enlarge it.
        /// </summary>
        private bool rectangleSetFromOptions = false;
        private PageSize pageSize = PageSize.A4;
        private Orientation orientation = Orientation.Landscape;
        /// <summary>
        /// Set by CalculatePageSize after it grows a custom rectangle; it turns the CenterIfNeeded
        /// placement into full centering in GetTransform.
        /// </summary>
        private bool centerToAvoidCrop = false;
        /// <summary>
        /// Makes CalculatePageSize return before it chooses a sheet size.
        /// </summary>
        private bool pageSizeSetManually;
        /// <summary>
        /// Makes CalculatePageSize keep the current orientation.
        /// </summary>
        private bool orientationSetManually;
        /// <summary>
        /// The fonts used for each .dwg text object.
        /// </summary>
        internal Dictionary<string, byte[]> ReplacementFontsByFontKeyName = new Dictionary<string, byte[]>();
        /// <summary>
        /// Font per key from TextMeshGenerator.FontKeyName, filled by CreateFonts on the Export
        /// path or RegisterFonts on the Write path. DrawText draws no text whose key is missing,
        /// and it changes size, style and colour on these shared objects for each text.
        /// </summary>
        private Dictionary<string, iTextSharp.text.Font> FontsByFontKeyName = new Dictionary<string, iTextSharp.text.Font>();

        /// <summary>
        /// Set by ClipMM. The next GetTransform call rescales clippingBB once with the scale it
        /// computed, then clears the flag so the box is not rescaled again.
        /// </summary>
        private bool scaleClipping = false;
        /// <summary>
        /// The clipping bounding that is used to render the vector graphics.
        /// </summary>
        private AABS clippingBB = new AABS(Double2.Zero, new Double2(100.0, 100.0));

        /// <summary>
        /// The bounding box of the drawing on the canvas.
        /// </summary>
        private AABS drawingBB = null;
        /// <summary>
        /// Drawing-space to page-space transform shared by all painters; DrawContent rebuilds it on
        /// each call unless externalTransform is set.
        /// </summary>
        private AffineTransform transform;
        /// <summary>
        /// When true, DrawContent keeps the transform and scale given through LoadOptions, so
        /// Rotation and the fit from GetTransform are not applied.
        /// </summary>
        private bool externalTransform = false;

        /// <summary>
        /// A class that manages the fonts of a .dwg file with various comparison options.
        /// </summary>
        private FontManager FontManager;

        /// <summary>
        /// Gives an A4 landscape page with centred letterbox fitting, no rotation, round caps, no
        /// clipping and fills drawn.
        /// </summary>
        public Document()
        {
            // Set standard properties
            pageSize = PageSize.A4;
            orientation = Orientation.Landscape;
            Placement = Placement.Center;
            ZoomBehavior = ZoomBehavior.Letterbox;
            Rotation = 0.0;
            // None leaves GetTransform taking the page size from the drawing's own extent until a
            // page size, orientation or rectangle is set.
            ScaleOrGrow = ScaleOrGrow.None;
            RoundCap = true;
            Clipping = false;
            IgnoreFills = false;
            // By default a layer is hidden exactly when its off flag is set, whatever its name.
            HideLayer = (name, off) => { return off; };

            // Initalize empty clipping bounding box
            clippingBB = new AABS(Double2.Zero, new Double2(100.0, 100.0));
        }

        /// <summary>
        /// Loads the drawing from the file path.
        /// </summary>
        /// <param name="DrawingFilePath">Path of the .dwg file.</param>
        public void LoadDrawing(string DrawingFilePath)
        {
            // The old lists are cleared before being replaced; lists handed to the second overload
            // are held by reference, so the caller's own lists are emptied here too.
            if (DrawingElements != null)
                DrawingElements.Clear();
            if (DrawingLayers != null)
                DrawingLayers.Clear();

            // Layers come back through the out parameter together with the element list.
            DrawingElements = DWGUtils.LoadDrawing(DrawingFilePath, out DrawingLayers, false);
            // Reversal changes which entry wins in DrawContent's hide map when two layers share an
            // id, because the first entry seen per id is kept.
            DrawingLayers.Reverse();
        }

        /// <summary>
        /// Takes the caller's lists as they are rather than copying them; the layer list is
        /// reversed in place, and later clipping in DrawContent replaces DrawingElements with a new
        /// list.
        /// </summary>
        public void LoadDrawing(List<DWGElement> elements, List<DWGLayer> layers)
        {
            if (DrawingElements != null)
                DrawingElements.Clear();
            if (DrawingLayers != null)
                DrawingLayers.Clear();

            DrawingElements = elements;
            DrawingLayers = layers;
            DrawingLayers.Reverse();
        }

        public void Export(string outputPath)
        {
            // Returns without writing anything when no drawing is loaded or the target folder does
            // not exist.
            if (DrawingElements == null || DrawingElements.Count < 1) return;
            if (!System.IO.Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(outputPath)))) return;

            // The bounding box in drawing units feeds both CalculatePageSize and the fit in
            // GetTransform.
            boundingBox = LoadDWG.GetBoundingSquare(DrawingElements, false);
            // Must run before pdfPageSize is built below, because it may change pageSize,
            // orientation, pdfPageSize and pdfUserUnit.
            CalculatePageSize();

            if (!rectangleSetFromOptions)
            {
                // The iTextSharp size constants are portrait, so Rotate swaps width and height for
                // landscape; A4 becomes 842 by 595 points.
                pdfPageSize = ConvertPaperSize(PageSize);
                if (Orientation == Orientation.Landscape)
                {
                    pdfPageSize = pdfPageSize.Rotate();
                }
            }

            iTextSharp.text.Document document = new iTextSharp.text.Document(pdfPageSize);
            // FileMode.Create replaces any file already at the path.
            FileStream fileStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write);

            PdfWriter pdfWriter = PdfWriter.GetInstance(document, fileStream);
            // Must be set before the document is opened so the page is written with this unit.
            pdfWriter.Userunit = pdfUserUnit;

            document.Open();
            document.NewPage();

            // Drawing goes straight onto the page content, bypassing iTextSharp's layout of
            // paragraphs.
            PdfContentByte cb = pdfWriter.DirectContent;

            try
            {
                // CreateFonts fills FontsByFontKeyName, which DrawText reads, so it has to run
                // before DrawContent.
                CreateFonts();
                DrawContent(cb);
            }
            catch (TextUtils.FontMissingException exception)
            {
                // Marking the page as not empty lets Close finish without iTextSharp's error for a
                // document with no pages.
                pdfWriter.PageEmpty = false;
                document.Close();
                document.Dispose();
                fileStream.Close();
                pdfWriter.Close();

                // A failure to delete the partial file is ignored so the font exception itself
                // reaches the caller.
                try
                {
                    File.Delete(outputPath);
                }
                catch
                {
                }

                throw exception;
            }
            catch
            {
                // Other errors only release the file handle and are rethrown unchanged; the
                // partial file stays on disk.
                fileStream.Close();
                throw;
            }

            // DrawContent can replace DrawingElements with a clipped list, which may be empty, so
            // the page is forced out even when nothing was drawn.
            if (DrawingElements.Count < 1)
            {
                pdfWriter.PageEmpty = false;
            }

            document.Close();
            document.Dispose();
            fileStream.Close();
            pdfWriter.Close();
        }

        /// <summary>
        /// Create fonts for the document.
        /// </summary>
        protected void CreateFonts()
        {
            // Resets font state in TextUtils and gets a fresh FontManager, so fonts from an
            // earlier export are not reused.
            TextUtils.ClearOldFontFiles();
            FontManager = TextUtils.CreateFontManager();

            // Check all dwg elements for texts and fonts
            List<KeyValuePair<Text, int>> textElements = new List<KeyValuePair<Text, int>>();
            // Font entries without a name are skipped, and a later entry with the same name
            // replaces an earlier one.
            Dictionary<string, RalsaRo.DWG.Elements.Font> fontsByName = new Dictionary<string, RalsaRo.DWG.Elements.Font>();
            foreach (var element in DrawingElements)
            {
                Text text = element as Text;

                if (text != null)
                {
                    textElements.Add(new KeyValuePair<Text, int>(text, 0));
                }

                var font = element as RalsaRo.DWG.Elements.Font;



                if (font != null && font.name != null && font.name != "")
                {
                    fontsByName[font.name] = font;
                }
            }

            FontManager.GenerateTypefaces(textElements, DrawingLayers, fontsByName, LoadDWG.filetypes.dwg, false);

            // Register fonts in the font manager.
            foreach (var kv in FontManager.TypefaceByFontKeyName)
            {
                // GetFontData yields null if the typeface's data stream cannot be read.
                byte[] fontData = GetFontData(((GlyphTypefaceWrapper)kv.Value));


                iTextSharp.text.Font font = TextUtils.GetFont(fontData);
                // Keyed by the manager's font key, so DrawText finds the font through the same
                // TextMeshGenerator.FontKeyName key.
                FontsByFontKeyName[kv.Key] = font;


                // Finds the correct replacement font            
                string filename = kv.Key.Split('|')[0];
                RalsaRo.DWG.Elements.Font dwgFont;
                ITypeface typeface;

                // A replacement is recorded only when the DWG font entry carries file data and the
                // manager also resolved a system typeface for this key.
                if (fontsByName.TryGetValue(filename, out dwgFont) && dwgFont.file != null && dwgFont.file.Length != 0 && FontManager.TypefaceBySystemFontKeyName.TryGetValue(kv.Key, out typeface) && typeface != null)
                {
                    ReplacementFontsByFontKeyName[kv.Key] = fontData;
                }
            }
        }

        /// <summary>
        /// Copies the whole typeface stream into memory; any exception while opening or reading it
        /// gives null instead of a byte array.
        /// </summary>
        protected byte[] GetFontData(GlyphTypefaceWrapper typeface)
        {
            try
            {
                using (Stream stream = typeface.GetDataStream())
                using (MemoryStream ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    return ms.ToArray();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes the dwg components that constitute the drawing to the pdf.
        /// </summary>
        /// <param name="content">The pdf content.</param>
        /// <param name="writer">The pdf writer.</param>
        /// <param name="drawingBB">The drawing bounding box.</param>
        public void Write(PdfContentByte content, PdfWriter writer, AABS drawingBB)
        {
            // Returns without drawing when nothing is loaded or when the canvas box has an area
            // below 0.01 square units.
            if (DrawingElements == null || DrawingElements.Count < 1) return;
            if (drawingBB == null || drawingBB.Size.X * drawingBB.Size.Y < 0.01) return;

            double dwgWidth = drawingBB.Size.X;
            double dwgHeight = drawingBB.Size.Y;

            // Larger canvases get a user unit so the page stays within PDF_MAX_SIZE; a 20000 by
            // 5000 box gives ceil(20000 / 14400) = 2.
            if (dwgWidth > PDF_MAX_SIZE || dwgHeight > PDF_MAX_SIZE)
            {
                double max = Math.Max(dwgWidth, dwgHeight);
                pdfUserUnit = (int)Math.Ceiling(max / PDF_MAX_SIZE);
            }

            // The page rectangle is the canvas box divided by the user unit, so it keeps the box's
            // offset from the origin.
            pdfPageSize = new Rectangle((float)drawingBB.Min.X / pdfUserUnit, (float)drawingBB.Min.Y / pdfUserUnit, (float)drawingBB.Max.X / pdfUserUnit, (float)drawingBB.Max.Y / pdfUserUnit);
            // Stored so the Canvas placement in GetTransform can move the drawing to the box's
            // lower-left corner.
            this.drawingBB = drawingBB;
            // Recomputed here because Write does not go through Export.
            boundingBox = LoadDWG.GetBoundingSquare(DrawingElements, false);

            // Fonts are built with RegisterFonts here, not CreateFonts as in Export, and must
            // exist before DrawContent reaches any text.
            RegisterFonts();

            DrawContent(content);
        }

        private void DrawContent(PdfContentByte content)
        {
            if (DrawingElements == null || DrawingElements.Count < 1) return;
            DrawingUtils.FixAdobeReader(content); // Adobe Reader fix

            if (!externalTransform)
            {
                // Starts from identity, and the rotation and fit below are concatenated onto it.
                transform = new AffineTransform();

                AffineTransform rotate = new AffineTransform();
                if (Rotation != 0.0)
                {
                    // Replaces the boundingBox field with the box around the rotated corners, so
                    // the fit below sizes the page for the rotated extent.
                    boundingBox = this.GetRotatedBoundingBox(out rotate);
                }

                AffineTransform fitTransform = GetTransform(boundingBox, pdfPageSize, out scale);
                // preConcatenate puts the fit after the rotation: points are first turned about
                // the drawing centre, then scaled and placed on the page.
                rotate.preConcatenate(fitTransform);
                transform.Concatenate(rotate);
            }

            if (Clipping)
            {
                // clippingBB is in page coordinates; it is taken back into drawing space below so
                // that whole elements can be dropped before drawing.
                AABS clippingAABS = this.clippingBB;

                if (Rotation != 0.0)
                {
                    // The clip box's corners are turned by the opposite of Rotation about the
                    // box's own centre, and the axis-aligned box around them replaces it.
                    AffineTransform rotation = new AffineTransform();
                    rotation.Translate(clippingAABS.Center.X, clippingAABS.Center.Y);
                    rotation.Rotate(DrawingUtils.DegreesToRadians(-Rotation));
                    rotation.Translate(-clippingAABS.Center.X, -clippingAABS.Center.Y);

                    Point[] points = new Point[]
                    {
                        new Point(clippingAABS.Min.X, clippingAABS.Min.Y),
                        new Point(clippingAABS.Min.X, clippingAABS.Max.Y),
                        new Point(clippingAABS.Max.X, clippingAABS.Min.Y),
                        new Point(clippingAABS.Max.X, clippingAABS.Max.Y),
                    };
                    rotation.Transform(points, 0, points, 0, 4);

                    clippingAABS = new AABS();

                    foreach (Point point in points)
                    {
                        clippingAABS.Update(new Double2(point.x, point.y));
                    }
                }

                // Receives the scale from the extra GetTransform call, which is discarded.
                double placeholderScale = 1.0;

                // here we need the transform not including scale translations
                AffineTransform invertedTransform = GetTransform(boundingBox, pdfPageSize, out placeholderScale).CreateInverse();
                // The inverted fit maps the page-space clip box into drawing coordinates, where
                // DWGUtils.Clip can compare it with element geometry.
                clippingAABS = LinearAlgebra.TransformBoundingBox(clippingAABS, invertedTransform);

                // The clipped list replaces the loaded one, so later calls work on the reduced
                // set.
                DrawingElements = DWGUtils.Clip(DrawingElements, clippingAABS);
            }

            // Maps layer id to hidden; when ids repeat, the first layer seen wins.
            Dictionary<int, bool> hideLayerDict = new Dictionary<int, bool>();

            foreach (var layer in DrawingLayers)
            {
                if (!hideLayerDict.ContainsKey(layer.id))
                {
                    hideLayerDict.Add(layer.id, HideLayer(layer.name, layer.off));
                }
            }

            // Also clips the page output to the unrotated clippingBB rectangle, on top of the
            // element clipping above.
            if (Clipping)
            {
                // SaveState is paired with the RestoreState after the loop, so the clip path ends
                // with this drawing.
                content.SaveState();
                content.Rectangle((float)clippingBB.Min.X, (float)clippingBB.Min.Y, (float)clippingBB.Size.X, (float)clippingBB.Size.Y);
                content.Clip();
                content.NewPath();
            }

            foreach (var element in DrawingElements)
            {
                // An element is drawn only when its layer id is in the map and the layer is not
                // hidden; elements on unknown ids are dropped.
                if (hideLayerDict.ContainsKey(element.layerid) && hideLayerDict[element.layerid] == false)
                {
                    DrawElement(element, content, transform, scale);
                }
            }

            if (Clipping)
            {
                content.RestoreState();
            }
        }

        /// <summary>
        /// Returns the axis-aligned box around the four corners of boundingBox turned by Rotation
        /// about its centre, and outputs that rotation. A box from (0,0) to (4,2) turned 90 degrees
        /// about (2,1) gives a box from (1,-1) to (3,3), so width and height swap.
        /// </summary>
        private AABS GetRotatedBoundingBox(out AffineTransform rotate)
        {
            rotate = new AffineTransform();
            rotate.Translate(boundingBox.Center.X, boundingBox.Center.Y);
            rotate.Rotate(DrawingUtils.DegreesToRadians(Rotation));
            rotate.Translate(-boundingBox.Center.X, -boundingBox.Center.Y);

            if (boundingBox != null && Rotation != 0.0)
            {
                Point[] points = new Point[]
                {
                        new Point(boundingBox.Min.X, boundingBox.Min.Y),
                        new Point(boundingBox.Min.X, boundingBox.Max.Y),
                        new Point(boundingBox.Max.X, boundingBox.Min.Y),
                        new Point(boundingBox.Max.X, boundingBox.Max.Y),
                };
                rotate.Transform(points, 0, points, 0, 4);

                AABS rotatedBB = new AABS();

                foreach (Point point in points)
                {
                    rotatedBB.Update(new Double2(point.x, point.y));
                }

                return rotatedBB;
            }

            // With no rotation the box comes back unchanged and the identity-free rotation
            // transform is still given out.
            return boundingBox;
        }

        /// <summary>
        /// Draws a .dwg element structure to the pdf content.
        /// </summary>
        /// <param name="element">The .dwg element.</param>
        /// <param name="content">The pdf content.</param>
        /// <param name="transform">The transform from .dwg space to pdf space.</param>
        /// <param name="scale">The scale of the drawing in pdf space.</param>
        /// <param name="cutBB">A boundingbox to clip elements to.</param>
        private void DrawElement(DWGElement element, PdfContentByte content, AffineTransform transform, double scale = 1.0, AABS cutBB = null)
        {
            // Layer ids are checked against the number of layers as index bounds, separately from
            // the id lookup in DrawContent.
            if (element.layerid < 0 || element.layerid > DrawingLayers.Count() - 1)
                return;

            // Any element type not listed below, such as font entries, draws nothing.
            if (element is Arc)
            {
                DrawArc(element, content, transform, scale, cutBB);
            }
            else if (element is Line)
            {
                DrawLine(element, content, transform, scale, cutBB);
            }
            else if (element is Mesh)
            {
                DrawMesh(element, content, transform, scale, cutBB);
            }
            else if (element is Text)
            {
                DrawText(element, content, transform, scale, cutBB);
            }
            else if (element is Polyline)
            {
                // Polylines are drawn by sending each of their primitives back through this
                // dispatch.
                foreach (var primitive in (element as Polyline).primitives)
                {
                    DrawElement(primitive, content, transform, scale, cutBB);
                }
            }
            else if (element is EllipticArc)
            {
                // Elliptic arcs are flattened into vertex pairs, each pair drawn as a Line with
                // the colour of its first vertex.
                List<Double2> lineVertices = new List<Double2>();
                List<int> colors = new List<int>();
                (element as EllipticArc).AddLines(ref lineVertices, ref colors, new AABS());

                for (int i = 0; i < lineVertices.Count(); i += 2)
                {
                    Line line = new Line(lineVertices[i], lineVertices[i + 1], colors[i], element.layerid);
                    DrawElement(line, content, transform, scale, cutBB);
                }
            }
        }

        /// <summary>
        /// Draws one circular arc or full circle in page coordinates, computing radius and angles
        /// after the transform.
        /// </summary>
        private void DrawArc(DWGElement element, PdfContentByte content, AffineTransform transform, double scale, AABS cutBB)
        {
            Arc arc = element as Arc;
            if (arc == null) return;

            Double2 start = arc.start;
            Double2 end = arc.end;
            Double2 center = arc.center;

            Double3 rgb;
            double a;
            // The alpha value is read but arcs are stroked opaque.
            DrawingUtils.ToColor(arc.rgb, out rgb, out a);

            // Invalid arc
            if (LinearAlgebra.IsInvalid(start) || LinearAlgebra.IsInvalid(center) || LinearAlgebra.IsInvalid(end))
            {
                return;
            }

            // The endpoints are transformed before the radius is measured, so radius and angles
            // are in page units and include the rotation.
            start = LinearAlgebra.Multiply(start, transform);
            end = LinearAlgebra.Multiply(end, transform);
            center = LinearAlgebra.Multiply(center, transform);

            // Skip arcs that are not inside the cutting area
            if (cutBB != null)
            {
                // With a cut box, an arc is skipped unless its start, end and centre all lie
                // inside it.
                if(!cutBB.Contains(start) || !cutBB.Contains(end) || !cutBB.Contains(center))
                {
                    return;
                }
            }

            // The radius is the distance from the transformed start to the transformed centre.
            float radius = (float)Math.Sqrt((start.X - center.X) * (start.X - center.X) + (start.Y - center.Y) * (start.Y - center.Y));

            Vector axis = new Vector(1.0, 0);
            Vector startVector = new Vector(start.X - center.X, start.Y - center.Y);
            startVector.Normalize();
            Vector endVector = new Vector(end.X - center.X, end.Y - center.Y);
            endVector.Normalize();

            // Vector.AngleBetween gives signed degrees from the x-axis in the range -180 to 180.
            float startAngle = (float)Vector.AngleBetween(axis, startVector);
            float endAngle = (float)Vector.AngleBetween(axis, endVector);

            // Start angles are moved into 0 to 360 degrees.
            if (startAngle < 0)
            {
                startAngle += 360.0f;
            }

            // The end angle is raised past the start so the sweep runs counterclockwise. A start
            // of -90 becomes 270 and an end of 45 becomes 405, a 135-degree sweep.
            if (endAngle < startAngle)
            {
                endAngle += 360.0f;
            }

            content.SaveState();

            if (overrideColors)
            {
                content.SetColorStroke(DrawingUtils.ToColor(this.colorOverride));
            }
            else
            {
                content.SetColorStroke(DrawingUtils.ToColor(rgb));
            }

            content.SetLineWidth((float)StrokeWidth);

            // Matching endpoints are drawn as a full circle instead of a zero-length arc.
            if (start.Equals(end))
            {
                content.Circle((float)center.X, (float)center.Y, radius);
            }
            else
            {
                // iTextSharp's Arc takes the bounding square of the circle, a start angle and a
                // sweep extent, all in degrees.
                content.Arc((float)(center.X - radius), (float)(center.Y - radius), (float)(center.X + radius), (float)(center.Y + radius), startAngle, endAngle - startAngle);
            }
            
            content.Stroke();
            content.RestoreState();
        }

        private void DrawLine(DWGElement element, PdfContentByte content, AffineTransform transform, double scale, AABS cutBB)
        {
            Line line = element as Line;
            if (line == null) return;

            Double2 start = line.start;
            Double2 end = line.end;

            Double3 rgb;
            double a;
            // The alpha value is read but lines are stroked opaque.
            DrawingUtils.ToColor(line.rgb, out rgb, out a);
            
            // Invalid line
            if (LinearAlgebra.IsInvalid(start) || LinearAlgebra.IsInvalid(end))
            {
                return;
            }

            content.SaveState();

            if (overrideColors)
            {
                content.SetColorStroke(DrawingUtils.ToColor(this.colorOverride));
            }
            else
            {
                content.SetColorStroke(DrawingUtils.ToColor(rgb));
            }

            content.SetLineWidth((float)StrokeWidth);

            // Round caps extend each end by half the line width in a semicircle; projecting square
            // caps extend it by half the width as a square.
            if (RoundCap)
            {
                content.SetLineCap(PdfContentByte.LINE_CAP_ROUND);
            }
            else
            {
                content.SetLineCap(PdfContentByte.LINE_CAP_PROJECTING_SQUARE);
            }

            start = LinearAlgebra.Multiply(start, transform);
            end = LinearAlgebra.Multiply(end, transform);


            content.MoveTo((float)start.X, (float)start.Y);
            content.LineTo((float)end.X, (float)end.Y);            

            content.Stroke();
            content.RestoreState();
        }

        /// <summary>
        /// Strokes a mesh's edge list as one path, then fills its triangles unless fills are
        /// ignored or a texture is present, and finally paints the texture.
        /// </summary>
        private void DrawMesh(DWGElement element, PdfContentByte content, AffineTransform transform, double scale, AABS cutBB)
        {
            Mesh mesh = element as Mesh;
            if (mesh == null) return;

            Double3 rgb;
            double a;
            DrawingUtils.ToColor(mesh.rgb, out rgb, out a);

            content.SaveState();

            // A positive alpha strokes with a spot colour built from the RGB, using alpha as its
            // tint; otherwise a plain RGB stroke is used.
            if (a > 0.0)
            {
                PdfSpotColor spot = new PdfSpotColor("spotColorName", DrawingUtils.ToColor(rgb));
                content.SetColorStroke(spot, (float)a);
            }
            else
            {
                content.SetColorStroke(DrawingUtils.ToColor(rgb));
            }

            // The override is applied after the colour above, so it replaces that colour.
            if (overrideColors)
            {
                content.SetColorStroke(DrawingUtils.ToColor(colorOverride));
            }

            // Mesh widths scale with the drawing but never go below StrokeWidth: 0.001 units at a
            // scale of 56.7 gives 0.057, which is raised to 0.15.
            double width = mesh.LineWidth * scale;
            if (width < StrokeWidth)
            {
                width = StrokeWidth;
            }
            content.SetLineWidth((float)width);

            if (RoundCap)
            {
                content.SetLineCap(PdfContentByte.LINE_CAP_ROUND);
            }
            else
            {
                content.SetLineCap(PdfContentByte.LINE_CAP_PROJECTING_SQUARE);
            }

            // Lines holds vertex index pairs, one pair per segment; a trailing unpaired index is
            // ignored.
            for (int i = 0; i < mesh.Lines.Count - 1; i += 2)
            {
                Double2 start = mesh.Vertices[mesh.Lines[i]];
                Double2 end = mesh.Vertices[mesh.Lines[i + 1]];

                if (LinearAlgebra.IsInvalid(start) || LinearAlgebra.IsInvalid(end))
                {
                    continue;
                }

                start = LinearAlgebra.Multiply(start, transform);
                end = LinearAlgebra.Multiply(end, transform);

                // A new subpath starts only when a segment does not begin at the previous
                // segment's end index, so indices [0,1,1,2] become MoveTo v0, LineTo v1, LineTo v2
                // and the joins connect.
                if (i == 0 || mesh.Lines[i] != mesh.Lines[i - 1])
                {
                    content.MoveTo((float)start.X, (float)start.Y);
                }
                
                content.LineTo((float)end.X, (float)end.Y);
            }

            content.Stroke();

            // At least three triangle indices are needed; textured meshes get no flat fill, since
            // the texture is drawn over them.
            if (mesh.Triangles.Count > 2 && !IgnoreFills && mesh.TextureFile == null)
            {
                Double3 fillRgb;
                DrawingUtils.ToColor(mesh.FillRGB, out fillRgb, out a);
                // Each triangle is filled and also stroked with a zero-width line in the fill
                // colour, which in PDF draws the thinnest line the device can show around it.
                content.SetLineWidth(0f);

                content.SetColorFill(DrawingUtils.ToColor(fillRgb));
                content.SetColorStroke(DrawingUtils.ToColor(fillRgb));

                // Fill colours under an override: with a black override a red fill (1,0,0) has
                // mean 0.333 and becomes gray 0.333. With a white override, a black fill equal to
                // the stroke colour becomes white, and any other non-white fill gets the override
                // colour with alpha 0.
                if (overrideColors)
                {
                    a = 1.0;

                    double mean = (fillRgb.X + fillRgb.Y + fillRgb.Z) / 3.0;
                    Double3 col = new Double3();
                    // The override counts as white here when any of its components is 1 or more.
                    if ((colorOverride.X < 1.0 && colorOverride.Y < 1.0 && colorOverride.Z < 1.0) || mean > 0.999)
                    {
                        // If override is not white:
                        // Black or gray fills => gray fills
                        // White fills => uneffected
                        // Otherwise all fills follow color override
                        col = new Double3(mean, mean, mean);
                    }
                    else if (mean < 0.001 && fillRgb == rgb)
                    {
                        col = colorOverride;
                    }
                    else
                    {
                        col = colorOverride;
                        a = 0.0;
                    }

                    content.SetColorFill(DrawingUtils.ToColor(col, a));
                    content.SetColorStroke(DrawingUtils.ToColor(col, a));
                }

                // Each index triple is drawn as its own closed path and filled and stroked at
                // once.
                for (int i = 0; i < mesh.Triangles.Count - 1; i += 3)
                {
                    Double2 start = LinearAlgebra.Multiply(mesh.Vertices[mesh.Triangles[i]], transform);
                    Double2 end = LinearAlgebra.Multiply(mesh.Vertices[mesh.Triangles[i + 1]], transform);
                    Double2 end2 = LinearAlgebra.Multiply(mesh.Vertices[mesh.Triangles[i + 2]], transform);

                    content.MoveTo((float)start.X, (float)start.Y);
                    content.LineTo((float)end.X, (float)end.Y);
                    content.LineTo((float)end2.X, (float)end2.Y);
                    content.LineTo((float)start.X, (float)start.Y);
                    content.FillStroke();
                }
            }

            // State is restored before the texture so the fill and stroke settings above do not
            // carry into it.
            content.RestoreState();

            if (mesh.TextureFile != null)
            {
                // TextureFile is passed as image bytes with no file name, so DrawTexture decodes
                // it from memory.
                Texture texture = new Texture(mesh.Vertices, mesh.Triangles, mesh.UV, mesh.TextureFile, null);

                DrawTexture(texture, content, transform);
            }
        }

        /// <summary>
        /// Parameters for DrawImage: a position in drawing space, a size and how they are turned
        /// into page placement.
        /// </summary>
        struct DrawableImage
        {
            /// <summary>
            /// When true, Position is the centre of the image rather than its lower-left corner.
            /// </summary>
            public bool Center { get; set; }
            /// <summary>
            /// When true, Width and Height are drawing-space lengths converted through the
            /// transform; otherwise they are a page-space box the image is fitted into.
            /// </summary>
            public bool TransformSize { get; set; }

            public Double2 Position { get; set; }

            public double Width { get; set; }
            public double Height { get; set; }
            public string FileName { get; set; }

            /// <summary>
            /// Fill opacity set on the content before the image is added.
            /// </summary>
            public double Alpha { get; set; }

            /// <summary>
            /// Read by DrawImage only when FileName is null.
            /// </summary>
            public byte[] TextureBytes; // Used when no file name is given

            public bool CropImage { get; set; }
            /// <summary>
            /// Passed directly to iTextSharp's Image.Rotation, which takes radians.
            /// </summary>
            public double Rotation { get; set; }
        }

        /// <summary>
        /// Solves for the affine map that carries UV0, UV1 and UV2 onto vertex0, vertex1 and
        /// vertex2. It moves UV0 to the origin, maps u1 and u2 to the unit axes with the inverted
        /// 2x2 matrix, sends the unit axes to v1 and v2, and moves the origin to vertex0. UVs
        /// (0,0),(1,0),(0,1) with vertices (10,10),(14,10),(10,13) give a 4 by 3 scale at offset
        /// (10,10).
        /// </summary>
        private bool TryGetUVToVertexTransform(Double2 vertex0, Double2 vertex1, Double2 vertex2, Double2 UV0, Double2 UV1, Double2 UV2, out AffineTransform transform)
        {
            transform = null;


            AffineTransform firstUVTranslationInverse = AffineTransform.GetTranslateInstance(-UV0.X, -UV0.Y);
            AffineTransform firstVertexTranslationInverse = AffineTransform.GetTranslateInstance(-vertex0.X, -vertex0.Y);
            AffineTransform firstVertexTranslation = AffineTransform.GetTranslateInstance(vertex0.X, vertex0.Y);

            Double2 u1 = LinearAlgebra.Multiply(UV1, firstUVTranslationInverse);
            Double2 u2 = LinearAlgebra.Multiply(UV2, firstUVTranslationInverse);

            // The columns are u1 and u2, in the same m00, m10, m01, m11 order as AffineTransform's
            // constructor.
            Double2x2 uvMatrix = new Double2x2(u1.X, u1.Y, u2.X, u2.Y);
            Double2x2 UVTransformation;

            // Fails when the UVs are collinear, that is when the determinant is below 0.00001 in
            // size.
            if (uvMatrix.TryGetInverse(out UVTransformation))
            {
                Double2 v1 = LinearAlgebra.Multiply(vertex1, firstVertexTranslationInverse);
                Double2 v2 = LinearAlgebra.Multiply(vertex2, firstVertexTranslationInverse);

                // Sends (1,0) to v1 and (0,1) to v2, with no translation.
                AffineTransform vertexMatrix = new AffineTransform(v1.X, v1.Y, v2.X, v2.Y, 0.0, 0.0);

                AffineTransform UVTransformAT = UVTransformation.ToAffineTransform();

                // Each preConcatenate applies after the previous step, so the final order is: UV
                // translation, UV inverse, vertex matrix, vertex translation.
                transform = firstUVTranslationInverse;
                transform.preConcatenate(UVTransformAT);
                transform.preConcatenate(vertexMatrix);
                transform.preConcatenate(firstVertexTranslation);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Holds a mesh's geometry and image in the form DrawTexture expects: vertex positions,
        /// triangle indices, per-vertex texture coordinates and the image bytes or path.
        /// </summary>
        struct Texture
        {
            /// <summary>
            /// Box around all vertices; when there are no texture coordinates the whole image is
            /// stretched over it.
            /// </summary>
            internal AABS Aabs;
            internal Double2[] Vertices;
            internal int[] Indices;
            internal Double2[] TexCoords;

            internal byte[] TextureData;

            /// <summary>
            /// The path of the image.
            /// </summary>
            internal string FileName;

            internal Texture(List<Double2> vertices, List<int> indices, List<Double2> uv, byte[] textureData, string fileName)
            {
                Aabs = new AABS();
                // Computed before the arrays are copied, from the caller's vertex list.
                Aabs.Update(vertices);

                Vertices = vertices.ToArray();


                if (uv.Count > 0)
                {
                    // Sized to the vertex count so DrawTexture's length check passes; vertices
                    // beyond the UV list keep (0,0).
                    TexCoords = new Double2[vertices.Count];
                    for (int i = 0; i < uv.Count; ++i)
                    {
                        // V is flipped, so (0.2, 0.3) becomes (0.2, 0.7).
                        TexCoords[i] = new Double2(uv[i].X, 1.0 - uv[i].Y);
                    }
                }
                else
                {
                    // An empty array makes DrawTexture stretch the image over Aabs instead of
                    // mapping it per triangle.
                    TexCoords = new Double2[0];
                }

                Indices = indices.ToArray();

                TextureData = textureData;

                FileName = fileName;
            }
        }

        /// <summary>
        /// Minimal 2x2 matrix whose fields follow AffineTransform's column order, used to invert
        /// the UV basis.
        /// </summary>
        internal class Double2x2
        {
            internal double M00, M10, M01, M11;

            internal Double2x2(double m00, double m10, double m01, double m11)
            {
                M00 = m00;
                M10 = m10;
                M01 = m01;
                M11 = m11;
            }

            internal AffineTransform ToAffineTransform()
            {
                return new AffineTransform(M00, M10, M01, M11, 0.0, 0.0);
            }

            /// <summary>
            /// Uses the closed-form inverse, the adjugate divided by the determinant; determinants
            /// below 0.00001 in size count as singular and give null.
            /// </summary>
            internal bool TryGetInverse(out Double2x2 inverse)
            {
                double det = M00 * M11 - M10 * M01;

                if(Math.Abs(det) < 0.00001)
                {
                    inverse = null;
                    return false;
                }

                double detInv = 1.0 / det;

                inverse = new Double2x2(   
                    detInv * M11,
                    -detInv * M10,
                    -detInv * M01,
                    detInv * M00
                );
                return true;
            }
        }

        /// <summary>
        /// Paints an image over mesh geometry, either stretched over the bounding box or mapped
        /// triangle by triangle through each triangle's UV map.
        /// </summary>
        private void DrawTexture(Texture texture, PdfContentByte content, AffineTransform transform)
        {
            // One invalid vertex cancels the whole texture.
            foreach (var vertex in texture.Vertices)
            {
                if (LinearAlgebra.IsInvalid(vertex))
                {
                    return;
                }
            }

            iTextSharp.text.Image TexturedImage = null;

            // A file name takes precedence over the byte data; both are decoded by System.Drawing
            // and handed to iTextSharp as PNG.
            if (texture.FileName != null)
            {
                using (System.Drawing.Image image = System.Drawing.Image.FromFile(texture.FileName))
                {
                    TexturedImage = iTextSharp.text.Image.GetInstance(image, System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            else
            {
                using (MemoryStream stream = new MemoryStream(texture.TextureData))
                using (System.Drawing.Image image = System.Drawing.Image.FromStream(stream))
                {

                    TexturedImage = iTextSharp.text.Image.GetInstance(image, System.Drawing.Imaging.ImageFormat.Png);
                }
            }

            // Opacity is reset to full so an earlier alpha does not fade the texture.
            DrawingUtils.SetAlphaFill(content, 1.0);

            if (texture.TexCoords.Length == 0)
            {
                // Sends the unit square to the box and then to the page: with box min (2,3) and
                // size (4,1) the image covers (2,3) to (6,4) in drawing units before the drawing
                // transform.
                var scaleMatrix = AffineTransform.GetScaleInstance(texture.Aabs.Size.X, texture.Aabs.Size.Y);
                scaleMatrix.preConcatenate(AffineTransform.GetTranslateInstance(texture.Aabs.Min.X, texture.Aabs.Min.Y));
                scaleMatrix.preConcatenate(transform);

                content.AddImage(TexturedImage, scaleMatrix);
            }
            else
            {
                // The per-triangle path needs exactly one texture coordinate per vertex; otherwise
                // nothing is drawn.
                if (texture.Vertices.Length != texture.TexCoords.Length)
                {
                    return;
                }

                for (int i = 0; i < texture.Indices.Length; i += 3)
                {
                    AffineTransform triangleToUVTransform; // We use a function to solve the simultaneous equations needed to calculate the texture transform.
                    if (TryGetUVToVertexTransform(
                        texture.Vertices[texture.Indices[i]],
                        texture.Vertices[texture.Indices[i + 1]],
                        texture.Vertices[texture.Indices[i + 2]],
                        texture.TexCoords[texture.Indices[i]],
                        texture.TexCoords[texture.Indices[i + 1]],
                        texture.TexCoords[texture.Indices[i + 2]],
                        out triangleToUVTransform)) // Returns false if the texture coordinates are degenerate.
                    {
                        triangleToUVTransform.preConcatenate(transform); // Create total transformation


                        // Draw triangle clipped texture.
                        content.SaveState();

                        // The triangle's page-space corners form the clip path, so only the part
                        // of the image that falls inside the triangle shows.
                        Double2 A = LinearAlgebra.Multiply(texture.Vertices[texture.Indices[i]], transform);
                        Double2 B = LinearAlgebra.Multiply(texture.Vertices[texture.Indices[i + 1]], transform);
                        Double2 C = LinearAlgebra.Multiply(texture.Vertices[texture.Indices[i + 2]], transform);

                        content.MoveTo((float)A.X, (float)A.Y);
                        content.LineTo((float)B.X, (float)B.Y);
                        content.LineTo((float)C.X, (float)C.Y);
                        content.ClosePath();

                        content.Clip();
                        content.NewPath();

                        // The whole image is drawn through the triangle's map, and the clip above
                        // limits it to this triangle.
                        content.AddImage(TexturedImage, triangleToUVTransform);

                        content.RestoreState();
                    }
                }
            }
        }

        /// <summary>
        /// Places one raster image at a transformed position, sized either through the drawing
        /// transform or by fitting, with optional centering, rotation and opacity.
        /// </summary>
        private void DrawImage(DrawableImage drawableImage,
            PdfContentByte content,
            AffineTransform transform,
            double scale, AABS cutBB)
        {
            if (LinearAlgebra.IsInvalid(drawableImage.Position))
            {
                return;
            }

            Double2 position = LinearAlgebra.Multiply(drawableImage.Position, transform);

            System.Drawing.Image image;

            if (drawableImage.FileName != null)
            {
                image = System.Drawing.Image.FromFile(drawableImage.FileName);
            }
            else
            {
                image = System.Drawing.Image.FromStream(new MemoryStream(drawableImage.TextureBytes));
            }

            var png = iTextSharp.text.Image.GetInstance(image, System.Drawing.Imaging.ImageFormat.Png);

            // Width and height become the page-space differences of (0,0) and (Width,Height) under
            // the transform; at a scale of 56.7 a 2 by 1 image becomes about 113.4 by 56.7 points.
            if (drawableImage.TransformSize)
            {
                Double2 startsize = LinearAlgebra.Multiply(new Double2(0.0, 0.0), transform);
                Double2 endsize = LinearAlgebra.Multiply(new Double2(drawableImage.Width, drawableImage.Height), transform);

                drawableImage.Width = Math.Abs(startsize.X - endsize.X);
                drawableImage.Height = Math.Abs(startsize.Y - endsize.Y);
                png.ScaleAbsolute((float)drawableImage.Width, (float)drawableImage.Height);
            }
            else
            {
                // ScaleToFit keeps the aspect ratio within the given box.
                png.ScaleToFit((float)drawableImage.Width, (float)drawableImage.Height);
            }

            png.Rotation = (float)drawableImage.Rotation;

            if (drawableImage.Center)
            {
                // Half the scaled size is subtracted so Position ends up at the image's centre.
                png.SetAbsolutePosition((float)(position.X - 0.5 * png.ScaledWidth), (float)(position.Y - 0.5 * png.ScaledHeight));
            }
            else
            {
                png.SetAbsolutePosition((float)position.X, (float)position.Y);
            }

            DrawingUtils.SetAlphaFill(content, drawableImage.Alpha);
            content.AddImage(png);

            // The System.Drawing image is disposed only after iTextSharp has taken it.
            image.Dispose();
        }

        /// <summary>
        /// Draws one text element in its resolved font at the transformed insertion point, with
        /// size, style, stretch, skew, alignment and rotation applied.
        /// </summary>
        private void DrawText(DWGElement element, PdfContentByte content, AffineTransform transform, double scale, AABS cutBB)
        {
            Text text = element as Text;
            if (text == null) return;

            // Empty or whitespace-only texts produce no output.
            if ((LinearAlgebra.IsInvalid(text.pos) || text.text.Trim() == ""))
            {
                return;
            }

            Double2 position = LinearAlgebra.Multiply(text.pos, transform);
            if (LinearAlgebra.IsInvalid(position))
            {
                return;
            }

            double size = text.scale * FONTSCALE * scale;

            // This base font is used only to measure the text for the cut-box test; drawing uses
            // the font registered under the text's key.
            iTextSharp.text.pdf.BaseFont baseFont = TextUtils.getBaseFont(text, size);

            double width = DrawingUtils.GetTextWidth(baseFont, size, text.text);
            double height = DrawingUtils.GetTextHeight(baseFont, size, text.text);

            // Only left-aligned texts are tested against the cut box, using a box that runs width
            // to the right and height up from the insertion point; any corner outside skips the
            // text.
            if(cutBB != null && text.align == Text.Alignment.Left)
            {
                List<Double2> bbPoints = new List<Double2>();
                bbPoints.Add(new Double2(position.X,    position.Y));
                bbPoints.Add(new Double2(position.X,    position.Y + height));
                bbPoints.Add(new Double2(position.X + width,    position.Y));
                bbPoints.Add(new Double2(position.X + width,    position.Y + height));

                foreach(Double2 point in bbPoints)
                {
                    if(!cutBB.Contains(point))
                    {
                        return;
                    }
                }
            }

            if (size < 0.001) // Text is too small. itextSharp does not like that!
            {
                return;
            }

            // Texts whose key has no registered font are skipped silently.
            string key = TextMeshGenerator.FontKeyName(text);

            iTextSharp.text.Font systemFont;
            if (FontsByFontKeyName.TryGetValue(key, out systemFont))
            {
                // The font object is shared by every text with this key, so size and style are set
                // again for each text.
                systemFont.Size = (float)size;
                // Resetting to normal first removes styles left from the previous text that used
                // this font object.
                systemFont.SetStyle(iTextSharp.text.Font.NORMAL);

                // Bold and italic are applied only for keys the font manager lists for style
                // simulation.
                if (FontManager != null && FontManager.FontKeyNameStyleSimulation.Contains(key))
                {
                    if (text.bold)
                    {
                        systemFont.SetStyle("bold");
                    }

                    if (text.italic)
                    {
                        systemFont.SetStyle("italic");
                    }
                }

                if (overrideColors)
                {
                    systemFont.Color = DrawingUtils.ToColor(colorOverride);
                }

                // The phrase is split into chunks in the one registered font, so stretch and skew
                // can be set on each chunk.
                iTextSharp.text.pdf.FontSelector fontSelector = new iTextSharp.text.pdf.FontSelector();
                fontSelector.AddFont(systemFont);

                content.SaveState();
                iTextSharp.text.Phrase phrase = fontSelector.Process(text.text);

                foreach (iTextSharp.text.Chunk chunk in phrase.Chunks)
                {
                    // A stretch of 1 means no change, so the call is skipped.
                    if (text.stretch != 1.0f)
                    {
                        chunk.SetHorizontalScaling(text.stretch);
                    }

                    if (text.skewX != 0.0f || text.skewY != 0.0f)
                    {
                        // Skew values are used as slopes and converted to degrees: 0.2679 gives
                        // atan(0.2679), about 15 degrees.
                        chunk.SetSkew((float)Math.Atan(text.skewX) * 180.0f / (float)Math.PI, (float)Math.Atan(text.skewY) * 180.0f / (float)Math.PI);
                    }
                }

                // Any alignment other than Center or Right is drawn left-aligned at the insertion
                // point.
                int textAlignment = iTextSharp.text.pdf.ColumnText.ALIGN_LEFT;
                if (text.align == Text.Alignment.Center)
                {
                    textAlignment = iTextSharp.text.pdf.ColumnText.ALIGN_CENTER;
                }
                else if(text.align == Text.Alignment.Right)
                {
                    textAlignment = iTextSharp.text.pdf.ColumnText.ALIGN_RIGHT;
                }

                // Text rotation is the element's angle in degrees plus the document Rotation, so
                // text turns with the rotated drawing.
                iTextSharp.text.pdf.ColumnText.ShowTextAligned(content, textAlignment, phrase, (float)position.X, (float)position.Y, (float)(DrawingUtils.RadiansToDegrees(text.rot) + Rotation));
                content.RestoreState();
            }
        }

        /// <summary>
        /// Converts the papersize enum to a useable rectangle size.
        /// </summary>
        /// <param name="ps">Papersize enum.</param>
        /// <returns>Papersize rectangle.</returns>
        private static Rectangle ConvertPaperSize(PageSize ps)
        {
            // Every value maps to iTextSharp's portrait constant of the same name; any other value
            // falls back to A4.
            switch (ps)
            {
                case PageSize.A0:
                    return iTextSharp.text.PageSize.A0;
                case PageSize.A1:
                    return iTextSharp.text.PageSize.A1;
                case PageSize.A2:
                    return iTextSharp.text.PageSize.A2;
                case PageSize.A3:
                    return iTextSharp.text.PageSize.A3;
                case PageSize.A4:
                    return iTextSharp.text.PageSize.A4;
                case PageSize.A5:
                    return iTextSharp.text.PageSize.A5;
                case PageSize.A6:
                    return iTextSharp.text.PageSize.A6;
                case PageSize.A7:
                    return iTextSharp.text.PageSize.A7;
                case PageSize.A8:
                    return iTextSharp.text.PageSize.A8;
                case PageSize.A9:
                    return iTextSharp.text.PageSize.A9;
                case PageSize.A10:
                    return iTextSharp.text.PageSize.A10;
                default:
                    return iTextSharp.text.PageSize.A4;
            }
        }

        /// <summary>
        /// Register the fonts that are used during drawing.
        /// </summary>
        private void RegisterFonts()
        {
            // This is a setting on TextUtils itself, so it applies to whatever uses TextUtils
            // next, not only this document.
            TextUtils.AllowDefaultFontFallback = AllowDefaultFontFallback;

            List<RalsaRo.DWG.Elements.Font> fonts = new List<RalsaRo.DWG.Elements.Font>();

            // Font definitions are collected first so they are registered before any text resolves
            // its font.
            foreach (var element in DrawingElements)
            {
                var font = element as RalsaRo.DWG.Elements.Font;

                if (font != null) fonts.Add(font);
            }

            foreach (var font in fonts)
            {
                TextUtils.RegisterFont(font);
            }

            // Each text's key gets the font TextUtils resolves for that text; when several texts
            // share a key, the last one wins.
            foreach (var text in DrawingElements.OfType<Text>())
            {
                FontsByFontKeyName[TextMeshGenerator.FontKeyName(text)] = TextUtils.GetFont(text);
            }
        }

        /// <summary>
        /// Computes the drawing-to-page scale and translation for the current zoom and placement,
        /// returning the scale through the out parameter, and applies any pending ClipMM rescaling
        /// of clippingBB.
        /// </summary>
        private AffineTransform GetTransform(AABS boundingBox, Rectangle pagesize, out double scale)
        {
            Double2 translation = Double2.Zero;

            double bbwidth = boundingBox == null ? 1 : boundingBox.Size.X;
            double bbheight = boundingBox == null ? 1 : boundingBox.Size.Y;
            double pageWidth;
            double pageHeight;

            // With Scale the drawing is fitted to the actual page; otherwise the target size is
            // the drawing's own extent. In meters, 0.2 m wide becomes MillimetersToPoints(200),
            // about 566.9 points, so the width scale is about 2834.6 points per unit.
            if (this.ScaleOrGrow == ScaleOrGrow.Scale)
            {
                pageWidth = pagesize.Width;
                pageHeight = pagesize.Height;
            }
            else if (isMillimeter)
            {
                pageWidth = iTextSharp.text.Utilities.MillimetersToPoints((float)boundingBox.Size.X * 1000);
                pageHeight = iTextSharp.text.Utilities.MillimetersToPoints((float)boundingBox.Size.Y * 1000);
            }
            else
            {
                pageWidth = boundingBox.Size.X;
                pageHeight = boundingBox.Size.Y;
            }

            // A zero-size side gives infinity, so Letterbox takes its scale from the other side.
            double widthScale = bbwidth > 0 ? pageWidth / bbwidth : double.PositiveInfinity;
            double heightScale = bbheight > 0 ? pageHeight / bbheight : double.PositiveInfinity;

            // Stays 0.1 only when ZoomBehavior is none of the three values handled below.
            scale = 0.1;
            AffineTransform transformation = LinearAlgebra.Identity;

            if (this.ZoomBehavior == ZoomBehavior.Letterbox)
            {
                // The smaller ratio fits the whole drawing: a 10 by 5 box on an 842 by 595 page
                // gives min(84.2, 119) = 84.2.
                scale = Math.Min(widthScale, heightScale);
            }
            else if (this.ZoomBehavior == ZoomBehavior.Fill)
            {
                // The larger ratio fills the page and may crop the other side.
                scale = Math.Max(widthScale, heightScale);
            }
            else if (this.ZoomBehavior == ZoomBehavior.Fixed)
            {
                if (isMillimeter)
                {
                    // With the default fixedScale of 50 this is 2834.6 / 50, about 56.69 points
                    // per unit.
                    scale = 1.0 / fixedScale * iTextSharp.text.Utilities.MillimetersToPoints(1000.0f);
                }
                else
                {
                    throw new NotImplementedException("Only millimeter scaling is implemented");
                }
            }

            // Account for the pdf user unit
            scale = scale / pdfUserUnit;

            if (this.Placement == Placement.Origin)
            {
                // Moves the box's lower-left corner to the page origin.
                transformation.Concatenate(new AffineTransform(scale, 0, 0, scale,
                                    translation.X - boundingBox.Min.X * scale,
                                    translation.Y - boundingBox.Min.Y * scale));
            }
            else if (this.Placement == Placement.OriginNoTranslate)
            {
                // Scales about the drawing origin with no shift, so negative coordinates fall off
                // the page.
                transformation.Concatenate(new AffineTransform(scale, 0, 0, scale, 0, 0));
            }
            else if (this.Placement == Placement.Center || (this.Placement == Placement.CenterIfNeeded && centerToAvoidCrop))
            {
                // Centres the scaled box: for a 10 by 5 box at scale 84.2 on 842 by 595, x shift =
                // (842 - 842) / 2 = 0 and y shift = (595 - 421) / 2 = 87.
                transformation.Concatenate(new AffineTransform(scale, 0, 0, scale,
                                translation.X + (pagesize.Width - (boundingBox.Max.X + boundingBox.Min.X) * scale) * 0.5,
                                translation.Y + (pagesize.Height - (boundingBox.Max.Y + boundingBox.Min.Y) * scale) * 0.5));
            }
            else if (this.Placement == Placement.CenterIfNeeded && !centerToAvoidCrop)
            {
                // Shifts by the option rectangle's corner in points; when the scale is the 1:1
                // millimeter-to-point factor, the rectangle's lower-left corner lands at the page
                // origin.
                transformation.Concatenate(new AffineTransform(scale, 0, 0, scale, translation.X - this.pageRectangleOffset.X, translation.Y - this.pageRectangleOffset.Y));
            }
            else if (this.Placement == Placement.Canvas)
            {
                // Up to bottom left corner to position drawing on the canvas
                if (drawingBB != null) translation = drawingBB.Min;

                // Letterbox or fill zoom
                if (this.ZoomBehavior == ZoomBehavior.Letterbox)
                {
                    // The side that limits the scale is pinned to the canvas corner and the other
                    // side is centred on the page.
                    if (widthScale < heightScale)
                    {
                        transformation.Concatenate(new AffineTransform(scale, 0, 0, scale,
                                translation.X - boundingBox.Min.X * scale,
                                translation.Y + (pagesize.Height - (boundingBox.Max.Y + boundingBox.Min.Y) * scale) * 0.5));
                    }
                    else
                    {
                        transformation.Concatenate(new AffineTransform(scale, 0, 0, scale,
                                translation.X + (pagesize.Width - (boundingBox.Max.X + boundingBox.Min.X) * scale) * 0.5,
                                translation.Y - boundingBox.Min.Y * scale));
                    }

                }
                else if (this.ZoomBehavior == ZoomBehavior.Fill)
                {
                    // Fill pins the side with the smaller ratio and centres the other, which then
                    // overflows evenly.
                    if (widthScale > heightScale)
                    {
                        transformation.Concatenate(new AffineTransform(scale, 0, 0, scale,
                            translation.X - boundingBox.Min.X * scale,
                            translation.Y + (pagesize.Height - (boundingBox.Max.Y + boundingBox.Min.Y) * scale) * 0.5));
                    }
                    else
                    {
                        transformation.Concatenate(new AffineTransform(scale, 0, 0, scale,
                            translation.X + (pagesize.Width - (boundingBox.Max.X + boundingBox.Min.X) * scale) * 0.5,
                            translation.Y - boundingBox.Min.Y * scale));
                    }
                }
                else if (this.ZoomBehavior == ZoomBehavior.Fixed)
                {
                    // FixedCenter is placed at the middle of the page, offset by the canvas
                    // corner.
                    transformation.Concatenate(new AffineTransform(scale, 0, 0, scale,
                        translation.X + pagesize.Width / 2.0f - this.FixedCenter.X * scale,
                        translation.Y + pagesize.Height / 2.0f - this.FixedCenter.Y * scale));
                }
            }

            // ClipMM stored the box in points from millimeter input; these lines turn each value
            // back into millimeters, divide by 1000 and multiply by the scale. A 10 mm coordinate
            // at a scale of 2834.6 becomes 0.01 * 2834.6 = 28.35.
            if (scaleClipping)
            {
                clippingBB.Min.X = iTextSharp.text.Utilities.PointsToMillimeters((float)clippingBB.Min.X) / 1000f * scale;
                clippingBB.Min.Y = iTextSharp.text.Utilities.PointsToMillimeters((float)clippingBB.Min.Y) / 1000f * scale;
                clippingBB.Max.X = iTextSharp.text.Utilities.PointsToMillimeters((float)clippingBB.Max.X) / 1000f * scale;
                clippingBB.Max.Y = iTextSharp.text.Utilities.PointsToMillimeters((float)clippingBB.Max.Y) / 1000f * scale;
                scaleClipping = false;
            }

            return transformation;
        }

        /// <summary>
        /// Picks the page for Export: it grows a custom rectangle when GrowIfNeeded asks for it, or
        /// else chooses an A-series sheet and orientation that fit the drawing's size in meters.
        /// </summary>
        private void CalculatePageSize()
        {

            // NO automatic pageSize, user wants fixed
            if (rectangleSetFromOptions)
            {
                // The drawing's size at 1:1, meters to millimeters to points.
                float rectWidth = iTextSharp.text.Utilities.MillimetersToPoints((float)boundingBox.Size.X * 1000);
                float rectHeight = iTextSharp.text.Utilities.MillimetersToPoints((float)boundingBox.Size.Y * 1000);
                if (this.ScaleOrGrow == ScaleOrGrow.GrowIfNeeded)
                {
                    // Either side that is too small triggers growth; each side becomes the larger
                    // of page and drawing. A 595 by 842 page for an 850.4 by 566.9 drawing becomes
                    // 850.4 by 842.
                    if (this.pdfPageSize.Width < rectWidth ||
                        this.pdfPageSize.Height < rectHeight)
                    {
                        // need to grow

                        float newRectWidth = Math.Max(this.pdfPageSize.Width, rectWidth);
                        float newRectHeight = Math.Max(this.pdfPageSize.Height, rectHeight);

                        // The grown page is capped the same way as in Write and LoadOptions, by
                        // setting a user unit and dividing both sides.
                        if (newRectWidth > PDF_MAX_SIZE || newRectHeight > PDF_MAX_SIZE)
                        {
                            float max = Math.Max(newRectWidth, newRectHeight);
                            pdfUserUnit = (int)Math.Ceiling(max / PDF_MAX_SIZE);
                            newRectWidth /= pdfUserUnit;
                            newRectHeight /= pdfUserUnit;

                        }


                        // The new rectangle starts at the origin, and centerToAvoidCrop makes
                        // CenterIfNeeded centre the drawing on it.
                        this.pdfPageSize = new Rectangle(newRectWidth, newRectHeight);
                        this.centerToAvoidCrop = true;
                    }
                }
            }

            // A manual size or a custom rectangle leaves the page as it is.
            if (pageSizeSetManually)
            {
                return;
            }

            // Drawings with an area under 0.01 keep the current sheet and orientation.
            if (boundingBox.Size.X * boundingBox.Size.Y < 0.01)
            {
                return;
            }

            // In meters
            double x = boundingBox.Size.X;
            double y = boundingBox.Size.Y;

            double xmm, ymm;

            // With automatic orientation, xmm ends up as the shorter side and ymm as the longer,
            // both in millimeters.
            if (x < y || (orientationSetManually && this.Orientation == Orientation.Portrait)) // If orientation has been set manually then does not change
            {
                if (!orientationSetManually)
                {
                    this.orientation = Orientation.Portrait;
                }

                xmm = x * 1000;
                ymm = y * 1000;
            }
            else
            {
                if (!orientationSetManually)
                {
                    this.orientation = Orientation.Landscape;
                }

                xmm = y * 1000;
                ymm = x * 1000;
            }

            // The first sheet whose short and long edges both exceed the drawing is chosen: 0.25
            // by 0.18 m gives 180 by 250 mm, too large for A5 (149 by 211), so A4.
            if (xmm < 27 && ymm < 38)
            {
                this.pageSize = PageSize.A10;
            }
            else if (xmm < 38 && ymm < 53)
            {
                this.pageSize = PageSize.A9;
            }
            else if (xmm < 53 && ymm < 75)
            {
                this.pageSize = PageSize.A8;
            }
            else if (xmm < 75 && ymm < 106)
            {
                this.pageSize = PageSize.A7;
            }
            else if (xmm < 106 && ymm < 149)
            {
                this.pageSize = PageSize.A6;
            }
            else if (xmm < 149 && ymm < 211)
            {
                this.pageSize = PageSize.A5;
            }
            else if (xmm < 211 && ymm < 298)
            {
                this.pageSize = PageSize.A4;
            }
            else if (xmm < 298 && ymm < 421)
            {
                this.pageSize = PageSize.A3;
            }
            else if (xmm < 421 && ymm < 595)
            {
                this.pageSize = PageSize.A2;
            }
            else if (xmm < 595 && ymm < 842)
            {
                this.pageSize = PageSize.A1;
            }
            else if (xmm < 842 && ymm < 1190)
            {
                this.pageSize = PageSize.A0;
            }
            else
            {
                // Drawings larger than A0 are shrunk onto A4 by switching to Scale fitting.
                this.pageSize = PageSize.A4;
                this.ScaleOrGrow = ScaleOrGrow.Scale;
            }
        }

        /// <summary>
        /// Strokes a red outline of a drawing-space box on the page, optionally dashed, with an
        /// optional cross at its centre.
        /// </summary>
        private void DrawBoundingBox(AABS boundingBox, PdfContentByte content, AffineTransform transform, bool dashed = true, bool drawCross = true)
        {
            Double2 center = LinearAlgebra.Multiply(boundingBox.Center, transform);
            List<Double2> positions = new List<Double2>();

            Double2 topleft = new Double2(boundingBox.Min.X, boundingBox.Max.Y);
            Double2 topright = new Double2(boundingBox.Max.X, boundingBox.Max.Y);
            Double2 bottomleft = new Double2(boundingBox.Min.X, boundingBox.Min.Y);
            Double2 bottomright = new Double2(boundingBox.Max.X, boundingBox.Min.Y);

            topleft = LinearAlgebra.Multiply(topleft, transform);
            topright = LinearAlgebra.Multiply(topright, transform);
            bottomleft = LinearAlgebra.Multiply(bottomleft, transform);
            bottomright = LinearAlgebra.Multiply(bottomright, transform);
            double width = bottomright.X - bottomleft.X;
            double height = topleft.Y - bottomleft.Y;

            positions.Add(topleft);
            positions.Add(topright);
            positions.Add(topright);
            positions.Add(bottomright);
            positions.Add(bottomright);
            positions.Add(bottomleft);
            positions.Add(bottomleft);
            positions.Add(topleft);

            content.SaveState();
            content.SetColorStroke(BaseColor.RED);
            content.SetLineWidth(1f);
            content.SetLineCap(PdfContentByte.LINE_CAP_ROUND);

            if (drawCross)
            {
                // The cross arms reach at most 10 points from the centre, less when the box is
                // narrower.
                double size = Math.Min(10, Math.Min(width, height));
                content.MoveTo((float)(center.X - size), (float)(center.Y - size));
                content.LineTo((float)(center.X + size), (float)(center.Y + size));
                content.MoveTo((float)(center.X - size), (float)(center.Y + size));
                content.LineTo((float)(center.X + size), (float)(center.Y - size));
                content.Stroke();
            }

            if (dashed)
            {
                // Dashes of 10 on and 10 off, starting 5 units into the pattern.
                content.SetLineDash(10, 10, 5);
            }

            for (int i = 0; i < positions.Count - 1; i += 2)
            {
                // Edges are stored as point pairs; a MoveTo is issued only when an edge does not
                // start where the last one ended, so the four edges form one path.
                if (i == 0 || positions[i - 1] != positions[i])
                {
                    content.MoveTo((float)positions[i].X, (float)positions[i].Y);
                }
                content.LineTo((float)positions[i + 1].X, (float)positions[i + 1].Y);
            }

            content.Stroke();
            content.RestoreState();
        }

        /// <summary>
        /// Copies exporter options into this document. The order matters: the page-size and
        /// rectangle setters force ScaleOrGrow to Scale, and the assignment further down then sets
        /// it to the options' value.
        /// </summary>
        public void LoadOptions(PDFExporterOptions options)
        {
            // We can't change the page size or rectangle after we use it.
            if (options.pageSizeSet)
            {
                if (options.Rectangle != null)
                {
                    // The rectangle's size in meters becomes points; a 6 m side is 6000 mm, about
                    // 17007.9 points, which exceeds the limit, so user unit 2 gives about 8503.9.
                    float rectWidth = iTextSharp.text.Utilities.MillimetersToPoints((float)options.Rectangle.Size.X * 1000f);
                    float rectHeight = iTextSharp.text.Utilities.MillimetersToPoints((float)options.Rectangle.Size.Y * 1000f);

                    if (rectWidth > PDF_MAX_SIZE || rectHeight > PDF_MAX_SIZE)
                    {
                        float max = Math.Max(rectWidth, rectHeight);
                        pdfUserUnit = (int)Math.Ceiling(max / PDF_MAX_SIZE);
                        rectWidth /= pdfUserUnit;
                        rectHeight /= pdfUserUnit;
                    }

                    PageRectangle = new Rectangle(rectWidth, rectHeight);
                    // The rectangle's lower-left corner in points, divided by the same user unit
                    // as the page size.
                    pageRectangleOffset =
                        new Float2(
                            iTextSharp.text.Utilities.MillimetersToPoints((float)(options.Rectangle.Min.X) * 1000.0f / pdfUserUnit),
                            iTextSharp.text.Utilities.MillimetersToPoints((float)(options.Rectangle.Min.Y) * 1000.0f / pdfUserUnit));
                }
                else
                {
                    this.PageSize = options.PageSize;
                }
            }

            if (options.orientationSet)
            {
                this.Orientation = options.Orientation;
            }
            if (options.placementSet)
            {
                this.Placement = options.Placement;
            }

            this.ZoomBehavior = options.ZoomBehavior;

            this.isMillimeter = options.isMillimeter;
            this.fixedScale = options.fixedScale;

            this.FixedCenter = options.FixedCenter;
            // Replaces the default filter, so the options must supply a HideLayer function.
            this.HideLayer = options.HideLayer;
            this.AllowDefaultFontFallback = options.AllowDefaultFontFallback;

            this.StrokeWidth = options.StrokeWidth;
            this.Rotation = options.Rotation;

            this.ScaleOrGrow = options.ScaleOrGrow;

            this.RoundCap = options.RoundCap;
            this.Clipping = options.Clipping;
            this.IgnoreFills = options.IgnoreFills;

            if (options.overrideColorsSet)
            {
                this.SetAllColors(options.OverrideColors);
            }

            // Applied after the colour override, so black takes precedence when both are set.
            if (options.SetAllColorsBlack)
            {
                this.SetAllColorsBlack();
            }

            // Later draws use this transform and scale as given, with no rotation or fitting.
            if (options.transformSet)
            {
                this.externalTransform = true;
                this.transform = options.Transform;
                this.scale = options.Scale;
            }

            if (options.clippingSet)
            {
                // ClipMM reads the values as millimeters and rescales them in GetTransform; Clip
                // uses them as page points directly.
                if (options.ClippingMM)
                {
                    this.ClipMM(options.clippingPosition, options.clippingHeight, options.clippingWidth);
                }
                else
                {
                    this.Clip(options.clippingPosition, options.clippingHeight, options.clippingWidth);
                }
            }
        }

        public void SetAllColorsBlack()
        {
            SetAllColors(new Double3(0.0, 0.0, 0.0));
        }

        /// <summary>
        /// Sets all fills and lines to a specific color.
        /// </summary>
        /// <param name="color">Values between 0 and 1</param>
        public void SetAllColors(Double3 color)
        {
            // Stays in effect for every later draw; no member shown here clears it.
            this.colorOverride = color;
            this.overrideColors = true;
        }

        /// <summary>
        /// Clips the drawing for a new resulting drawing.
        /// </summary>
        public void Clip(Double2 position, double height, double width)
        {
            // The box runs from position to position plus width and height, in page points; it is
            // used as the PDF clip rectangle and, inverted through the fit, to drop elements.
            this.Clipping = true;
            this.clippingBB = new AABS(position, new Double2(width + position.X, height + position.Y));
        }

        /// <summary>
        /// Clips the drawing for a new resulting drawing
        /// </summary>
        /// <param name="position">Position in millimeters.</param>
        public void ClipMM(Double2 position, double height, double width)
        {
            this.Clipping = true;
            // Position and size go from millimeters to points; the scaleClipping flag then makes
            // GetTransform convert them into page units with the computed scale.
            Double2 clippingPos = new Double2(iTextSharp.text.Utilities.MillimetersToPoints((float)position.X), iTextSharp.text.Utilities.MillimetersToPoints((float)position.Y));
            float mmHeight = iTextSharp.text.Utilities.MillimetersToPoints((float)height);
            float mmWidth = iTextSharp.text.Utilities.MillimetersToPoints((float)width);
            Double2 max = new Double2(mmWidth + clippingPos.X, mmHeight + clippingPos.Y);

            this.clippingBB = new AABS(clippingPos, max);
            this.scaleClipping = true;
        }
    }
}
