/*
 * Defines wall openings, with Window and Door as the only kinds that XML reading produces. Each
 * opening stores the id of its wall, a 2D size, an origin, a facing direction and a flipped flag.
 * It takes part in drawing transforms and bounds only through its origin, and it adds no lines.
 * Openings are written as a space-separated text line or an XML element and read back from tokens
 * or XML, with the subclass chosen by TypeName.
 */
using RalsaRo.DWG;
using RalsaRo.DWG.DC2;
using RalsaRo.Geometry2D;
using RalsaRo.Geometry3D;
using RalsaRo.Settings;
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace RalsaRo.DWG.Elements
{
    public class Opening : DWGElement
    {
        public string wallID;
        public Double2 size;
        public Double3 origin;
        public Double3 dir;
        public bool flipped;

        public Opening(string wallID, Double2 size, bool flipped, Double3 origin, Double3 dir, int col)
        {
            this.wallID = wallID;
            this.size = size;
            this.flipped = flipped;
            this.origin = origin;
            this.dir = dir;

            rgb = col;
        }

        /// <summary>
        /// Overridden by Window and Door. ToString and WriteXml write this value, and ReadXml uses
        /// it to pick the subclass.
        /// </summary>
        public virtual string TypeName { get { return "Opening"; } }

        /// <summary>
        /// Numbers are formatted with Globals.nfi. Origin and dir each become one comma-joined
        /// token, and flipped becomes 1 or 0.
        /// </summary>
        public override string ToString()
        {
            return TypeName + " " + wallID + " " + size.X.ToString(Globals.nfi) + " " + size.Y.ToString(Globals.nfi) + " " + (flipped ? 1 : 0).ToString() + " " + origin.X.ToString(Globals.nfi) + "," + origin.Y.ToString(Globals.nfi) + "," + origin.Z.ToString(Globals.nfi) + " " + dir.X.ToString(Globals.nfi) + "," + dir.Y.ToString(Globals.nfi) + "," + dir.Z.ToString(Globals.nfi);
        }

        /// <summary>
        /// Only the XY part of origin moves; Z and dir are untouched.
        /// </summary>
        public override void Translate(Double2 offset)
        {
            origin.XY += offset;
        }

        /// <summary>
        /// Scales origin on all three axes and also the size; dir is left as it is.
        /// </summary>
        public override void Scale(double s)
        {
            origin *= s;
            size *= s;
        }

        /// <summary>
        /// Only the origin point widens the box, so an opening's size never enlarges the drawing
        /// bounds.
        /// </summary>
        public override void UpdateBS(AABS aabs)
        {
            aabs.Update(origin.XY);
        }

        public override void AddLines(ref List<Double2> lines, ref List<int> colors, AABS aabs)
        {
            return;
        }





        //-------------------------
        // READ/WRITE DC2
        //-------------------------

        public static Opening Parse(string[] tokens)
        {
            //typename, wallid, width, height, flipped, origin, dir
            int col = (tokens[2] + tokens[3] + tokens[5] + tokens[6] + tokens[8]).GetHashCode() & 0xF0F0F0;
            // Reads eleven tokens: size at 2 and 3, flipped at 4 (any value above 0 means true),
            // origin at 5 to 7 and dir at 8 to 10. The color is a hash of the joined size, origin
            // X, origin Y and dir X tokens, masked with 0xF0F0F0 so only the upper four bits of
            // each color byte remain. Size is parsed as float and then widened.
            return new Opening(
                tokens[1],
                new Double2(float.Parse(tokens[2], Globals.nfi), float.Parse(tokens[3], Globals.nfi)),
                int.Parse(tokens[4]) > 0,
                new Double3(double.Parse(tokens[5], Globals.nfi), double.Parse(tokens[6], Globals.nfi), double.Parse(tokens[7], Globals.nfi)),
                new Double3(double.Parse(tokens[8], Globals.nfi), double.Parse(tokens[9], Globals.nfi), double.Parse(tokens[10], Globals.nfi)),
                col);
        }


        /// <summary>
        /// The layer attribute is written only when addLayer is true; otherwise XElement skips the
        /// null.
        /// </summary>
        public override XElement WriteXml(bool addLayer)
        {
            return new XElement("Opening",
                  new XAttribute("TypeName", TypeName),
                  new XAttribute("wallid", wallID),
                  new XAttribute("origin", origin.ToString()),
                  new XAttribute("facing", dir.ToString()),
                  new XAttribute("size", size.ToString()),
                  new XAttribute("flipped", flipped.ToString()),
                  (addLayer == true ? new XAttribute("layer", layerid.ToString()) : null)
              );
        }

        /// <summary>
        /// Builds a plain Opening with color 0 and then wraps it according to TypeName. Only Window
        /// and Door are accepted, so a TypeName of Opening or anything else throws
        /// ArgumentException. The layer attribute is not read.
        /// </summary>
        internal static Opening ReadXml(XElement node)
        {
            var o = new Opening(
                    node.Attribute("wallid").Value,
                    Double2.Parse(node.Attribute("size").Value),
                    Boolean.Parse(node.Attribute("flipped").Value),
                    Double3.Parse(node.Attribute("origin").Value),
                    Double3.Parse(node.Attribute("facing").Value),
                    0);

            switch (node.Attribute("TypeName").Value)
            {
                case "Window":
                    return new Window(o);

                case "Door":
                    return new Door(o);
            }

            throw new ArgumentException("Unknown TypeName '" + node.Attribute("TypeName").Value + "'");
        }
    }











    /// <summary>
    /// Copies every field of the given opening, including its color; it differs from Opening only
    /// in TypeName.
    /// </summary>
    public class Window : Opening
    {
        public Window(Opening o)
            : base(o.wallID, o.size, o.flipped, o.origin, o.dir, o.rgb)
        {
        }

        public static Window Parse(string[] tokens)
        {
            Opening o = Opening.Parse(tokens);
            return new Window(o);
        }

        public override string TypeName { get { return "Window"; } }






    }

    /// <summary>
    /// Same as Window, except that TypeName is Door, which ReadXml maps back to this class.
    /// </summary>
    public class Door : Opening
    {
        public Door(Opening o)
            : base(o.wallID, o.size, o.flipped, o.origin, o.dir, o.rgb)
        {
        }

        public static Door Parse(string[] tokens)
        {
            Opening a = Opening.Parse(tokens);
            return new Door(a);
        }
        public override string TypeName { get { return "Door"; } }
    }
}
