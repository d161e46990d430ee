/*
 * Turns keyboard input into mode changes, editor actions and a voxel export, converts between
 * several coordinate spaces, and draws the sky and chunk layers into a render target. UpdateInput
 * reads the keyboard once per call and sends it to a handler chosen by CurrentMode. It then stores
 * the state in PreviousKeyboard, so each handler acts only on a key's first frame down. The
 * coordinate helpers move positions between world voxels, chunk coordinates, chunk-local offsets
 * and cells relative to the chunk at WorldDimensions, with an extra HalfExtent / 2 shift for
 * render-space vectors. DrawScene sets sceneTarget, draws the sky and then several chunk passes,
 * and sets the back buffer again at the end.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Graphics.PackedVector;

    public sealed partial class MainGame : Game
    {
        /// <summary>
        /// Handles mode 6. Enter requests an export and leaves the mode, and Escape leaves the mode
        /// without requesting one.
        /// </summary>
        void UpdateTextEntry(KeyboardState state, GameTime gameTime)
        {
            // statusText is passed by reference along with 16, and the result is upper-cased right
            // after. The stored text therefore never keeps lowercase letters, even when
            // UpdateTextInput adds them.
            UpdateTextInput(state, ref statusText, 16, gameTime);
            statusText = statusText.ToUpper();
            
            // Enter stops the capture before the flag is raised, and only then returns to
            // gameplay. Escape below skips both of those steps.
            if (state.IsKeyDown(Keys.Enter) && !PreviousKeyboard.IsKeyDown(Keys.Enter))
            {
                sceneController.StopCapture();
                // exportRequested is written while holding stateLock, so any code that reads it
                // under the same lock sees the change as one step.
                lock (stateLock)
                {
                    exportRequested = true;
                }
                ReturnToGameplay();
            }

            if (state.IsKeyDown(Keys.Escape) && !PreviousKeyboard.IsKeyDown(Keys.Escape))
            {
                ReturnToGameplay();
            }
        }

        /// <summary>
        /// Called once per update. Modes with no case here, such as 7, 8 and 10, ignore all keys,
        /// but PreviousKeyboard is still refreshed for them.
        /// </summary>
        void UpdateInput(GameTime gameTime)
        {
            KeyboardState currentkeystate = Keyboard.GetState();
            switch (CurrentMode)
            {
                case 0:
                   HandleEditorKeys(currentkeystate); break;
                case 1:
                case 2:
                case 3:
                case 4:
                case 5:
                case 11:
                    UpdateMainMenuKeys(currentkeystate); break;
                case 6:
                    UpdateTextEntry(currentkeystate,gameTime); break;
                case 9:
                    UpdateKeyboard(currentkeystate, gameTime); break;
            }

            // This must run after the handler. If it ran first, every "down now and not down
            // before" test would compare the state with itself and never fire.
            PreviousKeyboard = currentkeystate;
        }

        /// <summary>
        /// Serves modes 1 to 5 and 11. E leaves the menu only in mode 4, while Escape leaves it in
        /// any of these modes, because UpdateInput never calls this method with CurrentMode 0.
        /// </summary>
        void UpdateMainMenuKeys(KeyboardState state)
        {
            if (state.IsKeyDown(Keys.E) && !PreviousKeyboard.IsKeyDown(Keys.E) && CurrentMode == 4)
            {
                ReturnToGameplay();
            }

            if (state.IsKeyDown(Keys.Escape) && !PreviousKeyboard.IsKeyDown(Keys.Escape) && CurrentMode != 0)
            {
                ReturnToGameplay();
            }
        }

        void DoNothing()
        {
            
        }

        /// <summary>
        /// Gathers every non-empty block in the 3x3x3 chunks around the camera's chunk, at or above
        /// a cut-off height. It shifts them so the smallest coordinate on each axis is 0 and writes
        /// them to an XML file under the user's application data folder.
        /// </summary>
        void ExportVoxelModel()
        {
            // end is the voxel at cameraPosition moved along DoubleVector3.Down by eyeOffset. Only
            // its Y value is used, as the lowest height kept.
            DoubleVector3 mouseDir = cameraPosition + DoubleVector3.Down * (double)eyeOffset;
            BlockPosition start = DoubleToVoxel(cameraPosition);
            BlockPosition end = DoubleToVoxel(mouseDir);

            ChunkCoord startSector = VoxelToChunk(start);
            LinkedList<BlockEntry2> blocks = new LinkedList<BlockEntry2>();
            // x, y and z run from 0 to 2, so current covers startSector minus 1 to startSector
            // plus 1 on each axis. Chunks that GetChunkAt returns as null are skipped.
            for (int x = 0; x < 3; x++)
                for (int y = 0; y < 3; y++)
                    for (int z = 0; z < 3; z++)
                    {
                        ChunkCoord current;
                        current.X = startSector.X + x - 1;
                        current.Y = startSector.Y + y - 1;
                        current.Z = startSector.Z + z - 1;
                        ChunkColumn sector = GetChunkAt(current);
                        if (sector != null)
                        {
                            for (sbyte yt = 0; yt < 32; yt++)
                                for (sbyte xt = 0; xt < 32; xt++)
                                    for (sbyte zIt = 0; zIt < 32; zIt++)
                                    {
                                        SByteVector position = new SByteVector(xt,yt,zIt);
                                        BlockPosition tempA = new BlockPosition(current, position);
                                        // Blocks whose position lies below end.Y are left out of
                                        // the export.
                                        if (tempA.Y < end.Y)
                                            continue;
                                        byte blockinfo, color, tile, light;
                                        sector.GetBlockQuad(position, out blockinfo, out color, out tile, out light);
                                        // A cell is kept if blockinfo is non-zero, or if both tile
                                        // and light are non-zero. Since light is a byte, light <=
                                        // 0 only matches 0.
                                        if (blockinfo == 0 && (tile == 0 || light <= 0))
                                            continue;
                                        BlockEntry2 v = new BlockEntry2();
                                        v.Extent = position;
                                        // Adding the chunk offset times 32 puts each of the 27
                                        // chunks in its own range, 0 to 95 per axis. For example,
                                        // x = 2 with xt = 31 gives 95, which still fits in an
                                        // sbyte.
                                        v.Extent.X += (sbyte)(x * 32);
                                        v.Extent.Y += (sbyte)(y * 32);
                                        v.Extent.Z += (sbyte)(z * 32);
                                        v.Group = color;
                                        v.Layer = blockinfo;
                                        // tile goes in the high four bits and light in the low
                                        // four. The reads with >> 4 and & 15 get the same values
                                        // back only when both are 0 to 15.
                                        v.Mask = (byte)(tile << 4 | light);
                                        blocks.AddLast(v);
                                    }
                        }
                    }
            SByteVector minimum = new SByteVector(0, 0, 0);
            // With no blocks, minimum stays at zero and the file gets an empty Block element.
            if (blocks.First != null)
                minimum = blocks.First.Value.Extent;
            // Each axis minimum is found on its own. Blocks at (5,40,10) and (20,33,64) give
            // (5,33,10), which need not be the position of any one block.
            foreach (BlockEntry2 t in blocks)
            {
                if (t.Extent.X < minimum.X)
                    minimum.X = t.Extent.X;
                if (t.Extent.Y < minimum.Y)
                    minimum.Y = t.Extent.Y;
                if (t.Extent.Z < minimum.Z)
                    minimum.Z = t.Extent.Z;
            }
            // Extent is changed through the foreach variable, which C# only allows when
            // BlockEntry2 is a reference type, so these changes land in the list entries.
            foreach (BlockEntry2 t in blocks)
            {
                t.Extent.X -= minimum.X;
                t.Extent.Y -= minimum.Y;
                t.Extent.Z -= minimum.Z;
            }

            //save blocks.
            {
            string appData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);

            // CreateDirectory does nothing if the folder already exists. The path uses backslash
            // separators, and the same file name is written on every export, replacing the
            // previous file.
            Directory.CreateDirectory(appData + @"\ReClassed");
            appData = appData + @"\ReClassed\test.xml";

            using (XmlWriter writer = XmlWriter.Create(appData))
            {
                writer.WriteStartElement("Block");
                foreach (BlockEntry2 t in blocks)
                {
                    // One Cell element per block, in list order. Pos joins X, Y and Z with "|"
                    // characters, and TileType and Light come from splitting Mask back into its
                    // two parts.
                    writer.WriteStartElement("Cell");
                    writer.WriteAttributeString("ID", t.Layer.ToString());
                    writer.WriteAttributeString("Pos", t.Extent.X + "|" + t.Extent.Y + "|" + t.Extent.Z);

                    writer.WriteAttributeString("Col", t.Group.ToString());
                    writer.WriteAttributeString("TileType", (t.Mask >> 4).ToString());
                    writer.WriteAttributeString("Light", (t.Mask & 15).ToString());
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            }
        }

        /// <summary>
        /// Editor key handling for mode 0. The checks run in order within one call, so a change
        /// made early takes effect for the checks that follow in the same frame.
        /// </summary>
        void HandleEditorKeys(KeyboardState state)
        {
            try
            {
            // Enter switches to mode 9, which UpdateKeyboard handles from the next update. The
            // later checks that need CurrentMode == 0 are then skipped for the rest of this frame.
            if (state.IsKeyDown(Keys.Enter) && !PreviousKeyboard.IsKeyDown(Keys.Enter) && CurrentMode == 0)
            {
                CurrentMode = 9;
                sceneController.StartCapture();
            }

            if (state.IsKeyDown(Keys.E) && !PreviousKeyboard.IsKeyDown(Keys.E) && CurrentMode == 0)
                ShowEditor();

            if (state.IsKeyDown(Keys.C) && !PreviousKeyboard.IsKeyDown(Keys.C) && CurrentMode == 0)
                EnqueueBlock();

            if (state.IsKeyDown(Keys.Escape) && !PreviousKeyboard.IsKeyDown(Keys.Escape) && CurrentMode == 0)
                ShowMainMenu();

            // Zoom keys and Ctrl+S are not limited to mode 0, so they act whenever this method
            // runs.
            if (state.IsKeyDown(Keys.Add) && !PreviousKeyboard.IsKeyDown(Keys.Add))
                ZoomIn();

            if (state.IsKeyDown(Keys.Subtract) && !PreviousKeyboard.IsKeyDown(Keys.Subtract))
                ZoomOut();

            // S must be newly pressed while LeftControl is held. Holding S and then pressing
            // Control does not trigger the export.
            if (state.IsKeyDown(Keys.S) && !PreviousKeyboard.IsKeyDown(Keys.S) && state.IsKeyDown(Keys.LeftControl))
                ExportVoxelModel();

            // This block depends on the field mode, which is separate from CurrentMode. PageUp and
            // PageDown move the camera by 32 units on X, the same size used as the chunk edge
            // throughout this class.
            if (mode == 1)
            {
                if (state.IsKeyDown(Keys.PageUp) && !PreviousKeyboard.IsKeyDown(Keys.PageUp) && CurrentMode == 0)
                {
                    cameraPosition.X += 32;
                }

                if (state.IsKeyDown(Keys.PageDown) && !PreviousKeyboard.IsKeyDown(Keys.PageDown) && CurrentMode == 0)
                {
                    cameraPosition.X -= 32;
                }

                if (state.IsKeyDown(Keys.F) && !PreviousKeyboard.IsKeyDown(Keys.F))
                {
                    if (ShowFps)
                        ShowFps = false;
                    else
                        ShowFps = true;
                }

                if (state.IsKeyDown(Keys.N) && !PreviousKeyboard.IsKeyDown(Keys.N))
                {
                    if (ShowTiming)
                        ShowTiming = false;
                    else
                        ShowTiming = true;
                }

                if (state.IsKeyDown(Keys.B) && !PreviousKeyboard.IsKeyDown(Keys.B))
                {
                    if (ShowSpriteStats)
                        ShowSpriteStats = false;
                    else
                        ShowSpriteStats = true;
                }
            }

            // Keys D1 to D6 set selectedIndex to 0 to 5, and Initialize2 runs after each change.
            if (state.IsKeyDown(Keys.D1) && !PreviousKeyboard.IsKeyDown(Keys.D1))
            {
                selectedIndex = 0;
                Initialize2();
            }

            if (state.IsKeyDown(Keys.D2) && !PreviousKeyboard.IsKeyDown(Keys.D2))
            {
                selectedIndex = 1;
                Initialize2();
            }

            if (state.IsKeyDown(Keys.D3) && !PreviousKeyboard.IsKeyDown(Keys.D3))
            {
                selectedIndex = 2;
                Initialize2();
            }

            if (state.IsKeyDown(Keys.D4) && !PreviousKeyboard.IsKeyDown(Keys.D4))
            {
                selectedIndex = 3;
                Initialize2();
            }

            if (state.IsKeyDown(Keys.D5) && !PreviousKeyboard.IsKeyDown(Keys.D5))
            {
                selectedIndex = 4;
                Initialize2();
            }

            if (state.IsKeyDown(Keys.D6) && !PreviousKeyboard.IsKeyDown(Keys.D6))
            {
                selectedIndex = 5;
                Initialize2();
            }

            // The T, Y, U, I, O and P keys set Revision 0 to 5 on the active grid and call
            // Initialize2. They are ignored when GetActiveGrid returns null.
            ChunkSection od = GetActiveGrid();
            if (od != null)
            {
                if (state.IsKeyDown(Keys.T) && !PreviousKeyboard.IsKeyDown(Keys.T))
                {
                    od.Revision = 0;
                    Initialize2();
                }

                if (state.IsKeyDown(Keys.Y) && !PreviousKeyboard.IsKeyDown(Keys.Y))
                {
                    od.Revision = 1;
                    Initialize2();
                }

                if (state.IsKeyDown(Keys.U) && !PreviousKeyboard.IsKeyDown(Keys.U))
                {
                    od.Revision = 2;
                    Initialize2();
                }

                if (state.IsKeyDown(Keys.I) && !PreviousKeyboard.IsKeyDown(Keys.I))
                {
                    od.Revision = 3;
                    Initialize2();
                }

                if (state.IsKeyDown(Keys.O) && !PreviousKeyboard.IsKeyDown(Keys.O))
                {
                    od.Revision = 4;
                    Initialize2();
                }

                if (state.IsKeyDown(Keys.P) && !PreviousKeyboard.IsKeyDown(Keys.P))
                {
                    od.Revision = 5;
                    Initialize2();
                }
            }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Scales X and Y by camera, normalizes, then rotates in the Y-Z plane by the cached yaw
        /// sine and cosine and in the Z-X plane by the pitch ones. With yawCos and pitchCos at 1
        /// and both sines at 0, the normalized vector comes back unchanged.
        /// </summary>
        DoubleVector3 RotateCamera(DoubleVector3 direction)
        {
            DoubleVector3 i = direction;
            i.X = i.X * camera.X;
            i.Y = i.Y * camera.Y;
            i.Normalize();
            // The old Y is saved because the new Z needs it after Y has already been overwritten.
            // temp2 does the same for Z in the pitch step.
            double temp = i.Y;
            i.Y = i.Y * yawCos - i.Z * yawSin;
            i.Z = temp * yawSin + i.Z * yawCos;
            double temp2 = i.Z;
            i.Z = i.Z * pitchCos - i.X * pitchSin;
            i.X = temp2 * pitchSin + i.X * pitchCos;

            return i;
        }

        DoubleVector3 CreateCameraPosition()
        {
            // Maps camera2 from 0..1 to -1..1, flipping Y. camera2 (0.5, 0.5) gives (0, 0, 1), and
            // (0, 0) gives (-1, 1, 1), before the rotation.
            DoubleVector3 ij = new DoubleVector3(camera2.X * 2.0 - 1.0, (1.0 - camera2.Y) * 2.0 - 1.0, 1.0);
            return RotateCamera(ij);
        }

        public void OffsetByHalfSize(ref int x, ref int y, ref int z)
        {
            x = x - HalfExtent / 2;
            y = y - HalfExtent / 2;
            z = z - HalfExtent / 2;
        }
        /// <summary>
        /// Subtracts the same HalfExtent / 2 as OffsetByHalfSize, but returns an IntVector built
        /// from a GridCell2.
        /// </summary>
        public IntVector ToIntTriple(GridCell2 cell)
        {
            IntVector i;
            i.X = cell.X - HalfExtent / 2;
            i.Y = cell.Y - HalfExtent / 2;
            i.Z = cell.Z - HalfExtent / 2;
            return i;
        }
        public SingleVector3 OffsetFloatByHalfSize(SingleVector3 position)
        {
            return position - HalfExtent / 2;
        }
        public DoubleVector3 OffsetDoubleByHalfSize(DoubleVector3 position)
        {
            return position - HalfExtent / 2;
        }


        /// <summary>
        /// Makes coordinates relative to the chunk at WorldDimensions. With WorldDimensions.X at
        /// 10, world x 330 becomes 330 - 320 = 10.
        /// </summary>
        public void ApplyChunkOffset(ref int x, ref int y, ref int z)
        {
            x = x - WorldDimensions.X * 32;
            y = y - WorldDimensions.Y * 32;
            z = z - WorldDimensions.Z * 32;
        }
        public GridCell2 ToRelativePosition(BlockPosition voxel) //Get and converts position into a chunk corresponding grid relative coordinates.
        {
            GridCell2 t;
            t.X = voxel.X - WorldDimensions.X * 32;
            t.Y = voxel.Y - WorldDimensions.Y * 32;
            t.Z = voxel.Z - WorldDimensions.Z * 32;
            return t;
        }
        /// <summary>
        /// Gives the same result as ToRelativePosition(ChunkToVoxelOrigin(chunk)), but subtracts in
        /// chunk units before multiplying by 32.
        /// </summary>
        public GridCell2 ChunkToRelative(ChunkCoord chunk)
        {
            GridCell2 t;
            t.X = (chunk.X - WorldDimensions.X) * 32;
            t.Y = (chunk.Y - WorldDimensions.Y) * 32;
            t.Z = (chunk.Z - WorldDimensions.Z) * 32;
            return t;
        }
        public BlockPosition ToVoxelPosition(ChunkCoord chunk, SByteVector local)
        {
            BlockPosition t;
            t.X = chunk.X * 32 + local.X;
            t.Y = chunk.Y * 32 + local.Y;
            t.Z = chunk.Z * 32 + local.Z;
            return t;
        }

        public GridCell2 ChunkLocalToRelative(ChunkCoord chunk, SByteVector local)
        {
            GridCell2 temp = ToRelativePosition(ToVoxelPosition(chunk, local));
            return temp;
        }

        /// <summary>
        /// ChunkToIndex and ChunkToIndexWide do the same subtraction and differ only in their
        /// return types.
        /// </summary>
        public GridSize ChunkToIndex(ChunkCoord chunk)
        {
            GridSize t;
            t.X = chunk.X - WorldDimensions.X;
            t.Y = chunk.Y - WorldDimensions.Y;
            t.Z = chunk.Z - WorldDimensions.Z;
            return t;
        }

        public GridOffset ChunkToIndexWide(ChunkCoord chunk)
        {
            GridOffset t;
            t.X = chunk.X - WorldDimensions.X;
            t.Y = chunk.Y - WorldDimensions.Y;
            t.Z = chunk.Z - WorldDimensions.Z;
            return t;
        }

        /// <summary>
        /// Uses integer division, which rounds toward zero. A negative cell such as -1 maps to
        /// index 0, not -1, so this and RelativeToLocal only give local values of 0 to 31 for cells
        /// that are not negative.
        /// </summary>
        public GridSize RelativeToChunkIndex(GridCell2 cell)
        {
            GridSize t;
            t.X = cell.X / 32;
            t.Y = cell.Y / 32;
            t.Z = cell.Z / 32;
            return t;
        }
        /// <summary>
        /// Math.Floor rounds negative voxels down. -1 and -32 map to chunk -1 and -33 to chunk -2,
        /// whereas integer division would put -1 in chunk 0.
        /// </summary>
        public ChunkCoord VoxelToChunk(BlockPosition voxel)
        {
            ChunkCoord t;
            t.X = (int)Math.Floor(voxel.X / 32d);
            t.Y = (int)Math.Floor(voxel.Y / 32d);
            t.Z = (int)Math.Floor(voxel.Z / 32d);
            return t;
        }
        /// <summary>
        /// Local values are always 0 to 31 because the chunk comes from floor division. Voxel -1
        /// lies in chunk -1 with local 31.
        /// </summary>
        public SByteVector VoxelToLocal(BlockPosition voxel)
        {
            ChunkCoord t = VoxelToChunk(voxel);
            SByteVector re;
            re.X = (sbyte)(voxel.X - t.X * 32);
            re.Y = (sbyte)(voxel.Y - t.Y * 32);
            re.Z = (sbyte)(voxel.Z - t.Z * 32);
            return re;
        }
        public SByteVector RelativeToLocal(GridCell2 cell)
        {
            GridSize t = RelativeToChunkIndex(cell);
            SByteVector re;
            re.X = (sbyte)(cell.X - t.X * 32);
            re.Y = (sbyte)(cell.Y - t.Y * 32);
            re.Z = (sbyte)(cell.Z - t.Z * 32);
            return re;
        }
        /// <summary>
        /// Reverses RelativeToChunkIndex and RelativeToLocal for cells that are not negative. Index
        /// 2 with local 5 gives 69.
        /// </summary>
        public GridCell2 ChunkIndexToRelative(GridSize index, SByteVector local)
        {
            GridCell2 t;
            t.X = index.X * 32 + local.X;
            t.Y = index.Y * 32 + local.Y;
            t.Z = index.Z * 32 + local.Z;
            return t;
        }


        public BlockPosition ChunkToVoxelOrigin(ChunkCoord chunk)
        {
            BlockPosition t;
            t.X = 32 * chunk.X;
            t.Y = 32 * chunk.Y;
            t.Z = 32 * chunk.Z;
            return t;
        }

        /// <summary>
        /// Floor, not a cast to int, so -0.5 goes to voxel -1 rather than 0.
        /// </summary>
        public BlockPosition DoubleToVoxel(DoubleVector3 position)
        {
            BlockPosition i;
            i.X = (int)Math.Floor(position.X);
            i.Y = (int)Math.Floor(position.Y);
            i.Z = (int)Math.Floor(position.Z);
            return i;
        }
        public BlockPosition RelativeToVoxel(GridCell2 cell)
        {
            BlockPosition i;
            i.X = WorldDimensions.X * 32 + cell.X;
            i.Y = WorldDimensions.Y * 32 + cell.Y;
            i.Z = WorldDimensions.Z * 32 + cell.Z;
            return i;
        }

        /// <summary>
        /// Gives the cell's offset from the chunk's relative origin. It is 0 to 31 only when the
        /// cell lies inside chunk.ChunkKey, and other values are narrowed to sbyte.
        /// </summary>
        public SByteVector ComputeLocalOffset(ChunkColumn chunk, GridCell2 cell)
        {
            GridCell2 comp = ChunkToRelative(chunk.ChunkKey);
            SByteVector re;
            re.X = (sbyte)(cell.X - comp.X);
            re.Y = (sbyte)(cell.Y - comp.Y);
            re.Z = (sbyte)(cell.Z - comp.Z);
            return re;
        }

        public SingleVector3 ShiftFloatByOrigin(SingleVector3 par)
        {
            SingleVector3 re = par;
            re.X = re.X - WorldDimensions.X * 32;
            re.Y = re.Y - WorldDimensions.Y * 32;
            re.Z = re.Z - WorldDimensions.Z * 32;
            return re;
        }

        public DoubleVector3 ShiftDoubleByOrigin(DoubleVector3 position)
        {
            DoubleVector3 re = position;
            re.X = re.X - WorldDimensions.X * 32;
            re.Y = re.Y - WorldDimensions.Y * 32;
            re.Z = re.Z - WorldDimensions.Z * 32;
            return re;
        }

        /// <summary>
        /// Runs the origin shift first and the half-extent shift second. Both are subtractions, so
        /// the result is the same either way.
        /// </summary>
        public void NormalizeOffsets(ref int x, ref int y, ref int z)
        {
            ApplyChunkOffset(ref x, ref y, ref z); OffsetByHalfSize(ref x, ref y, ref z);
        }
        public SingleVector3 NormalizeFloatPosition(SingleVector3 position)
        {
            SingleVector3 shifted = ShiftFloatByOrigin(position);
            return OffsetFloatByHalfSize(shifted);
        }

        public DoubleVector3 NormalizeDoublePosition(DoubleVector3 position)
        {
            DoubleVector3 shifted = ShiftDoubleByOrigin(position);
            return OffsetDoubleByHalfSize(shifted);
        }
        /// <summary>
        /// Treats b as a relative chunk index: each axis is index * 32 - HalfExtent / 2, and w is
        /// 1.
        /// </summary>
        public Bounds4 ChunkToVector4(GridSize b)
        {
            Bounds4 re = new Bounds4(b.X * 32 - HalfExtent / 2, b.Y * 32 - HalfExtent / 2, b.Z * 32 - HalfExtent / 2, 1);
            return re;
        }

        public Vector4 FloatToVector4(SingleVector3 position)
        {
            Vector4 vec4 = new Vector4(position.X - WorldDimensions.X * 32 - HalfExtent / 2, position.Y - WorldDimensions.Y * 32 - HalfExtent / 2, position.Z - WorldDimensions.Z * 32 - HalfExtent / 2, 1);
            return vec4;
        }

        /// <summary>
        /// The subtraction is done in double before the cast to float, so large world coordinates
        /// keep their precision until they become small offsets.
        /// </summary>
        public Vector4 DoubleToVector4(DoubleVector3 position)
        {
            Vector4 vec4 = new Vector4((float)(position.X - WorldDimensions.X * 32 - HalfExtent / 2), (float)(position.Y - WorldDimensions.Y * 32 - HalfExtent / 2), (float)(position.Z - WorldDimensions.Z * 32 - HalfExtent / 2), 1);
            return vec4;
        }

        /// <summary>
        /// Same values as ChunkToVector4(ChunkToIndex(chunk)), but returned as a Vector4.
        /// </summary>
        public Vector4 ChunkToVector4Centered(ChunkCoord chunk)
        {
            Vector4 vec4 = new Vector4((chunk.X - WorldDimensions.X) * 32 - HalfExtent / 2, (chunk.Y - WorldDimensions.Y) * 32 - HalfExtent / 2, (chunk.Z - WorldDimensions.Z) * 32 - HalfExtent / 2, 1);
            return vec4;
        }

        /// <summary>
        /// Draws decalBuffer five times with depth testing off for the first four draws, changing
        /// technique, blend state, textures and the angle parameter between draws. It leaves depth
        /// at Default and blending at RenderStates.DisabledBlend.
        /// </summary>
        void DrawSky(GameTime gameTime, bool colorOnly)
        {

            GraphicsDevice.DepthStencilState = DepthStencilState.None;
            GraphicsDevice.BlendState = BlendState.AlphaBlend;
            GraphicsDevice.SamplerStates[0] = SamplerState.LinearWrap;
            GraphicsDevice.SamplerStates[1] = SamplerState.LinearWrap;
            GraphicsDevice.SamplerStates[2] = SamplerState.LinearWrap;
            GraphicsDevice.SamplerStates[3] = SamplerState.LinearWrap;
            grainEffect.CurrentTechnique = grainEffect.Techniques[StringTable.Get(328271010)];

            // Parameter 17 gets (1, 1, 0, 0) normally and (-1, 0.5, 0, 0) when colorOnly is true.
            Vector4 SplitScreenVariable = new Vector4(1f, 1f, 0f, 0f);
            if (colorOnly)
                SplitScreenVariable = new Vector4(-1f, 0.5f, 0f, 0f);

            grainEffect.Parameters[17].SetValue(SplitScreenVariable);

            GraphicsDevice.Textures[0] = cloudTextureA;
            GraphicsDevice.Textures[1] = cloudTextureB;
            GraphicsDevice.Textures[2] = cloudTexture;
            GraphicsDevice.Textures[3] = roofTexture;

            // layer1 is 45 degrees in radians (pi / 4). temp is -(ElapsedSeconds - 90) degrees in
            // radians, so ElapsedSeconds = 90 gives 0.
            float layer1 = (float)(45.0f / 180.0f * Math.PI);
            float temp = (float)-(ElapsedSeconds - 90) * (float)Math.PI / 180f;
            // Each vector packs the sine and cosine of an angle and of its negative. null1 comes
            // from angle 0, so it is (0, 1, 0, 1).
            Vector4 null1 = new Vector4((float)Math.Sin(0f), (float)Math.Cos(0f), (float)Math.Sin(0f), (float)Math.Cos(0f));
            Vector4 null2 = new Vector4((float)Math.Sin(layer1), (float)Math.Cos(layer1), (float)Math.Sin(-layer1), (float)Math.Cos(-layer1));
            Vector4 temp2 = new Vector4((float)Math.Sin(temp), (float)Math.Cos(temp), (float)Math.Sin(-temp), (float)Math.Cos(-temp));

            grainEffect.Parameters[14].SetValue(null1);
            grainEffect.Parameters[15].SetValue(null2);
            grainEffect.Parameters[16].SetValue(temp2);

            // Apply is called after every change of technique or parameter and before each draw,
            // so the draw uses the values just set.
            grainEffect.CurrentTechnique.Passes[0].Apply();

            GraphicsDevice.SetVertexBuffer(decalBuffer);
            // The primitive count is decalChunks.Length / 3, so every three entries form one
            // triangle. The same buffer stays bound for all five draws.
            GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleList, 0, decalChunks.Length / 3);


            GraphicsDevice.BlendState = BlendState.AlphaBlend;


            grainEffect.CurrentTechnique = grainEffect.Techniques[StringTable.Get(328270922)];
            grainEffect.CurrentTechnique.Passes[0].Apply();

            GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleList, 0, decalChunks.Length / 3);

            graphics.GraphicsDevice.BlendState = RenderStates.DisabledBlend;

            grainEffect.CurrentTechnique = grainEffect.Techniques[StringTable.Get(328270933)];
            grainEffect.CurrentTechnique.Passes[0].Apply();
            GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleList, 0, decalChunks.Length / 3);

            // The fourth draw uses an angle 180 degrees further on and puts doorTexture in slot 3
            // in place of roofTexture, then calls Apply again so the new parameter 16 takes
            // effect.
            temp = (float)-(ElapsedSeconds + 180f - 90) * (float)Math.PI / 180f;
            temp2 = new Vector4((float)Math.Sin(temp), (float)Math.Cos(temp), (float)Math.Sin(-temp), (float)Math.Cos(-temp));
            grainEffect.Parameters[16].SetValue(temp2);
            GraphicsDevice.Textures[3] = doorTexture;
            grainEffect.CurrentTechnique.Passes[0].Apply();
            GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleList, 0, decalChunks.Length / 3);

            GraphicsDevice.DepthStencilState = DepthStencilState.Default;

            grainEffect.CurrentTechnique = grainEffect.Techniques[StringTable.Get(328270973)];

            grainEffect.CurrentTechnique.Passes[0].Apply();
            GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleList, 0, decalChunks.Length / 3);
        }

        /// <summary>
        /// Computes shader values for this frame into parameter 5, selects the technique, and draws
        /// overlay list layer of each of the first CellCount cells. Blend state, textures and
        /// samplers must be set by the caller first.
        /// </summary>
        void DrawEffectPass(GameTime gameTime, Effect effect, string technique, int layer, bool lit)
        {
            Vector4 va = ComputeShaderParams(gameTime, lit);
            effect.Parameters[5].SetValue(va);
            effect.CurrentTechnique = effect.Techniques[technique];

            for (int i = 0; i < CellCount; i++)
            {
                ObjectState cd = Cells[i];
                DrawChunkSingle(cd, effect, cd.Overlays[layer]);
            }
        }

        /// <summary>
        /// Draws cells with Flags above 0 using blockEffect and cells with Flags equal to 0 using
        /// blockEffectAlt. If the Flags type allows negative values, such cells are drawn by
        /// neither loop.
        /// </summary>
        void DrawBlocksByShader(GameTime gameTime, ref int first, ref int second, ref int third)
        {
            GraphicsDevice.SamplerStates[0] = SamplerState.PointWrap;
            GraphicsDevice.Textures[0] = tileTexture;
            GraphicsDevice.SamplerStates[1] = SamplerState.PointWrap;
            GraphicsDevice.Textures[1] = OverlayTexture;
            graphics.GraphicsDevice.BlendState = BlendState.Opaque;

            blockEffect.CurrentTechnique = blockEffect.Techniques[StringTable.Get(328270859)];

            // first, second and third are passed by reference to DrawChunkCulled for every cell,
            // so whatever it adds carries across both loops and back to the caller.
            for (int i = 0; i < CellCount; i++)
            {
                ObjectState cd = Cells[i];
                if (cd.Flags > 0)
                    DrawChunkCulled(cd, blockEffect, ref first, ref second, ref third, false);
            }
            blockEffectAlt.CurrentTechnique = blockEffectAlt.Techniques[StringTable.Get(328270859)];

            for (int i = 0; i < CellCount; i++)
                {
                    ObjectState cd = Cells[i];
                    if (cd.Flags != 0)
                        continue;
                    DrawChunkCulled(cd, blockEffectAlt, ref first, ref second, ref third, false);
                }
        }

        /// <summary>
        /// Draws every cell with overlayEffect under alpha blending, using the rasterizer from
        /// RenderStates.GetRasterizerState.
        /// </summary>
        void DrawOverlay(GameTime gameTime, ref int first, ref int second, ref int third)
        {
            overlayEffect.CurrentTechnique = overlayEffect.Techniques[StringTable.Get(328270859)];

            GraphicsDevice.RasterizerState = RenderStates.GetRasterizerState();

            GraphicsDevice.SamplerStates[0] = SamplerState.PointWrap;
            GraphicsDevice.Textures[0] = tileTexture;
            GraphicsDevice.SamplerStates[1] = SamplerState.PointWrap;
            GraphicsDevice.Textures[1] = OverlayTexture;
            GraphicsDevice.BlendState = BlendState.AlphaBlend;

            for (int i = 0; i < CellCount; i++)
            {
                ObjectState cd = Cells[i];
                    DrawChunkCulled(cd, overlayEffect, ref first, ref second, ref third, false);
            }

            // Only sampler 0 is set back to LinearWrap. Sampler 1 is left as PointWrap.
            GraphicsDevice.SamplerStates[0] = SamplerState.LinearWrap;
        }
        /// <summary>
        /// Fills sceneTarget with the sky, the lit chunk geometry and then three overlay passes. It
        /// must finish with SetRenderTarget(null) before sceneTarget is read or anything is drawn
        /// to the screen.
        /// </summary>
        void DrawScene(GameTime gameTime, ref int first, ref int second, ref int third)
        {
            GraphicsDevice.SetRenderTarget(sceneTarget);

            // Clears to transparent black and depth 1, so empty areas of sceneTarget keep zero
            // alpha.
            GraphicsDevice.Clear(ClearOptions.DepthBuffer | ClearOptions.Target, new Color(0, 0, 0, 0), 1f, 0);

            GraphicsDevice.RasterizerState = RenderStates.CullClockwiseRasterizer;
            // DrawSky leaves depth at Default and blending disabled, which is why opaque blending
            // is set just after for the chunk pass.
            DrawSky(gameTime, true);
            sceneEffect.CurrentTechnique = sceneEffect.Techniques[StringTable.Get(328270859)];
            GraphicsDevice.BlendState = BlendState.Opaque;
            GraphicsDevice.Textures[0] = tileTexture;
            GraphicsDevice.SamplerStates[0] = SamplerState.LinearWrap;
            // The pass is applied once before the loop, and DrawChunkCulled gets true as its last
            // argument here, unlike the block and overlay passes.
            sceneEffect.CurrentTechnique.Passes[0].Apply();

            for (int i = 0; i < CellCount; i++)
            {
                ObjectState cd = Cells[i];
                DrawChunkCulled(cd, sceneEffect, ref first, ref second, ref third, true);
            }

            GraphicsDevice.DepthStencilState = DepthStencilState.Default;
            GraphicsDevice.RasterizerState = RenderStates.NoCullRasterizer;

            GraphicsDevice.BlendState = BlendState.AlphaBlend;

            // The glow pass draws overlay list 4 with fadeEffect under alpha blending. The light
            // pass draws list 1 with additiveEffect under additive blending.
            GraphicsDevice.Textures[0] = glowTexture;
            DrawEffectPass(gameTime, fadeEffect, StringTable.Get(328270868), 4, true);

            GraphicsDevice.SamplerStates[0] = SamplerState.PointWrap;

            GraphicsDevice.BlendState = BlendState.Additive;

            GraphicsDevice.Textures[0] = lightTexture;
            DrawEffectPass(gameTime, additiveEffect, StringTable.Get(328270859), 1, true);

            GraphicsDevice.DepthStencilState = DepthStencilState.Default;
            GraphicsDevice.BlendState = BlendState.Additive;

            GraphicsDevice.Textures[0] = lightTexture;
            GraphicsDevice.SamplerStates[0] = SamplerState.PointWrap;

            // lightEffect reads three texture slots, so slots 1 and 2 and their samplers are set
            // here before overlay list 0 is drawn.
            GraphicsDevice.Textures[1] = lightTexture;
            GraphicsDevice.SamplerStates[1] = SamplerState.PointWrap;

            GraphicsDevice.Textures[2] = cloudTextureB;
            GraphicsDevice.SamplerStates[2] = SamplerState.PointWrap;
            DrawEffectPass(gameTime, lightEffect, StringTable.Get(328270859), 0, true);

            // Sets the back buffer as the target again, so later drawing goes to the screen and
            // sceneTarget can be used as a texture.
            GraphicsDevice.SetRenderTarget(null);
        }
    }
