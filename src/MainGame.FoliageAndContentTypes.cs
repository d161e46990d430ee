/*
 * Decorates voxel chunk columns during world generation and fills the game's content tables.
 * UpdateCells walks every cell of a 32×32×32 column. It fades the column grid's detail value by
 * height above 128 and by depth below groundHeight, uses CanSpawnAt to mark qualifying cells, and
 * scatters plants through a hash-gated call to PlaceFoliage. ApplyChunkBorders and SetTreeCell
 * grow trees whose blocks may fall outside the column; WrapToChunk resolves those positions.
 * ApplySurfaceBlocks rewrites exposed surface cells. The Load* and Add* methods fill block,
 * texture, resource and tile-type tables by index, and RegisterMenuItems fills the menu panels
 * with string-table labels.
 */
using System;
using Microsoft.Xna.Framework;

public sealed partial class MainGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// Returns true once two of the eight horizontal neighbours of cpos are open (height 0, or
    /// height 128 with shape 11) and sit on a full cell (height 128). For example, if the west and
    /// east neighbours are both empty over full cells, the east one is the second match and ends
    /// the search.
    /// </summary>
    private bool HasDoubleExit(ChunkContext chunk, SByteVector cpos)
    {
        // These out targets are reused for every neighbour read, so each read replaces the
        // previous values.
        byte shape = 0;
        byte tex = 0;
        byte height = 0;
        int wallnum = 0;
        for (int dx = 0; dx < 3; dx++)
        {
            for (int dz = 0; dz < 3; dz++)
            {
                // The centre cell (dx = 1, dz = 1) is skipped; only the eight cells around it are
                // tested.
                if (dx != 1 || dz != 1)
                {
                    ChunkContext neighbor = chunk;
                    SByteVector neighborPos = cpos;
                    neighborPos.X += (sbyte)(dx - 1);
                    neighborPos.Z += (sbyte)(dz - 1);
                    // WrapToChunk moves the offset position into the local range of whichever
                    // chunk holds it. A neighbour whose chunk resolves to null is not counted at
                    // all.
                    WrapToChunk(ref neighbor, ref neighborPos);
                    if (neighbor != null)
                    {
                        neighbor.Column.ReadBlockLevels(neighborPos, out height, out tex, out shape);
                        // Either form counts as an opening; any other height, or a full cell with
                        // a different shape, is not counted.
                        if (height == 0 || (height == 128 && shape == 11))
                        {
                            // The neighbor is re-resolved because stepping down can cross into the
                            // chunk below, and is checked like the first resolve.
                            neighborPos += IntVector3.Down;
                            WrapToChunk(ref neighbor, ref neighborPos);
                            if (neighbor == null)
                            {
                                continue;
                            }
                            neighbor.Column.ReadBlockLevels(neighborPos, out height, out tex, out shape);
                            // Only a full cell directly below the opening adds to the count;
                            // partial heights do not.
                            if (height == 128)
                            {
                                wallnum++;
                                if (wallnum > 1)
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
        }
        return false;
    }
    /// <summary>
    /// True only when bg is above 0.5, the local Y is above TileTable.HalfUnit, and the cell is
    /// full with shape 1 or 19 and has an empty cell above it. At least two of its eight horizontal
    /// neighbours must also be full, with shape 1, 19 or 10, and have empty cells above them.
    /// </summary>
    private bool CanSpawnAt(ChunkContext chunk, SByteVector cpos, float bg)
    {
        byte shape = 0;
        byte tex = 0;
        byte height = 0;
        // cpos.Y here is the local position inside the chunk, not a world height.
        if (bg > 0.5f && cpos.Y > TileTable.HalfUnit)
        {
            // ReadNeighborBlockQuad is handed positions that can lie one step outside 0..31. For
            // example, for an edge cell at x = 0 the west neighbour is at x = -1.
            ReadNeighborBlockQuad(chunk, cpos, out height, out tex, out shape);
            if (height == 128)
            {
                if (shape == 1 || shape == 19)
                {
                    ReadNeighborBlockQuad(chunk, cpos + IntVector3.Up, out height, out tex, out shape);
                    if (height == 0)
                    {
                        int count = 0;
                        for (int dx = 0; dx < 3; dx++)
                        {
                            for (int dz = 0; dz < 3; dz++)
                            {
                                if (dx != 1 || dz != 1)
                                {
                                    SByteVector neighborPos = cpos;
                                    neighborPos.X += (sbyte)(dx - 1);
                                    neighborPos.Z += (sbyte)(dz - 1);
                                    ReadNeighborBlockQuad(chunk, neighborPos, out height, out tex, out shape);
                                    if (height == 128)
                                    {
                                        // Shape 10 is accepted for neighbours but not for the
                                        // centre cell. 10 is also the value UpdateCells hands to
                                        // SetCellPair, so cells converted earlier in the same pass
                                        // may count here.
                                        if (shape != 1 && shape != 19 && shape != 10)
                                        {
                                            continue;
                                        }
                                        ReadNeighborBlockQuad(chunk, neighborPos + IntVector3.Up, out height, out tex, out shape);
                                        if (height == 0)
                                        {
                                            count++;
                                            // The search stops at the second match; a single
                                            // qualifying neighbour returns false.
                                            if (count > 1)
                                            {
                                                return true;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        return false;
    }
    /// <summary>
    /// Handles one column layer by layer from y = 0 to 31. For each cell it derives a faded
    /// density, may mark the cell through SetCellPair, and may place a plant based on the layer
    /// below. CanSpawnAt reads neighbours live, so results can depend on cells already changed
    /// earlier in this scan.
    /// </summary>
    private void UpdateCells(ChunkContext inChunk)
    {
        // The grid is indexed by x and z only, so every layer of the column reads the same detail
        // and groundHeight values.
        CellGrid grid = GetTile(inChunk.Column.ChunkKey);
        for (int y = 0; y < 32; y++)
        {
            TileChunk layer = inChunk.Column.GetChunk(y);
            // This is the layer directly under y, which may belong to the column below; null skips
            // the plant step for the whole layer.
            TileChunk neighborLayer = GetNeighborChunk(inChunk.Column, y);
            for (int x = 0; x < 32; x++)
            {
                for (int z = 0; z < 32; z++)
                {
                    SByteVector cellPos = new SByteVector((sbyte)x, (sbyte)y, (sbyte)z);
                    BlockPosition worldPos = ToVoxelPosition(inChunk.Column.ChunkKey, cellPos);
                    float height = grid.CellAt(x, z).detail;
                    float value = grid.CellAt(x, z).groundHeight;
                    // Above world height 128 the density fades linearly to -1 over 64 blocks.
                    // Example: detail 0.6 at Y = 160 gives fade 1 - 32/64 = 0.5, then (0.6 × 0.5 +
                    // 0.5) × 0.5 × 2 - 1 = -0.2. At Y = 192 or higher the result is always -1.
                    if (worldPos.Y > 128)
                    {
                        float heightFade = ((float)(worldPos.Y - 128)) / 64f;
                        if (heightFade > 1f)
                        {
                            heightFade = 1f;
                        }
                        heightFade = 1f - heightFade;
                        // The remap moves height from -1..1 into 0..1, scales it there, and maps
                        // it back, so a fade of 0 gives -1 rather than 0.
                        height = (height * 0.5f + 0.5f) * heightFade * 2f - 1f;
                    }
                    // Below the column's groundHeight the same fade runs over 16 blocks. Example:
                    // 8 blocks down gives depthFade 0.5, so detail 0.6 becomes -0.2; 16 or more
                    // blocks down gives -1. Both fades can apply to the same cell.
                    if (worldPos.Y < value)
                    {
                        float depthFade = (value - worldPos.Y) / 16f;
                        if (depthFade > 1f)
                        {
                            depthFade = 1f;
                        }
                        depthFade = 1f - depthFade;
                        height = (height * 0.5f + 0.5f) * depthFade * 2f - 1f;
                    }
                    // CanSpawnAt needs height above 0.5, so any cell faded to 0.5 or less is never
                    // marked here.
                    if (layer != null && CanSpawnAt(inChunk, cellPos, height))
                    {
                        layer.SetCellPair((sbyte)x, (sbyte)z, 128, 10);
                    }
                    if (neighborLayer != null)
                    {
                        int data = 0;
                        byte cellHeight = 0;
                        byte cellTex = 0;
                        byte cellShape = 0;
                        byte cellExtra = 0;
                        byte cellExtra2 = 0;
                        // Reads the cell at the same x, z in the layer below, that is, the surface
                        // the plant would rest on.
                        neighborLayer.ReadTileDetails(x, z, out cellHeight, out cellTex, out cellShape, out cellExtra, out cellExtra2);
                        if (cellHeight != 0)
                        {
                            // Setting cellShape only changes this local copy. It sends the cell
                            // into the plant branch without writing anything to the layer.
                            if (CanSpawnAt(inChunk, cellPos + IntVector3.Down, height))
                            {
                                cellShape = 10;
                            }
                            if (cellShape == 10)
                            {
                                if (layer != null)
                                {
                                    // A nonzero variant in the target layer blocks planting; with
                                    // no layer, data stays 0.
                                    data = layer.GetTileVariant(x, z);
                                }
                                if (data == 0 && height >= 0f)
                                {
                                    // For height 0..1 the chance is 1..4 out of 1024. Example:
                                    // height 0.5 gives (int)2.5 = 2.
                                    int chance = (int)(height * 3f + 1f);
                                    // Masking with 1023 keeps the hash in 0..1023, so the test
                                    // passes chance times in 1024 for a given position. The hash
                                    // is positional, so the same world position always gives the
                                    // same result.
                                    if ((foliageHash.Hash3(worldPos.X, worldPos.Y, worldPos.Z) & 1023) < chance)
                                    {
                                        this.PlaceFoliage(worldPos, cellPos, grid, height);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// The layer under layer y: layer y - 1 of the same column, or the top layer of the column
    /// below when y is 0. Null when that layer or column is missing.
    /// </summary>
    private TileChunk GetNeighborChunk(ChunkColumn column, int y)
    {
        if (y > 0)
        {
            return column.GetChunk(y - 1);
        }
        // With y = 0 the layer below is in the column one chunk step lower, found by decrementing
        // ChunkKey.Y.
        ChunkColumn below = GetChunkAt(new ChunkCoord(column.ChunkKey.X, column.ChunkKey.Y - 1, column.ChunkKey.Z));
        if (below == null)
        {
            return null;
        }
        return below.GetChunk(31);
    }

    /// <summary>
    /// Puts a kind-31 plant (cover values 1 to 3) into the cell; wetter columns and denser cover
    /// pick the higher values.
    /// </summary>
    private void PlaceFoliage(BlockPosition worldPos, SByteVector cellPos, CellGrid grid, float density)
    {
        // The target column comes from the world position. When it is not loaded, nothing is
        // placed.
        ChunkColumn column = GetChunkAt(VoxelToChunk(worldPos));
        if (column == null)
        {
            return;
        }
        // Half the weight is noise, a quarter humidity, a quarter density. Example: noise 0.6,
        // humidity 0.4 and density 0.8 give 0.3 + 0.1 + 0.2 = 0.6.
        float pick = foliageVariantNoise.Random3(worldPos.X, worldPos.Y, worldPos.Z) * 0.5f + grid.CellAt(cellPos.X, cellPos.Z).humidity * 0.25f + density * 0.25f;
        // Truncation splits pick into thirds. Continuing the example, 0.6 × 3 = 1.8 gives value 2;
        // any pick of 2/3 or more gives 3 after the clamp.
        int value = 1 + (int)(pick * 3f);
        if (value > 3)
        {
            value = 3;
        }
        column.SetBlockTriple(cellPos, 0, 31, (byte)value);
    }

    /// <summary>
    /// Grows trees on the top block-10 cells above the water height, where forestNoise noise makes forest. They may reach one chunk into
    /// the neighbours, which is why this runs on the 5×5×5 block before those are finished. The
    /// trunk is block 4, 8, 39 or 41 and the leaves the block after it.
    /// </summary>
    private void ApplyChunkBorders(ChunkContext context)
    {
        // Each of the 32×32 surface columns gets one independent tree roll, seeded by world
        // coordinates so neighbouring chunks agree.
        for (int x = 0; x < 32; x++)
        {
            for (int z = 0; z < 32; z++)
            {
                int worldX = context.Column.ChunkKey.X * 32 + x;
                int worldZ = context.Column.ChunkKey.Z * 32 + z;
                float forest = forestNoise.Sample2DCubic(worldX / 128f, worldZ / 128f);
                // The roll passes only when the scaled noise is below twice the forest value. For
                // example, forest 0.5 needs Random2 × 100 under 1.
                if (treeNoise[0].Random2(worldX, worldZ) * 100f >= forest * 2f)
                {
                    continue;
                }
                // The scan runs top-down and passes over empty cells and kind-31 plants; the first
                // other cell decides.
                for (int y = 31; y >= 0; y--)
                {
                    byte flags, kind, value;
                    context.Column.ReadBlockLevels(new SByteVector(x, y, z), out flags, out kind, out value);
                    if (flags == 0 && (kind == 0 || kind == 31))
                    {
                        continue;
                    }
                    // Only that topmost solid cell is tested. The break below ends the scan
                    // whether or not a tree was placed, so buried block-10 cells never get trees.
                    if (flags == CellInfo.SignBit && kind == 1 && value == 10 && context.Column.ChunkKey.Y * 32 + y > TileTable.HalfUnit)
                    {
                        byte[] trunks = { 4, 8, 39, 41 };
                        // The & 3 keeps the index in 0..3 even if the scaled noise reaches 4.
                        byte trunk = trunks[(int)(treeNoise[1].Random2(worldX, worldZ) * 4f) & 3];
                        // Example: noise 0.5 gives 4 + (int)1.5 = 5 blocks of trunk.
                        int height = 4 + (int)(treeNoise[2].Random2(worldX, worldZ) * 3f);
                        // Leaves fill three rows, y + height - 1 to y + height + 1. The lower two
                        // use Manhattan reach 3 inside the 5×5 square, which drops only the four
                        // corners and leaves 21 cells. The top row uses reach 1, a plus of 5
                        // cells.
                        for (int dy = height - 2; dy <= height; dy++)
                        {
                            int reach = dy == height ? 1 : 3;
                            for (int dx = -2; dx <= 2; dx++)
                            {
                                for (int dz = -2; dz <= 2; dz++)
                                {
                                    if (Math.Abs(dx) + Math.Abs(dz) <= reach)
                                    {
                                        // The leaf value is trunk + 1, which gives 5, 9, 40 or 42.
                                        // Those are exactly the old values SetTreeCell lets itself
                                        // overwrite, so overlapping trees can replace each other's
                                        // leaves but not trunks.
                                        SetTreeCell(context, new SByteVector(x + dx, y + 1 + dy, z + dz), (byte)(trunk + 1));
                                    }
                                }
                            }
                        }
                        // The trunk is written after the leaves so it replaces the centre leaves
                        // in its top two rows. The top leaf row at y + height + 1 then caps it.
                        // Reversing the order would leave leaves inside the trunk.
                        for (int dy = 1; dy <= height; dy++)
                        {
                            SetTreeCell(context, new SByteVector(x, y + dy, z), trunk);
                        }
                    }
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Writes a full block-1 cell of the given value at a position that may lie in a neighbour
    /// chunk. Only empty cells, plants and leaves are overwritten.
    /// </summary>
    private void SetTreeCell(ChunkContext context, SByteVector position, byte value)
    {
        // Positions from ApplyChunkBorders can reach x or z of -2 or 33 and y up to 38; after
        // wrapping, a tree part landing in a missing column is dropped.
        WrapToChunk(ref context, ref position);
        if (context.Column == null)
        {
            return;
        }
        byte flags, kind, old;
        context.Column.ReadBlockLevels(position, out flags, out kind, out old);
        // Only empty cells, kind-31 plants and leaf values are replaced, so trees never cut into
        // terrain or other trunks.
        if (kind == 0 || kind == 31 || (kind == 1 && (old == 5 || old == 9 || old == 40 || old == 42)))
        {
            context.Column.SetBlockTriple(position, 128, 1, value);
        }
    }

    /// <summary>
    /// Turns every full block-10 cell with an empty or plant cell above it into block 2, the
    /// surface block that FillWaterLevel lays on flat worlds.
    /// </summary>
    private void ApplySurfaceBlocks(ChunkColumn column)
    {
        // The column above is fetched once. Only its layer 0 is needed, as the cover for this
        // column's layer 31.
        ChunkColumn above = GetChunkAt(new ChunkCoord(column.ChunkKey.X, column.ChunkKey.Y + 1, column.ChunkKey.Z));
        for (int y = 0; y < 32; y++)
        {
            TileChunk layer = column.GetChunk(y);
            if (layer == null)
            {
                continue;
            }
            // Layer 31 takes its upper neighbour from the next column up; if that column is
            // absent, upper is null.
            TileChunk upper = y < 31 ? column.GetChunk(y + 1) : (above == null ? null : above.GetChunk(0));
            for (int x = 0; x < 32; x++)
            {
                for (int z = 0; z < 32; z++)
                {
                    byte flags, kind, value, level, subLevel;
                    layer.ReadTileDetails(x, z, out flags, out kind, out value, out level, out subLevel);
                    // A missing upper layer counts as open, so the top layer of the highest loaded
                    // column is always treated as exposed.
                    if (flags == CellInfo.SignBit && kind == 1 && value == 10 && (upper == null || upper.GetTileId(x, z) == 0 || upper.GetTileId(x, z) == 31))
                    {
                        layer.SetTile(x, z, 128, 1, 2);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Walks the 3×3 block of columns around the chunk holding center and derives, for each cell, a
    /// weight that falls from 1 at center to 0 at 16 blocks away.
    /// </summary>
    private void SmoothChunkEdges(BlockPosition center)
    {
        for (int dx = 0; dx < 3; dx++)
        {
            for (int dz = 0; dz < 3; dz++)
            {
                ChunkCoord coord = VoxelToChunk(center);
                coord.X += dx - 1;
                coord.Z += dz - 1;
                // GetTile is called for each of the nine columns before its cells are walked.
                GetTile(coord);
                for (int x = 0; x < 32; x++)
                {
                    for (int z = 0; z < 32; z++)
                    {
                        int worldX = (coord.X * 32) + x;
                        int worldZ = (coord.Z * 32) + z;
                        int offsetX = worldX - center.X;
                        int offsetZ = worldZ - center.Z;
                        // Example: a cell 4 blocks from center gives (16 - 4) / 16 = 0.75. Cells
                        // 16 or more blocks away clamp to 0.
                        double falloff = Math.Sqrt((double)((offsetX * offsetX) + (offsetZ * offsetZ)));
                        falloff = 16.0 - falloff;
                        if (falloff < 0.0)
                        {
                            falloff = 0.0;
                        }
                        falloff /= 16.0;
                    }
                }
            }
        }
    }
    private string LabelFor(int t)
    {
        // Values 0 to 6 each have a label; any other value falls to default and gets the same
        // string as 0.
        switch (t)
        {
            case 0:
                return StringTable.GetString(328270423);

            case 1:
                return StringTable.GetString(328270442);

            case 2:
                return StringTable.GetString(328270461);

            default:
                return StringTable.GetString(328270423);

            case 4:
                return StringTable.GetString(328270451);

            case 5:
                return StringTable.GetString(328270338);

            case 6:
                return StringTable.GetString(328270368);

            case 3:
                return StringTable.GetString(328270353);
        }
    }
    private void Initialize2()
    {
    }
    public void RegisterMenuItems()
    {
        // bottomPanel and inputQueueA share the labels for ids 0, 1 and 3, while ids 2 and 150
        // appear only in bottomPanel.
        this.bottomPanel.Entries.Add(new Entry(0, StringTable.GetString(328270395)));
        this.bottomPanel.Entries.Add(new Entry(1, StringTable.GetString(328270285)));
        this.bottomPanel.Entries.Add(new Entry(2, StringTable.GetString(328270272)));
        this.bottomPanel.Entries.Add(new Entry(150, StringTable.GetString(328270299)));
        this.bottomPanel.Entries.Add(new Entry(3, StringTable.GetString(328270318)));
        this.inputQueueA.Entries.Add(new Entry(0, StringTable.GetString(328270395)));
        this.inputQueueA.Entries.Add(new Entry(1, StringTable.GetString(328270285)));
        this.inputQueueA.Entries.Add(new Entry(3, StringTable.GetString(328270318)));
        this.backPanel.Entries.Add(new Entry(12, StringTable.GetString(328270305)));
        this.backPanel.Entries.Add(new Entry(13, StringTable.GetString(328270216)));
        this.eventQueueB.Entries.Add(new Entry(35, StringTable.GetString(328270210)));
        this.eventQueueB.Entries.Add(new Entry(36, StringTable.GetString(328279899)));
        this.frontPanel.Entries.Add(new Entry(4, StringTable.GetString(328270255)));
        this.frontPanel.Entries.Add(new Entry(5, StringTable.GetString(328270264)));
        this.frontPanel.Entries.Add(new Entry(6, StringTable.GetString(328270153)));
        this.frontPanel.Entries.Add(new Entry(7, StringTable.GetString(328270170)));
        this.eventQueueC.Entries.Add(new Entry(15, StringTable.GetString(328270187)));
        this.eventQueueC.Entries.Add(new Entry(16, StringTable.GetString(328270207)));
        this.eventQueueC.Entries.Add(new Entry(17, StringTable.GetString(328270195)));
        this.eventQueueC.Entries.Add(new Entry(18, StringTable.GetString(328270082)));
        // All four debug entries carry id 0, so only their labels tell them apart.
        this.debugMenu.Entries.Add(new Entry(0, StringTable.GetString(328270097)));
        this.debugMenu.Entries.Add(new Entry(0, StringTable.GetString(328270131)));
        this.debugMenu.Entries.Add(new Entry(0, StringTable.GetString(328270033)));
        this.debugMenu.Entries.Add(new Entry(0, StringTable.GetString(328270067)));
    }
    public void LoadTerrainTypes()
    {
        // Each ChunkMesh's second argument repeats its slot index. Entry 7 is the only one given
        // two different strings.
        this.BlockTypes[1] = new ChunkMesh(1, 1, StringTable.GetString(328269997), StringTable.GetString(328269997), 1, 0, 0, 0, 0, 12, 0.2f, 2);
        this.BlockTypes[2] = new ChunkMesh(3, 2, StringTable.GetString(328269984), StringTable.GetString(328269984), 1, 6, 7, 2, 6, 13, 1f, 2);
        this.BlockTypes[3] = new ChunkMesh(2, 3, StringTable.GetString(328270004), StringTable.GetString(328270004), 1, 5, 7, 2, 6, 13, 1f, 2);
        this.BlockTypes[5] = new ChunkMesh(2, 5, StringTable.GetString(328269901), StringTable.GetString(328269901), 1, 3, 7, 2, 6, 13, 1f, 2);
        this.BlockTypes[4] = new ChunkMesh(2, 4, StringTable.GetString(328269895), StringTable.GetString(328269895), 1, 4, 7, 2, 6, 13, 1f, 2);
        this.BlockTypes[6] = new ChunkMesh(2, 6, StringTable.GetString(328269913), StringTable.GetString(328269913), 1, 2, 7, 2, 6, 13, 1f, 2);
        this.BlockTypes[7] = new ChunkMesh(4, 7, StringTable.GetString(328269932), StringTable.GetString(328269936), 1, 2, 6, 2, 6, 13, 1f, 2);
        this.BlockTypes[8] = new ChunkMesh(5, 8, StringTable.GetString(328269834), StringTable.GetString(328269834), 1, 3, 7, 2, 6, 14, 0.2f, 2);
        this.BlockTypes[13] = new ChunkMesh(5, 13, StringTable.GetString(328269855), StringTable.GetString(328269855), 1, 3, 7, 2, 6, 17, 0.2f, 2);
        this.BlockTypes[9] = new ChunkMesh(6, 9, StringTable.GetString(328269868), StringTable.GetString(328269868), 2, 3, 6, 2, 6, 13, 1f, 2);
        this.BlockTypes[10] = new ChunkMesh(6, 10, StringTable.GetString(328269857), StringTable.GetString(328269857), 1, 7, 7, 2, 6, 13, 1f, 2);
        this.BlockTypes[12] = new ChunkMesh(6, 12, StringTable.GetString(328269873), StringTable.GetString(328269873), 1, 7, 6, 2, 6, 13, 1f, 2);
        this.BlockTypes[14] = new ChunkMesh(6, 14, StringTable.GetString(328273863), StringTable.GetString(328273863), 1, 5, 6, 2, 6, 13, 1f, 2);
    }
    public void LoadResourceTypes()
    {
        // Slots 3, 4 and 5 use the overload with a trailing 2 and are hidden right after creation;
        // slot 8 also gets a tint.
        this.cornerTypes2[1] = new TaggedRecord(1, StringTable.GetString(328273878), StringTable.GetString(328273889), 6, (byte)6, (byte)0);
        this.cornerTypes2[2] = new TaggedRecord(2, StringTable.GetString(328273911), StringTable.GetString(328273911), 6, (byte)6, (byte)0);
        this.cornerTypes2[4] = new TaggedRecord(4, StringTable.GetString(328273911), StringTable.GetString(328273911), 6, (byte)6, (byte)0, 2);
        this.cornerTypes2[4].IsVisible = false;
        this.cornerTypes2[3] = new TaggedRecord(3, StringTable.GetString(328273911), StringTable.GetString(328273911), 6, (byte)6, (byte)0, 2);
        this.cornerTypes2[3].IsVisible = false;
        this.cornerTypes2[5] = new TaggedRecord(5, StringTable.GetString(328273911), StringTable.GetString(328273911), 6, (byte)6, (byte)0, 2);
        this.cornerTypes2[5].IsVisible = false;
        this.cornerTypes2[8] = new TaggedRecord(8, StringTable.GetString(328273803), StringTable.GetString(328273803), 2, (byte)1, (byte)3, (byte)7, (byte)0, 0);
        // The tint scales each palette channel by 0.55.
        this.cornerTypes2[8].SetTint(new Color(Palette.FullBrightness * 0.55f, Palette.LightShade * 0.55f, Palette.DarkShade * 0.55f));
    }
    public void LoadUnitTypes()
    {
        this.BlockTextures[1] = new TintedItem(1, StringTable.GetString(328273822), 0, 7, Color.White, 5, 12);
        this.BlockTextures[2] = new TintedItem(2, StringTable.GetString(328273836), 1, 7, Color.White, 5, 12);
        this.BlockTextures[3] = new TintedItem(3, StringTable.GetString(328273826), 2, 7, Color.White, 5, 12);
        this.BlockTextures[32] = new TintedItem(32, StringTable.GetString(328273840), 0, 0, Color.White, 5, 14);
        this.BlockTextures[33] = new TintedItem(33, StringTable.GetString(328273733), 2, 0, Color.White, 5, 14);
        // Slots 34 and 35 reuse the ids and labels of 32 and 33, changing only the fourth argument
        // and the last value, 15 instead of 14.
        this.BlockTextures[34] = new TintedItem(32, StringTable.GetString(328273840), 0, 1, Color.White, 5, 15);
        this.BlockTextures[35] = new TintedItem(33, StringTable.GetString(328273733), 2, 2, Color.White, 5, 15);
        this.BlockTextures[50] = new TintedItem(50, StringTable.GetString(328273803), 1, 3, new Color(63, 36, 10), 0, 0);
        // Slot 50 is the only texture entry marked active here.
        this.BlockTextures[50].IsActive = true;
        this.BlockTextures[51] = new TintedItem(51, StringTable.GetString(328273754), 0, 3, new Color(110, 95, 10), 0, 0);
    }
    public void LoadBanners()
    {
        this.MeshGroups[0] = new Skeleton(0, StringTable.GetString(328273768));
    }
    public void AddTileType(byte id, string name, string description, Color color, byte col, byte row, int weight, int maxStack, int uses)
    {
        // The entry is keyed by id; a later call with the same id replaces the earlier object.
        this.blockTypes[id] = new BlockType(id, name, description, color, col, row, weight, maxStack, uses);
    }
    public void AddTileTypeById(byte id, byte texId, string name, string nameplural, Color color, byte height, byte risingheight, int weight, int maxStack)
    {
        // The entry is keyed by texId, not id, so several entries can share an id. For example,
        // slots 14 and 18 both carry id 4.
        this.blockTypes[texId] = new BlockType(id, texId, name, nameplural, color, height, risingheight, weight, maxStack);
    }
    public void AddTileTypeWithRules(byte id, byte section, byte itemnum, string name, string nameplural, Color color, AdjacencyRule toptex, AdjacencyRule sidetex, AdjacencyRule bottomtex, int weight, int maxStack, int uses)
    {
        // The entry is keyed by section; id and itemnum are only passed through to the BlockType.
        this.blockTypes[section] = new BlockType(id, section, itemnum, name, nameplural, color, toptex, sidetex, bottomtex, weight, maxStack, uses);
    }
    public void LoadTileTypes()
    {
        // The use counts and weights are named locals; the 12 and 15 variants hold the same
        // numbers.
        int plantUses = 15;
        int flowerUses = 12;
        int toolUses = 8;
        int weight4 = 4;
        int weight5 = 5;
        int weight7 = 7;
        int weight9 = 9;
        int weight11 = 11;
        int weight12a = 12;
        int weight12b = 12;
        int weight12c = 12;
        int weight13 = 13;
        int weight15a = 15;
        int weight15b = 15;
        int weight24 = 24;
        int weight32 = 32;
        AddTileType(0, StringTable.GetString(328270423), StringTable.GetString(328270423), Color.White, 0, 0, 0, 0, 0);
        // Keys 4, 8, 39 and 41 here, and 5, 9, 40 and 42 below, are the same numbers
        // ApplyChunkBorders and SetTreeCell use for trunk and leaf values.
        AddTileType(4, StringTable.GetString(328273785), StringTable.GetString(328273785), Color.White, 0, 6, weight9, 2, toolUses);
        AddTileType(8, StringTable.GetString(328273672), StringTable.GetString(328273672), Color.White, 0, 5, weight7, 2, toolUses);
        AddTileType(39, StringTable.GetString(328273689), StringTable.GetString(328273689), Color.White, 0, 2, weight11, 2, toolUses);
        AddTileType(41, StringTable.GetString(328273705), StringTable.GetString(328273705), Color.White, 0, 2, weight5, 2, toolUses);
        AddTileType(5, StringTable.GetString(328273721), StringTable.GetString(328273721), new Color(0.4f, 0.5f, 0.2f), 6, 7, 0, 5, plantUses);
        AddTileType(9, StringTable.GetString(328273610), StringTable.GetString(328273610), new Color(0.4f, 0.5f, 0.2f), 7, 7, 1, 5, plantUses);
        AddTileType(40, StringTable.GetString(328273621), StringTable.GetString(328273621), new Color(0.4f, 0.5f, 0.2f), 7, 5, 1, 5, plantUses);
        AddTileType(42, StringTable.GetString(328273639), StringTable.GetString(328273639), new Color(0.4f, 0.5f, 0.2f), 6, 5, 1, 5, plantUses);
        AddTileType(37, StringTable.GetString(328273721), StringTable.GetString(328273721), new Color(0.9f, 0.4f, 0.3f), 6, 6, 1, 5, plantUses);
        AddTileType(38, StringTable.GetString(328273610), StringTable.GetString(328273610), new Color(0.9f, 0.8f, 0.4f), 7, 6, 1, 5, plantUses);
        AddTileType(2, StringTable.GetString(328273649), StringTable.GetString(328273649), Color.White, 1, 7, 1, 5, flowerUses);
        // Slot 6 names 35 as its itemnum, and slot 35 below names 6; slots 13 and 36 pair the same
        // way.
        AddTileTypeWithRules(0, 6, 35, StringTable.GetString(328273541), StringTable.GetString(328273541), Color.White, new AdjacencyRule(2, 6, 0, 8, 48, 11, 2, 6, 0, 8, 48, 11), new AdjacencyRule(2, 6, 0, 8, 48, 11, 0, 3, 1, 8, 48, 8), new AdjacencyRule(2, 6, 0, 8, 48, 11, 2, 6, 0, 8, 48, 11), weight7, 2, toolUses);
        // Drops must be added after the matching Add call, because each Add builds a new BlockType
        // and replaces the slot, discarding anything set earlier.
        this.blockTypes[6].Drops.AddLast(new ValuePair(8, 0.25f));
        AddTileTypeWithRules(0, 35, 6, StringTable.GetString(328273561), StringTable.GetString(328273561), Color.White, new AdjacencyRule(2, 6, 0, 8, 48, 11, 0, 3, 1, 8, 48, 8), new AdjacencyRule(2, 6, 0, 8, 48, 11, 2, 6, 0, 8, 48, 11), new AdjacencyRule(2, 4, 16, 8, 48, 14, 2, 4, 16, 8, 48, 14), weight7, 2, toolUses);
        AddTileType(30, StringTable.GetString(328273583), StringTable.GetString(328273588), Color.White, 2, 4, weight7, 2, toolUses);
        this.blockTypes[30].Drops.AddLast(new ValuePair(8, 0.25f));
        AddTileTypeWithRules(0, 13, 36, StringTable.GetString(328273481), StringTable.GetString(328273481), Color.White, new AdjacencyRule(2, 5, 0, 8, 48, 11, 2, 5, 0, 8, 48, 11), new AdjacencyRule(2, 5, 0, 8, 48, 11, 0, 4, 1, 8, 48, 8), new AdjacencyRule(2, 5, 0, 8, 48, 11, 2, 5, 0, 8, 48, 11), weight7, 2, toolUses);
        this.blockTypes[13].Drops.AddLast(new ValuePair(4, 0.25f));
        AddTileTypeWithRules(0, 36, 13, StringTable.GetString(328273497), StringTable.GetString(328273497), Color.White, new AdjacencyRule(2, 5, 0, 8, 48, 11, 0, 4, 1, 8, 48, 8), new AdjacencyRule(2, 5, 0, 8, 48, 11, 2, 5, 0, 8, 48, 11), new AdjacencyRule(2, 3, 16, 8, 48, 14, 2, 3, 16, 8, 48, 14), weight9, 2, toolUses);
        this.blockTypes[36].Drops.AddLast(new ValuePair(4, 0.25f));
        AddTileTypeWithRules(0, 31, 31, StringTable.GetString(328273515), StringTable.GetString(328273420), Color.White, new AdjacencyRule(2, 3, 16, 8, 48, 14, 2, 3, 16, 8, 48, 14), new AdjacencyRule(2, 3, 16, 8, 48, 14, 2, 3, 16, 8, 48, 14), new AdjacencyRule(2, 3, 16, 8, 48, 14, 0, 4, 1, 8, 48, 8), weight9, 2, toolUses);
        this.blockTypes[31].Drops.AddLast(new ValuePair(4, 0.25f));
        AddTileType(3, StringTable.GetString(328273437), StringTable.GetString(328273437), Color.White, 2, 7, 1, 4, 0);
        AddTileType(10, StringTable.GetString(328273424), StringTable.GetString(328273424), Color.White, 4, 7, 1, 4, 0);
        AddTileType(11, StringTable.GetString(328273451), StringTable.GetString(328273451), Color.White, 5, 7, 1, 4, 0);
        AddTileType(12, StringTable.GetString(328273470), StringTable.GetString(328273470), new Color(0xff, 0xff, 0xff), 6, 5, weight13, 3, 0);
        AddTileType(33, StringTable.GetString(328273458), StringTable.GetString(328273347), new Color(0x32, 0x32, 0xff), 6, 5, weight13, 3, 0);
        AddTileType(34, StringTable.GetString(328273361), StringTable.GetString(328273377), new Color(0xff, 0x32, 0), 6, 5, weight13, 3, 0);
        AddTileType(32, StringTable.GetString(328273399), StringTable.GetString(328273282), new Color(0xff, 0xff, 0x32), 6, 5, weight13, 3, 0);
        // Slots 14 and 18 share id 4 and are both hidden; slot 18 is also marked active.
        AddTileTypeById(4, 14, StringTable.GetString(328273911), StringTable.GetString(328273911), Color.White, 5, 5, 1, 6);
        this.blockTypes[14].IsVisible = false;
        AddTileTypeById(4, 18, StringTable.GetString(328273296), StringTable.GetString(328273296), Color.Gray, 5, 5, 1, 6);
        this.blockTypes[18].IsActive = true;
        this.blockTypes[18].IsVisible = false;
        AddTileTypeById(1, 15, StringTable.GetString(328273315), StringTable.GetString(328273315), Color.White, 7, 7, weight15a, 3);
        AddTileTypeById(1, 16, StringTable.GetString(328273334), StringTable.GetString(328273334), Color.White, 7, 6, weight15b, 3);
        AddTileTypeById(1, 17, StringTable.GetString(328273227), StringTable.GetString(328273227), Color.White, 7, 5, weight32, 3);
        AddTileType(1, StringTable.GetString(328273247), StringTable.GetString(328273247), Color.White, 0, 7, weight24, 3, 0);
        AddTileType(19, StringTable.GetString(328273234), StringTable.GetString(328273234), Color.White, 6, 7, weight12a, 3, 0);
        AddTileType(20, StringTable.GetString(328273250), StringTable.GetString(328273250), Color.White, 6, 6, weight12c, 3, 0);
        AddTileTypeWithRules(0, 7, 7, StringTable.GetString(328273266), StringTable.GetString(328273266), Color.White, new AdjacencyRule(3, 6, 8, 16, 32, 20, 3, 6, 8, 16, 32, 20), new AdjacencyRule(3, 6, 8, 16, 32, 20, 3, 6, 8, 16, 32, 17), new AdjacencyRule(3, 6, 8, 16, 32, 20, 3, 6, 8, 16, 32, 20), 1, 3, 0);
        this.blockTypes[7].Drops.AddLast(new ValuePair(1, 1f));
        AddTileTypeWithRules(0, 21, 21, StringTable.GetString(328273159), StringTable.GetString(328273199), Color.White, new AdjacencyRule(5, 4, 8, 16, 32, 20, 5, 4, 8, 16, 32, 20), new AdjacencyRule(5, 4, 8, 16, 32, 20, 5, 4, 8, 16, 32, 17), new AdjacencyRule(5, 4, 8, 16, 32, 20, 5, 4, 8, 16, 32, 20), 1, 3, 0);
        this.blockTypes[21].Drops.AddLast(new ValuePair(19, 1f));
        AddTileTypeWithRules(0, 22, 22, StringTable.GetString(328273214), StringTable.GetString(328273094), Color.White, new AdjacencyRule(4, 4, 8, 16, 32, 20, 4, 4, 8, 16, 32, 20), new AdjacencyRule(4, 4, 8, 16, 32, 20, 4, 4, 8, 16, 32, 17), new AdjacencyRule(4, 4, 8, 16, 32, 20, 4, 4, 8, 16, 32, 20), 1, 3, 0);
        this.blockTypes[22].Drops.AddLast(new ValuePair(20, 1f));
        AddTileTypeWithRules(0, 23, 23, StringTable.GetString(328273109), StringTable.GetString(328273109), Color.White, new AdjacencyRule(3, 4, 0, 16, 32, 11, 3, 4, 0, 16, 32, 11), new AdjacencyRule(3, 4, 0, 16, 32, 11, 3, 4, 8, 8, 32, 8), new AdjacencyRule(3, 4, 0, 16, 32, 11, 3, 4, 0, 16, 32, 11), 1, 3, 0);
        this.blockTypes[23].Drops.AddLast(new ValuePair(1, 1f));
        AddTileTypeWithRules(0, 24, 24, StringTable.GetString(328273130), StringTable.GetString(328273137), Color.White, new AdjacencyRule(5, 4, 0, 16, 32, 11, 5, 4, 0, 16, 32, 11), new AdjacencyRule(5, 4, 0, 16, 32, 11, 5, 4, 8, 8, 32, 8), new AdjacencyRule(5, 4, 0, 16, 32, 11, 5, 4, 0, 16, 32, 11), 1, 3, 0);
        this.blockTypes[24].Drops.AddLast(new ValuePair(19, 1f));
        AddTileTypeWithRules(0, 25, 25, StringTable.GetString(328273031), StringTable.GetString(328273070), Color.White, new AdjacencyRule(4, 4, 0, 16, 32, 11, 4, 4, 0, 16, 32, 11), new AdjacencyRule(4, 4, 0, 16, 32, 11, 4, 4, 8, 8, 32, 8), new AdjacencyRule(4, 4, 0, 16, 32, 11, 4, 4, 0, 16, 32, 11), 0, 3, 0);
        this.blockTypes[25].Drops.AddLast(new ValuePair(20, 1f));
        AddTileType(26, StringTable.GetString(328273084), StringTable.GetString(328273084), Color.White, 7, 4, 1, 6, 0);
        AddTileType(27, StringTable.GetString(328273079), StringTable.GetString(328272961), Color.White, 6, 4, weight12b, 3, 0);
        this.blockTypes[27].Drops.AddLast(new ValuePair(26, 1f));
        AddTileType(29, StringTable.GetString(328272983), StringTable.GetString(328272993), Color.White, 6, 3, weight12b, 3, 0);
        this.blockTypes[29].Drops.AddLast(new ValuePair(26, 1f));
        AddTileType(28, StringTable.GetString(328273015), StringTable.GetString(328272897), Color.White, 3, 3, 1, 3, 0);
        this.blockTypes[28].Drops.AddLast(new ValuePair(1, 1f));
        // Slot 56 gets two drops, unlike the other coloured id-2 entries.
        AddTileTypeById(2, 56, StringTable.GetString(328272917), StringTable.GetString(328272917), new Color(0xec, 0xec, 0xec), 7, 2, weight13, 3);
        this.blockTypes[56].Drops.AddLast(new ValuePair(3, 1f));
        this.blockTypes[56].Drops.AddLast(new ValuePair(20, 1f));
        AddTileTypeById(2, 57, StringTable.GetString(328272937), StringTable.GetString(328272954), new Color(0, 0x20, 0xa0), 7, 2, weight13, 3);
        AddTileTypeById(2, 58, StringTable.GetString(328272840), StringTable.GetString(328272859), new Color(0xf5, 0xcd, 0x2f), 7, 2, weight13, 3);
        AddTileTypeById(2, 59, StringTable.GetString(328272873), StringTable.GetString(328272891), new Color(0x63, 0xb2, 110), 7, 2, weight13, 3);
        AddTileTypeById(2, 60, StringTable.GetString(328272777), StringTable.GetString(328272793), new Color(0xc9, 0x1a, 9), 7, 2, weight13, 3);
        AddTileTypeById(2, 61, StringTable.GetString(328272815), StringTable.GetString(328272826), new Color(0x63, 0x5f, 0x52), 7, 2, weight13, 3);
        AddTileTypeById(0, 43, StringTable.GetString(328272712), StringTable.GetString(328272712), Color.White, 7, 7, 0, 6);
        // Fills 24 slots from 0x40 to 0x57 in rows of 8. Example: row 1, col 2 gives index 10,
        // slot 74, and labels ending in "10".
        int row = 0;
        while (row < 3)
        {
            int col = 0;
            while (col < 8)
            {
                int index = (row * 8) + col;
                // The column and row are passed as the height and risingheight arguments, so each
                // generated entry carries its grid position.
                AddTileTypeById(3, (byte)(0x40 + index), StringTable.GetString(328272707) + index.ToString(), StringTable.GetString(328272720) + index.ToString(), Color.White, (byte)col, (byte)row, weight4, 2);
                col++;
            }
            row++;
        }
    }
}
