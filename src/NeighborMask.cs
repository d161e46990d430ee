/// <summary>
/// Per-face flags of a logic block: Blocked faces take input, Present faces pass light on.
/// </summary>
public sealed class NeighborMask
{
    public bool[] Blocked = new bool[8];
    public bool[] Present = new bool[8];
}
