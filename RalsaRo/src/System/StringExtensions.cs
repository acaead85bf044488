/*
 * String extension helpers for natural-sort padding, capitalising words and turning blank values
 * into null; PadX8 and Pad10 both forward to SortUtil.Pad10.
 */
using System.Text;

namespace System
{
    public static class StringExtensions
    {
        public static string PadX8(this string text)
        {
            return EvveVan.Util.SortUtil.Pad10(text);
        }

        public static string Pad10(this string text)
        {
            return EvveVan.Util.SortUtil.Pad10(text);
        }

        public static string CapitalizeAfterSpace(this string str)
        {
            if (str == null) { return null; }

            var builder = new StringBuilder();
            bool nextUpperCase = true;

            // A letter is uppercased only when no letter has come since the start or the last
            // whitespace, so "hello (world" becomes "Hello (World"; other letters are left as they
            // are.
            foreach (var c in str)
            {
                if (nextUpperCase && char.IsLetter(c))
                {
                    builder.Append(char.ToUpper(c));
                    nextUpperCase = false;
                }
                else
                {
                    builder.Append(c);
                }

                if (char.IsWhiteSpace(c))
                {
                    nextUpperCase = true;
                }
            }

            return builder.ToString();
        }

        public static string EmptyToNull(this string value)
        {
            if (value != null)
            {
                // Whitespace-only input trims to empty and so returns null; "  a " returns "a".
                value = value.Trim();
            }

            return string.IsNullOrEmpty(value) ? null : value;
        }
    }
}
