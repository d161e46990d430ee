/*
 * Rebuilds the face records of one column of 32 layers and then fills them with light.
 * RebuildChunk reads every cell and keeps each of its eight faces unless a matching neighbour face
 * covers it. It stores the surviving records in a per-layer Entries array, queues some cell
 * positions in PendingPositions, reuses entity objects through a build stamp, and marks the
 * surrounding chunk keys in chunkCache. UpdateNeighbours and LinkChunkCells fill a grid of 34
 * cells per side with the records of a column plus a one-cell border taken from its neighbours;
 * frameId marks which slots are current. BuildMeshes reads the Entries, Code and IsActive values
 * that RebuildChunk writes, so it has to run after it, and it adds directional light for two
 * adjacent sun steps derived from ElapsedSeconds. ResolveBlockVariant and the small predicates
 * below pick block values from noise and tuning heights and sort values into the groups the
 * rebuild tests.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Xna;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

public sealed partial class MainGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// Rebuilds one column from its tile data. It throws if an equal key is found in
    /// pendingColumns, and any failure is rethrown wrapped in an exception carrying the looked-up
    /// message.
    /// </summary>
    private void RebuildChunk(ChunkContext context)
    {
        try
        {
            // The column must not also be in pendingColumns; if all three key components of any
            // listed column match, the rebuild stops before changing any state.
            foreach (ChunkColumn loaded in pendingColumns)
            {
                if ((loaded.ChunkKey.X == context.Column.ChunkKey.X) && (loaded.ChunkKey.Y == context.Column.ChunkKey.Y) && (loaded.ChunkKey.Z == context.Column.ChunkKey.Z))
                {
                    throw new Exception(StringTable.Lookup(328270595));
                }
            }
            int cacheIndex;
            {
                // Collects cells whose flag is 8 and whose level is above 0, keyed by PackAligned
                // so that no position is added twice. They are appended to PendingPositions only
                // after all layers, so they always follow the positions queued inside the loop.
                Dictionary<int, SByteVector> flowingCells = new Dictionary<int, SByteVector>();
                SharedState.FrameCount++;

                CellGrid grid = this.GetTile(context.Column.ChunkKey);
                // IsActive starts true and the first cell with a non-zero kind clears it, so it
                // stays true only when every kind in the column is 0; BuildMeshes skips lighting
                // for such a column.
                context.Column.IsActive = true;
                // The old pending count is kept so that any change in the count, including a drop
                // to zero, still triggers the neighbour marking further down.
                int previousPendingCount = 0;
                if (context.Column.PendingPositions != null)
                {
                    previousPendingCount = context.Column.PendingPositions.Count;
                }
                context.Column.PendingPositions = null;

                // A new stamp means meshCache slots written by earlier rebuilds no longer match,
                // so only the entities parked in the next loop can be reused.
                buildStamp++;

                int previousEntityCount = 0;
                if (context.Column.Entities != null)
                {
                    previousEntityCount = context.Column.Entities.Count;
                    // Each current entity is parked in meshCache at z*1024 + y*32 + x of its bone;
                    // for example, bone (3,1,2) goes to slot 2083. A cell that still needs an
                    // entity in this build then gets the same GridEntry object back rather than a
                    // new one.
                    foreach (GridEntry entity in context.Column.Entities)
                    {
                        cacheIndex = entity.Bone.Z * 32 * 32 + entity.Bone.Y * 32 + entity.Bone.X;

                        meshCache[cacheIndex].Entry = entity;
                        meshCache[cacheIndex].Stamp = buildStamp;
                    }
                }
                // Entities is rebuilt from scratch below; the old objects stay reachable only
                // through meshCache.
                context.Column.Entities = null;

                sbyte y;
                TileChunk chunk; sbyte z; sbyte x; SByteVector position; byte blockKind, blockValue, blockFlag, blockLevel; EntityRecord record; int face; BlendLayout layout, neighbourLayout; byte neighbourValue, neighbourKind, neighbourFlag, neighbourLevel; ChunkContext neighbourContext; SByteVector neighbourPosition; TileChunk neighbourChunk; bool visible, isPlant, isVisible, neighbourOpen, neighbourPlant, neighbourLiquid, neighbourExtended, neighbourVisible; BlockPosition worldPosition; int key, slotIndex, variant, state;
                GridEntry entry; uint index;
                EntityRecord stored;
                for (y = 0; y < 32; y++)
                {
                    // faceCount counts the records of the current layer only, and entitySlots is
                    // reused as scratch space for every layer.
                    this.faceCount = 0;
                    chunk = context.Column.GetChunk(y);
                    if (chunk != null)
                    {
                        chunk.DisposeEntries();
                        for (z = 0; z < 32; z++)
                        {
                            for (x = 0; x < 32; x++)
                            {
                                position.X = x; position.Y = y; position.Z = z;
                                chunk.ReadTileAttributes((int)x, (int)z, out blockKind, out blockValue, out blockFlag, out blockLevel);
                                // BuildCellFaces may return an existing record or null; a null is
                                // replaced by a pooled record only if some face turns out visible.
                                record = this.BuildCellFaces(context, position, blockFlag, blockLevel);
                                if (blockKind != 0)
                                {
                                    context.Column.IsActive = false;
                                    // Each cell has eight face slots taken from the block
                                    // definition's Parts; a null part means that face does not
                                    // exist for this block and is skipped.
                                    for (face = 0; face < 8; face++)
                                    {
                                        try
                                        {
                                            layout = this.ResolveDefinition(blockKind, blockFlag, (float)blockLevel).Parts[face];
                                            if (layout != null)
                                            {
                                                neighbourLayout = null;
                                                neighbourValue = 0;
                                                neighbourKind = 0;
                                                neighbourFlag = 0;
                                                neighbourLevel = 0;
                                                neighbourContext = context;
                                                neighbourPosition = position;
                                                // The neighbour that can cover this face lies at the
                                                // cell offset by the part's SlopeAxis.
                                                neighbourPosition.X += (sbyte)(layout.SlopeAxis.X);
                                                neighbourPosition.Y += (sbyte)(layout.SlopeAxis.Y);
                                                neighbourPosition.Z += (sbyte)(layout.SlopeAxis.Z);
                                                // The offset can step outside this column;
                                                // WrapToChunk moves both the context and the
                                                // position into the neighbour, and may leave a null
                                                // column at the world edge.
                                                this.WrapToChunk(ref neighbourContext, ref neighbourPosition);
                                                neighbourChunk = null;
                                                if (neighbourContext.Column != null)
                                                {
                                                    neighbourChunk = neighbourContext.Column.GetChunk((int)neighbourPosition.Y);
                                                }
                                                if (neighbourChunk != null)
                                                {
                                                    neighbourChunk.ReadTileAttributes((int)neighbourPosition.X, (int)neighbourPosition.Z, out neighbourKind, out neighbourValue, out neighbourFlag, out neighbourLevel);
                                                    // Neighbour kinds 0 and 1 get no layout, so they
                                                    // never hide a face.
                                                    if (neighbourKind != 0 && neighbourKind != 1)
                                                    {
                                                        neighbourLayout = TileTable.Tiles[(int)neighbourKind].Parts[layout.OppositeFace];
                                                    }
                                                }

                                                visible = true;

                                                isPlant = this.IsPlantBlock(blockKind, blockValue);
                                                isVisible = this.IsFaceVisible(blockKind, blockValue);

                                                neighbourOpen = this.IsFaceVisible(neighbourKind, neighbourValue, neighbourFlag, neighbourLevel);
                                                neighbourPlant = this.IsPlantBlock(neighbourKind, neighbourValue);
                                                neighbourLiquid = this.IsLiquid(neighbourKind);
                                                neighbourExtended = CellInfo.IsExtendedKind(neighbourKind);
                                                neighbourVisible = this.IsFaceVisible(neighbourKind, neighbourValue);

                                                if (neighbourLayout != null)
                                                {
                                                    // A face is hidden only when the neighbour has an
                                                    // opposite part and none of these exemptions holds:
                                                    // neighbour open, neighbour a plant while this cell
                                                    // is not, neighbour liquid, neighbour of extended
                                                    // kind, or neighbour face-visible while this cell is
                                                    // not.
                                                    if (!(neighbourOpen || (neighbourPlant && !isPlant) || neighbourLiquid || neighbourExtended || (neighbourVisible && !isVisible)))
                                                    {
                                                        // Shapes must pair for a face to be hidden: 0 is
                                                        // hidden by 0, 1 by 3 or 0, 3 by 1 or 0, 2 by 4 or
                                                        // 0, and 4 by 2 or 0. For example, a shape-3 face
                                                        // against a shape-1 neighbour part is hidden, but
                                                        // against shape 2 it stays. Shapes 5 to 13 and any
                                                        // unlisted value always stay visible.
                                                        switch (layout.Shape)
                                                        {
                                                            case 5:
                                                            case 6:
                                                            case 7:
                                                            case 8:
                                                            case 9:
                                                            case 10:
                                                            case 11:
                                                            case 12:
                                                            case 13:
                                                                break;
                                                            case 0:
                                                                if (neighbourLayout.Shape == 0)
                                                                {
                                                                    visible = false;
                                                                }
                                                                break;
                                                            case 3:
                                                                if (neighbourLayout.Shape == 1 || neighbourLayout.Shape == 0)
                                                                {
                                                                    visible = false;
                                                                }
                                                                break;
                                                            case 1:
                                                                if (neighbourLayout.Shape == 3 || neighbourLayout.Shape == 0)
                                                                {
                                                                    visible = false;
                                                                }
                                                                break;
                                                            case 4:
                                                                if (neighbourLayout.Shape == 2 || neighbourLayout.Shape == 0)
                                                                {
                                                                    visible = false;
                                                                }
                                                                break;
                                                            case 2:
                                                                if (neighbourLayout.Shape == 4 || neighbourLayout.Shape == 0)
                                                                {
                                                                    visible = false;
                                                                }
                                                                break;
                                                        }
                                                    }
                                                }

                                                if (visible)
                                                {
                                                    if (record == null)
                                                    {
                                                        // A new pooled record gets Code -1 (no entity), its
                                                        // cell position as Header, and an eight-slot Entries
                                                        // array indexed by face number.
                                                        record = Registry.Parsers.Rent();
                                                        record.Code = -1; record.Flags = 0;
                                                        record.Cell = new CellInfo();
                                                        record.Header = position;
                                                        record.Entries = Registry.Validators.RentArray(8);
                                                    }

                                                    // A face entry is allocated only once; entries that
                                                    // already came from BuildCellFaces are kept as they
                                                    // are.
                                                    if (record.Entries[face] == null)
                                                    {
                                                        record.Entries[face] = Registry.Importers.Rent();
                                                        record.Entries[face].IsFluidFace = 0;
                                                        record.Entries[face].RawLight = default(VertexChannels);
                                                    }
                                                }
                                            }
                                        }
                                        catch (Exception faceError)
                                        {
                                            throw new Exception(StringTable.Lookup(328270637), faceError);
                                        }
                                    }
                                }
                                if (record != null)
                                {
                                    worldPosition = this.ToVoxelPosition(context.Column.ChunkKey, record.Header);
                                    // A variant is resolved only when the chunk holds no tile at
                                    // this x,z and the kind is known; the updated blockValue is
                                    // what AttachEntry stores.
                                    if (!chunk.HasTileAt((int)x, (int)z) && CellInfo.IsKnownKind(blockKind))
                                    {
                                        blockValue = this.ResolveBlockVariant(blockValue, grid.CellAt(x, z), worldPosition);
                                    }
                                    chunk.AttachEntry(x, z, record, blockValue);
                                    // Records are collected in z-major, then x order, and this
                                    // order becomes the index later written by SetCellBits.
                                    entitySlots[faceCount] = record;
                                    faceCount++;
                                    // Cells with the transparent or special values are queued
                                    // here; flowing cells are queued after the loop.
                                    if (this.IsTransparentKind(blockKind, blockValue) || this.IsSpecialSurface(blockKind, blockValue))
                                    {
                                        if (context.Column.PendingPositions == null)
                                        {
                                            context.Column.PendingPositions = new LinkedList<SByteVector>();
                                        }
                                        context.Column.PendingPositions.AddLast(record.Header);
                                    }

                                    if (blockFlag == 8 && blockLevel > 0)
                                    {
                                        // Flowing cells need flag 8 and a positive level, the same
                                        // test ShouldDrawFace applies.
                                        key = record.Header.PackAligned();
                                        if (!flowingCells.ContainsKey(key))
                                        {
                                            flowingCells.Add(key, record.Header);
                                        }
                                    }

                                    if (this.HasFaceMask(blockKind, blockValue))
                                    {
                                        if (context.Column.Entities == null)
                                        {
                                            context.Column.Entities = new List<GridEntry>();
                                        }
                                        // Code becomes this record's index in Entities, which
                                        // BuildMeshes uses later to find the entity.
                                        record.Code = (short)context.Column.Entities.Count;
                                        slotIndex = record.Header.Z * 32 * 32 + record.Header.Y * 32 + record.Header.X;
                                        variant = 0;
                                        state = 0;
                                        // If a matching stamp is found, the entity parked for this
                                        // cell earlier in this build is reused; otherwise a new
                                        // entry is made and isConnected is set.
                                        if (this.meshCache[slotIndex].Stamp == buildStamp)
                                        {
                                            entry = this.meshCache[slotIndex].Entry;
                                        }
                                        else
                                        {
                                            entry = new GridEntry(worldPosition, record.Header, record.Cell, variant, state);
                                            this.isConnected = true;
                                        }
                                        context.Column.Entities.Add(entry);
                                    }
                                }
                            }
                        }
                    }
                    // After each layer, the records are copied into a rented array of exactly
                    // faceCount slots, and SetCellBits stores each record's index at its x,z.
                    // Layers without records keep Entries as DisposeEntries left it.
                    if (this.faceCount > 0)
                    {
                        chunk.Entries = Registry.Items.RentArray(this.faceCount);
                        for (index = 0u; index < (long)this.faceCount; index++)
                        {
                            stored = this.entitySlots[index];
                            chunk.Entries[index] = stored;
                            chunk.SetCellBits(stored.Header.X, stored.Header.Z, (short)index);
                        }
                    }
                }
                // Flowing cells are queued after the transparent and special ones; a cell that
                // meets both tests is added in both places.
                if (flowingCells.Count > 0)
                {
                    if (context.Column.PendingPositions == null)
                    {
                        context.Column.PendingPositions = new LinkedList<SByteVector>();
                    }
                    foreach (SByteVector pending in flowingCells.Values)
                    {
                        context.Column.PendingPositions.AddLast(pending);
                    }
                }
                int pendingCount = 0;
                if (context.Column.PendingPositions != null)
                {
                    pendingCount = context.Column.PendingPositions.Count;
                }
                int dx, dy, dz;
                ChunkCoord neighbourKey;
                Tuple<int, int, int> cacheKey;
                // Runs when pending work exists or its count changed, so going from 4 positions to
                // 0 still triggers it. It adds all 27 keys of the 3x3x3 block around this chunk,
                // its own key included, to chunkCache; keys already present are left untouched.
                if (pendingCount != previousPendingCount || pendingCount > 0)
                {
                    for (dx = 0; dx < 3; dx++)
                    {
                        for (dy = 0; dy < 3; dy++)
                        {
                            for (dz = 0; dz < 3; dz++)
                            {
                                neighbourKey.X = context.Column.ChunkKey.X - 1 + dx; neighbourKey.Y = context.Column.ChunkKey.Y - 1 + dy; neighbourKey.Z = context.Column.ChunkKey.Z - 1 + dz;
                                cacheKey = new Tuple<int, int, int>(neighbourKey.X, neighbourKey.Y, neighbourKey.Z);
                                if (!chunkCache.ContainsKey(cacheKey))
                                {
                                    chunkCache.Add(cacheKey, new Slot(neighbourKey, 0));
                                }
                            }
                        }
                    }
                }

                int entityCount = 0;
                if (context.Column.Entities != null)
                {
                    entityCount = context.Column.Entities.Count;
                }
                // A change in entity count sets isConnected, just as any newly created entry does.
                if (entityCount != previousEntityCount)
                {
                    this.isConnected = true;
                }
            }
        }
        catch (Exception ex)
        {
            // Failures from any step, including the pending check above, surface wrapped in the
            // same looked-up message.
            throw new Exception(StringTable.Lookup(328270637), ex);
        }
    }

    public void ClearChunkCaches(ChunkContext context)
    {
        Dictionary<int, SByteVector> cells = new Dictionary<int, SByteVector>();
        LinkedList<SByteVector> positions = new LinkedList<SByteVector>();
    }

    /// <summary>
    /// For each record whose cell yields a level, adds up the offsets to the four horizontal
    /// neighbours whose level is lower and stores the normalized sum through SetLightAt. If only
    /// one neighbour is lower, the stored direction points at it; two opposite lower neighbours
    /// cancel out, and zero is stored as 127 in both channels.
    /// </summary>
    public void ComputeAmbientOcclusion(ChunkContext context)
    {
        int y;
        for (y = 0; y < 32; y++)
        {
            TileChunk chunk = context.Column.Chunks[y];
            if (chunk != null && chunk.Entries != null)
            {
                int entryIndex;
                for (entryIndex = 0; entryIndex < chunk.Entries.Length; entryIndex++)
                {
                    EntityRecord record = chunk.Entries[entryIndex];
                    byte level;
                    if (record != null && chunk.TryReadTileType((int)record.Header.X, (int)record.Header.Z, out level))
                    {
                        SByteVector[] neighbours = new SByteVector[4];
                        bool[] found = new bool[4];
                        byte[] levels = new byte[4];
                        neighbours[0] = record.Header + IntVector3.Left;
                        neighbours[1] = record.Header + IntVector3.Forward;
                        neighbours[2] = record.Header + IntVector3.Right;
                        neighbours[3] = record.Header + IntVector3.Back;

                        int side;
                        for (side = 0; side < 4; side++)
                        {
                            // A side whose TryGetChunkByte fails is ignored in the sum.
                            found[side] = this.TryGetChunkByte(context, neighbours[side], out levels[side]);
                        }

                        SingleVector3 flow = new SingleVector3(0f);
                        int n;
                        for (n = 0; n < 4; n++)
                        {
                            if (found[n] && levels[n] < level)
                            {
                                flow += neighbours[n].ToVector3() - record.Header.ToVector3();
                            }
                        }
                        // A zero sum is left as it is, since a zero-length vector cannot be
                        // normalized.
                        if (!flow.IsZero())
                        {
                            flow.Normalize();
                        }

                        this.SetLightAt((int)record.Header.X, (int)record.Header.Y, (int)record.Header.Z, flow);
                    }
                }
            }
        }
    }

    /// <summary>
    /// The grid has 34 cells per side, and coordinates are shifted by one so that -1 through 32
    /// fit. Only X and Z are kept, each stored as c*127+127: -1 becomes 0, 0 becomes 127 and 1
    /// becomes 254.
    /// </summary>
    private void SetLightAt(int x, int y, int z, SingleVector3 direction)
    {
        int index = (z + 1) * 34 * 34 + (y + 1) * 34 + (x + 1);
        this.lightGrid[index].DirX = (byte)(direction.X * 127.0f + 127.0f);
        this.lightGrid[index].DirZ = (byte)(direction.Z * 127.0f + 127.0f);
    }

    /// <summary>
    /// Decodes SetLightAt's bytes as (b-127)/127, so 254 gives 1, 127 gives 0 and 0 gives -1; Y is
    /// always 0.
    /// </summary>
    private SingleVector3 GetLightAt(int x, int y, int z)
    {
        int index = (z + 1) * 34 * 34 + (y + 1) * 34 + (x + 1);

        return new SingleVector3((this.lightGrid[index].DirX - 127.0f) / 127.0f, 0.0f, (this.lightGrid[index].DirZ - 127.0f) / 127.0f);
    }

    /// <summary>
    /// Uses the same shifted index into cellGrid; a slot's Stamp equals frameId only if
    /// LinkChunkCells wrote it after the latest UpdateNeighbours.
    /// </summary>
    private CellSlot GetCellAt(int x, int y, int z)
    {
        int index = (z + 1) * 34 * 34 + (y + 1) * 34 + (x + 1);

        return this.cellGrid[index];
    }

    /// <summary>
    /// Each offset runs 0 to 2, with 1 meaning the centre column's own position. Headers are
    /// shifted by (offset-1)*32 into the centre's frame and kept only if they land in -1 through
    /// 32. For example, with offsetX 0, header X 31 becomes -1 and fills the border, while X 30
    /// becomes -2 and is dropped; with offsetX 2, X 0 becomes 32.
    /// </summary>
    public void LinkChunkCells(ChunkContext context, int offsetX, int offsetY, int offsetZ, int layer)
    {
        TileChunk chunk = context.Column.Chunks[layer];
        if (chunk != null && chunk.Entries != null)
        {
            int entryIndex;
            for (entryIndex = 0; entryIndex < chunk.Entries.Length; entryIndex++)
            {
                EntityRecord record = chunk.Entries[entryIndex];
                if (record != null)
                {
                    SByteVector local = record.Header;
                    local.X += (sbyte)((offsetX - 1) * 32);
                    local.Y += (sbyte)((offsetY - 1) * 32);
                    local.Z += (sbyte)((offsetZ - 1) * 32);

                    if (local.X >= -1 && local.X < 33 &&
                        local.Y >= -1 && local.Y < 33 &&
                        local.Z >= -1 && local.Z < 33)
                    {
                        int index = (local.Z + 1) * 34 * 34 + (local.Y + 1) * 34 + (local.X + 1);
                        // The first write to a slot in a new frame resets it, so records from an
                        // older frameId are never mixed in, and the grid never needs a full clear.
                        if (this.cellGrid[index].Stamp != this.frameId)
                        {
                            cellGrid[index].Stamp = frameId;
                            cellGrid[index].Record = null;
                        }
                        this.cellGrid[index].Record = record;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Bumping frameId makes every cellGrid slot stale, then three passes fill the grid around this
    /// column: the 3x3 columns at its own level, then those one step above, then those one step
    /// below.
    /// </summary>
    public void UpdateNeighbours(ChunkContext context)
    {
        this.frameId++;
        {
            int dx;
            for (dx = 0; dx < 3; dx++)
            {
                int dz;
                for (dz = 0; dz < 3; dz++)
                {
                    // Same-level columns contribute all 32 layers with offsetY 1, so their Y stays
                    // 0 through 31.
                    GridCoord coord = context.GridPosition;
                    coord.X += (sbyte)(dx - 1);
                    coord.Z += (sbyte)(dz - 1);
                    ChunkContext neighbour = this.GetCellAt(coord);
                    if (neighbour != null)
                    {
                        int layer;
                        for (layer = 0; layer < 32; layer++)
                        {
                            this.LinkChunkCells(neighbour, dx, 1, dz, layer);
                        }
                    }
                }
            }
        }
        {
            int dx;
            for (dx = 0; dx < 3; dx++)
            {
                int dz;
                for (dz = 0; dz < 3; dz++)
                {
                    // Columns one grid step up contribute only layer 0, which offsetY 2 moves to Y
                    // 32, the top border row.
                    GridCoord coord = context.GridPosition;
                    coord.X += (sbyte)(dx - 1);
                    coord.Y += (sbyte)(1);
                    coord.Z += (sbyte)(dz - 1);
                    ChunkContext above = this.GetCellAt(coord);
                    if (above != null)
                    {
                        this.LinkChunkCells(above, dx, 2, dz, 0);
                    }
                }
            }
        }
        {
            int dx;
            for (dx = 0; dx < 3; dx++)
            {
                int dz;
                for (dz = 0; dz < 3; dz++)
                {
                    // Columns one grid step down contribute only layer 31, which offsetY 0 moves
                    // to Y -1, the bottom border row.
                    GridCoord coord = context.GridPosition;
                    coord.X += (sbyte)(dx - 1);
                    coord.Y += (sbyte)(-1);
                    coord.Z += (sbyte)(dz - 1);
                    ChunkContext below = this.GetCellAt(coord);
                    if (below != null)
                    {
                        this.LinkChunkCells(below, dx, 0, dz, 31);
                    }
                }
            }
        }
    }

    /// <summary>
    /// The value is used as an index into blockTypes, so it has to be within that table.
    /// </summary>
    private bool IsFloorBlock(byte kind, byte value)
    {
        return CellInfo.IsKnownKind(kind) && this.blockTypes[(int)value].Surface == BlockType.SurfaceKind.Floor;
    }

    private bool IsCeilingBlock(byte kind, byte value)
    {
        return CellInfo.IsKnownKind(kind) && this.blockTypes[(int)value].Surface == BlockType.SurfaceKind.Ceiling;
    }

    /// <summary>
    /// Plants are the known kinds with values 56 to 61.
    /// </summary>
    private bool IsPlantBlock(byte kind, byte value)
    {
        return CellInfo.IsKnownKind(kind) &&
            (value == 56 || value == 57 || value == 60 || value == 59 || value == 58 || value == 61);
    }

    /// <summary>
    /// Values 15, 16 and 17 are the same three that ResolveBlockVariant can produce for input 1.
    /// </summary>
    private bool IsTallGrassBlock(byte kind, byte value)
    {
        return CellInfo.IsKnownKind(kind) &&
                (value == 17 || value == 15 || value == 16);
    }

    /// <summary>
    /// Coordinates are scaled by 1/64 and the sample s is returned as s*0.5+0.5, so 0 gives 0.5 and
    /// the range -1 to 1 maps to 0 to 1.
    /// </summary>
    private float SampleDensity(int x, int y, int z)
    {
        return (densityNoise.Sample3DLinear(x / 64.0f, y / 64.0f, z / 64.0f) * 0.5f + 0.5f);
    }

    /// <summary>
    /// A density of exactly 0.5 falls to 19; only values above 0.5 give 20.
    /// </summary>
    private byte PickVariantByNoise(int x, int y, int z)
    {
        byte variant = 0;
        float density = this.SampleDensity(x, y, z);
        if (density > 0.5)
        {
            variant = 20;
        }
        else
        {
            variant = 19;
        }

        return variant;
    }

    /// <summary>
    /// Only inputs 1 and 19 can change; every other value is returned as it came. RebuildChunk
    /// passes the block value here, not the kind.
    /// </summary>
    private byte ResolveBlockVariant(byte kind, TuningParameters tuning, BlockPosition position)
    {
        byte result = kind;
        switch (kind)
        {
            case 1:
                // Height below lowHeight, scaled so that 32 or more cells of depth gives full
                // weight 1.
                float depth = ((float)tuning.lowHeight) - position.Y;
                // For example, with lowHeight 40 and Y 24, depth is 16, which scales to 0.5; at Y
                // 40 or above nothing changes.
                if (depth > 0)
                {
                    depth /= 32;
                    if (depth > 1)
                    {
                        depth = 1;
                    }
                    float noise = depthVariantNoise.Sample3DLinear(position.X / 64.0f, position.Y / 64.0f, position.Z / 64.0f);
                    // The noise value picks one of three bands, each with a sine bump that is zero
                    // at the band edges: below 0 the bump peaks at -0.5, above 0.5 at 0.75, and
                    // otherwise at 0.25. With noise -0.5 and depth 0.5 the weight is 0.5, so the
                    // averaged height must exceed 0.8 to give 17.
                    if (noise < 0)
                    {
                        float weight = (float)Math.Sin((noise + 1) * Math.PI) * depth;
                        if (((this.SampleAveragedHeight(depthPatchNoise, position, 2, 4)) * weight) > 0.4)
                        {
                            result = 17;
                        }
                    }
                    else if (noise > 0.5)
                    {
                        float weight = (float)Math.Sin((noise - 0.5) * 2 * Math.PI) * depth;
                        if (((this.SampleAveragedHeight(depthPatchNoise, position, 2, 4)) * weight) > 0.35)
                        {
                            result = 15;
                        }
                    }
                    else
                    {
                        float weight = (float)Math.Sin(noise * 2 * Math.PI) * depth;
                        if (((this.SampleAveragedHeight(depthPatchNoise, position, 2, 4)) * weight) > 0.35)
                        {
                            result = 16;
                        }
                    }
                }
                break;
            case 19:
                // Coverage is lowHeight/8 held to 0..1; at 1 the chance becomes 0 and the result is
                // always 1.
                float coverage = tuning.lowHeight / 8.0f;
                if (coverage > 1)
                {
                    coverage = 1;
                }
                if (coverage < 0)
                {
                    coverage = 0;
                }
                // Remapped the same way as SampleDensity, but taken from coverChanceNoise.
                float chance = ((coverChanceNoise.Sample3DLinear(position.X / 64.0f, position.Y / 64.0f, position.Z / 64.0f) * 0.5f + 0.5f));
                chance = (1 - coverage) * chance;
                // For example, lowHeight 2 gives coverage 0.25 and chance 0.75*r, which passes
                // only when r is above about 0.667, leading to 19 or 20; otherwise the result is
                // 1. A negative lowHeight clamps coverage to 0, so chance is just r.
                if (chance > 0.5)
                {
                    result = this.PickVariantByNoise(position.X, position.Y, position.Z);
                }
                else
                {
                    result = 1;
                }
                break;
        }

        return result;
    }

    private void ClearSlot(int angle)
    {
    }

    /// <summary>
    /// Folds the angle once by 180 and splits the half turn into 16 steps of 11.25 degrees. For
    /// 100, steps is about 8.89, giving lower 8, upper 9 and fraction about 0.89. For 175, lower is
    /// 15 and upper wraps to 0.
    /// </summary>
    private void SplitAngle(double angle, out int lower, out int upper, out float fraction)
    {
        if (angle >= 180)
        {
            angle -= 180;
        }

        double steps = angle / 180.0f;
        steps *= 16;
        lower = (int)steps;
        upper = lower + 1;
        if (upper >= 16)
        {
            upper = 0;
        }
        fraction = (float)((steps) - lower);
    }

    /// <summary>
    /// Applies the same fold as SplitAngle, but without snapping to a step, then applies the two
    /// RotateDegrees calls that BuildMeshes uses for each step direction.
    /// </summary>
    public SingleVector3 GetSunDirection()
    {
        double angle = this.ElapsedSeconds;

        if (angle >= 180)
        {
            angle -= 180;
        }

        SingleVector3 direction = new SingleVector3(-1, 0, 0);
        direction.RotateDegrees(0, 0, (float)-angle);
        direction.RotateDegrees(0, 45, 0);

        return direction;
    }

    /// <summary>
    /// True only for kind 31 with value 50 or 51.
    /// </summary>
    private bool IsSpecialSurface(byte kind, int value)
    {
        if (kind == 31)
        {
            if (value == 51 || value == 50)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Accepts the same three cases under which RebuildChunk queues a cell in PendingPositions:
    /// transparent values, special surfaces, and flag 8 with a positive level.
    /// </summary>
    private bool ShouldDrawFace(byte kind, byte value, byte flag, byte level)
    {
        if (this.IsTransparentKind(kind, (int)value))
        {
            return true;
        }

        if (this.IsSpecialSurface(kind, value))
        {
            return true;
        }

        if (flag == 8)
        {
            if (level > 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True for known kinds whose value is 12, 32, 33 or 34.
    /// </summary>
    private bool IsTransparentKind(byte kind, int value)
    {
        if (CellInfo.IsKnownKind(kind))
        {
            if (value == 12 || value == 33 || value == 34 || value == 32)
            {
                return true;
            }
        }

        return false;
    }

    private void BuildMeshes(ChunkContext context, bool cached)
    {
        try
        {
            // The lower and upper steps are the two sun positions on either side of the current
            // time; LastIndex keeps the lower one.
            int lowerStep, upperStep; float blend; this.SplitAngle(this.ElapsedSeconds, out lowerStep, out upperStep, out blend);
            context.Column.LastIndex = lowerStep;

            SingleVector3 lowerDirection = new SingleVector3(-1, 0, 0);
            SingleVector3 upperDirection = new SingleVector3(-1, 0, 0);
            SingleVector3 lowerScaled = new SingleVector3(0);
            SingleVector3 upperScaled = new SingleVector3(0);

            // Each step direction is rotated, and a scaled copy is divided by its largest absolute
            // component so that component becomes magnitude 1; for example, (0.6,-0.8,0) becomes
            // (0.75,-1,0). The unscaled direction is then normalized, and both forms are passed
            // on.
            if (lowerStep >= 0)
            {
                lowerDirection.RotateDegrees(0, 0, (float)-(lowerStep * 11.25f));
                upperDirection.RotateDegrees(0, 0, (float)-(upperStep * 11.25f));
                lowerDirection.RotateDegrees(0, 45, 0);
                upperDirection.RotateDegrees(0, 45, 0);

                lowerScaled = lowerDirection;
                upperScaled = upperDirection;
                lowerScaled /= lowerScaled.MaxAbsComponent();
                upperScaled /= upperScaled.MaxAbsComponent();

                lowerDirection.Normalize();
                upperDirection.Normalize();
            }

            ChunkColumn[] neighbours = this.GetNeighborChunks(context);

            // IsActive is true only when every kind in the column is 0, so such columns get no
            // lighting but still reach Version 1.
            if (!context.Column.IsActive)
            {
                int layer;
                for (layer = 0; layer < 32; layer++)
                {
                    TileChunk chunk = context.Column.GetChunk(layer);
                    if (chunk != null && chunk.Entries != null)
                    {
                        int entryIndex;
                        for (entryIndex = 0; entryIndex < chunk.Entries.Length; entryIndex++)
                        {
                            EntityRecord record = chunk.Entries[entryIndex];
                            if (record != null)
                            {
                                // With cached set, only directional light is recomputed; smooth
                                // light, bounce light and the tint below are skipped.
                                if (!cached)
                                {
                                    this.ComputeSmoothLight(context, record);
                                }
                                this.AccumulateDirectionalLight(context, record, lowerStep, lowerDirection, lowerScaled, upperStep, upperDirection, upperScaled);
                                if (!cached)
                                {
                                    this.GatherBounceLight(context, record, neighbours);
                                    if (this.IsTransparentKind(record.Cell.GetKind(), (int)record.Cell.GetValue()))
                                    {
                                        float strength = 1;
                                        GridEntry entity;
                                        // A Code of 0 or more is the entity index RebuildChunk
                                        // assigned; strength is entity.Index/256, so 128 gives
                                        // 0.5, and a record with no entity gets the full 1.
                                        if (record.Code >= 0)
                                        {
                                            entity = context.Column.Entities[(int)record.Code];
                                            strength = (((float)entity.Index) / (256f));
                                        }
                                        BlockType blockType = this.blockTypes[(int)record.Cell.GetValue()];
                                        int face;
                                        for (face = 0; face < 8; face++)
                                        {
                                            if (record.Entries[face] != null)
                                            {
                                                // The block type's Effect is added to each face's
                                                // red light channel, scaled by strength, and
                                                // clamped.
                                                FloatColor color = new FloatColor(record.Entries[face].RawLight.Red);
                                                color.R += strength * blockType.Effect.X;
                                                color.G += strength * blockType.Effect.Y;
                                                color.B += strength * blockType.Effect.Z;
                                                color.Clamp();
                                                record.Entries[face].RawLight.Red.SetFromFloatColor(ref color);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // This line is reached only when nothing threw; errors are logged with the looked-up
            // message and not rethrown, which leaves Version unchanged.
            context.Column.Version = 1;
        }
        catch (Exception ex)
        {
            AppLog.AppendLine(StringTable.Lookup(328270761) + ex.ToString());
        }
    }

    /// <summary>
    /// Gives the light a face receives from lightDirection, tracing a ray from the face centre;
    /// backLit is reset to 0 and set to 255 only in the two-sided case below.
    /// </summary>
    private FloatColor ComputeFaceColor(ChunkContext context, EntityRecord record, int face, SingleVector3 lightDirection, SingleVector3 sunColor, ref byte backLit)
    {
        FloatColor color;
        color = default(FloatColor);

        backLit = 0;

        BlendLayout layout = this.GetCachedBlockRenderInfo(record, (byte)face);

        float intensity = lightDirection.Dot(layout.Normal);

        // For face-visible cells and kind 31 both sides of a face are lit: a negative dot is
        // flipped, a positive one sets backLit, and the result is remapped into 0.5 to 1. For
        // example, -0.6 gives 0.8, and 0.4 gives 0.7 with backLit 255.
        if (this.IsFaceVisible(record.Cell.GetKind(), record.Cell.GetValue()) || record.Cell.GetKind() == 31)
        {
            if (intensity < 0)
            {
                intensity *= -1;
            }
            else
            {
                backLit = 255;
            }
            intensity = 0.5f + intensity * 0.5f;
        }

        // An intensity of 0.1 or less returns the default color with no trace. Floor blocks bend
        // intensity to 1-(1-i)^2, so 0.8 becomes 0.96.
        if (intensity > 0.1)
        {
            if (this.IsFloorBlock(record.Cell.GetKind(), record.Cell.GetValue()))
            {
                intensity = 1 - intensity;
                intensity *= intensity;
                intensity = 1 - intensity;
            }

            // The ray starts at the cell position plus the part's Center, and the traced color is
            // scaled by the final intensity.
            SingleVector3 origin = new SingleVector3(record.Header.X, record.Header.Y, record.Header.Z);
            origin += layout.Center;

            color = this.TraceLightRay(context, origin, record.Cell.GetKind(), face, sunColor.X, sunColor.Y, sunColor.Z) * intensity;
        }

        return color;
    }
}
