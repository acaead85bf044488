/*
 * Reads room outlines from per-layer text streams produced by DWGLoaderWrapper.LoadADTRooms and
 * assembles them into ADTRoom objects, then writes them out as XML. OpenRoomFileRaw parses one
 * layer into rooms with anchors, attributes and closed polylines. The public open methods call it
 * once per layer and then combine the layers with the private helpers: FlattenRooms splits rooms
 * into one per polyline, AssignVoids and FindAndAssignVoids turn contained outlines into reversed
 * hole rings, AddPolyLines moves polygons into the anchored room that contains them, and ClipRooms
 * subtracts construction outlines. Most helpers change the lists they are given, so the order of
 * these calls decides the final result.
 */
using System;
using System.Collections.Generic;
using System.IO;

using RalsaRo.Geometry2D;
using RalsaRo.DWG;
using System.Xml;

namespace RalsaRo.DWG
{
    /// <summary>
    /// Holds static load and save routines plus the two nested data types; no instance state is
    /// kept between calls.
    /// </summary>
    public class LoadRooms
    {
        /// <summary>
        /// Tags every room with the layer it was loaded from under the key "Calbedex_Layer". An
        /// attribute already read from the file under that key is kept, and no second one is added.
        /// </summary>
        static void ApplyLayerNameProperty(List<ADTRoom> rooms, string name)
        {
            foreach (ADTRoom room in rooms)
            {
                // Only the key is compared; the value of an existing attribute is left unchanged.
                bool foundLayerAttrib = false;
                foreach (var attr in room.Attributes)
                {
                    if (attr.Key == "Calbedex_Layer")
                    {
                        foundLayerAttrib = true;
                        break;
                    }
                }

                if (!foundLayerAttrib)
                {
                    room.Attributes.Add(new Attribute("Calbedex_Layer", name));
                }   
            }
        }

        /// <summary>
        /// Gives each anchored room the polylines of the first polygon entry whose rings place the
        /// anchor inside, and removes that entry from polygons, so the caller's list ends up
        /// holding only unmatched polygons. With includeErrornousRooms set, each leftover becomes a
        /// new room with no anchor and no attributes.
        /// </summary>
        static void AddPolyLines(List<ADTRoom> rooms, List<ADTRoom> polygons, bool includeErrornousRooms = false)
        {
            foreach (ADTRoom room in rooms)
            {
                // Rooms without an anchor cannot be matched and keep their polylines as they are.
                if (!room.AnchorPosition.HasValue)
                {
                    continue;
                }
                ADTRoom found = null;
                foreach (ADTRoom poly in polygons)
                {
                    bool containsAnchor = true;
                    // A counter-clockwise ring counts as an outer boundary that must contain the
                    // anchor, and a clockwise ring as a hole that must not. A polygon with an
                    // outer ring and one hole matches only when the anchor is inside the outer
                    // ring and outside the hole.
                    foreach (List<Double2> polyline in poly.Polylines)
                    {
                        bool ccw = Tools2D.IsCounterClockwise(polyline);
                        bool contains = Tools2D.PointPolygonIntersection((Double2)room.AnchorPosition, polyline);
                        containsAnchor = containsAnchor && (ccw ? contains : !contains); 
                    }

                    if (containsAnchor)
                    {
                        found = poly;
                        // The ring lists are shared with the polygon entry and are not copied.
                        room.Polylines.AddRange(poly.Polylines);
                        break;
                    }
                }
                // Removing the match after the inner loop keeps each polygon from being given to a
                // second room later in the outer loop.
                if (found != null)
                    polygons.Remove(found);
            }
            if (includeErrornousRooms)
            {
                foreach (ADTRoom x in polygons)
                {
                    ADTRoom newRoom = new ADTRoom();
                    newRoom.Polylines.AddRange(x.Polylines);
                    newRoom.ErroneousPolylines.AddRange(x.ErroneousPolylines);
                    rooms.Add(newRoom);
                }
            }
        }

        /// <summary>
        /// Checks only the vertices of polygon against container, so edges that cross the container
        /// between vertices are not detected. An empty polygon returns true.
        /// </summary>
        static bool IsEntirelyInside(List<Double2> container, List<Double2> polygon)
        {
            foreach (var p in polygon)
            {
                if (!Tools2D.PointPolygonIntersection(p, container))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Sorts flattened rooms into outer outlines and holes by testing first polylines for
        /// containment. Rooms not inside any other room go to newVoids. Of the rest, a room that
        /// lies inside another remaining room is also moved to newVoids, once for each enclosing
        /// room. What is left is passed as the voids argument of AssignVoids and attached as
        /// reversed rings to the entries of newVoids, which are returned. Example: A holds B and B
        /// holds C gives newVoids [A], then [A, C]; B becomes a hole of A.
        /// </summary>
        static List<ADTRoom> FindAndAssignVoids(List<ADTRoom> rooms, bool includeErrornousVoids = false)
        {
            List<ADTRoom> newVoids = new List<ADTRoom>();
            foreach (ADTRoom potentialVoid in rooms)
            {
                // Rooms with no polyline, or an empty first polyline, are never tested or moved
                // and stay in rooms.
                if (potentialVoid.Polylines.Count == 0) continue;
                if (potentialVoid.Polylines[0].Count == 0) continue;
                
                bool foundReal = false;
                foreach (ADTRoom potentialContainer in rooms)
                {
                    if (potentialContainer.Polylines.Count == 0) continue;
                    if (potentialContainer.Polylines[0].Count == 0) continue;
                    if (potentialVoid == potentialContainer) continue;

                    if (IsEntirelyInside(potentialContainer.Polylines[0], potentialVoid.Polylines[0]))
                    {
                        foundReal = true;
                        break;
                    }
                }

                if (!foundReal)
                {
                    newVoids.Add(potentialVoid);
                }
            }

            // Removal happens between the passes so the second pass only compares rooms that some
            // other room contains.
            rooms.RemoveAll(x => newVoids.Contains(x));

            // The first argument of IsEntirelyInside is the container, so here potentialContainer
            // is added when all its vertices lie inside potentialVoid.
            foreach (ADTRoom potentialContainer in rooms)
            {
                if (potentialContainer.Polylines.Count == 0) continue;
                if (potentialContainer.Polylines[0].Count == 0) continue;

                foreach (ADTRoom potentialVoid in rooms)
                {
                    if (potentialVoid.Polylines.Count == 0) continue;
                    if (potentialVoid.Polylines[0].Count == 0) continue;
                    if (potentialVoid == potentialContainer) continue;

                    if (IsEntirelyInside(potentialVoid.Polylines[0], potentialContainer.Polylines[0]))
                    {
                        newVoids.Add(potentialContainer);
                    }
                }
            }

            rooms.RemoveAll(x => newVoids.Contains(x));

            // The argument order makes the entries of newVoids the hosts and the entries still
            // left in rooms the voids.
            AssignVoids(newVoids, rooms, includeErrornousVoids);
            return newVoids;
        }

        /// <summary>
        /// Removes duplicate voids, then attaches each ring of each remaining void to the first
        /// room ring that contains the ring's first vertex. The ring is reversed in place first, so
        /// it winds opposite to its host ring, the convention AddPolyLines relies on. Rings with no
        /// host are dropped unless includeErrornousVoids is set, in which case each becomes a new
        /// room appended to rooms.
        /// </summary>
        static void AssignVoids(List<ADTRoom> rooms, List<ADTRoom> voids, bool includeErrornousVoids = false)
        {
            //****** Filter voids to ensure we dont have duplicates.

            List<ADTRoom> filteredVoids = new List<ADTRoom>();
            // Two voids count as duplicates when their first rings have exactly equal bounding-box
            // centers and areas. No tolerance is used, so outlines that differ by rounding are
            // both kept.
            foreach (ADTRoom Void in voids)
            {
                if (Void.Polylines.Count == 0) continue;
                bool foundDuplicate = false;
                foreach (ADTRoom existing in filteredVoids)
                {
                    RalsaRo.Geometry2D.SimplePolygon2D a = new RalsaRo.Geometry2D.SimplePolygon2D(Void.Polylines[0]);
                    RalsaRo.Geometry2D.SimplePolygon2D b = new RalsaRo.Geometry2D.SimplePolygon2D(existing.Polylines[0]);
                    if (a.BoundingBox.Center == b.BoundingBox.Center && a.Area == b.Area)
                    {
                        foundDuplicate = true;
                    }
                }
                if (!foundDuplicate)
                {
                    filteredVoids.Add(Void);
                }
            }

            foreach (ADTRoom Void in filteredVoids)
            {
                foreach (List<Double2> polyline in Void.Polylines)
                {
                    // Only the first vertex is tested, so a ring that crosses its host's edge is
                    // still attached.
                    if (polyline.Count > 0)
                    {
                        bool foundHost = false;
                        foreach (ADTRoom room in rooms)
                        { 
                            foreach (var rpoly in room.Polylines)
                            {
                                if (Tools2D.PointPolygonIntersection(polyline[0], rpoly))
                                {
                                    // The reversed list is the same object held by the void room,
                                    // so that room's ring is reversed too.
                                    polyline.Reverse();
                                    room.Polylines.Add(polyline);
                                    foundHost = true;
                                    break;
                                }
                            }
                            if (foundHost)
                            {
                                break;
                            }
                        }
                        if (!foundHost && includeErrornousVoids)
                        {
                            polyline.Reverse();
                            ADTRoom newroom = new ADTRoom();
                            newroom.Polylines.Add(polyline);
                            rooms.Add(newroom);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Produces one room per polyline and one per erroneous polyline, each carrying the source
        /// room's Attribute objects. AnchorPosition is not copied, so flattened rooms have no
        /// anchor. Example: a room with two polylines and one erroneous polyline becomes three
        /// rooms.
        /// </summary>
        static List<ADTRoom> FlattenRooms(List<ADTRoom> rooms)
        {
            List<ADTRoom> result = new List<ADTRoom>();
            foreach (ADTRoom room in rooms)
            {
                foreach (var poly in room.Polylines)
                {
                    ADTRoom newRoom = new ADTRoom();
                    // AddRange copies references, so all rooms split from one source share the
                    // same Attribute instances.
                    newRoom.Attributes.AddRange(room.Attributes);
                    newRoom.Polylines.Add(poly);
                    result.Add(newRoom);
                }

                foreach (var poly in room.ErroneousPolylines)
                {
                    ADTRoom newRoom = new ADTRoom();
                    newRoom.Attributes.AddRange(room.Attributes);
                    newRoom.ErroneousPolylines.Add(poly);
                    result.Add(newRoom);
                }
            }
            return result;
        }

        /// <summary>
        /// Grows an AABS over every vertex; an empty polyline leaves the box as the AABS
        /// constructor creates it.
        /// </summary>
        static AABS PolylineBoundingBox(List<Double2> polyline)
        {
            AABS box = new AABS();
            foreach (Double2 point in polyline)
            {
                box.Update(point);
            }
            return box;
        }
        
        /// <summary>
        /// Replaces each room's polylines with the result of clipping them against every ring of
        /// every clip room, one ring after another, so each step works on the previous step's
        /// output. An empty clipPolygons list returns at once and leaves rooms unchanged.
        /// </summary>
        static void ClipRooms(List<ADTRoom> rooms, List<ADTRoom> clipPolygons)
        {
            if (clipPolygons.Count == 0)
                return;
            foreach (ADTRoom room in rooms)
            {
                // The copy keeps the room's own list unchanged while ClipPolylines builds new
                // lists from it.
                List<List<Double2>> clipped = new List<List<Double2>>(room.Polylines);
                foreach (ADTRoom poly in clipPolygons)
                {
                    foreach (List<Double2> clipPoly in poly.Polylines)
                    {
                        clipped = ClipPolylines(clipped, clipPoly);
                    }
                }
                // Clears and refills the existing list, so anything already holding a reference to
                // room.Polylines sees the clipped rings.
                room.Polylines.RemoveAll(x => true);
                room.Polylines.AddRange(clipped);
            }
        }

        /// <summary>
        /// Treats the boxes as overlapping when, on both axes, the center distance is under half
        /// the summed sizes. The comparison is strict: centers 0 and 10 with sizes 10 and 10 give
        /// 20 &lt; 20, false, so boxes that only touch do not intersect.
        /// </summary>
        static bool Intersect(AABS a, AABS b)
        {
            return (Math.Abs(a.Center.X - b.Center.X) * 2 < (a.Size.X + b.Size.X)) &&
                   (Math.Abs(a.Center.Y - b.Center.Y) * 2 < (a.Size.Y + b.Size.Y));
        }

        /// <summary>
        /// Builds a new list in which each polyline whose box misses the clip polygon's box is
        /// passed through as it is. Each overlapping polyline is replaced by every polygon the
        /// Clipper wrapper returns from the Difference between the two. A Difference with no
        /// polygons removes that polyline from the result.
        /// </summary>
        static List<List<Double2>> ClipPolylines(List<List<Double2>> polylines, List<Double2> clipPolygon)
        {
            List<List<Double2>> newPolylines = new List<List<Double2>>();
            AABS clipBox = PolylineBoundingBox(clipPolygon);
            foreach (List<Double2> floor in polylines)
            {
                // The box test only skips the polygon operation; polylines whose boxes overlap can
                // still come back unchanged from the wrapper.
                if (Intersect(PolylineBoundingBox(floor), clipBox))
                {
                    SimplePolygon2D polyroom = new SimplePolygon2D(floor);
                    Clipper.ClipperWrapper clipw = new Clipper.ClipperWrapper(polyroom);
                    SimplePolygon2D polyclip = new SimplePolygon2D(clipPolygon);
                    Clipper.ClipperWrapper difw = new Clipper.ClipperWrapper(polyclip).Difference(clipw);

                    for (int i = 0; i < difw.PolygonCount(); i++)
                    {
                        newPolylines.Add(difw.ToPolygon2D(i).Points);
                    }
                }
                else
                {
                    newPolylines.Add(floor);
                }
            }
            return newPolylines;
        }

        /// <summary>
        /// Room record filled by OpenRoomFileRaw and reshaped by the helpers. Polylines holds
        /// closed outer and hole rings, and ErroneousPolylines holds outlines that failed the
        /// closure checks.
        /// </summary>
        public class ADTRoom
        {
            /// <summary>
            /// Set only when a "Room" line carries two coordinates; it is already multiplied by
            /// InsUnitScale.
            /// </summary>
            public Nullable<Double2> AnchorPosition;
            public List<Attribute> Attributes
            {
                get { return attributes; }
            }

            public List<List<Double2>> Polylines
            {
                get { return polylines;}
            }

            public List<List<Double2>> ErroneousPolylines
            {
                get { return erroneousPolylines; }
            }

            /// <summary>
            /// The lists are created once per instance and exposed through getters without setters,
            /// so callers change their contents but never replace them.
            /// </summary>
            List<Attribute> attributes = new List<Attribute>();
            List<List<Double2>> polylines = new List<List<Double2>>();
            List<List<Double2>> erroneousPolylines = new List<List<Double2>>();
            public ADTRoom()
            {
            }

        }

        /// <summary>
        /// Key and value pair read from an "Attribute" line or added by ApplyLayerNameProperty.
        /// Inside LoadRooms this name refers to this class, not System.Attribute.
        /// </summary>
        public class Attribute
        {
            public string Key;
            public string Value;

            public Attribute()
            {
            }

            public Attribute(string k, string v)
            {
                Key = k;
                Value = v;
            }
        }

        /// <summary>
        /// Returns null when the file is missing. Block-layer rooms become the result list, netto
        /// outlines with their voids are moved into them by anchor, construction outlines are
        /// subtracted, and brutto rooms are appended. Passing null for construction_layer or
        /// brutto_layer skips that step.
        /// </summary>
        public static List<ADTRoom> OpenPlanonRoomFile(string filename,
                                                       string brutto_layer = "A81--G-B",
                                                       string netto_layer = "A81--G-N",
                                                       string block_layer = "A81--I-",
                                                       string netto_void_layer = "A81--G-H",
                                                       string construction_layer = "A81--G-C",
                                                       bool includeErroneousRooms = false)
        {
            if (!File.Exists(filename))
                return null;
            // Polygons are not required here, so block rooms are loaded even when they only carry
            // an anchor and attributes.
            List<ADTRoom> blockrooms = OpenRoomFileRaw(filename, block_layer, false, includeErroneousRooms, false);
            ApplyLayerNameProperty(blockrooms, block_layer);

            // Unless erroneous rooms are wanted, polygons are required. Flattening gives
            // AddPolyLines one candidate per ring.
            List<ADTRoom> nettorooms = FlattenRooms(OpenRoomFileRaw(filename, netto_layer, !includeErroneousRooms, includeErroneousRooms, false));
            List<ADTRoom> nettoVoids = OpenRoomFileRaw(filename, netto_void_layer, true, false, false);
            // Attaching voids before AddPolyLines lets holes travel with their netto outline into
            // the anchored block room.
            AssignVoids(nettorooms, nettoVoids, includeErroneousRooms);
            // The layer attribute was applied earlier, so rooms that AddPolyLines creates for
            // unmatched netto outlines have no "Calbedex_Layer" entry.
            AddPolyLines(blockrooms, nettorooms, includeErroneousRooms);
            if (construction_layer != null)
            {
                List<ADTRoom> constructions = OpenRoomFileRaw(filename, construction_layer, false, includeErroneousRooms, false);
                ClipRooms(blockrooms, constructions);
            }
            if (brutto_layer != null)
            {
                // Brutto rooms go through FindAndAssignVoids on their own and do not take part in
                // the anchor matching.
                List<ADTRoom> bruttorooms = FlattenRooms(OpenRoomFileRaw(filename, brutto_layer, !includeErroneousRooms, includeErroneousRooms, false));
                bruttorooms = FindAndAssignVoids(bruttorooms, false);
                ApplyLayerNameProperty(bruttorooms, brutto_layer);
                blockrooms.AddRange(bruttorooms);
            }

            return blockrooms;
        }

        /// <summary>
        /// Returns null when the file is missing. Brutto and netto layers are each loaded with
        /// polygons required, flattened, given holes by FindAndAssignVoids and tagged with their
        /// layer name. The netto rooms are then appended to the brutto list. Empty or null negative
        /// layer names are skipped.
        /// </summary>
        public static List<ADTRoom> OpenADTRoomFile(string filename,
                                                    string brutto_layer = "A49--A-B",
                                                    string netto_layer = "A49--A-N",
                                                    bool extractObjectNames = false,
                                                    string negative_brutto_layer = "",
                                                    string negative_netto_layer = "")
        {
            if (!File.Exists(filename))
                return null;
            List<ADTRoom> bruttorooms = FlattenRooms(OpenRoomFileRaw(filename, brutto_layer, true, false, extractObjectNames));
            // Negative outlines are merged in before void detection so they can become holes of
            // the surrounding rooms.
            if (!String.IsNullOrEmpty(negative_brutto_layer))
            {
                bruttorooms.AddRange(FlattenRooms(OpenRoomFileRaw(filename, negative_brutto_layer, true, false, extractObjectNames)));
            }
            bruttorooms = FindAndAssignVoids(bruttorooms, false);
            // Rooms from the negative layer are tagged with the brutto layer name, not with
            // negative_brutto_layer.
            ApplyLayerNameProperty(bruttorooms, brutto_layer);

            List<ADTRoom> nettorooms = FlattenRooms(OpenRoomFileRaw(filename, netto_layer, true, false, false));
            if (!String.IsNullOrEmpty(negative_netto_layer))
            {
                nettorooms.AddRange(FlattenRooms(OpenRoomFileRaw(filename, negative_netto_layer, true, false, false)));
            }
            nettorooms = FindAndAssignVoids(nettorooms, false);
            ApplyLayerNameProperty(nettorooms, netto_layer);

            bruttorooms.AddRange(nettorooms);

            return bruttorooms;
        }

        /// <summary>
        /// Loads all layers, since the layer is null, keeps only polygon data and omits erroneous
        /// outlines and object names.
        /// </summary>
        public static List<ADTRoom> OpenRoomFile(string filename)
        {
            return OpenRoomFileRaw(filename, null, true);
        }

        /// <summary>
        /// Parses the line-based text produced by the native loader for one layer. Scale lines,
        /// "Room" lines, polylines and attributes are applied in the order they appear. Scale
        /// values and the current room carry over from one reader to the next, so a polyline or
        /// attribute belongs to the most recent "Room" line before it. Returns null when the file
        /// is missing.
        /// </summary>
        public static List<ADTRoom> OpenRoomFileRaw(string filename, string layer, bool requirepolygons, bool includeerrors = false, bool extractNames = false)
        {
            if (!File.Exists(filename))
                return null;
            List<ADTRoom> rooms = new List<ADTRoom>();

            Globals.RestoreFPUPrecision();

            var readers = new TextReader[50];
            string line;
            double UnitScale = 1;
            double InsUnitScale = 1;
            ADTRoom currentroom = null;
            // Shared by every CreatePolyLine call in this load, across all readers.
            Dictionary<Double2, int> endpoints = new Dictionary<Double2, int>();

            // The array allocated above is replaced by the array the wrapper returns; the loop
            // below assumes at least 50 slots and skips null slots.
            readers = DWGLoaderWrapper.LoadADTRooms(filename, layer, requirepolygons, extractNames);
            for (int i = 0; i < 50; i++)
            {
                if (readers[i] == null)
                    continue;
                if ((line = readers[i].ReadLine()) != null)
                    do
                    {
                        // Spaces and commas both separate tokens, so "Room 1.5,2" yields the
                        // tokens Room, 1.5 and 2.
                        string[] pair = line.Split(new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                        if (pair.Length >= 1)
                        {
                            switch (pair[0])
                            {
                                case "UnitScale":
                                    UnitScale = double.Parse(pair[1], Globals.nfi);
                                    break;
                                case "InsUnitScale":
                                    InsUnitScale = double.Parse(pair[1], Globals.nfi);
                                    // An InsUnitScale of 0 falls back to the UnitScale read so
                                    // far, or to 0.001 if that is also 0. Anchors and polylines
                                    // read before this line use the previous scale.
                                    if (InsUnitScale == 0 && UnitScale != 0)
                                        InsUnitScale = UnitScale;
                                    else if (InsUnitScale == 0)
                                        InsUnitScale = 0.001; // Assume mm if nothing is there (values should always be there, but who knows)
                                    break;
                                case "Room":
                                    currentroom = new ADTRoom();
                                    rooms.Add(currentroom);
                                    // A "Room" line without two coordinates still opens a room,
                                    // but one with no anchor, which AddPolyLines will skip.
                                    if (pair.Length > 2)
                                    {
                                        currentroom.AnchorPosition = new Double2(double.Parse(pair[1], Globals.nfi) * InsUnitScale, double.Parse(pair[2], Globals.nfi) * InsUnitScale);
                                    }
                                    break;
                                case "PolylineStart":
                                    {
                                        // Receives the same reader, together with a box running
                                        // from Double.MinValue to Double.MaxValue. A null result
                                        // skips this polyline and reading goes on with the next
                                        // line.
                                        RalsaRo.DWG.Elements.Polyline poly = LoadDWG.CreatePolyLine(readers[i], new Double2(Double.MinValue, Double.MinValue), new Double2(Double.MaxValue, Double.MaxValue), false, endpoints);
                                        if (poly == null)
                                            break;

                                        List<DWGElement> consecutivePrimitives = new List<DWGElement>();
                                        List<DWGElement> primitivesMakingTrouble = new List<DWGElement>();
                                        //THE VERY FIRST LINE STRUCT WANT TO BE DRAWN SEPERATELY (and maybe more later as well.)
                                        foreach (var primitivei in poly.primitives)
                                        {
                                            // Primitives before the first Line are moved to the
                                            // end, and the rest keep their order. Example: Arc,
                                            // Arc, Line, Arc becomes Line, Arc, Arc, Arc.
                                            if (primitivei is RalsaRo.DWG.Elements.Line || consecutivePrimitives.Count > 0)
                                                consecutivePrimitives.Add(primitivei);
                                            else
                                                primitivesMakingTrouble.Add(primitivei);
                                        }

                                        consecutivePrimitives.AddRange(primitivesMakingTrouble);

                                        List<Double2> points = new List<Double2>(), linearized = new List<Double2>();

                                        foreach (DWGElement prim in consecutivePrimitives)
                                        {
                                            List<int> lines = new List<int>();
                                            // Scales the primitive itself, before its points are
                                            // generated.
                                            prim.Scale(InsUnitScale);
                                            if (points.Count == 0)
                                            {
                                                points = new List<Double2>();
                                                prim.AddLines(ref points, ref lines, null);
                                                if (points.Count < 2)
                                                {
                                                    points.Clear();
                                                    continue;
                                                }
                                                // Points are taken at even indices only, the first
                                                // point of each pair that AddLines produces. A
                                                // primitive yielding fewer than two points is
                                                // skipped, and chaining then starts at the next
                                                // primitive.
                                                for (int k = 0; k < points.Count; k += 2)
                                                {
                                                    linearized.Add(points[k]);
                                                }
                                                continue;
                                            }
                                            List<Double2> oldPoints = points;
                                            points = new List<Double2>();
                                            prim.AddLines(ref points, ref lines, null);
                                            if (points.Count < 2)
                                            {
                                                points = oldPoints;
                                                continue;
                                            }

                                            // Each new piece is reversed when its end is closer
                                            // than its start to the previous piece's last point.
                                            // Example: the previous piece ends at (5,0) and the
                                            // new one runs from (10,0) to (5,0), giving distances
                                            // 5 and 0, so it is reversed to run from (5,0).
                                            Double2 linearizedEnd = oldPoints[oldPoints.Count - 1];
                                            Double2 pointsStart = points[0];
                                            Double2 pointsEnd = points[points.Count - 1];
                                            if (linearizedEnd.Dist(pointsStart) > linearizedEnd.Dist(pointsEnd))
                                            {
                                                points.Reverse();
                                            }
                                            for (int k = 0; k < points.Count; k += 2)
                                            {
                                                linearized.Add(points[k]);
                                            }
                                        }
                                        if (linearized.Count == 0)
                                            break;
                                        // Drops a point within 1e-6 of the point just before it in
                                        // the unfiltered list, so repeated vertices at piece
                                        // joints disappear. The check compares with that point
                                        // even when it was itself dropped.
                                        List<Double2> newLinearized = new List<Double2>();

                                        Double2 previous = linearized[0];
                                        newLinearized.Add(previous);
                                        for (int j = 1; j < linearized.Count; j++)
                                        {
                                            Double2 l = linearized[j];
                                            if (l.Dist(previous) > 0.000001)
                                            {
                                                newLinearized.Add(l);
                                            }
                                            previous = l;

                                        }

                                        linearized = newLinearized;

                                        // The outline counts as closed when the last point of the
                                        // final piece lies within 0.05 of the first kept point,
                                        // measured in scaled units.
                                        bool dist = points[points.Count - 1].Dist(linearized[0]) > 0.05;
                                        // With a single point left, the final end point is added
                                        // so the polyline can still be stored as erroneous, and it
                                        // is marked open.
                                        if (linearized.Count < 2)
                                        {
                                            linearized.Add(points[points.Count - 1]);
                                            dist = true;
                                        }

                                        // Only closed outlines with at least three distinct points
                                        // become room polylines; the others are kept as erroneous
                                        // when includeerrors is set and are dropped otherwise.
                                        if (linearized.Count > 2 && !dist)
                                        {
                                            currentroom.Polylines.Add(linearized);
                                        }
                                        else
                                        {
                                            if (includeerrors)
                                            {
                                                if (linearized.Count > 0)
                                                {
                                                    currentroom.ErroneousPolylines.Add(linearized);
                                                }
                                            }

                                        }
                                        // Runs after the list has been stored, and reversing in
                                        // place also changes the stored polyline, so every ring
                                        // kept by this method winds counter-clockwise.
                                        if (Tools2D.IsCounterClockwise(linearized) == false)
                                        {
                                            linearized.Reverse();
                                        }
                                    }
                                    break;
                                case "Attribute":
                                    {
                                        if (currentroom != null)
                                        {
                                            string value = "";

                                            // The value is taken from the raw line, starting at
                                            // the third token found after the key, so spaces and
                                            // commas inside it survive. Example: "Attribute Name
                                            // Room 1,2" gives key "Name" and value "Room 1,2". A
                                            // line with only a key gives an empty value.
                                            if (pair.Length > 2)
                                                value = line.Substring(line.IndexOf(pair[2], line.IndexOf(pair[1], line.IndexOf(pair[0]) + pair[0].Length) + pair[1].Length));

                                            currentroom.Attributes.Add(new Attribute(pair[1], value));

                                        }

                                    }
                                    break;
                            }
                        }
                    } while ((line = readers[i].ReadLine()) != null);
                // Each reader is closed once all its lines have been read.
                readers[i].Close();
            }
            return rooms;
        }

        /// <summary>
        /// Writes a Rooms element holding one Room element per room. Each Room has an optional
        /// "anchor" attribute of two numbers separated by a space, then Attribute elements with key
        /// and value, then Polyline elements of Point x and y pairs. Numbers use Globals.nfi, the
        /// same format used when parsing.
        /// </summary>
        public static void SaveRooms(List<ADTRoom> rooms, string filename)
        {
            XmlWriter writer = XmlWriter.Create(filename);
            writer.WriteStartDocument();
            writer.WriteStartElement("Rooms");
            foreach (var room in rooms)
            {
                writer.WriteStartElement("Room");
                if (room.AnchorPosition.HasValue)
                {
                    writer.WriteAttributeString("anchor", room.AnchorPosition.Value.X.ToString(Globals.nfi) + " " + room.AnchorPosition.Value.Y.ToString(Globals.nfi));
                }
                foreach (var attr in room.Attributes)
                {
                    writer.WriteStartElement("Attribute");
                    writer.WriteAttributeString("key", attr.Key);
                    writer.WriteAttributeString("value", attr.Value);
                    writer.WriteEndElement();
                }
                // Only Polylines are written; ErroneousPolylines are not saved.
                foreach (List<Double2> polyline in room.Polylines)
                {
                    writer.WriteStartElement("Polyline");
                    foreach (Double2 point in polyline)
                    {
                        writer.WriteStartElement("Point");
                        writer.WriteAttributeString("x", point.X.ToString(Globals.nfi));
                        writer.WriteAttributeString("y", point.Y.ToString(Globals.nfi));
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();

                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            writer.WriteEndDocument();
            writer.Close();
        }
        
    }
}
