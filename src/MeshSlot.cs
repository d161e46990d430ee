using System;
using Microsoft.Xna.Framework;

/// <summary>
/// Pairs a grid entry with an index. By default Item is default and Index is 0.
/// </summary>
public struct MeshSlot
{
    public GridEntry Item;
    public int Index;
}
