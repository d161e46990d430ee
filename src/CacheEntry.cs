using System;
using Microsoft.Xna.Framework;

/// <summary>
/// X and Y are ints, and Flags is one byte holding 0 to 255.
/// </summary>
public struct CacheEntry
{
    public int X;
    public int Y;
    public byte Flags;
}
