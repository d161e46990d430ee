/*
 * Keeps a model's blocks both as a linked list and as a flat grid array. UpdateBounds must grow
 * the bounds before FillBlocks sizes the array and places each entry in it.
 */
using System.Collections.Generic;

/// <summary>
/// The blocks of a model, as a list and as a filled grid
/// </summary>
public sealed class BlockSet
{
    public BlockEntry[] Blocks;
    public LinkedList<BlockEntry> Entries = new LinkedList<BlockEntry>();

    /// <summary>
    /// Each axis only grows, so calling this on several sets with one bounds gives a size that
    /// covers them all; e.g. a block at X=3 raises bounds.X to at least 4.
    /// </summary>
    public void UpdateBounds(ref IntVector3 bounds)
    {
        foreach (BlockEntry block in Entries)
        {
            if (block.Position.X + 1 > bounds.X)
            {
                bounds.X = block.Position.X + 1;
            }
            if (block.Position.Y + 1 > bounds.Y)
            {
                bounds.Y = block.Position.Y + 1;
            }
            if (block.Position.Z + 1 > bounds.Z)
            {
                bounds.Z = block.Position.Z + 1;
            }
        }
    }

    public void FillBlocks(IntVector3 bounds)
    {
        Blocks = new BlockEntry[bounds.Z * bounds.Y * bounds.X];
        foreach (BlockEntry block in Entries)
        {
            // The index is Z-major, then Y, then X: with bounds 4x2x3, position (1,1,2) maps to
            // 2*4*2 + 4*1 + 1 = 21. Every position must lie below the bounds on each axis, and a
            // later entry at the same position overwrites an earlier one.
            Blocks[bounds.Y * bounds.X * block.Position.Z + bounds.X * block.Position.Y + block.Position.X] = block;
        }
    }
}
