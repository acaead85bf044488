// Stands in for the Tekla Structures Open API (Tekla.Structures.dll, Solid): faces, loops and their
// enumerators give back the geometry a solid was made with.
using System.Collections.Generic;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Solid
{
    public interface ISolid { }

    public class Face
    {
        private readonly Loop[] loops;

        // Stand-in: a face made of its loops, the outer one first, then the holes.
        public Face(params Loop[] loops)
        {
            this.loops = loops;
        }

        public LoopEnumerator GetLoopEnumerator() => new LoopEnumerator(loops);
    }

    public class Loop
    {
        private readonly Point[] vertices;

        // Stand-in: a loop made of its vertices in order.
        public Loop(params Point[] vertices)
        {
            this.vertices = vertices;
        }

        public VertexEnumerator GetVertexEnumerator() => new VertexEnumerator(vertices);
    }

    public class FaceEnumerator : ItemEnumerator<Face>
    {
        internal FaceEnumerator(IEnumerable<Face> faces) : base(faces) { }
    }

    public class LoopEnumerator : ItemEnumerator<Loop>
    {
        internal LoopEnumerator(IEnumerable<Loop> loops) : base(loops) { }
    }

    public class VertexEnumerator : ItemEnumerator<Point>
    {
        internal VertexEnumerator(IEnumerable<Point> points) : base(points) { }
    }
}
