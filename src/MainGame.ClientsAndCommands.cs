/*
 * Keeps the world and its network clients in step. Block edits sit in actionQueue until
 * TakeReadyUpdates hands over the requests whose column has reached Generation 20.
 * ApplyQueuedActions applies their PendingRequests under lockObject in fixed passes, then
 * RecordBatchTimings rebuilds, meshes and lights every touched column and records how long each
 * stage took. Chunk data arriving from the network goes to a ready column or to pendingColumns,
 * and MergeLoadedChunk folds the pending copy in later. ReadClientPackets reads a type byte and a
 * length, then passes each message to its reader once the whole body has arrived; chat text goes
 * to ExecuteCommand.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.IO;



using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

public sealed partial class MainGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// Folds the pending copy with the same ChunkKey into column, then drops that copy from
    /// pendingColumns. If no pending copy matches, the column is left as it is.
    /// </summary>
    public void MergeLoadedChunk(ChunkColumn column)
    {
        ChunkColumn pending = null;
        foreach (ChunkColumn candidate in pendingColumns)
        {
            if (candidate.ChunkKey.X == column.ChunkKey.X && candidate.ChunkKey.Y == column.ChunkKey.Y && candidate.ChunkKey.Z == column.ChunkKey.Z)
            {
                pending = candidate;
                break;
            }
        }
        if (pending != null)
        {
            // Each column holds 32 sub-chunks of 1024 cells, so the loops cover every cell of
            // every sub-chunk the pending copy holds.
            for (int chunkIndex = 0; chunkIndex < 32; chunkIndex++)
            {
                TileChunk source = pending.GetChunk(chunkIndex);
                if (source != null)
                {
                    TileChunk target = column.GetOrLoadChunk(chunkIndex);
                    for (int cell = 0; cell < 1024; cell++)
                    {
                        // Only solid cells are copied, so empty cells in the pending copy never
                        // overwrite what the column already has.
                        if (source.IsTileSolid(cell))
                        {
                            target.AssignCell(cell, source.GetCellState(cell));
                        }
                    }
                }
            }
            // Observers from the pending copy are appended after those the column already has;
            // FindNodeAt returns the first match, so an existing observer at the same offset is
            // the one found.
            foreach (Blueprint blueprint in pending.Observers)
            {
                column.Observers.AddLast(blueprint);
            }
            RegisterChunk(column);
            // The search loop above has already finished, so taking the entry out of
            // pendingColumns here does not disturb an open enumeration.
            pendingColumns.Remove(pending);
        }
    }
    /// <summary>
    /// Only one stack is ever drawn from. The first stack of the right kind that holds at least
    /// amount is reduced, and amounts are never split across stacks. With stacks of 3 and 4 and
    /// amount 5, the result is false even though 7 are held.
    /// </summary>
    private bool TryConsumeStock(GridCell3[] cells, int itemId, int amount)
    {
        for (int index = 0; index < cells.Length; index++)
        {
            if (cells[index].Stack != null && cells[index].Stack.Kind == itemId && cells[index].Stack.Count >= amount)
            {
                cells[index].Stack.Count -= amount;
                return true;
            }
        }
        return false;
    }
    private bool TryConsumeFromSlot(byte bankId, byte slot, byte flag, byte variant)
    {
        // Bank 0 succeeds without consuming anything.
        if (bankId == 0)
        {
            return true;
        }
        else
        {
            ChunkSection bank = GetBank(bankId);
            if (bank != null)
            {
                // When mode is 1, the call succeeds without consuming anything. ReadSessionHeader
                // sets mode from the network.
                if (mode == 1)
                {
                    return true;
                }
                else
                {
                    // slot is a byte, so the index stays within 0..255.
                    GridCell3[] cells = BuildSlotArray(bank, 256);
                    if (cells[(int)slot] != null && cells[(int)slot].Stack != null && cells[(int)slot].Stack.Count > 0)
                    {
                        // A slot with a positive count loses exactly one item per call. A slot
                        // that is null or empty makes the call fail.
                        cells[(int)slot].Stack.Count--;
                        return true;
                    }
                }
            }
        }
        return false;
    }
    /// <summary>
    /// Runs every stage for one column in a fixed order: flush, rebuild, meshes, lighting, relight,
    /// map update. Each stage is timed by restarting sectionClock just before it.
    /// </summary>
    public void RecordFrameTiming(ChunkContext context)
    {
        frameClock.Restart();
        float startTime = 0.0f;
        float flushTime = 0.0f;
        float rebuildTime = 0.0f;
        float meshTime = 0.0f;
        float lightTime = 0.0f;
        float relightTime = 0.0f;
        float updateTime = 0.0f;
        sectionClock.Restart();
        // sectionClock was restarted on the line before, so startTime is close to zero.
        startTime = sectionClock.ElapsedMilliseconds();
        sectionClock.Restart();
        FlushChunkColumns(context.Column);
        flushTime = sectionClock.ElapsedMilliseconds();
        sectionClock.Restart();
        RebuildChunk(context);
        rebuildTime = sectionClock.ElapsedMilliseconds();
        sectionClock.Restart();
        BuildMeshes(context, false);
        meshTime = sectionClock.ElapsedMilliseconds();
        sectionClock.Restart();
        ComputeChunkLighting(context);
        lightTime = sectionClock.ElapsedMilliseconds();
        sectionClock.Restart();
        RelightChunk(context);
        relightTime = sectionClock.ElapsedMilliseconds();
        sectionClock.Restart();
        ProcessMapUpdate(context);
        updateTime = sectionClock.ElapsedMilliseconds();
        // Generation 20 is the value that TakeReadyUpdates and DequeueNextRequest test for, so
        // only from here on does the column count as ready for queued edits.
        context.Column.Generation = 20;
        SharedState.PushSamples(frameClock.ElapsedMilliseconds(), startTime, flushTime, rebuildTime, meshTime, lightTime, relightTime, updateTime);
    }
    /// <summary>
    /// Runs the same stages as RecordFrameTiming over many columns, one stage at a time. Every
    /// column is flushed before any column is rebuilt, and so on. Contexts whose Column is null are
    /// skipped at every stage.
    /// </summary>
    public void RecordBatchTimings(ChunkContext[] contexts)
    {
        frameClock.Restart();
        float startTime = 0.0f;
        float flushTime = 0.0f;
        float rebuildTime = 0.0f;
        float meshTime = 0.0f;
        float lightTime = 0.0f;
        float relightTime = 0.0f;
        float updateTime = 0.0f;
        sectionClock.Restart();
        startTime = sectionClock.ElapsedMilliseconds();
        sectionClock.Restart();
        foreach (ChunkContext context in contexts)
        {
            if (context.Column != null)
            {
                FlushChunkColumns(context.Column);
            }
        }
        flushTime = sectionClock.ElapsedMilliseconds();
        // The terrain pass runs after flushTime is read and before the clock restarts, so its time
        // shows up only in the frame total.
        foreach (ChunkContext context in contexts)
        {
            if (context.Column != null)
            {
                RebuildTerrain(context, true);
            }
        }
        sectionClock.Restart();
        foreach (ChunkContext context in contexts)
        {
            if (context.Column != null)
            {
                RebuildChunk(context);
            }
        }
        rebuildTime = sectionClock.ElapsedMilliseconds();
        sectionClock.Restart();
        foreach (ChunkContext context in contexts)
        {
            if (context.Column != null)
            {
                BuildMeshes(context, false);
            }
        }
        meshTime = sectionClock.ElapsedMilliseconds();
        sectionClock.Restart();
        foreach (ChunkContext context in contexts)
        {
            if (context.Column != null)
            {
                ComputeChunkLighting(context);
            }
        }
        lightTime = sectionClock.ElapsedMilliseconds();
        sectionClock.Restart();
        foreach (ChunkContext context in contexts)
        {
            if (context.Column != null)
            {
                RelightChunk(context);
            }
        }
        relightTime = sectionClock.ElapsedMilliseconds();
        sectionClock.Restart();
        foreach (ChunkContext context in contexts)
        {
            if (context.Column != null)
            {
                ProcessMapUpdate(context);
            }
        }
        updateTime = sectionClock.ElapsedMilliseconds();
        // Generation is set only after every stage has run on every column, so none of them counts
        // as ready partway through the batch.
        foreach (ChunkContext context in contexts)
        {
            if (context.Column != null)
            {
                context.Column.Generation = 20;
            }
        }
        SharedState.PushSamples(frameClock.ElapsedMilliseconds(), startTime, flushTime, rebuildTime, meshTime, lightTime, relightTime, updateTime);
    }
    /// <summary>
    /// Takes requests out of actionQueue and returns only those whose column has reached Generation
    /// 20. Either every request with Index 0 is taken, or, when there is none, only the first
    /// request in the queue. Example: a queue of [A(2), B(0), C(0)] yields B and C, while [A(2),
    /// D(3)] yields only A.
    /// </summary>
    public LinkedList<Slot> TakeReadyUpdates()
    {
        // Check if any chunks are okay and remove them from the list.
        LinkedList<Slot> ready = new LinkedList<Slot>();
        bool found = false;
        // ApplyQueuedActions calls this while it already holds lockObject. A C# lock can be
        // re-entered by the thread that holds it, so this does not block.
        lock (lockObject)
        {
            foreach (Slot request in actionQueue)
            {
                if (request.Index == 0)
                {
                    ready.AddLast(request);
                    found = true;
                }
            }
            if (!found)
            {
                foreach (Slot request in actionQueue)
                {
                    ready.AddLast(request);
                    break;
                }
            }
            // Removal runs in its own loop because changing a LinkedList while a foreach walks it
            // makes the enumerator throw.
            foreach (Slot request in ready)
            {
                actionQueue.Remove(request);
            }
            LinkedList<Slot> notReady = new LinkedList<Slot>();
            foreach (Slot request in ready)
            {
                // A request whose cell or column cannot be found is neither returned nor queued
                // again, so it is dropped for good.
                ChunkContext context = FindCell(request.Item);
                bool isReady = false;
                if (context != null)
                {
                    if (context.Column != null)
                    {
                        if (context.Column.Generation == 20)
                        {
                            isReady = true;
                        }
                        else
                        {
                            // Still generating: queued again so that its edits run once it is done.
                            actionQueue.AddLast(request);
                        }
                    }
                }
                if (!isReady)
                {
                    notReady.AddLast(request);
                }
            }
            // Requests that are not ready are removed from ready only after the walk over ready
            // has finished.
            foreach (Slot request in notReady)
            {
                ready.Remove(request);
            }
        }

        return ready;
    }
    /// <summary>
    /// Writes 128 or 0 to the cell as a block value. The value is 128 only when none of the eight
    /// cells in the 2x2x2 block reaching Left, Down and Back from cell reads 0, and none of the
    /// four upper cells (left-back, left, centre, back) holds one of the values listed below.
    /// Example: a centre value of 19 gives 0 whatever the others hold.
    /// </summary>
    public void RefreshCellFlags(ChunkColumn column, SByteVector cell)
    {
        byte flag = 128;
        int leftDownBack = ComputeCellIndex(column, cell + IntVector3.Left + IntVector3.Down + IntVector3.Back);
        int leftDown = ComputeCellIndex(column, cell + IntVector3.Left + IntVector3.Down);
        int down = ComputeCellIndex(column, cell + IntVector3.Down);
        int downBack = ComputeCellIndex(column, cell + IntVector3.Down + IntVector3.Back);
        int leftBack = ComputeCellIndex(column, cell + IntVector3.Left + IntVector3.Back);
        int left = ComputeCellIndex(column, cell + IntVector3.Left);
        int center = ComputeCellIndex(column, cell);
        int back = ComputeCellIndex(column, cell + IntVector3.Back);
        if (leftDownBack == 0 || leftDown == 0 || down == 0 || downBack == 0 || leftBack == 0 || left == 0 || center == 0 || back == 0)
        {
            flag = 0;
        }
        // Each upper cell has its own list of values that clear the flag. For example, 22 clears
        // the flag in the left-back cell but not in the others.
        switch (leftBack)
        {
            case 4: flag = 0; break;
            case 6: flag = 0; break;
            case 12: flag = 0; break;
            case 14: flag = 0; break;
            default: if (leftBack == 13 || leftBack == 22) flag = 0; break;
        }
        if (left == 4 || left == 5 || left == 11 || left == 14 || left == 13 || left == 21)
        {
            flag = 0;
        }
        switch (center)
        {
            case 3: flag = 0; break;
            case 5: flag = 0; break;
            case 11: flag = 0; break;
            default: if (center == 12 || center == 13 || center == 19) flag = 0; break;
        }
        switch (back)
        {
            case 3: flag = 0; break;
            case 6: flag = 0; break;
            case 11: flag = 0; break;
            default: if (back == 12 || back == 14 || back == 20) flag = 0; break;
        }
        column.SetBlockValue(cell, flag);
    }
    /// <summary>
    /// Adds a weight of 1/(1+d)^2 for each of the 26 neighbours whose block value is 128, where d
    /// is the distance to that neighbour. A face neighbour gives 0.25, an edge neighbour about
    /// 0.172 and a corner neighbour about 0.134, so all 26 together give about 4.63.
    /// </summary>
    public bool IsCrowdedAt(ChunkColumn column, SByteVector cell, double threshold, byte kind)
    {
        float total = 0.0f;
        for (int x = 0; x < 3; x++)
        {
            for (int y = 0; y < 3; y++)
            {
                for (int z = 0; z < 3; z++)
                {
                    if (x != 1 || y != 1 || z != 1)
                    {
                        SByteVector neighbour = cell;
                        neighbour.X = (sbyte)(neighbour.X + (sbyte)(x - 1));
                        neighbour.Y = (sbyte)(neighbour.Y + (sbyte)(y - 1));
                        neighbour.Z = (sbyte)(neighbour.Z + (sbyte)(z - 1));
                        ChunkColumn neighbourColumn = column;
                        // Offsets of -1..1 can leave the local range, so WrapToChunk moves both
                        // the column and the position into the chunk that owns the neighbour.
                        WrapToChunk(ref neighbourColumn, ref neighbour);
                        if (neighbourColumn.GetBlockValue(neighbour) == 128)
                        {
                            float dx = x - 1;
                            float dy = y - 1;
                            float dz = z - 1;
                            float falloff = 1.0f + (float)Math.Sqrt((double)(dx * dx + dy * dy + dz * dz));
                            falloff *= falloff;
                            float weight = 1.0f / falloff;
                            total += weight;
                        }
                    }
                }
            }
        }
        // With threshold 0, four face neighbours (1.0) pass this test and three (0.75) do not.
        if (threshold + total > 0.8f)
        {
            return true;
        }
        return false;
    }
    /// <summary>
    /// Uses the same neighbour weights as IsCrowdedAt but returns true when the sum minus threshold
    /// is below 3.5. With threshold 0, all neighbours except the eight corners sum to about 3.56
    /// and give false; removing one face neighbour as well brings the sum to about 3.31 and gives
    /// true.
    /// </summary>
    public bool IsSparselyPopulated(ChunkColumn column, SByteVector cell, double threshold, byte kind)
    {
        float total = 0.0f;
        for (int x = 0; x < 3; x++)
        {
            for (int y = 0; y < 3; y++)
            {
                for (int z = 0; z < 3; z++)
                {
                    if (x != 1 || y != 1 || z != 1)
                    {
                        SByteVector neighbour = cell;
                        neighbour.X = (sbyte)(neighbour.X + (sbyte)(x - 1));
                        neighbour.Y = (sbyte)(neighbour.Y + (sbyte)(y - 1));
                        neighbour.Z = (sbyte)(neighbour.Z + (sbyte)(z - 1));
                        ChunkColumn neighbourColumn = column;
                        WrapToChunk(ref neighbourColumn, ref neighbour);
                        if (neighbourColumn.GetBlockValue(neighbour) == 128)
                        {
                            float dx = x - 1;
                            float dy = y - 1;
                            float dz = z - 1;
                            float falloff = 1.0f + (float)Math.Sqrt((double)(dx * dx + dy * dy + dz * dz));
                            falloff *= falloff;
                            float weight = 1.0f / falloff;
                            total += weight;
                        }
                    }
                }
            }
        }
        if (total - threshold < 3.5f)
        {
            return true;
        }
        return false;
    }
    public void SetStatusCode(byte code, byte slot)
    {
        CellInfo.IsKnownKind(code);
    }
    /// <summary>
    /// Finds the node at cell and places it, clearing its footprint and then setting its boxes.
    /// </summary>
    public void ApplyNodeAtCell(ChunkColumn column, SByteVector cell)
    {
        Blueprint blueprint = FindNodeAt(column, cell);
        if (blueprint != null)
        {
            PlaceNodeWithConnections(column, blueprint);
        }
    }

    /// <summary>
    /// Only clears the node's footprint; the node stays in Observers. ApplyPendingStructures
    /// removes it from Observers itself after calling PlaceNodeFootprint.
    /// </summary>
    public void RemoveNodeAtCell(ChunkColumn column, SByteVector cell)
    {
        Blueprint blueprint = FindNodeAt(column, cell);
        if (blueprint != null)
        {
            PlaceNodeFootprint(column, blueprint);
        }
    }
    /// <summary>
    /// Splits the world position into a chunk and a local cell. The result is null when that chunk
    /// is not loaded or no node has that offset.
    /// </summary>
    public Blueprint FindNodeForCell(BlockPosition position)
    {
        ChunkCoord coord = VoxelToChunk(position);
        ChunkColumn column = GetChunkAt(coord);
        if (column != null)
        {
            return FindNodeAt(column, VoxelToLocal(position));
        }
        return null;
    }
    /// <summary>
    /// A linear scan that returns the first observer whose Offset equals cell. A later observer
    /// with the same offset is never found.
    /// </summary>
    public Blueprint FindNodeAt(ChunkColumn column, SByteVector cell)
    {
        foreach (Blueprint blueprint in column.Observers)
        {
            if (blueprint.Offset.X == cell.X && blueprint.Offset.Y == cell.Y && blueprint.Offset.Z == cell.Z)
            {
                return blueprint;
            }
        }
        return null;
    }
    /// <summary>
    /// Origin is used here as the box size, starting at the chunk origin plus Offset. An Origin of
    /// (2,3,1) releases 6 cells, and a component of 0 or less releases none.
    /// </summary>
    public void PlaceNodeFootprint(ChunkColumn column, Blueprint blueprint)
    {
        for (int x = 0; x < blueprint.Origin.X; x++)
        {
            for (int y = 0; y < blueprint.Origin.Y; y++)
            {
                for (int z = 0; z < blueprint.Origin.Z; z++)
                {
                    BlockPosition position = ChunkToVoxelOrigin(column.ChunkKey) + blueprint.Offset;
                    position.X = position.X + x;
                    position.Y = position.Y + y;
                    position.Z = position.Z + z;
                    ReleaseCell(position);
                }
            }
        }
    }
    /// <summary>
    /// Clears the same box as PlaceNodeFootprint, then writes each box of the part selected by
    /// Flags. Clearing comes first so cells from the other part do not remain.
    /// </summary>
    public void PlaceNodeWithConnections(ChunkColumn column, Blueprint blueprint)
    {
        ChunkData part = blueprint.Parts[blueprint.Flags];
        for (int x = 0; x < blueprint.Origin.X; x++)
        {
            for (int y = 0; y < blueprint.Origin.Y; y++)
            {
                for (int z = 0; z < blueprint.Origin.Z; z++)
                {
                    BlockPosition position = ChunkToVoxelOrigin(column.ChunkKey) + blueprint.Offset;
                    position.X = position.X + x;
                    position.Y = position.Y + y;
                    position.Z = position.Z + z;
                    ReleaseCell(position);
                }
            }
        }
        // Boxes are placed relative to Offset plus Extent, not relative to the start of the
        // cleared box.
        BlockPosition origin = ToVoxelPosition(column.ChunkKey, blueprint.Offset + blueprint.Extent);
        foreach (BlockEntry2 entry in part.Boxes)
        {
            SByteVector local = entry.Extent;
            BlockPosition target = new BlockPosition(origin.X, origin.Y, origin.Z);
            // Local X runs along Anchor, Y runs up and Z runs along Pivot. A box at (2,1,0) lands
            // at origin + 2*Anchor + Up.
            target += blueprint.Anchor * local.X;
            target += IntVector3.Up * local.Y;
            target += blueprint.Pivot * local.Z;
            // The block id is turned to match Pivot before it is written. A non-zero Group is
            // passed on through SetVoxelKindBasic.
            byte blockId = RotateBlock(entry.Layer, blueprint.Pivot);
            if (entry.Group != 0)
            {
                SetVoxelKindBasic(target, blockId, entry.Group);
            }
            else
            {
                SetVoxelKind(target, blockId);
            }
        }
    }
    /// <summary>
    /// Applies one structure change per column that has a MeshBuilder, chosen by MeshBuilder.Id: 1
    /// removes a node, 0 creates one from a Heroes template, 2 switches a node's part. The requests
    /// themselves stay in actionQueue.
    /// </summary>
    public void ApplyPendingStructures()
    {
        // Update blocks.
        LinkedList<Slot> pending = new LinkedList<Slot>();
        ChunkColumn column = null;
        lock (lockObject)
        {
            // Requests are gathered first and changed in a second loop, because the changes add to
            // and remove from Observers.
            foreach (Slot request in actionQueue)
            {
                column = GetChunkAt(request.Item);
                if (column != null)
                {
                    if (column.MeshBuilder != null)
                    {
                        pending.AddLast(request);
                    }
                }
            }
            if (pending != null)
            {
                foreach (Slot request in pending)
                {
                    column = GetChunkAt(request.Item);
                    if (column != null)
                    {
                        if (column.MeshBuilder != null)
                        {
                            switch (column.MeshBuilder.Id)
                            {
                                case 1:
                                    Blueprint removed = FindNodeAt(column, column.MeshBuilder.Bone);
                                    // A remove request for an offset with no node does nothing
                                    // except clear MeshBuilder.
                                    if (removed != null)
                                    {
                                        PlaceNodeFootprint(column, removed);
                                        column.Observers.Remove(removed);
                                    }
                                    break;
                                case 0:
                                    ChunkData template = Heroes[column.MeshBuilder.Parent];
                                    Blueprint created = new Blueprint(template, column.MeshBuilder.Bone, column.MeshBuilder.Minimum, column.MeshBuilder.Maximum, column.MeshBuilder.Center, column.MeshBuilder.Extent);
                                    column.Observers.AddLast(created);
                                    ApplyNodeAtCell(column, column.MeshBuilder.Bone);
                                    break;
                                case 2:
                                    Blueprint toggled = FindNodeAt(column, column.MeshBuilder.Bone);
                                    if (toggled != null)
                                    {
                                        // Flags alternates between 0 and 1, so it selects Parts[0]
                                        // or Parts[1] in PlaceNodeWithConnections.
                                        toggled.Flags++;
                                        if (toggled.Flags > 1)
                                        {
                                            toggled.Flags = 0;
                                        }
                                        PlaceNodeWithConnections(column, toggled);
                                    }
                                    break;
                            }
                            // MeshBuilder is cleared even for an unknown Id. A second request for
                            // the same column in this batch then finds it null and is skipped.
                            column.MeshBuilder = null;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Walks chunkCache in order, remembering each key, up to the first entry whose column is at
    /// Generation 20. It then removes every remembered key, including the one found. Example: [a
    /// (not ready), b (ready), c] removes a and b, returns b's context and leaves c.
    /// </summary>
    public ChunkContext DequeueNextRequest()
    {
        Slot found = null;
        if (chunkCache.Count > 0)
        {
            LinkedList<Tuple<int, int, int>> keys = new LinkedList<Tuple<int, int, int>>();
            foreach (KeyValuePair<Tuple<int, int, int>, Slot> pair in chunkCache)
            {
                keys.AddLast(pair.Key);
                ChunkContext context = FindCell(pair.Value.Item);
                if (context != null)
                {
                    if (context.Column != null)
                    {
                        if (context.Column.Generation == 20)
                        {
                            found = pair.Value;
                            break;
                        }
                    }
                }
            }
            foreach (Tuple<int, int, int> key in keys)
            {
                chunkCache.Remove(key);
            }
        }
        if (found != null)
        {
            // The cell is looked up again by Item, so the returned context reflects the current
            // state rather than the one seen in the loop.
            return FindCell(found.Item);
        }
        return null;
    }

    /// <summary>
    /// Handles one cached request at a time. Unlike RecordFrameTiming, it neither flushes nor
    /// rebuilds, sets no Generation and records no timings.
    /// </summary>
    public void ProcessNextRequest()
    {
        if (chunkCache.Count > 0)
        {
            try
            {
                ChunkContext context = DequeueNextRequest();
                if (context != null)
                {
                    BuildMeshes(context, false);
                    ComputeChunkLighting(context);
                    RelightChunk(context);
                    ProcessMapUpdate(context);
                }
            }
            catch (Exception exception)
            {
                // Errors are logged and swallowed, so a failing column can be left partly built.
                AppLog.AppendLine(StringTable.Get(328271548) + exception.ToString());
            }
        }
    }

    /// <summary>
    /// Applies the ready requests in passes that must stay in order. Index 4 clears cells and
    /// refreshes flags; then edits with indices 6, 0, 1, 2, 7, 3 and 8 run; then the deferred flag
    /// writes; then Index 5; and last PendingRequests is cleared. The rebuild runs after the lock
    /// is released. The return value is the number of requests taken from the queue.
    /// </summary>
    public int ApplyQueuedActions()
    {
        LinkedList<Slot> requests = null;
        ChunkColumn column;
        byte oldData, oldBlock, oldLight, oldFlag;
        LinkedList<Link> links;
        byte replacedData, replacedBlock, lightA, lightB;
        GridEntry entry;
        ChunkMesh mesh;
        BlockPosition placedPosition;
        BlockPosition layeredPosition;
        BlockPosition clearedPosition;
        byte flagData, flagBlock, flagLight, flagExtra;
        ChunkContext[] contexts;
        int contextIndex;
        // Thread safe segment A.
        lock (lockObject)
        {
            // Find chunks that need to be regenerated.
            requests = TakeReadyUpdates();
            foreach (Slot request in requests)
            {
                column = GetChunkAt(request.Item);
                if (column != null)
                {
                    // Generation is checked again in each pass, so a column that is not at 20
                    // keeps its PendingRequests untouched in all passes until they are cleared at
                    // the end.
                    if (column.Generation == 20)
                    {
                        if (column.PendingRequests != null)
                        {
                            foreach (BoneWeight action in column.PendingRequests)
                            {
                                // Prepare.
                                oldData = 0;
                                oldBlock = 0;
                                oldLight = 0;
                                oldFlag = 0;
                                switch (action.Index)
                                {
                                    case 4:
                                        oldBlock = column.GetBlockBounded(action.Bone);
                                        // A non-zero block that is not a known kind is cleared,
                                        // and its old data is counted through RegisterUse when
                                        // non-zero. The flags are refreshed afterwards whether or
                                        // not anything was cleared.
                                        if (!CellInfo.IsKnownKind(oldBlock))
                                        {
                                            if (oldBlock != 0)
                                            {
                                                column.WriteBlockLevels(action.Bone, 0, 0, out oldBlock, out oldData, out oldLight, out oldFlag);
                                                if (oldData != 0)
                                                {
                                                    RegisterUse(oldBlock, oldData);
                                                }
                                            }
                                        }
                                        RefreshCellFlags(column, action.Bone);
                                        break;
                                }
                            }
                        }
                    }
                }
            }
            // Implement changes.
            links = new LinkedList<Link>();
            foreach (Slot request in requests)
            {
                column = GetChunkAt(request.Item);
                if (column != null)
                {
                    if (column.Generation == 20)
                    {
                        if (column.PendingRequests != null)
                        {
                            foreach (BoneWeight action in column.PendingRequests)
                            {
                                replacedData = 0;
                                replacedBlock = 0;
                                lightA = 0;
                                lightB = 0;
                                switch (action.Index)
                                {
                                    case 6:
                                        entry = FindLightNode(ToVoxelPosition(column.ChunkKey, action.Bone));
                                        if (entry != null)
                                        {
                                            mesh = BlockTypes[(int)entry.Material.GetValue()];
                                            entry.Offset++;
                                            // Offset steps through 0..Layer-1 and wraps. With
                                            // Layer 3 it goes 0, 1, 2, 0.
                                            if (entry.Offset >= mesh.Layer)
                                            {
                                                entry.Offset = 0;
                                            }
                                        }
                                        break;
                                    case 0:
                                        if (IsCrowdedAt(column, action.Bone, action.Weight, action.Slot))
                                        {
                                            // Flag writes are held back in links so that the
                                            // crowding tests for later actions in this batch still
                                            // read the values from before the batch.
                                            links.AddLast(new Link(column, action.Bone, 128, action.Slot));
                                        }
                                        break;
                                    case 1:
                                        if (IsSparselyPopulated(column, action.Bone, action.Weight, action.Slot))
                                        {
                                            links.AddLast(new Link(column, action.Bone, 0, action.Slot));
                                        }
                                        break;
                                    case 2:
                                        // The block is written only when an item could be
                                        // consumed. The second layer is written only when Flag is
                                        // non-zero.
                                        if (TryConsumeFromSlot(action.Group, action.Slot, action.Flag, action.Mode))
                                        {
                                            column.WriteBlockLevelsChecked(action.Bone, action.Group, action.Slot, out replacedBlock, out replacedData, out lightA, out lightB);
                                            if (action.Flag != 0)
                                            {
                                                column.SetBlockAndLight(action.Bone, action.Flag, action.Mode, out lightA, out lightB);
                                            }
                                            RegisterChunk(column);
                                            if (IsActive != false)
                                            {
                                                // Set the block for only the server to send a change update to the client.
                                                placedPosition = new BlockPosition(request.Item, action.Bone);
                                                BroadcastBlockEdit(ref placedPosition, action.Group, action.Slot);
                                            }
                                            // RegisterUse receives what the write replaced, and
                                            // only when the replaced data is non-zero.
                                            if (replacedData != 0)
                                            {
                                                RegisterUse(replacedBlock, replacedData);
                                            }
                                        }
                                        break;
                                    case 7:
                                        if (TryConsumeFromSlot(action.Group, action.Slot, action.Flag, action.Mode))
                                        {
                                            column.SetBlockAndLight(action.Bone, action.Flag, action.Mode, out lightA, out lightB);
                                            RegisterChunk(column);
                                            if (IsActive != false)
                                            {
                                                // Set the block for only the server to send a change update to the client.
                                                layeredPosition = new BlockPosition(request.Item, action.Bone);
                                                BroadcastBlockEdit(ref layeredPosition, action.Group, action.Slot);
                                            }
                                        }
                                        break;
                                    case 3:
                                        // Clearing needs no item and always sets both levels to 0.
                                        // The edit is still broadcast, with block 0.
                                        column.WriteBlockLevelsChecked(action.Bone, 0, 0, out replacedBlock, out replacedData, out lightA, out lightB);
                                        RegisterChunk(column);
                                        if (IsActive != false)
                                        {
                                            // Set the block for only the server to send a change update to the client.
                                            clearedPosition = new BlockPosition(request.Item, action.Bone);
                                            BroadcastBlockEdit(ref clearedPosition, 0, action.Slot);
                                        }

                                        if (replacedData != 0)
                                        {
                                            RegisterUse(replacedBlock, replacedData);
                                        }
                                        break;
                                    case 8:
                                        // Clears only the layer that SetBlockAndLight writes, and
                                        // sends no broadcast.
                                        column.SetBlockAndLight(action.Bone, 0, 0, out lightA, out lightB);
                                        RegisterChunk(column);
                                        break;
                                }
                            }
                        }
                    }
                }
            }
            // All held-back flag writes land here, after every test in the batch has run.
            foreach (Link link in links)
            {
                link.Source.SetBlockValue(link.Target, link.Priority);
            }
            foreach (Slot request in requests)
            {
                column = GetChunkAt(request.Item);
                if (column != null)
                {
                    if (column.Generation == 20)
                    {
                        if (column.PendingRequests != null)
                        {
                            foreach (BoneWeight action in column.PendingRequests)
                            {
                                flagData = 0;
                                flagBlock = 0;
                                flagLight = 0;
                                flagExtra = 0;
                                switch (action.Index)
                                {
                                    // Runs after the flag writes, so the cell it reads already has
                                    // this batch's changes. The block taken out is counted through
                                    // RegisterUse even when its data is 0.
                                    case 5:
                                        flagBlock = column.GetBlockBounded(action.Bone);
                                        if (!CellInfo.IsKnownKind(flagBlock))
                                        {
                                            if (flagBlock != 0)
                                            {
                                                column.WriteBlockLevels(action.Bone, 0, 0, out flagBlock, out flagData, out flagLight, out flagExtra);
                                                RegisterUse(flagBlock, flagData);
                                            }
                                        }
                                        column.SetBlockFlag(action.Bone, action.Slot);
                                        column.GetBlockInfoAt(action.Bone, 1, out flagBlock, out flagData);
                                        RegisterChunk(column);
                                        if (flagData != 0)
                                        {
                                            RegisterUse(flagBlock, flagData);
                                        }
                                        break;
                                }
                            }
                        }
                    }
                }
            }
            // Clearing PendingRequests stops the same actions from being applied again on the next
            // call.
            foreach (Slot request in requests)
            {
                column = GetChunkAt(request.Item);
                if (column != null)
                {
                    column.PendingRequests = null;
                }
            }
        }
        // Thread safe segment B.
        if (requests.Count > 0)
        {
            contexts = new ChunkContext[requests.Count];
            contextIndex = 0;
            foreach (Slot request in requests)
            {
                contexts[contextIndex] = FindCell(request.Item);
                contextIndex++;
            }
            RecordBatchTimings(contexts);
        }
        return requests.Count;
    }
    private void AcceptNewClients()
    {
        // Connections are accepted only while both IsActive and IsClosing are set, and at most one
        // per call.
        if (IsActive)
        {
            if (IsClosing)
            {
                // Accept the pending connection.
                if (clientTable.Listener.Pending() == true)
                {
                    TcpClient client = clientTable.Listener.AcceptTcpClient();
                    int freeSlot = -1;
                    // The search starts at 1, so slot 0 is never given to a client.
                    for (int index = 1; index < 256; index++)
                    {
                        if (clientTable.Connections[index] == null)
                        {
                            freeSlot = index;
                            break;
                        }
                    }
                    if (freeSlot != -1)
                    {
                        ClientConnection connection = new ClientConnection(client, (byte)freeSlot);
                        clientTable.Connections[freeSlot] = connection;
                        // A new client is first sent every pending column and then every active
                        // item, through SendChunkUpdates.
                        foreach (ChunkColumn column in pendingColumns)
                        {
                            connection.Pending.AddLast(column);
                        }
                        foreach (ChunkColumn column in activeItems)
                        {
                            connection.Pending.AddLast(column);
                        }
                    }
                }
            }
        }
    }
    private void ReservedHook()
    {
        // Do nothing.
    }
    /// <summary>
    /// Sends each sub-chunk as a type-1 message whose length field is 2061. That is the 12
    /// coordinate bytes plus 1 index byte plus the 1024 two-byte cells that ReceiveChunkData reads.
    /// The buffer is flushed once per column, and Pending is emptied at the end.
    /// </summary>
    private void SendChunkUpdates(ClientConnection connection)
    {
        foreach (ChunkColumn column in connection.Pending)
        {
            BufferedStream buffered = new BufferedStream(connection.Stream);
            BinaryWriter writer = new BinaryWriter(buffered);
            for (int chunkIndex = 0; chunkIndex < 32; chunkIndex++)
            {
                TileChunk chunk = column.GetChunk(chunkIndex);
                if (chunk != null)
                {
                    writer.Write((byte)1);
                    writer.Write((UInt16)2061);
                    writer.Write(column.ChunkKey.X);
                    writer.Write(column.ChunkKey.Y);
                    writer.Write(column.ChunkKey.Z);
                    writer.Write((byte)chunkIndex);
                    chunk.SaveTileData(writer);
                }
            }
            buffered.Flush();
        }
        connection.Pending.Clear();
    }
    private void ReceiveChunkData(ClientConnection connection)
    {
        BinaryReader reader = new BinaryReader(connection.Stream);
        ChunkCoord coord;
        coord.X = reader.ReadInt32();
        coord.Y = reader.ReadInt32();
        coord.Z = reader.ReadInt32();
        ChunkColumn column = GetOrCreateChunk(coord);
        int chunkIndex = reader.ReadByte();
        TileChunk chunk = column.GetOrLoadChunk(chunkIndex);
        // All 1024 pairs are read even when a cell is skipped, which keeps the stream lined up
        // with the next message.
        for (uint cell = 0; cell < 1024; cell++)
        {
            byte state = reader.ReadByte();
            byte data = reader.ReadByte();
            // Only cells whose state has FlagBit6 set are written; the rest keep their current
            // value.
            if ((state & CellInfo.FlagBit6) > 0)
            {
                chunk.SetTileIndexed(cell, 0, state, data);
            }
        }
        // The column is looked up again among loaded columns. If the data went to a pending copy,
        // this lookup finds nothing or an unready column, and the copy waits for MergeLoadedChunk.
        column = GetChunkAt(coord);
        if (column != null)
        {
            if (column.Generation >= 3)
            {
                // At least Raw terrain data.
                RegisterChunk(column);
                // A column is added to dirtyChunks only once per InstanceId, so repeated messages
                // do not duplicate it.
                if (!dirtyChunks.ContainsKey(column.InstanceId))
                {
                    dirtyChunks.Add(column.InstanceId, column);
                }
            }
        }
    }
    /// <summary>
    /// Reads a 3-byte header (a type byte, then a UInt16 length kept in Port) once more than 2
    /// bytes are waiting. The body is handled only when at least Port bytes are available. The loop
    /// repeats while messages keep being handled, so several queued messages can be read in one
    /// call.
    /// </summary>
    private void ReadClientPackets(ClientConnection connection)
    {
        bool handled = true;
        while (handled)
        {
            handled = false;
            if (connection.MessageType == 0 && connection.Client.Available > 2)
            {
                BinaryReader reader = new BinaryReader(connection.Stream);
                connection.MessageType = reader.ReadByte();
                connection.Port = reader.ReadUInt16();
            }
            // A type that stays set across calls means the header was read but the body has not
            // fully arrived yet. The next call skips the header and waits for the body.
            if (connection.MessageType != 0 && connection.Client.Available >= connection.Port)
            {
                // A message with length 0 resets the type without calling any reader.
                if (connection.Port > 0)
                {
                    handled = true;
                    switch (connection.MessageType)
                    {
                        case 7:
                            ReadNamedSlot(connection);
                            break;
                        case 8:
                            ReadTransformPacket(connection);
                            break;
                        case 1:
                            ReceiveChunkData(connection);
                            break;
                        case 2:
                            ReadBlockUpdate(connection);
                            break;
                        case 6:
                            ReadIncomingMessage(connection, connection.Stream);
                            break;
                    }
                }
                connection.MessageType = 0;
            }
        }
    }
    private void PollAllClients()
    {
        if (IsActive)
        {
            if (IsClosing)
            {
                // Every slot is polled, including 0, although AcceptNewClients fills only 1..255.
                for (int index = 0; index < 256; index++)
                {
                    if (clientTable.Connections[index] != null)
                    {
                        ReadClientPackets(clientTable.Connections[index]);
                    }
                }
            }
        }
    }
    private void SetAgentTransform(int slot, DoubleVector3 position, float agentYaw, float agentPitch)
    {
        Layer layer = ChunkHandles[slot];
        if (layer != null)
        {
            // The latest pose is shifted to the previous slot before it is overwritten, so both
            // the previous and the latest pose are kept; Time restarts at 0.
            layer.Slots[0] = layer.Slots[1];
            layer.Slots[1].Position = position;
            layer.Slots[1].Yaw = agentYaw;
            layer.Slots[1].Pitch = agentPitch;
            layer.Slots[1].Time = 0.0f;
        }
    }
    /// <summary>
    /// A layer is created on the first label for a slot. The join message goes out only then, and
    /// only when IsClosing is set; a rename sends nothing.
    /// </summary>
    private void SetSlotLabel(int slot, string label)
    {
        Layer layer = ChunkHandles[slot];
        if (layer == null)
        {
            layer = new Layer();
            ChunkHandles[slot] = layer;
            if (IsClosing)
            {
                SendMessage(label + StringTable.Get(328271542), 1);
            }
        }
        layer.Name = label;
    }
    private void ReadSyncedPhase(ClientConnection connection)
    {
        BinaryReader reader = new BinaryReader(connection.Stream);
        // The type byte and the length are discarded before the value is read, so this expects the
        // header still to be in the stream.
        reader.ReadByte();
        reader.ReadUInt16();
        SkipIndex = reader.ReadByte();
        connection.IsClosing = true;
    }
    private void ReadSessionHeader(ClientConnection connection)
    {
        BinaryReader reader = new BinaryReader(connection.Stream);
        reader.ReadByte();
        reader.ReadInt16();
        // mode is the value TryConsumeFromSlot compares with 1 to skip consuming items.
        mode = reader.ReadByte();
        BaseBlockId = reader.ReadInt32();
        CurrentLevel = reader.ReadInt32();
    }
    private void ReadNamedSlot(ClientConnection connection)
    {
        BinaryReader reader = new BinaryReader(connection.Stream);
        byte slot = reader.ReadByte();
        // The length is a single byte, so a name is at most 255 ASCII characters.
        byte length = reader.ReadByte();
        byte[] bytes = reader.ReadBytes(length);
        string name = Encoding.ASCII.GetString(bytes);
        if (IsClosing)
        {
            // While IsClosing is set, the slot named in the message is replaced by the
            // connection's own id.
            slot = connection.Id;
        }
        if (IsClosing)
        {
            connection.IsClosing = true;
            WriteKeepAlive(connection);
            WriteHandshake(connection);
            SendChunkUpdates(connection);
            // The label is set before the notices are sent, so the list the client receives
            // includes its own name.
            SetSlotLabel(connection.Id, name);
            for (int index = 0; index < 256; index++)
            {
                Layer layer = ChunkHandles[index];
                if (layer != null)
                {
                    WriteNotice(connection, (byte)index, layer.Name);
                }
            }
        }
        // When IsClosing is set, slot equals connection.Id here, so this call finds the layer
        // created above and sends no second join message.
        SetSlotLabel((int)slot, name);
    }
    private void SendMessage(string text, byte kind)
    {
        // While IsActive and IsClosing are both set, or when IsActive is not set, the text runs
        // locally through ExecuteCommand with sender 0. Only when IsActive is set without
        // IsClosing is it broadcast under this program's own Id.
        if (IsActive)
        {
            if (IsClosing)
            {
                ItemSlot message = new ItemSlot(0, kind, text);
                ExecuteCommand(message);
            }
            else
            {
                ItemSlot message = new ItemSlot(CurrentSettings.Id, 0, text);
                BroadcastTextMessage(message);
            }
        }
        else
        {
            ItemSlot message = new ItemSlot(0, kind, text);
            ExecuteCommand(message);
        }
    }
    /// <summary>
    /// The first handler whose name begins the label wins, and the argument is the rest of the
    /// label, trimmed. A handler whose name is the prefix of another handler's name must come later
    /// in commandHandlers, or it will shadow that handler. When nothing matches, 0 is returned.
    /// </summary>
    private int FindCommandHandler(ItemSlot message, out string argument)
    {
        // Scan for special packets.
        argument = string.Empty;
        foreach (NamedIndex handler in commandHandlers)
        {
            if (message.Label.StartsWith(handler.Name))
            {
                argument = message.Label.Substring(handler.Name.Length).Trim();
                return handler.Index;
            }
        }
        return 0;
    }

    private double GetLocalHour()
    {
        // A full day lasts 360 seconds and starts at hour 6. For example, 90 s gives 12, and 300 s
        // gives 26, which wraps to 2.
        double hour = ElapsedSeconds / 360.0f * 24.0f + 6.0f;
        if (hour >= 24.0f)
        {
            hour -= 24.0f;
        }
        return hour;
    }

    private void SetSunAngleFromHour(double hour)
    {
        // This takes back the 6-hour offset: hour 6 gives 0 degrees, hour 12 gives 90 and hour 0
        // gives 270.
        double angle = hour - 6.0f;
        if (angle < 0.0f)
        {
            angle += 24.0f;
        }
        angle /= 24.0f;
        angle *= 360.0f;
        SetTimeOfDay(angle);
    }

    /// <summary>
    /// Returns a direction vector: Forward turned by the yaw angle and then by the pitch angle.
    /// </summary>
    private DoubleVector3 BuildRotationMatrix(double yawAngle, double pitchAngle)
    {
        DoubleVector3 direction = DoubleVector3.Forward;
        direction.RotateRadians(yawAngle, 0.0f, 0.0f);
        direction.RotateRadians(0.0f, pitchAngle, 0.0f);
        return direction;
    }

    private void ExecuteCommand(ItemSlot message)
    {
        string argument;
        string reply = string.Empty;
        byte replyKind = 1;
        // First check for commands.
        // Their purpose is to set variables, and return the
        // value of the variable being set.
        try
        {
            // Each case either sets a value from the argument or, when the argument is empty,
            // replies with the current value. The switch chooses by handler index.
            int command = FindCommandHandler(message, out argument);
            switch (command)
            {
                case 1:
                    // Edit info.
                    if (argument.Length > 0)
                    {
                        // Set time.
                        double hour = Convert.ToDouble(argument);
                        // An hour outside 0..24 is ignored with no reply.
                        if (hour >= 0 && hour < 24)
                        {
                            SetSunAngleFromHour(hour);
                        }
                    }
                    else
                    {
                        // Get time.
                        double currentHour = GetLocalHour();
                        reply = currentHour.ToString(StringTable.Get(328284843));
                    }
                    break;
                case 2:
                    // Edit info.
                    if (argument.Length > 0)
                    {
                        // The argument goes through Convert.ToInt32 first, so "0" turns the
                        // setting off and any other integer turns it on. Text that is not a number
                        // throws, and the catch below sends the error reply instead.
                        ShowDebug = Convert.ToBoolean(Convert.ToInt32(argument));
                    }
                    else
                    {
                        // Get info.
                        int value = Convert.ToInt32(ShowDebug);
                        reply = value.ToString();
                    }
                    break;
                case 4:
                    // Edit info.
                    if (argument.Length > 0)
                    {
                        ShowOverlay = Convert.ToBoolean(Convert.ToInt32(argument));
                    }
                    else
                    {
                        // Get info.
                        int value = Convert.ToInt32(ShowOverlay);
                        reply = value.ToString();
                    }
                    break;
                case 8:
                    // Edit info.
                    if (argument.Length > 0)
                    {
                        autoSave = Convert.ToBoolean(Convert.ToInt32(argument));
                    }
                    else
                    {
                        // Get info.
                        int value = Convert.ToInt32(autoSave);
                        reply = value.ToString();
                    }
                    break;
                case 7:
                    // Edit info.
                    if (argument.Length > 0)
                    {
                        flagSeven = Convert.ToBoolean(Convert.ToInt32(argument));
                    }
                    else
                    {
                        // Get info.
                        int value = Convert.ToInt32(flagSeven);
                        reply = value.ToString();
                    }
                    break;
                case 6:
                    // Edit info.
                    if (argument.Length > 0)
                    {
                        flagFive = Convert.ToBoolean(Convert.ToInt32(argument));
                    }
                    else
                    {
                        // Get info.
                        int value = Convert.ToInt32(flagFive);
                        reply = value.ToString();
                    }
                    break;
                case 5:
                    // Edit info.
                    if (argument.Length > 0)
                    {
                        flagFour = Convert.ToBoolean(Convert.ToInt32(argument));
                    }
                    else
                    {
                        // Get info.
                        int value = Convert.ToInt32(flagFour);
                        reply = value.ToString();
                    }
                    break;
                case 9:
                    // Edit info.
                    if (argument.Length > 0)
                    {
                        flagEight = Convert.ToBoolean(Convert.ToInt32(argument));
                    }
                    else
                    {
                        // Get info.
                        int value = Convert.ToInt32(flagEight);
                        reply = value.ToString();
                    }
                    break;
                case 10:
                    // Edit info.
                    if (argument.Length > 0)
                    {
                        RenderStates.UseAlternateRasterizer = Convert.ToBoolean(Convert.ToInt32(argument));
                    }
                    else
                    {
                        // Get info.
                        int value = Convert.ToInt32(RenderStates.UseAlternateRasterizer);
                        reply = value.ToString();
                    }
                    break;
                case 3:
                    // Edit info.
                    if (argument.Length > 0)
                    {
                        // Effects named by the argument are placed 10 units ahead of the camera
                        // along the current yaw and pitch.
                        QueueEffectsByName(argument, cameraPosition + BuildRotationMatrix(yaw, pitch) * 10.0f);
                    }
                    break;
            }
        }
        catch
        {
            // Any failure while parsing or applying a command becomes a single error reply, and
            // the message is still queued and broadcast.
            reply = StringTable.Get(328271453);
        }
        lock (EntriesLock)
        {
            // AddFirst keeps the newest message at the front of TimedMessages.
            TimedMessages.AddFirst(message);
        }
        if (IsActive)
        {
            BroadcastTextMessage(message);
        }
        // Then return info if necessary.
        if (reply.Length > 0)
        {
            // The reply goes back through SendMessage. When that leads to ExecuteCommand again, a
            // further reply comes only if the reply text itself matches a handler with an empty
            // argument.
            SendMessage(reply, replyKind);
        }
    }
    // Avatars
    private void ReadTransformPacket(ClientConnection connection)
    {
        // The body is a slot byte, three doubles and two floats, 33 bytes in all.
        BinaryReader reader = new BinaryReader(connection.Stream);
        byte slot = reader.ReadByte();
        DoubleVector3 position;
        position.X = reader.ReadDouble();
        position.Y = reader.ReadDouble();
        position.Z = reader.ReadDouble();
        float agentYaw = reader.ReadSingle();
        float agentPitch = reader.ReadSingle();
        if (IsClosing)
        {
            slot = connection.Id;
        }
        SetAgentTransform((int)slot, position, agentYaw, agentPitch);
        // While IsClosing is set, the pose is stored under the sender's own id and passed on to
        // the others.
        if (IsClosing)
        {
            BroadcastPlayerPosition(slot, position, agentYaw, agentPitch);
        }
    }
    // Network
    private void ReadIncomingMessage(ClientConnection connection, NetworkStream stream)
    {
        BinaryReader reader = new BinaryReader(stream);
        byte kind = reader.ReadByte();
        byte channel = reader.ReadByte();
        byte length = reader.ReadByte();
        byte[] bytes = reader.ReadBytes(length);
        string text = Encoding.ASCII.GetString(bytes);
        ItemSlot message = new ItemSlot(kind, channel, text);
        // While IsClosing is set, the sender's id is put into Kind and the text runs at once
        // instead of being queued.
        if (IsClosing)
        {
            // Send to the server only.
            message.Kind = connection.Id;
            ExecuteCommand(message);
            return;
        }
        // Queue message for program.
        lock (EntriesLock)
        {
            TimedMessages.AddFirst(message);
        }
    }
    // World
    private ChunkColumn FindLoadedChunk(ChunkCoord coord)
    {
        foreach (ChunkColumn column in pendingColumns)
        {
            if (coord.X == column.ChunkKey.X && coord.Y == column.ChunkKey.Y && coord.Z == column.ChunkKey.Z)
            {
                return column;
            }
        }
        return null;
    }

    /// <summary>
    /// Prefers a loaded column at Generation 3 or above. Otherwise it returns the pending copy, or
    /// creates and queues a new one. A loaded column below Generation 3 is passed over, so incoming
    /// data collects in the pending copy until MergeLoadedChunk joins them.
    /// </summary>
    private ChunkColumn GetOrCreateChunk(ChunkCoord coord)
    {
        ChunkColumn column = GetChunkAt(coord);
        if (column != null)
        {
            if (column.Generation >= 3)
            {
                return column;
            }
        }
        column = FindLoadedChunk(coord);
        if (column == null)
        {
            column = new ChunkColumn(coord);
            pendingColumns.AddLast(column);
        }
        return column;
    }
}
