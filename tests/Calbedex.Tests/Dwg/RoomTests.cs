/*
 * Writes room drawings in the loader's record protocol and reads them with LoadRooms. It covers
 * ADT rooms on brutto and netto layers, ADT_ROOM_* rooms by anchor, and Planon rooms whose netto
 * polygons are cut by columns and voids. Rooms are then saved to XML, and each reader returns null
 * for a missing file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using RalsaRo.DWG;
using RalsaRo.Geometry2D;
using Xunit;

namespace Calbedex.Tests.Dwg
{
    public class RoomTests
    {
        // a closed boundary in the room protocol (mm)
        static string Square(double x0, double y0, double x1, double y1)
        {
            // The vertices run (x0,y0), (x1,y0), (x1,y1), (x0,y1), which is counter-clockwise when
            // x0 < x1 and y0 < y1. InvariantCulture keeps '.' as the decimal mark.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "PolylineStart\nLine {0} {1} {2} {1} 0 0\nLine {2} {1} {2} {3} 0 0\nLine {2} {3} {0} {3} 0 0\nLine {0} {3} {0} {1} 0 0\nPolylineEnd\n", x0, y0, x1, y1);
        }

        static double Area(List<Double2> p)
        {
            // This is the shoelace formula over the closed ring; the absolute value makes the
            // result independent of orientation, so a 10 x 10 square gives 100.
            return Math.Abs(Enumerable.Range(0, p.Count).Sum(i => Double2.Cross(p[i], p[(i + 1) % p.Count]))) / 2;
        }

        [Fact]
        public void AdtAndPlanonRoomsAreReadClippedAndSaved()
        {
            using (var files = new DwgFiles())
            {
                string adt = files.Write("adt.dwg", "InsUnitScale 0.001\n" +
                    "Layer 0 0 0 :A49--A-B\nRoom 1000 1000\nAttribute Name Office 101\n" + Square(0, 0, 10000, 10000) + "Room\n" + Square(4000, 4000, 6000, 6000) +
                    "Layer 1 0 0 :A49--A-N\nRoom\n" + Square(100, 100, 9900, 9900) +
                    "Layer 2 0 0 :ADT_ROOM_A\nRoom 5 5\n" + Square(0, 0, 10, 10) + "Layer 3 0 0 :Other\nRoom 7 7\n");

                var rooms = LoadRooms.OpenADTRoomFile(adt);
                // The ADT_ROOM_A and Other rooms are not returned. The second Room on the brutto
                // layer is not a room of its own but the 2 x 2 m hole checked below.
                Assert.Equal(2, rooms.Count);
                var brutto = rooms[0];
                Assert.Equal(new[] { "Name=Office 101", "Calbedex_Layer=A49--A-B" }, brutto.Attributes.Select(a => a.Key + "=" + a.Value));
                Assert.Equal(new[] { 100.0, 4.0 }, brutto.Polylines.Select(Area)); // outline in m², then the shaft as a hole
                Assert.False(Tools2D.IsCounterClockwise(brutto.Polylines[1]));
                Assert.Equal("A49--A-N", rooms[1].Attributes.Single().Value);

                var adtRooms = LoadRooms.OpenRoomFile(adt); // ADT_ROOM_* layers only
                // The anchor 5,5 mm is scaled by InsUnitScale to 0.005 m.
                Assert.Equal(new Double2(0.005, 0.005), adtRooms.Single().AnchorPosition.Value);
                Assert.Null(LoadRooms.OpenRoomFileRaw(Path.Combine(files.Dir, "missing.dwg"), null, true));
                Assert.Null(LoadRooms.OpenADTRoomFile(Path.Combine(files.Dir, "missing.dwg")));
                Assert.Null(LoadRooms.OpenPlanonRoomFile(Path.Combine(files.Dir, "missing.dwg")));

                string planon = files.Write("planon.dwg", "InsUnitScale 0.001\n" +
                    "Layer 0 0 0 :A81--I-\nRoom 5000 5000\nAttribute Number 2.01\nRoom 50000 50000\n" +
                    "Layer 1 0 0 :A81--G-N\nRoom\n" + Square(0, 0, 10000, 10000) +
                    "Layer 2 0 0 :A81--G-C\nRoom\n" + Square(9000, 9000, 11000, 11000));
                // There are two anchors on A81--I-: the one at 5 m lies in the 10 m netto square,
                // the one at 50 m in none. The G-C square from 9 to 11 m overlaps the netto corner
                // by 1 x 1 m, which leaves 99 m².
                rooms = LoadRooms.OpenPlanonRoomFile(planon, brutto_layer: null);
                Assert.Equal(2, rooms.Count);
                Assert.Equal(99.0, Area(rooms[0].Polylines.Single()), 6); // the column's corner cut out
                Assert.Empty(rooms[1].Polylines); // no netto polygon around its anchor

                string plain = files.Write("plain.dwg", "InsUnitScale 0.001\nLayer 0 0 0 :A81--I-\nRoom 5000 5000\n" +
                    "Layer 1 0 0 :A81--G-N\nRoom\n" + Square(0, 0, 10000, 10000) + "Layer 2 0 0 :A81--G-C\nRoom\n" +
                    "Layer 3 0 0 :A81--G-H\nRoom\n" + Square(2000, 2000, 3000, 3000) + "Room\nPolylineStart\nArc 5 5 5 5 5 5 0 0\nPolylineEnd\n");
                // Here the G-C room has no polygon, and the last Room's polyline is a single arc
                // at one point. The G-H square from 2 to 3 m is the void.
                var hall = LoadRooms.OpenPlanonRoomFile(plain, brutto_layer: null).Single();
                Assert.Equal(new[] { 100.0, 1.0 }, hall.Polylines.Select(p => Math.Round(Area(p), 6))); // no construction polygon: outline kept, void as hole

                string xml = Path.Combine(files.Dir, "rooms.xml");
                LoadRooms.SaveRooms(rooms, xml);
                var saved = XElement.Load(xml).Elements("Room").First();
                Assert.Equal("5 5", saved.Attribute("anchor").Value);
                Assert.Equal("2.01", saved.Elements("Attribute").First(a => a.Attribute("key").Value == "Number").Attribute("value").Value);
                // Cutting the 1 x 1 corner from the 10 m square leaves an L shape with six
                // corners, and the anchor is saved in metres.
                Assert.Equal(6, saved.Element("Polyline").Elements("Point").Count());
            }
        }
    }
}
