/*
 * Scales a fractional offset by the tile size into integer coordinates, truncating toward zero,
 * and keeps the given origin beside it. For example, 0.5 at tile size 16 gives 8.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;

public struct Vertex
{
    public IntVector3 ScaledSize;
    public IntVector3 Origin;

    public Vertex(int tileSize, SingleVector3 displayOffset, IntVector3 _uv)
    {
        this.ScaledSize.X = (int)((float)displayOffset.X * (float)tileSize);
        this.ScaledSize.Y = (int)((float)displayOffset.Y * (float)tileSize);
        this.ScaledSize.Z = (int)((float)displayOffset.Z * (float)tileSize);
        this.Origin = _uv;
    }
}
