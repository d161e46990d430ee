using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Sealed mutable pair; new instances start with Stamp 0 and Record null.
/// </summary>
public sealed class CellSlot
{
    public int Stamp;
    public EntityRecord Record;
}
