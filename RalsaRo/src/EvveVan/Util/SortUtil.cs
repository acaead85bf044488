/*
 * Rewrites strings so that embedded numbers compare correctly under plain string ordering, and
 * combines hash codes. Pad10 does this by zero-padding digit runs; PadX8 and PadX8RegExp replace
 * them with fixed-width hex. Pad10 scans the text once, splitting it into alternating runs of
 * number and non-number characters. It hands each finished run to HandleGroup, which appends it to
 * a builder created only when first needed. PadX8 first records each digit run's position and
 * value in a TextX8Analysis, then BuildX8String copies the text while swapping each recorded run
 * for its hex form.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace EvveVan.Util
{
	/// <summary>
	/// Sorting
	/// </summary>
	public class SortUtil
	{
		/// <summary>
		/// Pads every number in the text with leading zeros to 10 digits so the text sorts naturally as a string, e.g. 0000000010_0000000011
		/// </summary>
		public static string Pad10(string text)
		{
			if (string.IsNullOrEmpty(text))
			{
				return text;
			}

			StringBuilder padded = null;

			int groupStartIndex = 0;
			// The first character sets the type of the first run; the loop starts at 1 and flushes
			// a run each time the type flips. Example "a5b12" gives runs "a", "5", "b", "12" and
			// the result "a0000000005b0000000012".
			bool currentGroupIsNumber = char.IsNumber(text[0]);

			for (int c = 1; c != text.Length; c++)
			{
				bool charIsNumber = char.IsNumber(text[c]);
				if (currentGroupIsNumber != charIsNumber)
				{
					HandleGroup(ref padded, text, groupStartIndex, c - 1, currentGroupIsNumber);
					groupStartIndex = c;
					currentGroupIsNumber = charIsNumber;
				}
			}

			// An all-number text also arrives here with padded still null, but goes on so that it
			// gets padded.
			if (padded == null && !currentGroupIsNumber)
			{
				//Non of the characters has triggered a grouping, nor did it begin with a number, the string remains unchanged
				return text;
			}

			//close out the last group
			HandleGroup(ref padded, text, groupStartIndex, text.Length - 1, currentGroupIsNumber);

			return padded.ToString();
		}

		/// <summary>
		/// Appends the inclusive range start..end of text. A number run shorter than 10 characters
		/// gets leading zeros first, while a longer one is copied unchanged, so runs over 10 digits
		/// do not line up by magnitude.
		/// </summary>
		private static void HandleGroup(ref StringBuilder result, string text, int start, int end, bool isNumber)
		{
			if (result == null) { result = new StringBuilder(text.Length + 10); }
			var length = (end - start) + 1;

			if (isNumber && length < 10)
			{
				result.Append(new string('0', 10 - length));
			}
			result.Append(text.Substring(start, length));
		}

		[Obsolete("PadX8 is deprecated, please use Pad10 instead, since the hex letters 'aa' comes last instead of first when doing danish sorting.")]
		public static string PadX8(string text)
		{
			if (text == null) { return null; }
			// Null from the analysis means the text holds no number characters, so it is returned
			// as is.
			var analysis = AnalyzeTextX8(text);

			if (analysis == null)
			{
				return text;
			}

			return BuildX8String(text, analysis);
		}

		/// <summary>
		/// Walks the text once, opening a NumberPart at the first digit of each run, building its
		/// decimal value digit by digit and closing it at the first non-digit. numberIndex counts
		/// the run's digits for the capacity estimate. Example "v10": First 1, Last 2, Value 10,
		/// extra length 6.
		/// </summary>
		private static TextX8Analysis AnalyzeTextX8(string text)
		{
			TextX8Analysis result = null;
			var numberIndex = 0;
			NumberPart numberPart = null;

			for (var i = 0; i != text.Length; i++)
			{
				var currentChar = text[i];

				if (char.IsNumber(currentChar))
				{
					if (result == null)
					{
						result = new TextX8Analysis();
						result.NumberParts = new List<NumberPart>();
						result.StringExtraLength = 0;
					}

					if (numberPart == null)
					{
						numberPart = new NumberPart { First = i };
						result.NumberParts.Add(numberPart);
					}

					var value = currentChar - '0';

					numberPart.Value = (numberPart.Value * 10) + value;

					numberIndex++;
				}
				else if (numberPart != null)
				{
					numberPart.Last = i - 1;
					numberPart = null;
					//reserve the extra length the number takes once written as 8 hex digits
					result.StringExtraLength += (8 - numberIndex);
					numberIndex = 0;
				}
			}

			// A run that reaches the end of the text is closed here, because no later non-digit
			// did it.
			if (numberPart != null)
			{
				numberPart.Last = text.Length - 1;
				//reserve the extra length the number takes once written as 8 hex digits
				result.StringExtraLength += (8 - numberIndex);
			}

			return result;
		}

		private static string BuildX8String(string text, TextX8Analysis analysis)
		{
			var sb = new StringBuilder(text.Length + analysis.StringExtraLength);
			var enumerator = analysis.NumberParts.GetEnumerator();
			// NumberParts are in text order, so one enumerator, advanced after each replaced run,
			// is enough; this is only reached when the analysis holds at least one part.
			enumerator.MoveNext();
			var currentPart = enumerator.Current;

			for (var i = 0; i < text.Length; i++)
			{
				if (currentPart != null && currentPart.First == i)
				{
					sb.Append(currentPart.Value.ToString("X8", CultureInfo.InvariantCulture));
					// Jump to the run's last index; the loop increment then moves past it. Example
					// "v10" becomes "v0000000A".
					i = currentPart.Last;
					if (enumerator.MoveNext())
					{
						currentPart = enumerator.Current;
					}
					else
					{
						currentPart = null;
					}
				}
				else
				{
					sb.Append(text[i]);
				}
			}

			return sb.ToString();
		}

		public static string PadX8RegExp(string text)
		{
			if (text == null) { return null; }
			int outInt;
			if (Int32.TryParse(text, out outInt))
			{
				outInt.ToString("X8");
			}
			var sb = new StringBuilder();
			// The pattern splits the text into consecutive runs of ASCII digits or non-digits that
			// together cover all of it. A digit run that fits an int becomes 8 hex digits, and a
			// longer one is kept as written.
			foreach (var match in PadNumberRegex.Matches(text).Cast<Match>().Select(match => match.Value).ToArray())
			{
				if (int.TryParse(match, out outInt))
				{
					sb.Append(outInt.ToString("X8"));
				}
				else
				{
					sb.Append(match);
				}
			}
			return sb.ToString();
		}

		private static readonly Regex PadNumberRegex = new Regex(@"[0-9]+|[^0-9]+", RegexOptions.Compiled);

		public static int HashCombine(params int[] hashes)
		{
			// A single hash is returned unchanged; otherwise each is folded in as result * 23 +
			// hash from seed 17. Example (1, 2): 17*23+1 = 392, then 392*23+2 = 9018. An empty
			// array yields 17.
			if (hashes.Length == 1) { return hashes[0]; }
			int result = 17;

			foreach (int hash in hashes)
			{
				result = result * 23 + hash;
			}

			return result;
		}
		#region Inner types
		private class TextX8Analysis
		{
			public List<NumberPart> NumberParts;
			public int StringExtraLength;
		}
		private class NumberPart
		{
			public int First;
			public int Last;
			public int Value;
		}
		#endregion
	}
}
