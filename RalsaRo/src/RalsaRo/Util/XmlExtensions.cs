/*
 * Writes a named XML element whose content comes from a callback, with the start and end tags
 * placed around it.
 */
using System;
using System.Xml;

namespace RalsaRo.Util
{
    public static class XmlExtensions
    {
        public static void WriteElementWrapper(this XmlWriter xw, string elementName, Action body)
        {
            xw.WriteStartElement(elementName);
            body();
            xw.WriteEndElement();
        }
    }

}
