/*
 * An integer origin paired with a public list of ByteColor3 colors that starts empty.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;

public sealed class TintedGroup
{
    public IntVector3 Origin;
    public List<ByteColor3> Colors = new List<ByteColor3>();

    public TintedGroup(IntVector3 origin)
    {
        this.Origin = origin;
    }
}
