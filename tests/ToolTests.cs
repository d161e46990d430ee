using System;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

/// <summary>
/// The player's tools, the inventory screen, the C-key pattern and multi-block objects, driven through the game's own input:
/// keys and mouse buttons go into the XNA stand-in's Keyboard/Mouse state (as its window does), Frame() runs Draw's input
/// handling, and Pass() runs the game-loop pass that applies the block-edit queue.
/// </summary>
public class ToolTests : IDisposable
{
    private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
    private GameHarness h;

    public void Dispose()
    {
        h?.Dispose();
        typeof(Keyboard).GetMethod("Clear", All).Invoke(null, null);
        MainGame.IsDebugMode = true;
    }

    private static void Key(Keys key, bool down) => typeof(Keyboard).GetMethod("SetKey", All).Invoke(null, new object[] { key, down });

    private static void Button(bool right, bool down)
    {
        FieldInfo field = typeof(Mouse).GetField("State", All);
        object state = field.GetValue(null);
        typeof(MouseState).GetProperty(right ? "RightButton" : "LeftButton").SetValue(state, down ? ButtonState.Pressed : ButtonState.Released);
        field.SetValue(null, state);
    }

    private void Tap(Keys key)
    {
        Key(key, true); h.Frame();
        Key(key, false); h.Frame();
    }

    /// <summary>Press and release a mouse button on two frames, then let the game loop apply the queued edits.</summary>
    private void Click(bool right)
    {
        Button(right, true); h.Frame();
        Button(right, false); h.Frame();
        for (int i = 0; i < 6; i++) h.Pass();
    }

    /// <summary>A new world from the menus (entry 12 survival, 35 creative flat); creative then flies (F) at a fixed spot.
    /// IsDebugMode (trial state) is set false here: creative worlds (entry 13) are locked in it; Dispose sets it back.</summary>
    private void NewWorld(int entry)
    {
        MainGame.IsDebugMode = false;
        h = new GameHarness();
        h.Frame();
        foreach (int id in entry == 12 ? new[] { 0, 12 } : new[] { 0, 13, entry })
            h.Call("HandleMenuAction", new Entry(id, "_"), new GameTime());
        h.Pass();
        h.Frame();
        Assert.Equal(2, h.Get("GameState"));
        Tap(Keys.Subtract); Tap(Keys.Subtract); // brush size 4 -> 2 -> 1
        if (entry != 12)
        {
            Tap(Keys.F);
            h.Set("cameraPosition", new DoubleVector3(430.5, 12.5, 175.5));
        }
        for (int i = 0; i < 4; i++) { h.Pass(); h.Frame(); }
    }

    /// <summary>Turns the view to a point, as mouse look does (yaw is the vertical angle, pitch the horizontal one).</summary>
    private void Aim(double x, double y, double z)
    {
        DoubleVector3 eye = (DoubleVector3)h.Get("cameraPosition");
        double dx = x - eye.X, dy = y - eye.Y, dz = z - eye.Z;
        h.Set("yaw", (float)Math.Atan2(-dy, Math.Sqrt(dx * dx + dz * dz)));
        h.Set("pitch", (float)Math.Atan2(dx, dz));
        h.Call("UpdateRotationCache");
    }

    /// <summary>Aims at the top face of a cell.</summary>
    private void AimTop(int x, int y, int z) => Aim(x + 0.5, y + 0.98, z + 0.5);

    /// <summary>Chooses the quick slot of the active bank that holds an item kind, with its key (T, Y, U, I, O, P).</summary>
    private void Pick(ChunkSection bank, byte kind)
    {
        int face = Array.FindIndex(bank.Faces, f => f.Stack != null && f.Stack.Kind == kind);
        if (face < 0)
        {
            // Not on a quick slot: drag it there from the bank's list on the inventory screen.
            GridCell3 cell = Array.Find(bank.Cells, c => c.Stack != null && c.Stack.Kind == kind);
            Tap(Keys.E);
            Drag(cell.X, cell.Y + (int)h.Get("ScrollOffset"), bank.Faces[0].X, bank.Faces[0].Y);
            Tap(Keys.E);
            face = 0;
        }
        Tap(new[] { Keys.T, Keys.Y, Keys.U, Keys.I, Keys.O, Keys.P }[face]);
        Assert.Equal(face, bank.Revision);
    }

    private ChunkSection Bank(string name) => (ChunkSection)h.Get(name);

    private Actor[] Panels => (Actor[])h.Get("Panels");

    private Actor[] GridCells => (Actor[])h.Get("GridCells");

    /// <summary>The inventory screen (E): drags the grid item of a tool onto toolbar slot 2, closes it and selects slot 2.</summary>
    private void Equip(int tool)
    {
        Tap(Keys.E);
        Assert.Equal(4, h.Get("CurrentMode"));
        Actor from = Array.Find(GridCells, a => a.Tool != null && a.Tool.X == tool);
        Drag(from.X, from.Y, Panels[1].X, Panels[1].Y);
        Tap(Keys.E);
        Tap(Keys.D2);
        Assert.Equal(tool, Panels[1].Tool.X);
    }

    private void Drag(int fromX, int fromY, int toX, int toY)
    {
        Mouse.SetPosition(fromX + 8, fromY + 8);
        Button(false, true); h.Frame();
        Mouse.SetPosition(toX + 8, toY + 8);
        Button(false, false); h.Frame();
    }

    private static int Count(ChunkSection bank, byte kind)
    {
        int count = 0;
        foreach (GridCell3 cell in bank.Faces) if (cell.Stack != null && cell.Stack.Kind == kind) count += cell.Stack.Count;
        foreach (GridCell3 cell in bank.Cells) if (cell.Stack != null && cell.Stack.Kind == kind) count += cell.Stack.Count;
        return count;
    }

    [Fact]
    public void FlyModeTakenWhileFallingKeepsTheCameraStill()
    {
        NewWorld(35); // F is pressed while the camera still falls from its start point
        DoubleVector3 eye = (DoubleVector3)h.Get("cameraPosition");
        for (int i = 0; i < 10; i++) h.Frame();
        Assert.Equal(eye.Y, ((DoubleVector3)h.Get("cameraPosition")).Y, 6);
    }

    [Fact]
    public void ShapeToolBuildsAndClearsACubeAndTheClearedBlockIsCounted()
    {
        NewWorld(35);
        Panels[0].Tool = new Coordinate(1); // tools 1-6 have no item anywhere in the game; bind the cube tool
        Tap(Keys.D1);
        ChunkSection bank = Bank("TopLeftLayout");
        byte value = bank.Faces[bank.Revision].Stack.Kind;
        AimTop(430, 7, 179);
        Button(false, true); h.Frame();
        Button(false, false); h.Frame();
        // The loop takes the edit while its chunk is still being generated: the edit waits for the chunk.
        ChunkColumn column = (ChunkColumn)h.Call("GetChunkAt", h.Call("VoxelToChunk", new BlockPosition(430, 8, 179)));
        column.Generation = 3;
        h.Call("ApplyQueuedActions");
        column.Generation = 20;
        for (int i = 0; i < 6; i++) h.Pass();
        Assert.Equal(((byte)2, value), h.Block(430, 8, 179));
        int before = Count(bank, value);
        AimTop(430, 8, 179);
        Click(true);
        Assert.Equal(((byte)0, (byte)0), h.Block(430, 8, 179));
        Assert.Equal(before + 1, Count(bank, value));
    }

    [Fact]
    public void InventoryScreenSwapsToolbarAndBankSlotsByDragAndDrop()
    {
        NewWorld(35);
        Tap(Keys.E);
        Actor plants = Array.Find(GridCells, a => a.Tool != null && a.Tool.X == 8);
        Drag(plants.X, plants.Y, Panels[2].X, Panels[2].Y);
        Assert.Equal(8, Panels[2].Tool.X);
        Assert.Null(plants.Tool);
        Tap(Keys.E);
        Tap(Keys.D3); // the bank shown is the one of the selected tool
        Tap(Keys.E);
        ChunkSection bank = Bank("TopRightLayout");
        Occupancy face = bank.Faces[0].Stack, cell = bank.Cells[0].Stack;
        Drag(bank.Cells[0].X, bank.Cells[0].Y + (int)h.Get("ScrollOffset"), bank.Faces[0].X, bank.Faces[0].Y);
        Assert.Same(cell, bank.Faces[0].Stack);
        Assert.Same(face, bank.Cells[0].Stack);
    }

    [Fact]
    public void PlantToolCoversABuiltBlockAndClearsIt()
    {
        NewWorld(35);
        byte value = Bank("TopRightLayout").Faces[Bank("TopRightLayout").Revision].Stack.Kind;
        Equip(8);
        AimTop(430, 7, 179);
        Click(false);
        Assert.Equal(((byte)31, value), h.Block(430, 8, 179));
        int before = Count(Bank("TopRightLayout"), value);
        AimTop(430, 8, 179);
        Click(true);
        Assert.Equal((byte)0, h.Block(430, 8, 179).kind);
        Assert.Equal(before + 1, Count(Bank("TopRightLayout"), value));
    }

    [Fact]
    public void DeviceToolPlacesAnOrientedTileAndRemovesIt()
    {
        NewWorld(35);
        Equip(10);
        AimTop(430, 7, 179);
        Click(false);
        var device = h.Block(430, 8, 179);
        Assert.InRange(device.kind, (byte)41, (byte)52);
        int before = Count(Bank("BottomLeftLayout"), device.value);
        Aim(430.5, 8.5, 179.5);
        Click(true);
        Assert.Equal((byte)0, h.Block(430, 8, 179).kind);
        Assert.Equal(before + 1, Count(Bank("BottomLeftLayout"), device.value));
    }

    [Fact]
    public void ClickingATwoStateDeviceSwitchesIt()
    {
        NewWorld(35);
        Equip(10);
        ChunkSection bank = Bank("BottomLeftLayout");
        Pick(bank, 9); // the only device type with two states (ChunkMesh.Layer 2)
        AimTop(430, 7, 179);
        Click(false);
        Assert.Equal((byte)9, h.Block(430, 8, 179).value);
        Aim(430.5, 8.5, 179.5);
        Click(false);
        Assert.Equal(1, ((GridEntry)h.Call("FindLightNode", new BlockPosition(430, 8, 179))).Offset);
        Assert.Equal((byte)0, h.Block(430, 9, 179).kind); // the click switched it instead of placing another
    }

    [Fact]
    public void LayerToolSetsAndClearsTheSecondLayer()
    {
        NewWorld(35);
        ChunkSection bank = Bank("BottomRightLayout");
        byte layer = bank.Faces[bank.Revision].Stack.Kind;
        Equip(11);
        AimTop(430, 7, 179);
        Click(false);
        Assert.Equal(layer, Layer(430, 8, 179).layer);
        Aim(430.5, 8.5, 179.5);
        Click(true);
        Assert.Equal((byte)0, Layer(430, 8, 179).layer);
    }

    /// <summary>Second layer and its level at a cell (ReadBlockQuad).</summary>
    private (byte layer, byte level) Layer(int x, int y, int z)
    {
        object[] args = { new BlockPosition(x, y, z), null, null, null, null };
        h.Call("ReadBlockQuad", args);
        return ((byte)args[3], (byte)args[4]);
    }

    /// <summary>Layers and levels of the cells above the ground around (430, 8, 179).</summary>
    private string LayerArea()
    {
        var text = new System.Text.StringBuilder();
        for (int x = 426; x < 435; x++)
            for (int z = 175; z < 184; z++)
                text.Append(Layer(x, 8, z)).Append(' ');
        return text.ToString();
    }

    [Fact]
    public void SpreadingLayerGrowsAndSpreadsEachSecondUntilBStopsIt()
    {
        NewWorld(35);
        ChunkSection bank = Bank("BottomRightLayout");
        Equip(11);
        Pick(bank, 8); // layer 8 spreads (UpdateChunkSimulation)
        AimTop(430, 7, 179);
        Click(false);
        Assert.Equal(((byte)8, (byte)14), Layer(430, 8, 179));
        var watch = System.Diagnostics.Stopwatch.StartNew();
        while (Layer(429, 8, 179).layer != 8 && watch.Elapsed.TotalSeconds < 10) h.Pass();
        Assert.Equal(((byte)8, (byte)15), Layer(430, 8, 179));
        foreach (var (x, z) in new[] { (429, 179), (431, 179), (430, 178), (430, 180) })
            Assert.Equal(((byte)8, (byte)1), Layer(x, 8, z));
        Tap(Keys.B);
        string area = LayerArea();
        watch.Restart();
        while (watch.Elapsed.TotalSeconds < 2.5) h.Pass(); // past the next second's spread
        Assert.Equal(area, LayerArea());
    }

    [Fact]
    public void CKeyTurnsTheMatchingBuildIntoThePatternOutput()
    {
        NewWorld(35);
        Panels[0].Tool = new Coordinate(1);
        Tap(Keys.D1);
        ChunkSection bank = Bank("TopLeftLayout");
        Pick(bank, 1);
        AimTop(430, 7, 179); Click(false);
        AimTop(430, 8, 179); Click(false);
        Assert.Equal(((byte)2, (byte)1), h.Block(430, 9, 179));
        AimTop(430, 7, 178);
        Tap(Keys.C);
        for (int i = 0; i < 6; i++) h.Pass();
        Assert.Equal(((byte)2, (byte)3), h.Block(430, 8, 179));
        Assert.Equal((byte)0, h.Block(430, 9, 179).kind);
    }

    [Fact]
    public void ObjectToolPlacesTheWholeObjectAndRemovesIt()
    {
        NewWorld(35);
        Tap(Keys.D1); // the named objects go to the free toolbar slots first (FindFreeChunk)
        Assert.Equal(9, Panels[0].Tool.X);
        AimTop(430, 7, 180);
        Click(false);
        Assert.Equal(2, CountCells(1));
        Assert.Equal(1, CountCells(3));
        Aim(430.5, 8.5, 180.5);
        Click(true);
        Assert.Equal(0, CountCells(1) + CountCells(3));
    }

    /// <summary>Kind-2 cells of a value above the flat ground (value 2) around the aimed spot; the object holds two of value 1 and one of value 3.</summary>
    private int CountCells(byte value) => Cells(value).Count;

    private System.Collections.Generic.List<BlockPosition> Cells(byte value)
    {
        var cells = new System.Collections.Generic.List<BlockPosition>();
        for (int x = 426; x < 435; x++)
            for (int y = 8; y < 12; y++)
                for (int z = 176; z < 185; z++)
                    if (h.Block(x, y, z) == (2, value)) cells.Add(new BlockPosition(x, y, z));
        return cells;
    }

    [Fact]
    public void TwoStateObjectSwitchesOnClickAndShiftRightClickRemovesIt()
    {
        NewWorld(35);
        Tap(Keys.D2); // the other objects follow the named one on the toolbar (RebuildSlots)
        Assert.Equal("gate", ((ChunkData[])h.Get("Heroes"))[Panels[1].Tool.Y].Name);
        AimTop(430, 7, 180);
        Click(false);
        var closed = Cells(1); // the boxes of its first state (side 0)
        Assert.Equal((2, 0), (closed.Count, CountCells(3)));
        Aim(closed[0].X + 0.5, closed[0].Y + 0.5, closed[0].Z + 0.5);
        Click(false);
        Assert.Equal((0, 2), (CountCells(1), CountCells(3)));
        var open = Cells(3);
        Aim(open[0].X + 0.5, open[0].Y + 0.5, open[0].Z + 0.5);
        Key(Keys.LeftShift, true);
        Click(true);
        Key(Keys.LeftShift, false);
        object[] args = { open[0], null };
        Assert.False((bool)h.Call("TryFindSurfaceCell", args));
        Assert.Equal((0, 0), (CountCells(1), CountCells(3)));
    }

    [Fact]
    public void SurvivalPlacingNeedsAMinedBlock()
    {
        NewWorld(12);
        Panels[0].Tool = new Coordinate(1);
        Tap(Keys.D1);
        ChunkSection bank = Bank("TopLeftLayout");
        DoubleVector3 eye = (DoubleVector3)h.Get("cameraPosition");
        int x = (int)Math.Floor(eye.X), z = (int)Math.Floor(eye.Z) + 3, y = (int)Math.Floor(eye.Y);
        while (h.Block(x, y, z).kind == 0) y--;
        var ground = h.Block(x, y, z);
        AimTop(x, y, z);
        Click(true);
        Assert.Equal((byte)0, h.Block(x, y, z).kind);
        Assert.Equal(1, Count(bank, ground.value));
        Pick(bank, ground.value);
        AimTop(x, y - 1, z);
        Click(false);
        Assert.Equal(((byte)2, ground.value), h.Block(x, y, z));
        Assert.Equal(0, Count(bank, ground.value));
        AimTop(x, y, z);
        Click(false);
        Assert.Equal((byte)0, h.Block(x, y + 1, z).kind);
    }

    [Fact]
    public void MiningIntoAFullBankStopsTheGameLoop()
    {
        NewWorld(35);
        Panels[0].Tool = new Coordinate(1);
        Tap(Keys.D1);
        ChunkSection bank = Bank("TopLeftLayout");
        foreach (GridCell3 cell in bank.Faces) cell.Stack = cell.Stack ?? new Occupancy { Kind = 1, Count = 1 };
        foreach (GridCell3 cell in bank.Cells) cell.Stack = cell.Stack ?? new Occupancy { Kind = 1, Count = 1 };
        byte ground = h.Block(430, 7, 179).value;
        foreach (GridCell3 cell in bank.Faces) if (cell.Stack.Kind == ground) cell.Stack.Kind = 1;
        foreach (GridCell3 cell in bank.Cells) if (cell.Stack.Kind == ground) cell.Stack.Kind = 1;
        AimTop(430, 7, 179);
        Button(true, true); h.Frame();
        Button(true, false); h.Frame();
        Exception error = Assert.ThrowsAny<Exception>(() => { for (int i = 0; i < 6; i++) h.Pass(); });
        Assert.IsType<NullReferenceException>(error.InnerException.InnerException);
    }
}
