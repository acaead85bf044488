namespace RalsaRo.Geometry2D
{
    using System;    
    /// <summary>
    /// Half edge class that contains the pointer and vertex for a half edge mesh.
    /// </summary>
    class HalfEdge2D
    {
        /// <summary>
        /// Index of the vertex in the half edge representation
        /// </summary>
        int _index;

        /// <summary>
        /// 2D position in the vertex
        /// </summary>
        public Double2 Origin;

        /// <summary>
        /// Previous half edge
        /// </summary>
        public HalfEdge2D Prev;

        /// <summary>
        /// Next half edge
        /// </summary>
        public HalfEdge2D Next;

        /// <summary>
        /// Twin for tracing the face
        /// </summary>
        public HalfEdge2D Twin;

        /// <summary>
        /// Gets the index of the haldedge
        /// </summary>
        public int Index
        {
            get
            {
                return _index;
            }
        }

        /// <summary>
        /// Used for finding the correct face
        /// </summary>
        public VertexType Touched;

        /// <summary>
        /// For tracing
        /// </summary>
        public HalfEdge2D Helper;

        /// <summary>
        /// Gets the x value.
        /// </summary>
        public double X
        {
            get { return Origin.X; }
        }

        /// <summary>
        /// Gets the y value.
        /// </summary>
        public double Y
        {
            get { return Origin.Y; }
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="HalfEdge2D"/> class.
        /// </summary>
        /// <param name="origin">Origin position for the vertex of the half edge</param>
        /// <param name="index">Index of the half edge</param>
        public HalfEdge2D(Double2 origin, int index)
        {
            // index is the position of the point in the input. Half edges copied for diagonals
            // reuse it, so several half edges can share one Index.
            _index = index;
            Origin = origin;
            // Links stay null until the mesher wires Prev and Next, which it does after fixing the
            // winding of the ring.
            Prev = null;
            Next = null;
            Twin = null;
            // Touched starts as REGULAR_VERTEX. Each mesher pass overwrites it with its own
            // meaning.
            Touched = VertexType.REGULAR_VERTEX;
            Helper = null;
        }
    }
}
