/*
 * Pairs an integer position with two ints; the constructor stores index in U and level in V.
 */
using System;
using Microsoft.Xna.Framework.Graphics;

#region vertex components
public struct Placement
{
    public IntVector3 Position;
    public int U;
    public int V;
    public Placement(IntVector3 position, int index, int level)
    {
        this.Position = position;
        this.U = index;
        this.V = level;
    }
}
#endregion
