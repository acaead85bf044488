namespace RalsaRo.Util
{
    using System.Collections.Generic;

    /// <summary>
    /// Axis order of an EPSG coordinate system
    /// </summary>
    public enum EPSGAxisOrder
    {
        NorthEast,
        EastNorth,
        GeocentricXY,
        SouthWest,
        WestSouth
    }

    /// <summary>
    /// An EPSG coordinate system with an optional grid shift
    /// </summary>
    public class EPSGCoordinateSystemEntry
    {
        /// <summary>
        /// PROJ.4 definition of the system
        /// </summary>
        public string Code;
        public EPSGAxisOrder AxisOrder;
        public EPSGGrid Grid;

        /// <summary>
        /// A null Grid means only the PROJ.4 reprojection is applied; with a grid, ProjUtilities
        /// also adds the bilinear grid offset.
        /// </summary>
        public bool HasGrid
        {
            get { return Grid != null; }
        }
    }

    /// <summary>
    /// Grid shift table: point (i, j) is at index Width * j + i
    /// </summary>
    public class EPSGGrid
    {
        /// <summary>
        /// Each list must hold Width * Height points, because ProjUtilities reads both at index
        /// Width * j + i.
        /// </summary>
        public int Width, Height;
        public List<EPSGGridPoint> GridFromWSG84 = new List<EPSGGridPoint>();
        public List<EPSGGridPoint> GridToWSG84 = new List<EPSGGridPoint>();
    }

    /// <summary>
    /// A grid point and its offset
    /// </summary>
    public class EPSGGridPoint
    {
        public double x, y;
        public double OffsetX, OffsetY;
    }
}
