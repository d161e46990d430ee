using System;
using Microsoft.Xna.Framework;

/// <summary>
/// Pass is the stamp of the pass that filled the entry; Block and Metadata are the cached cell state.
/// </summary>
public struct CacheEntry
{
    public int Pass;
    public int Block;
    public byte Metadata;
}
