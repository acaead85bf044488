// Stand-in for iTextSharp.text.Image (iTextSharp 5, not served here): an image to place on a page,
// as DrawingPDFExporter uses it. Its size in points is its size in pixels until scaled.
using System;
using System.IO;

namespace iTextSharp.text
{
    public class Image
    {
        internal readonly byte[] data;
        private readonly float plainWidth, plainHeight;
        internal float absoluteX, absoluteY, rotation;
        internal PdfSharpCore.Drawing.XImage xImage;

        private Image(byte[] data, float width, float height)
        {
            this.data = data;
            plainWidth = ScaledWidth = width;
            plainHeight = ScaledHeight = height;
        }

        public static Image GetInstance(System.Drawing.Image image, System.Drawing.Imaging.ImageFormat format)
        {
            using (var stream = new MemoryStream())
            {
                image.Save(stream, format);
                return new Image(stream.ToArray(), image.Width, image.Height);
            }
        }

        public float ScaledWidth { get; private set; }

        public float ScaledHeight { get; private set; }

        /// <summary>Rotation in radians.</summary>
        public float Rotation { set { rotation = value; } }

        public void ScaleAbsolute(float newWidth, float newHeight)
        {
            ScaledWidth = newWidth;
            ScaledHeight = newHeight;
        }

        /// <summary>Scales to fit into the box, keeping the aspect ratio.</summary>
        public void ScaleToFit(float fitWidth, float fitHeight)
        {
            float factor = Math.Min(fitWidth / plainWidth, fitHeight / plainHeight);
            ScaleAbsolute(plainWidth * factor, plainHeight * factor);
        }

        public void SetAbsolutePosition(float absoluteX, float absoluteY)
        {
            this.absoluteX = absoluteX;
            this.absoluteY = absoluteY;
        }
    }
}
