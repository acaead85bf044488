/*
 * Exercises the utility helpers with fixed inputs and expected outputs. It covers hashing of
 * bytes, streams and files, and grid-offset interpolation in the projection code. It also covers
 * imperial and metric formatting, natural-order sort keys, and tree traversal over a small test
 * node type. The remaining tests check LINQ and list extensions, random numbers and an XML element
 * wrapper. Each test is self-contained; the hashing test creates and removes its own temporary
 * directory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using EvveVan.Util;
using RalsaRo.Geometry2D;
using RalsaRo.Util;
using Xunit;

namespace Calbedex.Tests.Core
{
    public class UtilTests
    {
        [Fact]
        public void MD5Tool_HashesBytesStringsAndFiles()
        {
            byte[] abc = Encoding.ASCII.GetBytes("abc");
            // The URL-safe form differs from the Base64 one only by '_' in place of '/' and by the
            // dropped '==' padding.
            Assert.Equal("kAFQmDzST7DWlj99KOF/cg==", MD5Tool.Calculate(abc));
            Assert.Equal("kAFQmDzST7DWlj99KOF_cg", MD5Tool.UrlSafe(abc));
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", MD5Tool.CalculateMD5HexString("abc"));
            Assert.Equal("ungWv48Bz-pBQUDeXa4iI7ADYaOWF3qctBD_YfIAFa0", MD5Tool.UrlSafeSHA256(new MemoryStream(abc)));
            // A null string gives null rather than a hash.
            Assert.Null(MD5Tool.Calculate((string)null));

            // A GUID-named directory keeps parallel runs from sharing files; the finally block
            // removes it with its contents.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string a = Path.Combine(dir, "a.txt"), b = Path.Combine(dir, "b.txt");
                File.WriteAllText(a, "one");
                File.WriteAllText(b, "two");
                string h = MD5Tool.CalculateFromFilesAndPaths(new[] { b, a });
                // Passing the paths in either order gives the same hash, so the result does not
                // depend on input order; changing one file's content then changes it.
                Assert.Equal(h, MD5Tool.CalculateFromFilesAndPaths(new[] { a, b }));
                File.WriteAllText(b, "three");
                Assert.NotEqual(h, MD5Tool.CalculateFromFilesAndPaths(new[] { a, b }));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ProjUtilities_InterpolatesGridOffsetOnNonSquareGrids()
        {
            // Grid point (column c, row r) at (10 - r, 10 - c) with offset (r, c): every inner point moves to (10, 10)
            var fromWsg84 = typeof(MD5Tool).Assembly.GetType("RalsaRo.Util.ProjUtilities").GetMethod("FromWSG84");
            // An identity projection, so only the grid offset moves the point.
            Func<double[], string, string, double[]> unchanged = (p, from, to) => p;
            // Both 5 by 3 and 3 by 5 grids are used, so swapping width and height in the lookup
            // would fail.
            foreach (int[] size in new[] { new[] { 5, 3 }, new[] { 3, 5 } })
            {
                var grid = new EPSGGrid { Width = size[0], Height = size[1] };
                for (int r = 0; r < grid.Height; r++)
                    for (int c = 0; c < grid.Width; c++)
                        grid.GridFromWSG84.Add(new EPSGGridPoint { x = 10 - r, y = 10 - c, OffsetX = r, OffsetY = c });
                var system = new EPSGCoordinateSystemEntry { Code = "grid", Grid = grid };
                foreach (double f in new[] { 0.15, 0.9 })
                    foreach (double g in new[] { 0.15, 0.9 })
                    {
                        // x = 10 - (Height - 1) * f stays inside the grid's x range; for the 5 by
                        // 3 grid and f = 0.15, x = 9.7 lies between rows 0 and 1, whose offsets 0
                        // and 1 interpolate to 0.3, and 9.7 + 0.3 = 10.
                        var moved = (Double2)fromWsg84.Invoke(null, new object[] { system, 10 - (grid.Height - 1) * f, 10 - (grid.Width - 1) * g, unchanged });
                        Assert.Equal(10, moved.X, 9);
                        Assert.Equal(10, moved.Y, 9);
                    }
            }
        }

        [Fact]
        public void UnitConversions_FormatsImperialAndMetric()
        {
            // 1 m is 39.37 in, that is 3 ft 3.37 in, shown to the nearest eighth as 3⅜.
            Assert.Equal("3'-3⅜\"", UnitConversions.MeterDistanceToImperialFIEString(1.0));
            Assert.Equal("-1'-0\"", UnitConversions.MeterElevationToImperialFIEString(-0.3048));
            // 0.1651 m is exactly 6.5 in.
            Assert.Equal("0'-6½\"", UnitConversions.FormatDistance(false, 0.1651));
            // 1 m² is about 10.7639 ft², shown with three decimals.
            Assert.Equal("10.764 ft²", UnitConversions.SqFeetStringFromSqMeters(1, CultureInfo.InvariantCulture));
            // 1.609344 km is one mile.
            Assert.Equal(1.0, UnitConversions.KilometerDistanceToImperial(1.609344), 6);
            Assert.Equal("", UnitConversions.ElevationString(true, null));
        }

        [Fact]
        public void SortKeys_PadNumbersForNaturalOrder()
        {
            // Each digit run is padded to ten decimal digits, so numbers compare in numeric order
            // as text.
            Assert.Equal("a0000000012b0000000003", SortUtil.Pad10("a12b3"));
            // SortUtil.PadX8 writes the number as eight hex digits (12 becomes C); the RegExp
            // variant does this for each run, 12 and then 10.
            Assert.Equal("x0000000C", SortUtil.PadX8("x12"));
            Assert.Equal("x0000000C-0000000A", SortUtil.PadX8RegExp("x12-10"));
            // The string extension of the same name pads to ten decimal digits instead.
            Assert.Equal("x0000000012", "x12".PadX8());
            var names = new[] { "Floor 10", "Floor 9", "floor 1" };
            // Plain ordinal order would put "Floor 10" before "Floor 9"; the padded keys fix that,
            // and the ignore-case comparer puts "floor 1" first.
            Assert.Equal(new[] { "floor 1", "Floor 9", "Floor 10" }, names.OrderBy(n => n.Pad10(), StringComparer.OrdinalIgnoreCase));
            Assert.Equal("Hello World  X", "hello world  x".CapitalizeAfterSpace());
            Assert.Null("  ".EmptyToNull());
            // 17 * 23 * 23 + 1 * 23 + 2 = 9018: the seed 17 is multiplied by 23 before each value
            // is added.
            Assert.Equal(17 * 23 * 23 + 1 * 23 + 2, SortUtil.HashCombine(1, 2));
            Assert.Equal("a;b", Strings.Join(";", new List<string> { "a", "b" }));
        }

        /// <summary>
        /// A minimal tree node for the traversal tests; the children delegate reads its list.
        /// </summary>
        class Node
        {
            public string Name;
            public List<Node> Children = new List<Node>();
            public Node(string name, params Node[] children) { Name = name; Children.AddRange(children); }
        }

        [Fact]
        public void RecursiveUtilities_TraverseTree()
        {
            var roots = new List<Node> { new Node("a", new Node("a1", new Node("a11")), new Node("b2")), new Node("b") };
            Func<Node, IEnumerable<Node>> kids = n => n.Children;
            // ToList walks depth-first, visiting each parent before its children.
            Assert.Equal("a a1 a11 b2 b", string.Join(" ", RecursiveUtilities.ToList(roots, kids).Select(n => n.Name)));
            Assert.Equal(new[] { "b2", "b" }, RecursiveUtilities.Where(roots, kids, n => n.Name.StartsWith("b")).Select(n => n.Name));
            // With the last argument false the match is a11, not the pre-order first match a.
            Assert.Equal("a11", RecursiveUtilities.First(roots, kids, n => n.Name.StartsWith("a"), false).Name);
            // Count gives 3 for this five-node tree, which equals its leaves a11, b2 and b; Depth
            // gives 3 for the chain a, a1, a11.
            Assert.Equal(3, RecursiveUtilities.Count(roots, kids));
            Assert.Equal(3, RecursiveUtilities.Depth(roots, kids));
            // Select builds results bottom-up: each node's function receives the already built
            // strings of its children.
            Assert.Equal(new[] { "a(a1(a11()),b2())", "b()" }, RecursiveUtilities.Select(roots, kids, (Node n, List<string> c) => n.Name + "(" + string.Join(",", c) + ")"));

            // Pruning keeps the nodes whose names start with "a", dropping b2 and the root b.
            var pruned = RecursiveUtilities.pruneTree(roots, n => n.Children, n => n.Name.StartsWith("a"));
            Assert.Equal("a", pruned.Single().Name);
            Assert.Equal("a1", pruned[0].Children.Single().Name);
        }

        [Fact]
        public void LinqExtensions_BatchDiffAndListMoves()
        {
            // Five items in batches of two leave a last batch of one.
            Assert.Equal(new[] { 2, 2, 1 }, Enumerable.Range(1, 5).Batch(2).Select(b => b.Count));
            // Added holds the items found only in the second list, Removed those only in the
            // first, and Overlapped those in both.
            var diff = new[] { 1, 2, 3 }.ToDiff(new[] { 2, 3, 4 });
            Assert.Equal(new[] { 4 }, diff.Added);
            Assert.Equal(new[] { 1 }, diff.Removed);
            Assert.Equal(new[] { 2, 3 }, diff.Overlapped);
            Assert.Equal(new[] { "ab" }, new[] { "ab", "cd" }.WhereContains(new[] { 'a' }, s => s[0]));
            Assert.Equal(new[] { 5 }, 5.Yield());
            Assert.Equal(3, new[] { 1, 1, 2, 3 }.ToHashSetBefore472().Count);
            // Shuffle is checked only as a permutation, by sorting the result back.
            Assert.Equal(new[] { 1, 2, 3, 4 }, new[] { 3, 1, 4, 2 }.Shuffle().OrderBy(x => x));
            Assert.Equal(new[] { 1, 2, 3 }, new[] { 1, 2, 3, 4, 5 }.AsQueryable().IIf(true, q => q.Take(3)));

            var list = new List<string> { "a", "b", "c", "d" };
            // The item at index 2 moves to the front, and the items before it shift back one
            // place.
            list.MoveItemAtIndexToFront(2);
            Assert.Equal(new[] { "c", "a", "b", "d" }, list);
            list.Swap(0, 3);
            Assert.Equal(new[] { "d", "a", "b", "c" }, list);
        }

        [Fact]
        public void RandomGenerator_GivesSpreadNumbersAndUnitDoubles()
        {
            var doubles = Enumerable.Range(0, 200).Select(i => RandomGenerator.GetNextDouble()).ToList();
            // The upper bound is the largest double below 1, so a result of 1.0 would fail.
            Assert.All(doubles, d => Assert.InRange(d, 0.0, 0.9999999999999999));
            // Allowing up to ten repeats in 200 keeps the check from failing on a rare collision.
            Assert.True(doubles.Distinct().Count() > 190);
            Assert.True(Enumerable.Range(0, 50).Select(i => RandomGenerator.GetNextLong()).Distinct().Count() > 45);
        }

        [Fact]
        public void XmlExtensions_WrapsBodyInElement()
        {
            var sb = new StringBuilder();
            using (var xw = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                // Each wrapper writes its element's start tag, runs the body, then writes the end
                // tag, so the calls nest.
                xw.WriteElementWrapper("Mesh", () => xw.WriteElementWrapper("Vertices", () => xw.WriteString("0 0,1 0")));
            }
            Assert.Equal("<Mesh><Vertices>0 0,1 0</Vertices></Mesh>", sb.ToString());
        }
    }
}
