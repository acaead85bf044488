/*
 * Represents a wall as a start and end point with a 2D size, a cleanup radius and an alignment,
 * identified by a string id. The wall moves, scales and widens the drawing box only through its
 * points and size, and it adds no lines. Walls are written as a space-separated text line or an
 * XML element and read back from either form.
 */
using RalsaRo.DWG;
using RalsaRo.Geometry2D;
using RalsaRo.Geometry3D;
using RalsaRo.Settings;
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace RalsaRo.DWG.Elements
{
    public class Wall : DWGElement
    {
        public string dbID;
        public Double2 size;
        public double CleanupRadius;
        public Alignment alignment;
        public Double3 start;
        public Double3 end;


        /// <summary>
        /// ToString and WriteXml write the member name, and Enum.Parse reads it back. Parsing is
        /// case-sensitive and also accepts numeric strings.
        /// </summary>
        public enum Alignment
        {
            Left = 0,
            Right = 1,
            Center = 2,
            Baseline = 3,
        }

        public Wall(string id, Double2 size, double cleanup, Alignment align, Double3 start, Double3 end, int col)
        {
            dbID = id;
            this.size = size;
            this.CleanupRadius = cleanup;
            alignment = align;
            this.start = start;
            this.end = end;
            rgb = col;
        }

        /// <summary>
        /// Numbers use Globals.nfi, alignment is written by name, and start and end each become one
        /// comma-joined x,y,z token.
        /// </summary>
        public override string ToString()
        {
            return "Wall " + dbID + " " + size.X.ToString(Globals.nfi) + " " + size.Y.ToString(Globals.nfi) + " " + CleanupRadius.ToString(Globals.nfi) + " " + alignment.ToString() + " " + start.X.ToString(Globals.nfi) + "," + start.Y.ToString(Globals.nfi) + "," + start.Z.ToString(Globals.nfi) + " " + end.X.ToString(Globals.nfi) + "," + end.Y.ToString(Globals.nfi) + "," + end.Z.ToString(Globals.nfi);
        }

        /// <summary>
        /// Only XY moves; both Z values stay as they are.
        /// </summary>
        public override void Translate(Double2 offset)
        {
            start.XY += offset;
            end.XY += offset;
        }

        /// <summary>
        /// Start, end, size and cleanup radius all scale by s; size is multiplied by s cast to
        /// float.
        /// </summary>
        public override void Scale(double s)
        {
            start *= s;
            end *= s;
            size *= (float) s;
            CleanupRadius *= s;
        }

        /// <summary>
        /// The box grows to include only the two endpoints; size and cleanup radius are not
        /// counted.
        /// </summary>
        public override void UpdateBS(AABS aabs)
        {
            aabs.Update(start.XY);
            aabs.Update(end.XY);
        }

        public override void AddLines(ref List<Double2> lines, ref List<int> colors, AABS aabs)
        {
            return;
        }











        //------------------------------------
        // READ/WRITE DC2
        //------------------------------------
        public static Wall Parse(string[] tokens)
        {
            // type dbId sizex sizey cleanupRadius alignment startpoint endpoint
            int col = (tokens[6] + tokens[7] + tokens[8] + tokens[9]).GetHashCode() & 0xF0F0F0;
            // Reads twelve tokens: id at 1, size at 2 and 3, cleanup radius at 4, alignment at 5,
            // start at 6 to 8 and end at 9 to 11. The color is a hash of the joined start
            // coordinates and end X, masked with 0xF0F0F0 to keep the upper four bits of each
            // byte.
            return new Wall(
                tokens[1],
                new Double2(double.Parse(tokens[2], Globals.nfi), double.Parse(tokens[3], Globals.nfi)),
                double.Parse(tokens[4], Globals.nfi),
                (Alignment)Enum.Parse(typeof(Alignment), tokens[5]),
                new Double3(double.Parse(tokens[6], Globals.nfi), double.Parse(tokens[7], Globals.nfi), double.Parse(tokens[8], Globals.nfi)),
                new Double3(double.Parse(tokens[9], Globals.nfi), double.Parse(tokens[10], Globals.nfi), double.Parse(tokens[11], Globals.nfi)),
                col);
        }



        /// <summary>
        /// Unlike Opening, no TypeName attribute is written. Cleanupradius uses Globals.nfi, while
        /// points and size use their own ToString.
        /// </summary>
        public override XElement WriteXml(bool addLayer)
        {
            return new XElement("Wall",
                new XAttribute("dbid", dbID),
                new XAttribute("start", start.ToString()),
                new XAttribute("end", end.ToString()),
                new XAttribute("size", size.ToString()),
                new XAttribute("cleanupradius", CleanupRadius.ToString(Globals.nfi)),
                new XAttribute("align", alignment.ToString()),
                    (addLayer == true ? new XAttribute("layer", layerid.ToString()) : null)
                );
        }

        /// <summary>
        /// Reads back the attributes WriteXml writes. A missing attribute makes the .Value access
        /// throw NullReferenceException, and the color is always 0.
        /// </summary>
        internal static Wall ReadXml(XElement node, int layerId)
        {
            return new Wall(
                node.Attribute("dbid").Value,
                Double2.Parse(node.Attribute("size").Value),
                Double.Parse(node.Attribute("cleanupradius").Value, Globals.nfi),
                (Alignment)Enum.Parse(typeof(Alignment), node.Attribute("align").Value),
                (Double3.Parse(node.Attribute("start").Value)),
                (Double3.Parse(node.Attribute("end").Value)),
                0);//layerId = integer of layer in DC2 - no need
        }
    }
}
