/*
 * Groups eight independent bytes, Part0 through Part7, into one value type that is copied as a
 * whole.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public struct PackedFlags
{
    public byte Part0;
    public byte Part1;
    public byte Part2;
    public byte Part3;
    public byte Part4;
    public byte Part5;
    public byte Part6;
    public byte Part7;
}
