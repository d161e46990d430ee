/*
 * Plain mesh data holders: face sets pair vertex and normal references with triangle indices, part
 * links carry a name with position and normal references, and a vertex array sits beside an XNA
 * vertex buffer.
 */
using System.Windows.Forms;
using Microsoft.Xna.Framework;

namespace Blockscape
{
    public sealed class FaceSet
    {
        public Reference VertexRef;
        public Reference NormalRef;
        public int TriangleCount;
        public int[] Indices;
    }

    public sealed class PartLink
    {
        public string Id;
        public Reference PositionRef;
        public Reference NormalRef;

        /// <summary>
        /// Only the id is set here; PositionRef and NormalRef stay null until assigned.
        /// </summary>
        public PartLink(string name)
        {
            this.Id = name;
        }
    }

    sealed class EntryHolder
    {
        private SingleVector3 vector;

        public EntryHolder()
        {
        }
    }

    public sealed class MeshBuffer
    {
        public FloatOctet[] Vertices;
        /// <summary>
        /// Neither this field nor Vertices is filled or kept in step by this class.
        /// </summary>
        public Microsoft.Xna.Framework.Graphics.VertexBuffer Buffer;
    }
}
