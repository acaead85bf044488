/*
 * Converts points between WPF and Double2 forms, detects NaN or infinite coordinates, and applies
 * iTextSharp affine transforms to points and AABS boxes. TransformBoundingBox sends all four
 * corners of a box through Multiply and rebuilds a box from them with CreateBoundingBoxFromPoints.
 */
using System.Collections.Generic;
using iTextSharp.awt.geom;
using RalsaRo.Geometry2D;

namespace Calbedex.Utilities.DrawingPDFExporter.Drawing {
    public class LinearAlgebra {

        public static System.Windows.Point Double2ToPoint(Double2 p) {
            return new System.Windows.Point(p.X, p.Y);
        }

        public static Double2 PointToDouble2(System.Windows.Point p) {
            return new Double2(p.X, p.Y);
        }

        public static bool IsInvalid(double d) {
            return double.IsInfinity(d) || double.IsNaN(d);
        }

        public static bool IsInvalid(Double2 p) {
            return IsInvalid(p.X) || IsInvalid(p.Y);
        }

        /// <summary>
        /// Builds a new identity matrix on every read, so a caller can modify the returned
        /// transform without affecting other callers.
        /// </summary>
        public static AffineTransform Identity {
            get {
                var m = new AffineTransform();
                m.SetToIdentity();
                return m;
            }
        }

        /// <summary>
        /// Wraps the Double2 in an iTextSharp point, lets the matrix write the mapped coordinates
        /// into a separate destination point, and copies them back.
        /// </summary>
        public static Double2 Multiply(Double2 p, AffineTransform m) {
            var source = new iTextSharp.awt.geom.Point(p.X, p.Y);
            var destination = new iTextSharp.awt.geom.Point(0, 0);
            m.Transform(source, destination);
            return new Double2(destination.x, destination.y);
        }

        /// <summary>
        /// Calls Update on a newly constructed AABS once per point, in list order; an empty list
        /// returns the AABS exactly as its parameterless constructor leaves it.
        /// </summary>
        public static AABS CreateBoundingBoxFromPoints(List<Double2> points) {
            var boundingBox = new AABS();
            foreach (var p in points) {
                boundingBox.Update(p);
            }
            return boundingBox;
        }

        /// <summary>
        /// For example, (10, 20, 5, 3) gives Min (10, 20) and Max (15, 23).
        /// </summary>
        public static AABS CreateBoundingBoxFromRectangle(double X, double Y, double Width, double Height) {
            return new AABS(new Double2(X, Y), new Double2(X + Width, Y + Height));
        }

        /// <summary>
        /// All four corners are needed because rotation or shear can move any corner to an extreme;
        /// with a 90° rotation, the mapped Min and Max alone would not span the result.
        /// </summary>
        public static AABS TransformBoundingBox(AABS boundingBox, AffineTransform transform) {
            return CreateBoundingBoxFromPoints(new List<Double2> {
                Multiply(boundingBox.Min, transform), Multiply(new Double2(boundingBox.Min.X, boundingBox.Max.Y), transform),
                Multiply(boundingBox.Max, transform), Multiply(new Double2(boundingBox.Max.X, boundingBox.Min.Y), transform) });
        }

    }

}
