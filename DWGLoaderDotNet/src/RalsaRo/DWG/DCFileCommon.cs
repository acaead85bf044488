/*
 * Builds the binary side of an XML-plus-binary export and reads attributes back from XML nodes.
 * Values are written into typed in-memory writers held by BinWriters. WriteIntArray and
 * WriteBinLink record in the XML where each array starts and how it is formatted.
 * EncodeStreamsForCompression then rewrites each writer's buffer in place (byte or short planes,
 * then deltas) and names one "Stream" element per writer. Call it only after all data has been
 * written, since it transforms the bytes already buffered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RalsaRo.Geometry2D;
using System.Xml;
using System.Runtime.InteropServices;
using System.Globalization;

namespace RalsaRo.DWG
{
    public class DCFileCommon
    {
        /// <summary>
        /// Taken from en-US with user overrides turned off, so numbers always use a dot as the
        /// decimal separator whatever the machine culture.
        /// </summary>
        public static NumberFormatInfo nfi = new CultureInfo("en-US", false).NumberFormat;
        // Helpers for compression
        public enum EncoderHint { None, Int16, Int32, Int16x4, Int16x2, Int32x2, Float32x2, Float32x3, Int8x8, Float32 };

        /// <summary>
        /// Pairs a memory-backed BinaryWriter with the hint that decides how
        /// EncodeStreamsForCompression transforms its bytes.
        /// </summary>
        public class BinWriter
        {
            public BinaryWriter BW;
            public EncoderHint Hint;

            /// <summary>
            /// Stream position and length are narrowed to int, which the 700,000,000-byte split in
            /// Allocate keeps in range.
            /// </summary>
            public int Position
            {
                get
                {
                    return (int)BW.BaseStream.Position;
                }
            }

            public int Length
            {
                get
                {
                    return (int)BW.BaseStream.Length;
                }
            }

            public void Close()
            {
                BW.Close();
                BW.Dispose();
            }
        };

        public class BinWriters : IDisposable
        {
            public List<BinWriter> Writers = new List<BinWriter>();
            public BinWriter this[int idx] { get { return Writers[idx]; } }

            public void Dispose()
            {
                foreach (BinWriter bw in Writers)
                    bw.Close();
                Writers.Clear();
            }
            public BinWriters(List<EncoderHint> dataTypes)
            {
                foreach (var hint in dataTypes)
                    Writers.Add(new BinWriter { Hint = hint, BW = new BinaryWriter(new MemoryStream()) });
            }

            /// <summary>
            /// Compact mode makes three typed writers (Int16, Int32, Int16x4); otherwise there is
            /// one writer whose hint is None.
            /// </summary>
            public BinWriters(bool compactmodesetup)
            {
                if (compactmodesetup)
                {
                    Writers.Add(new BinWriter { Hint = EncoderHint.Int16, BW = new BinaryWriter(new MemoryStream()) });
                    Writers.Add(new BinWriter { Hint = EncoderHint.Int32, BW = new BinaryWriter(new MemoryStream()) });
                    Writers.Add(new BinWriter { Hint = EncoderHint.Int16x4, BW = new BinaryWriter(new MemoryStream()) });
                }
                else
                    Writers.Add(new BinWriter { BW = new BinaryWriter(new MemoryStream()) });
            }

            /// <summary>
            /// Searches from the end, so a writer appended by Allocate for the same hint wins over
            /// the full one. If no writer matches, the last None writer is used, then simply the
            /// last writer.
            /// </summary>
            public int Lookup(EncoderHint datatype)
            {
                for (int i = Writers.Count - 1; i >= 0; i--)
                    if (Writers[i].Hint == datatype)
                        return i;

                for (int i = Writers.Count - 1; i >= 0; i--)
                    if (Writers[i].Hint == EncoderHint.None)
                        return i;

                // fallback to primary one
                return Writers.Count - 1;
            }
            /// <summary>
            /// When the chosen writer would pass 700,000,000 bytes, a fresh writer with the same
            /// hint is appended and its index returned. Later Lookup calls then find it first.
            /// </summary>
            public int Allocate(int bytesize, EncoderHint datatype)
            {
                int hit = Lookup(datatype);
                if (Writers[hit].Length + bytesize > 700000000)
                {
                    Writers.Add(new BinWriter { BW = new BinaryWriter(new MemoryStream()), Hint = Writers[hit].Hint });
                    return Writers.Count - 1; //new one
                }

                return hit;
            }
        };


        /// <summary>
        /// Each writer becomes a "Stream" element with a two-digit file suffix, for example index 3
        /// gives "data.b03". Its transform attributes tell the reader what to undo. Hints with no
        /// branch here (Float32, Int32x2 and the rest) are left as written.
        /// </summary>
        public static void EncodeStreamsForCompression(XmlWriter xw, BinWriters bws)
        {
            for (int i = 0; i < bws.Writers.Count; i++)
            {
                xw.WriteStartElement("Stream");
                xw.WriteAttributeString("file", "data." + "b" + i.ToString("00"));
                bws[i].BW.Flush();

                if (bws[i].Hint == EncoderHint.Int8x8)
                {
                    int varlength = bws[i].Length;
                    // GetBuffer exposes the stream's own array, so the changes below land in the
                    // stream's data without copying it out.
                    byte[] varbuffer =
                        ((MemoryStream)bws[i].BW.BaseStream).GetBuffer();

                    xw.WriteAttributeString("interleave8x8", "true");
                    byte[] tmp = new byte[varlength];

                    Buffer.BlockCopy(varbuffer, 0, tmp, 0, varlength);
                    // Splits 8-byte records into eight byte planes: byte k of record r moves to
                    // k*(length/8)+r. With 16 bytes, record 0 fills indices 0,2,4…14 and record 1
                    // fills 1,3…15.
                    for (int j = 0; j < varlength; j += 8)
                    {
                        varbuffer[j / 8 + varlength / 8 * 0] = tmp[j + 0];
                        varbuffer[j / 8 + varlength / 8 * 1] = tmp[j + 1];
                        varbuffer[j / 8 + varlength / 8 * 2] = tmp[j + 2];
                        varbuffer[j / 8 + varlength / 8 * 3] = tmp[j + 3];
                        varbuffer[j / 8 + varlength / 8 * 4] = tmp[j + 4];
                        varbuffer[j / 8 + varlength / 8 * 5] = tmp[j + 5];
                        varbuffer[j / 8 + varlength / 8 * 6] = tmp[j + 6];
                        varbuffer[j / 8 + varlength / 8 * 7] = tmp[j + 7];
                    }
                    xw.WriteAttributeString("delta8", "true");
                    // Runs from the end so each byte subtracts its original predecessor, not one
                    // already turned into a delta. For example 5,7,10 becomes 5,2,3; byte
                    // arithmetic wraps.
                    for (int j = varlength - 1; j > 0; j--)
                        varbuffer[j] -= varbuffer[j - 1];
                }
                else if (bws[i].Hint == EncoderHint.Int16 || bws[i].Hint == EncoderHint.Int16x4)
                {
                    int varlength = bws[i].Length / 2;
                    // Through MixBuffer, the stream's byte array is read as short[] over the same
                    // memory. varlength, not the array's Length, bounds the loops.
                    short[] varbuffer =
                        new MixBuffer { Bytes = ((MemoryStream)bws[i].BW.BaseStream).GetBuffer() }.Shorts;

                    if (bws[i].Hint == EncoderHint.Int16x4)
                    {
                        xw.WriteAttributeString("interleave16x4", "true");
                        short[] tmp = new short[varlength];

                        Buffer.BlockCopy(varbuffer, 0, tmp, 0, varlength * 2);
                        // Same plane split as the 8x8 case, using four 16-bit values per record.
                        for (int j = 0; j < varlength; j += 4)
                        {
                            varbuffer[j / 4 + varlength / 4 * 0] = tmp[j + 0];
                            varbuffer[j / 4 + varlength / 4 * 1] = tmp[j + 1];
                            varbuffer[j / 4 + varlength / 4 * 2] = tmp[j + 2];
                            varbuffer[j / 4 + varlength / 4 * 3] = tmp[j + 3];
                        }
                    }
                    xw.WriteAttributeString("delta16", "true");
                    for (int j = varlength - 1; j > 0; j--)
                        varbuffer[j] -= varbuffer[j - 1];
                }
                else if (bws[i].Hint == EncoderHint.Int32)
                {
                    int varlength = bws[i].Length / 4;
                    int[] varbuffer =
                        new MixBuffer { Bytes = ((MemoryStream)bws[i].BW.BaseStream).GetBuffer() }.Ints;

                    xw.WriteAttributeString("delta32", "true");
                    for (int j = varlength - 1; j > 0; j--)
                        varbuffer[j] -= varbuffer[j - 1];
                }
                xw.WriteEndElement();
            }
        }
        /// <summary>
        /// All three fields share offset 0. Setting Bytes and reading Shorts or Ints gives the same
        /// array reference typed as another element type, so edits go straight into the original
        /// buffer.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Pack = 2)]
        public class MixBuffer
        {
            [FieldOffset(0)]
            public byte[] Bytes;
            [FieldOffset(0)]
            public short[] Shorts;
            [FieldOffset(0)]
            public int[] Ints;
        };
        /// <summary>
        /// The offset recorded is the writer's current position, so call this before writing the
        /// array's data.
        /// </summary>
        public static void WriteBinLink(XmlWriter xw, BinWriters bws, int entries, string format, int bwidx = 0)
        {
            long varoffset = bws[bwidx].Position;
            // Past 700,000,000 bytes, capacity is grown ahead of time. It reserves 12 bytes per
            // entry plus 10%, never shrinks, and is capped just below the int range.
            if (varoffset > 700000000L && bws[bwidx].BW.BaseStream is MemoryStream)
            {
                MemoryStream varms = bws[bwidx].BW.BaseStream as MemoryStream;
                if (varms.Length + entries * 12 > varms.Capacity)
                {
                    int newcap = Math.Max(varms.Capacity,
                        (int)Math.Min(2147483591L,
                        (varms.Length + entries * 12L) * 11 / 10));
                    varms.Capacity = newcap;
                }
            }
            // Writer 0 gets a plain offset. Other writers are prefixed with their index, for
            // example writer 2 at 4096 gives "2:4096".
            if (bwidx > 0)
                xw.WriteAttributeString("offset", bwidx.ToString() + ":" + varoffset.ToString());
            else
                xw.WriteAttributeString("offset", varoffset.ToString());
            xw.WriteAttributeString("entries", entries.ToString());
            xw.WriteAttributeString("format", format);
        }

        public static void WriteIntArray(XmlWriter xw, BinWriters bws, bool shortindices, int[] array, bool skipforth, bool unsigned)
        {
            // Format reads as count, sign, width, for example "1u16" for unsigned 16-bit values.
            string format = "1" + (unsigned ? "u" : "i") + (shortindices ? "16" : "32");
            // With skipforth every fourth value (indices 3, 7, …) is dropped, so 8 values yield 6
            // entries.
            int numentries = skipforth ? (array.Length / 4) * 3 : array.Length;
            int linkpos = bws.Allocate(shortindices ? numentries * 2 : numentries * 4, shortindices ? EncoderHint.Int16 : EncoderHint.Int32);
            WriteBinLink(xw, bws, numentries, format, linkpos);
            for (int j = 0; j < array.Length; j++)
                if (!skipforth || (j % 4) != 3)
                    if (unsigned)
                        if (shortindices)
                            bws[linkpos].BW.Write((UInt16)array[j]);
                        else
                            bws[linkpos].BW.Write((UInt32)array[j]);
                    else if (shortindices)
                        bws[linkpos].BW.Write((Int16)array[j]);
                    else
                        bws[linkpos].BW.Write(array[j]);
        }

        /// <summary>
        /// Gives "X Y" separated by one space in invariant-style formatting, for example "1.5 2".
        /// </summary>
        public static string Double2ToString(Double2 in_vec)
        {
            return in_vec.X.ToString(nfi) + " " + in_vec.Y.ToString(nfi);
        }

        public static void WriteDouble2(XmlWriter writer, string parameter_name, Double2 vec)
        {
            writer.WriteAttributeString(parameter_name, Double2ToString(vec));
        }


        public static string GetValue(XmlNode node, string parameter)
        {
            // A missing attribute gives an empty string rather than null.
            return node.Attributes[parameter]?.Value ?? "";
        }

        public static bool GetBoolValue(XmlNode node, string parameter)
        {
            var value = GetValue(node, parameter);
            // Returns true only for a parsable "true". A missing or malformed value gives false.
            return bool.TryParse(value, out var x) && x;
        }

        public static string GetStringValue(XmlNode node, string parameter)
        {
            var value = GetValue(node, parameter);
            var result = "";
            try
            {
                result = value;
            }
            catch (Exception)
            {
            }
            return result;
        }

    }
}
