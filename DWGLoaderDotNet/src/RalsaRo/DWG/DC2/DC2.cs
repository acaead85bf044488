/*
 * Turns loaded drawing elements into compact, render-ready mesh data and hands it to DC2Exporter.
 * DWGDataContainers holds the raw elements read from a drawing file. The DC2 constructor passes
 * them to DWGMeshes and then converts each resulting mesh group, glyph mesh and text group,
 * shifting every bounding box by the offset DWGMeshes reports. Vertex positions are packed into
 * fixed-width integers relative to each mesh's box: 24 bits per axis plus a 16-bit table index for
 * lines, faces and glyph instances, and 16 bits per axis for glyph outlines. Glyph meshes must be
 * converted before text groups, because text groups look them up by key name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using RalsaRo.DWG;
using RalsaRo.Geometry2D;
using RalsaRo.Geometry3D;
using Point = RalsaRo.Geometry2D.Double2;
using Vector3 = RalsaRo.Geometry3D.Double3;
using ExcludedTypes = System.Collections.Generic.List<string>;
using ExcludedLayers = System.Collections.Generic.List<RalsaRo.DWG.LoadDWG.DWGLayer>;
using RalsaRo.Settings;
using System.Windows.Media;
using RalsaRo.DWG.Elements;
using RalsaRo.DWG.Utility;
using System.IO;
using RalsaRo.Logging;
using System.Collections.Concurrent;

namespace RalsaRo.DWG.DC2
{
    using Text = RalsaRo.DWG.Elements.Text;
    /// <summary>
    /// Holds the converted drawing: mesh groups, text groups, shared glyph meshes keyed by name,
    /// the shifted drawing box, and whether any content is transparent. The constructor fills all
    /// of it in one pass, and the exporter reads it afterwards.
    /// </summary>
    public class DC2
    {
        internal const string DEFAULTFONT = "Arial Unicode MS";
        /// <summary>
        /// These fields are thread-static, so the callbacks set by a constructor apply only to the
        /// thread that ran it. On any other thread the fields hold that thread's own value, which
        /// is null until assigned there.
        /// </summary>
        [ThreadStatic]
        internal static Action<object> LogError;
        [ThreadStatic]
        internal static Action<object> LogWarning;

        public List<DC2MeshGroup> MeshGroups = new List<DC2MeshGroup>();
        public List<DC2TextGroup> TextGroups = new List<DC2TextGroup>();
        /// <summary>
        /// This is filled before TextGroups. Each DC2InstancedGlyphMesh refers to an entry of this
        /// dictionary rather than holding its own outline.
        /// </summary>
        public Dictionary<string, DC2GlyphMesh> GlyphMeshesByGlyphKeyName = new Dictionary<string, DC2GlyphMesh>();
        public AABS DrawingAabs;
        /// <summary>
        /// Set through the out argument of DWGMeshes in the constructor.
        /// </summary>
        public bool Transparent;

        public DC2(DWGDataContainers dwgData, bool ignoreColors, Float3 avoidColor, bool flipColor, bool bailIfNotSupported, bool supportAlphaChannel, FontManager fontManager, Action<object> logError, Action<object> logWarning)
        {
            // Null callbacks are replaced by no-op lambdas, so later logging never needs a null
            // check.
            LogError = logError ?? ((o) => { });
            LogWarning = logWarning ?? ((o) => { });

            Double2 offset;
            // DWGMeshes builds the intermediate meshes and groups. It also returns the offset that
            // the drawing box and every group below are shifted by.
            var dwgMeshes = new DWGMeshes(dwgData, ignoreColors, avoidColor, flipColor, bailIfNotSupported, supportAlphaChannel, fontManager, out offset, out Transparent);

            // Only the two corners are shifted, so the drawing box keeps its size and moves by
            // offset.
            DrawingAabs = new AABS();
            DrawingAabs.Update(dwgMeshes.DrawingAabs.Min + offset);
            DrawingAabs.Update(dwgMeshes.DrawingAabs.Max + offset);


            foreach (MeshGroup group in dwgMeshes.MeshGroups)
            {
                MeshGroups.Add(new DC2MeshGroup(group, offset));
            }

            // Glyph meshes are converted before text groups because DC2TextGroup looks each glyph
            // up in this dictionary; a key missing here makes that lookup throw.
            foreach (var kvp in dwgMeshes.GlyphMeshByGlyphKeyName)
            {
                GlyphMeshesByGlyphKeyName.Add(kvp.Key, new DC2GlyphMesh(kvp.Value));
            }

            foreach (var textGroup in dwgMeshes.TextGroups)
            {
                TextGroups.Add(new DC2TextGroup(textGroup, GlyphMeshesByGlyphKeyName, offset));
            }
        }




        /// <summary>
        /// Loads the drawing at inputPath with the given loading options and writes it to
        /// outputPath. The color, font, logging and image arguments pass through to the protected
        /// overload.
        /// </summary>
        public static void WriteDC2File(string inputPath, string outputPath, bool ignoreColors, Float3 avoidColor, bool flipColor, bool includepoints, bool ignoreUnitScaling, bool includeAllLayers, bool getPolyLines, bool vectorized, Dictionary<string, string[]> dwgLoadArguments, Action<object> logError, Action <object> logWarning, string tempFontFolder, bool simplifycurves = false, bool scaleImages = false, IImageConverter imageConverter = null)
        {
            DWGDataContainers dwgData = new DWGDataContainers(inputPath, includepoints, ignoreUnitScaling, includeAllLayers, getPolyLines, vectorized, dwgLoadArguments, simplifycurves, scaleImages);
            WriteDC2File(outputPath, dwgData, ignoreColors, avoidColor, flipColor, logError, logWarning, tempFontFolder, imageConverter);
        }
        /// <summary>
        /// Builds the DC2 with bailIfNotSupported and supportAlphaChannel both false, using a
        /// glyph-typeface font manager rooted at tempFontFolder, and then exports it.
        /// </summary>
        protected static void WriteDC2File(string outputPath, DWGDataContainers dwgData, bool ignoreColors, Float3 avoidColor, bool flipColor, Action<object> logError, Action<object> logWarning, string tempFontFolder, IImageConverter imageConverter = null)
        {
            FontManager fontManager = new GlyphTypefaceFontManager(tempFontFolder);
            var dc2 = new DC2(dwgData, ignoreColors, avoidColor, flipColor, false, false, fontManager, logError, logWarning);

            DC2Exporter exporter = new DC2Exporter(dc2, imageConverter);
            exporter.Export(true, outputPath, "");
        }

        /// <summary>
        /// Loads with fixed options: only vectorized is on, and no extra load arguments are given.
        /// It then refuses any file it cannot convert with one font. Embedded font elements, a font
        /// name that yields no glyph typeface for some text's style, or textures other than JPEG
        /// and PNG each throw an Exception before anything is written.
        /// </summary>
        public static void WriteSimpleDC2File(string inputPath, string outputPath, string fontName, IImageConverter imageConverter = null, Action<object> logError = null, Action<object> logWarning = null)
        {
            DWGDataContainers dwgData = new DWGDataContainers(inputPath, false, false, false, false, true, new Dictionary<string, string[]>(), false, false);
            if (ContainsFontElements(dwgData.DWGElements)) { throw new Exception("File contains font elements."); }
            if (!SetGlobalFont(dwgData.DWGTextElements, fontName)) { throw new Exception("Invalid font."); }
            var allowedTextureFormats = new HashSet<ImageFormat> { ImageFormat.Jpg, ImageFormat.Png };
            if (!AssertLimitedTextureFormats(dwgData.DWGElements, allowedTextureFormats)) { throw new Exception("Invalid texture formats."); }

            // Colors are kept (ignoreColors is false), white is passed as the avoid color with
            // flipping on, and no temp font folder is given.
            WriteDC2File(outputPath, dwgData, false, new Float3(1.0f, 1, 1), true, logError, logWarning, null, imageConverter);
        }

        /// <summary>
        /// Linear scan that returns true at the first Font element and false for an empty list.
        /// </summary>
        protected static bool ContainsFontElements(List<DWGElement> dwgElements)
        {
            for (int i = 0; i < dwgElements.Count; ++i)
            {
                if (dwgElements[i] is Font) { return true; }
            }
            return false;
        }
        /// <summary>
        /// Sets fontName on every text and checks that this font, with the text's italic and bold
        /// flags, yields a glyph typeface. It returns false at the first text that fails, leaving
        /// earlier texts already renamed. An empty list returns true.
        /// </summary>
        protected static bool SetGlobalFont(List<KeyValuePair<Text, int>> dwgTextElements, string fontName)
        {
            for (int i = 0; i < dwgTextElements.Count; ++i)
            {
                var text = dwgTextElements[i].Key;
                text.fontname = fontName;

                var fontStyle = text.italic ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal;
                var fontWeight = text.bold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
                var fontStretch = System.Windows.FontStretches.Normal;
                var typeface = new Typeface(new System.Windows.Media.FontFamily(fontName), fontStyle, fontWeight, fontStretch);
                GlyphTypeface glyphTypeface;
                if (!typeface.TryGetGlyphTypeface(out glyphTypeface)) { return false; }
            }
            return true;
        }
        /// <summary>
        /// Only Mesh elements with a TextureFile are checked, using the format that
        /// ImageFormatIdentifier reports. The first texture outside the allowed set returns false.
        /// </summary>
        protected static bool AssertLimitedTextureFormats(List<DWGElement> dwgElements, HashSet<ImageFormat> allowedTextureFormats)
        {
            for (int i = 0; i < dwgElements.Count; ++i)
            {
                var mesh = dwgElements[i] as Mesh;
                if (mesh?.TextureFile != null)
                {
                    var textureFormat = ImageFormatIdentifier.GetFormat(mesh.TextureFile);
                    if (!allowedTextureFormats.Contains(textureFormat)) { return false; }
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Bundles the raw results of loading a drawing: the element list, its layers, the non-empty
    /// texts paired with their index in DWGElements, font elements by name, and the file type.
    /// </summary>
    public class DWGDataContainers
    {
        public List<DWGElement> DWGElements;
        public List<LoadDWG.DWGLayer> DWGLayers;
        public List<KeyValuePair<Text, int>> DWGTextElements;
        public Dictionary<string, Elements.Font> FontElementByFontName;
        public LoadDWG.filetypes FileType;

        /// <summary>
        /// Stores the given collections as they are, without copying them or deriving the text and
        /// font lookups.
        /// </summary>
        public DWGDataContainers (List<DWGElement> dwgElements, List<LoadDWG.DWGLayer> dwgLayers, List<KeyValuePair<Text, int>> dwgTextElements, Dictionary<string, Elements.Font> fontElementByFontName, LoadDWG.filetypes fileType)
        {
            DWGElements = dwgElements;
            DWGLayers = dwgLayers;
            DWGTextElements = dwgTextElements;
            FontElementByFontName = fontElementByFontName;
            FileType = fileType;
        }

        /// <summary>
        /// Loads the file through LoadDWG.GetDWGData, which also fills DWGLayers and FileType, and
        /// then derives the text and font lookups in one pass over the elements.
        /// </summary>
        public DWGDataContainers(string inputPath, bool includePoints, bool ignoreUnitScaling, bool includeAllLayers, bool getPolyLines, bool vectorized, Dictionary<string, string[]> arguments, bool simplifyCurves, bool scaleImages, LoadDWG.filetypes fileType = LoadDWG.filetypes.unknown)
        {
            FontElementByFontName = new Dictionary<string, Font>();
            DWGElements = LoadDWG.GetDWGData(inputPath, includePoints, ignoreUnitScaling, includeAllLayers, out DWGLayers, out FileType, getPolyLines, vectorized, arguments, simplifyCurves, scaleImages);
            DWGTextElements = new List<KeyValuePair<Text, int>>();
            for (int i = 0; i < DWGElements.Count; ++i)
            {
                var t = DWGElements[i] as Text;
                // Texts with null or empty strings are dropped. The stored int is the element's
                // position in DWGElements; for example, a text at index 7 is paired with 7.
                if ((t != null) && (t.text != null && t.text != "")) { DWGTextElements.Add(new KeyValuePair<Text, int>(t, i)); }

                var f = DWGElements[i] as RalsaRo.DWG.Elements.Font;
                // When two fonts share a name, the later one in the list replaces the earlier one.
                if ((f != null) && (f.name != null && f.name != "")) { FontElementByFontName[f.name] = f; }
            }






            // An explicit file type overrides the one the loader detected; the default, unknown,
            // keeps the detected type.
            if (fileType != LoadDWG.filetypes.unknown) FileType = fileType;
        }
    }



    /// <summary>
    /// Packed form of one MeshGroup. Entry i of DepthTable and ColorTable both come from entry i of
    /// the group's DepthColorTable, so the two arrays always have equal length.
    /// </summary>
    public class DC2MeshGroup
    {
        public uint[] DepthTable;
        public uint[] ColorTable;
        public DC2LineMesh[] LineMeshes;
        public DC2FaceMesh[] FaceMeshes;
        public DC2TextureMesh[] TextureMeshes;

        public DC2MeshGroup(MeshGroup group, Double2 renderOffset)
        {
            DepthTable = new uint[group.DepthColorTable.Count];
            ColorTable = new uint[group.DepthColorTable.Count];
            for (int i = 0; i < group.DepthColorTable.Count; ++i)
            {
                DepthColor depthColor = group.DepthColorTable[i];
                DepthTable[i] = depthColor.Depth;
                ColorTable[i] = depthColor.Color;
            }

            LineMeshes = new DC2LineMesh[group.LineMeshes.Count];
            FaceMeshes = new DC2FaceMesh[group.FaceMeshes.Count];
            TextureMeshes = new DC2TextureMesh[group.TextureMeshes.Count];

            // Each iteration writes only its own slot, so the parallel loops keep the source order
            // of the meshes.
            System.Threading.Tasks.Parallel.For(0, group.LineMeshes.Count, (idx) =>
            {
                LineMeshes[idx] = new DC2LineMesh(group.LineMeshes[idx], renderOffset);
            });
            System.Threading.Tasks.Parallel.For(0, group.FaceMeshes.Count, (idx) =>
            {
                FaceMeshes[idx] = new DC2FaceMesh(group.FaceMeshes[idx], renderOffset);
            });
            System.Threading.Tasks.Parallel.For(0, group.TextureMeshes.Count, (idx) =>
            {
                TextureMeshes[idx] = new DC2TextureMesh(group.TextureMeshes[idx], renderOffset);
            });
        }
    }

    /// <summary>
    /// Packed form of one TextGroup: three parallel arrays split from
    /// DepthColorScaledRotationTable, plus one instanced glyph mesh per glyph key.
    /// </summary>
    public class DC2TextGroup
    {
        public uint[] DepthTable;
        public uint[] ColorTable;
        public Float2[] ScaledRotationTable;
        public DC2InstancedGlyphMesh[] InstancedGlyphMeshes;

        public DC2TextGroup(TextGroup group, Dictionary<string, DC2GlyphMesh> GlyphMeshes, Double2 renderOffset)
        {
            DepthTable = new uint[group.DepthColorScaledRotationTable.Count];
            ColorTable = new uint[group.DepthColorScaledRotationTable.Count];
            ScaledRotationTable = new Float2[group.DepthColorScaledRotationTable.Count];
            for (int i = 0; i < group.DepthColorScaledRotationTable.Count; ++i)
            {
                DepthColorScaledRotation depthColorScaledRotation = group.DepthColorScaledRotationTable[i];
                DepthTable[i] = depthColorScaledRotation.Depth;
                ColorTable[i] = depthColorScaledRotation.Color;
                ScaledRotationTable[i] = depthColorScaledRotation.ScaledRotation;
            }

            InstancedGlyphMeshes = new DC2InstancedGlyphMesh[group.InstancedGlyphMeshByGlyphKeyName.Count];

            // Sorting by glyph key fixes the output order, so it does not depend on dictionary
            // enumeration order. Position idx in this list maps to slot idx of
            // InstancedGlyphMeshes.
            List<InstancedGlyphMesh> InstancedGlyphMeshes_sorted = group.InstancedGlyphMeshByGlyphKeyName.OrderBy(a => a.Key).Select(b=> b.Value).ToList();

            System.Threading.Tasks.Parallel.For(0, InstancedGlyphMeshes_sorted.Count, (idx) =>
            {
                // Reuses the DC2GlyphMesh converted earlier for this key instead of building a new
                // one.
                InstancedGlyphMeshes[idx] = new DC2InstancedGlyphMesh(GlyphMeshes[InstancedGlyphMeshes_sorted[idx].Mesh.GlyphKeyName], InstancedGlyphMeshes_sorted[idx], renderOffset);
            });
        }
    }

    /// <summary>
    /// Base class that stores the mesh box shifted by the render offset and picks the quantization
    /// step used to pack vertices into 24 bits per axis.
    /// </summary>
    public class DC2MeshBase
    {
        public AABS Aabs;
        public double Scale;

        internal DC2MeshBase(RalsaRo.Geometry2D.AABS aabs, Double2 renderOffset, int dpi = 1000)
        {
            Aabs = new AABS();
            Aabs.Update(aabs.Min + renderOffset);
            Aabs.Update(aabs.Max + renderOffset);

            // 100 / 2.54 is about 39.37, so with the default dpi of 1000 the step is 1 / 39370,
            // about 2.54e-5 units.
            const double inchToMeter = 100 / 2.54;
            //one inch on screen relative to size in paperspace
            double inchOnScreenDPI = dpi * inchToMeter;
            double scale = 1.0 / inchOnScreenDPI;
            // A 24-bit coordinate has 0xFFFFFF (16,777,215) steps, which covers about 426 units at
            // the default step. A larger box, such as one 1000 units wide, gets the step 1000 /
            // 16,777,215 (about 5.96e-5), so its whole extent still fits.
            if ((scale * 0xFFFFFF) < Math.Max(Aabs.Size.X, Aabs.Size.Y))
                scale = Math.Max(Aabs.Size.X, Aabs.Size.Y) / 0xFFFFFF;

            Scale = scale;
        }
    }

    /// <summary>
    /// Packs a FaceMesh. Each position becomes a 24+24-bit offset from the unshifted box plus its
    /// table index. Indices and QuadVertexCount pass through unchanged, and Indices shares the
    /// source array.
    /// </summary>
    public class DC2FaceMesh : DC2MeshBase
    {
        public PackedVertex_x24_y24_table16[] PositionsAndTableIndices;
        public int[] Indices;
        public int QuadVertexCount;

        public DC2FaceMesh(FaceMesh faceMesh, Double2 renderOffset) : base(faceMesh.Aabs, renderOffset)
        {
            Indices = faceMesh.Indices;
            QuadVertexCount = faceMesh.QuadVertexCount;
            PositionsAndTableIndices = new PackedVertex_x24_y24_table16[faceMesh.Positions.Length];

            for (int i = 0; i < faceMesh.Positions.Length; ++i)
            {
                // TableIndices needs at least as many entries as Positions. Packing uses the
                // mesh's own unshifted box, which matches the unshifted positions; the render
                // offset only affects the stored Aabs.
                PositionsAndTableIndices[i] = new PackedVertex_x24_y24_table16(faceMesh.Positions[i], faceMesh.Aabs, Scale, faceMesh.TableIndices[i]);
            }
        }
    }

    /// <summary>
    /// Same packing as DC2FaceMesh, applied to a LineMesh, which carries no index list.
    /// </summary>
    public class DC2LineMesh : DC2MeshBase
    {
        public PackedVertex_x24_y24_table16[] PositionsAndTableIndices;

        public DC2LineMesh(LineMesh lineMesh, Double2 renderOffset) : base(lineMesh.Aabs, renderOffset)
        {
            PositionsAndTableIndices = new PackedVertex_x24_y24_table16[lineMesh.Positions.Length];

            for (int i = 0; i < lineMesh.Positions.Length; ++i)
            {
                PositionsAndTableIndices[i] = new PackedVertex_x24_y24_table16(lineMesh.Positions[i], lineMesh.Aabs, Scale, lineMesh.TableIndices[i]); ;
            }
        }
    }


    /// <summary>
    /// Keeps texture meshes as float positions rather than packed integers. The texture bytes,
    /// indices and texture coordinates are the source arrays themselves.
    /// </summary>
    public class DC2TextureMesh : DC2MeshBase
    {
        public byte[] TextureData;
        public Float3[] Positions;
        public int[] Indices;
        public Float2[] TexCoords;
        public bool UsesAlpha;

        public DC2TextureMesh(TextureMesh textureMesh, Double2 renderOffset) : base(textureMesh.Aabs, renderOffset)
        {
            TextureData = textureMesh.TextureData;

            //Offsets the Width and Height on DC2 "Aabs" for protecting reading Float32 on slide. 
            Positions = new Float3[textureMesh.Positions.Length];
            // Each position is rebased to the unshifted box minimum, and Z is unchanged. For
            // example, a point at (1200.5, 300) with box minimum (1200, 250) is stored as (0.5,
            // 50, 0).
            for (int i = 0; i < Positions.Length; ++i) { Positions[i] = textureMesh.Positions[i] - new Float3((float)textureMesh.Aabs.Min.X, (float)textureMesh.Aabs.Min.Y, 0);}
            
            Indices = textureMesh.Indices;
            TexCoords = textureMesh.TexCoords;
            UsesAlpha = textureMesh.UsesAlpha;
        }
    }

    /// <summary>
    /// One glyph shape placed many times: the shared outline in GlyphMesh, plus one packed vertex
    /// per instance holding its placement offset and table index.
    /// </summary>
    public class DC2InstancedGlyphMesh : DC2MeshBase
    {
        public DC2GlyphMesh GlyphMesh;
        public PackedVertex_x24_y24_table16[] Instances;

        public DC2InstancedGlyphMesh(DC2GlyphMesh mesh, InstancedGlyphMesh instancedGlyphMesh, Double2 renderOffset) : base(instancedGlyphMesh.Aabs, renderOffset)
        {
            GlyphMesh = mesh;
            Instances = new PackedVertex_x24_y24_table16[instancedGlyphMesh.Instances.Count];

            for (int i = 0; i < Instances.Length; ++i)
            {
                Instances[i] = new PackedVertex_x24_y24_table16( instancedGlyphMesh.Instances[i].Offset, instancedGlyphMesh.Aabs, Scale, instancedGlyphMesh.Instances[i].TableIdx);
            }
        }
    }

    /// <summary>
    /// Glyph outline packed to 16 bits per axis relative to its own box. Scale records the longer
    /// box side, which is the length the 0 to 65535 range spans.
    /// </summary>
    public class DC2GlyphMesh
    {
        internal char Character;
        internal double Aspect;
        public string GlyphKeyName;
        public PackedVertex_x16_y16[] Positions;
        public int[] Indices;
        public double Scale;
        public AABS Aabs;
        public double BaselineOffset;

        public DC2GlyphMesh(GlyphMesh mesh)
        {
            Character = mesh.Character;
            GlyphKeyName = mesh.GlyphKeyName;

            // Width divided by height. Because this is floating-point division, a box with zero
            // height gives infinity or NaN here.
            Aspect = mesh.Aabs.Size.X / mesh.Aabs.Size.Y;
            Aabs = mesh.Aabs;
            Scale = Math.Max(Aabs.Size.X, Aabs.Size.Y);

            Positions = new PackedVertex_x16_y16[mesh.Positions.Length];
            for (int i = 0; i < Positions.Length; ++i)
            {
                Positions[i] = new PackedVertex_x16_y16(mesh.Positions[i], mesh.Aabs);
            }

            Indices = mesh.Indices;
            BaselineOffset = mesh.BaselineOffset;
        }
    }

    
    /// <summary>
    /// Both axes share one step, the longer side divided by 65536, so the aspect ratio is kept. For
    /// a 2 by 1 box the step is 2 / 65536: x = 2 rounds to 65536 and is capped at 65535, while y =
    /// 1 gives 32768.
    /// </summary>
    public struct PackedVertex_x16_y16
    {
        public PackedVertex_x16_y16(Double2 position, AABS aabs)
        {
            double scale = Math.Max(aabs.Size.X, aabs.Size.Y) / 65536.0d;
            X = Math.Max((ushort)0, (ushort)Math.Min(65535.0d, Math.Round((position.X - aabs.Min.X) / scale)));
            Y = Math.Max((ushort)0, (ushort)Math.Min(65535.0d, Math.Round((position.Y - aabs.Min.Y) / scale)));
        }

        internal ushort X;
        internal ushort Y;
    }

    /// <summary>
    /// Packs x and y into 24 bits each and the table index into 16 bits, spread across two 32-bit
    /// words.
    /// </summary>
    public struct PackedVertex_x24_y24_table16
    {
        public PackedVertex_x24_y24_table16(Float2 position, AABS aabs, double scale, uint tableIdx)
        {
            uint x = (uint)Math.Round((position.X - aabs.Min.X) / scale);
            uint y = (uint)Math.Round((position.Y - aabs.Min.Y) / scale);

            // Points left of or below the box are forced to 0 after the cast, and values at or
            // beyond 0xFFFFFF are capped there.
            if (position.X - aabs.Min.X < 0) { x = 0; }
            if (x >= 0xFFFFFF) { x = 0xFFFFFF - 0; }

            if (position.Y - aabs.Min.Y < 0) { y = 0; }
            if (y >= 0xFFFFFF) { y = 0xFFFFFF - 0; }

            // HighBits holds x in its upper 24 bits and the top 8 bits of y. LowBits holds the low
            // 16 bits of y followed by tableIdx. For example, x = 1, y = 0x010203 and tableIdx = 5
            // give HighBits 0x101 and LowBits 0x02030005. Because tableIdx is added unmasked, a
            // value of 65536 or more carries into y's bits.
            HighBits = (x << 8) + (y >> 16);
            LowBits = ((y & 0xFFFF) << 16) + tableIdx;
        }

        internal uint HighBits;
        internal uint LowBits;
    }
}
