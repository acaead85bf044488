using RalsaRo.DWG;

namespace RalsaRo.Xml
{
    public static class XmlUtilities
    {
        // The characters XML does not allow are replaced as the DWG loader's XmlSafe does
        public static string MakeXmlSafe(this string value, string replacement = "_")
        {
            // Null is returned as null without reaching XmlSafe.
            return value == null ? null : LoadDWG.XmlSafe(value, replacement);
        }
    }
}
