/*
 * Holds render data for an item definition: a grid origin, a layer, an RGBA tint, a scale and a
 * vertex count. It also holds a vertex buffer and an array of tinted face vertices that this class
 * only stores.
 */
using Microsoft.Xna.Framework.Graphics;

public sealed class ChunkMesh : ItemDefinition
{
    public int OriginX;
    public int OriginY;
    public int Layer;
    public byte Red;
    public byte Green;
    public byte Blue;
    public byte Alpha;
    public float Scale = 1f;
    public int VertexCount;
    public VertexBuffer VertexBuffer;
    public TintedVertex[] Faces;

    /// <summary>
    /// The constructor always assigns Scale from its argument, which replaces the field's default
    /// of 1. base.Name is assigned again after the base constructor has received the same name.
    /// </summary>
    public ChunkMesh(int originX, int originY, string name, string label, int layer, byte red, byte green, byte blue, byte alpha, int vertexCount, float scale, int id) : base(name, label, id)
    {
        this.Scale = scale;
        this.Layer = layer;
        this.OriginX = originX;
        this.OriginY = originY;
        base.Name = name;
        this.Red = red;
        this.Green = green;
        this.Blue = blue;
        this.Alpha = alpha;
        this.VertexCount = vertexCount;
    }
}
