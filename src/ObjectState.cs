/*
 * Holds an object's owner, target, scale, depth, flags and buffer slots; Index starts at -1, and
 * IsHidden always returns false.
 */
using System;

public sealed class ObjectState
{
    public ChunkColumn Owner;
    public float Scale;
    public byte Flags;
    public ChunkCoord Target;
    public float Depth;
    public int Index = -1;
    public BufferSlot[] Surfaces = new BufferSlot[8];
    public BufferSlot[] Overlays = new BufferSlot[10];

    public bool IsHidden()
    {
        return false;
    }
}
