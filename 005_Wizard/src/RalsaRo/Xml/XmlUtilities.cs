using System.Text.RegularExpressions;

namespace RalsaRo.Xml
{
    public static class XmlUtilities
    {
        // Characters XML does not allow: all but 0x9, 0xA, 0xD, 0x20-0xD7FF, 0xE000-0xFFFD and surrogate pairs
        private static readonly Regex invalidXml = new Regex("[^\x09\x0A\x0D\x20-\uD7FF\uD800-\uDFFF\uE000-\uFFFD]");

        public static string MakeXmlSafe(this string value, string replacement = "_")
        {
            return value == null ? null : invalidXml.Replace(value, replacement);
        }
    }
}
