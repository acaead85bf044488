using System;
using System.Collections;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using RalsaRo.Geometry3D;
using Tekla.Structures.Model.UI;
using Tekla.Structures.Solid;
using System.Runtime.ExceptionServices;

namespace TeklaShared.Common
{
    public static class Extensions
    {
        public static bool IsVisibleInView(this ISolid solid, AABB boundingBox)
        {
            return true;
        }

        public static Point ToPoint(this Double3 d3)
        {
            return new Point(d3.X, d3.Y, d3.Z);
        }

        public static Point ToMeter(this Point p) => MathUtils.ToMeter(p);
        public static Vector ToMeter(this Vector p) => MathUtils.ToMeter(p);

        // This function projects the face points to a plane and return the Area of it
        public static double GetFaceArea(this Tekla.Structures.Solid.Face face)
        {
            List<Point> points = new List<Point>();
            foreach (Loop loop in face.GetLoopEnumerator().ToList<Loop>())
                points.AddRange(loop.GetVertexEnumerator().ToList<Point>());

            points.Add(points[0]);

            double _area = Math.Abs((points.Take(points.Count - 1).Select((p, i) => (points[(i + 1)].X - p.X) * (points[(i + 1)].Y + p.Y)).Sum())) / 2;

            return _area;
        }

        public static Tekla.Structures.Model.UI.Mesh Triangulate(this Face face)
        {
            var loops = face.GetLoopEnumerator().ToList<Loop>();
            var triboundary = loops.FirstOrDefault()?.GetVertexEnumerator().ToList<Point>();

            if (triboundary == null || triboundary.Count > 4)
                return null;

            var mesh = new Tekla.Structures.Model.UI.Mesh();

            triboundary.ForEach(v => mesh.AddPoint(v));
            AddTriangle(mesh);

            return mesh;
        }

        public static int LoopCount(this Loop loop)
        {
            return loop.GetVertexEnumerator().ToList<Point>().Count;
        }

        public static Tekla.Structures.Model.UI.Mesh Triangulate(this Loop loop)
        {
            var triboundary = loop.GetVertexEnumerator().ToList<Point>();

            if (triboundary.Count > 4)
                return null;

            var mesh = new Tekla.Structures.Model.UI.Mesh();

            triboundary?.ForEach(v => mesh.AddPoint(v));

            AddTriangle(mesh);

            return mesh;
        }

        private static void AddTriangle(this Tekla.Structures.Model.UI.Mesh mesh)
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

        public static int[] GetIndices(this Tekla.Structures.Model.UI.Mesh mesh)
        {
            var triangles = new int[mesh.Triangles.Count];
            for (var i = 0; i < triangles.Length; i++)
            {
                triangles[i] = (int)mesh.Triangles[i];
            }
            return triangles;
        }

        public static Double3 ToDouble3(this Point v3)
        {
            return new Double3(v3.X, v3.Y, v3.Z);
        }

        public static ArrayList ToArrayList<T>(this IEnumerable<T> data)
        {
            return new ArrayList(data.ToList());
        }
        public static T[] SubArray<T>(this T[] data, int index, int length)
        {
            var result = new T[length];
            Array.Copy(data, index, result, 0, length);
            return result;
        }

        public static List<T> ToList<T>(this IEnumerator enumerator)
        {
            List<T> list = new List<T>();

            T item = default(T);

            while (enumerator.MoveNext())
            {
                var current = enumerator.Current;

                if (current is T tmp)
                {
                    item = tmp;
                    list.Add(item);
                }
            }
            return list;
        }

        public static List<T> ToList<T>(this ModelObjectEnumerator enumerator, bool selectInstances)
        {
            enumerator.SelectInstances = selectInstances;
            return enumerator.ToList<T>();
        }

        public static T FirstOrDefault<T>(this IEnumerator enumerator)
        {
            while (enumerator.MoveNext()) return (T) enumerator.Current;
            return default;
        }

        public static T FirstOrDefault<T>(this IEnumerator enumerator, Func<T, bool> func)
        {
            while (enumerator.MoveNext()) if (func((T)enumerator.Current)) return (T)enumerator.Current;
            return default;
        }

        public static bool Any<T>(this IEnumerator enumerator)
        {
            return enumerator.FirstOrDefault<T>() != null;
        }

        public static bool Any<T>(this IEnumerator enumerator, Func<T, bool> func)
        {
            return enumerator.FirstOrDefault(func) != null;
        }

        public static IEnumerable<T> Exclude<T>(this IEnumerator enumerator, Type[] types)
        {
            while (enumerator.MoveNext())
            {
                if (enumerator.Current == null)
                {
                    continue;
                }

                var current = enumerator.Current.GetType();

                if (types.Contains(current))
                {
                    continue;
                }
                yield return (T) enumerator.Current;
            }


        }

        public static IEnumerable<TSource> DistinctBy<TSource, TKey>(
            this IEnumerable<TSource> source, Func<TSource, TKey>
                keySelector)
        {
            var seenKeys = new HashSet<TKey>();
            foreach (TSource element in source)
                if (seenKeys.Add(keySelector(element)))
                    yield return element;
        }

        public static IEnumerable<T> Where<T>(this IEnumerator enumerator, Func<T, bool> key)
        {            
            if (enumerator == null) throw new ArgumentException(nameof(enumerator));
            if (key == null) throw new ArgumentException(nameof(key));

            while (enumerator.MoveNext())
            {
                
                T current;
                
                switch (enumerator.Current)
                {
                    case { } and T value when key(current = value):
                        yield return current;
                        break;
                }
            }
        }

        public static bool Equals(this Grid left, Grid right)
        {
            var sx = left.CoordinateX == right.CoordinateX;
            var sy = left.CoordinateY == right.CoordinateY;
            var sz = left.CoordinateZ == right.CoordinateZ;

            return sx && sy && sz;
        }

        public static PropertyInfo[] GetProperties(this Type type)
        {
            return type.GetProperties(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        }

        public static Vector ToVector(this Point point) => new Vector(point);
        public static Vector ToVector(this Double3 d3) => new Vector(d3.X, d3.Y, d3.Z);

        public static Vector DivideBy(this Point left, double n)
        {
            return new Vector()
            {
                X = 0 != n && left.X != 0 ? left.X / n : 0,
                Y = 0 != n && left.Y != 0 ? left.Y / n : 0,
                Z = 0 != n && left.Z != 0 ? left.Z / n : 0,
            };
        }

        public static Vector MultiplyBy(this Point left, double n)
        {
            return new Vector()
            {
                X = left.X * n,
                Y = left.Y * n,
                Z = left.Z * n,
            };
        }

        public static Vector SubtractBy(this Vector left, Vector right)
        {
            return new Vector()
            {
                X = left.X - right.X,
                Y = left.Y - right.Y,
                Z = left.Z - right.Z,
            };
        }

        public static Vector Negate(this Vector vec)
        {
            return new Vector((vec.X *= -1), (vec.Y *= -1), (vec.Z *= -1));
        }

        public static Vector Subtract(this Vector left, Vector right)
        {
            return new Vector(left.X - right.X, left.Y - right.Y, left.Z - right.Z);
        }

        public static Vector Addition(this Vector left, Vector right)
        {
            return new Vector(left.X + right.X, left.Y + right.Y, left.Z + right.Z);
        }

        public static string GetExceptionInfo(this Exception e)
        {
            
            int num = e.GetExceptionLineNumber(out StackFrame frame);
            MethodBase method = frame.GetMethod();
            string str = "";
            if (method != (MethodBase)null)
                str = method.DeclaringType?.FullName + "." + method.Name;
            return string.Format("Exception was throw by: {0}, in line: {1}", (object)str, (object)num);
        }
        
        private static int GetExceptionLineNumber(this Exception e, out StackFrame frame)
        {
            StackTrace stackTrace = new StackTrace(e, true);
            frame = stackTrace.GetFrame(0);
            return frame.GetFileLineNumber();
        }
    }
}
