using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;
using Tekla.Structures.Solid;
using Mesh = Tekla.Structures.Model.UI.Mesh;
using Point = Tekla.Structures.Geometry3d.Point;

namespace TeklaShared.Common
{
    public static class Extensions
    {
        public static bool IsVisibleInView(this ISolid solid, AABB boundingBox)
        {
            return true;
        }

        public static Point ToPoint(this RalsaRo.Geometry3D.Double3 d3)
        {
            return new Point(d3.X, d3.Y, d3.Z);
        }

        public static Vector ToMeter(this Point p)
        {
            return MathUtils.ToMeter(p);
        }

        public static Vector ToMeter(this Vector p)
        {
            return MathUtils.ToMeter(p);
        }

        // This function projects the face points to a plane and return the Area of it
        // The first loop is the outline of the face, the following loops are its holes
        public static double GetFaceArea(this Face face)
        {
            var loops = face.GetLoopEnumerator().ToList<Loop>();
            double area = 0;

            foreach (Loop loop in loops)
            {
                var points = loop.GetVertexEnumerator().ToList<Point>();

                points.Add(points[0]);

                var loopArea = Math.Abs(points.Take(points.Count - 1)
                    .Select((p, i) => { return (points[i + 1].X - p.X) * (points[i + 1].Y + p.Y); })
                    .Sum() / 2);
                area += loop == loops[0] ? loopArea : -loopArea;
            }

            return area;
        }

        public static Mesh Triangulate(this Face face)
        {
            var points = face.GetLoopEnumerator().ToList<Loop>().FirstOrDefault()
                ?.GetVertexEnumerator().ToList<Point>();

            if (points == null || points.Count > 4)
                return null;

            var mesh = new Mesh();
            
            points.ForEach(v => mesh.AddPoint(v));

            mesh.AddTriangle();
            
            return mesh;
        }

        public static int LoopCount(this Loop loop)
        {
            return loop.GetVertexEnumerator().ToList<Point>().Count;
        }

        public static Mesh Triangulate(this Loop loop)
        {
            var points = loop.GetVertexEnumerator().ToList<Point>();

            if (points?.Count > 4)
                return null;

            var mesh = new Mesh();

            points?.ForEach(v => mesh.AddPoint(v));

            mesh.AddTriangle();

            return mesh;
        }

        private static void AddTriangle(this Mesh mesh)
        {
            switch (mesh.Points.Count)
            {
                case 3:
                    mesh.AddTriangle(0, 1, 2);
                    break;
                case 4:
                    mesh.AddTriangle(0, 1, 2);
                    mesh.AddTriangle(2, 3, 0);
                    break;
            }
        }

        public static int[] GetIndices(this Mesh mesh)
        {
            var indices = new int[mesh.Triangles.Count];
            
            for (int i = 0; i < indices.Length; i++)
                indices[i] = (int) mesh.Triangles[i];

            return indices;
        }

        public static RalsaRo.Geometry3D.Double3 ToDouble3(this Point v3)
        {
            return new RalsaRo.Geometry3D.Double3(v3.X, v3.Y, v3.Z);
        }
        
        // Converts an IEnumerable to an ArrayList

        public static ArrayList ToArrayList<T>(this IEnumerable<T> data)
        {
            return new ArrayList(data.ToList());
        }
        
        // Faster than Skip & Take
        public static T[] SubArray<T>(this T[] data, int index, int length)
        {
            var result = new T[length];
            Array.Copy(data, index, result, 0, length);
            return result;
        }
        
        // Converting an Enumerator such as CollectionEnumerator into a List when you have to abide by the Enumerator Interface
        public static List<T> ToList<T>(this IEnumerator enumerator)
        {
            List<T> data = new List<T>();
            while (enumerator.MoveNext())
            {
                if (enumerator.Current is T item)
                {
                    data.Add(item);
                }
            }

            return data;
        }
        
        // Get a specific type of object from the model
        public static List<T> ToList<T>(this ModelObjectEnumerator enumerator, bool selectInstances)
        {
            enumerator.SelectInstances = selectInstances;
            return enumerator.ToList<T>();
        }

        // Get a specific type of object from the model
        public static T FirstOrDefault<T>(this IEnumerator enumerator)
        {
            while (enumerator.MoveNext())
            {
                if (enumerator.Current is T item)
                    return item;
            }
            return default(T);
        }
        
        // Get a specific type of object from the model
        public static T FirstOrDefault<T>(this IEnumerator enumerator, Func<T, bool> func)
        {
            while (enumerator.MoveNext())
            {
                if (enumerator.Current is T item && func(item))
                {
                    return item;
                }
            }
            return default(T);
        }


        // Get a specific type of object from the model
        public static bool Any<T>(this IEnumerator enumerator)
        {
            return enumerator.FirstOrDefault<T>() != null;
        }
        
        public static bool Any<T>(this IEnumerator enumerator, Func<T, bool> func)
        {
            return enumerator.FirstOrDefault(func) != null;
        }

        public static IEnumerable<T> Exclude<T>(this IEnumerator enumerator, params Type[] types)
        {
            while (enumerator.MoveNext())
            {
                if (enumerator.Current == null)
                    continue;
                var type = enumerator.Current.GetType();
                if (!types.Contains(type))
                    yield return (T) enumerator.Current;
            }
        }
        
        /// <summary>
        /// Ensures that any model objects that are in an enumerator / or group of data are distinct (not the same)
        /// </summary>
        public static IEnumerable<TSource> DistinctBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            HashSet<TKey> seenKeys = new HashSet<TKey>();
            foreach (TSource element in source)
            {
                if (seenKeys.Add(keySelector(element)))
                {
                    yield return element;
                }
            }
        }
        
        /// <summary>
        /// Selector Method that returns an Enumerable when iterating over it.
        /// </summary>
        /// <param name="enumerator">IEnumerator (or list) containing ModelObjects</param>
        /// <param name="key">Selector Function eg. xs => xs.Name.Contains("Foo")</param>
        /// <typeparam name="T">The Type of ModelObject to find eg. Part</typeparam>
        /// <returns>an Enumerable (A single value object that contains IObjectEnumerable)</returns>
        /// <exception cref="ArgumentException">Throws if null enumerator or null selector key</exception>
        public static IEnumerable<T> Where<T>(this IEnumerator enumerator, Func<T, bool> key)
        {
            if (enumerator == null)
                throw new ArgumentException(nameof(enumerator));
            if (key == null)
                throw new ArgumentException(nameof(key));

            while (enumerator.MoveNext())
            {
                if (enumerator.Current is T t)
                {
                    if (key(t))
                        yield return t;
                }
            }
        }

        /// <summary>
        /// Grid comparison function that considers grids equal if all their respective X, Y, Z coordinates are equal.
        /// </summary>
        /// <param name="left">Left grid to compare</param>
        /// <param name="right">Right grid to compare</param>
        /// <returns></returns>
        public static bool Equals(this Grid left, Grid right)
        {
            bool equalsX = left.CoordinateX == right.CoordinateX;
            bool equalsY = left.CoordinateY == right.CoordinateY;
            bool equalsZ = left.CoordinateZ == right.CoordinateZ;
            return equalsX && equalsY && equalsZ;
        }

        public static PropertyInfo[] GetProperties(this Type type)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance
                                      | BindingFlags.Static);
        }
        
        /// <summary>
        /// Converts Tekla Point class into Tekla Vector
        /// </summary>
        /// <param name="point"></param>
        /// <returns></returns>
        public static Vector ToVector(this Point point)
        {
            return new Vector(point);
        }

        public static Vector ToVector(this RalsaRo.Geometry3D.Double3 d3)
        {
            return new Vector(d3.X, d3.Y, d3.Z);
        }
        
        /// <summary>
        /// Divides all Vector elements inside a Vector by an amount
        /// </summary>
        /// <param name="left"></param>
        /// <param name="n"></param>
        /// <returns></returns>
        public static Vector DivideBy(this Point left, double n)
        {
            Vector ret = new Vector();
            
            ret.X = (0 == n || left.X == 0) ? 0 : left.X / n;
            ret.Y = (0 == n || left.Y == 0) ? 0 : left.Y / n;
            ret.Z = (0 == n || left.Z == 0) ? 0 : left.Z / n;

            return ret;
        }
        
        
        /// <summary>
        /// Multiply all Vector elements inside a Vector by an amount
        /// </summary>
        /// <param name="left"></param>
        /// <param name="n"></param>
        /// <returns></returns>
        public static Vector MultiplyBy(this Point left, double n)
        {
            Vector ret = new Vector();
            
            ret.X = left.X * n;
            ret.Y = left.Y * n;
            ret.Z = left.Z * n;

            return ret;
        }
        
        
        public static Vector SubtractBy(this Vector left, Vector right)
        {
            Vector ret = new Vector();
            
            ret.X = left.X - right.X;
            ret.Y = left.Y - right.Y;
            ret.Z = left.Z - right.Z;

            return ret;
        }
        
        /// <summary>
        /// Returns a new Vector with all elements of a Vector inverted
        /// </summary>
        /// <param name="vec"></param>
        /// <returns></returns>
        public static Vector Negate(this Vector vec)
        {
            return new Vector(-vec.X, -vec.Y, -vec.Z);
        }
        
        /// <summary>
        /// Subtracts 2 Vector's Elements from each other
        /// </summary>
        /// <param name="left">Left Side of Operator</param>
        /// <param name="right">Right Side of Operator</param>
        /// <returns>New Vector</returns>
        public static Vector Subtract(this Vector left, Vector right)
        {
            return new Vector(left.X - right.X, left.Y - right.Y, left.Z - right.Z);
        }

        /// <summary>
        /// Add together 2 Vector's Elements with each other
        /// </summary>
        /// <param name="left">Left Side of Operator</param>
        /// <param name="right">Right Side of Operator</param>
        /// <returns>New Vector</returns>
        public static Vector Addition(this Vector left, Vector right)
        {
            return new Vector(left.X + right.X, left.Y + right.Y, left.Z + right.Z);
        }
        
        
        /// <summary>
        /// Get a list of info relating to a line and methods used when an exception is thrown
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        public static string GetExceptionInfo(this Exception e)
        {
            var lineNumber = e.GetExceptionLineNumber(out var frame);

            var method = frame.GetMethod();

            var name = "";
            if (method != null)
            {
                name = $"{method.DeclaringType?.FullName}.{method.Name}";
            }

            return $"Exception was throw by: {name}, in line: {lineNumber}";
        }
        
        /// <summary>
        /// Get an exception line number as integer
        /// </summary>
        /// <param name="e"></param>
        /// <param name="frame"></param>
        /// <returns></returns>
        private static int GetExceptionLineNumber(this Exception e, out StackFrame frame)
        {
            var st = new StackTrace(e, true);

            frame = st.GetFrame(0);

            return frame.GetFileLineNumber();
        }
    }
}
