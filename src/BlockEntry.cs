using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

/// <summary>
/// Target is a signed byte vector, and Mode and Ordinal each range from 0 to 255.
/// </summary>
public struct BlockEntry
{
    public SByteVector Target;
    public byte Mode;
    public byte Ordinal;
}
