/*
 * Packs a DC2 model into a zip archive that holds an XML structure document, numbered binary data
 * streams and texture images, and can add statistics to an existing manifest. Export runs the
 * steps in a fixed order: mesh groups first, which also gathers and de-duplicates textures; then
 * glyph ids, glyphs and the text groups that refer to those ids; then the texture list; then, once
 * the XML is flushed, the zip. Each array follows one pattern: Allocate reserves bytes with an
 * encoder hint in the shared BinWriters, WriteBinLink records that place in the XML, and the
 * values are written to the chosen writer.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using RalsaRo.Util;
using RalsaRo.Geometry2D;
using RalsaRo.Geometry3D;

using System.IO;
using System.Text;

namespace RalsaRo.DWG.DC2
{
    public class DC2Exporter
    {
        /// <summary>
        /// Source model that every writer method reads; it is set once in the constructor.
        /// </summary>
        DC2 Dc2;
        IImageConverter ImageConverter; // Handle to interface for image conversions, using C# libraries (or other).
        /// <summary>
        /// Written both to the root element and to the manifest entry, so the two always carry the
        /// same value.
        /// </summary>
        internal string Version = "1.0";

        /// <summary>
        /// With no converter, only textures that are already JPEG or PNG survive; ConvertTexture
        /// returns null for the rest and WriteMeshGroups leaves their meshes out.
        /// </summary>
        public DC2Exporter(DC2 dc2, IImageConverter imageConverter = null)
        {
            if (dc2.Transparent)
            {
                Version = "2.0";
            }
            Dc2 = dc2;
            ImageConverter = imageConverter;
        }

        #region Util
        /// <summary>
        /// Used as a dictionary key in WriteMeshGroups. It has no equality override, so keys
        /// compare by instance, and two textures with equal bytes stay separate unless they share
        /// one object.
        /// </summary>
        protected class FormattedTexture
        {
            internal byte[] Data;
            internal ImageFormat Format;

            internal FormattedTexture(byte[] data, ImageFormat format)
            {
                Data = data;
                Format = format;
            }
        }
        /// <summary>
        /// Picks the smallest usable form. An original JPEG or PNG is kept unless the converter
        /// returns a smaller PNG, so a 300 KB JPEG with a 500 KB PNG conversion keeps the JPEG. Any
        /// other format needs a successful conversion, and without one the result is null.
        /// </summary>
        protected FormattedTexture ConvertTexture(byte[] texture)
        {
            FormattedTexture ft = null;
            var origFormat = ImageFormatIdentifier.GetFormat(texture);
            if (origFormat == ImageFormat.Jpg || origFormat == ImageFormat.Png)
            {
                ft = new FormattedTexture(texture, origFormat);
            }
            if (ImageConverter != null)
            {
                var convertedTex = ImageConverter.Convert(texture, ImageFormat.Png);
                if (convertedTex != null)
                {
                    if (ft == null || convertedTex.Length < ft.Data.Length)
                    {
                        ft = new FormattedTexture(convertedTex, ImageFormat.Png);
                    }
                }
            }
            return ft;
        }
        #endregion

        #region Containers
        /// <summary>
        /// Writes the link before the data, because the link records the place Allocate returned.
        /// The same value then selects the writer that takes the values. Ten values reserve 20
        /// bytes, and an empty array still gets a link with count 0.
        /// </summary>
        public static void WriteArray(XmlWriter xw, DCFileCommon.BinWriters bws, ushort[] array)
        {
            var elementName = "1u16";
            var count = array.Length;
            var stream_offset = bws.Allocate(count * sizeof(UInt16), DCFileCommon.EncoderHint.Int16);
            DCFileCommon.WriteBinLink(xw, bws, count, elementName, stream_offset);
            for(int i = 0; i < array.Length; i++)
            {
                bws[stream_offset].BW.Write(array[i]);
            }
        }
        public static void WriteArray(XmlWriter xw, DCFileCommon.BinWriters bws, uint[] array)
        {
            var elementName = "1u32";
            var count = array.Length;
            var stream_offset = bws.Allocate(count * sizeof(UInt32), DCFileCommon.EncoderHint.Int32);
            DCFileCommon.WriteBinLink(xw, bws, count, elementName, stream_offset);
            for(int i = 0; i < array.Length; i++)
            {
                bws[stream_offset].BW.Write(array[i]);
            }
        }
        /// <summary>
        /// Each vertex is stored interleaved as X then Y, so Allocate reserves 4 bytes per element.
        /// </summary>
        public static void WriteArray(XmlWriter xw, DCFileCommon.BinWriters bws, PackedVertex_x16_y16[] array)
        {
            var elementName = "2u16";
            var count = array.Length;
            var stream_offset = bws.Allocate(count * 2 * sizeof(UInt16), DCFileCommon.EncoderHint.Int16x2);
            DCFileCommon.WriteBinLink(xw, bws, count, elementName, stream_offset);
            for (int i = 0; i < array.Length; i++)
            {
                bws[stream_offset].BW.Write(array[i].X);
                bws[stream_offset].BW.Write(array[i].Y);
            }
        }
        /// <summary>
        /// Writes HighBits then LowBits, 8 bytes per element. The encoder hint comes from the
        /// caller, and every caller here passes Int8x8.
        /// </summary>
        public static void WriteArray(XmlWriter xw, DCFileCommon.BinWriters bws, PackedVertex_x24_y24_table16[] array, DCFileCommon.EncoderHint encoderHint)
        {
            var elementName = "2u32";
            var count = array.Length;
            var stream_offset = bws.Allocate(count * 2 * sizeof(UInt32), encoderHint);
            DCFileCommon.WriteBinLink(xw, bws, count, elementName, stream_offset);
            for (int i = 0; i < array.Length; i++)
            {
                bws[stream_offset].BW.Write(array[i].HighBits);
                bws[stream_offset].BW.Write(array[i].LowBits);
            }
        }
        public static void WriteArray(XmlWriter xw, DCFileCommon.BinWriters bws, float[] array)
        {
            var elementName = "1f32";
            var count = array.Length;
            var stream_offset = bws.Allocate(count * sizeof(float), DCFileCommon.EncoderHint.Float32);
            DCFileCommon.WriteBinLink(xw, bws, count, elementName, stream_offset);
            for (int i = 0; i < array.Length; i++)
            {
                bws[stream_offset].BW.Write(array[i]);
            }
        }

        public static void WriteArray(XmlWriter xw, DCFileCommon.BinWriters bws, Float2[] array)
        {
            var elementName = "2f32";
            var count = array.Length;
            var stream_offset = bws.Allocate(count * 2 * sizeof(float), DCFileCommon.EncoderHint.Float32x2);
            DCFileCommon.WriteBinLink(xw, bws, count, elementName, stream_offset);
            for (int i = 0; i < array.Length; i++)
            {
                bws[stream_offset].BW.Write(array[i].X);
                bws[stream_offset].BW.Write(array[i].Y);
            }
        }
        public static void WriteArray(XmlWriter xw, DCFileCommon.BinWriters bws, Float3[] array)
        {
            var elementName = "3f32";
            var count = array.Length;
            var stream_offset = bws.Allocate(count * 3 * sizeof(float), DCFileCommon.EncoderHint.Float32x3);
            DCFileCommon.WriteBinLink(xw, bws, count, elementName, stream_offset);
            for (int i = 0; i < array.Length; i++)
            {
                bws[stream_offset].BW.Write(array[i].X);
                bws[stream_offset].BW.Write(array[i].Y);
                bws[stream_offset].BW.Write(array[i].Z);
            }
        }

        /// <summary>
        /// Narrows each value with a UInt16 cast when shortindices is set, so callers must pass
        /// true only when every value is below 65536. Larger values would wrap. Five values take 10
        /// bytes as "1u16" or 20 bytes as "1u32".
        /// </summary>
        void WriteArray(XmlWriter xw, DCFileCommon.BinWriters bws, bool shortindices, uint[] array)
        {
            var elementName = "1u" + (shortindices ? "16" : "32");
            var count = array.Length;
            var stream_offset = bws.Allocate(shortindices ? count * 2 : count * 4, shortindices ? DCFileCommon.EncoderHint.Int16 : DCFileCommon.EncoderHint.Int32);
            DCFileCommon.WriteBinLink(xw, bws, count, elementName, stream_offset);
            if (shortindices)
            {
                for (int i = 0; i < array.Length; i++)
                {
                    bws[stream_offset].BW.Write((UInt16)array[i]);
                }
            }
            else
            {
                for (int i = 0; i < array.Length; i++)
                {
                    bws[stream_offset].BW.Write(array[i]);
                }
            }
        }
        #endregion

        /// <summary>
        /// Writes attributes only, so it must run while the mesh element is open and before any
        /// child element. Scale is omitted when null, which is how texture meshes call it.
        /// </summary>
        void WriteAABS(XmlWriter xw, AABS aabs, double? scale)
        {
            DCFileCommon.WriteDouble2(xw, "bbmin", aabs.Min);
            DCFileCommon.WriteDouble2(xw, "bbmax", aabs.Max);
            if (scale.HasValue)
            {
                xw.WriteAttributeString("scale", scale.Value.ToString(Globals.nfi));  // XmlConvert is more strict
            }
        }

        /// <summary>
        /// Skips glyphs with null or empty indices, but EnumerateGlyphs has already given them ids.
        /// The ids written here can therefore have gaps.
        /// </summary>
        void WriteGlyphs(XmlWriter xw, DCFileCommon.BinWriters bws, Dictionary<string, int> IDs)
        {
            xw.WriteElementWrapper("Glyphs", () =>
            {
                foreach (var kv in Dc2.GlyphMeshesByGlyphKeyName)
                {
                    var glyphKeyName = kv.Key;
                    var mesh = kv.Value;
                    if (mesh.Indices != null && mesh.Indices.Length != 0) // xml parser must support empties
                    {
                        xw.WriteElementWrapper("Glyph", () =>
                        {
                            // XmlWriter rejects characters that XML cannot hold, so those glyphs
                            // get an empty character attribute and are known by their id.
                            xw.WriteAttributeString("character", XmlConvert.IsXmlChar(mesh.Character) ? mesh.Character.ToString() : "");
                            xw.WriteAttributeString("id", IDs[glyphKeyName].ToString());
                            xw.WriteAttributeString("aspect", mesh.Aspect.ToString(Globals.nfi));
                            xw.WriteAttributeString("vertexbufferscale", mesh.Scale.ToString(Globals.nfi));
                            xw.WriteAttributeString("baselineoffset", mesh.BaselineOffset.ToString(Globals.nfi));
                            xw.WriteElementWrapper("Positions", () => { WriteArray(xw, bws, mesh.Positions); });
                            // The 16-bit index form is used when the glyph has fewer than 65536
                            // positions.
                            xw.WriteElementWrapper("Indices", () => { DCFileCommon.WriteIntArray(xw, bws, mesh.Positions.Length < 65536, mesh.Indices, false, true); });
                        });
                    }
                }
            });
        }

        void WriteTextGroups(XmlWriter xw, DCFileCommon.BinWriters bws, Dictionary<string, int> IDs)
        {
            xw.WriteElementWrapper("GlyphInstanceGroups", () =>
            {
                foreach (var group in Dc2.TextGroups)
                {
                    xw.WriteElementWrapper("Group", () =>
                    {
                        xw.WriteElementWrapper("DepthTable", () =>
                        {
                            // The Count check must come first, because Max on an empty sequence
                            // throws, and an empty table counts as 16-bit.
                            this.WriteArray(xw, bws, group.DepthTable.Count() == 0 || group.DepthTable.Max() < 65536, group.DepthTable);
                        });
                        xw.WriteElementWrapper("ColorTable", () =>
                        {
                            WriteArray(xw, bws, group.ColorTable);
                        });
                        xw.WriteElementWrapper("ScaledRotationTable", () =>
                        {
                            WriteArray(xw, bws, group.ScaledRotationTable);
                        });
                        xw.WriteElementWrapper("InstanceMeshes", () =>
                        {
                            foreach (var instanceMesh in group.InstancedGlyphMeshes)
                            {
                                xw.WriteElementWrapper("InstanceMesh", () =>
                                {
                                    // Looks up the glyph key in the ids from EnumerateGlyphs, so
                                    // it throws KeyNotFoundException if the key is not in
                                    // GlyphMeshesByGlyphKeyName.
                                    xw.WriteAttributeString("glyphid", IDs[instanceMesh.GlyphMesh.GlyphKeyName].ToString());
                                    xw.WriteAttributeString("instancescale", instanceMesh.Scale.ToString(Globals.nfi));
                                    xw.WriteAttributeString("instanceoffset", instanceMesh.Aabs.Min.ToString());
                                    xw.WriteElementWrapper("PositionTableIdx", () =>
                                    {
                                        WriteArray(xw, bws, instanceMesh.Instances, DCFileCommon.EncoderHint.Int8x8);
                                    });
                                });
                            }
                        });
                    });
                }
            });
        }
        /// <summary>
        /// C# lambdas cannot capture an out parameter, so the nested writers fill the local
        /// _indexedTextures, which is the same dictionary the caller gets back.
        /// </summary>
        void WriteMeshGroups(XmlWriter xw, DCFileCommon.BinWriters bws, out Dictionary<FormattedTexture, int> indexedTextures)
        {
            // Keyed by byte array instance, so each texture array is converted once, however many
            // meshes share it.
            var convertedTextureByOriginal = new Dictionary<byte[], FormattedTexture>();
            var _indexedTextures = new Dictionary<FormattedTexture, int>();
            indexedTextures = _indexedTextures;
            xw.WriteElementWrapper("MeshGroups", () =>
            {
                foreach (var group in Dc2.MeshGroups)
                {
                    xw.WriteElementWrapper("Group", () =>
                    {
                        xw.WriteElementWrapper("DepthTable", () =>
                        {
                            this.WriteArray(xw, bws, group.DepthTable.Count() == 0 || group.DepthTable.Max() < 65536, group.DepthTable);
                        });
                        xw.WriteElementWrapper("ColorTable", () =>
                        {
                            WriteArray(xw, bws, group.ColorTable);
                        });

                        xw.WriteElementWrapper("LineMeshes", () =>
                        {
                            foreach (var mesh in group.LineMeshes)
                            {
                                xw.WriteElementWrapper("Mesh", () =>
                                {
                                    this.WriteAABS(xw, mesh.Aabs, mesh.Scale);
                                    xw.WriteElementWrapper("PositionTableIndex", () =>
                                    {
                                        WriteArray(xw, bws, mesh.PositionsAndTableIndices, DCFileCommon.EncoderHint.Int8x8);
                                    });
                                });
                            }
                        });
                        xw.WriteElementWrapper("FaceMeshes", () =>
                        {
                            foreach (var mesh in group.FaceMeshes)
                            {
                                xw.WriteElementWrapper("Mesh", () =>
                                {
                                    this.WriteAABS(xw, mesh.Aabs, mesh.Scale);
                                    xw.WriteAttributeString("quadvertexcount", mesh.QuadVertexCount.ToString());
                                    xw.WriteElementWrapper("PositionTableIndex", () =>
                                    {
                                        WriteArray(xw, bws, mesh.PositionsAndTableIndices, DCFileCommon.EncoderHint.Int8x8);
                                    });
                                    xw.WriteElementWrapper("Indices", () =>
                                    {
                                        DCFileCommon.WriteIntArray(xw, bws, true, mesh.Indices, false, true);
                                    });
                                });
                            }
                        });
                        xw.WriteElementWrapper("TextureMeshes", () =>
                        {
                            foreach (var mesh in group.TextureMeshes)
                            {
                                var convertedTexture = convertedTextureByOriginal.ContainsKey(mesh.TextureData) ? convertedTextureByOriginal[mesh.TextureData] : ConvertTexture(mesh.TextureData);
                                // A null result is cached as well, so a texture that cannot be
                                // converted is not tried again.
                                convertedTextureByOriginal[mesh.TextureData] = convertedTexture;
                                // Meshes whose texture cannot be turned into JPEG or PNG are left
                                // out of the output.
                                if (convertedTexture != null)
                                {
                                    // A new texture takes the current count as its index, so
                                    // indices follow first use. Textures A, B, A get 0, 1, 0.
                                    var textureIdx = _indexedTextures.ContainsKey(convertedTexture) ? _indexedTextures[convertedTexture] : _indexedTextures.Count;
                                    _indexedTextures[convertedTexture] = textureIdx;
                                    xw.WriteElementWrapper("Mesh", () =>
                                    {
                                        WriteAABS(xw, mesh.Aabs, null);
                                        // Builds the same name that Export lists and CreateZip
                                        // uses for the archive entry, e.g. "texture1.png".
                                        xw.WriteAttributeString("texture", "texture" + textureIdx + "." + convertedTexture.Format.ToString().ToLower());
                                        xw.WriteAttributeString("alpha", mesh.UsesAlpha.ToString());
                                        xw.WriteElementWrapper("Positions", () => { WriteArray(xw, bws, mesh.Positions); });
                                        xw.WriteElementWrapper("TexCoords", () => { WriteArray(xw, bws, mesh.TexCoords); });
                                        // Face and texture mesh indices are always written in the
                                        // 16-bit form, whatever their values.
                                        xw.WriteElementWrapper("Indices", () => { DCFileCommon.WriteIntArray(xw, bws, true, mesh.Indices, false, true); });
                                    });
                                }
                            }
                        });
                    });
                }
            });
        }
        /// <summary>
        /// Builds the whole archive at path. If manifestPath is not empty, it also appends a DC2
        /// entry to that manifest file, which must already exist.
        /// </summary>
        public void Export(bool multiStream, string path, string manifestPath = "")
        {
            // Counts two PositionsAndTableIndices entries per line segment, so 10 entries give 5
            // lines.
            int lineCount = Dc2.MeshGroups.Sum(group => group.LineMeshes.Sum(mesh => mesh.PositionsAndTableIndices.Length / 2));
            // Texture meshes are not included in the vertex or triangle counts, which cover face
            // meshes and glyphs only.
            int triangleVertCount = Dc2.MeshGroups.Sum(group => group.FaceMeshes.Sum(mesh => mesh.PositionsAndTableIndices.Length)) + Dc2.GlyphMeshesByGlyphKeyName.Sum(kv => kv.Value.Positions.Length);
            // Three indices make one triangle, so 12 indices count as 4.
            int triangleCount = Dc2.MeshGroups.Sum(group => group.FaceMeshes.Sum(mesh => mesh.Indices.Length / 3)) + Dc2.GlyphMeshesByGlyphKeyName.Sum(kv => kv.Value.Indices.Length / 3);

            var encHints = new List<DCFileCommon.EncoderHint>();
            encHints.Add(DCFileCommon.EncoderHint.Int16);
            encHints.Add(DCFileCommon.EncoderHint.Int32);
            encHints.Add(DCFileCommon.EncoderHint.Int16x2);
            encHints.Add(DCFileCommon.EncoderHint.Int8x8);
            encHints.Add(DCFileCommon.EncoderHint.Float32x2);
            encHints.Add(DCFileCommon.EncoderHint.Float32x3);

            // The XML is built in memory so that CreateZip can rewind it and copy it into the
            // archive.
            using (XmlTextWriter xw = new XmlTextWriter(new System.IO.MemoryStream(), Encoding.UTF8))
            {
                // With multiStream the writers get the hint list, and otherwise the
                // single-argument constructor is used.
                using (var bws = multiStream ? new DCFileCommon.BinWriters(encHints) : new DCFileCommon.BinWriters(false))
                {
                    xw.Formatting = Formatting.Indented;
                    xw.Indentation = 1;
                    xw.IndentChar = (char)9; // tab;
                    var textures = new List<FormattedTexture>();
                    xw.WriteStartDocument();
                    xw.WriteElementWrapper("DC2", () =>
                    {
                        // The attribute is written only when the model is transparent.
                        if (Dc2.Transparent)
                        {
                            xw.WriteAttributeString("transparent", Dc2.Transparent.ToString());
                        }
                        xw.WriteAttributeString("version", Version);
                        Dictionary<FormattedTexture, int> indexedTextures;
                        this.WriteMeshGroups(xw, bws, out indexedTextures);
                        // Ids are computed once and shared, so the glyph elements and the instance
                        // meshes use the same numbers.
                        var glyphIds = EnumerateGlyphs();
                        this.WriteGlyphs(xw, bws, glyphIds);
                        WriteTextGroups(xw, bws, glyphIds);
                        // Called after every array has been written to bws, while the root element
                        // is still open.
                        DCFileCommon.EncodeStreamsForCompression(xw, bws);
                        // Orders textures by index, so list position i matches the "textureN"
                        // names the meshes reference.
                        textures = indexedTextures.OrderBy(kv => kv.Value).Select(kv => kv.Key).ToList();
                        for (var i = 0; i < textures.Count; i++)
                        {
                            xw.WriteElementWrapper("Texture", () => { xw.WriteAttributeString("file", "texture" + i + "." + textures[i].Format.ToString().ToLower()); });
                        }
                    });
                    xw.WriteEndDocument();
                    // Flush pushes all buffered XML into the memory stream before it is zipped.
                    xw.Flush();

                    CreateZip(path, bws, xw.BaseStream, textures);
                    // The default empty path skips this step.
                    if (manifestPath != string.Empty)
                    {
                        var xmlDocument = new XmlDocument();
                        xmlDocument.Load(manifestPath);
                        var documentNode = xmlDocument.DocumentElement; // manifest
                        var dc2node = xmlDocument.CreateElement("DC2");
                        dc2node.SetAttribute("version", Version);
                        dc2node.SetAttribute("trianglevertexcount", triangleVertCount.ToString());
                        dc2node.SetAttribute("trianglecount", triangleCount.ToString());
                        dc2node.SetAttribute("linecount", lineCount.ToString());
                        // The size is read after CreateZip has disposed the archive, so it is the
                        // size of the finished file.
                        dc2node.SetAttribute("size", new FileInfo(path).Length.ToString());
                        documentNode.AppendChild(dc2node);
                        xmlDocument.Save(manifestPath);
                    }
                }
            }
        }
        /// <summary>
        /// Gives ids 0 to n-1 in dictionary enumeration order, so keys "a", "b", "c" get 0, 1, 2.
        /// They match WriteGlyphs only while the dictionary stays unchanged between calls.
        /// </summary>
        protected Dictionary<string, int> EnumerateGlyphs()
        {
            var glyphIds = new Dictionary<string, int>();
            var glyphId = 0;
            foreach (KeyValuePair<string, DC2GlyphMesh> kv in Dc2.GlyphMeshesByGlyphKeyName)
            {
                glyphIds.Add(kv.Key, glyphId);
                glyphId++;
            }
            return glyphIds;
        }
        /// <summary>
        /// Entry order is structure.xml, then one data entry per writer with a two-digit index (3
        /// becomes "data.b03", 12 becomes "data.b12"), then the textures. Disposing the archive
        /// also closes the created file.
        /// </summary>
        protected static void CreateZip(string zipFileName, DCFileCommon.BinWriters datas, Stream structure, List<FormattedTexture> textures)
        {
            using (ZipArchive zip = new ZipArchive(File.Create(zipFileName), ZipArchiveMode.Create))
            {
                AddToArchive(zip, structure, "structure.xml", true);
                for (int i = 0; i < datas.Writers.Count; i++)
                {
                    var bw = datas.Writers[i].BW;
                    // Flushes the writer so its buffered bytes reach BaseStream before the copy.
                    bw.Flush();
                    AddToArchive(zip, bw.BaseStream, "data.b" + ("" + i).PadLeft(2, '0'), true);
                }
                for (int i = 0; i < textures.Count; i++)
                {
                    using (var texStream = new MemoryStream(textures[i].Data))
                    {
                        AddToArchive(zip, texStream, "texture" + i + "." + textures[i].Format.ToString().ToLower(), true);
                    }
                }
            }
        }
        /// <summary>
        /// Rewinds first, because writers leave the stream at its end, so data must be seekable.
        /// Every caller passes true, which selects Optimal compression.
        /// </summary>
        protected static void AddToArchive(ZipArchive zipfile, Stream data, string entry_name, bool compressed)
        {
            data.Seek(0, SeekOrigin.Begin);
            using (Stream entry = zipfile.CreateEntry(entry_name, compressed ? CompressionLevel.Optimal : CompressionLevel.NoCompression).Open())
            {
                data.CopyTo(entry);
                entry.Flush();
            }
        }
    }
}
