/*
 * Joins strings after dropping null, empty and whitespace-only entries and trimming the rest;
 * Join(", ", " a", null, " ", "b ") gives "a, b".
 */
using System.Collections.Generic;
using System.Linq;

namespace System
{
    public static class Strings
    {
        public static string Join(string separator, params string[] values)
        {
            return Join(separator, (IEnumerable<string>)values);
        }

        public static string Join(string separator, IEnumerable<string> values)
        {
            var trimmedValues = values
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value.Trim());

            return string.Join(separator, trimmedValues);
        }
    }
}
