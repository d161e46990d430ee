/*
 * Simulates fluid in 32-cubed chunks held in the flat cells2 grid, runs a second per-second
 * spreading process for cells on layer 8, and turns fluid heights into packed vertex data for
 * meshing. UpdateSimulationTick picks at most one chunk around the camera per call and hands it to
 * UpdateChunkSimulation. That method fills a 34-cubed read cache covering the chunk plus a
 * one-cell border, then runs the per-cell rules (SpreadFluid, TrySpread, SetFluidLevel). Those
 * rules write live block data through SetBlockAt and TransferFluid, and set IsSaved on every
 * column they change. Positions that step outside 0..31 are moved into the neighbouring chunk by
 * the WrapToChunk overloads. On the rendering side, SampleFluidSurface and ComputeFluidFlow turn
 * levels into corner heights and flow directions, and MeshQuad and AddQuad emit two triangles per
 * quad.
 */
#region Using Statements
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
#endregion

/// <summary>
/// This is the main type for your game
/// </summary>
public sealed partial class MainGame : Microsoft.Xna.Framework.Game
{
    #region Meshing prototypes

    #region utilityMeshing
    /// <summary>
    /// Builds the four corners of one cell's quad from per-corner heights and normals, then appends
    /// them as triangles 0-1-2 and 0-2-3. heights and normals must each hold at least four entries,
    /// in the order used for corners 0 to 3.
    /// </summary>
    private void MeshQuad(ChunkColumn column, EntityRecord record, float[] heights, SingleVector3[] normals, FaceData face, CellList list)
    {
        CellData[] vertex = new CellData[4];
        // Absolute corner height is the record's Y plus the corner offset. The whole part goes
        // into Value2 and the fraction into Value4.
        float f = record.Header.Y + heights[0];
        float f2 = record.Header.Y + heights[1];
        float f3 = record.Header.Y + heights[2];
        float f4 = record.Header.Y + heights[3];
        byte b = (byte)f;
        byte b2 = (byte)f2;
        byte b3 = (byte)f3;
        byte b4 = (byte)f4;
        // Corner 0 sits at (X, Z), corner 1 at (X, Z+1), corner 2 at (X+1, Z+1) and corner 3 at
        // (X+1, Z). Splitting along the 0-2 diagonal keeps both triangles wound the same way.
        vertex[0].Value1 = (byte)record.Header.X;
        vertex[0].Value2 = b;
        vertex[0].Value3 = (byte)record.Header.Z;
        vertex[0].Value11 = 0;
        // The fraction is scaled to 0..128 and rounded, e.g. f = 5.25 gives b = 5 and Value4 =
        // (byte)(0.25*128 + 0.5) = 32.
        vertex[0].Value4 = (byte)(((f - (float)b) * 128f) + 0.5f);
        vertex[0].Value12 = 0;
        vertex[0].Value13 = 127;
        vertex[0].Value14 = 254;
        vertex[0].Value15 = 127;
        SetVertexColors(ref vertex[0], ref face.Corner0);

        vertex[1].Value1 = (byte)record.Header.X;
        vertex[1].Value2 = b2;
        vertex[1].Value3 = (byte)(record.Header.Z + 1);
        vertex[1].Value11 = 0;
        vertex[1].Value4 = (byte)(((f2 - (float)b2) * 128f) + 0.5f);
        vertex[1].Value12 = 0;
        vertex[1].Value13 = 127;
        vertex[1].Value14 = 254;
        vertex[1].Value15 = 127;
        SetVertexColors(ref vertex[1], ref face.Corner1);

        vertex[2].Value1 = (byte)(record.Header.X + 1);
        vertex[2].Value2 = b3;
        vertex[2].Value3 = (byte)(record.Header.Z + 1);
        vertex[2].Value11 = 0;
        vertex[2].Value4 = (byte)(((f3 - (float)b3) * 128f) + 0.5f);
        vertex[2].Value12 = 0;
        vertex[2].Value13 = 127;
        vertex[2].Value14 = 254;
        vertex[2].Value15 = 127;
        SetVertexColors(ref vertex[2], ref face.Corner2);

        vertex[3].Value1 = (byte)(record.Header.X + 1);
        vertex[3].Value2 = b4;
        vertex[3].Value3 = (byte)record.Header.Z;
        vertex[3].Value11 = 0;
        vertex[3].Value4 = (byte)(((f4 - (float)b4) * 128f) + 0.5f);
        vertex[3].Value12 = 0;
        vertex[3].Value13 = 127;
        vertex[3].Value14 = 254;
        vertex[3].Value15 = 127;
        SetVertexColors(ref vertex[3], ref face.Corner3);

        // Each normal component in -1..1 is packed to a byte as c*127 + 127, rounded, so -1 maps
        // to 0, 0 to 127 and 1 to 254. Note that X goes to Value9, Y to Value10 and Z to Value8.
        for (int i = 0; i < 4; i++)
        {
            vertex[i].Value9 = (byte)((normals[i].X * 127f) + 127f + 0.5f);
            vertex[i].Value10 = (byte)((normals[i].Y * 127f) + 127f + 0.5f);
            vertex[i].Value8 = (byte)((normals[i].Z * 127f) + 127f + 0.5f);
        }
        list.Add(vertex[0]);
        list.Add(vertex[1]);
        list.Add(vertex[2]);

        list.Add(vertex[0]);
        list.Add(vertex[2]);
        list.Add(vertex[3]);
    }
    #endregion

    #endregion

    /// <summary>
    /// Tests that a chunk coordinate lies in [0, ChunkCountPerAxis) on all three axes, which is the
    /// range that can index cells2.
    /// </summary>
    private bool IsInsideGrid(GridCoord coord)
    {
        if (coord.X >= 0 && coord.Y >= 0 && coord.Z >= 0 && coord.X < ChunkCountPerAxis && coord.Y < ChunkCountPerAxis && coord.Z < ChunkCountPerAxis)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Classifies a generation-20 chunk from the state of its 26 neighbours and the current
    /// SplitAngle index. Returns 2 when all neighbours are present but this chunk's LastIndex is
    /// stale, and 3 when the index matches, Version is not 2 and every neighbour is settled.
    /// Otherwise it returns 0.
    /// </summary>
    public int GetNeighborhoodState(ChunkContext context)
    {
        int result = 0;
        try
        {
            if (context.Column != null && context.Column.Generation == 20)
            {
                int index, step;
                float fraction;
                // Only the index output of SplitAngle is used below. It is compared against each
                // column's LastIndex.
                SplitAngle(ElapsedSeconds, out index, out step, out fraction);
                int neighbours = 0;
                int settled = 0;
                for (int dx = 0; dx < 3; dx++)
                {
                    for (int dy = 0; dy < 3; dy++)
                    {
                        for (int dz = 0; dz < 3; dz++)
                        {
                            // The dx/dy/dz loops run 0..2, so subtracting 1 visits offsets -1..1
                            // around the chunk. The centre (1,1,1) is skipped, which leaves 26
                            // cells.
                            GridCoord coord = new GridCoord(context.GridPosition.X + dx - 1, context.GridPosition.Y + dy - 1, context.GridPosition.Z + dz - 1);
                            if (dx != 1 || dy != 1 || dz != 1)
                            {
                                if (IsInsideGrid(coord))
                                {
                                    // cells2 is laid out Z-major: index = z*N*N + y*N + x, where N
                                    // is ChunkCountPerAxis.
                                    ChunkContext neighbour = cells2[coord.Z * ChunkCountPerAxis * ChunkCountPerAxis + coord.Y * ChunkCountPerAxis + coord.X];
                                    if (neighbour.Column != null)
                                    {
                                        // A generation-20 neighbour counts as settled only once
                                        // its LastIndex matches this tick's index and its Version
                                        // is at least 1. A neighbour in any other generation of 3
                                        // or more counts as both present and settled.
                                        if (neighbour.Column.Generation == 20)
                                        {
                                            neighbours++;
                                            if (neighbour.Column.LastIndex == index && neighbour.Column.Version >= 1)
                                            {
                                                settled++;
                                            }
                                        }
                                        else if (neighbour.Column.Generation >= 3)
                                        {
                                            neighbours++;
                                            settled++;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Neighbours outside the grid or with a null column are not counted, so a chunk on
                // the grid edge never reaches 26 and always returns 0.
                if (neighbours == 26)
                {
                    if (index != context.Column.LastIndex)
                    {
                        return 2;
                    }
                    if (index == context.Column.LastIndex && context.Column.Version != 2 && settled == 26)
                    {
                        return 3;
                    }
                }
            }
        }
        catch (Exception fail)
        {
            // Failures are logged with full details, then rethrown wrapped so the caller sees a
            // single meshing failure with the original as its inner exception.
            AppLog.AppendLine("Exception generating meshing for subchunk: " + fail.ToString());
            throw new Exception("Critical meshing failure", fail);
        }
        return result;
    }

    /// <summary>
    /// Performs one scheduling step. It simulates the first pending chunk near the camera, or else
    /// reports the first chunk flagged IsSaved, or else starts a new round. At most one chunk is
    /// handled per call.
    /// </summary>
    public void UpdateSimulationTick()
    {
        if (!frameTimer3.IsRunning)
        {
            frameTimer3.Start();
        }
        double millisecondsPerSecond = 1000d;
        // lastTickSecond holds whole seconds since the stopwatch started and only moves forward.
        // UpdateChunkSimulation compares it with each column's OffsetY to run the once-per-second
        // rules.
        int second = (int)(frameTimer3.ElapsedMilliseconds / millisecondsPerSecond);
        if (second > lastTickSecond)
        {
            lastTickSecond = second;
        }
        // Chunks are 32 units wide. Math.Floor keeps negative camera positions in the right chunk,
        // e.g. X = -0.5 gives chunk -1 rather than 0.
        int chunkX = (int)Math.Floor(cameraPosition.X / 32d);
        int chunkY = (int)Math.Floor(cameraPosition.Y / 32d);
        int chunkZ = (int)Math.Floor(cameraPosition.Z / 32d);
        for (int y = 0; y < 3; y++)
        {
            for (int x = 0; x < 3; x++)
            {
                for (int z = 0; z < 3; z++)
                {
                    ChunkCoord coord;
                    coord.X = chunkX - 1 + x;
                    coord.Y = chunkY - 1 + y;
                    coord.Z = chunkZ - 1 + z;
                    ChunkContext cell = FindCell(coord);
                    // UpdateChunkSimulation stamps OffsetX with nextRoomId. So OffsetX <
                    // nextRoomId means this chunk has not yet been simulated in the current round.
                    if (cell.Column != null && cell.Column.Generation == 20 && cell.Column.OffsetX < nextRoomId)
                    {
                        UpdateChunkSimulation(cell);
                        return;
                    }
                }
            }
        }
        // This pass runs only when every nearby generation-20 chunk is already stamped for this
        // round. It handles one changed chunk per call and clears its IsSaved flag after
        // RecordFrameTiming.
        for (int y = 0; y < 3; y++)
        {
            for (int x = 0; x < 3; x++)
            {
                for (int z = 0; z < 3; z++)
                {
                    ChunkCoord coord;
                    coord.X = chunkX - 1 + x;
                    coord.Y = chunkY - 1 + y;
                    coord.Z = chunkZ - 1 + z;
                    ChunkContext cell = FindCell(coord);
                    if (cell.Column != null && cell.Column.Generation == 20 && cell.Column.IsSaved)
                    {
                        RecordFrameTiming(cell);
                        cell.Column.IsSaved = false;
                        return;
                    }
                }
            }
        }
        // Nothing was pending or changed, so incrementing the round counter makes every nearby
        // chunk eligible for simulation again on the next call.
        nextRoomId++;
    }

    /// <summary>
    /// Writes a fluid layer and level into a neighbouring cell. Solid cells (type 2) are skipped,
    /// and so are cells that already hold layer-1 fluid with a positive level. position may lie
    /// outside 0..31 and is wrapped first.
    /// </summary>
    public void SetFluidLevel(ChunkContext context, SByteVector position, byte layer, byte level)
    {
        // Rebinds only the local context, so the caller's context is unchanged.
        WrapToChunk(ref context, ref position);
        byte type, variant, currentLayer, currentLevel;
        context.Column.GetBlockQuad(position, out type, out variant, out currentLayer, out currentLevel);
        if (type != 2)
        {
            if (currentLayer != 1 || currentLevel <= 0)
            {
                byte oldLayer, oldLevel, aboveType, aboveVariant, aboveLayer, aboveLevel;
                ReadChunkData(context, position + IntVector3.Up, out aboveType, out aboveVariant, out aboveLayer, out aboveLevel);
                bool becomesSource = false;
                // The target becomes layer 1 instead of the given direction layer when three
                // things hold: the cell above is not exposed, the target itself is exposed, and
                // its current level already equals the incoming level.
                if (!IsFaceExposed(aboveType, aboveVariant, aboveLayer, aboveLevel) && IsFaceExposed(type, variant, currentLayer, currentLevel) && currentLevel == level)
                {
                    becomesSource = true;
                }
                TileChunk tiles = context.Column.GetOrLoadChunk((int)position.Y);
                if (becomesSource)
                {
                    tiles.SetCellPairAndRead(position.X, position.Z, (byte)1, level, out oldLayer, out oldLevel);
                }
                else
                {
                    tiles.SetCellPairAndRead(position.X, position.Z, layer, level, out oldLayer, out oldLevel);
                }
                context.Column.IsSaved = true;
            }
        }
    }

    /// <summary>
    /// When any axis lies outside [0, 32), moves the position into the owning chunk. It finds the
    /// chunk from the absolute coordinate divided by 32 and keeps the fractional part as the local
    /// position. For example, grid X = 2 and X = 33.5 give (64 + 33.5)/32 = 3.046875, so chunk 3
    /// and local X = 1.5.
    /// </summary>
    public void WrapToChunk(ref ChunkContext context, ref SingleVector3 position)
    {
        if (position.X < 0f || position.Y < 0f || position.Z < 0f || position.X >= 32f || position.Y >= 32f || position.Z >= 32f)
        {
            float chunkX = (context.GridPosition.X * 32 + position.X) / 32f;
            float chunkY = (context.GridPosition.Y * 32 + position.Y) / 32f;
            float chunkZ = (context.GridPosition.Z * 32 + position.Z) / 32f;
            GridCoord coord;
            coord.X = (int)chunkX;
            coord.Y = (int)chunkY;
            coord.Z = (int)chunkZ;
            context = cells2[coord.Z * ChunkCountPerAxis * ChunkCountPerAxis + coord.Y * ChunkCountPerAxis + coord.X];
            SingleVector3 local;
            local.X = (chunkX - coord.X) * 32f;
            local.Y = (chunkY - coord.Y) * 32f;
            local.Z = (chunkZ - coord.Z) * 32f;
            // Float rounding in the divide and multiply can give exactly 32. Clamping just below
            // it keeps the result a valid index inside the chunk.
            if (local.X >= 32f)
            {
                local.X = 31.9999f;
            }
            if (local.Y >= 32f)
            {
                local.Y = 31.9999f;
            }
            if (local.Z >= 32f)
            {
                local.Z = 31.9999f;
            }
            position.X = local.X;
            position.Y = local.Y;
            position.Z = local.Z;
        }
    }

    /// <summary>
    /// Wraps by absolute voxel position, looking the chunk up through VoxelToChunk and GetChunkAt.
    /// The local coordinate is the low five bits, so -1 becomes 31 and 32 becomes 0.
    /// </summary>
    public void WrapToChunk(ref ChunkColumn column, ref SByteVector position)
    {
        if (position.X < 0 || position.Y < 0 || position.Z < 0 || position.X >= 32 || position.Y >= 32 || position.Z >= 32)
        {
            BlockPosition block;
            block.X = column.ChunkKey.X * 32 + position.X;
            block.Y = column.ChunkKey.Y * 32 + position.Y;
            block.Z = column.ChunkKey.Z * 32 + position.Z;
            ChunkCoord chunk = VoxelToChunk(block);
            column = GetChunkAt(chunk);
            position.X = (sbyte)(position.X & 31);
            position.Y = (sbyte)(position.Y & 31);
            position.Z = (sbyte)(position.Z & 31);
        }
    }

    /// <summary>
    /// The arithmetic shift right by 5 floors negative values. For example, grid X = 3 and X = -1
    /// give 95 &gt;&gt; 5 = 2, and -1 &amp; 31 = 31 selects the last cell of chunk 2.
    /// </summary>
    public void WrapToChunk(ref ChunkContext context, ref SByteVector position)
    {
        if (position.X < 0 || position.Y < 0 || position.Z < 0 || position.X >= 32 || position.Y >= 32 || position.Z >= 32)
        {
            int x = context.GridPosition.X * 32 + position.X;
            int y = context.GridPosition.Y * 32 + position.Y;
            int z = context.GridPosition.Z * 32 + position.Z;
            x >>= 5;
            y >>= 5;
            z >>= 5;
            context = cells2[z * ChunkCountPerAxis * ChunkCountPerAxis + y * ChunkCountPerAxis + x];
            position.X = (sbyte)(position.X & 31);
            position.Y = (sbyte)(position.Y & 31);
            position.Z = (sbyte)(position.Z & 31);
        }
    }

    /// <summary>
    /// Routes a write that may lie outside 0..31 to the chunk that owns it, then writes layer and
    /// level and reads back the previous pair.
    /// </summary>
    public void SetBlockAt(ChunkContext context, SByteVector position, byte layer, byte level, out byte oldLayer, out byte oldLevel)
    {
        WrapToChunk(ref context, ref position);
        context.Column.SetBlockAndLight(position, layer, level, out oldLayer, out oldLevel);
    }

    /// <summary>
    /// Moves up to amount from source into target without exceeding either the source's live level
    /// or the target's capacity, and returns the amount moved. For example, source 10, target 7,
    /// capacity 12 and amount 6 give a transfer of 5, leaving source 5 and target 12.
    /// </summary>
    public byte TransferFluid(ChunkContext context, SByteVector source, SByteVector target, byte amount, byte capacity, byte layer)
    {
        byte type, variant, targetLayer, level;
        ReadChunkData(context, target, out type, out variant, out targetLayer, out level);
        byte targetLevel = level;
        // A target that fails the visibility test is treated as empty and takes the caller's
        // layer, so fluid can flow into it.
        if (!IsFaceVisible(type, variant, targetLayer, level))
        {
            targetLayer = layer;
            targetLevel = 0;
        }
        byte sourceLevel = GetChunkByte(context, source);
        if (amount > sourceLevel)
        {
            amount = sourceLevel;
        }
        if (targetLevel >= capacity)
        {
            amount = 0;
        }
        else if (targetLevel + amount > capacity)
        {
            amount = (byte)(capacity - targetLevel);
        }
        byte oldLayer, oldLevel;
        // Both cells are always rewritten, even when amount is 0. The source's layer is replaced
        // by the layer argument.
        SetBlockAt(context, source, layer, (byte)(sourceLevel - amount), out oldLayer, out oldLevel);
        SetBlockAt(context, target, targetLayer, (byte)(targetLevel + amount), out oldLayer, out oldLevel);
        return amount;
    }

    /// <summary>
    /// Maps direction 0..3 to the ActorState bits Bit8, Bit4, Bit2 and Bit1 in that order. Any
    /// other value gives 0.
    /// </summary>
    public byte GetDirectionBit(int direction)
    {
        switch (direction)
        {
            case 0:
                return ActorState.Bit8;
            case 1:
                return ActorState.Bit4;
            case 2:
                return ActorState.Bit2;
            case 3:
                return ActorState.Bit1;
            default:
                return 0;
        }
    }

    /// <summary>
    /// Pours fluid from a cell into the cell below until the lower one reaches
    /// CellInfo.SubtypeMask. It reads levels from the cache filled by FillCellCache, so
    /// FillCellCache must have run first. Writes made during the pass are not visible to later
    /// reads.
    /// </summary>
    public void FlowDown(ChunkContext context, int x, int y, int z)
    {
        SByteVector position;
        position.X = (sbyte)x;
        position.Y = (sbyte)y;
        position.Z = (sbyte)z;
        byte level = 0;
        byte type;
        byte layer = 0;
        bool cached = TryReadCache(position, out type, out layer, out level);
        if (cached && level > 0 && IsFaceExposed((byte)0, (byte)0, layer, level))
        {
            byte belowLevel = 0;
            bool belowCached = TryReadCache(position + IntVector3.Down, out type, out layer, out belowLevel);
            if (belowCached && belowLevel < CellInfo.SubtypeMask)
            {
                // The amount is the free space below, capped by what this cell holds. For example,
                // SubtypeMask 15, below 12 and level 5 give 3.
                byte amount = (byte)(CellInfo.SubtypeMask - belowLevel);
                if (amount > level)
                {
                    amount = level;
                }
                TransferFluid(context, position, position + IntVector3.Down, amount, CellInfo.SubtypeMask, (byte)2);
                context.Column.IsSaved = true;
            }
        }
    }

    /// <summary>
    /// True for a non-solid cell holding layer-1 fluid with a positive level.
    /// </summary>
    public bool HasFluid(ChunkContext context, SByteVector position)
    {
        byte type, variant, layer, level;
        ReadChunkData(context, position, out type, out variant, out layer, out level);
        if (type != 2 && layer == 1 && level > 0)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Updates one cell in two phases. First, against live data, it settles the cell over fluid or
    /// drops fluid into the cell below. If it did not drop fluid, it then levels the cell against
    /// its four horizontal neighbours using cached values.
    /// </summary>
    public void SpreadFluid(ChunkContext context, int x, int y, int z)
    {
        SByteVector position;
        position.X = (sbyte)x;
        position.Y = (sbyte)y;
        position.Z = (sbyte)z;
        byte level = 0;
        byte type;
        byte layer = 0;
        byte remaining = 0;
        bool cached = TryGetChunkBytePair(context, position, out layer, out level);
        if (cached && level > 0 && IsFaceExposed((byte)0, (byte)0, layer, level))
        {
            byte belowLevel = 0;
            byte belowLayer;
            bool belowCached = TryGetChunkBytePair(context, position + IntVector3.Down, out belowLayer, out belowLevel);
            // A cell resting on layer-1 fluid becomes a full layer-1 cell when at least two
            // horizontal neighbours hold fluid. Otherwise it is cleared. Execution then continues
            // to the levelling phase.
            if (belowLayer == 1 && belowLevel > 0)
            {
                int fluidNeighbours = 0;
                if (HasFluid(context, position + IntVector3.Left))
                {
                    fluidNeighbours++;
                }
                if (HasFluid(context, position + IntVector3.Right))
                {
                    fluidNeighbours++;
                }
                if (HasFluid(context, position + IntVector3.Forward))
                {
                    fluidNeighbours++;
                }
                if (HasFluid(context, position + IntVector3.Back))
                {
                    fluidNeighbours++;
                }
                byte oldLayer, oldLevel;
                if (fluidNeighbours > 1)
                {
                    SetBlockAt(context, position, (byte)1, CellInfo.SubtypeMask, out oldLayer, out oldLevel);
                }
                else
                {
                    SetBlockAt(context, position, (byte)0, (byte)0, out oldLayer, out oldLevel);
                }
                context.Column.IsSaved = true;
            }
            else if (belowCached)
            {
                // A cell below that is not exposed counts as empty. When the cell below has room,
                // all movement this call goes downward and the method returns early.
                if (!IsFaceExposed((byte)0, (byte)0, belowLayer, belowLevel))
                {
                    belowLevel = 0;
                }
                if (belowLevel < CellInfo.SubtypeMask)
                {
                    byte amount = (byte)(CellInfo.SubtypeMask - belowLevel);
                    if (amount > level)
                    {
                        amount = level;
                    }
                    TransferFluid(context, position, position + IntVector3.Down, amount, CellInfo.SubtypeMask, (byte)2);
                    context.Column.IsSaved = true;
                    MarkDirty(context, position + IntVector3.Down);
                    return;
                }
            }
        }
        // The levelling phase reads the cached level from the start of the pass. The live level
        // may already be lower after the first phase, but TransferFluid still caps each move at
        // the live source level.
        cached = TryReadCache(position, out type, out layer, out level);
        remaining = level;
        if (cached && level > 0 && IsFaceExposed((byte)0, (byte)0, layer, level) && remaining > 0)
        {
            byte[] levels = new byte[4];
            byte[] layers = new byte[4];
            bool[] found = new bool[4];
            byte[] order = new byte[4];
            SByteVector[] neighbours = new SByteVector[4];
            order[0] = 0;
            order[1] = 1;
            order[2] = 2;
            order[3] = 3;
            // Layers 2..5 record the direction fluid arrived from. Swapping that direction into
            // slot 0 makes the same direction be tried first. For example, layer 4 gives order
            // {2,1,0,3}: right, forward, left, back.
            byte first = (byte)(layer - 2);
            order[0] = first;
            order[(int)first] = 0;
            neighbours[0] = position + IntVector3.Left;
            neighbours[1] = position + IntVector3.Forward;
            neighbours[2] = position + IntVector3.Right;
            neighbours[3] = position + IntVector3.Back;
            // Each neighbour receives the layer for the direction it lies in: left 2, forward 3,
            // right 4, back 5. GetDirectionVector turns these back into vectors.
            layers[0] = 2;
            layers[1] = 3;
            layers[2] = 4;
            layers[3] = 5;
            byte neighbourLayer;
            for (int i = 0; i < 4; i++)
            {
                found[i] = TryReadCache(neighbours[i], out type, out neighbourLayer, out levels[i]);
                if (!IsFaceExposed((byte)0, (byte)0, neighbourLayer, levels[i]))
                {
                    levels[i] = 0;
                }
            }
            // The target level is the mean of this cell and every found neighbour with a lower
            // level. count starts at 1 for this cell, so the division always happens.
            float average = level;
            int count = 1;
            for (int i = 0; i < 4; i++)
            {
                if (found[i] && levels[i] < level)
                {
                    count++;
                    average += levels[i];
                }
            }
            if (count > 0)
            {
                average /= count;
            }
            // The cell keeps the floor of the mean, but at least 1. Only the rest is available to
            // give away.
            byte kept = (byte)average;
            if (kept < 1)
            {
                kept = 1;
            }
            if (kept < remaining)
            {
                remaining -= kept;
            }
            else
            {
                remaining = 0;
            }
            // Neighbours are filled up to the ceiling of the mean. For example, level 8 with lower
            // neighbours 2 and 4 gives a mean of 4.67, so the cell keeps 4 and target is 5. The 2
            // receives 3 and the 4 receives the last 1.
            byte target = (byte)Math.Ceiling((double)average);
            for (int i = 0; i < 4; i++)
            {
                int index = order[i];
                if (found[index] && levels[index] < target && remaining > 0)
                {
                    byte amount = (byte)(target - levels[index]);
                    if (amount > remaining)
                    {
                        amount = remaining;
                    }
                    // Passing the source's cached level as capacity means no neighbour is raised
                    // above the level this cell started the pass with.
                    byte moved = TransferFluid(context, position, neighbours[index], amount, level, layers[index]);
                    remaining -= moved;
                    if (moved > 0)
                    {
                        context.Column.IsSaved = true;
                        MarkDirty(context, neighbours[index]);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Wraps the position first, so this flags the column that actually owns the cell. That may be
    /// a neighbour of context.
    /// </summary>
    public void MarkDirty(ChunkContext context, SByteVector position)
    {
        WrapToChunk(ref context, ref position);
        if (context != null && context.Column != null)
        {
            context.Column.IsSaved = true;
        }
    }

    /// <summary>
    /// Runs SpreadFluid over every cell of every loaded slice, in y, x, z order. Since each cell
    /// writes live data, earlier cells' moves affect the live reads of later ones.
    /// </summary>
    public void SpreadFluids(ChunkContext context)
    {
        for (int y = 0; y < 32; y++)
        {
            TileChunk slice = context.Column.GetChunk(y);
            if (slice != null)
            {
                for (sbyte x = 0; x < 32; x++)
                {
                    for (sbyte z = 0; z < 32; z++)
                    {
                        SpreadFluid(context, (int)x, y, (int)z);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Runs FlowDown over every cell of every loaded slice, using the same traversal as
    /// SpreadFluids.
    /// </summary>
    public void DrainFluids(ChunkContext context)
    {
        for (int y = 0; y < 32; y++)
        {
            TileChunk slice = context.Column.GetChunk(y);
            if (slice != null)
            {
                for (sbyte x = 0; x < 32; x++)
                {
                    for (sbyte z = 0; z < 32; z++)
                    {
                        FlowDown(context, (int)x, y, (int)z);
                    }
                }
            }
        }
    }

    private bool TryReadCache(SByteVector position, out byte type, out byte layer, out byte level)
    {
        return TryReadCache((int)position.X, (int)position.Y, (int)position.Z, out type, out layer, out level);
    }

    /// <summary>
    /// The cache is 34 cells per axis with a one-cell border, so x, y and z may each range from -1
    /// to 32. For example, (-1,-1,-1) maps to index 0 and (32,32,32) maps to 39303, the last slot.
    /// The return value is the stored flag, not the presence of data.
    /// </summary>
    private bool TryReadCache(int x, int y, int z, out byte type, out byte layer, out byte level)
    {
        int index = (z + 1) * 34 * 34 + (y + 1) * 34 + (x + 1);
        type = lightCells[index].Type;
        level = lightCells[index].Level;
        layer = lightCells[index].Layer;
        return lightCells[index].Flag > 0;
    }

    private void WriteCache(int x, int y, int z, byte flag, byte type, byte layer, byte level)
    {
        int index = (z + 1) * 34 * 34 + (y + 1) * 34 + (x + 1);
        lightCells[index].Type = type;
        lightCells[index].Layer = layer;
        lightCells[index].Level = level;
        lightCells[index].Flag = flag;
    }

    /// <summary>
    /// Snapshots the chunk and a one-cell border from the neighbouring chunks into lightCells. The
    /// flag is set to 1 where IsSolidNeighbor holds. Every position from -1 to 32 on each axis is
    /// wrapped to its owning chunk before it is read.
    /// </summary>
    public void FillCellCache(ChunkContext context)
    {
        for (int x = -1; x < 33; x++)
        {
            for (int y = -1; y < 33; y++)
            {
                for (int z = -1; z < 33; z++)
                {
                    ChunkContext cell = context;
                    SByteVector position = new SByteVector((sbyte)x, (sbyte)y, (sbyte)z);
                    WrapToChunk(ref cell, ref position);
                    byte type, variant, layer, level;
                    cell.Column.GetBlockQuad(position, out type, out variant, out layer, out level);
                    byte flag = 0;
                    if (IsSolidNeighbor(type, variant, layer, level))
                    {
                        flag = 1;
                    }
                    WriteCache(x, y, z, flag, type, layer, level);
                }
            }
        }
    }

    /// <summary>
    /// Simulates one chunk. It fills the cache, optionally spreads fluid, then applies the per-cell
    /// rules reading from that cache. Finally it stamps OffsetY with the current second and OffsetX
    /// with the current round. OffsetX is stamped even when the column is neither NeedsRebuild nor
    /// IsLoaded, so UpdateSimulationTick will not pick it again this round.
    /// </summary>
    public void UpdateChunkSimulation(ChunkContext context)
    {
        if (context.Column.NeedsRebuild || context.Column.IsLoaded)
        {
            bool newSecond = false;
            // OffsetY holds the last second this column processed. Layer-8 cells therefore advance
            // at most once per elapsed second.
            if (lastTickSecond > context.Column.OffsetY)
            {
                newSecond = true;
            }
            FillCellCache(context);
            if (context.Column.NeedsRebuild)
            {
                SpreadFluids(context);
            }
            for (int y = 0; y < 32; y++)
            {
                TileChunk slice = context.Column.GetChunk(y);
                if (slice != null)
                {
                    for (int z = 0; z < 32; z++)
                    {
                        for (int x = 0; x < 32; x++)
                        {
                            SByteVector position = new SByteVector((sbyte)x, (sbyte)y, (sbyte)z);
                            byte layer, level, type;
                            // The scan reads the snapshot taken before SpreadFluids ran, so it
                            // sees the state from the start of this update.
                            TryReadCache(position, out type, out layer, out level);
                            if (type != 2)
                            {
                                // An active layer-8 cell first tries to start new layer-8 cells in
                                // all six neighbours with its own level as strength. It then grows
                                // by one per second up to 15 while GetSpreadInfo still finds stock
                                // for it, and is cleared once none is found.
                                if (newSecond && layer == 8 && level > 0)
                                {
                                    TrySpread(context, position + IntVector3.Left, level);
                                    TrySpread(context, position + IntVector3.Right, level);
                                    TrySpread(context, position + IntVector3.Forward, level);
                                    TrySpread(context, position + IntVector3.Back, level);
                                    TrySpread(context, position + IntVector3.Up, level);
                                    TrySpread(context, position + IntVector3.Down, level);
                                    byte stock, currentLevel, oldLayer, oldLevel;
                                    if (GetSpreadInfo(context, position, out stock, out currentLevel))
                                    {
                                        if (level < 15)
                                        {
                                            SetBlockAt(context, position, (byte)8, (byte)(level + 1), out oldLayer, out oldLevel);
                                            context.Column.IsSaved = true;
                                        }
                                    }
                                    else
                                    {
                                        SetBlockAt(context, position, (byte)0, (byte)0, out oldLayer, out oldLevel);
                                        context.Column.IsSaved = true;
                                    }
                                }
                                // A layer-1 cell whose upper neighbour passes IsLitAt pushes its
                                // level sideways. Each neighbour is tagged with the layer for the
                                // direction it lies in.
                                if (layer == 1 && level > 0)
                                {
                                    byte fluidLevel = level;
                                    if (IsLitAt(context, position + IntVector3.Up))
                                    {
                                        SetFluidLevel(context, position + IntVector3.Left, (byte)2, fluidLevel);
                                        SetFluidLevel(context, position + IntVector3.Right, (byte)4, fluidLevel);
                                        SetFluidLevel(context, position + IntVector3.Back, (byte)5, fluidLevel);
                                        SetFluidLevel(context, position + IntVector3.Forward, (byte)3, fluidLevel);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            context.Column.OffsetY = lastTickSecond;
        }
        context.Column.OffsetX = nextRoomId;
    }

    /// <summary>
    /// Returns true with the stock of the first item definition found, either at the cell itself
    /// or, for an empty cell (type 0), at the cells below, left, forward, right and back in that
    /// order. level reports the cell's own layer-8 level, or 0. Solid cells (type 2) always return
    /// false.
    /// </summary>
    private bool GetSpreadInfo(ChunkContext context, SByteVector position, out byte stock, out byte level)
    {
        stock = 0;
        level = 0;
        byte layer, blockLevel, type, variant;
        ReadChunkData(context, position, out type, out variant, out layer, out blockLevel);
        if (type == 2)
        {
            return false;
        }
        if (type != 2 && layer == 8 && blockLevel > 0)
        {
            level = blockLevel;
        }
        if (type != 2 && type != 0)
        {
            // Variant indexes the definition list for this kind, so it must be within that list.
            int kind = GetChannelIndex(type);
            if (ItemsByKind.ContainsKey(kind))
            {
                ItemDefinition definition = ItemsByKind[kind][(int)variant];
                if (definition.Stock > 0)
                {
                    stock = (byte)definition.Stock;
                    return true;
                }
            }
        }
        if (type == 0)
        {
            SByteVector[] neighbours = new SByteVector[5];
            neighbours[0] = position + IntVector3.Down;
            neighbours[1] = position + IntVector3.Left;
            neighbours[2] = position + IntVector3.Forward;
            neighbours[3] = position + IntVector3.Right;
            neighbours[4] = position + IntVector3.Back;
            for (int i = 0; i < neighbours.Length; i++)
            {
                ReadChunkData(context, neighbours[i], out type, out variant, out layer, out blockLevel);
                if (type != 0)
                {
                    int kind = GetChannelIndex(type);
                    if (ItemsByKind.ContainsKey(kind))
                    {
                        ItemDefinition definition = ItemsByKind[kind][(int)variant];
                        if (definition.Stock > 0)
                        {
                            stock = (byte)definition.Stock;
                            return true;
                        }
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Starts a layer-8 cell at level 1 where stock is found and none is active yet. The source
    /// strength must exceed 15 minus the stock. For example, stock 5 needs strength 11 or more,
    /// which a growing source reaches after enough seconds at one step per second.
    /// </summary>
    private void TrySpread(ChunkContext context, SByteVector position, byte strength)
    {
        byte stock = 0;
        byte level = 0;
        if (GetSpreadInfo(context, position, out stock, out level) && level == 0 && strength > 15 - stock)
        {
            byte oldLayer = 0;
            byte oldLevel = 0;
            SetBlockAt(context, position, (byte)8, (byte)1, out oldLayer, out oldLevel);
            context.Column.IsSaved = true;
        }
    }

    /// <summary>
    /// Inverse of the layer tags in SpreadFluid: 2 gives left, 3 forward, 4 right and 5 backward.
    /// Any other layer gives no direction.
    /// </summary>
    private SingleVector3 GetDirectionVector(byte layer)
    {
        switch (layer)
        {
            case 2:
                return SingleVector3.Left;
            case 3:
                return SingleVector3.Forward;
            case 4:
                return SingleVector3.Right;
            case 5:
                return SingleVector3.Backward;
            default:
                return SingleVector3.Zero;
        }
    }

    /// <summary>
    /// Classifies a cell for surface meshing. It returns 0 for solid, 1 for an open surface (this
    /// cell has fluid and the cell above has none), 2 when fluid lies above, and -1 when both are
    /// empty. height is set to this cell's level as a fraction of SubtypeMask for 1 and 2, and to 0
    /// for -1. direction is written only for 1.
    /// </summary>
    public int SampleFluidSurface(ChunkContext context, SByteVector position, ref float height, ref SingleVector3 direction)
    {
        byte type, variant, layer, level;
        ReadChunkData(context, position, out type, out variant, out layer, out level);
        if (type == 2)
        {
            return 0;
        }
        float above = (float)GetChunkByte(context, position + IntVector3.Up) / (float)CellInfo.SubtypeMask;
        float here = (float)GetChunkByte(context, position) / (float)CellInfo.SubtypeMask;
        if (above == 0f && here > 0f)
        {
            height = here;
            direction = GetDirectionVector(layer);
            return 1;
        }
        if (above > 0f)
        {
            height = here;
            return 2;
        }
        height = 0f;
        return -1;
    }

    private SingleVector3 GetBlockColorAt(ChunkContext context, SByteVector position)
    {
        WrapToChunk(ref context, ref position);
        if (context.Column != null)
        {
            return context.Column.GetBlockColor(position);
        }
        return SingleVector3.Zero;
    }

    /// <summary>
    /// Computes the height of the vertex shared by the four cells around it (back-left, left, this,
    /// back) as the average of their surface heights. It also adds a flow direction onto the flow
    /// passed in. Any cell that is covered or empty sets the Y component to 1.
    /// </summary>
    public float ComputeFluidFlow(ChunkContext context, SByteVector position, ref SingleVector3 flow)
    {
        int[] states = new int[4];
        float[] heights = new float[4];
        SByteVector[] corners = new SByteVector[4];
        float falling = 0f;
        SingleVector3[] directions = new SingleVector3[4];
        corners[0] = position + IntVector3.Back + IntVector3.Left;
        corners[1] = position + IntVector3.Left;
        corners[2] = position;
        corners[3] = position + IntVector3.Back;
        states[0] = SampleFluidSurface(context, corners[0], ref heights[0], ref directions[0]);
        // A cell with fluid above pushes flow diagonally away from itself, and an empty cell pulls
        // it diagonally toward itself. Either way the cell counts as 1 in the average, so an empty
        // cell adds height 0.
        if (states[0] == 2)
        {
            falling = 1f;
            states[0] = 1;
            flow = flow + (SingleVector3.Right + SingleVector3.Forward);
        }
        if (states[0] == -1)
        {
            falling = 1f;
            states[0] = 1;
            flow = flow + (SingleVector3.Left + SingleVector3.Backward);
        }
        states[1] = SampleFluidSurface(context, corners[1], ref heights[1], ref directions[1]);
        if (states[1] == 2)
        {
            falling = 1f;
            states[1] = 1;
            flow = flow + (SingleVector3.Right + SingleVector3.Backward);
        }
        if (states[1] == -1)
        {
            falling = 1f;
            states[1] = 1;
            flow = flow + (SingleVector3.Left + SingleVector3.Forward);
        }
        states[2] = SampleFluidSurface(context, corners[2], ref heights[2], ref directions[2]);
        if (states[2] == 2)
        {
            falling = 1f;
            states[2] = 1;
            flow = flow + (SingleVector3.Left + SingleVector3.Backward);
        }
        if (states[2] == -1)
        {
            falling = 1f;
            states[2] = 1;
            flow = flow + (SingleVector3.Right + SingleVector3.Forward);
        }
        states[3] = SampleFluidSurface(context, corners[3], ref heights[3], ref directions[3]);
        if (states[3] == 2)
        {
            falling = 1f;
            states[3] = 1;
            flow = flow + (SingleVector3.Left + SingleVector3.Forward);
        }
        if (states[3] == -1)
        {
            falling = 1f;
            states[3] = 1;
            flow = flow + (SingleVector3.Right + SingleVector3.Backward);
        }
        // Solid cells return state 0 and leave their height at 0, so they drop out of both the
        // count and the total. For example, states 1,1,1,0 with heights 0.5, 0.5 and 0.75 give
        // 1.75 / 3 = 0.583.
        int count = 0;
        float total = 0f;
        // The surfaces' own direction vectors are used only when no corner produced a push or
        // pull.
        if (flow.IsZero())
        {
            for (int i = 0; i < 4; i++)
            {
                flow = flow + directions[i];
            }
        }
        for (int i = 0; i < 4; i++)
        {
            count += states[i];
            total += heights[i];
        }
        if (!flow.IsZero())
        {
            flow.Normalize();
        }
        // Y is overwritten after normalizing, so it carries the falling flag rather than a
        // direction component.
        flow.Y = falling;
        return total / count;
    }

    /// <summary>
    /// Replaces the buffer in slot with one holding the first count vertices. The old buffer is
    /// released first, so a count of 0 leaves the slot released with nothing allocated.
    /// </summary>
    private void UploadVertices(ref BufferSlot slot, CellData[] vertices, int count)
    {
        try
        {
            GameServices.BufferPool.Release(ref slot);
            if (count > 0)
            {
                if (base.GraphicsDevice.IsDisposed)
                {
                    throw new Exception(StringTable.Get(328270688));
                }
                slot = GameServices.BufferPool.Allocate(count);
                VertexBuffer buffer = slot.GetBuffer();
                buffer.SetData<CellData>(0, vertices, 0, count, TileTable.ColorVertexLayout.VertexStride);
            }
        }
        catch (ObjectDisposedException disposed)
        {
            AppLog.AppendLine(disposed.ToString());
            throw disposed;
        }
        catch (Exception fail)
        {
            AppLog.AppendLine(fail.ToString());
            throw fail;
        }
    }

    /// <summary>
    /// Emits the quads for the entity record at a cell at most once. Flags is set to 1 after
    /// emitting, so later calls skip the record until something resets Flags to 0. Records whose
    /// cell kind is 2 are never emitted.
    /// </summary>
    public void AddEntityQuads(ChunkContext context, SByteVector position, CellList list)
    {
        WrapToChunk(ref context, ref position);
        if (context.Column != null)
        {
            TileChunk slice = context.Column.GetChunk((int)position.Y);
            if (slice != null)
            {
                EntityRecord record = slice.GetEntryAt((int)position.X, (int)position.Z);
                if (record != null && record.Cell.GetKind() != 2 && record.Flags == 0)
                {
                    EmitColumnQuads(context.Column, record, 1, 1, list);
                    record.Flags = 1;
                }
            }
        }
    }

    /// <summary>
    /// Uses the same 0-1-2 and 0-2-3 split and winding as MeshQuad.
    /// </summary>
    public void AddQuad(CellData first, CellData second, CellData third, CellData fourth, CellList list)
    {
        list.Add(first);
        list.Add(second);
        list.Add(third);
        list.Add(first);
        list.Add(third);
        list.Add(fourth);
    }

    /// <summary>
    /// Multiplies two colours channel by channel in the 0..1 range and rounds back to bytes. For
    /// example, 128 × 255 gives 128 and 128 × 128 gives (128/255)² × 255 + 0.5, which truncates to
    /// 64.
    /// </summary>
    public void MultiplyColors(ref byte red, ref byte green, ref byte blue, byte red1, byte green1, byte blue1, byte red2, byte green2, byte blue2)
    {
        float r1 = red1 / 255f;
        float g1 = green1 / 255f;
        float b1 = blue1 / 255f;
        float r2 = red2 / 255f;
        float g2 = green2 / 255f;
        float b2 = blue2 / 255f;
        float r = r1 * r2;
        float g = g1 * g2;
        float b = b1 * b2;
        red = (byte)(r * 255d + 0.5);
        green = (byte)(g * 255d + 0.5);
        blue = (byte)(b * 255d + 0.5);
    }
}
