using System;
using System.Collections;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;

namespace RalsaRo.Xml
{
    // Writes the public fields and properties of an object as child elements; lists hold one element per item.
    public class Serializer
    {
        /// <summary>
        /// Only public instance fields and non-indexed properties are written; members holding null
        /// produce no element at all. Nested objects recurse, so the object graph must not refer
        /// back to itself.
        /// </summary>
        public XElement Serialize(object value, string rootName)
        {
            XElement element = new XElement(rootName);
            foreach (MemberInfo member in value.GetType().GetMembers(BindingFlags.Public | BindingFlags.Instance))
            {
                object memberValue;
                if (member is FieldInfo field)
                {
                    memberValue = field.GetValue(value);
                }
                else if (member is PropertyInfo property && property.GetIndexParameters().Length == 0)
                {
                    memberValue = property.GetValue(value);
                }
                else
                {
                    continue;
                }
                if (memberValue != null)
                {
                    element.Add(SerializeValue(memberValue, member.Name));
                }
            }
            return element;
        }

        private XElement SerializeValue(object value, string name)
        {
            // Tested before IEnumerable, because a string is also a sequence of chars and would
            // otherwise become one element per character.
            if (value is string || value is Enum || value is DateTime || value.GetType().IsPrimitive)
            {
                return new XElement(name, value);
            }
            if (value is IEnumerable items)
            {
                XElement list = new XElement(name);
                foreach (object item in items)
                {
                    if (item != null)
                    {
                        // Items are named after their runtime type, encoded so that names like
                        // List`1 still form a legal element name. Null items are dropped.
                        list.Add(SerializeValue(item, XmlConvert.EncodeLocalName(item.GetType().Name)));
                    }
                }
                return list;
            }
            return Serialize(value, name);
        }
    }
}
