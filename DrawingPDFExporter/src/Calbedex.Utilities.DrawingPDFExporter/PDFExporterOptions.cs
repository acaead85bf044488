/*
 * Holds the settings an export reads, with defaults filled in by the constructor. Several setters
 * also raise an internal flag, so code elsewhere in the assembly can tell an explicit choice from
 * an untouched field. Clipping is stored as a corner plus a width and height. ClippingBox, Clip
 * and ClipMM all write that corner and size, and ClippingBox rebuilds them into a box.
 */
using iTextSharp.awt.geom;
using RalsaRo.Geometry2D;
using RalsaRo.Geometry3D;
using System;

namespace Calbedex.Utilities.DrawingPDFExporter
{
    public class PDFExporterOptions
    {
        private AABS rectangle;
        private PageSize pageSize;
        private Orientation orientation;
        private Placement placement;
        private Double3 overrideColors;
        private AffineTransform transform;

        /// <summary>
        /// Rectangle and PageSize both raise pageSizeSet, so either one counts as an explicit page
        /// size.
        /// </summary>
        public AABS Rectangle { get { return rectangle; } set { rectangle = value; pageSizeSet = true; } }
        public PageSize PageSize { get { return pageSize; } set { pageSize = value; pageSizeSet = true; } }
        public Orientation Orientation { get { return orientation; } set { orientation = value; orientationSet = true; } }
        public Placement Placement { get { return placement; } set { placement = value; placementSet = true; } }
        public ZoomBehavior ZoomBehavior { get; set; }
        public Double2 FixedCenter { get; set;}
        public Func<string, bool, bool> HideLayer { get; set; }
        public bool AllowDefaultFontFallback { get; set; }
        internal Double2 clippingPosition;
        internal double clippingHeight;
        internal double clippingWidth;

        public AABS ClippingBox {
            // Rebuilds the box from the stored corner and size: corner (10, 20) with width 30 and
            // height 40 gives max (40, 60).
            get { return new AABS(clippingPosition, new Double2(clippingPosition.X + clippingWidth, clippingPosition.Y + clippingHeight)); }
            // Unlike Clip and ClipMM, this setter leaves ClippingMM as it was.
            set { Clipping = true; clippingPosition = value.Min; clippingWidth = value.Size.X; clippingHeight = value.Size.Y; clippingSet = true; }
        }

        public AffineTransform Transform { get { return transform; } set { transform = value; transformSet = true; } }
        public double Scale { get; set; }
        public double StrokeWidth { get; set; }
        public double Rotation { get; set; }
        public ScaleOrGrow ScaleOrGrow { get; set; }
        /// <summary>
        /// Only ScaleOrGrow.Scale reads as true, and assigning false writes None over any other
        /// value.
        /// </summary>
        public bool ScaleDrawing { get { return ScaleOrGrow == ScaleOrGrow.Scale; } set { ScaleOrGrow = value ? ScaleOrGrow.Scale : ScaleOrGrow.None; } }
        public bool RoundCap { get; set; }
        public bool Clipping { get; set; }
        public bool ClippingMM { get; set; }
        public bool SetAllColorsBlack { get; set; }
        public bool IgnoreFills { get; set; }
        public Double3 OverrideColors { get { return overrideColors; } set { overrideColors = value; overrideColorsSet = true; } }
        public bool isMillimeter { get; set; }

        /// <summary>
        /// These flags are raised only by setters and the clip methods and are never cleared here;
        /// false means the matching field was not assigned.
        /// </summary>
        internal bool pageSizeSet;
        internal bool orientationSet;
        internal bool placementSet;
        internal bool overrideColorsSet;
        internal bool clippingSet;
        internal bool transformSet;
        public double fixedScale { get; set; }

        public PDFExporterOptions()
        {
            StrokeWidth = 0.15;
            Rotation = 0;
            ScaleOrGrow = ScaleOrGrow.None;
            RoundCap = true;
            Clipping = false;
            ClippingMM = false;
            SetAllColorsBlack = false;
            IgnoreFills = false;
            // By default a layer is hidden exactly when the second argument is true, and the name
            // is ignored.
            HideLayer = (name, off) => off;
            ZoomBehavior = ZoomBehavior.Letterbox;
            isMillimeter = true;
            fixedScale = 50;
            FixedCenter = Double2.Zero;
            AllowDefaultFontFallback = false;
        }

        /// <summary>
        /// Takes height before width, and clears ClippingMM, so whichever of Clip or ClipMM runs
        /// last decides that flag.
        /// </summary>
        public void Clip(Double2 position, double height, double width)
        {
            Clipping = true;
            clippingPosition = position;
            clippingHeight = height;
            clippingWidth = width;
            clippingSet = true;
            ClippingMM = false;
        }

        /// <summary>
        /// Same as Clip, except that it sets ClippingMM.
        /// </summary>
        public void ClipMM(Double2 position, double height, double width)
        {
            Clipping = true;
            clippingPosition = position;
            clippingHeight = height;
            clippingWidth = width;
            clippingSet = true;
            ClippingMM = true;
        }
    }
}
