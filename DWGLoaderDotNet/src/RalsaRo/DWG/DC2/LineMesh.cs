/*
 * Splits 2D line meshes and triangle/quad meshes into pieces whose index count stays within a
 * limit, and renumbers each piece's vertices so its positions and colour-table indices are local
 * to it. AddMeshToList reserves an ordered output slot and hands the work to a background task,
 * which grows a shared bounding box and calls MeshSplitter.DecomposeLineMesh for oversized input.
 * DecomposeLineMesh and DecomposeFaceMesh both call SplitMeshes, which drives a work queue of Mesh
 * pieces cut by Mesh.SplitByAxis until each piece fits. Output order does not depend on which task
 * finishes first, because slots are pre-reserved and pieces are sorted by the path of cuts that
 * produced them.
 */
#region usings

using System;
using System.Collections.Generic;
using System.Linq;

using RalsaRo.Geometry2D;
using System.Threading.Tasks;
using System.Threading;

#endregion

namespace RalsaRo.DWG.DC2 {
    /// <summary>
    /// Line geometry with one colour-table index per vertex; the splitter treats each consecutive
    /// pair of positions as one segment.
    /// </summary>
    public class LineMesh {
        public Float2[]     Positions;
        public UInt32[]     TableIndices;       //indicies into colour table.
        /// <summary>
        /// Bounding box of the positions; AddMeshToList sets it from the positions themselves when
        /// the mesh is not split.
        /// </summary>
        public AABS         Aabs;


        /// <param name="aabs">bounding box of the volume</param>
        public LineMesh( Float2[] positions, UInt32[] tableIndices, AABS aabs ) {

            // The arrays are stored by reference, so later changes to them by the caller show
            // through.
            Positions   = positions;
            TableIndices= tableIndices;
	        Aabs        = aabs;
        }

        public LineMesh( List<Float2> positions, List<UInt32> tableIndices, AABS aabs ) {

            // ToArray copies the lists, so the mesh does not change if the caller later edits
            // them.
            Positions = positions.ToArray();
            TableIndices = tableIndices.ToArray();
            Aabs = aabs;
        }

        /// <param name="Aabs">AABS for bounding box for the volume, accumulated.</param>
        internal static void AddMeshToList( List<List<LineMesh>> listOfSplitMeshes, List<Float2> positions, List<UInt32> tableIndices, int maxSize, AABS Aabs, List<Task> tasks ) {

            // Adds one slot to listOfSplitMeshes now and fills it later from a task. The task
            // reads positions and tableIndices after this method returns, so both must stay
            // unchanged until the task added to tasks has finished, and the slot only holds its
            // pieces from then on.
            int idx = 0;
            lock( listOfSplitMeshes ) {
                //pre-add output slot since we want it to remain in the proper order.
                idx = listOfSplitMeshes.Count;
                // The slot is taken under the lock, so concurrent callers each get a distinct idx
                // in call order.
                listOfSplitMeshes.Add( new List<LineMesh>() );
            }

            // The task is only added to tasks, not awaited; the caller has to wait on tasks before
            // reading listOfSplitMeshes or Aabs.
            tasks.Add( Task.Run( () => {

                AABS derivedAabs = new AABS();
                foreach( Float2 v in positions ) {
                    derivedAabs.Update( v.X, v.Y );
                }

                // Aabs is shared by every call that receives it, so each task merges its own box
                // into it under a lock on that object.
                lock( Aabs )        //about to write to output area
                    Aabs.Update( derivedAabs );



                List<LineMesh> splitMeshes = new List<LineMesh>();
                // Counts vertices against maxSize: with maxSize 1000, 1000 positions stay one mesh
                // and 1002 positions are split.
                if( positions.Count > maxSize ) {
                    MeshSplitter splitter = new MeshSplitter( positions, tableIndices );
                    splitMeshes = splitter.DecomposeLineMesh( maxSize );
                } else {
                    splitMeshes.Add( new LineMesh( positions, tableIndices, derivedAabs ) );
                }

                lock( listOfSplitMeshes ) {
                    // Replaces the placeholder list at the reserved index, keeping pieces in the
                    // order the meshes were added.
                    listOfSplitMeshes[idx] = splitMeshes; //write to output area
                }
            } ) );
        }

    }

    /// <summary>
    /// Holds the source positions and colour-table indices that every Mesh piece indexes into, and
    /// turns split pieces back into compact LineMesh or FaceMesh objects.
    /// </summary>
    internal class MeshSplitter {
        List<Float2> Positions;
        List<UInt32> TableIndices;

        internal MeshSplitter( List<Float2> positions, List<UInt32> tableIndices ) {
            Positions = positions;
            TableIndices = tableIndices;
        }

        /// <summary>
        /// Writes the quads' six indices to the front of indices, giving each source vertex a new
        /// number the first time it is seen and copying its position and table index. idxCounter is
        /// passed by ref so the triangle pass continues right after the quads.
        /// </summary>
        private void RemapQuadIndices( Mesh mesh, List<Float2> positions, List<UInt32> tableIndices, Int32[] indices, Dictionary<Int32,Int32> newIndices, ref Int32 idxCounter ) {
            foreach( Int32 startOfQuad in mesh.StartIndicesOfQuads ) {
                for( Int32 i = startOfQuad; i < startOfQuad+6; ++i ) {
                    Int32 idx;
                    if( !newIndices.TryGetValue( mesh.Indices[i], out idx ) ) {
                        idx = positions.Count;
                        newIndices.Add( mesh.Indices[i], idx );
                        positions.Add( Positions[mesh.Indices[i]] );
                        tableIndices.Add( TableIndices[mesh.Indices[i]] );
                    }
                    indices[idxCounter++] = idx;
                }
            }
        }

        /// <summary>
        /// Emits the triangles after the quads, reusing the vertex numbers in newIndices. Triangles
        /// are ordered so that ones touching already-numbered vertices come first, and each
        /// triangle is rotated to start near the previous triangle's last vertex.
        /// </summary>
        private void RemapTriangleIndices( Mesh mesh, List<Float2> positions, List<UInt32> tableIndices, Int32[] indices, Dictionary<Int32,Int32> newIndices, Int32 idxCounter ) {

            Int32 q = 0;    //avoid quads

            List<SortFace> metaTriangles = new List<SortFace>();
            for( Int32 i = 0; i < mesh.Indices.Count; i += 3 ) {
                // Quads take six indices, two steps of three, so adding 3 here plus the loop's own
                // 3 skips the whole quad; StartIndicesOfQuads must be ascending for q to track
                // them.
                if( q < mesh.StartIndicesOfQuads.Count && i == mesh.StartIndicesOfQuads[q] ) {
                    i += 3; //because of the quad's additional 3 vertices
                    ++q;
                    continue;
                }

                //try and keep triangle winding between each set, optimizing for caching vertices adjacent to the one used prior.
                //not always perfect, but much better than a random order like we had before

                Int32                 prevIdx = 100000000;
                // Sort key is the lowest new number among the triangle's vertices, or the old
                // index plus 10000000 if none is numbered yet. With quad vertices already numbered
                // 0–5, a triangle on new vertex 4 and old vertex 7 gets key 4, while one on
                // unnumbered vertices 2, 3 and 5 gets 10000002.
                for( Int32 k = i; k < i+3; ++k ) {

                    Int32 idx;
                    if( newIndices.TryGetValue( mesh.Indices[k], out idx ) ) {
                        prevIdx     = Math.Min( prevIdx, idx );
                    } else {
                        prevIdx     = Math.Min( prevIdx, mesh.Indices[k]+10000000 );
                    }
                }
                metaTriangles.Add( new SortFace() {
                    SortValue   = prevIdx,
                    FirstIndex  = i
                });
            }
            // Keys compare only the smallest vertex, so triangles with equal keys can come out in
            // either order.
            metaTriangles.Sort( (x,y) => x.SortValue.CompareTo( y.SortValue ) );

            Int32 prevIndex = 0;
            foreach( SortFace face in metaTriangles ) {
                for( Int32 i = face.FirstIndex; i < face.FirstIndex+3; ++i ) {

                    Int32 index;
                    // Numbers are handed out in the sorted order, so early triangles get low new
                    // indices.
                    if( !newIndices.TryGetValue( mesh.Indices[i], out index ) ) {
                        index = positions.Count;
                        newIndices.Add( mesh.Indices[i], index );
                        positions.Add( Positions[mesh.Indices[i]] );
                        tableIndices.Add( TableIndices[mesh.Indices[i]] );
                    }
                    indices[idxCounter++] = index;

                }
                //force winding to alternate
                while( true ) {
                    // Rotates the triangle until its first vertex is closest to prevIndex.
                    // Rotation keeps the cyclic order and so the facing; the closest vertex always
                    // passes the test, so at most two rotations happen. For prevIndex 5 and
                    // (9,4,6): distances 4,1,1 → (4,6,9), distances 1,1,4 → stop.
                    Int32 a = indices[idxCounter-3];
                    Int32 b = indices[idxCounter-2];
                    Int32 c = indices[idxCounter-1];

                    Int32 aOld = Math.Abs( a - prevIndex );
                    Int32 bOld = Math.Abs( b - prevIndex );
                    Int32 cOld = Math.Abs( c - prevIndex );

                    if( aOld <= bOld && aOld <= cOld )
                        break;

                    indices[idxCounter-3] = b;
                    indices[idxCounter-2] = c;
                    indices[idxCounter-1] = a;
                }

                // The next triangle is rotated against this triangle's last vertex.
                prevIndex = indices[idxCounter-1];
            }
        }

        /// <summary>
        /// Returns the number of distinct vertices used by quads; because quads are numbered first,
        /// these occupy positions 0 up to that count.
        /// </summary>
        private Int32 RemapIndices( Mesh mesh, List<Float2> positions, List<UInt32> tableIndices, Int32[] indices ) {

            Dictionary<Int32, Int32> newIndices = new Dictionary<Int32, Int32>();

            Int32 idxCounter = 0;
            if( mesh.StartIndicesOfQuads.Count > 0 ) {
                RemapQuadIndices( mesh, positions, tableIndices, indices, newIndices, ref idxCounter );
            }

            Int32 newQuads      = newIndices.Count;


            // newIndices still holds the quad numbering, so triangles that share quad vertices
            // reuse them instead of duplicating them.
            RemapTriangleIndices( mesh, positions, tableIndices, indices, newIndices, idxCounter );

            return newQuads;

        }

        private FaceMesh GetRemappedFaceMesh( Mesh mesh ) {

            //the sizes will be the exact sizes, so preallocating wont help much.
            List<Float2> positions = new List<Float2>();
            List<UInt32> tableIndices = new List<UInt32>();

            // Every source index is written once, so the remapped index array has exactly the
            // source length.
            Int32[] indices = new Int32[mesh.Indices.Count];

            Int32 quadCount = RemapIndices( mesh, positions, tableIndices, indices );

            // The value passed is the quad-vertex count from RemapIndices.
            return new FaceMesh( positions, tableIndices, indices, true, mesh.Aabs, quadCount );
        }

        /// <summary>
        /// Splits a triangle/quad mesh of allIndices into remapped FaceMesh pieces of at most
        /// maxSize indices. Small input skips splitting and becomes one remapped mesh.
        /// </summary>
        internal List<FaceMesh> DecomposeFaceMesh( List<Int32> allIndices, Int32 maxSize, List<Int32> startIndicesOfQuads ) {

            FaceMesh[] result = new FaceMesh[1];
            Mesh mesh = new Mesh( Positions, TableIndices, allIndices, startIndicesOfQuads );
            if( allIndices.Count <= maxSize ) {
                FaceMesh remapped = GetRemappedFaceMesh( mesh );
                result[0] = remapped;
            } else {
                // 3 indices per ordinary primitive; quads listed in startIndicesOfQuads count as
                // 6.
                List<Mesh> splitMeshes = SplitMeshes( mesh, maxSize, 3 );
                result = new FaceMesh[splitMeshes.Count];
                // Each piece is remapped independently and written to its own index, so the result
                // keeps SplitMeshes' order.
                Parallel.For( 0, splitMeshes.Count, i => {
                    Mesh m = splitMeshes[i];
                    FaceMesh remapped = GetRemappedFaceMesh( m );
                    lock( result ) {
                        result[i] = remapped;
                    }
                } );

            }
            return result.ToList();
        }


        /// <summary>
        /// Treats every position as used once, in order, and splits with 2 indices per primitive so
        /// segments are never cut apart. Positions.Count must be even for the pair walk in
        /// SplitByAxis to stay in range.
        /// </summary>
        internal List<LineMesh> DecomposeLineMesh( Int32 maxSize ) {

            List<Int32> all = new List<Int32>( Positions.Count );
            for( Int32 i = 0; i < Positions.Count; ++i ) {
                all.Add( i );
            }
            Mesh mesh = new Mesh( Positions, TableIndices, all, null );
            // No quads are passed, so every primitive is a pair.
            List<Mesh> splitMeshes = SplitMeshes( mesh, maxSize, 2 );
            LineMesh[] res = new LineMesh[splitMeshes.Count];
            Parallel.For( 0, splitMeshes.Count, i => {
                Mesh m = splitMeshes[i];

                Dictionary<Int32, Int32> newIndices = new Dictionary<Int32, Int32>();

                List<Float2> positions = new List<Float2>();
                List<UInt32> tableIndices = new List<UInt32>();

                // Positions are copied in the order of the piece's indices, so each segment's two
                // ends stay adjacent in the new LineMesh.
                for( Int32 j = 0; j < m.Indices.Count; ++j ) {
                    Int32 idx;
                    if( !newIndices.TryGetValue( m.Indices[j], out idx ) ) {
                        idx = positions.Count;
                        newIndices.Add( m.Indices[j], idx );
                        positions.Add( Positions[m.Indices[j]] );
                        tableIndices.Add( TableIndices[m.Indices[j]] );
                    }
                }
                LineMesh remapped = new LineMesh( positions, tableIndices, m.Aabs );
                lock( res ) {
                    res[i] = remapped;
                }
            } );

            return res.ToList();

        }



        /// <summary>
        /// Splits a mesh into smaller meshes divided along X or Y-axes,
        /// each consisting of at most 'maxSize' number of indices.
        /// Coarse cuts of the mesh are found from a grid of slices along the largest axis,
        /// falling back to halving when the slices do not separate the mesh.
        /// </summary>
        internal List<Mesh> SplitMeshes( Mesh startMesh, Int32 maxSize, Int32 verticesPerPrimitive ) {

            // Each finished piece is stored with a path string such as "_1_0", recording which
            // split and child index produced it.
            List<KeyValuePair<Mesh,String>> result = new List<KeyValuePair<Mesh,String>>();

            // The event is set while the queue may have work and reset once it is drained, so the
            // loop can sleep while tasks are still splitting.
            ManualResetEvent mre = new ManualResetEvent( true );
            Queue<KeyValuePair<Mesh, String>> meshQueue = new Queue<KeyValuePair<Mesh, String>>();
            meshQueue.Enqueue( new KeyValuePair<Mesh, String>( startMesh, "" ) );

            // Counts pieces that are queued or promised by a running task; the loop ends once it
            // reaches zero.
            Int32 pendingTasks = 1;
            // The loop thread alone dequeues and alone adds to result, so result needs no lock.
            while( Interlocked.CompareExchange( ref pendingTasks, 0, 0 ) > 0 ) {
                Interlocked.Add( ref pendingTasks, -1 );

                KeyValuePair<Mesh, String> kvp;
                lock( meshQueue ) {
                    kvp = meshQueue.Dequeue();
                    if( meshQueue.Count == 0 )
                        mre.Reset();
                }
                Mesh mesh           = kvp.Key;
                String triePath     = kvp.Value;

                // Empty pieces, such as a half left empty by the halving fallback, are dropped.
                if( mesh.Indices.Count > 0 ) {
                    if( mesh.Indices.Count <= maxSize ) {
                        result.Add( new KeyValuePair<Mesh, String>( mesh, triePath ) );
                    } else {
                        //SplitByAxis always produces at least two results; reserve those now, and add any extra once known.
                        Interlocked.Add( ref pendingTasks, 2 );
                        Task.Run( () => {
                            // Cuts across the wider axis; on a tie the Y axis is used.
                            Int32 ax        = mesh.Aabs.Size.X > mesh.Aabs.Size.Y  ? 0 : 1;         //sweep across the largest axis
                            // Large pieces are cut into coarser chunks: with maxSize 10000 and
                            // 160000 indices the target is 20000, and any chunk still above
                            // maxSize is split again later.
                            Int32 resSize   = Math.Max( maxSize, mesh.Indices.Count/8 );            //if we split in a lot of vertical slices, then we want them larger.
                            List<Mesh> splits   = mesh.SplitByAxis( ax, resSize, verticesPerPrimitive );
                            // Two children were already counted; extra ones are counted before
                            // they are enqueued, so pendingTasks never falls to zero while
                            // children are on their way.
                            if( splits.Count > 2 )
                                Interlocked.Add( ref pendingTasks, splits.Count - 2 );
                            lock( meshQueue ) {
                                for( Int32 i = 0; i < splits.Count; ++i )
                                    meshQueue.Enqueue( new KeyValuePair<Mesh, String>( splits[i], triePath + "_" + i ) );
                                mre.Set();
                            }
                        } );
                    }
                }
                Int32 mqc;
                lock( meshQueue ) {
                    mqc = meshQueue.Count;
                }

                // Waits only when nothing is queued but a task still owes children.
                if( mqc == 0 && Interlocked.CompareExchange( ref pendingTasks, 0, 0 ) > 0 )
                    mre.WaitOne();
            }
            mre.Dispose();

            // Sorting by path gives the same order regardless of which task finished first.
            return result.OrderBy( x => x.Value ).Select( x => x.Key ).ToList();
        }

        /// <summary>
        /// A subset of primitives given as indices into positions and table indices shared with the
        /// parent; splitting only builds new index lists.
        /// </summary>
        internal class Mesh {

            List<Float2>    Positions;

            List<UInt32>    TableIndices;

            /// <summary>
            /// Indices in primitive order: pairs for lines, triples for triangles, and six indices
            /// at each quad start.
            /// </summary>
            internal List<Int32>Indices;

            internal AABS   Aabs;

            /// <summary>
            /// If a mesh became large, we want to fix the position of the quads in 3d,
            /// but when we split the mesh itself the quads will shift around.
            /// this is a list of where the non-tri primtives' starting positions are, so they can be moved to the end of the non-tri faces, if necessary.
            /// </summary>
            internal List<Int32> StartIndicesOfQuads;

            /// <summary>
            /// Computes the bounding box from the vertices the indices use; a null quad list
            /// becomes an empty one.
            /// </summary>
            internal Mesh( List<Float2> positions, List<UInt32> tableIndices, List<Int32> indices, List<Int32> startIndicesOfQuads = null ) {
                Positions = positions;
                TableIndices = tableIndices;
                Indices = indices;
                Aabs = new AABS();
                this.StartIndicesOfQuads = startIndicesOfQuads ?? new List<Int32>();

                foreach( Int32 i in indices ) {
                    Aabs.Update( positions[i].X, positions[i].Y );
                }
            }

            /// <summary>
            /// Returns contiguous chunks of primitives ordered along axis (0 is X, 1 is Y), each
            /// near resultSize indices unless one bucket alone is larger.
            /// </summary>
            public List<Mesh> SplitByAxis( Int32 axis, Int32 resultSize, Int32 verticesPerPrimitive, Boolean switchAxisIfSkewed = true ) {

                // 100 equal-width buckets spanning the mesh's extent on the chosen axis.
                List<Mesh> grid = new List<Mesh>( 100 );
                for( Int32 i = 0; i < 100; ++i ) {
                    grid.Add( new Mesh( Positions, TableIndices, new List<Int32>() ) );
                }

                float min       = axis == 0 ? (float)Aabs.Min.X : (float)Aabs.Min.Y;
                float gridSize  =( axis == 0 ? (float)Aabs.Max.X : (float)Aabs.Max.Y)-min;

                Int32 q = 0;        //to keep track last quad we've seen.
                for( Int32 i = 0; i < Indices.Count; ) {
                    // A primitive goes to the bucket of its largest coordinate: with min 0 and
                    // width 50, a maximum of 25 gives bucket 50, and 50 gives 100, capped to 99. A
                    // width of 0 puts everything in bucket 0.
                    Boolean isQuad      = q < StartIndicesOfQuads.Count && i == StartIndicesOfQuads[q];
                    Int32 end           = isQuad ? i + 6 : i + verticesPerPrimitive;
                    float maxPointValue = min;

                    if( axis == 0 )
                        for( int j = i; j < end; ++j )
                            maxPointValue = Math.Max( maxPointValue, Positions[Indices[j]].X );
                    else
                        for( int j = i; j < end; ++j )
                            maxPointValue = Math.Max( maxPointValue, Positions[Indices[j]].Y );


                    //if gridsize is 0, then use element 0, otherwise normalize first and then cap it in case it passes into the 101st mesh due to rounding errors.
                    Mesh m = grid[gridSize == 0 ? 0 : Math.Min( grid.Count - 1, (Int32)(((maxPointValue - min) * 100) / gridSize) )];


                    if( isQuad ) {
                        // Quad starts are stored relative to the bucket's own index list.
                        m.StartIndicesOfQuads.Add( m.Indices.Count );
                        ++q;
                    }
                    for( Int32 j = i; j < end; ++j ) {
                        m.Aabs.Update( Positions[Indices[j]].X, Positions[Indices[j]].Y );
                        m.Indices.Add( Indices[j] );
                    }

                    i = end;
                }

                //now sort the meshes by lateral moves until resultSize>indices, creating chunks of roughly maxSize..maxSize+size
                List<Mesh> result = new List<Mesh>();
                // Merges neighbouring buckets while the sum stays within resultSize, then starts a
                // new chunk; an empty current chunk is never emitted.
                Mesh current = grid[0];
                foreach( Mesh next in grid.Skip( 1 ) ) {

                    if( current.Indices.Count + next.Indices.Count > resultSize ) {
                        if( current.Indices.Count > 0 )
                            result.Add( current );
                        current = next;
                    } else {
                        // Quad starts from the appended bucket shift by the indices already in
                        // current.
                        Int32 indexOffset = current.Indices.Count;
                        for( Int32 k = 0; k < next.StartIndicesOfQuads.Count; ++k )
                            current.StartIndicesOfQuads.Add( next.StartIndicesOfQuads[k] + indexOffset );

                        current.Indices.AddRange( next.Indices );
                        current.Aabs.Update( next.Aabs );
                    }
                }
                if( current.Indices.Count > 0 )
                    result.Add( current );


                // With fewer than two chunks, the other axis is tried once; the recursive call
                // passes false so it cannot switch back.
                if( result.Count < 2 & switchAxisIfSkewed ) {   //then swap direction, and split in half if that does not help either.
                    grid.Clear();
                    result.Clear();
                    // (axis + 1) & 1 turns 0 into 1 and 1 into 0.
                    result = SplitByAxis( ( axis + 1 ) & 1, resultSize, verticesPerPrimitive, false );
                    if( result.Count < 2 ) {
                        result.Clear();
                        Mesh m1 = new Mesh( Positions, TableIndices, new List<Int32>() );
                        Mesh m2 = new Mesh( Positions, TableIndices, new List<Int32>() );
                        // Last resort: split by index position. A primitive starting before half
                        // goes whole to m1, so m2 can be empty when one primitive spans the
                        // middle.
                        Int32 half = this.Indices.Count / 2;
                        q = 0;
                        for( Int32 i = 0; i < this.Indices.Count; ) {

                            Mesh m = i < half ? m1 : m2;

                            Boolean isQuad  = q < this.StartIndicesOfQuads.Count && i == this.StartIndicesOfQuads[q];
                            Int32 end       = isQuad ? i + 6: i+verticesPerPrimitive;
                            if( isQuad ) {
                                m.StartIndicesOfQuads.Add( m.Indices.Count );
                                ++q;
                            }
                            for( Int32 j = i; j < end; ++j ) {
                                m.Aabs.Update( Positions[Indices[j]].X, Positions[Indices[j]].Y );
                                m.Indices.Add( Indices[j] );
                            }
                            i = end;
                        }

                        result.Add( m1 );
                        result.Add( m2 );
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Sort key and the offset in mesh.Indices of the triangle's first index.
        /// </summary>
        private struct SortFace {
            public Int32    SortValue;
            public Int32    FirstIndex;
        }
    }
}
