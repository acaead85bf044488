/*
 * Holds the mesh data of one rendered group: filled faces, lines, textured quads and a depth-color
 * table. FaceMesh stores either shared positions with triangle indices or an expanded triangle
 * list, with a per-vertex index into the color table. AddMeshToList splits large face meshes on
 * background tasks. It reserves an output slot and updates shared bounds under locks, so the
 * results keep their call order.
 */
using RalsaRo.Geometry2D;
using RalsaRo.Geometry3D;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace RalsaRo.DWG.DC2
{
    public class MeshGroup
    {
        internal List<FaceMesh> FaceMeshes = new List<FaceMesh>();
        internal List<LineMesh> LineMeshes = new List<LineMesh>();
        internal List<TextureMesh> TextureMeshes = new List<TextureMesh>();
        internal List<DepthColor> DepthColorTable = new List<DepthColor>();

        /// <summary>
        /// The lists passed in replace the empty ones created by the field initializers; they are
        /// stored, not copied.
        /// </summary>
        public MeshGroup(List<FaceMesh> faceMeshes, List<LineMesh> lineMeshes, List<TextureMesh> textureMeshes, List<DepthColor> depthColorTable)
        {
            FaceMeshes = faceMeshes;
            LineMeshes = lineMeshes;
            TextureMeshes = textureMeshes;
            DepthColorTable = depthColorTable;
        }
    }

    public class TextureMesh
    {
        public byte[] TextureData;
        public Float3[] Positions;
        public int[] Indices;
        public Float2[] TexCoords;
        public AABS Aabs;
        public bool UsesAlpha; 
    }

    public class FaceMesh
    {
        public Float2[] Positions;
        public int[] Indices;
        public uint[] TableIndices;

        internal AABS Aabs;
        internal int QuadVertexCount;


        public FaceMesh(List<Float2> positions, List<uint> tableIndices, int[] indices, bool indexed, AABS aabs, int quadVertexCount)
        {
            Init(positions, tableIndices, indices, indexed, aabs, quadVertexCount);
        }

        public FaceMesh(List<Float2> positions, List<uint> tableIndices, List<int> indices, bool indexed, AABS aabs, int quadVertexCount)
        {
            Init(positions, tableIndices, indices.ToArray(), indexed, aabs, quadVertexCount);
        }


        /// <summary>
        /// When indexed, the arrays are kept as given. Otherwise each index is expanded, so
        /// Positions and TableIndices have one entry per triangle vertex and Indices stays null.
        /// </summary>
        private void Init(List<Float2> positions, List<uint> tableIndices, int[] indices, bool indexed, AABS aabs, int quadVertexCount)
        {
            if (indexed)
            {
                Positions = positions.ToArray();
                Indices = indices;
                TableIndices = tableIndices.ToArray();
            }
            else
            {
                // Example: positions [A, B, C, D] and indices [0, 1, 2, 2, 3, 0] give six
                // positions, A B C C D A, with their table indices copied in the same order.
                Positions = new Float2[indices.Length];
                TableIndices = new uint[indices.Length];

                for (int i = 0; i < indices.Length; i++)
                {
                    Positions[i] = positions[indices[i]];
                    TableIndices[i] = tableIndices[indices[i]];
                }
            }
            Aabs = aabs;
            QuadVertexCount = quadVertexCount;
        }

        /// <summary>
        /// The lists are captured by the task, not copied, so the caller must not change them
        /// before the task ends. Until the caller waits on the tasks, the reserved slot holds an
        /// empty list.
        /// </summary>
        internal static void AddMeshToList(
            List<List<FaceMesh>> listOfSplitMeshes,
            List<Float2> positions,
            List<uint> tableIndices,
            List<int> indices,
            List<int> startIndicesOfQuads,
            int maxSize,
            AABS Aabs,
            List<Task> tasks
            )
        {

            int idx;
            // The slot index is taken under the lock, so the output order follows the call order
            // even though the tasks finish in any order.
            lock (listOfSplitMeshes)
            {
                idx = listOfSplitMeshes.Count;
                listOfSplitMeshes.Add(new List<FaceMesh>());
            }
            tasks.Add(Task.Run(() =>
            {
                AABS currentAABS = new AABS();
                foreach (Float2 p in positions)
                {
                    currentAABS.Update(p.X, p.Y);
                }
                // Several tasks merge into the same shared bounds, so the update is locked on that
                // object.
                lock (Aabs)
                {
                    Aabs.Update(currentAABS);
                }
                List<FaceMesh> list = new List<FaceMesh>();

                MeshSplitter splitter = new MeshSplitter(positions, tableIndices);
                list = splitter.DecomposeFaceMesh(indices, maxSize, startIndicesOfQuads);

                // Writing into the reserved slot replaces the placeholder list. The lock keeps
                // this write apart from concurrent Adds by other callers.
                lock (listOfSplitMeshes)
                {
                    listOfSplitMeshes[idx] = list;
                }
            }));
        }
    }
}
