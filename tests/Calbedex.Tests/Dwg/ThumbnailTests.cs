/*
 * Encodes thumbnails as hex in Thumbnail records and checks that DWGLoaderWrapper decodes PNG and
 * DIB data into bitmaps and returns null when a file has none. A second test lists Xref records.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using RalsaRo.DWG;
using Xunit;

namespace Calbedex.Tests.Dwg
{
    public class ThumbnailTests
    {
        /// <summary>
        /// Writes each byte as two lower-case hex digits, the form the Thumbnail records carry.
        /// </summary>
        static string Hex(byte[] data)
        {
            return string.Concat(data.Select(b => b.ToString("x2")));
        }

        [Fact]
        public void Thumbnails_PngAndDibAreDecoded()
        {
            using (var files = new DwgFiles())
            {
                byte[] png;
                using (var bitmap = new Bitmap(3, 2))
                using (var stream = new MemoryStream())
                {
                    bitmap.SetPixel(2, 1, Color.Red);
                    bitmap.Save(stream, ImageFormat.Png);
                    png = stream.ToArray();
                }
                using (var thumbnail = DWGLoaderWrapper.LoadThumbnail(files.Write("a.dwg", "Line 0 0 1 1 0 0\nThumbnail 0 " + Hex(png) + "\n")))
                {
                    Assert.Equal(new Size(3, 2), thumbnail.Size);
                    Assert.Equal(Color.Red.ToArgb(), thumbnail.GetPixel(2, 1).ToArgb());
                }

                // DIB: BITMAPINFOHEADER, 2 BGRA palette entries (black, green), 8-bit rows bottom-up, stride 4
                byte[] dib = new byte[40 + 8 + 8];
                // These are BITMAPINFOHEADER fields: size 40 at offset 0, width 3 at 4, height 2
                // at 8 and 2 palette colours at 32. The palette follows at 40 and the pixel rows
                // at 48.
                BitConverter.GetBytes(40).CopyTo(dib, 0);
                BitConverter.GetBytes(3).CopyTo(dib, 4);
                BitConverter.GetBytes(2).CopyTo(dib, 8);
                BitConverter.GetBytes(2).CopyTo(dib, 32);
                dib[40 + 4 + 1] = 255; // palette 1 = green
                // Rows are stored bottom-up, so the second stored row (48 + 4) is the top one, and
                // its third pixel uses palette entry 1.
                dib[48 + 4 + 2] = 1;   // top row, third pixel
                using (var thumbnail = DWGLoaderWrapper.LoadDgnThumbnail(files.Write("b.dgn", "Thumbnail 1 " + Hex(dib) + "\n")))
                {
                    // The bitmap owns its pixels: the loader's next buffer does not show through.
                    dib[48 + 4 + 2] = 0; dib[48] = 1;
                    DWGLoaderWrapper.LoadDgnThumbnail(files.Write("d.dgn", "Thumbnail 1 " + Hex(dib) + "\n")).Dispose();
                    Assert.Equal(new Size(3, 2), thumbnail.Size);
                    Assert.Equal(PixelFormat.Format8bppIndexed, thumbnail.PixelFormat);
                    Color top = thumbnail.GetPixel(2, 0), bottom = thumbnail.GetPixel(2, 1);
                    // The top pixel comes out opaque green even though the palette entry's fourth
                    // byte is 0; the bottom pixel uses entry 0, which is black.
                    Assert.Equal(new[] { 255, 0, 255, 0 }, new int[] { top.A, top.R, top.G, top.B });
                    Assert.Equal(new[] { 0, 0, 0 }, new int[] { bottom.R, bottom.G, bottom.B });
                }

                Assert.Null(DWGLoaderWrapper.GenerateBitmap(files.Write("c.dwg", "Line 0 0 1 1 0 0\n"))); // no thumbnail
            }
        }

        [Fact]
        public void GetXrefs_ListsReferencedFiles()
        {
            using (var files = new DwgFiles())
            {
                // The paths come back in record order, each ended by a newline, with spaces and
                // backslashes kept; the Line record is ignored.
                var xrefs = DWGLoaderWrapper.GetXrefs(files.Write("a.dwg", "Xref :C:\\Plans\\base plan.dwg\nLine 0 0 1 1 0 0\nXref :grid.dwg\n"));
                Assert.Equal("C:\\Plans\\base plan.dwg\ngrid.dwg\n", xrefs.ReadToEnd());
                Assert.Null(DWGLoaderWrapper.GetXrefs(Path.Combine(files.Dir, "missing.dwg")));
            }
        }
    }
}
