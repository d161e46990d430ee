using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Sealed mutable pair; new instances start with Counter 0 and Detail null.
/// </summary>
public sealed class CellSlot
{
    public int Counter;
    public EntityRecord Detail;
}
