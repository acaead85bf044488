namespace RalsaRo.Geometry2D
{
    using System;
    using System.Collections.Generic;
    /// <summary>
    /// Class to generate a triangulation from a polygon and holes by splitting it into
    /// y-monotone pieces with a sweep line and triangulating each piece.
    /// It does not work with points/segments with same y-coordinate
    /// </summary>
    public class Mesher2DHole
    {
        /// <summary>
        /// Flag to indicate if the outer polygon was reversed
        /// </summary>
        bool _outerCW = false;
        /// <summary>   
        /// Initializes a new instance of the <see cref="Mesher2DHole"/> class.
        /// </summary>
        public Mesher2DHole()
        {
        }
        /// <summary>
        /// Debug the polygon
        /// </summary>
        /// <param name="polygon">The polygon</param>
        /// <param name="holes">The holes</param>
        /// <param name="exception">Indication if we have thrown an exception</param>
        public void DumpPolygon(System.Collections.Generic.List<Double2> polygon, List<List<Double2>> holes, bool exception)
        {
        }

        /// <summary>
        /// Triangulation of a polygon with holes
        /// </summary>        
        /// <param name="polygon">The main polygon</param>
        /// <param name="holes">The holes of the polygon</param>
        /// <returns>Triangulation of a polygon in triangles</returns>
        /// <remarks>The orientation of the outer polygon might result in a inverted mesh</remarks>
        public List<Double2[]> TriangulatePolygon(
            System.Collections.Generic.List<Double2> polygon,
            System.Collections.Generic.List<System.Collections.Generic.List<Double2>> holes)
        {
            // AddPolygon only ever sets this flag, so it must be cleared before each run.
            _outerCW = false;
            System.Collections.Generic.List<HalfEdge2D> monotonePolygon = MakeMonotone(polygon, holes);
            // Splits the ring into faces. Faces with fewer than three edges, or with area 0.00001
            // or less, are dropped.
            List<List<HalfEdge2D>> monotoneFaces = ExtrudePolygon(monotonePolygon);
            List<List<HalfEdge2D>> triangulatedPolygons = new List<List<HalfEdge2D>>();
            foreach (var item in monotoneFaces)
            {
                // Each face gets its diagonals and is then split into its triangles.
                TriangulateMonotone(item);
                triangulatedPolygons.AddRange(ExtrudePolygon(item));
            }

            List<Double2[]> result = new List<Double2[]>();

            foreach (var item2 in triangulatedPolygons)
            {
                // Dumping is the only reaction here. The face is still read as its first three
                // vertices.
                if (item2.Count != 3)
                {
                    DumpPolygon(polygon, holes, false);
                }

                Double2[] triangle;
                // When the outer ring was reversed, swapping the first two points gives the
                // triangles back the winding of the input.
                if (_outerCW)
                {
                    triangle = new Double2[] { item2[1].Origin, item2[0].Origin, item2[2].Origin };
                }
                else
                {
                    triangle = new Double2[] { item2[0].Origin, item2[1].Origin, item2[2].Origin };
                }

                result.Add(triangle);
            }
            return result;
        }
        /// <summary>
        /// Triangulation of a polygon with holes
        /// </summary>        
        /// <param name="polygon">The main polygon</param>
        /// <param name="holes">The holes of the polygon</param>
        /// <returns>Triangulation of a polygon in triangles</returns>
        public int[] CreateMesh(Double2[] polygon, Double2[][] holes)
        {
            
            // Points are structs, so the lists hold independent copies of the arrays.
            List<List<Double2>> lholes = new List<List<Double2>>();

            for (int i = 0; i < holes.Length; i++)
            {
                Double2[] hole = holes[i];
                List<Double2> dh = new List<Double2>();
                for (int j = 0; j < hole.Length; j++)
                {
                    dh.Add(hole[j]);
                }
                lholes.Add(dh);
            }

            return CreateMesh(new List<Double2>(polygon), lholes);
        }


        /// <summary>
        /// Triangulation of a polygon with holes
        /// </summary>        
        /// <param name="polygon">The main polygon</param>
        /// <param name="holes">The holes of the polygon</param>
        /// <returns>Triangulation of a polygon in triangles</returns>
        /// <remarks>The orientation of the outer polygon might result in a inverted mesh</remarks>
        public int[] CreateMesh(
            System.Collections.Generic.List<Double2> polygon,
            System.Collections.Generic.List<System.Collections.Generic.List<Double2>> holes)
        {
            _outerCW = false;
            System.Collections.Generic.List<HalfEdge2D> monotonePolygon = MakeMonotone(polygon, holes);
            List<List<HalfEdge2D>> monotoneFaces = ExtrudePolygon(monotonePolygon);
            List<List<HalfEdge2D>> triangulatedPolygons = new List<List<HalfEdge2D>>();
            foreach (var item in monotoneFaces)
            {
                TriangulateMonotone(item);
                triangulatedPolygons.AddRange(ExtrudePolygon(item));
            }
            // Flat index list, three entries per triangle, pointing into the input with the outer
            // polygon first and then the holes in order. Example: with 4 outer points, a 3-point
            // hole has indices 4 to 6.
            int[] triangles = new int[triangulatedPolygons.Count * 3];
            int index = 0;
            foreach (var item2 in triangulatedPolygons)
            {
                if (item2.Count != 3)
                {
                    DumpPolygon(polygon, holes, false);
                }
                if (_outerCW)
                {
                    triangles[index++] = item2[1].Index;
                    triangles[index++] = item2[0].Index;
                    triangles[index++] = item2[2].Index;
                }
                else
                {
                    triangles[index++] = item2[0].Index;
                    triangles[index++] = item2[1].Index;
                    triangles[index++] = item2[2].Index;
                }
            }
            return triangles;
        }

        /// <summary>
        /// Compare half edges of y-monotone based on sweep direction
        /// </summary>
        /// <param name="a">A point</param>
        /// <param name="b">A point</param>
        /// <returns>-1 if a is on top of b.  0 if a and be are the same point. 1 if a is below b</returns>
        static int CompareSweep(HalfEdge2D a, HalfEdge2D b)
        {
            // Sorts higher Y first and, on equal Y, lower X first. Example: (0,5) comes before
            // (3,2), and (1,2) comes before (3,2).
            if (a.Y == b.Y)
            {
                return a.X.CompareTo(b.X);
            }
            else
            {
                return b.Y.CompareTo(a.Y);
            }
        }

        /// <summary>
        /// Triangulate a polygon with no inner vertices overlapping y-values with left or right vertices
        /// </summary>
        /// <param name="monotonePolygon">List containing only y-monotone points</param>
        void TriangulateMonotone(List<HalfEdge2D> monotonePolygon)
        {
            // After sorting, index 0 is the top vertex, 1 the second and the last entry the bottom
            // vertex.
            monotonePolygon.Sort(CompareSweep);

            //1) Pass from left to right and check if point is lower a part of monotone chain

            foreach (var item in monotonePolygon)
            {
                item.Touched = VertexType.REGULAR_VERTEX; //Reg
            }
            // From here on Touched is a chain label, not a vertex type. The chain after the top
            // vertex gets SPLIT_VERTEX and the chain before it gets START_VERTEX.
            monotonePolygon[0].Next.Touched = VertexType.SPLIT_VERTEX;
            monotonePolygon[0].Prev.Touched = VertexType.START_VERTEX;
            // CheckChain copies the label of a tagged neighbour, so labels spread down each chain
            // as vertices are visited in sweep order.
            CheckChain(monotonePolygon[1]);


            //2) Mark reflex vertices and go down stack and up stach. Add them to list if they are reflex
            var pairsToSplit = new List<HalfEdge2D[]>();
            var stack = new Stack<HalfEdge2D>();
            stack.Push(monotonePolygon[0]);
            stack.Push(monotonePolygon[1]);
            // The bottom vertex is left out of the loop and joined to the rest of the stack
            // afterwards.
            for (int i = 2; i < monotonePolygon.Count - 1; i++)
            {
                CheckChain(monotonePolygon[i]);

                // Opposite chain: the vertex sees every stacked vertex, so it gets a diagonal to
                // each of them except the bottom one.
                if (monotonePolygon[i].Touched != stack.Peek().Touched)
                {
                    while (stack.Count > 1)
                    {
                        pairsToSplit.Add(new HalfEdge2D[] { monotonePolygon[i], stack.Pop() });
                    }
                    // The bottom stacked vertex is already joined to this vertex by a polygon
                    // edge, so it is popped without a diagonal.
                    stack.Pop();
                    // The previous vertex and the current one start the new stack.
                    stack.Push(monotonePolygon[i - 1]);
                    stack.Push(monotonePolygon[i]);
                }
                else
                {
                    HalfEdge2D last = stack.Pop();
                    bool previouslyConnected = true;
                    while (previouslyConnected && stack.Count > 0)
                    {
                        previouslyConnected = false;
                        // Same chain: keep popping while the diagonal to the next stacked vertex
                        // lies inside the polygon.
                        double angle = GetAngle(monotonePolygon[i].Origin, last.Origin, stack.Peek().Origin);
                        // A zero angle means the three points are collinear. No diagonal is added
                        // and the loop ends.
                        if (angle != 0)
                        {
                            // Which side counts as inside depends on the chain. The START_VERTEX
                            // chain accepts angles up to π, the SPLIT_VERTEX chain angles above π.
                            if ((angle <= Math.PI && monotonePolygon[i].Touched == VertexType.START_VERTEX) ||
                               (angle > Math.PI && monotonePolygon[i].Touched == VertexType.SPLIT_VERTEX))
                            {
                                last = stack.Pop();
                                pairsToSplit.Add(new HalfEdge2D[] { monotonePolygon[i], last });
                                previouslyConnected = true;
                            }
                        }
                    }
                    stack.Push(last);
                    stack.Push(monotonePolygon[i]);
                }
            }
            // The stack top is a polygon neighbour of the bottom vertex, so it gets no diagonal.
            // The bottom stacked vertex stays as well.
            stack.Pop();
            while (stack.Count > 1)
            {
                pairsToSplit.Add(new HalfEdge2D[] { monotonePolygon[monotonePolygon.Count - 1], stack.Pop() });
            }

            // Diagonals are inserted only after the scan, so the scan walks the unchanged ring.
            foreach (var item in pairsToSplit)
            {
                InsertDiagonal(item[0], item[1], monotonePolygon);
            }
        }

        /// <summary>
        /// Fix a polygon to y-monotone form.
        /// </summary>
        /// <param name="p">Main polygon</param>
        /// <param name="holes">Holes of the polygon</param>
        /// <returns>Y-Monotone polygon</returns>
        System.Collections.Generic.List<HalfEdge2D> MakeMonotone(System.Collections.Generic.List<Double2> p, List<List<Double2>> holes)
        {
            // One counter runs across the outer ring and all holes, so every input point gets a
            // unique Index.
            int index = 0;
            List<HalfEdge2D> edgePolygon = new List<HalfEdge2D>();

            //Construct a poly-line from the polygon p
            AddPolygon(edgePolygon, p, ref index, true);

            //Construct a poly-line from the holes
            if (holes != null)
            {
                // Holes may be null, and then only the outer ring is meshed.
                for (int i = 0; i < holes.Count; i++)
                {
                    AddPolygon(edgePolygon, holes[i], ref index, false);
                }
            }

            // Classification reads the Prev and Next links, so it must run after all rings are
            // built.
            ClasifyVertices(edgePolygon);

            // Vertices are handled from top to bottom. Each handler expects the edges above the
            // current vertex to be in T already.
            edgePolygon.Sort(CompareSweep);
            // T holds the edges the sweep line crosses. D collects the pairs of vertices to join.
            System.Collections.Generic.List<HalfEdge2D> T = new System.Collections.Generic.List<HalfEdge2D>(); //node
            System.Collections.Generic.List<HalfEdge2D[]> D = new System.Collections.Generic.List<HalfEdge2D[]>(); //helpers
            try
            {
                for (int i = 0; i < edgePolygon.Count; i++)
                {
                    var edge = edgePolygon[i];
                    switch (edge.Touched)
                    {
                        case VertexType.START_VERTEX:
                            HandleStartVertex(edge, T, D);
                            break;
                        case VertexType.END_VERTEX:
                            HandleEndVertex(edge, T, D);
                            break;
                        case VertexType.SPLIT_VERTEX:
                            HandleSplitVertex(edge, T, D);
                            break;
                        case VertexType.MERGE_VERTEX:
                            HandleMergeVertex(edge, T, D);
                            break;
                        case VertexType.REGULAR_VERTEX:
                            HandleRegularVertex(edge, T, D);
                            break;
                    }
                }

                // Inserted after the sweep, so the Prev links the handlers read still belong to
                // the original rings.
                foreach (var item in D)
                {
                    InsertDiagonal(item[0], item[1], edgePolygon);
                }
                // Sorted again because each diagonal appends two new half edges at the end of the
                // list.
                edgePolygon.Sort(CompareSweep);
            }
            catch (Exception)
            {
                // The input is dumped, then the same exception is rethrown with its stack kept.
                DumpPolygon(p, holes, true);
                throw;
            }
            return edgePolygon;
        }



        private void HandleStartVertex(HalfEdge2D edge, List<HalfEdge2D> T, List<HalfEdge2D[]> D)
        {
            // A new edge starts with its own upper vertex as helper.
            T.Add(edge);
            edge.Helper = edge;
        }

        private void HandleEndVertex(HalfEdge2D edge, List<HalfEdge2D> T, List<HalfEdge2D[]> D)
        {
            // edge.Prev is the edge ending here. If its helper is a merge vertex, that vertex must
            // be joined before the edge leaves T.
            var edge2 = edge.Prev.Helper;
            if (edge2.Touched == VertexType.MERGE_VERTEX)
            {
                D.Add(new HalfEdge2D[] { edge, edge2 });
            }
            T.Remove(edge.Prev);
        }

        private void HandleSplitVertex(HalfEdge2D edge, List<HalfEdge2D> T, List<HalfEdge2D[]> D)
        {
            // The split vertex is joined to the helper of the edge directly left of it, which cuts
            // the polygon at the split.
            var edge2 = DirectlyLeftOf(T, edge.Origin);
            // With no edge to the left, no diagonal is made and this vertex's edge is not added to
            // T.
            if (edge2 != null)
            {
                D.Add(new HalfEdge2D[] { edge, edge2.Helper });
                edge2.Helper = edge;
                T.Add(edge);
                edge.Helper = edge;
            }
        }

        private void HandleMergeVertex(HalfEdge2D edge, List<HalfEdge2D> T, List<HalfEdge2D[]> D)
        {
            var edge2 = edge.Prev.Helper;
            if (edge2.Touched == VertexType.MERGE_VERTEX)
            {
                D.Add(new HalfEdge2D[] { edge, edge2 });
            }
            T.Remove(edge.Prev);
            // The edge to the left takes the merge vertex as helper, so the next vertex below it
            // is joined to the merge vertex.
            HalfEdge2D edge3 = DirectlyLeftOf(T, edge.Origin);
            if (edge3.Helper.Touched == VertexType.MERGE_VERTEX)
            {
                D.Add(new HalfEdge2D[] { edge, edge3.Helper });
            }
            edge3.Helper = edge;
        }

        private void HandleRegularVertex(HalfEdge2D edge, List<HalfEdge2D> T, List<HalfEdge2D[]> D)
        {
            // Interior on the right: the edge above ends here and the next edge takes its place in
            // T.
            if (LeftOfInterior(edge))
            {
                var edge2 = edge.Prev.Helper;
                if (VertexType.MERGE_VERTEX == edge2.Touched)
                {
                    D.Add(new HalfEdge2D[] { edge, edge2 });
                }
                T.Remove(edge.Prev);
                T.Add(edge);
                edge.Helper = edge;
            }
            else
            {
                // Interior on the left: only the helper of the edge left of this vertex changes.
                var edge2 = DirectlyLeftOf(T, edge.Origin);
                if (VertexType.MERGE_VERTEX == edge2.Helper.Touched)
                {
                    D.Add(new HalfEdge2D[] { edge, edge2.Helper });
                }
                edge2.Helper = edge;
            }
        }

        /// <summary>
        /// Add a polygon to the half edge list
        /// </summary>
        /// <param name="p">The half edge list</param>
        /// <param name="added">The polygon to add</param>
        /// <param name="isOuter">Indicate if this polygon is the outer part</param>
        void AddPolygon(System.Collections.Generic.List<HalfEdge2D> p, System.Collections.Generic.List<Double2> added, ref int index, bool isOuter)
        {
            System.Collections.Generic.List<HalfEdge2D> newAdd = new System.Collections.Generic.List<HalfEdge2D>();
            for (int i = 0; i < added.Count; i++)
            {
                // Index is assigned in input order before any reversal, so it always refers to the
                // caller's point.
                HalfEdge2D newEdge = new HalfEdge2D(added[i], index++);
                newAdd.Add(newEdge);
            }

            if (isOuter)
            {
                // Afterwards the outer ring has Area <= 0 and every hole has Area > 0. The vertex
                // classification relies on these signs.
                if (IsCounterClockWise(newAdd))
                {
                    // Records that the outer order was reversed, so the triangles can be flipped
                    // back at the end.
                    _outerCW = true;                    
                    newAdd = InvertPolygonOrder(newAdd);
                }
            }
            else
            {
                // Make sure holes are clockwise
                if (!IsCounterClockWise(newAdd))
                {
                    newAdd = InvertPolygonOrder(newAdd);
                }
            }

            // Links are built on the possibly reversed list, so Next follows the fixed winding.
            for (int i = 0; i < added.Count; i++)
            {
                HalfEdge2D current = newAdd[i];
                // Adding Count - 1 before the modulo keeps the index positive when i is 0.
                current.Prev = newAdd[(i + added.Count - 1) % added.Count];
                current.Next = newAdd[(i + 1) % added.Count];
            }
            // The rings are not linked to each other. Holes join the outer ring only through later
            // diagonals.
            p.AddRange(newAdd);
        }

        /// <summary>
        /// Classify all vertices of a polygon based on the edge type
        /// </summary>
        /// <param name="p">The unclassified polygon</param>
        void ClasifyVertices(System.Collections.Generic.List<HalfEdge2D> p)
        {
            for (int i = 0; i < p.Count; i++)
            {
                HalfEdge2D currentEdge = p[i];
                Double2 currentPoint = currentEdge.Origin;
                Double2 nextPoint = currentEdge.Next.Origin;
                Double2 prevPoint = currentEdge.Prev.Origin;

                Double2 dirToNext = nextPoint - currentPoint;
                Double2 dirToPrev = prevPoint - currentPoint;

                // Angle from the next edge round to the previous edge. Below π means a convex
                // corner of the ring as it is wound.
                double angle = PolarAngleComponenet(dirToPrev) - PolarAngleComponenet(dirToNext);


                // Brings the difference into 0..2π.
                if (angle < 0)
                    angle = Math.PI * 2 + angle;

                // The default is regular. Only local tops and bottoms change below, and the X
                // tie-break in Below leaves no two points level.
                currentEdge.Touched = VertexType.REGULAR_VERTEX;
                // Check to see if both neighbouring points are below the point.
                if (Below(prevPoint, currentPoint) && Below(nextPoint, currentPoint))
                {
                    // A convex top is a start vertex. A reflex top is a split vertex.
                    if (angle < Math.PI)
                    {
                        currentEdge.Touched = VertexType.START_VERTEX;
                    }
                    else
                    {
                        currentEdge.Touched = VertexType.SPLIT_VERTEX;
                    }
                }
                // Check to see if both neighbouring points are above the point.
                if (!Below(prevPoint, currentPoint) && !Below(nextPoint, currentPoint))
                {
                    // A convex bottom is an end vertex. A reflex bottom is a merge vertex.
                    if (angle < Math.PI)
                    {
                        currentEdge.Touched = VertexType.END_VERTEX;
                    }
                    else
                    {
                        currentEdge.Touched = VertexType.MERGE_VERTEX;
                    }
                }
            }
        }

        /// <summary>
        /// Finds the polar angle of a direction.
        /// </summary>
        /// <param name="vec">The direction to get the angle of</param>
        double PolarAngleComponenet(Double2 vec)
        {
            // Result is in 0..2π. (1,1) gives π/4, (1,-1) gives 7π/4 and (-1,0) gives π. A zero
            // vector falls through to 3π/2.
            if (vec.X > 0)
            {
                if (vec.Y >= 0)
                    return Math.Atan(vec.Y / vec.X);
                else
                    return Math.Atan(vec.Y / vec.X) + Math.PI * 2;
            }
            if (vec.X < 0)
                return Math.Atan(vec.Y / vec.X) + Math.PI;
            if (vec.Y > 0)
                return Math.PI * 0.5;
            return Math.PI * 1.5;
        }

        /// <summary>
        /// Extrudes the edges of a list of ordered half-edges to create a list of faces
        /// There should be no split or merge vertices, and they should all be clasified up to this point.
        /// </summary>
        /// <param name="halfEdgeMesh">The initial list of half edges in a half-edge mesh representation of a polygon._</param>
        /// <returns>List of polygon faces</returns>
        List<List<HalfEdge2D>> ExtrudePolygon(System.Collections.Generic.List<HalfEdge2D> halfEdgeMesh)
        {
            foreach (var item in halfEdgeMesh)
            {
                // Touched is reused as a visited flag. UNDEFINED means the half edge is not yet in
                // a face.
                item.Touched = VertexType.UNDEFINED;
            }

            List<List<HalfEdge2D>> result = new List<List<HalfEdge2D>>();
            foreach (var item in halfEdgeMesh)
            {
                // Twin links of earlier diagonals are cleared, so later InsertDiagonal calls only
                // see diagonals added after this point.
                item.Twin = null;
                if (item.Touched == VertexType.UNDEFINED)
                {
                    item.Touched = VertexType.START_VERTEX;
                    List<HalfEdge2D> face = new List<HalfEdge2D>();
                    face.Add(item);
                    HalfEdge2D temp = item;
                    // Follows Next until it is back at the start, so every half edge lands in
                    // exactly one face.
                    while (item != temp.Next)
                    {
                        temp = temp.Next;
                        temp.Touched = VertexType.START_VERTEX;
                        face.Add(temp);
                    }

                    // The area limit is absolute, in input units squared, so very small but valid
                    // faces are dropped as well.
                    if (face.Count > 2 && Math.Abs(Area(face)) > 0.00001)
                    {
                        result.Add(face);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Go down the chain checking the next and previous nodes.  If the previous vertex is the same chain, the it is also the same type.  If the vertex is not the first or last you can also update the previous typed vertex chain.
        /// </summary>
        /// <param name="v">The node to verify chain</param>
        void CheckChain(HalfEdge2D v)
        {
            // Only an unlabelled vertex takes a label. With both neighbours labelled, it takes the
            // label of the higher one.
            if (v.Touched == VertexType.REGULAR_VERTEX)
            {
                if (v.Next.Touched != VertexType.REGULAR_VERTEX && v.Prev.Touched != VertexType.REGULAR_VERTEX)
                {
                    if (Below(v.Next.Origin, v.Prev.Origin))
                    {
                        v.Touched = v.Prev.Touched;
                    }
                    else
                    {
                        v.Touched = v.Next.Touched;
                    }
                }
                else if (v.Next.Touched != VertexType.REGULAR_VERTEX)
                {
                    v.Touched = v.Next.Touched;
                }
                else if (v.Prev.Touched != VertexType.REGULAR_VERTEX)
                {
                    v.Touched = v.Prev.Touched;
                }
            }
        }

        /// <summary>
        /// Connect two edges in a polygon and ensure to add the new diagonal to the polygon.
        /// </summary>
        /// <param name="dia1">First half edge to connect</param>
        /// <param name="dia2">Second half edge to connect</param>
        /// <param name="D">List of diagonals</param>
        void InsertDiagonal(HalfEdge2D dia1, HalfEdge2D dia2, List<HalfEdge2D> D)
        {
            // Several half edges can start at a vertex that already has diagonals. The one with
            // the smallest angle toward the other end is chosen, so the diagonal splits the right
            // face.
            var vertexdia1Edges = FindAllVertexEdges(dia1);
            var vertexdia2Edges = FindAllVertexEdges(dia2);

            if (vertexdia1Edges.Count != 1)
            {
                double smallestAngle = Math.PI * 2;
                foreach (var item in vertexdia1Edges)
                {
                    double angle = GetAngle(dia1.Origin, item.Next.Origin, dia2.Origin);
                    if (angle < smallestAngle)
                    {
                        dia1 = item;
                        smallestAngle = angle;
                    }
                }
            }

            if (vertexdia2Edges.Count != 1)
            {
                double smallestAngle = Math.PI * 2;
                foreach (var item in vertexdia2Edges)
                {
                    double angle = GetAngle(dia2.Origin, item.Next.Origin, dia1.Origin);
                    if (angle < smallestAngle)
                    {
                        dia2 = item;
                        smallestAngle = angle;
                    }
                }
            }

            // The diagonal is two new half edges, e1 from dia1 to dia2 and e2 back. Both keep the
            // original Index.
            HalfEdge2D e1 = new HalfEdge2D(dia1.Origin, dia1.Index);
            e1.Prev = dia1.Prev;
            e1.Next = dia2;

            HalfEdge2D e2 = new HalfEdge2D(dia2.Origin, dia2.Index);
            e2.Prev = dia2.Prev;
            e2.Next = dia1;

            e1.Twin = e2;
            e2.Twin = e1;

            // Each old Prev is read to relink before it is replaced, so reordering these lines
            // links the wrong edges.
            dia2.Prev.Next = e2;
            dia2.Prev = e1;

            dia1.Prev.Next = e1;
            dia1.Prev = e2;


            // The new half edges go into the list passed in. Callers sort it again or walk it
            // again.
            D.Add(e1);
            D.Add(e2);
        }


        /// <summary>
        /// Find all edges that is in the same point
        /// </summary>
        /// <param name="vertexEdge">The edge to find the others around the point of</param>
        /// <returns>List of all half edges</returns>
        List<HalfEdge2D> FindAllVertexEdges(HalfEdge2D vertexEdge)
        {
            List<HalfEdge2D> thisPoly = new List<HalfEdge2D>() { vertexEdge };
            HalfEdge2D current = vertexEdge;

            // Circles the vertex through Prev.Twin and stops at a missing twin or when back at the
            // start.
            while ((current.Prev != null) && (current.Prev.Twin != null) && current.Prev.Twin != vertexEdge)
            {
                current = current.Prev.Twin;
                thisPoly.Add(current);
            }

            // No full circle was made, so the remaining edges are found by walking the other way
            // through Twin.Next.
            if (current.Prev.Twin != vertexEdge)
            {
                current = vertexEdge;
                while ((current.Twin != null) &&
                    (current.Twin.Next != null) &&
                    current.Twin.Next != vertexEdge)
                {
                    current = current.Twin.Next;
                    thisPoly.Add(current);
                }
            }
            return thisPoly;
        }

        /// <summary>
        /// Find the edge in which segment is just left side of p on the same height
        /// </summary>
        /// <param name="T">An unsorted segment list with the same height as p</param>
        /// <param name="p">The point to find just left of</param>
        /// <returns>The half edge just left of p</returns>
        HalfEdge2D DirectlyLeftOf(System.Collections.Generic.List<HalfEdge2D> T, Double2 p)
        {
            double dist = double.MaxValue;
            HalfEdge2D result = null;

            for (int i = 0; i < T.Count; i++)
            {
                Double2 edge0 = T[i].Origin;
                Double2 edge1 = T[i].Next.Origin;
                // Only edges whose ends lie on both sides of p's height, in sweep order, are
                // considered.
                if (Below(p, edge0) && !Below(p, edge1) ||
                ((Below(p, edge1) && !Below(p, edge0))))
                {
                    Double2 ldir = edge1 - edge0;
                    // v places p's height along the edge: 0 at edge0 and 1 at edge1.
                    double v = (p.Y - edge0.Y) / (ldir.Y);
                    Double2 positionOnLine = edge0 + ldir * v;
                    // Edges right of p are skipped. The nearest one in x wins, and null is
                    // returned when none lies left of p.
                    if (positionOnLine.X <= p.X)
                    {
                        double distance = p.X - positionOnLine.X;
                        if (distance < dist)
                        {
                            dist = distance;
                            result = T[i];
                        }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Check to see if the half edge is to the left of the interior of the polygon
        /// </summary>
        /// <param name="edge">The edge to check</param>
        /// <returns>True if it is on the left side of the polgon</returns>
        bool LeftOfInterior(HalfEdge2D edge)
        {
            Double2 pointOfEdgeStart = edge.Origin;
            Double2 pointBefore = edge.Prev.Origin;
            // The previous point is higher, or level and to the left, so the ring runs downward
            // here. With the fixed winding the interior then lies to the right.
            if (pointBefore.Y > pointOfEdgeStart.Y)
            {
                return true;
            }
            if (pointBefore.Y == pointOfEdgeStart.Y && pointBefore.X < pointOfEdgeStart.X)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Rewind a clockwise polygon into a counter-clockwise polygon
        /// </summary>
        /// <param name="polygon">The polygon to rewind</param>
        /// <returns>The new counter-clockwise polygon</returns>
        List<HalfEdge2D> InvertPolygonOrder(List<HalfEdge2D> polygon)
        {
            List<HalfEdge2D> result = new List<HalfEdge2D>();
            for (int i = polygon.Count - 1; i >= 0; --i)
            {
                result.Add(polygon[i]);
            }
            return result;
        }

        /// <summary>
        /// Rewind a clockwise polygon into a counter-clockwise polygon
        /// </summary>
        /// <param name="polygon">The polygon to rewind</param>
        /// <returns>The new counter-clockwise polygon</returns>
        List<Double2> InvertPolygonOrder(List<Double2> polygon)
        {
            List<Double2> result = new List<Double2>();
            for (int i = polygon.Count - 1; i >= 0; --i)
            {
                result.Add(polygon[i]);
            }
            return result;
        }


        /// <summary>
        /// Check if a polygon is counter-clocwise
        /// </summary>
        /// <param name="p">The polygon to check</param>
        /// <returns>True if the polygon is counter clockwise oriented</returns>
        bool IsCounterClockWise(List<HalfEdge2D> p)
        {
            // Only a positive Area counts. A ring with zero area returns false.
            if (Area(p) > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Calculate the area of a polygon
        /// </summary>
        /// <param name="p">The polygon to calculate area of</param>
        /// <returns>The area of the polygon</returns>
        double Area(List<HalfEdge2D> p)
        {
            double A = 0;
            for (int q = 0; q < p.Count; ++q)
            {
                // This sum is the negative of the usual shoelace formula. The unit square
                // (0,0),(1,0),(1,1),(0,1) gives -1.
                A += p[(q + 1) % p.Count].X * p[q].Y - p[q].X * p[(q + 1) % p.Count].Y;
            }
            return .5 * A;
        }

        /// <summary>
        /// Check if a polygon is counter-clocwise
        /// </summary>
        /// <param name="p">The polygon to check</param>
        /// <returns>True if the polygon is counter clockwise oriented</returns>
        bool IsCounterClockWise(List<Double2> p)
        {
            if (Area(p) > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Calculate the area of a polygon
        /// </summary>
        /// <param name="p">The polygon to calculate area of</param>
        /// <returns>The area of the polygon</returns>
        double Area(List<Double2> p)
        {
            double A = 0;
            for (int q = 0; q < p.Count; ++q)
            {
                // Same sign as the half edge overload, so the unit square in that order gives -1.
                A += p[(q + 1) % p.Count].X * p[q].Y - p[q].X * p[(q + 1) % p.Count].Y;
            }
            return .5 * A;
        }

        /// <summary>
        /// Calculate the angle from vector ("edge0", "edge1") to vector ("edge0", "edge2")
        /// </summary>
        /// <param name="edge0">Common reference point</param>
        /// <param name="edge1">First point</param>
        /// <param name="edge2">Second point</param>
        /// <returns>angle in radians</returns>
        double GetAngle(Double2 edge0, Double2 edge1, Double2 edge2)
        {
            // If edge1 or edge2 equals edge0, normalizing gives NaN and the angle is NaN.
            Double2 dirEdge12 = Double2.Normalize(edge2 - edge0);
            Double2 dirEdge01 = Double2.Normalize(edge1 - edge0);

            double cross = Double2.Cross(dirEdge12, dirEdge01);
            // Acos gives 0..π, and a positive cross flips it to 2π minus that. About the origin,
            // edge1 (1,0) and edge2 (0,1) give π/2, and swapping them gives 3π/2.
            double angle = Math.Acos(Double2.Dot(dirEdge12, dirEdge01));
            if (cross > 0)
                angle = Math.PI * 2.0 - angle;
            return angle;
        }


        /// <summary>
        /// Find a point below a second point, either y is lower or y is equal and x is higher
        /// </summary>
        /// <param name="p1">Given point</param>
        /// <param name="p2">Compare point</param>
        /// <returns></returns>
        bool Below(Double2 p1, Double2 p2)
        {
            // Ties in Y are broken by X, so distinct points are never level. In CompareSweep a
            // point sorts after every point it is Below.
            return p1.Y < p2.Y || p1.Y == p2.Y && p1.X > p2.X;
        }


    }
}
