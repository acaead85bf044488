/*
 * Model-level helpers for a Tekla model: they look up open model views, pull a guid out of
 * view-selection XML and turn identifiers into salted MD5 hashes. They also build display names,
 * list base points, time actions and read drawing properties by reflection. The class shares
 * static state: one MD5 instance reused by every HashGuid call, and the ModelOrigin base point
 * appended by GetBasePoints. View lookups return null when the model is not connected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Tekla.Structures.Drawing;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;
using View = Tekla.Structures.Model.UI.View;

namespace TeklaShared.Common
{
    public class ModelHelper
    {
        private static MD5 md5 = MD5.Create();

        /// <summary>
        /// All offsets and the north angle are zero; GetBasePoints hands this same instance to
        /// every caller, so changes to it are shared.
        /// </summary>
        public static BasePoint ModelOrigin = new BasePoint("Model Origin")
        {
            EastWest = 0, Elevation = 0, AngleToNorth = 0, NorthSouth = 0
        };

        public static View GetViewById(Model model, int? id)
        {
            if (id == null) return null;
            // A null from GetAllViews propagates through ?. so a disconnected model yields null
            // rather than an exception.
            return GetAllViews(model)?.FirstOrDefault(v => v.Identifier.ID == id);
        }

        public static IEnumerable<View> GetAllViews(Model model)
        {
            return model.GetConnectionStatus() ? ViewHandler.GetAllViews().ToList<View>() : null;
        }

        /// <summary>
        /// Checks xml string for external ID.
        /// </summary>
        /// <param name="s">xml string to be checked</param>
        public static string StripExternalID(string s)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                // Clearing the resolver stops LoadXml from resolving external resources such as
                // DTDs referenced by the input.
                doc.XmlResolver = null;
                doc.LoadXml(s);
                // Reads the guid attribute of the first ViewSelection element; a missing element
                // or attribute, like invalid XML, ends in the catch below and falls back to
                // trimming.
                return (doc.GetElementsByTagName("ViewSelection").Item(0)?.Attributes).GetNamedItem("guid").Value;
            }
            catch
            {
                // Not a valid XML File. External Identifier. Let's just clean it up.
            }

            // Fallback keeps everything before the first '<': "abc<View/>" becomes "abc"; null or
            // text without '<' is returned as is.
            if (s != null && s.Contains("<"))
            {
                s = s.Substring(0, s.IndexOf("<"));
            }

            return s;
        }

        public static string HashGuid(string uniqueid, byte[] salt)
        {
            if (salt == null) return uniqueid;
            var bytes = Encoding.UTF8.GetBytes(uniqueid);
            return HashGuid(bytes, salt);
        }

        public static string HashGuid(double id, byte[] salt)
        {
            if (salt == null) return id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var bytes = BitConverter.GetBytes(id);
            return HashGuid(bytes, salt);
        }

        public static string HashGuid(int id, byte[] salt)
        {
            if (salt == null) return id.ToString();
            var bytes = BitConverter.GetBytes(id);
            return HashGuid(bytes, salt);
        }

        /// <summary>
        /// The salt goes before the identifier bytes; the 16-byte MD5 digest encodes to 24 Base64
        /// characters ending in "==", trimmed to 22. Both arrays must be non-null here.
        /// </summary>
        public static string HashGuid(byte[] sbytes, byte[] salt)
        {
            var bytes = new byte[sbytes.Length + salt.Length];
            salt.CopyTo(bytes, 0);
            sbytes.CopyTo(bytes, salt.Length);
            return Convert.ToBase64String(md5.ComputeHash(bytes)).TrimEnd('=');
        }

        /// <summary>
        /// Checks if an uniqueid looks like an uniqueid and then hashes it
        /// </summary>
        public static string HashGuidIfNotHashed(string uniqueid, byte[] salt)
        {
            // Base64 output never contains '-', so a string without one is taken as already
            // hashed, while a value containing '-' is hashed.
            if (!uniqueid.Contains("-")) return uniqueid;
            return HashGuid(uniqueid, salt);
        }


        public static string GetCalbedexName(string name, string number, int formatindex)
        {
            // A null number yields the plain name whatever formatindex is.
            if (number == null)
            {
                return name;
            }

            // With name "Beam" and number "B1": 1 gives "B1", 2 gives "B1 - Beam", 3 gives "Beam -
            // B1"; 0 and unknown indices give "Beam".
            switch (formatindex)
            {
                case 0:
                    return name;
                case 1:
                    return number;
                case 2:
                    return number + " - " + name;
                case 3:
                    return name + " - " + number;
                default:
                    return name;
            }
        }

        public static System.Collections.IEnumerable GetBasePoints()
        {
            List<BasePoint> bps = new List<BasePoint>();
            bps.AddRange(ProjectInfo.GetBasePoints());
            bps.Add(ModelOrigin);
            return bps;
        }

        /// <summary>
        /// Get the Tekla file name, shortened into a base without the .db1 extension part
        /// </summary>
        public static string GetTeklaBaseName(Model model)
        {
            return Path.GetFileNameWithoutExtension(model.GetInfo().ModelPath);
        }


        public static void DebugPrint(params string[] parms)
        {
            for (int i = 0; i < parms.Length; ++i)
            {
            }
        }

        public static void Benchmark(Action act, string extras = null)
        {
            // Collects garbage and runs the action once untimed as a warm-up, so only the second
            // run is measured; act therefore executes twice.
            GC.Collect();
            act.Invoke();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            act.Invoke();
            sw.Stop();
            DebugPrint(" " + extras + " in ", "time", sw.ElapsedMilliseconds.ToString(), "Milliseconds");
        }
        
        /// <summary>
        /// Get a list of all drawings in the model
        /// </summary>
        public static List<Drawing> GetAllDrawings()
        {
            return Tekla.Structures.Drawing.DrawingHandler.Instance.GetDrawings().ToList<Drawing>();
        }


        /// <summary>
        /// Returns a list of all propert names
        /// </summary>
        /// <param name="type">Type you want signatures of</param>
        /// <returns></returns>
        public static List<string> GetPropertySignatures(Type type)
        {
            // Resolves to Type's own parameterless GetProperties, which wins over the
            // same-signature extension method and returns public properties only.
            var properties = type.GetProperties();
            var propertyNames = properties.Select(p => p.Name);
            return propertyNames.ToList();
        }
        
        /// <summary>
        /// Return the value of a property in a drawing
        /// </summary>
        /// <param name="drawing"></param>
        /// <param name="name">Property name</param>
        public static string GetDrawingPropertyValue(Drawing drawing, string name)
        {
            var prop = drawing.GetType().GetProperty(name);
            // GetProperty searches the runtime type's public properties; an unknown name or a null
            // value gives null.
            return prop?.GetValue(drawing)?.ToString();
        }
    }
}
