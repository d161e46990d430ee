/*
 * Runs three jobs for the game: a binary network protocol, the per-frame chunk pipeline, and a
 * graph of light paths between grid entries. Every packet is a type byte, a ushort length of the
 * rest, then fields. ReadBlockUpdate fills dirtyChunks and FlushDirtyChunks drains it each frame.
 * UpdateWorld scores the chunks around the camera and moves one of them up through Generation 1,
 * 2, 3 and 20, giving generation jobs to worker threads through the static spawnCount, killCount,
 * scoreValue and glyphTable. The light code reads faceMasks from BuildFaceMasks, and relies on
 * ResetLightFlags having cleared Count and IsVisible before PropagateBlockLight and
 * BuildSortedLightNodes run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Xna.Framework;

public sealed partial class MainGame : Game
{
    #region NETWORK

    /// <summary>
    /// Reads the block-edit payload WriteBlockEdit produces after its header: three Int32 world
    /// coordinates plus type and data bytes, 14 bytes in all. It stores the block in its chunk,
    /// creating the chunk when needed, and queues the chunk for FlushDirtyChunks. When IsClosing is
    /// true it also relays the edit to every connection.
    /// </summary>
    private void ReadBlockUpdate(ClientConnection connection)
    {
        // The reader is not disposed, because disposing a BinaryReader closes the connection
        // stream it wraps.
        BinaryReader reader = new BinaryReader(connection.Stream);
        BlockPosition position;
        position.X = reader.ReadInt32();
        position.Y = reader.ReadInt32();
        position.Z = reader.ReadInt32();
        byte blockType = reader.ReadByte();
        byte blockData = reader.ReadByte();

        // Worked example: if coord.X is 2, world X 70 becomes local X 70 - 64 = 6. The result
        // lands in 0..31 only when coord is the chunk that contains position.
        ChunkCoord coord = VoxelToChunk(position);
        ChunkColumn column = GetOrCreateChunk(coord);
        SByteVector local;
        local.X = (sbyte)(position.X - coord.X * 32);
        local.Y = (sbyte)(position.Y - coord.Y * 32);
        local.Z = (sbyte)(position.Z - coord.Z * 32);
        column.SetBlockTriple(local, (byte)0, blockType, blockData);

        // The column is fetched again through GetChunkAt. Only columns at Generation 3 or later
        // are registered and marked dirty, so chunks still in the generation pipeline are not sent
        // to FlushDirtyChunks.
        column = GetChunkAt(coord);
        if (column != null && column.Generation >= 3)
        {
            RegisterChunk(column);
            // Dictionary.Add throws on a duplicate key, so a chunk edited twice before the next
            // flush is queued only once.
            if (!dirtyChunks.ContainsKey(column.InstanceId))
            {
                dirtyChunks.Add(column.InstanceId, column);
            }
        }

        // Relaying happens only when IsClosing is true. Otherwise the edit is applied locally and
        // goes no further.
        if (IsClosing)
        {
            BroadcastBlockEdit(ref position, blockType, blockData);
        }
    }

    /// <summary>
    /// Sends a type 3 frame with a fixed length of 5. The combined width of the mode byte,
    /// BaseBlockId and CurrentLevel must stay 5 bytes, or the length field and payload disagree.
    /// </summary>
    private void WriteHandshake(ClientConnection connection)
    {
        try
        {
            // Every writer except WriteNotice sends only when IsOpen and IsClosing are both true.
            // An exception while writing sets IsOpen to false, and PruneClients then disconnects
            // that slot.
            if (connection.IsOpen && connection.IsClosing)
            {
                // The BufferedStream gathers the whole frame so Flush sends it in one write.
                // Neither the buffer nor the writer is disposed, since that would close the
                // connection stream.
                BufferedStream buffer = new BufferedStream(connection.Stream);
                BinaryWriter writer = new BinaryWriter(buffer);
                writer.Write((byte)3);
                writer.Write((ushort)5);
                writer.Write((byte)mode);
                writer.Write(BaseBlockId);
                writer.Write(CurrentLevel);
                buffer.Flush();
            }
        }
        catch (Exception)
        {
            connection.IsOpen = false;
        }
    }

    /// <summary>
    /// Sends a type 2 frame whose length 14 is three 4-byte coordinates plus the type and data
    /// bytes. This matches the reads in ReadBlockUpdate.
    /// </summary>
    private void WriteBlockEdit(ClientConnection connection, BlockPosition position, byte blockType, byte blockData)
    {
        try
        {
            if (connection.IsOpen && connection.IsClosing)
            {
                BufferedStream buffer = new BufferedStream(connection.Stream);
                BinaryWriter writer = new BinaryWriter(buffer);
                writer.Write((byte)2);
                writer.Write((ushort)14);
                writer.Write(position.X);
                writer.Write(position.Y);
                writer.Write(position.Z);
                writer.Write(blockType);
                writer.Write(blockData);
                buffer.Flush();
            }
        }
        catch (Exception)
        {
            connection.IsOpen = false;
        }
    }

    /// <summary>
    /// Sends a type 6 frame. The length is the label length plus 3, which counts Kind, Level and
    /// the length byte as one byte each.
    /// </summary>
    private void WriteTextMessage(ClientConnection connection, ItemSlot slot)
    {
        try
        {
            if (connection.IsOpen && connection.IsClosing)
            {
                BufferedStream buffer = new BufferedStream(connection.Stream);
                BinaryWriter writer = new BinaryWriter(buffer);
                writer.Write((byte)6);
                writer.Write((ushort)(slot.Label.Length + 3));
                writer.Write(slot.Kind);
                writer.Write(slot.Level);
                // The label length is stored in a single byte, so labels must stay at or under 255
                // characters. Encoding.ASCII turns each char into exactly one byte, so the byte
                // count always equals Label.Length.
                writer.Write((byte)slot.Label.Length);
                writer.Write(Encoding.ASCII.GetBytes(slot.Label));
                buffer.Flush();
            }
        }
        catch (Exception)
        {
            connection.IsOpen = false;
        }
    }

    /// <summary>
    /// Sends a type 9 frame of length 1 carrying the connection Id. It writes directly to the
    /// stream with no buffer, so no flush is needed.
    /// </summary>
    private void WriteKeepAlive(ClientConnection connection)
    {
        try
        {
            if (connection.IsOpen && connection.IsClosing)
            {
                BinaryWriter writer = new BinaryWriter(connection.Stream);
                writer.Write((byte)9);
                writer.Write((ushort)1);
                writer.Write(connection.Id);
            }
        }
        catch (Exception)
        {
            connection.IsOpen = false;
        }
    }

    /// <summary>
    /// Sends a type 7 frame: channel byte, length byte, ASCII text. The length field is text length
    /// plus 2. Unlike the other writers, it tests only IsOpen.
    /// </summary>
    private void WriteNotice(ClientConnection connection, byte channel, string text)
    {
        try
        {
            if (connection.IsOpen)
            {
                BinaryWriter writer = new BinaryWriter(connection.Stream);
                writer.Write((byte)7);
                writer.Write((ushort)(text.Length + 2));
                writer.Write(channel);
                writer.Write((byte)text.Length);
                writer.Write(Encoding.ASCII.GetBytes(text));
            }
        }
        catch (Exception)
        {
            connection.IsOpen = false;
        }
    }

    /// <summary>
    /// Sends a type 8 frame. Its length 33 equals 1 byte of playerId, 24 bytes of position and 8
    /// bytes of angles, provided each position component is an 8-byte double. The two angles are
    /// 4-byte floats.
    /// </summary>
    private void WritePlayerPosition(ClientConnection connection, byte playerId, DoubleVector3 position, float yawAngle, float pitchAngle)
    {
        try
        {
            if (connection.IsOpen && connection.IsClosing)
            {
                BinaryWriter writer = new BinaryWriter(connection.Stream);
                writer.Write((byte)8);
                writer.Write((ushort)33);
                writer.Write(playerId);
                writer.Write(position.X);
                writer.Write(position.Y);
                writer.Write(position.Z);
                writer.Write(yawAngle);
                writer.Write(pitchAngle);
            }
        }
        catch (Exception)
        {
            connection.IsOpen = false;
        }
    }

    /// <summary>
    /// Each Broadcast method has the same shape. When IsClosing is true it walks all 256 slots of
    /// clientTable, skipping empty ones. Otherwise it sends the one frame to CurrentSettings.
    /// </summary>
    private void BroadcastNotice(byte channel, string text)
    {
        if (IsClosing)
        {
            for (int i = 0; i < 256; i++)
            {
                if (clientTable.Connections[i] != null)
                {
                    WriteNotice(clientTable.Connections[i], channel, text);
                }
            }
            return;
        }
        WriteNotice(CurrentSettings, channel, text);
    }

    /// <summary>
    /// Same slot walk as BroadcastNotice. The per-connection writer skips connections that are not
    /// both open and IsClosing.
    /// </summary>
    private void BroadcastPlayerPosition(byte playerId, DoubleVector3 position, float yawAngle, float pitchAngle)
    {
        if (IsClosing)
        {
            for (int i = 0; i < 256; i++)
            {
                if (clientTable.Connections[i] != null)
                {
                    WritePlayerPosition(clientTable.Connections[i], playerId, position, yawAngle, pitchAngle);
                }
            }
            return;
        }
        WritePlayerPosition(CurrentSettings, playerId, position, yawAngle, pitchAngle);
    }

    /// <summary>
    /// Same pattern, with WriteTextMessage as the per-connection writer.
    /// </summary>
    private void BroadcastTextMessage(ItemSlot slot)
    {
        if (IsClosing)
        {
            for (int i = 0; i < 256; i++)
            {
                if (clientTable.Connections[i] != null)
                {
                    WriteTextMessage(clientTable.Connections[i], slot);
                }
            }
            return;
        }
        WriteTextMessage(CurrentSettings, slot);
    }

    /// <summary>
    /// position is passed by ref but only read. BlockPosition is a struct, so each WriteBlockEdit
    /// call receives its own copy.
    /// </summary>
    private void BroadcastBlockEdit(ref BlockPosition position, byte blockType, byte blockData)
    {
        if (IsClosing)
        {
            for (int i = 0; i < 256; i++)
            {
                if (clientTable.Connections[i] != null)
                {
                    WriteBlockEdit(clientTable.Connections[i], position, blockType, blockData);
                }
            }
            return;
        }
        WriteBlockEdit(CurrentSettings, position, blockType, blockData);
    }

    /// <summary>
    /// Clears every slot whose connection has been marked not open: disconnects it, empties the
    /// slot, and announces the departure. The handle's Name is read for the announcement before
    /// ChunkHandles[i] is nulled, so this order must be kept.
    /// </summary>
    public void PruneClients()
    {
        for (int i = 0; i < 256; i++)
        {
            if (clientTable.Connections[i] != null && !clientTable.Connections[i].IsOpen)
            {
                clientTable.Connections[i].Disconnect();
                clientTable.Connections[i] = null;
                if (ChunkHandles[i] != null)
                {
                    SendMessage(ChunkHandles[i].Name + StringTable.Get(328271464), (byte)1);
                }
                ChunkHandles[i] = null;
            }
        }
    }

    /// <summary>
    /// Runs the network side of a frame, then hands all chunks edited since the last call to
    /// RecordBatchTimings. It does nothing unless IsActive is true.
    /// </summary>
    public void FlushDirtyChunks()
    {
        try
        {
            if (IsActive)
            {
                bool sendPosition = false;
                // Throttles position updates to BlendSpeed per second. Example: BlendSpeed 20
                // gives a 50 ms interval. At 1230 ms the tick is 24, so if FrameTicks was 23 a
                // position is sent and FrameTicks becomes 24. Calls before 1250 ms send nothing.
                double interval = 1000d / BlendSpeed;
                long tick = (long)(clock.ElapsedMilliseconds / interval);
                if (tick > FrameTicks)
                {
                    FrameTicks = tick;
                    sendPosition = true;
                }

                // With IsClosing true this side accepts, prunes and polls all clients and sends
                // its own position as player 0. Otherwise it reads packets from CurrentSettings
                // and sends under that connection's Id.
                if (IsClosing)
                {
                    AcceptNewClients();
                    PruneClients();
                    PollAllClients();
                    if (sendPosition)
                    {
                        BroadcastPlayerPosition((byte)0, cameraPosition, yaw, pitch);
                    }
                }
                else
                {
                    ReadClientPackets(CurrentSettings);
                    if (sendPosition)
                    {
                        BroadcastPlayerPosition(CurrentSettings.Id, cameraPosition, yaw, pitch);
                    }
                }

                // Every dirty column is mapped to its cell with FindCell before the dictionary is
                // cleared. Each queued edit batch is therefore passed on once and then dropped.
                ChunkContext[] contexts = new ChunkContext[dirtyChunks.Values.Count];
                int index = 0;
                foreach (ChunkColumn column in dirtyChunks.Values)
                {
                    contexts[index] = FindCell(column.ChunkKey);
                    index++;
                }
                RecordBatchTimings(contexts);
                dirtyChunks.Clear();
            }
        }
        catch (Exception ex)
        {
            AppLog.AppendLine(StringTable.Get(328271477) + ex.ToString());
            throw new Exception(StringTable.Get(328271477), ex);
        }
    }

    /// <summary>
    /// Empties logLines oldest-first under logLock and forwards each line through SendMessage.
    /// Threads that add lines under the same lock wait until the drain finishes.
    /// </summary>
    public void ProcessPendingMessages()
    {
        lock (logLock)
        {
            while (logLines.Count > 0)
            {
                string line = logLines.First.Value;
                logLines.RemoveFirst();
                SendMessage(line, (byte)0);
            }
        }
    }

    #endregion

    #region WORLD

    /// <summary>
    /// Slides the cells2 window so it is centred on the chunk holding cameraPosition. Math.Floor
    /// rounds negative positions down, so X -1 lies in chunk -1, not chunk 0. Example:
    /// ChunkCountPerAxis 8 and camera X 100 give chunk 3 and origin X -1.
    /// </summary>
    private void UpdateActiveRegion(DoubleVector3 position)
    {
        int chunkX = (int)Math.Floor(cameraPosition.X / 32d);
        int chunkY = (int)Math.Floor(cameraPosition.Y / 32d);
        int chunkZ = (int)Math.Floor(cameraPosition.Z / 32d);
        int half = ChunkCountPerAxis / 2;

        ChunkCoord origin;
        origin.X = chunkX - half;
        origin.Y = chunkY - half;
        origin.Z = chunkZ - half;

        // The window refills only when the origin changes. Moving inside the same chunk costs
        // nothing.
        if (origin.X == ActiveOrigin.X && origin.Y == ActiveOrigin.Y && origin.Z == ActiveOrigin.Z)
        {
            return;
        }

        ActiveOrigin = origin;
        for (int x = 0; x < ChunkCountPerAxis; x++)
        {
            for (int y = 0; y < ChunkCountPerAxis; y++)
            {
                for (int z = 0; z < ChunkCountPerAxis; z++)
                {
                    // Cells are laid out z-major: index = z*N*N + y*N + x. UpdateWorld indexes
                    // cells2 with the same formula.
                    int index = z * ChunkCountPerAxis * ChunkCountPerAxis + y * ChunkCountPerAxis + x;
                    ChunkCoord coord = new ChunkCoord(ActiveOrigin.X + x, ActiveOrigin.Y + y, ActiveOrigin.Z + z);
                    ChunkColumn current = cells2[index].Column;
                    // Only slots whose column is missing or belongs to another coordinate are
                    // refetched. GetChunkAt may still give null for a chunk that is not loaded,
                    // and that slot then stays empty.
                    bool stale = current == null
                        || current.ChunkKey.X != coord.X
                        || current.ChunkKey.Y != coord.Y
                        || current.ChunkKey.Z != coord.Z;
                    if (stale)
                    {
                        cells2[index].Column = GetChunkAt(coord);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Publishes the number of loaded chunks to SharedState.
    /// </summary>
    private void ReportLoadedChunks()
    {
        SharedState.SetMode(chunks.Count);
    }

    /// <summary>
    /// Under CompletedLock, releases the mesh buffers of each finished ObjectState, lowers its
    /// owner's ChangeCount, and clears the list. UpdateWorld treats ChangeCount &lt;= 0 on a
    /// complete chunk as a reason to pick action 4.
    /// </summary>
    public void ApplyQueuedEdits()
    {
        lock (WorkQueues.CompletedLock)
        {
            foreach (ObjectState state in WorkQueues.Completed)
            {
                ReleaseMeshBuffers(state);
                state.Owner.ChangeCount--;
            }
            WorkQueues.Completed.Clear();
        }
    }

    /// <summary>
    /// Runs one job from glyphTable. The stage comes from the static spawnCount set before
    /// dispatch: 0 fills the grid's cells, 1 produces a column and marks it Generation 1. Any other
    /// value does nothing.
    /// </summary>
    public static void RunWorkItem(Chunk2 worker, int index)
    {
        switch (spawnCount)
        {
            case 0:
                FillChunkCells(glyphTable[index].Grid);
                return;
            case 1:
                if (CurrentLevel == 0)
                {
                    FillWaterLevel(glyphTable[index].Column);
                }
                else
                {
                    // Pending is raised before each GenerateChunk call and passed to it along with
                    // that worker's own scratch arrays, so threads never share those buffers.
                    worker.Pending++;
                    GenerateChunk(glyphTable[index].Column, glyphTable[index].Grid, worker.Cells, worker.Pending, worker.Offsets, worker.Coordinates);
                }
                glyphTable[index].Column.Generation = 1;
                return;
            default:
                return;
        }
    }

    /// <summary>
    /// Thread body for workers 1 and up; workers[0] runs on the thread that calls RunJobsOnWorkers.
    /// Each round waits for MeshReady, takes job indices until killCount, then sets LightReady.
    /// When isReloading is seen the loop ends and SaveDone is set.
    /// </summary>
    public static void WorkerLoop(object state)
    {
        try
        {
            Chunk2 worker = state as Chunk2;
            while (true)
            {
                worker.MeshReady.WaitOne();
                if (isReloading)
                {
                    break;
                }
                // Interlocked.Increment returns the new value, so each index goes to exactly one
                // thread. Workers always get 1 or more, and the calling thread takes index 0
                // itself, because it starts at 0 without incrementing.
                for (int index = Interlocked.Increment(ref scoreValue); index < killCount; index = Interlocked.Increment(ref scoreValue))
                {
                    RunWorkItem(worker, index);
                }
                worker.LightReady.Set();
            }
            worker.SaveDone.Set();
        }
        catch (Exception ex)
        {
            AppLog.AppendLine(StringTable.Get(328271374) + ex.ToString());
            throw new Exception(StringTable.Get(328271374), ex);
        }
    }

    /// <summary>
    /// Runs one frame of world work. It refreshes state, drains queues, messages and the network,
    /// then, in mode 0 or 1 only, scans the chunks near the camera. At most one chunk action is
    /// chosen and run per frame, and its stage timings go to SharedState.
    /// </summary>
    public void UpdateWorld()
    {
        try
        {
            float rebuildTime = 0f;
            float meshTime = 0f;
            float lightingTime = 0f;
            float relightTime = 0f;
            float mapUpdateTime = 0f;
            float generationTime = 0f;
            float borderTime = 0f;
            float waitTime = 0f;
            float terrainTime = 0f;

            frameTimer2.Restart();
            ReportLoadedChunks();
            ApplyQueuedEdits();
            lastViewPosition = cameraPosition;
            UpdateActiveRegion(lastViewPosition);

            // Both this origin and ActiveOrigin are the camera chunk minus half a span, so
            // relative.X = x + N/2 - ChunkSpan/2. The index stays inside cells2 when ChunkSpan is
            // at most ChunkCountPerAxis. Example: N = 10 and ChunkSpan = 8 give relative.X = x +
            // 1, which is 1..8.
            int half = ChunkSpan / 2;
            ChunkCoord origin;
            origin.X = (int)Math.Floor(lastViewPosition.X / 32d) - half;
            origin.Y = (int)Math.Floor(lastViewPosition.Y / 32d) - half;
            origin.Z = (int)Math.Floor(lastViewPosition.Z / 32d) - half;

            try
            {
                DequeueAndApply();
                ApplyPendingStructures();
                // A nonzero result ends the frame at once. Messages, network, simulation and chunk
                // work are skipped, and no timings are pushed.
                int pendingActions = ApplyQueuedActions();
                if (pendingActions != 0)
                {
                    return;
                }
                ProcessNextRequest();
                if (ShowSpriteStats)
                {
                    UpdateSimulationTick();
                }
            }
            catch (Exception ex)
            {
                AppLog.AppendLine(StringTable.Get(328271362) + ex.ToString());
                throw new Exception(StringTable.Get(328271362), ex);
            }

            ProcessPendingMessages();
            FlushDirtyChunks();
            StepSimulation();

            float bestScore = 0f;
            int bestAction = 0;
            ChunkCoord bestCoord;
            bestCoord.X = 0;
            bestCoord.Y = 0;
            bestCoord.Z = 0;

            stepTimer.Restart();
            // Other modes still ran messages, network and simulation, but they skip the chunk scan
            // and send no timings.
            if (mode != 1 && mode != 0)
            {
                return;
            }

            try
            {
                for (int x = 0; x < ChunkSpan; x++)
                {
                    for (int y = 0; y < ChunkSpan; y++)
                    {
                        for (int z = 0; z < ChunkSpan; z++)
                        {
                            ChunkCoord coord;
                            coord.X = x + origin.X;
                            coord.Y = y + origin.Y;
                            coord.Z = z + origin.Z;

                            GridCoord relative;
                            relative.X = coord.X - ActiveOrigin.X;
                            relative.Y = coord.Y - ActiveOrigin.Y;
                            relative.Z = coord.Z - ActiveOrigin.Z;

                            ChunkContext context = cells2[relative.Z * ChunkCountPerAxis * ChunkCountPerAxis + relative.Y * ChunkCountPerAxis + relative.X];
                            // Cells at or beyond half the vertical view range, or half the span
                            // horizontally, are never chosen.
                            if (context.VerticalDistance >= VerticalViewRange / 2d || context.HorizontalDistance >= ChunkSpan / 2d)
                            {
                                continue;
                            }

                            // The score starts as the cell's Distance, and lower is better. A
                            // chunk farther than 1.5 whose centre fails IsPointVisible gets 500
                            // added, so visible chunks win. The centre is (coord + 0.5) * 32;
                            // chunk X 2 gives 80.
                            float score = context.Distance;
                            if (score > 1.5)
                            {
                                double centerX = (coord.X + 0.5) * 32d;
                                double centerY = (coord.Y + 0.5) * 32d;
                                double centerZ = (coord.Z + 0.5) * 32d;
                                if (!IsPointVisible(new DoubleVector3(centerX, centerY, centerZ)))
                                {
                                    score += 500f;
                                }
                            }

                            // A chunk not yet at Generation 20 proposes action 1. The first
                            // candidate is always taken because bestAction starts at 0. After that
                            // only a strictly lower score replaces it, so on a tie the earlier
                            // chunk in x, y, z order wins.
                            bool complete = context.Column != null && context.Column.Generation == 20;
                            if (complete)
                            {
                                int action = GetNeighborhoodState(context);
                                if (action != 0 && (score < bestScore || bestAction == 0))
                                {
                                    bestScore = score;
                                    bestAction = action;
                                    bestCoord = coord;
                                }

                                // This test uses the same comparison as the one above. If this
                                // chunk already won with its own action, bestScore equals score
                                // and bestAction is nonzero, so action 4 is chosen only when
                                // GetNeighborhoodState returned 0.
                                byte expected = GetLevelFromValue(context.Column.Generation, context.Distance);
                                if ((expected != context.Column.SkyLightSum || context.Column.ChangeCount <= 0) && (score < bestScore || bestAction == 0))
                                {
                                    bestScore = score;
                                    bestAction = 4;
                                    bestCoord = coord;
                                }
                            }
                            else if (score < bestScore || bestAction == 0)
                            {
                                bestScore = score;
                                bestAction = 1;
                                bestCoord = coord;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AppLog.AppendLine(StringTable.Get(328271387) + ex.ToString());
                throw new Exception(StringTable.Get(328271406), ex);
            }

            // stepTimer was restarted just before the mode check, so scanTime covers the scan loop
            // alone.
            float scanTime = stepTimer.ElapsedMilliseconds();

            // Action 2 rebuilds meshes. Action 3 relights and updates the map. Action 4 updates
            // the map only. Action 1 runs the whole generation pipeline. When nothing qualified,
            // bestAction is still 0 and no case runs.
            switch (bestAction)
            {
                case 2:
                    BuildMeshes(FindCell(bestCoord), true);
                    break;
                case 3:
                    {
                        ChunkContext context = FindCell(bestCoord);
                        ComputeChunkLighting(context);
                        RelightChunk(context);
                        ProcessMapUpdate(context);
                    }
                    break;
                case 4:
                    ProcessMapUpdate(FindCell(bestCoord));
                    break;
                // The rings shrink: columns out to 3 chunks reach Generation 1, out to 2 reach 2,
                // out to 1 reach 3, and then the target reaches 20. So at each stage, every
                // neighbour of the chunk being advanced is already at least one stage further
                // along.
                case 1:
                    try
                    {
                        stepTimer.Restart();
                        LoadChunkRange(bestCoord);
                        ProcessLightingRange(bestCoord);
                        generationTime += stepTimer.ElapsedMilliseconds();
                    }
                    catch (Exception ex)
                    {
                        AppLog.AppendLine(StringTable.Get(328271399) + ex.ToString());
                        throw new Exception(StringTable.Get(328271418), ex);
                    }

                    try
                    {
                        // These reads assume every column within two chunks exists, which relies
                        // on the columns ProcessLightingRange created out to three. With
                        // CurrentLevel 0 the cell and border work is skipped, but Generation still
                        // becomes 2.
                        for (int x = bestCoord.X - 2; x < bestCoord.X + 3; x++)
                        {
                            for (int z = bestCoord.Z - 2; z < bestCoord.Z + 3; z++)
                            {
                                for (int y = bestCoord.Y - 2; y < bestCoord.Y + 3; y++)
                                {
                                    ChunkCoord coord;
                                    coord.X = x;
                                    coord.Y = y;
                                    coord.Z = z;
                                    ChunkContext neighbour = FindCell(coord);
                                    if (neighbour.Column.Generation < 2)
                                    {
                                        stepTimer.Restart();
                                        if (CurrentLevel != 0)
                                        {
                                            UpdateCells(neighbour);
                                            ApplyChunkBorders(neighbour);
                                        }
                                        borderTime += stepTimer.ElapsedMilliseconds();
                                        neighbour.Column.Generation = 2;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        AppLog.AppendLine(StringTable.Get(328271411) + ex.ToString());
                        throw new Exception(StringTable.Get(328271297), ex);
                    }

                    stepTimer.Restart();
                    try
                    {
                        for (int x = bestCoord.X - 1; x < bestCoord.X + 2; x++)
                        {
                            for (int z = bestCoord.Z - 1; z < bestCoord.Z + 2; z++)
                            {
                                for (int y = bestCoord.Y - 1; y < bestCoord.Y + 2; y++)
                                {
                                    ChunkCoord coord;
                                    coord.X = x;
                                    coord.Y = y;
                                    coord.Z = z;
                                    ChunkContext neighbour = FindCell(coord);
                                    // Stage 3 rebuilds terrain and merges each column in the 3x3x3
                                    // block that is still below Generation 3. The < 3 test keeps
                                    // chunks shared by overlapping rings from being processed
                                    // twice.
                                    if (neighbour.Column.Generation < 3)
                                    {
                                        RebuildTerrain(neighbour, false);
                                        MergeLoadedChunk(neighbour.Column);
                                        neighbour.Column.Generation = 3;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        AppLog.AppendLine(StringTable.Get(328271317) + ex.ToString());
                        throw new Exception(StringTable.Get(328271337), ex);
                    }
                    terrainTime += stepTimer.ElapsedMilliseconds();

                    // The target gets its final steps in a fixed order, each timed on its own:
                    // surface blocks (skipped at CurrentLevel 0), rebuild, meshes, lighting,
                    // relight, map update. Setting Generation 20 makes later scans treat it as
                    // complete.
                    ChunkContext target = FindCell(bestCoord);
                    if (target.Column.Generation != 20)
                    {
                        if (CurrentLevel != 0)
                        {
                            ApplySurfaceBlocks(target.Column);
                        }

                        stepTimer.Restart();
                        RebuildChunk(target);
                        rebuildTime += stepTimer.ElapsedMilliseconds();

                        stepTimer.Restart();
                        BuildMeshes(target, false);
                        meshTime += stepTimer.ElapsedMilliseconds();

                        stepTimer.Restart();
                        ComputeChunkLighting(target);
                        lightingTime += stepTimer.ElapsedMilliseconds();

                        stepTimer.Restart();
                        RelightChunk(target);
                        relightTime += stepTimer.ElapsedMilliseconds();

                        stepTimer.Restart();
                        ProcessMapUpdate(target);
                        mapUpdateTime += stepTimer.ElapsedMilliseconds();

                        target.Column.Generation = 20;
                    }
                    break;
            }

            float totalTime = frameTimer2.ElapsedMilliseconds();
            SharedState.PushBlock(meshTime, rebuildTime, scanTime, lightingTime, relightTime, mapUpdateTime, generationTime, totalTime, borderTime, terrainTime, waitTime);
        }
        catch (Exception ex)
        {
            AppLog.AppendLine(StringTable.Get(328271331) + ex.ToString());
            SharedState.SetLabel(StringTable.Get(328271331) + ex.ToString());
            throw ex;
        }
    }

    /// <summary>
    /// Queues stage-0 jobs for the 7x7 columns around center at Y 0 that have no tile yet. It runs
    /// them on the workers, then registers each new grid with its owner on the calling thread.
    /// glyphTable needs room for 49 entries here.
    /// </summary>
    private void LoadChunkRange(ChunkCoord center)
    {
        spawnCount = 0;
        killCount = 0;

        for (int x = center.X - 3; x < center.X + 4; x++)
        {
            for (int z = center.Z - 3; z < center.Z + 4; z++)
            {
                ChunkCoord coord;
                coord.X = x;
                coord.Y = 0;
                coord.Z = z;
                CellGrid grid = GetTile(coord);
                if (grid == null)
                {
                    grid = FindOrCreateChunk(coord, center);
                    glyphTable[killCount].Grid = grid;
                    killCount++;
                }
            }
        }

        RunJobsOnWorkers();

        for (int job = 0; job < killCount; job++)
        {
            RegisterLight(glyphTable[job].Grid.Owner, glyphTable[job].Grid);
        }
    }

    /// <summary>
    /// Queues stage-1 jobs for each missing column in the 7x7x7 cube around center. Each job pairs
    /// the grid at that coordinate with a recycled column, so glyphTable needs room for 343
    /// entries. Columns are registered and stored only after every job has finished.
    /// </summary>
    private void ProcessLightingRange(ChunkCoord center)
    {
        spawnCount = 1;
        killCount = 0;

        for (int x = center.X - 3; x < center.X + 4; x++)
        {
            for (int z = center.Z - 3; z < center.Z + 4; z++)
            {
                for (int y = center.Y - 3; y < center.Y + 4; y++)
                {
                    ChunkCoord coord;
                    coord.X = x;
                    coord.Y = y;
                    coord.Z = z;
                    ChunkColumn column = GetChunkAt(coord);
                    if (column == null)
                    {
                        CellGrid grid = GetTile(coord);
                        column = RecycleChunk(coord, center);
                        glyphTable[killCount].Grid = grid;
                        glyphTable[killCount].Column = column;
                        killCount++;
                    }
                }
            }
        }

        RunJobsOnWorkers();

        for (int job = 0; job < killCount; job++)
        {
            RegisterChunk(glyphTable[job].Column.ChunkKey, glyphTable[job].Column);
            SetChunk(glyphTable[job].Column.ChunkKey, glyphTable[job].Column);
        }
    }

    /// <summary>
    /// Resets the shared index, wakes workers 1 and up, and does jobs itself as workers[0]. It then
    /// waits for every worker's LightReady. A worker sets that only after its current job ends and
    /// no index below killCount remains, so every job is done on return. With one worker, the
    /// caller does all jobs.
    /// </summary>
    private void RunJobsOnWorkers()
    {
        scoreValue = 0;
        int index = 0;
        for (int worker = 1; worker < workers.Length; worker++)
        {
            workers[worker].MeshReady.Set();
        }
        for (; index < killCount; index = Interlocked.Increment(ref scoreValue))
        {
            RunWorkItem(workers[0], index);
        }
        for (int worker = 1; worker < workers.Length; worker++)
        {
            workers[worker].LightReady.WaitOne();
        }
    }

    #endregion

    #region LIGHT PATHS

    /// <summary>
    /// Returns the GridEntry for the block at position. It gives null when that block's type and
    /// value pair has no face mask, or when its column isn't loaded. record.Code is the entry's
    /// index in the column's Entities.
    /// </summary>
    private GridEntry FindLightNode(BlockPosition position)
    {
        byte blockType;
        EntityRecord record;
        GridEntry node = null;
        ReadBlockState(position, out blockType, out record);
        if (record != null && HasFaceMask(blockType, record.Cell.GetValue()))
        {
            ChunkColumn column = GetChunkAt(VoxelToChunk(position));
            if (column != null)
            {
                node = column.Entities[(int)record.Code];
            }
        }
        return node;
    }

    /// <summary>
    /// Depth-first flood of one source's light. Count works as a per-pass marker: a node already
    /// holding level or more stops the walk, so a node reached twice by the same source is handled
    /// once. Later sources have higher levels and overwrite it.
    /// </summary>
    private void PropagateLight(BlockPosition position, GridEntry source, int sourceFace, int face, int level)
    {
        byte blockType;
        EntityRecord record;
        ReadBlockState(position, out blockType, out record);
        if (record == null || !HasFaceMask(blockType, record.Cell.GetValue()))
        {
            return;
        }

        ChunkColumn column = GetChunkAt(VoxelToChunk(position));
        if (column == null)
        {
            return;
        }

        GridEntry node = column.Entities[(int)record.Code];
        if (node.Count >= level)
        {
            return;
        }
        node.Count = level;

        // The Parts of tile 2 act as the table of neighbour offsets, through their SlopeAxis
        // values.
        Chunk tile = TileTable.Tiles[2];
        // Only IsSolidFace blocks pass light on, to every neighbour offset. Any other block ends
        // the path. If its mask blocks the part the light entered through, the node is linked to
        // the source's list for sourceFace.
        if (IsSolidFace(blockType, record.Cell.GetValue()))
        {
            for (int part = 0; part < tile.Parts.Length; part++)
            {
                BlendLayout layout = tile.Parts[part];
                if (layout != null)
                {
                    PropagateLight(position + layout.SlopeAxis, source, sourceFace, part, level);
                }
            }
            return;
        }

        BlendLayout entry = tile.Parts[face];
        NeighborMask mask = GetFaceMask(node.Material.GetKind(), node.Material.GetValue());
        if (mask.Blocked[entry.PartIndex])
        {
            // The source's Cells array of 8 and each per-face list are created on first use, so
            // nodes that never link anything keep Cells null.
            if (source.Cells == null)
            {
                source.Cells = new GridCell[8];
            }
            if (source.Cells[sourceFace] == null)
            {
                source.Cells[sourceFace] = new GridCell();
            }
            source.Cells[sourceFace].Entries.AddLast(node);
        }
    }

    /// <summary>
    /// Builds faceMasks, keyed by (typeId &lt;&lt; 8) + variant. Example: type 5 variant 12 gives
    /// 1292; the largest key built is 58 &lt;&lt; 8 + 63 = 14911. Keys with no mask stay null,
    /// which makes HasFaceMask false.
    /// </summary>
    private void BuildFaceMasks()
    {
        faceMasks = new NeighborMask[32768];
        for (int typeId = 0; typeId < 59; typeId++)
        {
            Chunk tile = TileTable.Tiles[typeId];
            if (tile == null)
            {
                continue;
            }

            for (int variant = 0; variant < 64; variant++)
            {
                int key = (typeId << 8) + variant;

                // FirstByte 1 tiles get masks only for variants 12, 32, 33 and 34. Parts whose
                // layout Shape is 0 are marked Present.
                if (tile.FirstByte == 1)
                {
                    if (variant == 12 || variant == 32 || variant == 33 || variant == 34)
                    {
                        NeighborMask flatMask = new NeighborMask();
                        for (int part = 0; part < 8; part++)
                        {
                            BlendLayout layout = tile.Parts[part];
                            if (layout != null && layout.Shape == 0)
                            {
                                flatMask.Present[part] = true;
                            }
                        }
                        faceMasks[key] = flatMask;
                    }
                    continue;
                }

                // FirstByte 3 tiles get a mask from the BlockTypes mesh for the variant, chosen by
                // its OriginX. OriginX values not listed produce no mask.
                if (tile.FirstByte != 3)
                {
                    continue;
                }

                ChunkMesh mesh = BlockTypes[variant];
                if (mesh == null)
                {
                    continue;
                }

                NeighborMask mask;
                switch (mesh.OriginX)
                {
                    // OriginX 1 marks all six sides Present and Blocked. OriginX 4 marks them
                    // Present only.
                    case 1:
                        mask = new NeighborMask();
                        for (int side = 0; side < 6; side++)
                        {
                            mask.Present[side] = true;
                            mask.Blocked[side] = true;
                        }
                        faceMasks[key] = mask;
                        break;
                    case 4:
                        mask = new NeighborMask();
                        for (int side = 0; side < 6; side++)
                        {
                            mask.Present[side] = true;
                        }
                        faceMasks[key] = mask;
                        break;
                    case 2:
                        mask = new NeighborMask();
                        for (int part = 0; part < 8; part++)
                        {
                            BlendLayout layout = tile.Parts[part];
                            if (layout != null)
                            {
                                // A part counts when its SlopeAxis dot product with a tile vector
                                // equals 1. For OriginX 2, the PositionB side is Blocked, and the
                                // -PositionB and both PositionC sides are Present.
                                if (layout.SlopeAxis.Dot(tile.PositionB) == 1)
                                {
                                    mask.Blocked[part] = true;
                                }
                                if (layout.SlopeAxis.Dot(-tile.PositionB) == 1)
                                {
                                    mask.Present[part] = true;
                                }
                                if (layout.SlopeAxis.Dot(-tile.PositionC) == 1)
                                {
                                    mask.Present[part] = true;
                                }
                                if (layout.SlopeAxis.Dot(tile.PositionC) == 1)
                                {
                                    mask.Present[part] = true;
                                }
                            }
                        }
                        faceMasks[key] = mask;
                        break;
                    case 6:
                        mask = new NeighborMask();
                        for (int part = 0; part < 8; part++)
                        {
                            BlendLayout layout = tile.Parts[part];
                            if (layout != null)
                            {
                                // OriginX 6 blocks the PositionB side and marks only the
                                // -PositionB side Present.
                                if (layout.SlopeAxis.Dot(tile.PositionB) == 1)
                                {
                                    mask.Blocked[part] = true;
                                }
                                if (layout.SlopeAxis.Dot(-tile.PositionB) == 1)
                                {
                                    mask.Present[part] = true;
                                }
                            }
                        }
                        faceMasks[key] = mask;
                        break;
                    case 3:
                        mask = new NeighborMask();
                        for (int part = 0; part < 8; part++)
                        {
                            BlendLayout layout = tile.Parts[part];
                            if (layout != null)
                            {
                                // OriginX 3 blocks all four sides along PositionB and PositionC
                                // and marks none Present.
                                if (layout.SlopeAxis.Dot(tile.PositionB) == 1)
                                {
                                    mask.Blocked[part] = true;
                                }
                                if (layout.SlopeAxis.Dot(-tile.PositionB) == 1)
                                {
                                    mask.Blocked[part] = true;
                                }
                                if (layout.SlopeAxis.Dot(-tile.PositionC) == 1)
                                {
                                    mask.Blocked[part] = true;
                                }
                                if (layout.SlopeAxis.Dot(tile.PositionC) == 1)
                                {
                                    mask.Blocked[part] = true;
                                }
                            }
                        }
                        faceMasks[key] = mask;
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Uses the same key as BuildFaceMasks and returns null where no mask was built.
    /// </summary>
    private NeighborMask GetFaceMask(byte typeId, byte variant)
    {
        int key = (typeId << 8) + variant;
        return faceMasks[key];
    }

    private bool HasFaceMask(byte typeId, byte variant)
    {
        int key = (typeId << 8) + variant;
        return faceMasks[key] != null;
    }

    /// <summary>
    /// Looks up the type and value pair at a world position and checks it has a mask.
    /// </summary>
    private bool HasFaceMaskAt(BlockPosition position)
    {
        byte typeId, variant;
        ReadBlockPair(position, out typeId, out variant);
        return HasFaceMask(typeId, variant);
    }

    /// <summary>
    /// Zeroes Count and clears IsVisible on every entity of each loaded cells2 column.
    /// PropagateLight needs Count at 0, and BuildSortedLightNodes needs IsVisible false.
    /// </summary>
    private void ResetLightFlags()
    {
        for (int i = 0; i < cells2.Length; i++)
        {
            if (cells2[i].Column != null && cells2[i].Column.Entities != null)
            {
                foreach (GridEntry node in cells2[i].Column.Entities)
                {
                    node.Count = 0;
                    node.IsVisible = false;
                }
            }
        }
    }

    /// <summary>
    /// Each node whose material value is not 1 sends light out of each Present face into the
    /// neighbour in that direction. Level rises by one for every node looped over, even skipped
    /// ones, so each flood outranks all earlier ones; the third node looped over uses level 3.
    /// </summary>
    private void PropagateBlockLight()
    {
        int level = 1;
        for (int i = 0; i < cells2.Length; i++)
        {
            if (cells2[i].Column == null || cells2[i].Column.Entities == null)
            {
                continue;
            }

            foreach (GridEntry node in cells2[i].Column.Entities)
            {
                if (node.Material.GetValue() != 1)
                {
                    Chunk tile = TileTable.Tiles[(int)node.Material.GetKind()];
                    NeighborMask mask = GetFaceMask(node.Material.GetKind(), node.Material.GetValue());
                    for (int face = 0; face < tile.Parts.Length; face++)
                    {
                        if (!mask.Present[face])
                        {
                            continue;
                        }
                        // A face's list that already holds links is replaced before propagating,
                        // so links from the previous pass do not survive.
                        if (node.Cells != null && node.Cells[face] != null && node.Cells[face].Entries.Count > 0)
                        {
                            node.Cells[face].Entries = new LinkedList<GridEntry>();
                        }
                        BlendLayout layout = tile.Parts[face];
                        PropagateLight(ToVoxelPosition(cells2[i].Column.ChunkKey, node.Bone) + layout.SlopeAxis, node, face, face, level);
                    }
                }
                level++;
            }
        }
    }

    /// <summary>
    /// Post-order depth-first visit. A node is marked, its unvisited linked nodes are visited, and
    /// then it is appended to circuitNodes. When links form no cycle, each node appears after every
    /// node it links to.
    /// </summary>
    private void VisitLightNode(GridEntry node)
    {
        node.IsVisible = true;
        if (node.Cells != null)
        {
            for (int face = 0; face < 8; face++)
            {
                if (node.Cells[face] != null)
                {
                    foreach (GridEntry next in node.Cells[face].Entries)
                    {
                        if (!next.IsVisible)
                        {
                            VisitLightNode(next);
                        }
                    }
                }
            }
        }
        circuitNodes.AddLast(node);
    }

    /// <summary>
    /// True only for types IsLiquid accepts, with variant 1.
    /// </summary>
    private bool IsSolidFace(byte typeId, byte variant)
    {
        return IsLiquid(typeId) && variant == 1;
    }

    /// <summary>
    /// Rebuilds circuitNodes from every unvisited non-IsSolidFace entity in the loaded window. This
    /// depends on ResetLightFlags having cleared IsVisible first.
    /// </summary>
    private void BuildSortedLightNodes()
    {
        circuitNodes.Clear();
        for (int i = 0; i < cells2.Length; i++)
        {
            if (cells2[i].Column != null && cells2[i].Column.Entities != null)
            {
                foreach (GridEntry node in cells2[i].Column.Entities)
                {
                    if (!IsSolidFace(node.Material.GetKind(), node.Material.GetValue()) && !node.IsVisible)
                    {
                        VisitLightNode(node);
                    }
                }
            }
        }
    }

    /// <summary>
    /// When notify is set and level differs from the stored Index, the node's neighbourhood is
    /// updated before storing. Index is capped at 256, but the test uses the unclamped level:
    /// setting 300 stores 256, and setting 300 again still triggers an update.
    /// </summary>
    public void SetLightLevel(GridEntry node, int level, bool notify)
    {
        if (node.Index != level && notify)
        {
            UpdateNeighborhood(VoxelToChunk(node.Source));
        }
        node.Index = level;
        if (node.Index > 256)
        {
            node.Index = 256;
        }
    }

    #endregion
}
