/*
 * Loads the game's content and builds the geometry that the selection and placement views draw.
 * LoadContent loads the textures and then starts a separate thread on GameLoopThread.
 * UnloadContent later sets IsStopping under stateLock. The directory loaders keep only files with
 * the wanted suffix and place the newest first. A file that fails to load is logged and skipped,
 * and the slot builders then walk the resulting Heroes array by name. Skeleton loading uploads a
 * vertex buffer for each group, builds the bone tree and bakes key frames at 16 frames per time
 * unit. The drawing helpers trace rays through chunks3 and shift points into world-centred space
 * before filling QuadVertices or drawing OutlineBuffer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

public sealed partial class MainGame : Microsoft.Xna.Framework.Game {
    /// <summary>
    /// For each non-null BlockTypes entry, builds the mesh of a single block at the origin and then
    /// transforms it in a fixed order. It scales the mesh, centres it so both rotations turn it
    /// about its own middle, rotates it about Y and then X, and finally offsets it along Z so the
    /// shift itself is not rotated. The finished faces are uploaded to a write-only buffer that
    /// holds the whole array.
    /// </summary>
    private void BuildModelInstances() {
        for (int index = 0; index < BlockTypes.Length; ++index) {
            ChunkMesh mesh = BlockTypes[index];
            if (mesh != null) {
                mesh.Faces = this.BuildChunkMesh(new SByteVector(0, 0, 0), (byte)45, (byte)index);
                this.ScaleVertices(mesh.Faces, 2f);
                this.CenterVertices(mesh.Faces);
                this.RotateVertices(mesh.Faces, new SingleVector3(0f, 60f, 0f));
                this.RotateVertices(mesh.Faces, new SingleVector3(-60f, 0f, 0f));
                this.OffsetVertices(mesh.Faces, new SingleVector3(0f, 0f, 6f));
                mesh.VertexBuffer = new VertexBuffer(this.graphics.GraphicsDevice, TileTable.PositionNormalColorVertexLayout, mesh.Faces.Length, BufferUsage.WriteOnly);
                mesh.VertexBuffer.SetData(0, mesh.Faces, 0, mesh.Faces.Length, 0);
            }
        }
    }
    /// <summary>
    /// Lists the folder named by the string table, newest first by GetFolderCreationTime, and loads
    /// every entry whose name ends with the model suffix. A load that throws is appended to AppLog
    /// and skipped, so SceneAssets can hold fewer items than there are matching files.
    /// </summary>
    private void LoadSceneAssets() {
        string path = StringTable.Get(328275025);
        DirectoryInfo directory = new DirectoryInfo(path);
        FileSystemInfo[] entries = directory.GetFileSystemInfos();
        // LINQ ordering is stable, so entries with equal times keep the order GetFileSystemInfos
        // returned.
        IEnumerable<FileSystemInfo> orderedEntries = entries.OrderByDescending<FileSystemInfo, DateTime>(GetFolderCreationTime);
        LinkedList<ModelFile> models = new LinkedList<ModelFile>();
        foreach (FileSystemInfo entry in orderedEntries) {
            if (entry.Name.EndsWith(StringTable.Get(328275040))) {
                ModelFile model;
                try {
                    model = ModelFile.LoadModel(entry.FullName);
                    models.AddLast(model);
                } catch (Exception ex) {
                    AppLog.AppendLine(StringTable.Get(328275067) + ex.ToString());
                }
            }
        }
        this.SceneAssets = models.ToArray();
    }
    /// <summary>
    /// Loads the level chunks the same way, newest first by GetEntryCreationTime, and builds each
    /// chunk's mesh before it is stored. Heroes receives only the chunks that loaded and meshed
    /// without throwing, so indices into Heroes count successful loads only.
    /// </summary>
    private void LoadLevelEntries() {
        string path = StringTable.Get(328274958);
        DirectoryInfo directory = new DirectoryInfo(path);
        FileSystemInfo[] entries = directory.GetFileSystemInfos();
        IEnumerable<FileSystemInfo> orderedEntries = entries.OrderByDescending<FileSystemInfo, DateTime>(GetEntryCreationTime);
        List<ChunkData> levels = new List<ChunkData>();
        foreach (FileSystemInfo entry in orderedEntries) {
            if (entry.Name.EndsWith(StringTable.Get(328275040))) {
                ChunkData level;
                try {
                    level = ChunkData.Load(base.GraphicsDevice, entry.FullName);
                    this.BuildChunkMesh(level);
                    // Only the name is lowercased, so a table string that contains capitals can
                    // never match. If several names match, the last one sets MainSlotIndex. If
                    // none match, MainSlotIndex keeps its earlier value.
                    if (level.Name.ToLower() == StringTable.Get(328271238)) {
                        // levels.Count is read before the Add, so it equals the index this level
                        // will get. For example, with two levels already added the match is stored
                        // at index 2.
                        this.MainSlotIndex = levels.Count;
                    }
                    levels.Add(level);
                } catch (Exception ex) {
                    AppLog.AppendLine(StringTable.Get(328274947) + ex.ToString());
                }
            }
        }
        this.Heroes = levels.ToArray();
    }
    // Adds a slot for every entry with the given name.
    private void AddSlotByName(string name) {
        for (int index = 0; index < this.Heroes.Length; ++index) {
            if (this.Heroes[index].Name == name) {
                Actor slot = this.FindFreeChunk();
                slot.Tool = new Coordinate(9, index);
            }
        }
    }
    /// <summary>
    /// The eight names claim slots in this call order, one call after another.
    /// </summary>
    private void AddNamedSlots() {
        this.AddSlotByName(StringTable.Get(328271238));
        this.AddSlotByName(StringTable.Get(328271185));
        this.AddSlotByName(StringTable.Get(328271217));
        this.AddSlotByName(StringTable.Get(328271205));
        this.AddSlotByName(StringTable.Get(328271277));
        this.AddSlotByName(StringTable.Get(328271289));
        this.AddSlotByName(StringTable.Get(328271173));
        this.AddSlotByName(StringTable.Get(328274967));
    }
    /// <summary>
    /// Resets the four leading GridCells to fixed tool kinds, then fills slots with the named
    /// entries followed by all the others. GridCells must hold at least four cells. Heroes names
    /// must be unique here, because Dictionary.Add throws on a duplicate key.
    /// </summary>
    private void RebuildSlots() {
        this.GridCells[0].Tool = new Coordinate(7);
        this.GridCells[1].Tool = new Coordinate(8);
        this.GridCells[2].Tool = new Coordinate(10);
        this.GridCells[3].Tool = new Coordinate(11);
        Dictionary<String, int> remaining = new Dictionary<String, int>();
        for (int index = 0; index < this.Heroes.Length; ++index) {
            remaining.Add(this.Heroes[index].Name, index);
        }
        // The named entries are added before the leftovers, so they claim slots first.
        this.AddSlotByName(StringTable.Get(328271238));
        this.AddSlotByName(StringTable.Get(328271185));
        this.AddSlotByName(StringTable.Get(328271217));
        this.AddSlotByName(StringTable.Get(328271205));
        this.AddSlotByName(StringTable.Get(328271277));
        this.AddSlotByName(StringTable.Get(328271289));
        this.AddSlotByName(StringTable.Get(328271173));
        this.AddSlotByName(StringTable.Get(328274967));
        // Dictionary.Remove returns false for an absent key, so a name missing from Heroes causes
        // no error.
        remaining.Remove(StringTable.Get(328271238));
        remaining.Remove(StringTable.Get(328271185));
        remaining.Remove(StringTable.Get(328271217));
        remaining.Remove(StringTable.Get(328271205));
        remaining.Remove(StringTable.Get(328271277));
        remaining.Remove(StringTable.Get(328271289));
        remaining.Remove(StringTable.Get(328271173));
        remaining.Remove(StringTable.Get(328274967));
        // Add the other entries.
        foreach (int index in remaining.Values) {
            // Leftover entries follow dictionary enumeration order, which this code does not sort.
            Actor slot = this.FindFreeChunk();
            slot.Tool = new Coordinate(9, index);
        }
    }
    /// <summary>
    /// Copies one scene node into a bone, registers the bone in BoneMap, applies the node's
    /// channels, links its skin and then recurses depth-first into the children. Each channel
    /// matrix is multiplied on the left. Under XNA's row-vector convention, a later channel
    /// therefore acts on vertices before the earlier ones. For example, channels Translate then
    /// Rotate yield Rotate * Translate * Transform, so vertices are rotated before they are
    /// translated.
    /// </summary>
    private void AttachMeshPart(Skeleton skeleton, SkeletonBone bone, SceneNode node) {
        bone.Name = node.Name;
        bone.Transform = node.Transform;
        skeleton.BoneMap.Add(bone.Name, bone);
        // Apply the transformations
        foreach (Channel channel in node.Channels) {
            switch (channel.Target) {
                case TrackKind.Scale: {
                    Matrix scale = Matrix.CreateScale((float)channel.Values[0], (float)channel.Values[1], (float)channel.Values[2]);
                    bone.Transform = scale * bone.Transform;
                   } break;
                case TrackKind.Rotate: {
                    // Values[0..2] give the axis and Values[3] gives an angle in degrees, which is
                    // converted to radians here. For example, 90 becomes about 1.5708.
                    Matrix rotation = Matrix.CreateFromAxisAngle(new Vector3((float)channel.Values[0], (float)channel.Values[1], (float)channel.Values[2]), (float)(channel.Values[3] * (Math.PI / 180)));
                    bone.Transform = rotation * bone.Transform;
                   } break;
                case TrackKind.Translate: {
                    Matrix translation = Matrix.CreateTranslation((float)channel.Values[0], (float)channel.Values[1], (float)channel.Values[2]);
                    bone.Transform = translation * bone.Transform;
                   } break;
            }
        }
        // Skins must already be filled by LoadMeshGroup, because the tag is looked up there.
        if (node.Tag != string.Empty) {
            bone.Skin = skeleton.Skins[node.Tag];
        }
        foreach (SceneNode child in node.Children) {
            SkeletonBone childBone = new SkeletonBone();
            this.AttachMeshPart(skeleton, childBone, child);
            // Child bones are appended in the order of node.Children.
            bone.Children.AddLast(childBone);
        }
    }
    /// <summary>
    /// Bakes one animated bone. GetPrimary supplies the key times and GetFallback supplies one
    /// matrix per key. Both must be non-null, and the bone must already be in BoneMap under
    /// registry.Tag. Each time is turned into a frame index at 16 frames per unit, rounded to the
    /// nearest frame. Consecutive keys are then linearly blended frame by frame into bone.Poses.
    /// </summary>
    private void BuildJointMatrices(Skeleton skeleton, ResourceRegistry registry) {
        SkeletonBone bone = skeleton.BoneMap[registry.Tag];
        if (registry.GetPrimary() != null && registry.GetFallback() != null) {
            int keyCount = registry.GetPrimary().Times.Length;
            // Set the length for the number of frames in the animation, since at this point we'll have read in all nodes needed.
            if (keyCount > 0) {
                // The array length equals the frame of the last key, so that frame index itself
                // lies one past the end. For example, times 0, 0.5 and 1.0 map to frames 0, 8 and
                // 16, giving 16 poses. A last time of 1.03 gives 16.48 + 0.5, which truncates to
                // 16.
                int frameCount = (int)(registry.GetPrimary().Times[keyCount - 1] * 16 + 0.5);
                bone.Poses = new Matrix[frameCount];
                // Generate transformation matrices.
                for (int key = 0; key < registry.GetPrimary().Times.Length - 1; ++key) {
                    // Determine the duration in frames between this key and the next.
                    int startFrame = (int)(registry.GetPrimary().Times[key] * 16 + 0.5);
                    int endFrame = (int)(registry.GetPrimary().Times[key + 1] * 16 + 0.5);
                    // When two keys round to the same frame, frameSpan is zero and the inner loop
                    // does not run, so the division below never sees zero.
                    int frameSpan = endFrame - startFrame;
                    // Interpolate between the keys.
                    Matrix startMatrix = registry.GetFallback().GetMatrices()[key];
                    Matrix endMatrix = registry.GetFallback().GetMatrices()[key + 1];
                    for (int frame = startFrame; frame < endFrame; ++frame) {
                        // The amount runs from 0 up to (span-1)/span and never reaches 1. The end
                        // matrix is instead written as the first frame of the next span. With
                        // frames 0 and 8, frame 4 gets amount 0.5.
                        double amount = (double)(frame - startFrame) / frameSpan;
                        bone.Poses[frame] = Matrix.Lerp(startMatrix, endMatrix, (float)amount);
                    }
                }
            }
        }
    }
    /// <summary>
    /// Reads the scene file named after the skeleton, then fills the skeleton in a required order.
    /// Skins come first, then the bone tree, and then baked poses. AttachMeshPart looks up skins
    /// and BuildJointMatrices looks up BoneMap, so that order cannot change.
    /// </summary>
    private void LoadMeshGroup(Skeleton skeleton) {
        Scene scene = ModelLoader.LoadFromFile(skeleton.Name + StringTable.Get(328274987));
        skeleton.Duration = scene.Scale;
        foreach (Group group in scene.Groups) {
            MeshBuffer buffer = new MeshBuffer();
            buffer.Vertices = ModelLoader.BuildVertices(scene, group);
            // A group without vertices still gets a MeshBuffer in Skins, but with no GPU buffer,
            // so bones can reference it by name.
            if (buffer.Vertices != null) {
                buffer.Buffer = new VertexBuffer(this.graphics.GraphicsDevice, TileTable.PositionTextureColorVertexLayout, buffer.Vertices.Length, BufferUsage.WriteOnly);
                buffer.Buffer.SetData(0, buffer.Vertices, 0, buffer.Vertices.Length, 0);
            }
            skeleton.Skins.Add(group.Name, buffer);
        }
        foreach (SceneNode node in scene.Nodes) {
            SkeletonBone bone = new SkeletonBone();
            this.AttachMeshPart(skeleton, bone, node);
            // Only top-level nodes go into Bones; their descendants hang off each bone's Children.
            skeleton.Bones.AddLast(bone);
        }
        foreach (ResourceRegistry marker in scene.Markers) {
            this.BuildJointMatrices(skeleton, marker);
        }
    }
    /// <summary>
    /// Null MeshGroups entries are skipped; each other entry is loaded in array order.
    /// </summary>
    private void LoadMeshGroups() {
        for (int index = 0; index < this.MeshGroups.Length; ++index) {
            if (this.MeshGroups[index] != null) {
                this.LoadMeshGroup(this.MeshGroups[index]);
            }
        }
    }
    /// <summary>
    /// Reads a vertex file, centres it and then normalises its scale, so the scaling acts around
    /// the centre. It then expands the vertices into a triangle list and uploads it once into a
    /// write-only buffer.
    /// </summary>
    private void BuildTerrainBuffer() {
        TintedVertex[] vertices = this.ReadVertexFile(StringTable.Get(328275006));
        this.CenterVertices(vertices);
        this.NormalizeScale(vertices);
        this.QuadVertices3 = this.BuildTriangleVertices(vertices);
        // Initialize the buffer.
        this.QuadVertexBuffer = new VertexBuffer(this.graphics.GraphicsDevice, TileTable.PositionTextureColorVertexLayout, QuadVertices3.Length, BufferUsage.WriteOnly);
        this.QuadVertexBuffer.SetData(0, QuadVertices3, 0, QuadVertices3.Length, 0);
    }
    /// <summary>
    /// Builds every noise table from BaseBlockId plus a distinct fixed offset. Changing BaseBlockId
    /// therefore changes all the tables together, while changing one offset affects only that
    /// table. treeNoise, StairVariants and SlabVariants must already be arrays with at least three
    /// slots.
    /// </summary>
    private void AssignBlockTypes() {
        heightNoise = new NoiseTable(BaseBlockId);
        heightNoise2 = new NoiseTable(BaseBlockId + 1);
        detailNoise = new NoiseTable(BaseBlockId + 2);
        SandBlock = new NoiseTable(BaseBlockId + 3);
        WaterBlock = new NoiseTable(BaseBlockId + 6);
        forestNoise = new NoiseTable(BaseBlockId + 7);
        foliageVariantNoise = new NoiseTable(BaseBlockId + 8);
        humidityNoise = new NoiseTable(BaseBlockId + 9);
        humidityNoise2 = new NoiseTable(BaseBlockId + 10);
        humidityNoise3 = new NoiseTable(BaseBlockId + 11);
        foliageHash = new NoiseTable(BaseBlockId + 12);
        caveNoise = new NoiseTable(BaseBlockId + 13);
        caveNoise2 = new NoiseTable(BaseBlockId + 14);
        plantTiltNoise = new NoiseTable(BaseBlockId + 20);
        riverNoise = new NoiseTable(BaseBlockId + 21);
        temperatureNoise = new NoiseTable(BaseBlockId + 22);
        continentNoise = new NoiseTable(BaseBlockId + 25);
        treeNoise[0] = new NoiseTable(BaseBlockId + 30);
        treeNoise[1] = new NoiseTable(BaseBlockId + 31);
        treeNoise[2] = new NoiseTable(BaseBlockId + 32);
        StairVariants[0] = new NoiseTable(BaseBlockId + 40);
        StairVariants[1] = new NoiseTable(BaseBlockId + 41);
        StairVariants[2] = new NoiseTable(BaseBlockId + 42);
        SlabVariants[0] = new NoiseTable(BaseBlockId + 50);
        SlabVariants[1] = new NoiseTable(BaseBlockId + 51);
        SlabVariants[2] = new NoiseTable(BaseBlockId + 52);
        plantShapeNoise = new NoiseTable(BaseBlockId + 60);
        plantOffsetNoise = new NoiseTable(BaseBlockId + 61);
        rainfallNoise = new NoiseTable(BaseBlockId + 70);
        depthPatchNoise = new NoiseTable(BaseBlockId + 80);
        depthVariantNoise = new NoiseTable(BaseBlockId + 81);
        coverChanceNoise = new NoiseTable(BaseBlockId + 82);
        densityNoise = new NoiseTable(BaseBlockId + 83);
    }
    /// <summary>
    /// Creates the sprite batch and the shared vertex buffer pool. It also records the current
    /// mouse and keyboard state as the "previous" state, so the first comparison starts from the
    /// real input.
    /// </summary>
    protected override void LoadContent() {
        // Create a new SpriteBatch, which can be used to draw textures.
        this.spriteBatch = new SpriteBatch(GraphicsDevice);
        try {
            GameServices.BufferPool = new VertexBufferPool(base.GraphicsDevice, TileTable.ColorVertexLayout);
            this.PreviousMouse = Mouse.GetState();
            this.PreviousKeyboard = Keyboard.GetState();
            this.BarTexture = Content.Load<Texture2D>(StringTable.Get(328274884));
            this.FontTexture = Content.Load<Texture2D>(StringTable.Get(328274911));
            this.CursorTexture = Content.Load<Texture2D>(StringTable.Get(328274899));
            this.BorderTexture = Content.Load<Texture2D>(StringTable.Get(328274940));
            this.IconTexture = Content.Load<Texture2D>(StringTable.Get(328274829));
            this.PanelTexture = Content.Load<Texture2D>(StringTable.Get(328274846));
            this.ButtonTexture = Content.Load<Texture2D>(StringTable.Get(328274863));
            this.HudTexture = Content.Load<Texture2D>(StringTable.Get(328274872));
            // The thread starts only after every texture has loaded. If any load throws, the
            // exception propagates and the thread is never started.
            Thread gameThread = new Thread(this.GameLoopThread);
            gameThread.Start(this);
        } catch (Exception ex) {
            throw ex;
        }
    }
    /// <summary>
    /// Sets the stop flag while holding stateLock; it does not wait for the thread started in
    /// LoadContent.
    /// </summary>
    protected override void UnloadContent() {
        lock (stateLock) {
            IsStopping = true;
        }
    }
    /// <summary>
    /// Exits when the first gamepad's Back button is down; the rest of the frame work is left to
    /// the base class.
    /// </summary>
    protected override void Update(GameTime gameTime) {
        if (GamePad.GetState(PlayerIndex.One).Buttons.Back == ButtonState.Pressed) {
            this.Exit();
        }
        base.Update(gameTime);
    }
    /// <summary>
    /// Chooses what to draw for the selected panel from the kind stored in its Tool's X. Kind 7
    /// draws the ray-traced target highlight. Kinds 8 and 11 draw the outline at a fixed level of
    /// 1, and every other kind uses Brightness. A panel with no Tool falls back to the main slot,
    /// which is kind 9 at MainSlotIndex.
    /// </summary>
    public void DrawSelectedView(GameTime gameTime) {
        Coordinate location = this.Panels[this.selectedIndex].Tool;
        if (location != null) {
            int kind = location.X;
            switch (kind) {
                case 7: {
                    this.DrawTargetHighlight(gameTime);
                       } break;
                case 8: {
                    this.DrawSelectionOutline(location.X, location.Y, 1, gameTime);
                       } break;
                case 11: {
                    this.DrawSelectionOutline(location.X, location.Y, 1, gameTime);
                       } break;
                default: {
                    this.DrawSelectionOutline(location.X, location.Y, this.Brightness, gameTime);
                       } break;
            }
        } else {
            this.DrawSelectionOutline(9, this.MainSlotIndex, this.Brightness, gameTime);
        }
    }
    /// <summary>
    /// Traces a ray from cameraPosition along the direction from CreateCameraPosition through
    /// chunks3. On a hit, it draws OutlineBuffer twice at the hit point with different colours.
    /// With no hit, nothing is drawn. Any exception is logged, not rethrown, so a failure skips the
    /// highlight for that frame only.
    /// </summary>
    public void DrawTargetHighlight(GameTime gameTime) {
        try {
            // States
            GraphicsDevice.RasterizerState = RenderStates.MultisampledRasterizer;
            GraphicsDevice.BlendState = BlendState.AlphaBlend;
            GraphicsDevice.DepthStencilState = DepthStencilState.Default;
            Shader.CurrentTechnique = Shader.Techniques[StringTable.Get(328270859)];
            DoubleVector3 direction = this.CreateCameraPosition();
            SingleVector3 hitNormal = SingleVector3.Zero;
            float distance = 0f;
            DoubleVector3 hitFirst = DoubleVector3.Zero;
            DoubleVector3 hitSecond = DoubleVector3.Zero;
            DoubleVector3 hitThird = DoubleVector3.Zero;
            if (this.TraceChunks(chunks3, cameraPosition.X, cameraPosition.Y, cameraPosition.Z, (float)direction.X, (float)direction.Y, (float)direction.Z, ref hitNormal, ref distance, ref hitFirst, ref hitSecond, ref hitThird)) {
                DoubleVector3 target = cameraPosition + direction * (double)distance;
                // Moves the hit point into world-centred space. For example, with
                // WorldDimensions.X of 4 and HalfExtent of 64, X drops by 128 and then by 32.
                target.X -= WorldDimensions.X * 32;
                target.Y -= WorldDimensions.Y * 32;
                target.Z -= WorldDimensions.Z * 32;
                target.X -= this.HalfExtent / 2;
                target.Y -= this.HalfExtent / 2;
                target.Z -= this.HalfExtent / 2;
                Vector4 targetVector = target.ToVector4();
                Shader.Parameters[6].SetValue(targetVector);
                Vector4 fillColor = new Vector4(0.1f, 0.1f, 0.1f, 0.8f);
                Shader.Parameters[11].SetValue(fillColor);
                Vector4 edgeColor = new Vector4(1f, 1f, 1f, 0.6f);
                Shader.Parameters[12].SetValue(edgeColor);
                // Apply must follow the SetValue calls, or the draw would use the previous
                // colours.
                Shader.CurrentTechnique.Passes[0].Apply();
                this.graphics.GraphicsDevice.SetVertexBuffer(OutlineBuffer);
                this.graphics.GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleList, 0, OutlineVertices.Length / 3);
                this.graphics.GraphicsDevice.SetVertexBuffer(null);
                // The second pass scales the fill with Brightness. A Brightness of 0 gives 0.5
                // grey and a Brightness of 1 gives white.
                fillColor = new Vector4(Brightness * 0.5f + 0.5f, Brightness * 0.5f + 0.5f, Brightness * 0.5f + 0.5f, 1f);
                Shader.Parameters[11].SetValue(fillColor);
                edgeColor = new Vector4(0f, 0f, 0f, 0.2f);
                Shader.Parameters[12].SetValue(edgeColor);
                Shader.CurrentTechnique.Passes[0].Apply();
                this.graphics.GraphicsDevice.SetVertexBuffer(OutlineBuffer);
                this.graphics.GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleList, 0, OutlineVertices.Length / 3);
                this.graphics.GraphicsDevice.SetVertexBuffer(null);
            }
        } catch (Exception ex) {
            AppLog.AppendLine(StringTable.Get(328274763) + ex.ToString());
        }
    }
    /// <summary>
    /// Works out how an item lies on the face it is placed against. It returns two in-plane axes,
    /// the item's extents along them, its orientation and its origin, and it pushes position out of
    /// nearby surfaces. On a floor or ceiling (face.Y not 0), the orientation comes from the view
    /// direction and the item's RotationMode. On a wall, it comes from the layout for that face's
    /// direction, with up fixed to world up.
    /// </summary>
    public void ResolveMovement(DoubleVector3 direction, IntVector3 face, ref DoubleVector3 position, int itemIndex, out IntVector3 axisU, out IntVector3 axisV, out int width, out int height, out int depth, out IntVector3 up, out IntVector3 right, out IntVector3 forward, out DoubleVector3 origin) {
        ChunkData item = Heroes[itemIndex];
        ChunkData variant = GetObjectVariant(itemIndex, Brightness);
        IntVector3 size = variant.GetSize();
        // The probe starts 0.01 off the face so the traces do not hit the surface the item rests
        // on. All four traces start from this same probe, so earlier pushes do not change later
        // distances.
        DoubleVector3 probe = position + face.ToDoubleVector() * 0.01;
        if (face.Y != 0) {
            this.GetFaceDirections(direction, out right, out up, out forward, item.RotationMode);
            if (face.Y < 0) {
                axisV = right;
                axisU = -forward;
                width = size.Z;
                height = size.X;
                depth = size.Y;
            } else {
                axisV = right;
                axisU = forward;
                width = size.Z;
                height = size.X;
                depth = size.Y;
            }
        } else {
            byte directionCode;
            directionCode = TileTable.GetDirectionCode(face);
            BlendLayout layout = this.FindBlock(2, directionCode);
            axisV = layout.AxisU;
            axisU = IntVector3.Up;
            up = IntVector3.Up;
            right = axisV;
            forward = -face;
            width = size.Y;
            height = size.X;
            depth = size.Z;
            // For RotationMode 1, when the view looks along the layout's AxisU, the item turns to
            // face the wall, and the height and depth swap to size.Z and size.X.
            if (item.RotationMode == 1) {
                if ((-direction).Dot(layout.AxisU.ToDoubleVector()) > 0d) {
                    right = -face;
                    forward = layout.North;
                    height = size.Z;
                    depth = size.X;
                }
            }
        }
        // Check if the item is penetrating a solid wall or floor.
        GridCell2 hitCell = new GridCell2(-1);
        IntVector3 hitFace = default(IntVector3);
        float distance = 0f;
        if (this.TraceChunkSurfaces(chunks3, probe.X, probe.Y, probe.Z, (float)-axisV.X, (float)-axisV.Y, (float)-axisV.Z, false, ref hitCell, ref hitFace, ref distance)) {
            // If a surface is closer than half the extent, position moves away by the shortfall.
            // For example, a height of 4 with a hit at 1.5 moves it 0.5 the other way.
            if (distance < height * 0.5) {
                position = position + axisV.ToDoubleVector() * (height * 0.5 - distance);
            }
        }
        hitCell = new GridCell2(-1);
        if (this.TraceChunkSurfaces(chunks3, probe.X, probe.Y, probe.Z, (float)axisV.X, (float)axisV.Y, (float)axisV.Z, false, ref hitCell, ref hitFace, ref distance)) {
            if (distance < height * 0.5) {
                position = position + -axisV.ToDoubleVector() * (height * 0.5 - distance);
            }
        }
        hitCell = new GridCell2(-1);
        if (this.TraceChunkSurfaces(chunks3, probe.X, probe.Y, probe.Z, (float)-axisU.X, (float)-axisU.Y, (float)-axisU.Z, false, ref hitCell, ref hitFace, ref distance)) {
            if (distance < width * 0.5) {
                position = position + axisU.ToDoubleVector() * (width * 0.5 - distance);
            }
        }
        hitCell = new GridCell2(-1);
        if (this.TraceChunkSurfaces(chunks3, probe.X, probe.Y, probe.Z, (float)axisU.X, (float)axisU.Y, (float)axisU.Z, false, ref hitCell, ref hitFace, ref distance)) {
            if (distance < width * 0.5) {
                position = position + -axisU.ToDoubleVector() * (width * 0.5 - distance);
            }
        }
        // On walls the origin moves out from the face by half the depth, then back by half of each
        // size along forward, right and up. Floor and ceiling origins skip the outward step, and
        // ceilings drop a full size.Y along up.
        if (face.Y == 0) {
            origin = position + face.ToDoubleVector() * (double)depth * 0.5;
            origin = origin + -forward.ToDoubleVector() * (double)size.Z * 0.5;
            origin = origin + -right.ToDoubleVector() * (double)size.X * 0.5;
            origin = origin + -up.ToDoubleVector() * (double)size.Y * 0.5;
        } else {
            origin = position + -forward.ToDoubleVector() * (double)size.Z * 0.5;
            origin = origin + -right.ToDoubleVector() * (double)size.X * 0.5;
            if (face.Y < 0) {
                origin = origin + -up.ToDoubleVector() * (double)size.Y;
            }
        }
    }
    /// <summary>
    /// Turns the resolved placement into a width-by-height quad. The quad is stored as two
    /// triangles, 0-1-2 and 0-2-3, in the first six QuadVertices entries.
    /// </summary>
    public void BuildPlacementQuad(DoubleVector3 direction, IntVector3 face, DoubleVector3 position, int slot, int itemIndex) {
        ChunkData item = Heroes[itemIndex];
        item.GetSize();
        IntVector3 axisU, axisV;
        IntVector3 up, right, forward;
        DoubleVector3 origin;
        int width, height, depth;
        width = height = depth = 0;
        this.ResolveMovement(direction, face, ref position, itemIndex, out axisU, out axisV, out width, out height, out depth, out up, out right, out forward, out origin);
        // Offset the center to be correct relative to the center of world space.
        DoubleVector3 center = position + -axisU.ToDoubleVector() * (double)width * 0.5;
        center = center + -axisV.ToDoubleVector() * (double)height * 0.5;
        // Round the corner to the nearest whole position.
        DoubleVector3 corner = new DoubleVector3(Math.Floor(center.X + 0.5d), Math.Floor(center.Y + 0.5d), Math.Floor(center.Z + 0.5d));
        // Lifts the quad 0.01 along the face normal so it sits just off the surface.
        corner = corner + face.ToDoubleVector() * 0.01;
        corner.X -= WorldDimensions.X * 32;
        corner.Y -= WorldDimensions.Y * 32;
        corner.Z -= WorldDimensions.Z * 32;
        corner.X -= HalfExtent / 2;
        corner.Y -= HalfExtent / 2;
        corner.Z -= HalfExtent / 2;
        DoubleVector3 cornerU = corner + axisU.ToDoubleVector() * (double)width;
        DoubleVector3 cornerUV = cornerU + axisV.ToDoubleVector() * (double)height;
        DoubleVector3 cornerV = corner + axisV.ToDoubleVector() * (double)height;
        FloatQuintet vertex0 = new FloatQuintet((float)(corner.X), (float)(corner.Y), (float)(corner.Z), 0.0f, 0.0f);
        // The last two floats run from 0 to height and from 0 to width, so they count whole units
        // across the quad.
        FloatQuintet vertex1 = new FloatQuintet((float)(cornerU.X), (float)(cornerU.Y), (float)(cornerU.Z), 0.0f, (float)width);
        FloatQuintet vertex2 = new FloatQuintet((float)(cornerUV.X), (float)(cornerUV.Y), (float)(cornerUV.Z), (float)height, (float)width);
        FloatQuintet vertex3 = new FloatQuintet((float)(cornerV.X), (float)(cornerV.Y), (float)(cornerV.Z), (float)height, 0.0f);
        QuadVertices[0] = vertex0;
        QuadVertices[1] = vertex1;
        QuadVertices[2] = vertex2;
        QuadVertices[3] = vertex0;
        QuadVertices[4] = vertex2;
        QuadVertices[5] = vertex3;
    }
    /// <summary>
    /// Builds a one-unit-wide strip, length cells long, on the layout's plane around position, and
    /// stores it as two triangles in QuadVertices. By default the strip runs along AxisU. If the
    /// view is more aligned with AxisU than with AxisV, it runs along AxisV and spans North
    /// instead. The offset along the normal is kept exactly and is not rounded.
    /// </summary>
    public void BuildSurfaceQuad(DoubleVector3 point, BlendLayout layout, DoubleVector3 position, int length) {
        DoubleVector3 view = cameraPosition - point;
        view.Normalize();
        DoubleVector3 axisAlong = layout.AxisU.ToDoubleVector();
        DoubleVector3 axisAcross = layout.AxisV.ToDoubleVector();
        if (Math.Abs(view.Dot(layout.AxisU.ToDoubleVector())) > Math.Abs(view.Dot(layout.AxisV.ToDoubleVector()))) {
            axisAlong = layout.AxisV.ToDoubleVector();
            axisAcross = layout.North.ToDoubleVector();
        }
        double along = position.Dot(axisAlong);
        double across = position.Dot(axisAcross);
        double normalOffset = position.Dot(layout.Normal.ToDoubleVector());
        // Calculate the tile's top left corner.
        float halfLength = length * 0.5f - 0.5f;
        int start = (int)Math.Floor(along - halfLength);
        int row = (int)Math.Floor(across);
        if (this.snapToGrid) {
            start = (int)Math.Floor(along);
            // Aligns start down to a multiple of length when length is a power of two. For
            // example, 10 & ~3 = 8, and -3 & ~3 = -4, so negative values also round downward.
            start &= ~(length - 1);
        }
        DoubleVector3 corner = axisAlong * start + axisAcross * row + layout.Normal.ToDoubleVector() * normalOffset;
        // Offset the center to be correct relative to the center of world space.
        corner.X -= WorldDimensions.X * 32;
        corner.Y -= WorldDimensions.Y * 32;
        corner.Z -= WorldDimensions.Z * 32;
        corner.X -= this.HalfExtent / 2;
        corner.Y -= this.HalfExtent / 2;
        corner.Z -= this.HalfExtent / 2;
        // Besides building the quad, this sets LightLevel from the temperature of the camera's
        // cell in the selected tile, when that tile exists.
        CellGrid grid = this.GetTile(SelectedTarget);
        if (grid != null) {
            LightLevel = grid.CellAt(CameraCell.X, CameraCell.Z).temperature;
        }
        DoubleVector3 cornerAcross = corner + axisAcross * 1.0f;
        DoubleVector3 cornerFar = corner + axisAcross * 1.0f + axisAlong * length;
        DoubleVector3 cornerAlong = corner + axisAlong * length;
        // Texture coordinates go from 0 to 1 across the whole strip, whatever its length.
        FloatQuintet vertex0 = new FloatQuintet((float)(corner.X), (float)(corner.Y), (float)(corner.Z), 0.0f, 0.0f);
        FloatQuintet vertex1 = new FloatQuintet((float)(cornerAcross.X), (float)(cornerAcross.Y), (float)(cornerAcross.Z), 0.0f, 1.0f);
        FloatQuintet vertex2 = new FloatQuintet((float)(cornerFar.X), (float)(cornerFar.Y), (float)(cornerFar.Z), 1.0f, 1.0f);
        FloatQuintet vertex3 = new FloatQuintet((float)(cornerAlong.X), (float)(cornerAlong.Y), (float)(cornerAlong.Z), 1.0f, 0.0f);
        QuadVertices[0] = vertex0;
        QuadVertices[1] = vertex1;
        QuadVertices[2] = vertex2;
        QuadVertices[3] = vertex0;
        QuadVertices[4] = vertex2;
        QuadVertices[5] = vertex3;
    }
}
