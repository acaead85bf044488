// Stand-in for iTextSharp.text.pdf.PdfContentByte (iTextSharp 5, not served here): the drawing operators of a
// page (paths, colours, clipping, images, text) as DrawingPDFExporter calls them, drawn through PdfSharpCore.
// Coordinates in points, origin bottom-left, y up; a path is built, then stroked, filled or used as clip.
using System;
using System.Collections.Generic;
using System.IO;
using iTextSharp.awt.geom;
using MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes;
using PdfSharpCore.Drawing;
using PdfSharpCore.Utils;
using SixLabors.ImageSharp.PixelFormats;

namespace iTextSharp.text.pdf
{
    public class PdfContentByte
    {
        public const int LINE_CAP_ROUND = 1;
        public const int LINE_CAP_PROJECTING_SQUARE = 2;

        private class State
        {
            internal float lineWidth = 1f;
            internal int lineCap;
            internal float[] dash;
            internal BaseColor stroke = new BaseColor(0f, 0f, 0f);
            internal BaseColor fill = new BaseColor(0f, 0f, 0f);
            internal float fillOpacity = 1f;

            internal State Clone()
            {
                return (State)MemberwiseClone();
            }
        }

        private readonly PdfWriter writer;
        private readonly Stack<State> states = new Stack<State>();
        private State state = new State();
        private XGraphicsPath path = new XGraphicsPath { FillMode = XFillMode.Winding };
        private readonly List<XPoint> figure = new List<XPoint>();
        private bool pathEmpty = true;

        internal PdfContentByte(PdfWriter writer)
        {
            this.writer = writer;
        }

        private XGraphics Graphics { get { return writer.graphics; } }

        public void SaveState()
        {
            states.Push(state.Clone());
            Graphics.Save();
        }

        public void RestoreState()
        {
            state = states.Pop();
            Graphics.Restore();
        }

        public void SetLineWidth(float w)
        {
            state.lineWidth = w;
        }

        public void SetLineCap(int style)
        {
            state.lineCap = style;
        }

        public void SetLineDash(float unitsOn, float unitsOff, float phase)
        {
            state.dash = new[] { unitsOn, unitsOff, phase };
        }

        public void SetColorStroke(BaseColor color)
        {
            state.stroke = color;
        }

        /// <summary>Spot colour ink at a tint: 0 no ink (white), 1 the full alternate colour.</summary>
        public void SetColorStroke(PdfSpotColor sp, float tint)
        {
            BaseColor c = sp.altcs;
            // The spot colour becomes a plain RGB blend toward white, and no separation ink is
            // written. iTextSharp strokes in a Separation colour space that has this colour as its
            // alternate.
            state.stroke = new BaseColor(1f - tint * (1f - c.r), 1f - tint * (1f - c.g), 1f - tint * (1f - c.b), c.a);
        }

        public void SetColorFill(BaseColor color)
        {
            state.fill = color;
        }

        public void SetGState(PdfGState gstate)
        {
            // Here fill opacity reaches only FillStroke, and text and images are drawn opaque. In
            // iTextSharp the graphics state's fill opacity also applies to text and images painted
            // after it.
            state.fillOpacity = gstate.fillOpacity;
        }

        public void MoveTo(float x, float y)
        {
            EndFigure(false);
            figure.Add(new XPoint(x, y));
        }

        public void LineTo(float x, float y)
        {
            figure.Add(new XPoint(x, y));
        }

        public void ClosePath()
        {
            EndFigure(true);
        }

        public void Rectangle(float x, float y, float w, float h)
        {
            EndFigure(false);
            path.AddRectangle(x, y, w, h);
            pathEmpty = false;
        }

        public void Circle(float x, float y, float r)
        {
            EndFigure(false);
            path.StartFigure();
            path.AddEllipse(x - r, y - r, 2 * r, 2 * r);
            pathEmpty = false;
        }

        /// <summary>Arc of the ellipse in the box (x1,y1)-(x2,y2), from startAng counter-clockwise by extent degrees; starts a new sub-path.</summary>
        public void Arc(float x1, float y1, float x2, float y2, float startAng, float extent)
        {
            EndFigure(false);
            path.StartFigure();
            path.AddArc(Math.Min(x1, x2), Math.Min(y1, y2), Math.Abs(x2 - x1), Math.Abs(y2 - y1), startAng, extent);
            pathEmpty = false;
        }

        public void NewPath()
        {
            figure.Clear();
            path = new XGraphicsPath { FillMode = XFillMode.Winding };
            pathEmpty = true;
        }

        /// <summary>Intersects the clipping area with the current path (nonzero winding).</summary>
        public void Clip()
        {
            EndFigure(false);
            Graphics.IntersectClip(path);
        }

        public void Stroke()
        {
            EndFigure(false);
            if (pathEmpty)
            {
                return;
            }
            Graphics.DrawPath(Pen(), path);
            Painted();
        }

        public void FillStroke()
        {
            EndFigure(false);
            if (pathEmpty)
            {
                return;
            }
            Graphics.DrawPath(Pen(), new XSolidBrush(state.fill.ToXColor(state.fillOpacity)), path);
            Painted();
        }

        /// <summary>Draws the image at its absolute position and scaled size, turned by its rotation.</summary>
        public void AddImage(Image image)
        {
            double cos = Math.Cos(image.rotation), sin = Math.Sin(image.rotation);
            AddImage(image, new AffineTransform(image.ScaledWidth * cos, image.ScaledWidth * sin,
                -image.ScaledHeight * sin, image.ScaledHeight * cos, image.absoluteX, image.absoluteY));
        }

        /// <summary>Draws the image into the unit square mapped by the transform (top row of the image at y = 1).</summary>
        public void AddImage(Image image, AffineTransform transform)
        {
            if (ImageSource.ImageSourceImpl == null)
            {
                ImageSource.ImageSourceImpl = new ImageSharpImageSource<Rgba32>();
            }
            if (image.xImage == null)
            {
                image.xImage = XImage.FromStream(() => new MemoryStream(image.data));
            }
            Graphics.Save();
            Graphics.MultiplyTransform(new XMatrix(transform.m00, transform.m10, transform.m01, transform.m11, transform.m02, transform.m12));
            Graphics.MultiplyTransform(new XMatrix(1, 0, 0, -1, 0, 1));
            Graphics.DrawImage(image.xImage, 0, 0, 1, 1);
            Graphics.Restore();
            Painted();
        }

        /// <summary>Shows the chunks of the phrase on one line from (x, y), turned by rotation degrees.</summary>
        internal void ShowText(int alignment, Phrase phrase, float x, float y, float rotation)
        {
            double width = 0;
            foreach (Chunk chunk in phrase.Chunks)
            {
                width += chunk.font.BaseFont.GetWidthPoint(chunk.content, chunk.font.Size) * chunk.horizontalScaling;
            }
            double start = alignment == ColumnText.ALIGN_CENTER ? -width / 2 : alignment == ColumnText.ALIGN_RIGHT ? -width : 0;

            Graphics.Save();
            Graphics.TranslateTransform(x, y);
            Graphics.RotateTransform(rotation);
            foreach (Chunk chunk in phrase.Chunks)
            {
                Font font = chunk.font;
                double tanAlpha = Math.Tan(chunk.skewAlpha * Math.PI / 180.0), tanBeta = Math.Tan(chunk.skewBeta * Math.PI / 180.0);
                Graphics.Save();
                Graphics.TranslateTransform(start, 0);
                Graphics.MultiplyTransform(new XMatrix(chunk.horizontalScaling, chunk.horizontalScaling * tanAlpha, tanBeta, 1, 0, 0));
                Graphics.ScaleTransform(1, -1);
                Graphics.DrawString(chunk.content, font.BaseFont.GetXFont(font.Size, font.Style),
                    new XSolidBrush((font.color ?? new BaseColor(0f, 0f, 0f)).ToXColor()), 0, 0);
                Graphics.Restore();
                start += font.BaseFont.GetWidthPoint(chunk.content, font.Size) * chunk.horizontalScaling;
            }
            Graphics.Restore();
            Painted();
        }

        private XPen Pen()
        {
            var pen = new XPen(state.stroke.ToXColor(), state.lineWidth);
            pen.LineCap = state.lineCap == LINE_CAP_ROUND ? XLineCap.Round : state.lineCap == LINE_CAP_PROJECTING_SQUARE ? XLineCap.Square : XLineCap.Flat;
            if (state.dash != null)
            {
                // PdfSharpCore counts dashes in pen widths.
                pen.DashStyle = XDashStyle.Custom;
                pen.DashPattern = new double[] { state.dash[0] / state.lineWidth, state.dash[1] / state.lineWidth };
                pen.DashOffset = state.dash[2] / state.lineWidth;
            }
            return pen;
        }

        // Moves the straight segments built by MoveTo/LineTo into the path.
        private void EndFigure(bool close)
        {
            if (figure.Count > 1)
            {
                path.StartFigure();
                path.AddLines(figure.ToArray());
                pathEmpty = false;
                if (close)
                {
                    path.CloseFigure();
                }
            }
            figure.Clear();
        }

        private void Painted()
        {
            NewPath();
            writer.pageHasContent = true;
        }
    }
}
