/*
 * Holds three color bytes in a class. The fields are declared in the order G, R, B, but the
 * constructor assigns each by name from r, g and b.
 */
using Microsoft.Xna.Framework.Graphics;

public sealed class ByteColor3
{
    public byte G;
    public byte R;
    public byte B;
    public ByteColor3(byte r,byte g,byte b)
    {
        this.R = r;
        this.G = g;
        this.B = b;
    }
}
