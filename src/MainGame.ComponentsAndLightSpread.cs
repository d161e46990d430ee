/*
 * Runs the circuit simulation, keeps the chunk caches and light-source maps, casts rays through
 * loaded chunk columns, and queues light changes around points and blocks. StepSimulation drives
 * one step: it advances a 125 ms tick counter and rebuilds light data only when isConnected is
 * set. It then clears every circuit node's Length flag, and UpdateComponents gathers each node's
 * slot inputs for EvaluateComponent, which picks a behaviour from the tile definition's FirstByte
 * and the material value and calls SetLightLevel. Chunk columns live both in the chunks list and
 * in the nested chunkCache2 dictionary keyed X, Y, Z; RecycleChunk takes a far hidden column out
 * of that dictionary and rekeys it, and RegisterChunk adds a column under cacheLock. The ray
 * helpers move a world origin into each column's local space by subtracting ChunkKey times 32, and
 * the light emitters queue per-cell strengths and then touch a tracked-cell box one cell larger,
 * all under lockObject.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Microsoft.Xna.Framework;

public sealed partial class MainGame : Game
{
    /// <summary>
    /// Behaviour comes from two keys: the tile definition's FirstByte for the material kind, and
    /// the material value. inputs holds one summed level per non-empty input slot, packed from
    /// index 0 (see UpdateComponents), and entry.Length is the powered flag raised there. tick is
    /// true on at most one call per 125 ms step. Unmatched kinds or values make no SetLightLevel
    /// call at all.
    /// </summary>
    public void EvaluateComponent(GridEntry entry, int[] inputs, int inputCount, bool tick)
    {
        Chunk definition = TileTable.Tiles[(int)entry.Material.GetKind()];

        switch (definition.FirstByte)
        {
            // Values 12, 32, 33 and 34 share one rule. With no wired inputs the output is 256;
            // with inputs it is their sum when the entry is powered, otherwise 0. Example: inputs
            // 100 and 60 with Length 1 give 160, and the same inputs with Length 0 give 0.
            case 1:
                switch (entry.Material.GetValue())
                {
                    case 12:
                    case 32:
                    case 33:
                    case 34:
                        int total = 0;
                        if (inputCount > 0)
                        {
                            total = 0;
                            if (entry.Length > 0)
                            {
                                for (int i = 0; i < inputCount; i++)
                                {
                                    total += inputs[i];
                                }
                            }
                        }
                        else
                        {
                            total = 256;
                        }

                        // The third argument is true here and for value 9, and false for every
                        // other value handled under FirstByte 3.
                        this.SetLightLevel(entry, total, true);
                        break;
                }
                break;
            case 3:
                switch (entry.Material.GetValue())
                {
                    // Value 2 outputs 256 whatever its inputs are. ResetComponentStates also marks
                    // these entries powered every step, so any node they feed sees a non-zero
                    // Length.
                    case 2:
                        this.SetLightLevel(entry, 256, false);
                        break;
                    // Value 7 sets no level. When powered, it sums its inputs and wants state 1 at
                    // 128 or more, otherwise 0. If the node found for the surface cell under
                    // entry.Source has Flags different from that state, SetVoxelFlagTwo is called
                    // on the cell. Example: inputs 100 and 40 sum to 140, giving state 1; a node
                    // with Flags 0 gets the call, one with Flags 1 does not.
                    case 7:
                        int sum = 0;

                        if (entry.Length <= 0)
                        {
                            break;
                        }

                        if (inputCount > 0)
                        {
                            for (int i = 0; i < inputCount; i++)
                            {
                                sum += inputs[i];
                            }
                        }

                        int state = 0;

                        if (sum >= 128)
                        {
                            state = 1;
                        }

                        BlockPosition surfaceCell;

                        if (this.TryFindSurfaceCell(entry.Source, out surfaceCell))
                        {
                            Blueprint node = this.FindNodeForCell(surfaceCell);

                            if (node == null || node.Flags == state)
                            {
                                break;
                            }

                            SetVoxelFlagTwo(surfaceCell);
                        }

                        break;
                    // Value 3 outputs 256 if any input is above 0, else 0. With no wired inputs it
                    // returns early and sets nothing.
                    case 3:
                        if (inputCount <= 0)
                        {
                            break;
                        }

                        bool anyHigh = false;
                        anyHigh = inputs[0] > 0;
                        for (int i = 1; i < inputCount; i++)
                        {
                            anyHigh = anyHigh || inputs[i] > 0;
                        }
                        if (anyHigh)
                        {
                            this.SetLightLevel(entry, 256, false);
                        }
                        else
                        {
                            this.SetLightLevel(entry, 0, false);
                        }
                        break;
                    // Value 5 is the inverse of value 3: it outputs 256 only when every input is 0
                    // or below, otherwise 0. No inputs means no update.
                    case 5:
                        if (inputCount <= 0)
                        {
                            break;
                        }

                        bool noneHigh = false;
                        noneHigh = inputs[0] > 0;
                        for (int i = 1; i < inputCount; i++)
                        {
                            noneHigh = noneHigh || inputs[i] > 0;
                        }
                        noneHigh = !noneHigh;
                        if (noneHigh)
                        {
                            this.SetLightLevel(entry, 256, false);
                        }
                        else
                        {
                            this.SetLightLevel(entry, 0, false);
                        }
                        break;
                    // Value 4 outputs 256 only when every input is above 0. Example: inputs 10 and
                    // 0 give 0, while inputs 10 and 5 give 256. No inputs means no update.
                    case 4:
                        if (inputCount <= 0)
                        {
                            break;
                        }

                        bool allHigh = false;
                        allHigh = inputs[0] > 0;
                        for (int i = 1; i < inputCount; i++)
                        {
                            allHigh = allHigh && inputs[i] > 0;
                        }
                        if (allHigh)
                        {
                            this.SetLightLevel(entry, 256, false);
                        }
                        else
                        {
                            this.SetLightLevel(entry, 0, false);
                        }
                        break;
                    // Value 6 is the inverse of value 4: it outputs 0 only when every input is
                    // above 0, otherwise 256. No inputs means no update.
                    case 6:
                        if (inputCount <= 0)
                        {
                            break;
                        }

                        bool notAllHigh = false;
                        notAllHigh = inputs[0] > 0;
                        for (int i = 1; i < inputCount; i++)
                        {
                            notAllHigh = notAllHigh && inputs[i] > 0;
                        }
                        notAllHigh = !notAllHigh;
                        if (notAllHigh)
                        {
                            this.SetLightLevel(entry, 256, false);
                        }
                        else
                        {
                            this.SetLightLevel(entry, 0, false);
                        }
                        break;
                    // Value 10 holds a peak. The stored level entry.Index jumps straight to the
                    // first input when that input is equal or higher; otherwise it falls by 16 per
                    // tick, clamped at 0. Example: Index 100, input 40 and tick true give 84,
                    // while tick false keeps 100. Only inputs[0] is read, and with no inputs the
                    // input counts as 0.
                    case 10:
                        int peakInput = 0;
                        int peakLevel = entry.Index;
                        if (inputCount > 0)
                        {
                            peakInput = inputs[0];
                        }
                        if (peakInput >= peakLevel)
                        {
                            peakLevel = peakInput;
                        }
                        else if (tick)
                        {
                            peakLevel -= 16;
                            if (peakLevel < 0) peakLevel = 0;
                        }
                        this.SetLightLevel(entry, peakLevel, false);
                        break;
                    // Value 12 counts up while it is powered and its first input is above 0. Each
                    // tick adds 16 to entry.Index, and any result past 256 wraps to 0. Example:
                    // 240 becomes 256, and 256 becomes 272, which wraps to 0. Between ticks the
                    // level is set again unchanged; when unpowered or untriggered nothing is set.
                    case 12:
                        int triggerInput = 0;
                        if (inputCount > 0)
                        {
                            triggerInput = inputs[0];
                        }

                        if (entry.Length <= 0 || triggerInput <= 0)
                        {
                            break;
                        }

                        int cycleLevel = entry.Index;
                        if (tick)
                        {
                            cycleLevel += 16;
                            if (cycleLevel > 256) cycleLevel = 0;
                        }
                        this.SetLightLevel(entry, cycleLevel, false);
                        break;
                    // Value 14 inverts its first input against 255 when powered: input 0 gives
                    // 255, and input 100 gives 155. When unpowered it sets nothing.
                    case 14:

                        int invertInput = 0;

                        if (entry.Length <= 0)
                        {
                            break;
                        }

                        if (inputCount > 0)
                        {
                            invertInput = inputs[0];
                        }
                        int invertedLevel = 255 - invertInput;

                        this.SetLightLevel(entry, invertedLevel, false);
                        break;
                    // Value 9 passes a level through only when entry.Offset is above 0: the first
                    // input, or 256 if nothing is wired. Otherwise it writes 0. Unlike the gates
                    // above, it does not check Length.
                    case 9:

                        int passLevel = 0;

                        if (entry.Offset > 0)
                        {
                            if (inputCount > 0)
                            {
                                passLevel = inputs[0];
                            }
                            else
                            {
                                passLevel = 256;
                            }
                        }

                        this.SetLightLevel(entry, passLevel, true);
                        break;
                }
                break;
        }
    }

    /// <summary>
    /// Builds each circuit node's inputs from up to eight Cells slots and then evaluates the node.
    /// Slot order is kept, but empty slots are skipped, so inputs[k] is the k-th non-empty slot
    /// rather than slot k. Example: slot 0 empty and slot 2 holding sources with Index 100 and 50
    /// give inputs[0] = 150 and inputCount 1. Length is only ever raised here, so
    /// ResetComponentStates must run first for it to reflect this step's sources.
    /// </summary>
    public void UpdateComponents(bool tick)
    {
        int[] inputs;
        int inputCount;
        int slot;

        foreach (GridEntry entry in circuitNodes)
        {
            // A fresh array for each node keeps one node's sums from leaking into the next.
            inputs = new int[8];

            inputCount = 0;
            for (slot = 0; slot < 8; slot++)
            {
                if (entry.Cells != null)
                {
                    if (entry.Cells[slot] != null)
                    {
                        if (entry.Cells[slot].Entries.Count > 0)
                        {
                            foreach (GridEntry source in entry.Cells[slot].Entries)
                            {
                                // Any source with a non-zero Length powers this node; the flag is
                                // never lowered here.
                                if (source.Length != 0)
                                {
                                    entry.Length = 1;
                                }
                                // Every source in the slot adds into the same packed position,
                                // whether or not it is powered.
                                inputs[inputCount] += source.Index;
                            }
                            inputCount += 1;
                        }
                    }
                }
            }
            this.EvaluateComponent(entry, inputs, inputCount, tick);
        }
    }

    /// <summary>
    /// Advances one simulation step. Ticks come from frameTimer4 in 125 ms steps, and bytesSent
    /// holds the last tick index seen. Because bytesSent jumps straight to the current index, a
    /// long frame yields one tick, not several. Example: 1000 ms elapsed gives index 8; with
    /// bytesSent at 5 it becomes 8, and ticked is true once.
    /// </summary>
    private void StepSimulation()
    {
        if (!frameTimer4.IsRunning)
        {
            frameTimer4.Start();
        }

        bool ticked = false;

        double tickLength = 125;

        long tickIndex = (long)(this.frameTimer4.ElapsedMilliseconds / tickLength);

        if (tickIndex > this.bytesSent)
        {
            this.bytesSent = tickIndex;
            ticked = true;
        }

        // Light data is rebuilt only when isConnected was set since the last step. The flag is
        // cleared at the end, so setting it once triggers one rebuild.
        if (this.isConnected)
        {
            ResetLightFlags();

            PropagateBlockLight();

            BuildSortedLightNodes();
        }

        // Powered flags are cleared before evaluation so that UpdateComponents raises them from
        // current sources only.
        ResetComponentStates();

        this.UpdateComponents(ticked);

        this.isConnected = false;
    }

    /// <summary>
    /// Clears every circuit node's Length, then marks FirstByte 3 nodes with value 2 as powered.
    /// Because Length was just zeroed, that check always passes. These nodes therefore start every
    /// evaluation powered and act as sources for the nodes they feed.
    /// </summary>
    private void ResetComponentStates()
    {
        Chunk definition;

        foreach (GridEntry entry in circuitNodes)
        {
            entry.Length = 0;
            definition = TileTable.Tiles[(int)entry.Material.GetKind()];

            switch (definition.FirstByte)
            {
                case 3:
                    int kind = entry.Material.GetValue();
                    switch (kind)
                    {
                        case 2:
                            if (entry.Length <= 0) entry.Length = 1;
                            break;
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Only X and Z of the coordinate form the light-source key. Y is dropped, so columns that
    /// differ only in Y map to the same entry.
    /// </summary>
    private void RegisterLightAt(ChunkCoord coord, CellGrid grid)
    {
        this.RegisterLight(new Point2(coord.X, coord.Z), grid);
    }

    /// <summary>
    /// Stores grid in the two-level lightSources map, creating the X row on first use.
    /// Dictionary.Add throws if the row already holds key.Y, so each (X, Y) key can be registered
    /// only once until UnregisterLight removes it.
    /// </summary>
    private void RegisterLight(Point2 key, CellGrid grid)
    {
        Dictionary<int, CellGrid> row = null;

        if (!lightSources.ContainsKey(key.X))
        {
            row = new Dictionary<int, CellGrid>();
            lightSources.Add(key.X, row);
        }
        else
        {
            row = lightSources[key.X];
        }

        row.Add(key.Y, grid);
    }

    /// <summary>
    /// Removes the column from the nested X, Y, Z chunkCache2 under its current ChunkKey. The
    /// indexers throw if the X plane or the Y row is absent, and rows left empty are kept.
    /// </summary>
    private void RemoveChunk(ChunkColumn column)
    {
        Dictionary<int, Dictionary<int, ChunkColumn>> plane = chunkCache2[column.ChunkKey.X];
        Dictionary<int, ChunkColumn> row = plane[column.ChunkKey.Y];
        row.Remove(column.ChunkKey.Z);
    }

    /// <summary>
    /// Removes the entry keyed by grid.Owner X and Y. The X row must exist or the indexer throws,
    /// while Remove ignores a missing Y. Empty rows stay in lightSources.
    /// </summary>
    private void UnregisterLight(CellGrid grid)
    {
        Dictionary<int, CellGrid> row = lightSources[grid.Owner.X];
        row.Remove(grid.Owner.Y);
    }

    /// <summary>
    /// Returns a column to hold newKey. It reuses the farthest hidden column that lies outside both
    /// the ±3 chunk cube around centre and the keep-distance, or allocates a new one. A reused
    /// column leaves chunkCache2 under its old key and is rekeyed, but it is not registered under
    /// newKey; that is left to the caller, for example through RegisterChunk.
    /// </summary>
    private ChunkColumn RecycleChunk(ChunkCoord newKey, ChunkCoord centre)
    {
        ChunkColumn farthest = null;
        double farthestDistance = 0;
        foreach (ChunkColumn column in chunks)
        {
            if (!column.IsVisible)
            {
                bool nearby = false;
                if (column.ChunkKey.X >= centre.X - 3 && column.ChunkKey.X <= centre.X + 3 &&
                    column.ChunkKey.Y >= centre.Y - 3 && column.ChunkKey.Y <= centre.Y + 3 &&
                    column.ChunkKey.Z >= centre.Z - 3 && column.ChunkKey.Z <= centre.Z + 3)
                {
                    nearby = true;
                }

                if (!nearby)
                {
                    // centreY is used only for the vertical test. The distance itself uses the
                    // view's own Y, so it measures horizontal distance only.
                    double centreY = column.ChunkKey.Y * 32 + 16;
                    DoubleVector3 columnCentre = new DoubleVector3(column.ChunkKey.X * 32 + 16, lastViewPosition.Y, column.ChunkKey.Z * 32 + 16);
                    double distance = (columnCentre - lastViewPosition).Length();
                    // Each threshold is half of the span plus six chunks, in blocks. Example: with
                    // ChunkSpan 10, the limit is (16 * 32) / 2 = 256 blocks. A column qualifies if
                    // it is too far either horizontally or vertically.
                    if (distance > (ChunkSpan + 6) * 32 / 2 || Math.Abs(lastViewPosition.Y - centreY) > (VerticalViewRange + 6) * 32 / 2)
                    {
                        if (farthest == null || distance > farthestDistance)
                        {
                            farthest = column;
                            farthestDistance = distance;
                        }
                    }
                }
            }
        }

        if (farthest != null)
        {
            // Resets the reused column. It leaves the cache under its old key, its load, save and
            // rebuild state is cleared, and each of its 32 non-null sections disposes its cells
            // and is handed back to Registry.Resolvers.
            RemoveChunk(farthest);

            farthest.IsLoaded = false;
            farthest.NeedsRebuild = false;
            farthest.Generation = -1;
            farthest.LastIndex = -1;
            farthest.PendingPositions = null;
            farthest.Version = 0;
            farthest.ChunkKey = newKey;
            farthest.IsSaved = false;
            for (int i = 0; i < 32; i++)
            {
                if (farthest.Chunks[i] != null)
                {
                    farthest.Chunks[i].DisposeCells();
                    Registry.Resolvers.Return(ref farthest.Chunks[i]);
                }
            }

            return farthest;
        }
        else
        {
            // No candidate was found, so a new column is created and added to chunks. A reused
            // column is already in that list.
            farthest = new ChunkColumn(newKey);
            chunks.Add(farthest);
            return farthest;
        }
    }

    /// <summary>
    /// Adds the column to chunkCache2 under cacheLock, creating the X plane and Y row as needed.
    /// Monitor.Enter with lockTaken ensures Exit runs only if the lock was acquired. Dictionary.Add
    /// throws on a Z that is already present, so a key must be removed first, as RecycleChunk does
    /// through RemoveChunk, before it is used again.
    /// </summary>
    private void RegisterChunk(ChunkCoord key, ChunkColumn column)
    {
        Dictionary<int, Dictionary<int, ChunkColumn>> plane;
        Dictionary<int, ChunkColumn> row;

        bool lockTaken = false;

        Object lockTarget = null;

        try
        {
            Monitor.Enter(lockTarget = cacheLock, ref lockTaken);

            plane = null;
            if (!chunkCache2.ContainsKey(key.X))
            {
                plane = new Dictionary<int, Dictionary<int, ChunkColumn>>();
                chunkCache2.Add(key.X, plane);
            }
            else
            {
                plane = chunkCache2[key.X];
            }
            row = null;
            if (!plane.ContainsKey(key.Y))
            {
                row = new Dictionary<int, ChunkColumn>();
                plane.Add(key.Y, row);
            }
            else
            {
                row = plane[key.Y];
            }
            row.Add(key.Z, column);
        }
        finally
        {
            if (lockTaken) Monitor.Exit(lockTarget);
        }
    }

    /// <summary>
    /// Fills chunks3 with the 3×3×3 block of columns around the camera's chunk. Floor keeps
    /// negative positions in the right chunk: X = -5 gives chunk -1, not 0. CenterChunk is set to
    /// the camera chunk minus one on each axis, which is the block's low corner. Each slot index is
    /// z * 9 + y * 3 + x, so chunks3 needs at least 27 entries. Positions with no loaded column
    /// stay null because the array is cleared first.
    /// </summary>
    public void RefreshNeighbourChunks()
    {
        try
        {
            int index;

            for (index = 0; index < chunks3.Length; index++)
            {
                chunks3[index] = null;
            }

            int chunkX = (int)Math.Floor(cameraPosition.X / 32);
            int chunkY = (int)Math.Floor(cameraPosition.Y / 32);
            int chunkZ = (int)Math.Floor(cameraPosition.Z / 32);

            int margin = 1;

            CenterChunk.X = chunkX - margin;
            CenterChunk.Y = chunkY - margin;
            CenterChunk.Z = chunkZ - margin;

            for (int x = 0; x < 3; x++)
            {
                for (int y = 0; y < 3; y++)
                {
                    for (int z = 0; z < 3; z++)
                    {
                        ChunkCoord coord;
                        coord.X = x + CenterChunk.X;
                        coord.Y = y + CenterChunk.Y;
                        coord.Z = z + CenterChunk.Z;

                        ChunkColumn column = this.GetChunkAt(coord);

                        if (column != null)
                        {
                            chunks3[z * 3 * 3 + y * 3 + x] = column;
                        }
                    }
                }
            }
        }catch(Exception ex){
            throw ex;
        }
    }

    /// <summary>
    /// Casts a ray against the mesh triangles of every non-null column. The origin is shifted into
    /// each column's local space by subtracting ChunkKey times 32 and narrowed to float, while the
    /// direction is shared. The same ref variables, including hit, go to every column, so whatever
    /// RaycastMeshTriangles leaves in them carries over to the next column. The return value is hit
    /// after the last column.
    /// </summary>
    public bool TraceChunks(ChunkColumn[] columns, double originX, double originY, double originZ, float directionX, float directionY, float directionZ, ref SingleVector3 hitNormal, ref float hitDistance, ref DoubleVector3 vertexA, ref DoubleVector3 vertexB, ref DoubleVector3 vertexC)
    {
        bool hit = false;

        for (int index = 0; index < columns.Length; index++)
        {
            ChunkColumn column = columns[index];

            if (column != null)
            {
                float localX = (float)(originX - column.ChunkKey.X * 32);
                float localY = (float)(originY - column.ChunkKey.Y * 32);
                float localZ = (float)(originZ - column.ChunkKey.Z * 32);

                column.RaycastMeshTriangles(column, localX, localY, localZ, directionX, directionY, directionZ, ref hit, ref hitNormal, ref hitDistance, ref vertexA, ref vertexB, ref vertexC);
            }
        }

        return hit;
    }

    /// <summary>
    /// Finds the nearest filtered block hit across all columns. hitCell.X == -1 means no hit so
    /// far, so the caller should pass it set that way; otherwise the existing hit stays unless a
    /// closer one is found, compared against hitDistance. Returns true when hitCell holds a hit at
    /// the end.
    /// </summary>
    public bool TraceChunkSurfaces(ChunkColumn[] columns, double originX, double originY, double originZ, float directionX, float directionY, float directionZ, bool filtered, ref GridCell2 hitCell, ref IntVector3 hitFace, ref float hitDistance)
    {
        for (int index = 0; index < columns.Length; index++)
        {
            ChunkColumn column = columns[index];

            if (column != null)
            {

                float localX = (float)(originX - column.ChunkKey.X * 32);
                float localY = (float)(originY - column.ChunkKey.Y * 32);
                float localZ = (float)(originZ - column.ChunkKey.Z * 32);
                float distance = 0;

                // A value of -1 in X marks that the column reported no hit.
                SByteVector localHit;
                localHit.X = -1;
                localHit.Y = -1;
                localHit.Z = -1;

                IntVector3 face;
                face.X = 0;
                face.Y = 0;
                face.Z = 0;

                if (column != null)
                {
                    column.RaycastBlockFiltered(localX, localY, localZ, directionX, directionY, directionZ, filtered, ref localHit, ref face, ref distance);
                }

                if (localHit.X != -1)
                {
                    if (hitCell.X == -1 || distance < hitDistance)
                    {
                        hitDistance = distance;

                        // The column-local cell is converted using the column's key, so hitCell
                        // holds the converted form from ChunkLocalToRelative, not the local one.
                        hitCell = ChunkLocalToRelative(column.ChunkKey, localHit);

                        hitFace = face;
                    }
                }

            }
        }

        if (hitCell.X != -1)
        {
            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Runs the same search as TraceChunkSurfaces, but with the unfiltered RaycastBlock and float
    /// origins. The hit is stored as a world block position: ChunkKey times 32 plus the local cell.
    /// Example: ChunkKey.X -2 and local X 5 give -59. hitBlock.X == -1 again stands for no hit so
    /// far.
    /// </summary>
    public bool TraceChunkBlocks(ChunkColumn[] columns, float originX, float originY, float originZ, float directionX, float directionY, float directionZ, ref BlockPosition hitBlock, ref IntVector3 hitFace, ref float hitDistance)
    {
        for (int index = 0; index < columns.Length; index++)
        {
            ChunkColumn column = columns[index];

            if (column != null)
            {

                float localX = originX - column.ChunkKey.X * 32;
                float localY = originY - column.ChunkKey.Y * 32;
                float localZ = originZ - column.ChunkKey.Z * 32;
                float distance = 0;

                SByteVector localHit;
                localHit.X = -1;
                localHit.Y = -1;
                localHit.Z = -1;

                IntVector3 face;
                face.X = 0;
                face.Y = 0;
                face.Z = 0;

                if (column != null)
                {
                    column.RaycastBlock(localX, localY, localZ, directionX, directionY, directionZ, ref localHit, ref face, ref distance);
                }

                if (localHit.X != -1)
                {
                    if (hitBlock.X == -1 || distance < hitDistance)
                    {
                        hitDistance = distance;
                        hitBlock.X = column.ChunkKey.X * 32 + localHit.X;
                        hitBlock.Y = column.ChunkKey.Y * 32 + localHit.Y;
                        hitBlock.Z = column.ChunkKey.Z * 32 + localHit.Z;
                        hitFace = face;
                    }
                }

            }
        }

        if (hitBlock.X != -1)
        {
            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Picks a tile index from the stack at the bank's Faces[Revision]. The result is the stack's
    /// Kind, or, for Depth 1 sections viewed more along X than Z, that block type's Category. A tie
    /// between |X| and |Z| keeps Kind. With no stack it returns 0.
    /// </summary>
    private byte ResolveTileIndex(byte bankIndex, DoubleVector3 direction)
    {
        byte tile = 0;
        ChunkSection section = GetBank(bankIndex);

        if (section.Faces[section.Revision].Stack != null)
        {
            byte baseTile = section.Faces[section.Revision].Stack.Kind;

            tile = baseTile;

            if (section.Depth == 1)
            {
                BlockType type = this.blockTypes[baseTile];

                if (Math.Abs(direction.X) > Math.Abs(direction.Z))
                {
                    tile = type.Category;
                }
            }
        }

        return tile;
    }

    /// <summary>
    /// Maps a placement mode and a direction to an orientation code. Mode 2 uses the dominant
    /// horizontal axis, its sign and whether Y is above 0, giving eight codes; modes 3 to 5 use
    /// only the signs of X and Z, giving four codes each. Mode 1 and any unlisted mode give 2.
    /// Example: mode 2 with (-0.8, -0.1, 0.3) has |X| &gt; |Z|, X &lt; 0 and Y &lt;= 0, giving 0x4.
    /// </summary>
    private byte ComputeOrientation(int placementMode, DoubleVector3 direction)
    {
        byte orientation = 2;

        switch (placementMode)
        {
            case 1:
                orientation = 2;
                break;
            case 2:
                // Equal |X| and |Z| fall to the Z branch.
                if (Math.Abs(direction.X) > Math.Abs(direction.Z))
                {
                    if (direction.X < 0)
                    {
                        if (direction.Y <= 0)
                        {
                            orientation = 0x4;
                        }
                        else
                        {
                            orientation = 0x8;
                        }
                    }
                    else
                    {
                        if (direction.Y <= 0)
                        {
                            orientation = 0x3;
                        }
                        else
                        {
                            orientation = 0x7;
                        }

                    }
                }
                else
                {
                    if (direction.Z < 0)
                    {
                        if (direction.Y <= 0)
                        {
                            orientation = 0x6;
                        }
                        else
                        {
                            orientation = 0xa;
                        }

                    }
                    else
                    {
                        if (direction.Y <= 0)
                        {
                            orientation = 0x5;
                        }
                        else
                        {
                            orientation = 0x9;
                        }

                    }
                }

                break;
            case 3:
                // A Z of exactly 0 counts as not positive, and an X of exactly 0 as not negative,
                // here and in modes 4 and 5.
                if (direction.Z > 0)
                {
                    if (direction.X < 0)
                    {
                        orientation = 0x1b;

                    }
                    else
                    {
                        orientation = 0x1c;
                    }

                }
                else
                {
                    if (direction.X < 0)
                    {
                        orientation = 0x1e;

                    }
                    else
                    {
                        orientation = 0x1d;
                    }
                }
                break;
            case 4:
                if (direction.Z > 0)
                {
                    if (direction.X < 0)
                    {
                        orientation = 0xd;

                    }
                    else
                    {
                        orientation = 0xb;
                    }

                }
                else
                {
                    if (direction.X < 0)
                    {
                        orientation = 0xe;

                    }
                    else
                    {
                        orientation = 0xc;
                    }
                }

                break;
            case 5:
                if (direction.Z > 0)
                {
                    if (direction.X < 0)
                    {
                        orientation = 0x15;

                    }
                    else
                    {
                        orientation = 0x13;
                    }

                }
                else
                {
                    if (direction.X < 0)
                    {
                        orientation = 0x16;

                    }
                    else
                    {
                        orientation = 0x14;
                    }
                }

                break;
        }

        return orientation;
    }

    /// <summary>
    /// Caches the sine and cosine of yaw and pitch and of their negatives. Since sin(-a) = -sin(a)
    /// and cos(-a) = cos(a), contrast is -yawSin and contrastScale equals yawCos; blurStrength and
    /// bloomStrength relate to pitchSin and pitchCos the same way. The cached values are stale
    /// after yaw or pitch changes until this runs again.
    /// </summary>
    private void UpdateRotationCache()
    {
        yawSin = (float)Math.Sin(yaw);
        yawCos = (float)Math.Cos(yaw);
        contrast = (float)Math.Sin(-yaw);
        contrastScale = (float)Math.Cos(-yaw);

        pitchSin = (float)Math.Sin(pitch);
        pitchCos = (float)Math.Cos(pitch);
        blurStrength = (float)Math.Sin(-pitch);
        bloomStrength = (float)Math.Cos(-pitch);
    }

    /// <summary>
    /// Queues a light-source removal of the given strength at position. It then adds tracked cells
    /// over the 5×5×5 cube at offsets -2 to +2 (125 cells) and removes them over the 2×2×2 cube at
    /// offsets -1 to 0 (8 cells). Both passes use count 1.
    /// </summary>
    private void SpreadSkyLight(BlockPosition position, float strength)
    {
        this.QueueLightSourceRemove(position, strength);
        for (int dx = 0; dx < 5; dx++)
        {
            for (int dy = 0; dy < 5; dy++)
            {
                for (int dz = 0; dz < 5; dz++)
                {
                    BlockPosition neighbour = position;
                    neighbour.X += (dx - 2);
                    neighbour.Y += (dy - 2);
                    neighbour.Z += (dz - 2);
                    AddTrackedCell(neighbour, 1);
                }
            }
        }
        for (int cx = 0; cx < 2; cx++)
        {
            for (int cy = 0; cy < 2; cy++)
            {
                for (int cz = 0; cz < 2; cz++)
                {
                    BlockPosition corner = position;
                    corner.X += (cx - 1);
                    corner.Y += (cy - 1);
                    corner.Z += (cz - 1);
                    this.RemoveTrackedCell(corner, 1);
                }
            }
        }
    }

    /// <summary>
    /// Runs the same cell passes as SpreadSkyLight, but queues the position through
    /// QueueLightSource as an added source instead of a removal.
    /// </summary>
    private void SpreadBlockLight(BlockPosition position, float strength)
    {
        this.QueueLightSource(position, strength);

        for (int dx = 0; dx < 5; dx++)
        {
            for (int dy = 0; dy < 5; dy++)
            {
                for (int dz = 0; dz < 5; dz++)
                {
                    BlockPosition neighbour = position;
                    neighbour.X += (dx - 2);
                    neighbour.Y += (dy - 2);
                    neighbour.Z += (dz - 2);
                    AddTrackedCell(neighbour, 1);

                }
            }
        }
        for (int cx = 0; cx < 2; cx++)
        {
            for (int cy = 0; cy < 2; cy++)
            {
                for (int cz = 0; cz < 2; cz++)
                {
                    BlockPosition corner = position;
                    corner.X += (cx - 1);
                    corner.Y += (cy - 1);
                    corner.Z += (cz - 1);

                    this.RemoveTrackedCell(corner, 1);
                }
            }
        }
    }

    /// <summary>
    /// Queues a light source around a point under lockObject. The point is rounded to the nearest
    /// cell with Floor(v + 0.5), so 3.5 gives 4 and -2.5 gives -2. Brightness 1 queues only that
    /// cell at 1.4; other values fill a cube with quadratic falloff. Tracked cells are then added
    /// over the cube grown by one on each side, and removed over the cube grown by one on the low
    /// side only.
    /// </summary>
    private void EmitLightAt(DoubleVector3 position)
    {
        BlockPosition center;
        center.X = (int)Math.Floor(position.X + 0.5);
        center.Y = (int)Math.Floor(position.Y + 0.5);
        center.Z = (int)Math.Floor(position.Z + 0.5);

        BlockPosition minCorner, maxCorner;

        bool lockTaken = false;
        object lockTarget = null;
        try
        {
            Monitor.Enter(lockTarget = lockObject, ref lockTaken);

            if (this.Brightness == 1)
            {
                minCorner = center;
                maxCorner = center;

                this.QueueLightSource(center, 1.4f);
            }
            else
            {

                // The cube half-size is Brightness / 2 in integer division, while radius keeps the
                // fraction. Brightness 5 gives a cube from -2 to +2 and a radius of 2.5, so reach
                // below is 3.0.
                float radius = Brightness / 2f;

                minCorner = center;
                maxCorner = center;
                minCorner.X -= Brightness / 2;
                minCorner.Y -= Brightness / 2;
                minCorner.Z -= Brightness / 2;
                maxCorner.X += Brightness / 2;
                maxCorner.Y += Brightness / 2;
                maxCorner.Z += Brightness / 2;

                for (int i = minCorner.X; i < maxCorner.X + 1; i++)
                {
                    for (int j = minCorner.Y; j < maxCorner.Y + 1; j++)
                    {
                        for (int k = minCorner.Z; k < maxCorner.Z + 1; k++)
                        {
                            BlockPosition cell = new BlockPosition();
                            cell.X = i;
                            cell.Y = j;
                            cell.Z = k;

                            DoubleVector3 point = new DoubleVector3(cell.X, cell.Y, cell.Z);

                            double distance = (point - position).Length();

                            double reach = radius + 0.5f;

                            // Distance is measured from the unrounded point, and only cells
                            // strictly inside reach are queued. Strength is (1 - d / reach)
                            // squared, times 1.4: d 0 gives 1.4, and d 1.5 with reach 3 gives
                            // 0.35. For a point on a cell centre, cube corners such as offset (2,
                            // 2, 2), about 3.46 away, are skipped.
                            if (distance < reach)
                            {
                                double falloff = distance / reach;

                                falloff = 1f - falloff;

                                falloff *= falloff;

                                falloff *= 1.4f;
                                this.QueueLightSource(cell, falloff);
                            }
                        }
                    }
                }
            }

            // The tracked-cell add covers minCorner - 1 to maxCorner + 1 inclusive. For Brightness
            // 1 that is the 27 cells around the centre.
            for (int i = minCorner.X - 1; i < maxCorner.X + 2; i++)
            {
                for (int j = minCorner.Y - 1; j < maxCorner.Y + 2; j++)
                {
                    for (int k = minCorner.Z - 1; k < maxCorner.Z + 2; k++)
                    {
                        BlockPosition cell = new BlockPosition();
                        cell.X = i;
                        cell.Y = j;
                        cell.Z = k;

                        this.AddTrackedCell(cell, 1);
                    }
                }
            }

            // The remove pass runs from minCorner - 1 up to maxCorner only, excluding the high
            // edge. For Brightness 1 that is 8 cells at offsets -1 and 0.
            for (int i = minCorner.X - 1; i < maxCorner.X + 1; i++)
            {
                for (int j = minCorner.Y - 1; j < maxCorner.Y + 1; j++)
                {
                    for (int k = minCorner.Z - 1; k < maxCorner.Z + 1; k++)
                    {
                        BlockPosition cell = new BlockPosition();
                        cell.X = i;
                        cell.Y = j;
                        cell.Z = k;

                        this.RemoveTrackedCell(cell, 1);
                    }
                }
            }
        }
        finally
        {
            if (lockTaken) Monitor.Exit(lockTarget);
        }
    }

    /// <summary>
    /// Mirrors EmitLightAt but queues removals instead of sources, under the same lock. Brightness
    /// 1 first snaps to a nearby cell whose block value is 128, or else keeps the truncated point.
    /// Other Brightness values use a rounded centre and a cube one cell wider per side.
    /// </summary>
    private void EmitLightAroundPoint(DoubleVector3 position)
    {
        BlockPosition center;
        // Casting truncates toward zero, unlike the Floor rounding used later: 2.7 gives 2 here
        // but 3 with Floor(v + 0.5), and -0.7 gives 0 here but -1 there.
        center.X = (int)position.X;
        center.Y = (int)position.Y;
        center.Z = (int)position.Z;

        bool lockTaken = false;
        object lockTarget = null;
        try
        {
            Monitor.Enter(lockTarget = lockObject, ref lockTaken);

            // Because nearestDistance starts at 2, only a candidate strictly nearer than 2 units
            // is taken. The strict test also means the first of several equally near candidates
            // wins.
            double nearestDistance = 2;

            int ox, oy, oz;

            BlockPosition candidate;
            DoubleVector3 candidatePoint;

            double candidateDistance;
            int tx, ty, tz;

            BlockPosition trackedCell;

            int rx, ry, rz;

            BlockPosition removedCell;

            if (this.Brightness == 1)
            {

                for (ox = 0; ox < 3; ox++)
                {
                    for (oy = 0; oy < 3; oy++)
                    {
                        for (oz = 0; oz < 3; oz++)
                        {
                            candidate = new BlockPosition();
                            candidate.X = (int)position.X + (ox - 1);
                            candidate.Y = (int)position.Y + (oy - 1);
                            candidate.Z = (int)position.Z + (oz - 1);

                            // Only neighbours in the 3×3×3 around the truncated point whose
                            // GetChunkBlockValue is 128 are considered. If none qualify, center
                            // stays the truncated point.
                            if (this.GetChunkBlockValue(candidate) == 128)
                            {
                                candidatePoint = new DoubleVector3(candidate.X, candidate.Y, candidate.Z);

                                candidateDistance = (candidatePoint - position).Length();

                                if (candidateDistance < nearestDistance)
                                {
                                    nearestDistance = candidateDistance;
                                    center = candidate;
                                }
                            }
                        }
                    }
                }

                // After that come the same 27-cell add and 8-cell remove passes that EmitLightAt
                // uses for Brightness 1, centred on the chosen cell.
                this.QueueLightSourceRemove(center, 1.4f);

                for (tx = center.X - 1; tx < center.X + 1 + 1; tx++)
                {
                    for (ty = center.Y - 1; ty < center.Y + 1 + 1; ty++)
                    {
                        for (tz = center.Z - 1; tz < center.Z + 1 + 1; tz++)
                        {
                            trackedCell = new BlockPosition();
                            trackedCell.X = tx;
                            trackedCell.Y = ty;
                            trackedCell.Z = tz;

                            this.AddTrackedCell(trackedCell, 1);
                        }
                    }
                }

                for (rx = center.X - 1; rx < center.X + 1; rx++)
                {
                    for (ry = center.Y - 1; ry < center.Y + 1; ry++)
                    {
                        for (rz = center.Z - 1; rz < center.Z + 1; rz++)
                        {
                            removedCell = new BlockPosition();
                            removedCell.X = rx;
                            removedCell.Y = ry;
                            removedCell.Z = rz;

                            this.RemoveTrackedCell(removedCell, 1);
                        }
                    }
                }
            }
            else
            {
                center.X = (int)Math.Floor(position.X + 0.5);
                center.Y = (int)Math.Floor(position.Y + 0.5);
                center.Z = (int)Math.Floor(position.Z + 0.5);

                BlockPosition minCorner, maxCorner;

                minCorner = center;
                maxCorner = center;
                // The half-size is Brightness / 2 + 1, one more than in EmitLightAt, so Brightness
                // 5 spans offsets -3 to +3. With reach 3.0, a point 0.4 past its centre cell lies
                // 2.6 from the cell three steps that way, so such cells can be queued here.
                minCorner.X -= ((this.Brightness / 2) + 1);
                minCorner.Y -= ((this.Brightness / 2) + 1);
                minCorner.Z -= ((this.Brightness / 2) + 1);
                maxCorner.X += ((this.Brightness / 2) + 1);
                maxCorner.Y += ((this.Brightness / 2) + 1);
                maxCorner.Z += ((this.Brightness / 2) + 1);

                float radius =  this.Brightness* 0.5f ;

                for (int i = minCorner.X; i < maxCorner.X + 1; i++)
                {
                    for (int j = minCorner.Y; j < maxCorner.Y + 1; j++)
                    {
                        for (int k = minCorner.Z; k < maxCorner.Z + 1; k++)
                        {
                            BlockPosition cell = new BlockPosition();
                            cell.X = i;
                            cell.Y = j;
                            cell.Z = k;

                            DoubleVector3 point = new DoubleVector3(cell.X, cell.Y, cell.Z);

                            double distance = (point - position).Length();

                            double reach = radius + 0.5f;

                            if (distance < reach)
                            {
                                double falloff = distance / reach;

                                falloff = 1f - falloff;

                                falloff *= falloff;

                                falloff *= 1.4f;
                                // Uses the same falloff as EmitLightAt, queued as a removal.
                                this.QueueLightSourceRemove(cell, falloff);
                            }
                        }
                    }
                }

                // The tracked passes use this wider cube, so they reach one cell further than
                // EmitLightAt's passes for the same Brightness.
                for (int i = minCorner.X - 1; i < maxCorner.X + 2; i++)
                {
                    for (int j = minCorner.Y - 1; j < maxCorner.Y + 2; j++)
                    {
                        for (int k = minCorner.Z - 1; k < maxCorner.Z + 2; k++)
                        {
                            BlockPosition cell = new BlockPosition();
                            cell.X = i;
                            cell.Y = j;
                            cell.Z = k;

                            this.AddTrackedCell(cell, 1);
                        }
                    }
                }

                for (int i = minCorner.X - 1; i < maxCorner.X + 1; i++)
                {
                    for (int j = minCorner.Y - 1; j < maxCorner.Y + 1; j++)
                    {
                        for (int k = minCorner.Z - 1; k < maxCorner.Z + 1; k++)
                        {
                            BlockPosition cell = new BlockPosition();
                            cell.X = i;
                            cell.Y = j;
                            cell.Z = k;

                            this.RemoveTrackedCell(cell, 1);
                        }
                    }
                }
            }
        }
        finally
        {
            if (lockTaken) Monitor.Exit(lockTarget);
        }

    }
}
