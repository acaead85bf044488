namespace RalsaRo.Geometry2D
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;

    /// <summary>
    /// A polygon without holes
    /// </summary>
    public class SimplePolygon2D
    {
        /// <summary>
        /// Corner points of the polygon
        /// </summary>
        public List<Double2> Points { get; }

        public SimplePolygon2D(List<Double2> points)
        {
            Points = points;
        }

        /// <summary>
        /// Gets the (unsigned) area of the polygon
        /// </summary>
        public double Area
        {
            get
            {
                double sum = 0;
                for (int i = 0; i < Points.Count; i++)
                {
                    sum += Double2.Cross(Points[i], Points[(i + 1) % Points.Count]);
                }
                return Math.Abs(sum) / 2;
            }
        }

        public AABS BoundingBox
        {
            get
            {
                AABS box = new AABS();
                box.Update(Points);
                return box;
            }
        }

        /// <summary>
        /// Get the XML representation of the polygon: &lt;Polygon&gt;&lt;Point&gt;x y&lt;/Point&gt;...&lt;/Polygon&gt;
        /// </summary>
        public XElement ToXML()
        {
            return new XElement("Polygon", Points.Select(p => new XElement("Point", p.ToString())));
        }

        public static SimplePolygon2D CreateFromXML(XElement polygonXML)
        {
            return new SimplePolygon2D(polygonXML.Elements("Point").Select(e => Double2.Parse(e.Value)).ToList());
        }
    }
}
