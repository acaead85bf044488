namespace RalsaRo.Geometry2D
{
    using System;
    using System.Collections.Generic;
    using System.Xml.Linq;
    /// <summary>
    /// A polygon that might contain holes.
    /// </summary>
    public class GeneralizedPolygon2D
    {
        /// <summary>
        /// Hole private field holding the outer polygon
        /// </summary>
        private SimplePolygon2D _OuterPolygon; 

        /// <summary>
        /// Gets the bounding box of the outer polygon
        /// </summary>
        /// <returns>The bounding box of the polygon</returns>
        public AABS BoundingBox()
        {
            // Needs an outer polygon. After the parameterless constructor it stays null until
            // OuterPolygon or SetOuterPolygon assigns one.
            return _OuterPolygon.BoundingBox;
        }

        /// <summary>
        /// Gets the outer polygon.
        /// </summary>
        /// <value>The outer polygon.</value>
        public SimplePolygon2D OuterPolygon
        {
            get { return _OuterPolygon; }
            set { _OuterPolygon = value; }
        }

        /// <summary>
        /// Array containing holes in polygon
        /// </summary>
        private List<SimplePolygon2D> _InnerPolygons = new List<SimplePolygon2D>();

        /// <summary>
        /// Gets the inner polygons.
        /// </summary>
        /// <value>The inner polygons.</value>
        public List<SimplePolygon2D> InnerPolygons
        {
            // Returns the live list, so holes added through it become part of this polygon and
            // appear in ToXML.
            get { return _InnerPolygons; }
            set { _InnerPolygons = value; }
        }

        /// <summary>
        /// Sets the outer polygon.
        /// </summary>
        /// <param name="points">All outer points of the polygon</param>
        public void SetOuterPolygon(List<Double2> points)
        {
            _OuterPolygon = new SimplePolygon2D(points);
        }

        /// <summary>
        /// Add a hole to the gerneralized polygon
        /// </summary>
        /// <param name="points">The inner points of the hole to add</param>
        public void AddHole(List<Double2> points)
        {
            _InnerPolygons.Add(new SimplePolygon2D(points));
        }

        /// <summary>
        /// A null polygon is dropped rather than stored, so a null result from
        /// SimplePolygon2D.CreateFromXML adds no entry here.
        /// </summary>
        public void AddInnerPolygon(SimplePolygon2D polygon)
        {
            if(polygon == null)
            {
                return; 
            }
            _InnerPolygons.Add(polygon);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GeneralizedPolygon2D"/> class.
        /// </summary>
        /// <param name="points">The points of the polygon</param>
        public GeneralizedPolygon2D(List<Double2> points)
        {
            SetOuterPolygon(points);
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="GeneralizedPolygon2D"/> class.
        /// </summary>
        public GeneralizedPolygon2D()
        {
        }

        /// <summary>
        /// Get the XML representation of the polygon
        /// </summary>
        /// <returns>XML representation</returns>
        public XElement ToXML()
        {
            // The element names Outer and Inner must match what CreateFromXML reads. The root name
            // is not checked there.
            XElement polygonElem = new XElement("ComplexPolygon");
            
            XElement outer = new XElement("Outer");
            outer.Add(_OuterPolygon.ToXML());

            XElement inner = new XElement("Inner");

            foreach (SimplePolygon2D hole in _InnerPolygons)
            {
                XElement innerHole = hole.ToXML();
                inner.Add(innerHole);
            }

            polygonElem.Add(outer);
            polygonElem.Add(inner);

            return polygonElem;
        }

        public static GeneralizedPolygon2D CreateFromXML(XElement polygonXML)
        {
            GeneralizedPolygon2D gp = new GeneralizedPolygon2D();
            // Both Outer and Inner must be present, or the later Element or Elements call throws.
            // An Outer without a Polygon child leaves OuterPolygon null.
            XElement outer = polygonXML.Element("Outer");
            XElement inners = polygonXML.Element("Inner");

            var outerXml = outer.Element("Polygon");
            if(outerXml != null)
                gp.OuterPolygon = SimplePolygon2D.CreateFromXML(outerXml);

            // Only children named Polygon are read. An empty Inner gives a polygon without holes.
            foreach (var poly in inners.Elements("Polygon"))
            {
                gp.AddInnerPolygon(SimplePolygon2D.CreateFromXML(poly));
            }
            
            return gp;
        }
     }
}
