using System;
using Microsoft.Xna.Framework;

/// <summary>
/// Pairs a grid entry with an index. By default Entry is null and Stamp is 0.
/// </summary>
public struct MeshSlot
{
    public GridEntry Entry;
    public int Stamp;
}
