/*
 * Sets up the game's startup state: localized command entries, grid and chunk arrays filled with
 * precomputed distances from their centre cell, and GPU vertex buffers built from raw model files
 * or hand-made quads. Model files are read as packed 11-byte vertex records. LoadModel then moves,
 * normalizes, rotates and lifts them before each Create*Buffer method uploads the result, so every
 * buffer method needs graphics.GraphicsDevice to exist already. Static helpers delete cache files
 * and save or load one integer counter under the user's ApplicationData folder. StartWorkers
 * launches one thread per processor minus one, with a minimum of one.
 */
#region Using Statements
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Runtime.InteropServices;
#endregion

public sealed partial class MainGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// Adds ten entries with ids 1 to 10, each labelled by a StringTable lookup; id 7 is added
    /// before id 6, so code that walks commandHandlers by position meets 7 first.
    /// </summary>
    private void LoadLocalizedStrings()
    {
        commandHandlers.Add(new NamedIndex(1, StringTable.Get(328272744)));
        commandHandlers.Add(new NamedIndex(2, StringTable.Get(328272760)));
        commandHandlers.Add(new NamedIndex(3, StringTable.Get(328272648)));
        commandHandlers.Add(new NamedIndex(4, StringTable.Get(328272668)));
        commandHandlers.Add(new NamedIndex(5, StringTable.Get(328272662)));
        commandHandlers.Add(new NamedIndex(7, StringTable.Get(328272678)));
        commandHandlers.Add(new NamedIndex(6, StringTable.Get(328272694)));
        commandHandlers.Add(new NamedIndex(8, StringTable.Get(328272576)));
        commandHandlers.Add(new NamedIndex(9, StringTable.Get(328272594)));
        commandHandlers.Add(new NamedIndex(10, StringTable.Get(328272636)));
    }

    /// <summary>
    /// Handles the device-preparation event by scanning adapters in order; the first one whose
    /// description contains the looked-up text is chosen, and the static reference-device switch is
    /// turned on. If none matches, the device settings are left as they were.
    /// </summary>
    private void PreferReferenceAdapter(object sender, Microsoft.Xna.Framework.PreparingDeviceSettingsEventArgs e)
    {
        foreach (Microsoft.Xna.Framework.Graphics.GraphicsAdapter adapter in Microsoft.Xna.Framework.Graphics.GraphicsAdapter.Adapters)
        {
            if (adapter.Description.Contains(StringTable.Get(328272520)))
            {
                e.GraphicsDeviceInformation.Adapter = adapter;
                Microsoft.Xna.Framework.Graphics.GraphicsAdapter.UseReferenceDevice = true;
                break;
            }
        }
    }

    private void OnClientSizeChanged(object sender, EventArgs e)
    {
        // Layout reads the stored screenWidth and screenHeight fields, not the new client bounds,
        // so those fields decide the result.
        ApplyViewport();
    }

    private void ApplyViewport()
    {
        // Panels are laid out only once a font exists, because LayoutPanel measures with it;
        // before that, only the HUD and camera are updated.
        if (font != null)
        {
            LayoutPanel(inputQueueA, screenWidth, screenHeight, font);
            LayoutPanel(bottomPanel, screenWidth, screenHeight, font);
            LayoutPanel(levelPanel, screenWidth, screenHeight, font);
            LayoutPanel(debugMenu, screenWidth, screenHeight, font);
            LayoutPanel(frontPanel, screenWidth, screenHeight, font);
            LayoutPanel(backPanel, screenWidth, screenHeight, font);
            LayoutPanel(eventQueueB, screenWidth, screenHeight, font);
            LayoutPanel(eventQueueC, screenWidth, screenHeight, font);
        }

        LayoutHud(screenWidth, screenHeight);

        // X stays at 1 and Y becomes the aspect ratio, e.g. 1280x720 gives 0.5625; the float cast
        // avoids integer division, and a zero width gives Infinity or NaN instead of an exception.
        camera.X = 1f;
        camera.Y = screenHeight / (float)screenWidth;
    }

    /// <summary>
    /// Fills a size³ array with distances from the centre cell at index size/2 on each axis, stored
    /// x-fastest at z*size*size + y*size + x; kernels must hold at least size³ entries. For size 5,
    /// cell (0,2,4) has offsets (2,0,-2): Distance and HorizontalDistance are both √8 ≈ 2.83, and
    /// VerticalDistance is 0.
    /// </summary>
    private void BuildKernels(CellData2[] kernels, int size)
    {
        for (int x = 0; x < size; x++)
        {
            for (int y = 0; y < size; y++)
            {
                for (int z = 0; z < size; z++)
                {
                    // With an even size the centre falls on the upper middle cell, e.g. size 4
                    // gives offsets ranging from -1 to 2.
                    int half = size / 2;
                    int dx = half - x;
                    int dy = half - y;
                    int dz = half - z;

                    CellData2 cell = new CellData2();

                    // The squares are summed in int before the cast. The horizontal distance
                    // leaves out y, so y is the axis measured by VerticalDistance.
                    cell.Distance = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
                    cell.HorizontalDistance = (float)Math.Sqrt(dx * dx + dz * dz);
                    cell.VerticalDistance = Math.Abs(dy);

                    kernels[z * size * size + y * size + x] = cell;
                }
            }
        }
    }

    protected override void Initialize()
    {
        try
        {
            // Captures the initial client size so that later layout code has a width and height to
            // work from.
            screenWidth = Window.ClientBounds.Width;
            screenHeight = Window.ClientBounds.Height;

            cameraOffset.Normalize();

            // Every slot receives its own CellSlot, so no entry of cellGrid is null after startup.
            for (int index = 0; index < cellGrid.Length; index++)
            {
                cellGrid[index] = new CellSlot();
            }

            // chunks3 gets 27 entries for a 3x3x3 block, but none are filled here.
            chunks3 = new ChunkColumn[3 * 3 * 3];
            // These arrays share the GridSize³ size and the x-fastest index layout, so one index
            // addresses the same cell in each; only cells gets its distance data here.
            Cells = new ObjectState[GridSize * GridSize * GridSize];
            decals = new ObjectState[GridSize * GridSize * GridSize];
            cells = new CellData2[GridSize * GridSize * GridSize];
            BuildKernels(cells, GridSize);

            // Same centre-distance scheme as BuildKernels, applied to chunks, but each record also
            // keeps its grid coordinates. For ChunkCountPerAxis 3, chunk (0,0,0) has offset
            // (1,1,1): Distance √3 ≈ 1.73, HorizontalDistance √2 ≈ 1.41, VerticalDistance 1,
            // stored at index 0.
            cells2 = new ChunkContext[ChunkCountPerAxis * ChunkCountPerAxis * ChunkCountPerAxis];
            for (int x = 0; x < ChunkCountPerAxis; x++)
            {
                for (int y = 0; y < ChunkCountPerAxis; y++)
                {
                    for (int z = 0; z < ChunkCountPerAxis; z++)
                    {
                        int half = ChunkCountPerAxis / 2;
                        int dx = half - x;
                        int dy = half - y;
                        int dz = half - z;

                        SingleVector3 offset = new SingleVector3(dx, dy, dz);

                        ChunkContext context = new ChunkContext();

                        context.Distance = offset.Length();
                        context.HorizontalDistance = (float)Math.Sqrt(dx * dx + dz * dz);
                        context.VerticalDistance = Math.Abs(dy);

                        context.GridPosition.X = x;
                        context.GridPosition.Y = y;
                        context.GridPosition.Z = z;


                        cells2[z * ChunkCountPerAxis * ChunkCountPerAxis + y * ChunkCountPerAxis + x] = context;
                    }
                }
            }

            _ = DateTime.Now;
            Noop();
        }
        catch (Exception ex)
        {
            throw ex;
        }
        // Runs after all arrays exist; in XNA, base.Initialize goes on to LoadContent, so content
        // loading can rely on them.
        base.Initialize();
    }

    /// <summary>
    /// Returns eight fixed positions. The flag chooses between two sets for positions 2, 3, 6 and
    /// 7, while 1, 4, 5 and 8 are the same in both. The second set has smaller x and y values, e.g.
    /// position2 (13.25, 41.25) against (23.695, 49.375); every out parameter is assigned on both
    /// paths, as C# requires.
    /// </summary>
    private void GetPanelLayouts(out SingleVector3 position1, out SingleVector3 position2, out SingleVector3 position3, out SingleVector3 position4, out SingleVector3 position5, out SingleVector3 position6, out SingleVector3 position7, out SingleVector3 position8, bool useFirstLayout)
    {
        if (useFirstLayout)
        {
            position2 = new SingleVector3(23.695f, 49.375f, 2);
            position6 = new SingleVector3(22.75f, 21.625f, 2f);
            position7 = new SingleVector3(47.125f, 16.125f, 2.3f);
            position3 = new SingleVector3(46.125f, 41.625f, 2.3f);
        }
        else
        {
            position2 = new SingleVector3(13.25f, 41.25f, 2f);
            position6 = new SingleVector3(11.625f, 16f, 2f);
            position7 = new SingleVector3(34.5f, 11.5f, 2.3f);
            position3 = new SingleVector3(34.5f, 34.875f, 2.3f);
        }

        position5 = new SingleVector3(27.125f, 24, 1.7f);
        position1 = new SingleVector3(27.75f, 52.625f, 1.7f);

        position8 = new SingleVector3(52, 18, 2);
        position4 = new SingleVector3(50.5f, 44.125f, 2);
    }

    /// <summary>
    /// Loads a model turned by -35 about X and -50 about Y and lifted 7.5 on Z, then uploads it to
    /// a write-only buffer whose vertex count equals the array length; the CPU array stays in
    /// rockMeshes.
    /// </summary>
    private void CreateShellBuffer()
    {
        rockMeshes = LoadModel(StringTable.Get(328272542), new SingleVector3(-35, -50, 0), 7.5f);
        shellBuffer = new Microsoft.Xna.Framework.Graphics.VertexBuffer(graphics.GraphicsDevice, TileTable.PositionNormalColorVertexLayout, rockMeshes.Length, Microsoft.Xna.Framework.Graphics.BufferUsage.WriteOnly);
        shellBuffer.SetData<TintedVertex>(0, rockMeshes, 0, rockMeshes.Length, 0);
    }

    /// <summary>
    /// Same load-and-upload pattern as the shell, but with -105 about Y.
    /// </summary>
    private void CreateBodyBuffer()
    {
        bodyVertices = LoadModel(StringTable.Get(328272544), new SingleVector3(-35, -105, 0), 7.5f);
        bodyBuffer = new Microsoft.Xna.Framework.Graphics.VertexBuffer(graphics.GraphicsDevice, TileTable.PositionNormalColorVertexLayout, bodyVertices.Length, Microsoft.Xna.Framework.Graphics.BufferUsage.WriteOnly);
        bodyBuffer.SetData<TintedVertex>(0, bodyVertices, 0, bodyVertices.Length, 0);
    }

    /// <summary>
    /// Same transform as the body buffer, for a different file; the vertices stay in capVertices2.
    /// </summary>
    private void CreateCapBuffer()
    {
        capVertices2 = LoadModel(StringTable.Get(328272450), new SingleVector3(-35, -105, 0), 7.5f);
        capBuffer = new Microsoft.Xna.Framework.Graphics.VertexBuffer(graphics.GraphicsDevice, TileTable.PositionNormalColorVertexLayout, capVertices2.Length, Microsoft.Xna.Framework.Graphics.BufferUsage.WriteOnly);
        capBuffer.SetData<TintedVertex>(0, capVertices2, 0, capVertices2.Length, 0);
    }

    /// <summary>
    /// Same transform as the body buffer; the vertices go to frameVertices and the GPU copy to
    /// fenceBuffer.
    /// </summary>
    private void CreateTipBuffer()
    {
        frameVertices = LoadModel(StringTable.Get(328272508), new SingleVector3(-35, -105, 0), 7.5f);
        fenceBuffer = new Microsoft.Xna.Framework.Graphics.VertexBuffer(graphics.GraphicsDevice, TileTable.PositionNormalColorVertexLayout, frameVertices.Length, Microsoft.Xna.Framework.Graphics.BufferUsage.WriteOnly);
        fenceBuffer.SetData<TintedVertex>(0, frameVertices, 0, frameVertices.Length, 0);
    }

    /// <summary>
    /// Decodes packed records of 11 bytes each: bytes 0–2 are an unsigned position (0–255), bytes
    /// 3–5 are skipped, bytes 6–7 are divided by 64 into Value4/Value5, and bytes 8–10 are RGB with
    /// alpha forced to 255. For example, bytes 6 and 7 of 32 and 128 give 0.5 and 2.0. A missing
    /// file throws from File.ReadAllBytes.
    /// </summary>
    private TintedVertex[] ReadVertexFile(string path)
    {
        byte[] data = System.IO.File.ReadAllBytes(path);

        int count = data.Length / 11;
        TintedVertex[] vertices = new TintedVertex[count];

        int index = 0;
        for (int offset = 0; offset < data.Length; offset += 11)
        {
            vertices[index].X = data[offset];
            vertices[index].Y = data[offset + 1];
            vertices[index].Z = data[offset + 2];
            vertices[index].Value4 = data[offset + 6] / 64f;
            vertices[index].Value5 = data[offset + 7] / 64f;
            vertices[index].Red = data[offset + 8];
            vertices[index].Green = data[offset + 9];
            vertices[index].Blue = data[offset + 10];
            vertices[index].Alpha = 255;

            index++;
        }

        return vertices;
    }

    /// <summary>
    /// Overwrites both ref vectors with the axis-wise bounding box. It seeds them from the first
    /// vertex, so an empty array throws IndexOutOfRangeException.
    /// </summary>
    private void GetBounds(TintedVertex[] vertices, ref SingleVector3 min, ref SingleVector3 max)
    {
        min.X = vertices[0].X;
        min.Y = vertices[0].Y;
        min.Z = vertices[0].Z;

        max.X = vertices[0].X;
        max.Y = vertices[0].Y;
        max.Z = vertices[0].Z;

        int index = 0;

        for (index = 0; index < vertices.Length; index++)
        {
            if (vertices[index].X < min.X)
            {
                min.X = vertices[index].X;
            }

            if (vertices[index].Y < min.Y)
            {
                min.Y = vertices[index].Y;
            }

            if (vertices[index].Z < min.Z)
            {
                min.Z = vertices[index].Z;
            }

            if (vertices[index].X > max.X)
            {
                max.X = vertices[index].X;
            }

            if (vertices[index].Y > max.Y)
            {
                max.Y = vertices[index].Y;
            }

            if (vertices[index].Z > max.Z)
            {
                max.Z = vertices[index].Z;
            }
        }
    }

    /// <summary>
    /// Face normal from the cross product of the two edges leaving a. Winding order sets its
    /// direction, so swapping b and c flips the normal.
    /// </summary>
    private SingleVector3 ComputeTriangleNormal(SingleVector3 a, SingleVector3 b, SingleVector3 c)
    {
        SingleVector3 edge1 = b - a;
        SingleVector3 edge2 = c - a;

        SingleVector3 normal = edge1.CrossWith(edge2);
        normal.Normalize();

        return normal;
    }

    /// <summary>
    /// Reads the array as consecutive triangles and gives all three vertices of each the same face
    /// normal, which produces flat shading. Position and Value4/Value5 are copied and colour is
    /// dropped. The vertex count must be a multiple of three.
    /// </summary>
    private FloatOctet[] BuildTriangleVertices(TintedVertex[] vertices)
    {
        FloatOctet[] result = new FloatOctet[vertices.Length];

        for (int index = 0; index < vertices.Length; index += 3)
        {
            SingleVector3 a = vertices[index].GetPosition();
            SingleVector3 b = vertices[index + 1].GetPosition();
            SingleVector3 c = vertices[index + 2].GetPosition();

            SingleVector3 normal = ComputeTriangleNormal(a, b, c);

            for (int vertex = index; vertex < index + 3; vertex++)
            {
                result[vertex].Value1 = vertices[vertex].X;
                result[vertex].Value2 = vertices[vertex].Y;
                result[vertex].Value3 = vertices[vertex].Z;

                result[vertex].Value4 = vertices[vertex].Value4;
                result[vertex].Value5 = vertices[vertex].Value5;

                result[vertex].Value6 = normal.X;
                result[vertex].Value7 = normal.Y;
                result[vertex].Value8 = normal.Z;
            }
        }

        return result;
    }

    /// <summary>
    /// Divides every coordinate by the larger of the two corner values from MaxAbsComponent. It
    /// does not recentre, which is why the quad builders call CenterVertices first.
    /// </summary>
    private void NormalizeScale(TintedVertex[] vertices)
    {
        SingleVector3 max;
        max = default(SingleVector3);
        SingleVector3 min;
        min = default(SingleVector3);

        GetBounds(vertices, ref min, ref max);

        float scale = Math.Max(min.MaxAbsComponent(), max.MaxAbsComponent());
        // A zero value leaves the scale at zero instead of dividing by it, so every coordinate is
        // multiplied by zero.
        if (scale != 0f)
        {
            scale = 1f / scale;
        }

        int index = 0;

        for (index = 0; index < vertices.Length; index++)
        {
            vertices[index].X *= scale;
            vertices[index].Y *= scale;
            vertices[index].Z *= scale;
        }
    }

    /// <summary>
    /// Rotates each position in place through one RotateDegrees call with all three angles. Colour
    /// and the Value4/Value5 fields are left untouched.
    /// </summary>
    private void RotateVertices(TintedVertex[] vertices, SingleVector3 angles)
    {
        int index = 0;

        for (index = 0; index < vertices.Length; index++)
        {
            SingleVector3 position = new SingleVector3(vertices[index].X, vertices[index].Y, vertices[index].Z);
            position.RotateDegrees(angles.X, angles.Y, angles.Z);

            vertices[index].X = position.X;
            vertices[index].Y = position.Y;
            vertices[index].Z = position.Z;
        }
    }

    /// <summary>
    /// Translates every position by the same offset, in place.
    /// </summary>
    private void OffsetVertices(TintedVertex[] vertices, SingleVector3 offset)
    {
        int index = 0;

        for (index = 0; index < vertices.Length; index++)
        {
            SingleVector3 position = new SingleVector3(vertices[index].X, vertices[index].Y, vertices[index].Z);
            position += offset;

            vertices[index].X = position.X;
            vertices[index].Y = position.Y;
            vertices[index].Z = position.Z;
        }
    }

    /// <summary>
    /// Uniform scale about the origin, so a model that is not centred also moves.
    /// </summary>
    private void ScaleVertices(TintedVertex[] vertices, float factor)
    {
        for (int index = 0; index < vertices.Length; index++)
        {
            vertices[index].X *= factor;
            vertices[index].Y *= factor;
            vertices[index].Z *= factor;
        }
    }

    /// <summary>
    /// Moves the model so the centre of its bounding box sits at the origin. For x spanning 0..1,
    /// subtracting min and then half the extent gives -0.5..0.5. An empty array throws because the
    /// bounds are seeded from the first vertex.
    /// </summary>
    private void CenterVertices(TintedVertex[] vertices)
    {
        SingleVector3 min = new SingleVector3(vertices[0].X, vertices[0].Y, vertices[0].Z);
        SingleVector3 max = new SingleVector3(vertices[0].X, vertices[0].Y, vertices[0].Z);

        int index = 0;

        for (index = 0; index < vertices.Length; index++)
        {
            if (vertices[index].X < min.X)
            {
                min.X = vertices[index].X;
            }

            if (vertices[index].Y < min.Y)
            {
                min.Y = vertices[index].Y;
            }

            if (vertices[index].Z < min.Z)
            {
                min.Z = vertices[index].Z;
            }

            if (vertices[index].X > max.X)
            {
                max.X = vertices[index].X;
            }

            if (vertices[index].Y > max.Y)
            {
                max.Y = vertices[index].Y;
            }

            if (vertices[index].Z > max.Z)
            {
                max.Z = vertices[index].Z;
            }
        }

        SingleVector3 extent = max - min;

        for (index = 0; index < vertices.Length; index++)
        {
            vertices[index].X -= min.X;
            vertices[index].Y -= min.Y;
            vertices[index].Z -= min.Z;

            vertices[index].X -= (extent.X / 2);
            vertices[index].Y -= (extent.Y / 2);
            vertices[index].Z -= (extent.Z / 2);
        }
    }

    /// <summary>
    /// Reads a model and fits it to a standard frame. It shifts the minimum corner to zero, divides
    /// by the largest extent so the longest axis spans 0..1, then centres, doubles, rotates and
    /// lifts every vertex.
    /// </summary>
    private TintedVertex[] LoadModel(string path, SingleVector3 rotation, float height)
    {
        TintedVertex[] vertices = ReadVertexFile(path);
        int index = 0;

        SingleVector3 min = new SingleVector3(vertices[0].X, vertices[0].Y, vertices[0].Z);

        for (index = 0; index < vertices.Length; index++)
        {
            if (vertices[index].X < min.X)
            {
                min.X = vertices[index].X;
            }

            if (vertices[index].Y < min.Y)
            {
                min.Y = vertices[index].Y;
            }

            if (vertices[index].Z < min.Z)
            {
                min.Z = vertices[index].Z;
            }
        }

        // After this shift all coordinates are non-negative, which is why the extent scan below
        // can start from zero.
        index = 0;

        for (index = 0; index < vertices.Length; index++)
        {
            vertices[index].X -= min.X;
            vertices[index].Y -= min.Y;
            vertices[index].Z -= min.Z;
        }

        SingleVector3 extent = SingleVector3.Zero;

        index = 0;

        for (index = 0; index < vertices.Length; index++)
        {
            if (vertices[index].X > extent.X)
            {
                extent.X = vertices[index].X;
            }

            if (vertices[index].Y > extent.Y)
            {
                extent.Y = vertices[index].Y;
            }

            if (vertices[index].Z > extent.Z)
            {
                extent.Z = vertices[index].Z;
            }
        }

        // If every vertex shares one point, scale is 0 and the float divisions below give NaN
        // coordinates.
        float scale = Math.Max(extent.Z, Math.Max(extent.X, extent.Y));
        // The normalized extent has 1 on its longest axis, so half of it is the centre of the
        // scaled box.
        extent /= scale;

        index = 0;

        // Worked example for extents (10,20,5): scale is 20, and the far corner goes to
        // (0.5,1,0.25), then (0.25,0.5,0.125) after centring, then (0.5,1,0.25) after doubling.
        // The longest axis therefore spans -1..1.
        for (index = 0; index < vertices.Length; index++)
        {
            SingleVector3 position = new SingleVector3(vertices[index].X, vertices[index].Y, vertices[index].Z);
            position /= scale;
            position -= extent * 0.5f;
            position *= 2;
            // The Y rotation is applied before the X rotation, and rotations do not commute, so
            // the order matters. rotation.Z is ignored.
            position.RotateDegrees(0, rotation.Y, 0);
            position.RotateDegrees(rotation.X, 0, 0);
            // Height is added after rotating, so the lift is always along world Z, whatever the
            // angles.
            position.Z = position.Z + height;

            vertices[index].X = position.X;
            vertices[index].Y = position.Y;
            vertices[index].Z = position.Z;
        }

        return vertices;
    }

    public void CreateGridBuffer()
    {
        // Reserves room for six vertices, two triangles, per tile across a TileCount×TileCount
        // grid. No data is written to it here.
        gridBuffer = new Microsoft.Xna.Framework.Graphics.VertexBuffer(graphics.GraphicsDevice, TileTable.PositionNormalVertexLayout, TileCount * TileCount * 6, Microsoft.Xna.Framework.Graphics.BufferUsage.WriteOnly);
        QuadVertices = new FloatQuintet[6];

        // With zero rotation and zero height, the outline stays centred on the origin with its
        // longest axis spanning -1..1. It uses the same StringTable key as CreateAxisBuffer.
        OutlineVertices = LoadModel(StringTable.Get(328272391), new SingleVector3(0, 0, 0), 0);

        OutlineBuffer = new Microsoft.Xna.Framework.Graphics.VertexBuffer(graphics.GraphicsDevice, TileTable.PositionNormalColorVertexLayout, OutlineVertices.Length, Microsoft.Xna.Framework.Graphics.BufferUsage.WriteOnly);
        OutlineBuffer.SetData<TintedVertex>(0, OutlineVertices, 0, OutlineVertices.Length, 0);
    }

    private void CreateAxisBuffer()
    {
        // Loads the same file as the outline, but turned and lifted like the shell model.
        axisVertices = LoadModel(StringTable.Get(328272391), new SingleVector3(-35, -50, 0), 7.5f);
        axisBuffer = new Microsoft.Xna.Framework.Graphics.VertexBuffer(graphics.GraphicsDevice, TileTable.PositionNormalColorVertexLayout, axisVertices.Length, Microsoft.Xna.Framework.Graphics.BufferUsage.WriteOnly);
        axisBuffer.SetData<TintedVertex>(0, axisVertices, 0, axisVertices.Length, 0);
    }

    /// <summary>
    /// Builds a unit square in the XZ plane (Y = 0) from two triangles that share the BL–TR
    /// diagonal. Texture coordinates span 0..0.125 on each axis and all four corners are opaque
    /// white.
    /// </summary>
    private void CreateQuadBuffer()
    {
        quadVertices = new TintedVertex[6];

        // C# requires every field of a struct local to be assigned before the copy into the array,
        // so a new TintedVertex field would have to be set here too.
        TintedVertex bottomLeft;
        bottomLeft.X = 0;
        bottomLeft.Y = 0;
        bottomLeft.Z = 0;
        bottomLeft.Value4 = 0;
        bottomLeft.Value5 = 0;
        bottomLeft.Red = 255;
        bottomLeft.Green = 255;
        bottomLeft.Blue = 255;
        bottomLeft.Alpha = 255;

        TintedVertex topLeft;
        topLeft.X = 0;
        topLeft.Y = 0;
        topLeft.Z = 1;
        topLeft.Value4 = 0;
        topLeft.Value5 = 0.125f;
        topLeft.Red = 255;
        topLeft.Green = 255;
        topLeft.Blue = 255;
        topLeft.Alpha = 255;

        TintedVertex topRight;
        topRight.X = 1;
        topRight.Y = 0;
        topRight.Z = 1;
        topRight.Value4 = 0.125f;
        topRight.Value5 = 0.125f;
        topRight.Red = 255;
        topRight.Green = 255;
        topRight.Blue = 255;
        topRight.Alpha = 255;

        TintedVertex bottomRight;
        bottomRight.X = 1;
        bottomRight.Y = 0;
        bottomRight.Z = 0;
        bottomRight.Value4 = 0.125f;
        bottomRight.Value5 = 0;
        bottomRight.Red = 255;
        bottomRight.Green = 255;
        bottomRight.Blue = 255;
        bottomRight.Alpha = 255;

        quadVertices[0] = bottomLeft;
        quadVertices[1] = topLeft;
        quadVertices[2] = topRight;

        quadVertices[3] = bottomLeft;
        quadVertices[4] = topRight;
        quadVertices[5] = bottomRight;

        // Centring first makes the rotation pivot on the square's middle. Scaling after rotating
        // measures the rotated bounds, and the final offset lifts the result 6.5 on Z.
        CenterVertices(quadVertices);
        RotateVertices(quadVertices, new SingleVector3(-35, 0, 0));
        NormalizeScale(quadVertices);
        OffsetVertices(quadVertices, new SingleVector3(0, 0, 6.5f));

        quadBuffer = new Microsoft.Xna.Framework.Graphics.VertexBuffer(graphics.GraphicsDevice, TileTable.PositionNormalColorVertexLayout, quadVertices.Length, Microsoft.Xna.Framework.Graphics.BufferUsage.WriteOnly);
        quadBuffer.SetData<TintedVertex>(0, quadVertices, 0, quadVertices.Length, 0);
    }

    /// <summary>
    /// The same square as CreateQuadBuffer, but rotated -90 about X and lifted 5 on Z; the upload
    /// goes to actorBuffer.
    /// </summary>
    private void CreatePanelBuffer()
    {
        panelVertices = new TintedVertex[6];

        TintedVertex bottomLeft;
        bottomLeft.X = 0;
        bottomLeft.Y = 0;
        bottomLeft.Z = 0;
        bottomLeft.Value4 = 0;
        bottomLeft.Value5 = 0;
        bottomLeft.Red = 255;
        bottomLeft.Green = 255;
        bottomLeft.Blue = 255;
        bottomLeft.Alpha = 255;

        TintedVertex topLeft;
        topLeft.X = 0;
        topLeft.Y = 0;
        topLeft.Z = 1;
        topLeft.Value4 = 0;
        topLeft.Value5 = 0.125f;
        topLeft.Red = 255;
        topLeft.Green = 255;
        topLeft.Blue = 255;
        topLeft.Alpha = 255;

        TintedVertex topRight;
        topRight.X = 1;
        topRight.Y = 0;
        topRight.Z = 1;
        topRight.Value4 = 0.125f;
        topRight.Value5 = 0.125f;
        topRight.Red = 255;
        topRight.Green = 255;
        topRight.Blue = 255;
        topRight.Alpha = 255;

        TintedVertex bottomRight;
        bottomRight.X = 1;
        bottomRight.Y = 0;
        bottomRight.Z = 0;
        bottomRight.Value4 = 0.125f;
        bottomRight.Value5 = 0;
        bottomRight.Red = 255;
        bottomRight.Green = 255;
        bottomRight.Blue = 255;
        bottomRight.Alpha = 255;

        panelVertices[0] = bottomLeft;
        panelVertices[1] = topLeft;
        panelVertices[2] = topRight;

        panelVertices[3] = bottomLeft;
        panelVertices[4] = topRight;
        panelVertices[5] = bottomRight;

        CenterVertices(panelVertices);
        RotateVertices(panelVertices, new SingleVector3(-90, 0, 0));
        NormalizeScale(panelVertices);
        OffsetVertices(panelVertices, new SingleVector3(0, 0, 5));

        actorBuffer = new Microsoft.Xna.Framework.Graphics.VertexBuffer(graphics.GraphicsDevice, TileTable.PositionNormalColorVertexLayout, panelVertices.Length, Microsoft.Xna.Framework.Graphics.BufferUsage.WriteOnly);
        actorBuffer.SetData<TintedVertex>(0, panelVertices, 0, panelVertices.Length, 0);
    }

    private void CreateBadgeBuffer()
    {
        // The model goes to Triangles and its GPU copy to QuadVertices2, using the shell's
        // transform.
        Triangles = LoadModel(StringTable.Get(328272429), new SingleVector3(-35, -50, 0), 7.5f);
        QuadVertices2 = new Microsoft.Xna.Framework.Graphics.VertexBuffer(graphics.GraphicsDevice, TileTable.PositionNormalColorVertexLayout, Triangles.Length, Microsoft.Xna.Framework.Graphics.BufferUsage.WriteOnly);
        QuadVertices2.SetData<TintedVertex>(0, Triangles, 0, Triangles.Length, 0);
    }

    private void CreateKnobBuffer()
    {
        // Same transform as the shell, for a different file; the upload goes to doorBuffer.
        knobVertices = LoadModel(StringTable.Get(328272441), new SingleVector3(-35, -50, 0), 7.5f);
        doorBuffer = new Microsoft.Xna.Framework.Graphics.VertexBuffer(graphics.GraphicsDevice, TileTable.PositionNormalColorVertexLayout, knobVertices.Length, Microsoft.Xna.Framework.Graphics.BufferUsage.WriteOnly);
        doorBuffer.SetData<TintedVertex>(0, knobVertices, 0, knobVertices.Length, 0);
    }

    /// <summary>
    /// Paths are built by plain string concatenation onto the ApplicationData folder, so the
    /// looked-up fragments must contain their own separators. A file that does not exist is
    /// skipped.
    /// </summary>
    public static void DeleteCacheFile(string name)
    {
        string folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        folder += StringTable.Get(328279390);

        string path = folder + StringTable.Get(328271595) + name + StringTable.Get(328270414);

        if (File.Exists(path))
        {
            File.Delete(path);
        }

        // Size runs 4096, 2048, … , 1 and stops when the shift reaches 0. That makes 13 sized
        // variants besides the base file, 14 paths in all.
        for (int size = 4096; size > 0; size >>= 1)
        {
            path = folder + StringTable.Get(328271595) + name + StringTable.Get(328270518) + size + StringTable.Get(328270414);

            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
    }

    /// <summary>
    /// Runs DeleteCacheFile for eleven looked-up names, one after another; an IO exception on any
    /// of them stops the rest.
    /// </summary>
    public static void ClearAllCacheFiles()
    {
        DeleteCacheFile(StringTable.Get(328270477));
        DeleteCacheFile(StringTable.Get(328270466));
        DeleteCacheFile(StringTable.Get(328272325));
        DeleteCacheFile(StringTable.Get(328272346));
        DeleteCacheFile(StringTable.Get(328272365));
        DeleteCacheFile(StringTable.Get(328272359));
        DeleteCacheFile(StringTable.Get(328270487));
        DeleteCacheFile(StringTable.Get(328272368));
        DeleteCacheFile(StringTable.Get(328272261));
        DeleteCacheFile(StringTable.Get(328272279));
        DeleteCacheFile(StringTable.Get(328272293));
    }

    /// <summary>
    /// FileMode.Create truncates or creates the file. BinaryWriter stores the int as four
    /// little-endian bytes, and the using blocks close the writer and the stream in order.
    /// </summary>
    public static void SaveCounter(int value)
    {
        string path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        path += StringTable.Get(328272309);

        using (FileStream fileStream = new FileStream(path, FileMode.Create))
        {
            using (BinaryWriter writer = new BinaryWriter(fileStream))
            {
                writer.Write(value);
            }
        }
    }

    /// <summary>
    /// Reads the file written by SaveCounter and returns 0 when it does not exist. A file shorter
    /// than four bytes makes ReadInt32 throw EndOfStreamException.
    /// </summary>
    public static int LoadCounter()
    {
        int speicherstand = 0;
        string path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        path += StringTable.Get(328272309);

        if (File.Exists(path))
        {
            using (FileStream fileStream = new FileStream(path, FileMode.Open))
            {
                using (BinaryReader reader = new BinaryReader(fileStream))
                {
                    speicherstand = reader.ReadInt32();
                }
            }
        }

        return speicherstand;
    }

    private void StartWorkers()
    {
        // Uses all processors but one, with at least one worker: 8 processors give 7 workers,
        // while 1 or 2 give 1.
        int workerCount = 1;
        if (Environment.ProcessorCount - 1 > workerCount)
        {
            workerCount = Environment.ProcessorCount - 1;
        }

        workers = new Chunk2[workerCount];

        for (int index = 0; index < workers.Length; index++)
        {
            // Each worker object gets its index and its own thread, and that object is passed to
            // WorkerLoop as the start parameter. Threads made this way default to foreground
            // threads.
            workers[index] = new Chunk2(index);
            Thread thread = new Thread(WorkerLoop);
            thread.Start(workers[index]);
        }

        // Every glyphTable slot receives a fresh Job; this runs after the worker threads have
        // already started.
        for (int index = 0; index < glyphTable.Length; index++)
        {
            glyphTable[index] = new Job();
        }
    }
}
