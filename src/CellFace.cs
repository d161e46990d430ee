using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Three integer vertex positions with a float normal for one face.
/// </summary>
public struct CellFace
{
    public IntVector3 Vertex0;
    public IntVector3 Vertex1;
    public IntVector3 Vertex2;
    public SingleVector3 Normal;
}
