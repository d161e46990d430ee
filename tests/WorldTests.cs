using System;
using Microsoft.Xna.Framework;
using Xunit;

/// <summary>World jobs: new worlds from the menus, the player's movement, the logic components.</summary>
public class WorldTests
{
    /// <summary>Title screen, a menu entry, the game-loop pass that builds the world, then the frame that enters GameState 2.</summary>
    private static void StartWorld(GameHarness h, int entry)
    {
        SPGame.SharedState.SetLabel(string.Empty); // Draw's catch writes the last exception here
        h.Frame(); // GameState 0 -> 1 (title menu)
        h.Call("HandleMenuAction", new Entry(entry, "x"), new GameTime());
        Assert.Equal(3, (int)h.Get("GameState"));
        h.Pass(); // RunRestartStep: generation around the start point, camera settled, warm-up updates
        h.Frame();
        Assert.Equal(2, (int)h.Get("GameState"));
        Assert.Equal(string.Empty, SPGame.SharedState.GetLabel());
    }

    private static DoubleVector3 Camera(GameHarness h) => (DoubleVector3)h.Get("cameraPosition");

    /// <summary>Every column around the player is fully generated, with ground below the camera and air at the eye.</summary>
    private static void AssertGroundAround(GameHarness h)
    {
        DoubleVector3 camera = Camera(h);
        for (int dx = -32; dx <= 32; dx += 32)
            for (int dz = -32; dz <= 32; dz += 32)
            {
                ChunkCoord coord = new ChunkCoord { X = (int)Math.Floor((camera.X + dx) / 32), Y = (int)Math.Floor(camera.Y / 32), Z = (int)Math.Floor((camera.Z + dz) / 32) };
                Assert.Equal(20, ((ChunkColumn)h.Call("GetChunkAt", coord)).Generation);
            }
        Assert.Equal(0, h.Block(camera.X, camera.Y, camera.Z).kind);
        int y = (int)camera.Y;
        while (y > camera.Y - 64 && h.Block(camera.X, y, camera.Z).kind == 0) y--;
        Assert.NotEqual(0, h.Block(camera.X, y, camera.Z).kind);
    }

    /// <summary>A key event on the game's own window (WM_KEYDOWN / WM_KEYUP), which feeds the XNA Keyboard state.</summary>
    private static void Key(GameHarness h, System.Windows.Forms.Keys key, bool down)
    {
        System.Windows.Forms.Control form = System.Windows.Forms.Control.FromHandle(h.Game.Window.Handle);
        object[] args = { System.Windows.Forms.Message.Create(form.Handle, down ? 0x100 : 0x101, (IntPtr)(int)key, IntPtr.Zero) };
        form.GetType().GetMethod("WndProc", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(form, args);
    }

    [Fact]
    public void CreativeFlatWorldGeneratesItsLayers()
    {
        using (GameHarness h = new GameHarness())
        {
            StartWorld(h, 35);
            Assert.Equal(1, (int)h.Get("mode"));
            AssertGroundAround(h);
            // FillWaterLevel marks the corners: value 10 below y 7, value 2 at y 7, none above. RebuildTerrain turns
            // the corners into cells (ResolveCornerCode): solid cubes (kind 2) up to y 7, valued by their highest corner.
            DoubleVector3 camera = Camera(h);
            for (int d = -40; d <= 40; d += 20)
            {
                Assert.Equal(((byte)2, (byte)10), h.Block(camera.X + d, 5, camera.Z - d));
                Assert.Equal(((byte)2, (byte)2), h.Block(camera.X + d, 6, camera.Z + d));
                Assert.Equal(((byte)2, (byte)2), h.Block(camera.X - d, 7, camera.Z + d));
                Assert.Equal(((byte)0, (byte)0), h.Block(camera.X + d, 8, camera.Z));
            }
        }
    }

    /// <summary>Menu entries 36 (creative) and 12 (survival): biome terrain.</summary>
    [Theory]
    [InlineData(36, 1)]
    [InlineData(12, 0)]
    public void BiomeWorldGeneratesTerrain(int entry, int mode)
    {
        using (GameHarness h = new GameHarness())
        {
            StartWorld(h, entry);
            Assert.Equal(mode, (int)h.Get("mode"));
            Assert.Equal(2, MainGame.CurrentLevel);
            AssertGroundAround(h);
        }
    }

    /// <summary>Gravity and collision (UpdatePlayer, ShowTiming on): the player drops onto the flat ground (top y 8, feet
    /// eyeOffset 7 below the eye) and stays; W held through the window's key events walks forward at speed 20.</summary>
    [Fact]
    public void PlayerFallsOntoGroundAndWalksForward()
    {
        using (GameHarness h = new GameHarness())
        {
            StartWorld(h, 35);
            Assert.Equal(16, Camera(h).Y);
            for (int i = 0; i < 60; i++) h.Frame();
            DoubleVector3 landed = Camera(h);
            Assert.InRange(landed.Y, 15.0, 15.01);
            for (int i = 0; i < 30; i++) h.Frame();
            Assert.InRange(Camera(h).Y, 15.0, 15.01);
            DoubleVector3 forward = (DoubleVector3)h.Get("forward");
            Key(h, System.Windows.Forms.Keys.W, true);
            for (int i = 0; i < 30; i++) h.Frame(); // 30 frames of 16 ms at 20 units/s
            Key(h, System.Windows.Forms.Keys.W, false);
            DoubleVector3 moved = Camera(h) - landed;
            Assert.InRange(moved.X - forward.X * 9.6, -0.01, 0.01);
            Assert.InRange(moved.Z - forward.Z * 9.6, -0.01, 0.01);
            Assert.InRange(Camera(h).Y, 15.0, 15.01);
            Assert.Equal(string.Empty, SPGame.SharedState.GetLabel());
        }
    }

    /// <summary>A constant source (tile 45: family 3, variant 2) placed beside a lamp (kind 2: family 1, variant 12) through the
    /// block-edit queue: once the edits and the rebuilds behind them have run, StepSimulation links the source as the lamp's
    /// input, and the lamp outputs its sum (256) as an active node (Length 1; a lamp with no input also gives 256, but inactive).</summary>
    [Fact]
    public void ConstantSourceLightsLampBesideIt()
    {
        using (GameHarness h = new GameHarness())
        {
            StartWorld(h, 35);
            BlockPosition source = (BlockPosition)h.Call("DoubleToVoxel", Camera(h));
            source.X += 3; source.Y = 8; // on the flat ground
            BlockPosition lamp = source; lamp.X += 1;
            h.Call("QueueVoxelEdit", source, (byte)45, (byte)2, (byte)0, (byte)0);
            h.Call("QueueVoxelEdit", lamp, (byte)2, (byte)12, (byte)0, (byte)0);
            for (int i = 0; i < 40; i++) h.Pass(); // one queued chunk update per pass, then the simulation step
            GridEntry sourceNode = (GridEntry)h.Call("FindLightNode", source), lampNode = (GridEntry)h.Call("FindLightNode", lamp);
            Assert.Equal(256, sourceNode.Index);
            Assert.Contains(lampNode.Cells, cell => cell != null && cell.Entries.Contains(sourceNode));
            Assert.Equal(1, lampNode.Length);
            Assert.Equal(256, lampNode.Index);
        }
    }

    /// <summary>The collision rules UpdatePlayer's walk rests on (MoveWithCollision): a 1-block ledge is climbed (the second
    /// ray one unit up gets through), a 2-block wall stops the player. Blocks are placed through the block-edit queue.</summary>
    [Fact]
    public void PlayerClimbsOneBlockLedgeAndStopsAtTwoBlockWall()
    {
        using (GameHarness h = new GameHarness())
        {
            StartWorld(h, 35);
            for (int i = 0; i < 60; i++) h.Frame(); // landed at eye height 15
            BlockPosition at = (BlockPosition)h.Call("DoubleToVoxel", Camera(h));
            for (int dx = -3; dx <= 3; dx++)
            {
                h.Call("QueueVoxelEdit", new BlockPosition { X = at.X + dx, Y = 8, Z = at.Z + 4 }, (byte)2, (byte)10, (byte)0, (byte)0);
                for (int y = 8; y < 10; y++)
                    h.Call("QueueVoxelEdit", new BlockPosition { X = at.X + dx, Y = y, Z = at.Z + 14 }, (byte)2, (byte)10, (byte)0, (byte)0);
            }
            for (int i = 0; i < 40; i++) h.Pass();
            double highest = 0;
            Key(h, System.Windows.Forms.Keys.W, true);
            for (int i = 0; i < 70; i++) { h.Frame(); highest = Math.Max(highest, Camera(h).Y); }
            Key(h, System.Windows.Forms.Keys.W, false);
            Assert.InRange(highest, 16.0, 16.01); // on the ledge
            Assert.InRange(Camera(h).Y, 15.0, 15.01); // down again behind it
            Assert.InRange(Camera(h).Z, at.Z + 10.0, at.Z + 14.0); // held before the wall
        }
    }

    /// <summary>A wire (tile 45, variant 1) between source and lamp passes the connection on (PropagateLight's wire branch):
    /// the lamp's input is the source.</summary>
    [Fact]
    public void WireConnectsSourceToLamp()
    {
        using (GameHarness h = new GameHarness())
        {
            StartWorld(h, 35);
            BlockPosition source = (BlockPosition)h.Call("DoubleToVoxel", Camera(h));
            source.X += 3; source.Y = 8;
            BlockPosition wire = source; wire.X += 1;
            BlockPosition lamp = wire; lamp.X += 1;
            h.Call("QueueVoxelEdit", source, (byte)45, (byte)2, (byte)0, (byte)0);
            h.Call("QueueVoxelEdit", wire, (byte)45, (byte)1, (byte)0, (byte)0);
            h.Call("QueueVoxelEdit", lamp, (byte)2, (byte)12, (byte)0, (byte)0);
            for (int i = 0; i < 40; i++) h.Pass();
            GridEntry sourceNode = (GridEntry)h.Call("FindLightNode", source), lampNode = (GridEntry)h.Call("FindLightNode", lamp);
            Assert.Contains(lampNode.Cells, cell => cell != null && cell.Entries.Contains(sourceNode));
            Assert.Equal(1, lampNode.Length);
            Assert.Equal(256, lampNode.Index);
        }
    }
}
