using System.Windows.Forms;
using Microsoft.Xna.Framework;

namespace Blockscape
{
    public sealed class FaceSet
    {
        public Reference Primary;
        public Reference Secondary;
        public int Size;
        public int[] Indices;
    }

    public sealed class PartLink
    {
        public string Name;
        public Reference Prev;
        public Reference Next;

        /// <summary>
        /// Only the name is set here; Prev and Next stay null until assigned.
        /// </summary>
        public PartLink(string name)
        {
            this.Name = name;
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
        /// <summary>
        /// Both fields start null until a caller assigns them.
        /// </summary>
        public FloatOctet[] Parts;
        public Microsoft.Xna.Framework.Graphics.VertexBuffer Vertices;
    }
}
