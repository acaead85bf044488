/*
 * Turns a list of DWG drawing elements into render batches: filled triangles, wide strokes
 * expanded into quads with caps and joins, hairline pairs, textured meshes and instanced glyphs.
 * The constructor walks the elements from last to first and gives each vertex a depth equal to the
 * number of depth layers started so far, clamped at 65535. It starts a new layer when an element's
 * bounding box overlaps content of another color gathered since the last layer (textures count
 * regardless of color). Every vertex carries an index into a per-group table of distinct
 * depth/color pairs, and when a table reaches 65535 entries the pending geometry is flushed into a
 * MeshGroup or TextGroup and the tables restart. Positions are shifted by a render offset from
 * GetRenderOffset before conversion to float, and the BoxesIntersect overloads, AddVertex and
 * GetFixedColor serve that walk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalsaRo.Geometry2D;
using RalsaRo.Geometry3D;
using DWGLoaderInterface;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;

using RalsaRo.DWG.IO;
using RalsaRo.DWG.Elements;

namespace RalsaRo.DWG.DC2
{
    using Text = RalsaRo.DWG.Elements.Text;
    /// <summary>
    /// A DWG geometry with layers where the mesh categories are clustered in shader IDs. 
    /// Each shader ID covers a set of triangles/lines that are all drawn/rendered
    /// with the same depth and color. 
    /// </summary>
    public class DWGMeshes
    {

        /// <summary>
        /// Filled output: each MeshGroup holds the face, line and texture meshes gathered up to a
        /// flush, together with the depth/color table that their vertex table indices point into;
        /// the constructor appends one per DumpToMeshGroup call.
        /// </summary>
        public List<MeshGroup> MeshGroups = new List<MeshGroup>();
        /// <summary>
        /// Glyph output: each TextGroup pairs the instanced glyph meshes with the
        /// depth/color/scale/rotation table collected since the previous DumpToTextGroup.
        /// </summary>
        public List<TextGroup> TextGroups = new List<TextGroup>();
        /// <summary>
        /// Extent of all output in offset coordinates; it is passed to FaceMesh.AddMeshToList and
        /// LineMesh.AddMeshToList and widened directly with texture and text boxes.
        /// </summary>
        public AABS DrawingAabs = new AABS();


        /// <summary>
        /// Gets each string at a text element and fetches the glyph mesh at each given index location from the letter's typeface.
        /// On each string element we get two lists: 1) a list of characters and 2) a list of indices of the mesh found for that char.
        /// </summary>
        private Dictionary<Text, List<List<uint>>> GetGlyphIndicesByTextElement(
            List<KeyValuePair<Text, int>> DWGTextElements, 
            List<LoadDWG.DWGLayer> DWGLayers,
            Dictionary<string, ITypeface> typefaceByFontKeyName,
            Dictionary<string, bool> useIDsbyFontKeyName,
            out Dictionary<Text, List<List<char>>> charactersByTextElement
            )
        {
            // Both result dictionaries hold, per visible Text, one inner list per '\n'-separated
            // line, so glyph indices and characters line up line by line; Text is the key, so the
            // same instance appearing twice in DWGTextElements would make Add throw.
            var glyphIndicesByTextElement = new Dictionary<Text, List<List<uint>>>();
            charactersByTextElement = new Dictionary<Text, List<List<char>>>();

            foreach (var kv in DWGTextElements)
            {
                Text text = kv.Key;
                // Empty strings, texts with a negative layer id and texts on layers that are off
                // get no entry at all; DWGLayers must be non-null for this test.
                if (text.text != "" && text.layerid >= 0 && !DWGLayers[text.layerid].off) 
                {
                    var fontKeyName = TextMeshGenerator.FontKeyName(text);
                    // The indexer requires a typeface for every visible text's font key; the
                    // constructor calls fontManager.GenerateTypefaces before this method.
                    var typeface = typefaceByFontKeyName[fontKeyName];
                    
                    string[] lines = text.text.Split('\n');
                    List<List<uint>> indicesOfGlyphsByLine = new List<List<uint>>();
                    List<List<char>> charactersByLine = new List<List<char>>();
                    
                    // The lists are registered before they are filled, so a text made only of
                    // blank lines still gets an entry with empty per-line lists.
                    glyphIndicesByTextElement.Add(text, indicesOfGlyphsByLine);
                    charactersByTextElement.Add(text, charactersByLine);
                    int glyphOffset = 0; // glyph ids run through all lines

                    // Every line gets its inner lists, even a blank one, so later code can address
                    // lines by their position in the text.
                    for (int iLine = 0; iLine < lines.Length; iLine++)
                    {
                        List<uint> indicesOfGlyphs = new List<uint>();
                        List<char> characters = new List<char>();
                        
                        indicesOfGlyphsByLine.Add(indicesOfGlyphs);
                        charactersByLine.Add(characters);

                        var line = lines[iLine];

                        // Whitespace-only lines are skipped unless text.useGlyphIds is set; in
                        // that case they still go through one of the branches below.
                        if (line.Trim() != "" || text.useGlyphIds) 
                        {
                            if (useIDsbyFontKeyName[fontKeyName])
                            {
                                // The loop stops early when glyphIds runs out, so a line can keep
                                // fewer characters than it has, yet glyphOffset still advances by
                                // the full line length.
                                for (int iChar = 0; iChar < line.Length && glyphOffset + iChar < text.glyphIds.Count; iChar++)
                                {
                                    characters.Add(line[iChar]);
                                    uint glyphID = (uint)text.glyphIds[glyphOffset + iChar];
                                    indicesOfGlyphs.Add(glyphID);
                                }
                                glyphOffset += line.Length;
                            }
                            else
                            {
                                for (int iChar = 0; iChar < line.Length; iChar++)
                                {
                                    char chr = line[iChar];                                    
                                    characters.Add(chr);
                                    // Otherwise each character, spaces inside the line included,
                                    // is mapped to a glyph index through the typeface.
                                    uint glyphIdx = typeface.GetGlyphIdx(chr);
                                    indicesOfGlyphs.Add(glyphIdx);
                                }
                            }
                        }
                    }
                }
            }

            return glyphIndicesByTextElement;
        }


        /// <summary>
        /// Glyph meshes keyed by glyph key name, built once in the constructor from the glyph
        /// indices of every visible text before any instance is placed.
        /// </summary>
        public Dictionary<string, GlyphMesh> GlyphMeshByGlyphKeyName;


        /// <summary>
        /// Builds MeshGroups and TextGroups from data. renderBufferOffset returns the shift applied
        /// to every output position; transparent becomes true when useAlphaChannel is set and a
        /// stroke, fill or text alpha is below 230, or when a texture has a partly transparent
        /// pixel. ignoreColors collapses colors to 0, black or white, and flipColor with avoidColor
        /// inverts colors close to avoidColor. bailIfNotSupported is only forwarded to
        /// fontManager.GenerateTypefaces.
        /// </summary>
        public DWGMeshes(DWGDataContainers data, bool ignoreColors, Float3 avoidColor, bool flipColor, bool bailIfNotSupported, bool useAlphaChannel, FontManager fontManager, out Double2 renderBufferOffset, out bool transparent)
        {

            // combinedAabs is only used by element.AddLines for elements emitted as hairlines.
            var combinedAabs = LoadDWG.GetBoundingSquare(data.DWGElements, false);

			// Computed from the first elements (see GetRenderOffset); every AddVertex call and
			// every texture or glyph position subtracts it.
			renderBufferOffset = GetRenderOffset(data.DWGElements);
            
            transparent = false;

            var faceTasks = new List<Task>();

            // meshSizeLimit caps the pending index list or line-vertex list before that batch is
            // flushed; subMeshSize is the per-submesh vertex count handed to AddMeshToList.
            int meshSizeLimit = 20000000;
            int subMeshSize = 65535;

            // result containers
            var DepthLayers = new List<int>();

            // Pending buffers: positions are offset floats, the table indices run parallel to the
            // positions and point into depthColorTable, meshIndices holds triangle triples, and
            // startIndicesOfQuads marks where each stroke quad's six indices begin.
            var linePositions = new List<Float2>();
            var lineTableIndices = new List<uint>();
            var meshPositions = new List<Float2>();
            var meshIndices = new List<int>();
            var meshTableIndices = new List<uint>();
            var startIndicesOfQuads = new List<int>();

			// The split lists receive the submeshes that AddMeshToList produces for each flushed
			// batch; DumpToMeshGroup flattens them into faceMeshes and lineMeshes after the tasks
			// finish.
			var listOfSplitLineMeshes = new List<List<LineMesh>>();
			var listOfSplitFaceMeshes = new List<List<FaceMesh>>();
			var faceMeshes = new List<FaceMesh>();
			var lineMeshes = new List<LineMesh>();
			
			// Texture meshes of the current group, keyed by the hash code of the texture byte
			// array.
			var textureMeshes = new Dictionary<int, TextureMesh>();

            // depthColorDict maps each distinct depth/color pair to its position in
            // depthColorTable; both must be reset together so that dictionary values keep matching
            // table positions.
            Dictionary<DepthColor, uint> depthColorDict = new Dictionary<DepthColor, uint>();
            var depthColorTable = new List<DepthColor>();



            // Hands the pending triangles to FaceMesh.AddMeshToList, passing faceTasks, which
            // DumpToMeshGroup later waits on. Fresh lists are created instead of clearing, so the
            // lists just handed over are left untouched.
            Action DumpToFaceMesh = () =>
            {
				if (meshIndices.Count > 0)
				{
					FaceMesh.AddMeshToList(
						listOfSplitFaceMeshes,
						meshPositions,
						meshTableIndices,
						meshIndices,
						startIndicesOfQuads,
						subMeshSize,
						DrawingAabs,
						faceTasks
					);

					// new containers
					meshPositions = new List<Float2>();
					meshTableIndices = new List<uint>();
					meshIndices = new List<int>();
					startIndicesOfQuads = new List<int>();
				}
            };

            // Same for hairline pairs. Unlike DumpToFaceMesh it does not test for emptiness
            // itself, so each caller checks first.
            Action DumpToLineMesh = () =>
            {
				LineMesh.AddMeshToList(
					listOfSplitLineMeshes,
					linePositions,
					lineTableIndices,
					subMeshSize,
					DrawingAabs,
					faceTasks
				);
				
				// new containers
				linePositions = new List<Float2>();
				lineTableIndices = new List<uint>();
			};


			// Closes the current group: flushes pending faces and lines, waits for all queued
			// tasks, flattens the split results and records a MeshGroup with the texture meshes
			// and the depth/color table that all its vertex table indices refer to. Resetting the
			// dictionary along with the table restarts indices at 0, which is why callers flush
			// once the table reaches 65535 entries.
			Action DumpToMeshGroup = ()=> 
			{
				// begin dump mesh and reset containers
				if(meshIndices.Count > 0)
				{
					DumpToFaceMesh();
				}

				if (linePositions.Count > 0)
				{
					DumpToLineMesh();
				}


				// Wait for tasks to finish
				Task.WaitAll(faceTasks.ToArray());

				// clear
				faceTasks.Clear();

				// now combine tasks
				foreach (var linelist in listOfSplitLineMeshes)
				{
					foreach(var line in linelist)
					{
						lineMeshes.Add(line);
					}
				}
				listOfSplitLineMeshes.Clear();

				foreach (var facelist in listOfSplitFaceMeshes)
				{
					foreach (var face in facelist)
					{
						faceMeshes.Add(face);
					}
				}
				listOfSplitFaceMeshes.Clear();

				// ToList copies the texture meshes before textureMeshes.Clear below empties the
				// dictionary.
				var m = new MeshGroup(
					faceMeshes,
					lineMeshes,
					textureMeshes.Values.ToList(),
					depthColorTable
				);

				MeshGroups.Add(m);

				// new containers
				faceMeshes = new List<FaceMesh>();
				lineMeshes = new List<LineMesh>();
				depthColorTable = new List<DepthColor>();
				textureMeshes.Clear();
				depthColorDict.Clear();
			};

            // Text counterpart of depthColorDict and depthColorTable, with scale and rotation in
            // each entry; DumpToTextGroup resets both together.
            var depthColorScaledRotationDict = new Dictionary<DepthColorScaledRotation, uint>();
            var depthColorScaledRotationTable = new List<DepthColorScaledRotation>();

            var instancedGlyphMeshByGlyphKeyName = new Dictionary<string, InstancedGlyphMesh>(); // for each shader, mesh and transform 

            // Records a TextGroup with the current glyph instances and their table, then starts
            // new containers; the dictionary is cleared and the table replaced so their indices
            // restart together.
            Action DumpToTextGroup = () =>
            {
				// begin dump text and reset glyph containers
                var t = new TextGroup(
                    instancedGlyphMeshByGlyphKeyName,
                    depthColorScaledRotationTable
                );
                TextGroups.Add(t);
                
                // new containers
                instancedGlyphMeshByGlyphKeyName = new Dictionary<string, InstancedGlyphMesh>();
                depthColorScaledRotationDict.Clear();
                depthColorScaledRotationTable = new List<DepthColorScaledRotation>();
            };

            

            // Typefaces must exist before glyph indices are looked up, and glyph meshes are built
            // from all indices before the element walk so that each text can reference them by
            // key.
            fontManager.GenerateTypefaces(data.DWGTextElements, data.DWGLayers, data.FontElementByFontName, data.FileType, bailIfNotSupported);

            Dictionary<Text, List<List<char>>> allGlyphsAsCharactersByTextElement;
            var allGlyphIndicesByTextElement = GetGlyphIndicesByTextElement(data.DWGTextElements, data.DWGLayers, fontManager.TypefaceByFontKeyName, fontManager.UseGlyphIDsByFontKeyName, out allGlyphsAsCharactersByTextElement);// we read all glyphs here and then take the ones we need off later. This is because I want to be able to determine spacing using ints, and because we found out that there were up to 15000 empty text elements.
            GlyphMeshByGlyphKeyName = GlyphMesh.GenerateGlyphMeshes(allGlyphIndicesByTextElement, allGlyphsAsCharactersByTextElement, fontManager.TypefaceByFontKeyName);

			// Per-color bounding boxes of what has been emitted into the current depth layer, in
			// offset coordinates, plus one color-blind box for textures. A new element that
			// overlaps a box of another color forces the next depth layer.
			var meshLayerBoxesByColor = new Dictionary<uint, AABS>();
			var lineLayerBoxesByColor = new Dictionary<uint, AABS>();
			var textLayerBoxesByColor = new Dictionary<uint, AABS>();
			var textureBox = new AABS();

            // Starts a new depth layer: appending the element index raises DepthLayers.Count, the
            // depth given to every later vertex, and clearing the boxes means overlap is then
            // tested only against the new layer.
            Action<int> DumpToDepthLayer = (int elementIdx) =>
            {
                DepthLayers.Add(elementIdx);

				meshLayerBoxesByColor.Clear();
				lineLayerBoxesByColor.Clear();
				textLayerBoxesByColor.Clear();
				textureBox = new AABS();
            };

            // Strokes at or below this width are not expanded into quads and are emitted by the
            // hairline branch instead.
            double invisibleLineWidth = 0.000001;

            // Elements are visited from last to first, so the last element gets depth 0 and depth
            // never decreases as the walk moves toward the first element.
            for (int c = data.DWGElements.Count - 1; c >= 0; c--)
            {
                var element = data.DWGElements[c];

                // A null layer list shows every element; otherwise the element needs a
                // non-negative layer id on a layer that is not off.
                if (data.DWGLayers == null || (element.layerid >= 0 && !data.DWGLayers[element.layerid].off))
                {

                    Mesh mesh = element as Mesh;
                    Text text = element as Text;

                    // Meshes with at least one triangle, or with lines wider than
                    // invisibleLineWidth, are handled here; all other meshes fall through to the
                    // hairline branch.
                    if (mesh != null && (mesh.Triangles.Count > 2 || (mesh.Lines.Count > 0 && mesh.LineWidth > invisibleLineWidth)))
                    {
		                    // Flushing only the face buffer is allowed mid-group because vertex
		                    // table indices stay valid until DumpToMeshGroup resets the table.
		                    if (meshIndices.Count >= meshSizeLimit)
		                    {
								DumpToFaceMesh();
							}

                            // aabs covers the triangle vertices and every line vertex widened by
                            // half the stroke width on both axes, in offset coordinates; it feeds
                            // the layer tests and the planar texture mapping below.
                            var aabs = new AABS();

                            foreach (var tri in mesh.Triangles)
                            {
                                aabs.Update(mesh.Vertices[tri] - renderBufferOffset);
                            }

                            if (mesh.LineWidth > invisibleLineWidth)
                            {
                                foreach (var line in mesh.Lines)
                                {
                                    aabs.Update(mesh.Vertices[line] - new Double2(mesh.LineWidth / 2.0, mesh.LineWidth / 2.0) - renderBufferOffset);
                                    aabs.Update(mesh.Vertices[line] + new Double2(mesh.LineWidth / 2.0, mesh.LineWidth / 2.0) - renderBufferOffset);
                                }
                            }

                            // Line indices come in pairs, one segment per pair; each segment
                            // becomes a quad of four vertices plus optional cap and join
                            // triangles.
                            if (mesh.Lines.Count > 1 && mesh.LineWidth > invisibleLineWidth)
                            {
                                if (depthColorTable.Count >= 65535)
                                {
		                            DumpToMeshGroup();
								}
                                
                                // Strokes are drawn as triangle strips. Same is applied for two-vertex strokes, each
                                // Stroke segments stroke is represented by a triangle strip.
                                var argb = (uint)mesh.rgb;

								// With the alpha channel the color is kept as is and only flags
								// transparency; otherwise ignoreColors gives 0 and GetFixedColor
								// forces full alpha.
								if (useAlphaChannel)
								{
									var alphaByte = (int)((mesh.rgb & 0xFF000000) >> 24);
									if(alphaByte < 230)
									{
										transparent = true;
									}								
								}
								else
								{
									argb = ignoreColors ? 0 : GetFixedColor(mesh.rgb, avoidColor, flipColor);
								}
                                

                                // add to group box dictionaries if that group is in the group box layer, and start a new splitmesh if not

                                if (BoxesIntersect(meshLayerBoxesByColor, aabs, argb, true) || BoxesIntersect(aabs, textureBox, true) || BoxesIntersect(lineLayerBoxesByColor, aabs, argb, true)  || BoxesIntersect(textLayerBoxesByColor, aabs, argb, false))
								{
									// Overlap with a mesh or line box of another color (shrunk),
									// with the texture box, or with a text box of another color
									// (not shrunk) starts a new depth layer whose box for this
									// color begins as aabs; otherwise the same-color box grows or
									// is created.
									DumpToDepthLayer(c);
									meshLayerBoxesByColor[argb] = aabs;
								}
								else
								{
									AABS layerBox;
									if (meshLayerBoxesByColor.TryGetValue(argb, out layerBox))
									{
										layerBox.Update(aabs);
									}
									else
									{
										meshLayerBoxesByColor[argb] = aabs;
									}
								}
								

                                // 4 vertices per line, max 65535 vertices -> 16383 lines (leaves remaining 3)
                                Double2 toPerp = Double2.Zero;
                                Double2 toNegPerp = toPerp;
                                Double2 perp = toPerp;
                                Double2 lastTo = toPerp;

                                // inTri marks that the previous segment was drawn as an octagon,
                                // so no join triangle refers back to its vertices.
                                bool inTri = false;

                                // Each iteration reads the segment from Lines[li] to Lines[li+1];
                                // an odd trailing index is ignored.
                                for (int li = 0; li < mesh.Lines.Count - 1; li += 2)
                                {
                                    var from = mesh.Vertices[mesh.Lines[li]];
                                    lastTo = mesh.Vertices[mesh.Lines[li+1]];
                                    var dir = lastTo - from;
                                    // perp is the segment direction turned a quarter clockwise and
                                    // scaled to half the width. Example: dir (1,0) with width 2
                                    // gives YX (0,1), scaled (0,1), then Y negated to (0,-1).
                                    perp = Double2.Normalize(dir.YX) * mesh.LineWidth * 0.5;
                                    perp.Y = -perp.Y;
                                    // A zero-length segment normalizes to NaN; it is drawn instead
                                    // as a dot, an octagon around from whose flat sides lie half a
                                    // width from the center.
                                    if (double.IsNaN(perp.X) || double.IsNaN(perp.Y))
                                    {
                                        // Neighbouring points such as (1, 0.4142135) and
                                        // (0.4142135, 1) are 2 × 0.4142135 apart, the same length
                                        // as the flat sides, so the eight points form a regular
                                        // octagon.
                                        var octagonHalfSide = 0.4142135;

                                        AddVertex(meshPositions, meshTableIndices, from + new Double2(1.0, octagonHalfSide) * mesh.LineWidth * 0.5, DepthLayers.Count < 65535 ? (uint)DepthLayers.Count : 65535, argb, depthColorDict, depthColorTable, renderBufferOffset);
                                        AddVertex(meshPositions, meshTableIndices, from + new Double2(octagonHalfSide, 1.0) * mesh.LineWidth * 0.5, DepthLayers.Count < 65535 ? (uint)DepthLayers.Count : 65535, argb, depthColorDict, depthColorTable, renderBufferOffset);
                                        AddVertex(meshPositions, meshTableIndices, from + new Double2(-octagonHalfSide, 1.0) * mesh.LineWidth * 0.5, DepthLayers.Count < 65535 ? (uint)DepthLayers.Count : 65535, argb, depthColorDict, depthColorTable, renderBufferOffset);
                                        AddVertex(meshPositions, meshTableIndices, from + new Double2(-1.0, octagonHalfSide) * mesh.LineWidth * 0.5, DepthLayers.Count < 65535 ? (uint)DepthLayers.Count : 65535, argb, depthColorDict, depthColorTable, renderBufferOffset);
                                        AddVertex(meshPositions, meshTableIndices, from + new Double2(-1.0, -octagonHalfSide) * mesh.LineWidth * 0.5, DepthLayers.Count < 65535 ? (uint)DepthLayers.Count : 65535, argb, depthColorDict, depthColorTable, renderBufferOffset);
                                        AddVertex(meshPositions, meshTableIndices, from + new Double2(-octagonHalfSide, -1.0) * mesh.LineWidth * 0.5, DepthLayers.Count < 65535 ? (uint)DepthLayers.Count : 65535, argb, depthColorDict, depthColorTable, renderBufferOffset);
                                        AddVertex(meshPositions, meshTableIndices, from + new Double2(octagonHalfSide, -1.0) * mesh.LineWidth * 0.5, DepthLayers.Count < 65535 ? (uint)DepthLayers.Count : 65535, argb, depthColorDict, depthColorTable, renderBufferOffset);
                                        AddVertex(meshPositions, meshTableIndices, from + new Double2(1.0, -octagonHalfSide) * mesh.LineWidth * 0.5, DepthLayers.Count < 65535 ? (uint)DepthLayers.Count : 65535, argb, depthColorDict, depthColorTable, renderBufferOffset);

                                        // Fan of six triangles from the first octagon vertex:
                                        // (0,1,2), (0,2,3) up to (0,6,7), relative to the eight
                                        // vertices just added.
                                        for (int perimcorner = 1; perimcorner < 7; perimcorner++)
                                        {
                                            meshIndices.Add(meshPositions.Count - 8);
                                            for (int corner = perimcorner; corner < (2 + perimcorner); corner++)
                                            {
                                                meshIndices.Add(meshPositions.Count - 8 + corner);
                                            }
                                        }

                                        inTri = true;
                                        continue;
                                    }

                                    var to = lastTo;

                                    var fromPerp = from + perp;
                                    var fromNegPerp = from - perp;

                                    // When this segment starts where the previous one ended (same
                                    // index or within 1e-4), one triangle fills the wedge between
                                    // the previous end edge, still held in toPerp and toNegPerp,
                                    // and this segment's start edge. The cross products pick the
                                    // side that opens; Count and Count+1 are the fromPerp and
                                    // fromNegPerp vertices added below.
                                    if (!inTri && IdenticalSubsequentPoints(mesh, li - 1))
                                    {
                                        if (Double2.Cross(fromPerp - from, toPerp - from) < 0.0)
                                        {
                                            meshIndices.Add(meshPositions.Count - 1);
                                            meshIndices.Add(meshPositions.Count);
                                            meshIndices.Add(meshPositions.Count - 2);
                                        }
                                        else if (Double2.Cross(toNegPerp - from, fromNegPerp - from) < 0.0)
                                        {
                                            meshIndices.Add(meshPositions.Count - 2);
                                            meshIndices.Add(meshPositions.Count - 1);
                                            meshIndices.Add(meshPositions.Count + 1);
                                        }
                                    }
                                    else if (mesh.linecap)
                                    {
                                        // Start cap for an unjoined segment: rightPerp is perp
                                        // turned another quarter clockwise, pointing back along
                                        // the segment. Example: from (0,0), dir (1,0), width 2
                                        // gives perp (0,-1), rightPerp (-1,0), cap points
                                        // (-0.6,-0.6) and (-0.6,0.6), joined to fromPerp (0,-1)
                                        // and fromNegPerp (0,1) by two triangles into a chamfered
                                        // end.
                                        var rightPerp = perp.YX;
                                        rightPerp.Y = -rightPerp.Y;
                                        AddVertex(meshPositions, meshTableIndices, from + (rightPerp + perp) * 0.6, DepthLayers.Count < 65535 ? (uint)DepthLayers.Count : 65535, argb, depthColorDict, depthColorTable, renderBufferOffset);
                                        AddVertex(meshPositions, meshTableIndices, from + (rightPerp - perp) * 0.6, DepthLayers.Count < 65535 ? (uint)DepthLayers.Count : 65535, argb, depthColorDict, depthColorTable, renderBufferOffset);
                                        meshIndices.Add(meshPositions.Count - 2);
                                        meshIndices.Add(meshPositions.Count);
                                        meshIndices.Add(meshPositions.Count + 1);
                                        meshIndices.Add(meshPositions.Count - 1);
                                        meshIndices.Add(meshPositions.Count - 2);
                                        meshIndices.Add(meshPositions.Count + 1);
                                    }

                                    // toPerp and toNegPerp outlive this iteration so the next
                                    // segment's join test can use them.
                                    toPerp = to + perp;
                                    toNegPerp = to - perp;

                                    AddVertex(meshPositions, meshTableIndices, fromPerp, DepthLayers.Count < 65535 ? (uint)DepthLayers.Count : 65535, argb, depthColorDict, depthColorTable, renderBufferOffset);
                                    AddVertex(meshPositions, meshTableIndices, fromNegPerp, DepthLayers.Count < 65535 ? (uint)DepthLayers.Count : 65535, argb, depthColorDict, depthColorTable, renderBufferOffset);
                                    AddVertex(meshPositions, meshTableIndices, toPerp, DepthLayers.Count < 65535 ? (uint)DepthLayers.Count : 65535, argb, depthColorDict, depthColorTable, renderBufferOffset);
                                    AddVertex(meshPositions, meshTableIndices, toNegPerp, DepthLayers.Count < 65535 ? (uint)DepthLayers.Count : 65535, argb, depthColorDict, depthColorTable, renderBufferOffset);

                                    // Marks where this stroke quad's six indices start in
                                    // meshIndices, for AddMeshToList.
                                    startIndicesOfQuads.Add(meshIndices.Count);

                                    // Quad over the four vertices just added (fromPerp,
                                    // fromNegPerp, toPerp, toNegPerp) as triangles (0,1,2) and
                                    // (2,1,3).
                                    meshIndices.Add(meshPositions.Count - 4);
                                    meshIndices.Add(meshPositions.Count - 3);
                                    meshIndices.Add(meshPositions.Count - 2);
                                    meshIndices.Add(meshPositions.Count - 2);
                                    meshIndices.Add(meshPositions.Count - 3);
                                    meshIndices.Add(meshPositions.Count - 1);


                                    // End cap unless the next segment starts at this end;
                                    // IdenticalSubsequentPoints returns false past the last index,
                                    // so the final segment is capped. Its points mirror the start
                                    // cap ahead of to, and its two triangles use the quad's toPerp
                                    // and toNegPerp at Count-4 and Count-3.
                                    if (!IdenticalSubsequentPoints(mesh, li + 1) && mesh.linecap)
                                    {
                                        var rightPerp = perp.YX;
                                        rightPerp.Y = -rightPerp.Y;
                                        AddVertex(meshPositions, meshTableIndices, to - (rightPerp - perp) * 0.6, DepthLayers.Count < 65535 ? (uint)DepthLayers.Count : 65535, argb, depthColorDict, depthColorTable, renderBufferOffset);
                                        AddVertex(meshPositions, meshTableIndices, to - (rightPerp + perp) * 0.6, DepthLayers.Count < 65535 ? (uint)DepthLayers.Count : 65535, argb, depthColorDict, depthColorTable, renderBufferOffset);
                                        meshIndices.Add(meshPositions.Count - 2);
                                        meshIndices.Add(meshPositions.Count - 4);
                                        meshIndices.Add(meshPositions.Count - 3);
                                        meshIndices.Add(meshPositions.Count - 1);
                                        meshIndices.Add(meshPositions.Count - 2);
                                        meshIndices.Add(meshPositions.Count - 3);
                                    }
                                    inTri = false;
                                }
                            }

                            // Untextured fill. Flushing before any vertex is added keeps this
                            // element's table entries in the same group as its vertices.
                            if (mesh.TextureFile == null && mesh.Triangles.Count > 2)
                            {
                                if (depthColorTable.Count >= 65535)
                                {
		                            DumpToMeshGroup();
								}
                                
                                
                                var color = (uint)mesh.FillRGB;
                                var origFillColor = color;

								// With ignoreColors and no alpha channel, fills become opaque
								// black when their grey value is below 20 and opaque white
								// otherwise. Example: 0x404040 has grey 64×0.3 + 64×0.6 + 64×0.1 =
								// 64, so it becomes 0xFFFFFFFF.
								if (useAlphaChannel)
								{
									var alphaByte = (int)((color & 0xFF000000) >> 24);
									if(alphaByte < 230)
									{
										transparent = true;
									}								
								}
								else
								{
									if (ignoreColors)
									{
										color = (argb2grey(color) < 20 ? (uint)0 : (uint)0xFFFFFF);
									}
									color |= 0xFF000000;
								}



                                // If one of the layergroup boxes intersects, make a new splitmesh. If not, expand the corresponding layergroup box.
                                if (BoxesIntersect(meshLayerBoxesByColor, aabs, color, true) || BoxesIntersect(aabs, textureBox, true) || BoxesIntersect(lineLayerBoxesByColor, aabs, color, true) || BoxesIntersect(textLayerBoxesByColor, aabs, color, false))
								{
									DumpToDepthLayer(c);
									meshLayerBoxesByColor[color] = aabs;
								}
								else
								{
									AABS layerBox;
									if (meshLayerBoxesByColor.TryGetValue(color, out layerBox))
									{
										layerBox.Update(aabs);
									}
									else
									{
										meshLayerBoxesByColor[color] = aabs;
									}
								}
								

                                // Triangle indices are shifted by the vertices already pending, so
                                // they address this mesh's vertices once those are appended.
                                var indexOffset = meshPositions.Count;
                                foreach (var tri in mesh.Triangles)
                                {
                                    meshIndices.Add(tri + indexOffset);
                                }
                                for (int v = 0; v < mesh.Vertices.Count; v++)
                                {
                                    AddVertex(meshPositions, meshTableIndices, mesh.Vertices[v], DepthLayers.Count < 65535 ? (uint)DepthLayers.Count : 65535, color, depthColorDict, depthColorTable, renderBufferOffset);
                                }

                                // add outlines for black triangles that have a fill and no lines
                                if(color == 0xFFFFFFFF && ignoreColors && mesh.Lines.Count == 0 && (origFillColor & 0xFFFFFF) != 0xFFFFFF)
                                {
                                    // Vertices at exactly the same position are merged to the
                                    // first index holding that position, so edges of adjacent
                                    // triangles compare equal even when the triangles use separate
                                    // vertex copies.
                                    var duplicateIndices = new List<int>();                                
                                    var uniqueIndicesByVertex = new Dictionary<Double2, int>();
                                    for (int v = 0; v < mesh.Vertices.Count; v++)
                                    {
                                        int uniqueIndex;
                                        if (!uniqueIndicesByVertex.TryGetValue(mesh.Vertices[v], out uniqueIndex))
                                        {
                                            uniqueIndex = v;
                                            uniqueIndicesByVertex[mesh.Vertices[v]] = v;
                                        }
                                        duplicateIndices.Add(uniqueIndex);
                                    }

                                    // get both unique sides per triangle
                                    var uniqueSides = new HashSet<KeyValuePair<int, int>>();
                                    
                                    // Example with consistently wound triangles (0,1,2) and
                                    // (2,1,3): edge 2→1 removes 1→2, leaving 0→1, 2→0, 1→3 and
                                    // 3→2, the outline of the pair.
                                    for (int tri = 0; tri < mesh.Triangles.Count; tri++)
                                    {
                                        // Corner tri pairs with the next corner of its own
                                        // triangle: (tri / 3 * 3) + ((tri + 1) % 3) maps 0,1,2 to
                                        // 1,2,0 and 3,4,5 to 4,5,3.
                                        var thisSidePair = new KeyValuePair<int, int>(duplicateIndices[mesh.Triangles[tri]], duplicateIndices[mesh.Triangles[(tri / 3 * 3) + ((tri+1) % 3)]]);
                                        var reverseSidePair = new KeyValuePair<int,int>(thisSidePair.Value, thisSidePair.Key);

                                        // If a pair is the same as the reverse to some previous pair, it's inner. If not, it's a unique outer part.
                                        if (uniqueSides.Contains(reverseSidePair))
                                        {
                                            uniqueSides.Remove(reverseSidePair);
                                        }
                                        else
                                        {
                                            uniqueSides.Add(thisSidePair);
                                        }

                                    }
                                    if (depthColorTable.Count >= 65535)
                                    {
		                                DumpToMeshGroup();
								    }
                                    

                                    // All outline vertices share one depth, clamped to 65535 like
                                    // every other vertex.
                                    var depth = (uint)DepthLayers.Count;

                                    // add unique sides i.e. only the outer ones
                                    foreach (var pair in uniqueSides)
                                    {
                        
					                    // Checked before each pair, so a flush never separates the
					                    // two endpoints of an edge.
					                    if (linePositions.Count >= meshSizeLimit)
					                    {
										    DumpToLineMesh();
									    }
                                        
                                        // The Float2 overload of AddVertex does not subtract
                                        // renderBufferOffset, so it is subtracted here.
                                        var vert = new Float2((float)(mesh.Vertices[pair.Key].X - renderBufferOffset.X), (float)(mesh.Vertices[pair.Key].Y - renderBufferOffset.Y));
                                        AddVertex(linePositions, lineTableIndices, vert, depth >= 65535 ? 65535 : depth, color, depthColorDict, depthColorTable);
                                        vert = new Float2((float)(mesh.Vertices[pair.Value].X - renderBufferOffset.X), (float)(mesh.Vertices[pair.Value].Y - renderBufferOffset.Y));
                                        AddVertex(linePositions, lineTableIndices, vert, depth >= 65535 ? 65535 : depth, color, depthColorDict, depthColorTable);
                                    }                        
                                }
                            }
                            
                            // Add texture meshes
                            if (mesh.TextureFile != null && mesh.Triangles.Count > 2)
                            {
                                // Textured meshes test against every box regardless of color, so
                                // any overlap starts a new depth layer; otherwise the single
                                // texture box grows.
                                if (depthColorTable.Count >= 65535)
                                {
		                            DumpToMeshGroup();
								}
                                
                                if (BoxesIntersect(meshLayerBoxesByColor, aabs, true) || BoxesIntersect(aabs, textureBox, true) || BoxesIntersect(lineLayerBoxesByColor, aabs, true) || BoxesIntersect(textLayerBoxesByColor, aabs, false))
								{
									DumpToDepthLayer(c);
									textureBox = aabs;
								}
								else
								{
									textureBox.Update(aabs);
								}								

                                TextureMesh textureMesh;

                                // Arrays do not hash by content in .NET, so meshes share a
                                // TextureMesh when they reference the same byte array; the alpha
                                // scan runs once per new entry.
                                if(!textureMeshes.TryGetValue(mesh.TextureFile.GetHashCode(), out textureMesh))
                                {
                                    textureMesh = new TextureMesh()
                                    {
                                        TextureData = mesh.TextureFile,
                                        Positions = new Float3[0],
                                        Indices = new int[0],
                                        TexCoords = new Float2[0],
                                        Aabs = new AABS()
                                    };

                                    SetTextureAlphaUsage(
                                        mesh.TextureFile,
                                        textureMesh,
                                        ref transparent
                                    );
                                    textureMeshes.Add(mesh.TextureFile.GetHashCode(), textureMesh);
                                }


                                // New vertices and indices are appended after the existing ones,
                                // with triangle indices shifted by the old vertex count.
                                var indicesOffset = textureMesh.Positions.Length;
                                var indicesOffset2 = textureMesh.Indices.Length;


                                // Expand replaces each array with a larger copy; the new tail is
                                // filled below.
                                Expand(ref textureMesh.Positions, indicesOffset + mesh.Vertices.Count);
                                Expand(ref textureMesh.TexCoords, indicesOffset + mesh.Vertices.Count);
                                Expand(ref textureMesh.Indices, indicesOffset2 + mesh.Triangles.Count);

                                for (int ti = 0; ti < mesh.Triangles.Count; ti++)
                                {
                                    textureMesh.Indices[(ti + indicesOffset2)] = mesh.Triangles[ti] + indicesOffset;
                                }


                                // Without UVs, texture coordinates map the element's box onto the
                                // texture: u = (x - minX) / width and v = 1 - (y - minY) / height,
                                // in offset coordinates. Example: box (0,0)-(10,5) and a vertex at
                                // (5,5) give (0.5, 0).
                                var s = aabs;
                                double sx = s.Max.X - s.Min.X;
                                double sy = s.Max.Y - s.Min.Y;

                                for (int v = 0; v < mesh.Vertices.Count; v++)
                                {
                                    double tx, ty;
                                    // Supplied UVs are indexed by vertex, so UV must hold at least
                                    // as many entries as Vertices.
                                    if (mesh.UV.Count > 0)
                                    {
                                        tx = mesh.UV[v].X;
                                        ty = mesh.UV[v].Y;
                                        
                                        textureMesh.TexCoords[v + indicesOffset] = new Float2((float)tx, (float)ty);
                                        // The depth is stored as the z coordinate of each texture
                                        // position.
                                        textureMesh.Positions[v + indicesOffset] = new Float3(
                                            (float)(mesh.Vertices[v].X - renderBufferOffset.X),
                                            (float)(mesh.Vertices[v].Y - renderBufferOffset.Y),
                                            DepthLayers.Count < 65535 ? (float)DepthLayers.Count : 65535);
                                        textureMesh.Aabs.Update(textureMesh.Positions[v + indicesOffset].X, textureMesh.Positions[v + indicesOffset].Y);
                                    }
                                    else
                                    {
                                        tx = mesh.Vertices[v].X;
                                        ty = mesh.Vertices[v].Y;
                                        
                                        textureMesh.TexCoords[v + indicesOffset] = new Float2(
                                            (float)(tx - s.Min.X - renderBufferOffset.X) / (float)sx,
                                            (float)(1 - (((ty - s.Min.Y - renderBufferOffset.Y) / sy))));
                                        textureMesh.Positions[v + indicesOffset] = new Float3(
                                            (float)(mesh.Vertices[v].X - renderBufferOffset.X),
                                            (float)(mesh.Vertices[v].Y - renderBufferOffset.Y),
                                            DepthLayers.Count < 65535 ? (float)DepthLayers.Count : 65535);
                                        textureMesh.Aabs.Update(textureMesh.Positions[v + indicesOffset].X, textureMesh.Positions[v + indicesOffset].Y);
                                    }
                                }

                                // DrawingAabs takes the whole texture mesh box, including earlier
                                // meshes that share it.
                                DrawingAabs.Update(textureMesh.Aabs.Min.X, textureMesh.Aabs.Min.Y);
                                DrawingAabs.Update(textureMesh.Aabs.Max.X, textureMesh.Aabs.Max.Y);                                                        
                            }
                    }
                    else if (text != null)
                    {
                        if (depthColorScaledRotationTable.Count >= 65535) // 4 verts per depthColorScaledRotation and max 65535 supported vertices.
                        {
		                    DumpToTextGroup();
		                }
                        
                        // Text elements
                        var color = (uint)text.rgb;
                        

						// Text with ignoreColors or an rgb of 0 becomes opaque black, since
						// -16777216 is 0xFF000000.
						if (useAlphaChannel)
						{
							var alphaByte = (int)((text.rgb & 0xFF000000) >> 24);
							if (alphaByte < 230)
							{
								transparent = true;
							}
						}
						else
						{
							color = (uint)((!ignoreColors && text.rgb != 0) ? (int)GetFixedColor(text.rgb, avoidColor, flipColor) : -16777216);
						}

                        var aabs2 = new AABS();
                        // GetGlyphOffsets returns offsets per glyph key relative to text.pos and
                        // the text's box, which is moved into offset coordinates before widening
                        // DrawingAabs.
                        Dictionary<string,List<Double3>> glyphOffsets = TextMeshGenerator.GetGlyphOffsets(instancedGlyphMeshByGlyphKeyName, text, allGlyphIndicesByTextElement, fontManager.TypefaceByFontKeyName, GlyphMeshByGlyphKeyName, out aabs2);
                        aabs2.Min -= renderBufferOffset;
                        aabs2.Max -= renderBufferOffset;
                        DrawingAabs.Update(aabs2);

						// Text only tests against text boxes of other colors, without shrinking,
						// so text over meshes or lines of another color stays in the current depth
						// layer.
						if (BoxesIntersect(textLayerBoxesByColor, aabs2, color, false))
						{
							DumpToDepthLayer(c);
							textLayerBoxesByColor[color] = aabs2;
						}
						else
						{
							AABS layerBox;
							if (textLayerBoxesByColor.TryGetValue(color, out layerBox))
							{
								layerBox.Update(aabs2);
							}
							else
							{
								textLayerBoxesByColor[color] = aabs2;
							}
						}
						
                        // The indexer needs an entry for every key in glyphOffsets or it throws
                        // KeyNotFoundException. Texts with scale 0 or below add no instances,
                        // though their box has already widened DrawingAabs.
                        foreach (var instanceIndices in glyphOffsets)
                        {                        
                            foreach (var o in instanceIndices.Value)
                            {
                                if (text.scale > 0f)
                                {
                                    instancedGlyphMeshByGlyphKeyName[instanceIndices.Key].AddInstance(
                                        new Float2((float)(text.pos.X + o.X - renderBufferOffset.X), (float)(text.pos.Y + o.Y - renderBufferOffset.Y)),
                                        DepthLayers.Count < 65535 ? (uint)DepthLayers.Count : 65535,
                                        color,
                                        text.scale * 1.15f,
                                        text.rot,
                                        depthColorScaledRotationDict,
                                        depthColorScaledRotationTable
                                    );
                                }
                            }
                        }
                    }
                    else
                    {
                        // Rest. Dump as lines
                        var positions = new List<Float2>();
                        var colors = new List<int>();

                        // Everything else, including meshes whose lines are too thin for quads, is
                        // emitted through AddLines as position and color lists; a mesh with no
                        // triangles and no lines adds nothing.
                        if (mesh == null || (mesh.Lines.Count > 0 && mesh.LineWidth <= invisibleLineWidth))
                        {
                            element.AddLines(ref positions, ref colors, combinedAabs, renderBufferOffset);
                        }

                        // Hairlines start a new depth layer only when one of their color boxes
                        // overlaps a text box of another color; the new layer's line boxes are
                        // then this element's boxes.
                        var layerBoxes = GetColorBoxes(positions, colors);
		                if (BoxesIntersect(textLayerBoxesByColor, layerBoxes, false))
						{
							DumpToDepthLayer(c);
							lineLayerBoxesByColor = layerBoxes;
						}
						else
						{
	                        foreach (var colorBox in layerBoxes)
	                        {
		                        AABS layerBox;
								if (lineLayerBoxesByColor.TryGetValue(colorBox.Key, out layerBox))
								{
									layerBox.Update(colorBox.Value);
								}
								else
								{
									lineLayerBoxesByColor[colorBox.Key] = colorBox.Value;
								}
							}
						}
						
                        // previousColor starts from the first raw color and follows each vertex;
                        // the table-full flush is taken only when a vertex's color differs from
                        // the previous one.
                        var previousColor = (uint)(colors.Count > 0 ? colors[0] : 0);
                        for (int p = 0; p < positions.Count; p++)
                        {
		                    if (linePositions.Count >= meshSizeLimit)
		                    {
								DumpToLineMesh();
							}
                            
                            Float2 pos = positions[p];
                            uint col = ignoreColors ? 0 : GetFixedColor(colors[p], avoidColor, flipColor);

                            if (col != previousColor && depthColorTable.Count >= 65535) // dump if depth color table is full
                            {
		                        DumpToMeshGroup();
							}
                            
                            previousColor = col;
                            AddVertex(linePositions, lineTableIndices, pos, DepthLayers.Count < 65535 ? (uint)DepthLayers.Count : 65535, col, depthColorDict, depthColorTable);
                        }
                    }
                    
                }
            }

			// Flushes the last mesh group if it has any table entries or textures, and the last
			// text group if it has instances.
			if (depthColorTable.Count + textureMeshes.Count > 0)
			{
				DumpToMeshGroup();
			}

            if (depthColorScaledRotationTable.Count > 0)
            {
                DumpToTextGroup();
            }

            // Once DepthLayers.Count reached 65535, every later vertex got depth 65535, so those
            // layers share one depth.
            if (DepthLayers.Count >= 65535)
            {
                DC2.LogWarning("Depths have been clamped. Without clamping the total number of depth layers would have been" + DepthLayers.Count.ToString() + ".");
            }
        }

        /// <summary>
        /// Groups positions by their color and returns one box per color; colors must have at least
        /// as many entries as positions.
        /// </summary>
        protected Dictionary<uint, AABS> GetColorBoxes(List<Float2> positions, List<int> colors)
        {
            var boxesByColor = new Dictionary<uint, AABS>();
            for (int p = 0; p < positions.Count; p++)
            {
                uint color = (uint)colors[p];
                AABS aabs;
                if (!boxesByColor.TryGetValue(color, out aabs))
                {
                    aabs = new AABS();
                    boxesByColor[color] = aabs;
                }

                aabs.Update(positions[p].ToDouble2());
            }
            return boxesByColor;
        }

        /// <summary>
        /// True when any box in the first dictionary meets a box of a different color in the
        /// second.
        /// </summary>
        protected bool BoxesIntersect(
            Dictionary<uint, AABS> boxesByColor1,
            Dictionary<uint, AABS> boxesByColor2,
            bool shrink
            )
        {
            return boxesByColor1.Any(kv => boxesByColor2.Any(kv2 => kv.Key != kv2.Key && BoxesIntersect(kv.Value, kv2.Value, shrink)));
        }

        /// <summary>
        /// Boxes of the given color are skipped, so same-colored content may overlap without
        /// forcing a new depth layer.
        /// </summary>
        protected bool BoxesIntersect(
            Dictionary<uint, AABS> boxesByColor,
            AABS aabs,
            uint color,
            bool shrink
        )
        {
            foreach (var kv in boxesByColor)
            {
                if (kv.Key != color && BoxesIntersect(kv.Value, aabs, shrink)) return true;
            }
            return false;
        }

        /// <summary>
        /// Color-blind variant, used for textured meshes.
        /// </summary>
        protected bool BoxesIntersect(
            Dictionary<uint, AABS> boxesByColor,
            AABS aabs,
            bool shrink
        )
        {
            foreach (var kv in boxesByColor)
            {
                if (BoxesIntersect(kv.Value, aabs, shrink)) return true;
            }
            return false;
        }

        /// <summary>
        /// With shrink, overlap counts if either box shrunk by GetShrinkBox still meets the other,
        /// so boxes that only touch do not count. Example: (0,0)-(100,100) and (100,0)-(200,100)
        /// shrink to end at 99.5 and start at 100.5, so neither meets the other.
        /// </summary>
        protected bool BoxesIntersect(
            AABS box1,
            AABS box2,
            bool shrink
            )
        {
            if (!shrink) 
            {
                return box1.Intersects(box2);
            }
            else
            {
                return GetShrinkBox(box1).Intersects(box2) || GetShrinkBox(box2).Intersects(box1);
            }
        }
        
        /// <summary>
        /// Moves each side inward by 0.5% of the box size per axis; for a 100 by 40 box that is 0.5
        /// and 0.2.
        /// </summary>
        protected AABS GetShrinkBox(AABS box)
        {
            var shrinkBox = new AABS(box.Min, box.Max);
            var sizeSmidge = shrinkBox.Size * 0.005;
            shrinkBox.Min += sizeSmidge;
            shrinkBox.Max -= sizeSmidge;
            return shrinkBox;
        }

        /// <summary>
        /// When flipColor is set and the RGB, scaled to 0..1, lies within 0.01 of avoidColor, the
        /// RGB is inverted; the result always gets alpha 0xFF. Example: with avoidColor (1,1,1),
        /// 0xFFFFFF becomes 0x000000 and is returned as 0xFF000000.
        /// </summary>
        private uint GetFixedColor(int color, Float3 avoidColor, bool flipColor)
        {
            if (flipColor) 
            {
                var r = (color & 0xFF0000) >> 16;
                var g = (color & 0x00FF00) >> 8;
                var b = (color & 0x0000FF);
                var flippedColor = new Float3(r / 255f, g / 255f, b / 255f);

                if ((avoidColor - flippedColor).Length() < 0.01)
                {
                    color = ((255 - r) << 16) + ((255 - g) << 8) + (255 - b);
                }
            }
            return (uint)(color | -16777216);
        }

        /// <summary>
        /// Weighted grey of the RGB bytes, 0 to 255, with weights 0.3, 0.6 and 0.1; alpha is
        /// ignored.
        /// </summary>
        private int argb2grey(uint argb)
        {
            return (int)((argb >> 16 & 0xFF) * .3 + (argb >> 8 & 0xFF) * .6 + (argb & 0xFF) * .1);
        }

        /// <summary>
        /// Tells whether Lines[idx] and Lines[idx+1] are the same vertex index or lie closer than
        /// 1e-4 (squared distance below 1e-8). An out-of-range idx returns false, which makes the
        /// stroke code cap the first and last segments.
        /// </summary>
        private bool IdenticalSubsequentPoints(Mesh dwgmesh, int idx)
        {
            if (idx >= 0 && idx + 1 < dwgmesh.Lines.Count)
            {
                return dwgmesh.Lines[idx] != dwgmesh.Lines[idx + 1] ? dwgmesh.Vertices[dwgmesh.Lines[idx]].DistSq(dwgmesh.Vertices[dwgmesh.Lines[idx + 1]]) < 0.00000001 : true;
            }
            return false;
        }
        
        /// <summary>
        /// Appends a position that is already offset and records the index of its depth/color pair,
        /// adding the pair to both dictionary and table the first time it is seen; the new index
        /// equals the table length as long as both are reset together.
        /// </summary>
        void AddVertex(List<Float2> positions, List<uint> tableIndices, Float2 position, uint depth, uint color, Dictionary<DepthColor, uint> depthColorDict, List<DepthColor> depthColorTable)
        {
            positions.Add(position);
            var depthColor = new DepthColor(depth, color, false);
            if (!depthColorDict.TryGetValue(depthColor, out uint idx))
            {
                idx = (uint)depthColorDict.Count;
                depthColorDict.Add(depthColor, idx);
                depthColorTable.Add(depthColor);
            }
            tableIndices.Add(idx);
        }

        /// <summary>
        /// Same as the Float2 overload, but subtracts renderBufferOffset in double before
        /// converting to float.
        /// </summary>
        void AddVertex(List<Float2> positions, List<uint> tableIndices, Double2 position, uint depth, uint color, Dictionary<DepthColor, uint> depthColorDict, List<DepthColor> depthColorTable, Double2 renderBufferOffset)
        {
            positions.Add(new Float2(
                (float)(position.X - renderBufferOffset.X),
                (float)(position.Y - renderBufferOffset.Y)
            ));
            var depthColor = new DepthColor(depth, color, false);
            if (!depthColorDict.TryGetValue(depthColor, out uint idx))
            {
                idx = (uint)depthColorDict.Count;
                depthColorDict.Add(depthColor, idx);
                depthColorTable.Add(depthColor);
            }
            tableIndices.Add(idx);
        }

        /// <summary>
        /// Replaces a with a new array of newcount elements holding the old ones at the start; a
        /// newcount below the old length makes CopyTo throw.
        /// </summary>
        static void Expand<T>(ref T[] a, int newcount)
        {
            T[] b = a;
            a = new T[newcount];
            b.CopyTo(a, 0);
        }

        /// <summary>
        /// Scans every pixel's alpha byte. Alpha below 25 sets UsesAlpha and keeps scanning; alpha
        /// from 25 to 229 sets transparent, clears UsesAlpha and stops; 230 and above changes
        /// nothing. So this scan sets UsesAlpha only for images with nearly clear pixels and none
        /// partly clear.
        /// </summary>
        unsafe void SetTextureAlphaUsage(byte[] imgData, TextureMesh mesh, ref bool transparent)
        {
            using (MemoryStream stream = new MemoryStream(imgData))
            {
                using (Bitmap image = Image.FromStream(stream) as Bitmap)
                {
                    // Locking as Format32bppArgb gives four bytes per pixel in B, G, R, A order in
                    // memory, so offset 3 is the alpha byte.
                    var data = image.LockBits(
                        new Rectangle(0, 0, image.Width, image.Height),
                        System.Drawing.Imaging.ImageLockMode.ReadOnly,
                        System.Drawing.Imaging.PixelFormat.Format32bppArgb
                    );
                    byte* scan0 = (byte*)data.Scan0;
                    for (int y = 0; y < image.Height; y++)
                    {
                        for (int x = 0; x < image.Width; x++)
                        {
                            var pixel = *(scan0 + 3);

                            if (pixel < 25)
                            {
                                mesh.UsesAlpha = true;
                            }
                            else if (pixel < 230)
                            {
                                transparent = true;
                                mesh.UsesAlpha = false;
                                image.UnlockBits(data);
                                return;
                            }
                            ++scan0;
                            ++scan0;
                            ++scan0;
                            ++scan0;
                        }

                        // Skips any padding between the end of a row and the next stride.
                        scan0 += data.Stride - (image.Width * 4);
                    }
                    image.UnlockBits(data);
                }
            }
        }

        /// <summary>
        /// Grows a box element by element and stops right after the first element that moves Min.X
        /// off the empty box's initial value; the center of that box is the offset subtracted from
        /// all output positions, which keeps them near zero before conversion to float.
        /// </summary>
        Double2 GetRenderOffset(List<DWGElement> DWGElements)
        {
            var aabs = new AABS();
            var lastMaxPosition = aabs.Min.X;
            for (int i = 0; i < DWGElements.Count; i++)
            {
                DWGElements[i].UpdateBS(aabs);
			    if (aabs.Min.X != lastMaxPosition)
			    {
			        break;
			    }
            }
            return aabs.Center;
        }

    }

}
