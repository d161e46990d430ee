using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

/// <summary>
/// Position is a signed byte vector, and Id and Data each range from 0 to 255.
/// </summary>
public struct BlockEntry
{
    public SByteVector Position;
    public byte Id;
    public byte Data;
}
