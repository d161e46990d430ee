/*
 * Holds four public floats, X, Y, Z and W, which the constructor sets in argument order.
 */
using Microsoft.Xna.Framework.Graphics;

public struct Bounds4
{
    public float X;
    public float Y;
    public float Z;
    public float W;
    public Bounds4(float x,float y,float z, float w)
    {
        this.X = x;
        this.Y = y;
        this.Z = z;
        this.W = w;
    }
}
