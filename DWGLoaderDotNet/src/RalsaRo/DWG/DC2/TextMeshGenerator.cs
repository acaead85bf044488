using System;
using System.Collections.Generic;
using System.Linq;
using RalsaRo.DWG.Elements;
using RalsaRo.Geometry2D;
using RalsaRo.Geometry3D;

namespace RalsaRo.DWG.DC2
{
    using Text = RalsaRo.DWG.Elements.Text;
	/// <summary>
	/// Lays out DWG text as instanced glyph meshes. GetTextGroups and GetGlyphOffsets use the same
	/// placement steps, so a change to one must be made in the other or hit testing will not line
	/// up with what is drawn.
	/// </summary>
	public class TextMeshGenerator
	{
		/// <summary>
		/// Calculates a list of text groups containing all text mesh instances for the given DWG text elements.
		/// </summary>
		/// <param name="DWGTextElements">The texts to convert to groups.</param>
		/// <param name="glyphIndicesByTextElement">Converted glyphs for each text.</param>
		/// <param name="DepthLayers">Depth layers, to group texts.</param>
		/// <param name="ignoreColors">Ignore text colors.</param>
		/// <param name="avoidColor">Color to avoid when flipping text color.</param>
		/// <param name="flipColor">Whether to flip text color if it is too close to the avoided color.</param>
		/// <param name="GetFixedColor">Method that calculates fixed color from a DWG color.</param>
		/// <param name="typefaceByFontKeyName">All typefaces.</param>
		/// <param name="glyphMeshByGlyphKeyName">All glyph meshes.</param>
		/// <param name="renderBufferOffset">A 2D offset that the text elements will be moved.</param>
		/// <param name="textAabs">Calculated AABS of the group of texts.</param>
		internal static List<TextGroup> GetTextGroups(List<KeyValuePair<DWG.Elements.Text, int>> DWGTextElements, Dictionary<Text, List<List<uint>>> glyphIndicesByTextElement, List<int> DepthLayers,
			bool ignoreColors, Float3 avoidColor, bool flipColor, Func<int, Float3, bool, uint> GetFixedColor, Dictionary<string, ITypeface> typefaceByFontKeyName,
			Dictionary<string, GlyphMesh> glyphMeshByGlyphKeyName, Double2 renderBufferOffset, out AABS textAabs)
		{
			// First create a list of glyph meshes with instances, until it exceeds the max of 65535 glyph texture tables, in which case it is added to the list and a new list is created.
			// Then, for every text element, set up a transform for center alignment, rotation, and scale, move to location, and then add all glyph meshes to relevant list with an instance added, calculate depth, color, etc.
			var depthColorScaledRotationDict = new Dictionary<DepthColorScaledRotation, uint>();
			// The position of an entry in this table is the index stored in the dictionary.
			// AddInstance appends to both together, so the two stay in step.
			var depthColorScaledRotationTable = new List<DepthColorScaledRotation>();
			var instancedGlyphMeshByGlyphKeyName = new Dictionary<string, InstancedGlyphMesh>();
			var textGroups = new List<TextGroup>();
			// The finished group keeps references to the glyph dictionary and the table. Both must
			// therefore be replaced with new objects here, not cleared, or the stored group would
			// be emptied. Only the lookup dictionary, which the group does not keep, is cleared.
			Action AddTextGroup = new Action(() =>
			{
				TextGroup textGroup = new TextGroup(instancedGlyphMeshByGlyphKeyName, depthColorScaledRotationTable);
				textGroups.Add(textGroup);
				instancedGlyphMeshByGlyphKeyName = new Dictionary<string, InstancedGlyphMesh>();
				depthColorScaledRotationDict.Clear();
				depthColorScaledRotationTable = new List<DepthColorScaledRotation>();
			});
			int depthIdx = 0;
			textAabs = new AABS();
			// Texts are taken from last to first. depthIdx never decreases across texts, so a
			// text's layer depends on the texts handled before it.
			for (int textIdx = DWGTextElements.Count - 1; textIdx >= 0; --textIdx)
			{
				var textElement = DWGTextElements[textIdx].Key;
				if (!glyphIndicesByTextElement.TryGetValue(textElement, out var glyphIndicesList))
				{
					continue;
				}
				// The limit is checked once per text, not per glyph. All glyphs of one text
				// therefore land in the same group, and a group can end up with more than 65535
				// entries by whatever its last text added.
				if (depthColorScaledRotationTable.Count >= ushort.MaxValue)
				{
					AddTextGroup();
				}

				// Advances to the first layer whose value is not above the text's value. The last
				// layer takes everything that is left. With layers [30, 20, 10], values 25 and
				// then 12 give depth 1 and then 2. With no layers, depth stays 0.
				while (depthIdx < DepthLayers.Count - 1)
				{
					if (DWGTextElements[textIdx].Value >= DepthLayers[depthIdx])
					{
						break;
					}
					else
					{
						++depthIdx;
					}
				}

				// When colors are ignored, or the text's rgb is 0, the fixed value 0xFF000000 is
				// used and GetFixedColor is not called.
				uint color = (ignoreColors || textElement.rgb == 0) ? 0xFF000000 : GetFixedColor(textElement.rgb, avoidColor, flipColor);
				// GetGlyphOffsets uses the same factor. Keep the two equal.
				float mulTextHeight = textElement.scale * 1.15f;

				string textFontKeyName = FontKeyName(textElement);
				// A missing font key throws KeyNotFoundException, whereas glyphs without a mesh
				// are only skipped.
				ITypeface typeface = typefaceByFontKeyName[textFontKeyName];
				for (int lineIdx = 0; lineIdx < glyphIndicesList.Count; ++lineIdx)
				{
					var glyphIndices = glyphIndicesList[lineIdx];
					AABS aabs = GetLocalAABS(typeface, glyphIndices, textElement.stretch);
					// Centers the lines vertically on the text position, in typeface height units
					// before scaling. With 3 lines the offsets are +1, 0 and -1 heights.
					Double4x4 translation = Double4x4.CreateTranslation(0, -(lineIdx - glyphIndicesList.Count * 0.5 + 0.5) * typeface.GetHeight(), 0.0) * Double4x4.CreateRotationZ(textElement.rot) * Double4x4.CreateScaling(mulTextHeight, mulTextHeight, mulTextHeight);
					if (textElement.align == Text.Alignment.Center)
					{
						// Center shifts left by half the stretched line width and Right by the
						// full width. Left needs no shift.
						translation = Double4x4.CreateTranslation(-aabs.Size.X / 2, 0, 0) * translation;
					}
					else if (textElement.align == Text.Alignment.Right)
					{
						translation = Double4x4.CreateTranslation(-aabs.Size.X, 0, 0) * translation;
					}
					double localX = 0.0;
					double localY = 0.0;
					for (int glyphIdx = 0; glyphIdx < glyphIndices.Count; ++glyphIdx)
					{
						var glyphIdxCurrent = glyphIndices[glyphIdx];
						var glyphName = GlyphKeyName(glyphIndices[glyphIdx], textElement);
						// Each glyph prepends the previous glyph's advance, so the pen position is
						// a running sum and the first glyph sits at 0. skewX turns each advance
						// into a vertical step as well.
						translation = Double4x4.CreateTranslation(localX, localY, 0) * translation;
						if (glyphIdx + 1 < glyphIndices.Count)
						{
							//API renderers render glyphs at their AABS starting points (horizontally at least) with no overlap, which messes up the stretch. We attempt to emulate this behavior with stretch added
							localX = textElement.stretch * typeface.GetAdvance(glyphIdxCurrent);
							localY = textElement.skewX * typeface.GetAdvance(glyphIdxCurrent);

						}

						// A glyph without a mesh is skipped only after its advance has been set,
						// so it still takes up space on the line.
						if (!instancedGlyphMeshByGlyphKeyName.TryGetValue(glyphName, out var instancedGlyphMesh))
						{
							if (!glyphMeshByGlyphKeyName.TryGetValue(glyphName, out var glyphMesh))
							{
								continue;
							}
							instancedGlyphMesh = new InstancedGlyphMesh(glyphMesh);
							instancedGlyphMeshByGlyphKeyName[glyphName] = instancedGlyphMesh;
						}

						// Update text aabs instead of glyph aabs, to ensure proper alignment
						Double3 p = translation.TransformCoordinate(new Double3(instancedGlyphMesh.Mesh.Aabs.Min.X, instancedGlyphMesh.Mesh.Aabs.Min.Y, 0.0));
						textAabs.Update(p.X + textElement.pos.X, p.Y + textElement.pos.Y);
						p = translation.TransformCoordinate(new Double3(instancedGlyphMesh.Mesh.Aabs.Max.X, instancedGlyphMesh.Mesh.Aabs.Max.Y, 0.0));
						textAabs.Update(p.X + textElement.pos.X, p.Y + textElement.pos.Y);
						p = translation.TransformCoordinate(new Double3(instancedGlyphMesh.Mesh.Aabs.Min.X, instancedGlyphMesh.Mesh.Aabs.Max.Y, 0.0));
						textAabs.Update(p.X + textElement.pos.X, p.Y + textElement.pos.Y);
						p = translation.TransformCoordinate(new Double3(instancedGlyphMesh.Mesh.Aabs.Max.X, instancedGlyphMesh.Mesh.Aabs.Min.Y, 0.0));
						textAabs.Update(p.X + textElement.pos.X, p.Y + textElement.pos.Y);

						Double3 localCoord = translation.TransformCoordinate(new Double3(instancedGlyphMesh.Mesh.Aabs.Min.X, instancedGlyphMesh.Mesh.Aabs.Min.Y, 0.0));
						// renderBufferOffset is subtracted in double before the cast to float,
						// which keeps precision for large drawing coordinates.
						instancedGlyphMeshByGlyphKeyName[glyphName].AddInstance(new Float2((float)(textElement.pos.X + localCoord.X - renderBufferOffset.X), (float)(textElement.pos.Y + localCoord.Y - renderBufferOffset.Y)), (uint)depthIdx, color, mulTextHeight, textElement.rot, depthColorScaledRotationDict, depthColorScaledRotationTable);
					}
				}

			}

			// Adds the last, partly filled group. When no glyph got an instance, the result is an
			// empty list.
			if (depthColorScaledRotationTable.Count > 0)
			{
				AddTextGroup();
			}

			return textGroups;
		}

		/// <summary>
		/// Returns all glyph offsets to be used in the hit testing buffer.
		/// </summary>
		/// <param name="instancedGlyphMeshByGlyphKeyName">Glyphs for this text.</param>
		/// <param name="textElement">The relevant text</param>
		/// <param name="glyphIndicesByTextElement">Glyphs for this text.</param>
		/// <param name="typefaceByFontKeyName">Typeface for this text.</param>
		/// <param name="glyphMeshByGlyphKeyName">Glyph mesh for this text.</param>
		/// <param name="aabs">The 2D AABS of the text.</param>
		internal static Dictionary<string, List<Double3>> GetGlyphOffsets(Dictionary<string, InstancedGlyphMesh> instancedGlyphMeshByGlyphKeyName, Text textElement, Dictionary<Text, List<List<uint>>> glyphIndicesByTextElement,
			Dictionary<string, ITypeface> typefaceByFontKeyName, Dictionary<string, GlyphMesh> glyphMeshByGlyphKeyName, out AABS aabs)
		{
			// Offsets are collected per glyph key and are not moved by the text position, whereas
			// aabs does include it. Glyph meshes seen for the first time are added, without
			// instances, to the caller's dictionary.
			Dictionary<string, List<Double3>> localGlyphInstances = new Dictionary<string, List<Double3>>();

			aabs = new AABS();

			{
				if (!glyphIndicesByTextElement.TryGetValue(textElement, out var glyphIndicesList))
				{
					// A text without converted glyphs gives an empty dictionary and an empty aabs.
					return localGlyphInstances;
				}

				float mulTextHeight = textElement.scale * 1.15f;

				string textFontKeyName = FontKeyName(textElement);
				ITypeface typeface = typefaceByFontKeyName[textFontKeyName];
				for (int lineIdx = 0; lineIdx < glyphIndicesList.Count; ++lineIdx)
				{
					var glyphIndices = glyphIndicesList[lineIdx];
					AABS aabs1 = GetLocalAABS(typeface, glyphIndices, textElement.stretch);
					Double4x4 translation = Double4x4.CreateTranslation(0, -(lineIdx - glyphIndicesList.Count * 0.5 + 0.5) * typeface.GetHeight(), 0.0) * Double4x4.CreateRotationZ(textElement.rot) * Double4x4.CreateScaling(mulTextHeight, mulTextHeight, mulTextHeight);
					if (textElement.align == Text.Alignment.Center)
					{
						translation = Double4x4.CreateTranslation(-aabs1.Size.X / 2, 0, 0) * translation;
					}
					else if (textElement.align == Text.Alignment.Right)
					{
						translation = Double4x4.CreateTranslation(-aabs1.Size.X, 0, 0) * translation;
					}
					double localX = 0.0;
					double localY = 0.0;

					for (int glyphIdx = 0; glyphIdx < glyphIndices.Count; ++glyphIdx)
					{
						var glyphIdxCurrent = glyphIndices[glyphIdx];
						var glyphName = GlyphKeyName(glyphIndices[glyphIdx], textElement);
						translation = Double4x4.CreateTranslation(localX, localY, 0) * translation;
						if (glyphIdx + 1 < glyphIndices.Count)
						{
							//API renderers render glyphs at their AABS starting points (horizontally at least) with no overlap, which messes up the stretch. We attempt to emulate this behavior with stretch added
							localX = textElement.stretch * typeface.GetAdvance(glyphIdxCurrent);
							localY = textElement.skewX * typeface.GetAdvance(glyphIdxCurrent);

						}

						if (!instancedGlyphMeshByGlyphKeyName.TryGetValue(glyphName, out var instancedGlyphMesh))
						{
							if (!glyphMeshByGlyphKeyName.TryGetValue(glyphName, out var glyphMesh))
							{
								continue;
							}
							instancedGlyphMesh = new InstancedGlyphMesh(glyphMesh);
							instancedGlyphMeshByGlyphKeyName[glyphName] = instancedGlyphMesh;
						}

						// Update text aabs instead of glyph aabs, to ensure proper alignment
						Double3 p = translation.TransformCoordinate(new Double3(instancedGlyphMesh.Mesh.Aabs.Min.X, instancedGlyphMesh.Mesh.Aabs.Min.Y, 0.0));
						aabs.Update(p.X + textElement.pos.X, p.Y + textElement.pos.Y);
						p = translation.TransformCoordinate(new Double3(instancedGlyphMesh.Mesh.Aabs.Max.X, instancedGlyphMesh.Mesh.Aabs.Max.Y, 0.0));
						aabs.Update(p.X + textElement.pos.X, p.Y + textElement.pos.Y);
						p = translation.TransformCoordinate(new Double3(instancedGlyphMesh.Mesh.Aabs.Min.X, instancedGlyphMesh.Mesh.Aabs.Max.Y, 0.0));
						aabs.Update(p.X + textElement.pos.X, p.Y + textElement.pos.Y);
						p = translation.TransformCoordinate(new Double3(instancedGlyphMesh.Mesh.Aabs.Max.X, instancedGlyphMesh.Mesh.Aabs.Min.Y, 0.0));
						aabs.Update(p.X + textElement.pos.X, p.Y + textElement.pos.Y);

						Double3 localCoord = translation.TransformCoordinate(new Double3(instancedGlyphMesh.Mesh.Aabs.Min.X, instancedGlyphMesh.Mesh.Aabs.Min.Y, 0.0));
						// A glyph that occurs more than once gets one offset per occurrence in the
						// same list.
						if (!localGlyphInstances.TryGetValue(glyphName, out var instances))
						{
							localGlyphInstances[glyphName] = instances = new List<Double3>();
						}
						instances.Add(localCoord);
					}
				}

			}

			return localGlyphInstances;
		}




		public static string FontKeyName(Text txt)
		{
			return txt.fontname + "|" +
			(txt.bold ? "1" : "0") +
			(txt.italic ? "1" : "0");
		}

		/// <summary>
		/// The key includes stretch and skew as well as font and style, so texts that differ only
		/// in these get separate meshes. Its format differs from FontKeyName: there is no separator
		/// between the font name and the bold and italic flags.
		/// </summary>
		internal static string GlyphKeyName(uint glyphIdx, Text txt)
		{
			return glyphIdx.ToString() + "|" +
			txt.fontname +
			(txt.bold ? "1" : "0") +
			(txt.italic ? "1" : "0") + "|" +
			txt.stretch.ToString() + "|" +
			txt.skewX.ToString() + "|" +
			txt.skewY.ToString();
		}

		/// <summary>
		/// Gives the width used for alignment. Only stretch is applied; skew and rotation are not,
		/// so two corners per glyph are enough.
		/// </summary>
		private static AABS GetLocalAABS(ITypeface typeface, List<uint> glyphIndices, double stretch)
		{
			AABS result = new AABS();
			double localX = 0.0;
			Double4x4 translation = Double4x4.Identity;
			for (int glyphIdx = 0; glyphIdx < glyphIndices.Count; ++glyphIdx)
			{
				var glyphIdxCurrent = glyphIndices[glyphIdx];
				translation = Double4x4.CreateTranslation(new Double3(localX, 0, 0)) * translation;
				if (glyphIdx + 1 < glyphIndices.Count)
				{
					//API renderers render glyphs at their AABS starting points (horizontally at least) with no overlap, which messes up the stretch. We attempt to emulate this behavior with stretch added
					localX = (float)(stretch * typeface.GetAdvance(glyphIdxCurrent));

				}

				var aabs = typeface.GetAABS(glyphIdxCurrent);
				Double3 p = translation.TransformCoordinate(new Double3(stretch * aabs.Min.X, aabs.Min.Y, 0.0));
				result.Update(p.X, p.Y);
				p = translation.TransformCoordinate(new Double3(stretch * aabs.Max.X, aabs.Max.Y, 0.0));
				result.Update(p.X, p.Y);
			}

			return result;
		}


	}
	public class MeshInstance
	{
		/// <summary>
		/// Offset from basepoint of text
		/// </summary>
		internal Float2 Offset;
		internal uint TableIdx;
		public MeshInstance(Float2 offset, uint tableIdx, AABS glyphAabs)
		{
			Offset = offset;
			TableIdx = tableIdx;
		}
	}

	/// <summary>
	/// Holds one batch of text. A MeshInstance's TableIdx indexes the DepthColorScaledRotationTable
	/// of the group it was built into.
	/// </summary>
	public class TextGroup
	{
		public Dictionary<string, InstancedGlyphMesh> InstancedGlyphMeshByGlyphKeyName;
		public List<DepthColorScaledRotation> DepthColorScaledRotationTable;

		public TextGroup(Dictionary<string, InstancedGlyphMesh> instancedGlyphMeshByGlyphKeyName, List<DepthColorScaledRotation> depthColorScaledRotationTable)
		{
			InstancedGlyphMeshByGlyphKeyName = instancedGlyphMeshByGlyphKeyName;
			DepthColorScaledRotationTable = depthColorScaledRotationTable;
		}
	}

	public class InstancedGlyphMesh
	{
		public GlyphMesh Mesh;
		public List<MeshInstance> Instances = new List<MeshInstance>();
		/// <summary>
		/// Bounds of the instance offsets only, not of the mesh extents.
		/// </summary>
		public AABS Aabs = new AABS();

		public InstancedGlyphMesh(GlyphMesh glyphMesh)
		{
			Mesh = glyphMesh;
		}

		public void AddInstance(Float2 offset, uint depth, uint color, float scale, float rotation, Dictionary<DepthColorScaledRotation, uint> depthColorScaledRotationDict, List<DepthColorScaledRotation> depthColorScaledRotationTable)
		{
			DepthColorScaledRotation depthColorScaledRotation = new DepthColorScaledRotation(depth, color, scale, rotation);
			// Identical depth, color, scale and rotation share one table entry, compared with the
			// struct's default value equality. Floats that differ even slightly get separate
			// entries.
			if (!depthColorScaledRotationDict.TryGetValue(depthColorScaledRotation, out uint tableIdx))
			{
				tableIdx = (uint)depthColorScaledRotationDict.Count;
				depthColorScaledRotationDict.Add(depthColorScaledRotation, tableIdx);
				depthColorScaledRotationTable.Add(depthColorScaledRotation);
			}
			Instances.Add(new MeshInstance(offset, tableIdx, Mesh.Aabs));
			Aabs.Update(offset.X, offset.Y);
		}
	}

	/// <summary>
	/// ScaledRotation packs scale and rotation into one vector. For scale 2 and rotation π/2 it is
	/// about (0, 2).
	/// </summary>
	public struct DepthColorScaledRotation
	{
		public uint Color;
		public uint Depth;
		public Float2 ScaledRotation;

		public DepthColorScaledRotation(uint depth, uint color, float scale, float rotation, bool truncated = false)
		{
			Depth = depth;

			// We can represent slightly darker color in favour of rotation
			if (truncated)
			{
				// Clears the two low bits of every byte that is not 255. For example, 0xFF8041FF
				// becomes 0xFF8040FF.
				uint mask = 0x3;
				for (int k = 0; k <= 24; k += 8)
				{
					var b = ((color >> k) & 0xff);
					if (b != 255) // white stays white
					{
						color -= color & mask;
					}
					mask <<= 8;
				}
				// rounds the rotation to steps of 2 degrees
				rotation = (float)(Math.Round(rotation * 90f / Math.PI) * Math.PI / 90.0);
			}


			Color = color;
			// Rounding step for the line above: 0.1 rad × 90/π = 2.865, which rounds to 3, giving
			// 3π/90 ≈ 0.1047 rad.
			ScaledRotation = new Float2((float)(scale * Math.Cos(rotation)), (float)(scale * Math.Sin(rotation)));
		}
	}
}
