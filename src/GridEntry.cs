/*
 * Describes one entry placed in a grid: its source block, bone, material, index and offset. The
 * constructor leaves Count, Length, both flags and Cells at their defaults.
 */
using System;

public sealed class GridEntry
{
    public BlockPosition Source;
    public SByteVector Bone;
    public CellInfo Material;
    public int Index;
    public int Count;
    public int Offset;
    public int Length;
    public bool IsVisible;
    public bool IsDirty;
    public GridCell[] Cells;

    public GridEntry(BlockPosition source, SByteVector bone, CellInfo material, int index, int offset)
    {
        Offset = offset;
        Source = source;
        Index = index;
        Bone = bone;
        Material = material;
    }
}
