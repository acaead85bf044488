using System;
using System.Collections.Generic;
using System.Linq;
using LibTessDotNet;
using RalsaRo.Geometry2D;
using RalsaRo.DWG.Elements;

namespace RalsaRo.DWG.DC2
{
    using Text = RalsaRo.DWG.Elements.Text;
	/// <summary>
	/// Font access used for building text geometry. Glyph indices are typeface-specific, and
	/// contours are filled using GetWindingRule.
	/// </summary>
	public interface ITypeface
	{
		//mapping from glyphIdx to codePoint is implicit, because array index == glyphIdx
		/// <summary>
		/// Winding type of this typeface.
		/// </summary>
		/// <returns>Winding type of this typeface.</returns>
		WindingRule GetWindingRule();

		/// <summary>
		/// Height of this typeface.
		/// </summary>
		/// <returns>Height of this typeface.</returns>
		double GetHeight();

		/// <summary>
		/// Gets the advance of the glyph at <paramref name="glyphIdx"/>.
		/// </summary>
		/// <param name="glyphIdx">The index of the glyph to get the advance for.</param>
		/// <returns>Advance of the glyph at <paramref name="glyphIdx"/>.</returns>
		double GetAdvance(uint glyphIdx);

		/// <summary>
		/// Gets the AABS of the glyph at <paramref name="glyphIdx"/>.
		/// </summary>
		/// <param name="glyphIdx">The index of the glyph to get the AABS for.</param>
		/// <returns>AABS of the glyph at <paramref name="glyphIdx"/>.</returns>
		AABS GetAABS(uint glyphIdx);

		/// <summary>
		/// Gets the character of glyph at <paramref name="glyphIdx"/>.
		/// </summary>
		/// <param name="glyphIdx">The index of the glyph to get the character for.</param>
		/// <returns>Character of the glyph at <paramref name="glyphIdx"/>.</returns>
		char GetCharacter(uint glyphIdx);

		/// <summary>
		/// Gets glyph index of a character.
		/// </summary>
		/// <param name="character">The character to get the glyph index for.</param>
		/// <returns>Glyph index of the specified <paramref name="character"/>.</returns>
		uint GetGlyphIdx(Char character);

		/// <summary>
		/// Horizontal adjustment between a left and right glyph pair. The WPF-backed typeface
		/// always returns 0.
		/// </summary>
		double GetKerningX(uint glyphIdxLeft, uint glyphIdxRight);
		/// <summary>
		/// In the WPF-backed typeface, this is the distance from the horizontal baseline to the
		/// glyph's black box bottom.
		/// </summary>
		double GetBaselineOffset(uint glyphIdx);

		/// <summary>
		/// Gets all the contours of the glyph at <paramref name="glyphIdx"/>.
		/// </summary>
		/// <param name="glyphIdx">The glyph to get the contours for.</param>
		/// <returns>Contours of the glyph.</returns>
		List<List<Double2>> GetContours(uint glyphIdx);


		/// <summary>
		/// Returns true if this typeface can draw all the glyphs in the specified text, otherwise false.
		/// </summary>
		/// <param name="textElement">The text to investigate.</param>
		/// <param name="bailIfNotSupported">Whether to return false immediately when first unsupported glyph is encountered.</param>
		/// <returns>True if this typeface can draw all the glyphs in the specified text, otherwise false.</returns>
		bool ContainsAllGlyphs(Text textElement, bool bailIfNotSupported = false);

		// Relevant for Asian characters, since rendering may require multiple glyphs.
		void CorrectIndexList(uint glyphIdx, int[] indexList);

		uint GetCidFromGlyphIndex(uint glyphIdx);

	}
}
