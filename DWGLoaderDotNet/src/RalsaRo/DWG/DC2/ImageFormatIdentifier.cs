/*
 * Identifies an image format by comparing the first bytes of the data with a fixed table of file
 * signatures. It looks at no more than eight bytes and returns Unknown when none of the signatures
 * matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace RalsaRo.DWG.DC2
{
    static class ImageFormatIdentifier
    {
        private static readonly KeyValuePair<byte[], ImageFormat>[] ImageFormatSignatures = AddImageFormatSignatures();
        private static KeyValuePair<byte[], ImageFormat>[] AddImageFormatSignatures()
        {
            KeyValuePair<byte[], ImageFormat>[] signs = new KeyValuePair<byte[], ImageFormat>[2];
            signs[0] = new KeyValuePair<byte[], ImageFormat>(new byte[] { 0xFF, 0xD8, 0xFF }, ImageFormat.Jpg);                       // Jpeg
            signs[1] = new KeyValuePair<byte[], ImageFormat>(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, ImageFormat.Png);   // Png
            return signs;
        }
        internal static ImageFormat GetFormat(byte[] data)
        {
            ImageFormat imageFormat = ImageFormat.Unknown;
            using (MemoryStream ms = new MemoryStream(data))
            {
                // Data shorter than eight bytes gives a shorter header, and signatures longer than
                // that header cannot match. Empty data therefore gives Unknown.
                int headerlength = Math.Min(data.Length, 8);
                byte[] imageHeader = new byte[headerlength];
                ms.Read(imageHeader, 0, headerlength);
                for (int i = 0; i < ImageFormatSignatures.Length; i++)
                {
                    // Every signature is checked without stopping early, so if several matched,
                    // the last one in the table would win.
                    if (Match(imageHeader, ImageFormatSignatures[i].Key))
                    {
                        imageFormat = ImageFormatSignatures[i].Value;
                    }
                }
            }
            return imageFormat;
        }

        private static bool Match(byte[] imageHeader, byte[] formatSignature)
        {
            if (imageHeader.Length < formatSignature.Length) return false;
            for (int i = 0; i < formatSignature.Length; i++)
            {
                if (imageHeader[i] != formatSignature[i]) return false;
            }
            return true;
        }
    }
}
