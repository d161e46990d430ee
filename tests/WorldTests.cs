using System;
using Microsoft.Xna.Framework;
using Xunit;
using Xunit.Abstractions;

/// <summary>World jobs: new worlds from the menus, the player's movement, the logic components.</summary>
public class WorldTests
{
    private readonly ITestOutputHelper output;
    public WorldTests(ITestOutputHelper output) { this.output = output; }

    /// <summary>Title screen, a menu entry, the game-loop pass that builds the world, then the frame that enters GameState 2.</summary>
    private static void StartWorld(GameHarness h, int entry)
    {
        h.Frame(); // GameState 0 -> 1 (title menu)
        h.Call("HandleMenuAction", new Entry(entry, "x"), new GameTime());
        Assert.Equal(3, (int)h.Get("GameState"));
        h.Pass(); // RunRestartStep: generation around the start point, camera settled, warm-up updates
        h.Frame();
        Assert.Equal(2, (int)h.Get("GameState"));
    }

    /// <summary>Kind and value of the cell at a world position (ReadBlockQuad, as the collision test reads it).</summary>
    private static byte[] Block(GameHarness h, double x, double y, double z)
    {
        object[] args = { new BlockPosition { X = (int)Math.Floor(x), Y = (int)Math.Floor(y), Z = (int)Math.Floor(z) }, null, null, null, null };
        h.Call("ReadBlockQuad", args);
        return new[] { (byte)args[1], (byte)args[2] };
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
        Assert.Equal(0, Block(h, camera.X, camera.Y, camera.Z)[0]);
        int y = (int)camera.Y;
        while (y > camera.Y - 64 && Block(h, camera.X, y, camera.Z)[0] == 0) y--;
        Assert.NotEqual(0, Block(h, camera.X, y, camera.Z)[0]);
    }

    private void Dump(GameHarness h)
    {
        DoubleVector3 camera = Camera(h);
        output.WriteLine("cam " + camera.X + " " + camera.Y + " " + camera.Z);
        for (int y = -1; y <= 1; y++)
        {
            string line = "";
            for (int x = -2; x <= 2; x++) for (int z = -2; z <= 2; z++)
            {
                ChunkCoord coord = new ChunkCoord { X = (int)Math.Floor(camera.X / 32) + x, Y = (int)Math.Floor(camera.Y / 32) + y, Z = (int)Math.Floor(camera.Z / 32) + z };
                ChunkColumn c = (ChunkColumn)h.Call("GetChunkAt", coord);
                line += (c == null ? "-" : c.Generation.ToString()) + (z == 2 ? " | " : " ");
            }
            output.WriteLine(line);
        }
    }

    [Fact]
    public void CreativeFlatWorldGeneratesItsLayers()
    {
        using (GameHarness h = new GameHarness(viewDistance: 4))
        {
            StartWorld(h, 35);
            Assert.Equal(1, (int)h.Get("mode"));
            Dump(h);
            AssertGroundAround(h);
            // FillWaterLevel marks the corners: value 10 below y 7, value 2 at y 7, none above. RebuildTerrain turns
            // the corners into cells (ResolveCornerCode): solid cubes (kind 2) up to y 7, valued by their highest corner.
            DoubleVector3 camera = Camera(h);
            for (int d = -40; d <= 40; d += 20)
            {
                Assert.Equal(new byte[] { 2, 10 }, Block(h, camera.X + d, 5, camera.Z - d));
                Assert.Equal(new byte[] { 2, 2 }, Block(h, camera.X + d, 6, camera.Z + d));
                Assert.Equal(new byte[] { 2, 2 }, Block(h, camera.X - d, 7, camera.Z + d));
                Assert.Equal(new byte[] { 0, 0 }, Block(h, camera.X + d, 8, camera.Z));
            }
        }
    }

    [Fact]
    public void CreativeBiomeWorldGeneratesTerrain()
    {
        using (GameHarness h = new GameHarness(viewDistance: 4))
        {
            StartWorld(h, 36);
            Assert.Equal(1, (int)h.Get("mode"));
            Assert.Equal(2, MainGame.CurrentLevel);
            AssertGroundAround(h);
        }
    }

    [Fact]
    public void SurvivalWorldGeneratesTerrain()
    {
        using (GameHarness h = new GameHarness(viewDistance: 4))
        {
            StartWorld(h, 12);
            Assert.Equal(0, (int)h.Get("mode"));
            Assert.Equal(2, MainGame.CurrentLevel);
            AssertGroundAround(h);
        }
    }

    /// <summary>A key event on the game's own window (WM_KEYDOWN / WM_KEYUP), which feeds the XNA Keyboard state.</summary>
    private static void Key(GameHarness h, System.Windows.Forms.Keys key, bool down)
    {
        System.Windows.Forms.Control form = System.Windows.Forms.Control.FromHandle(h.Game.Window.Handle);
        object[] args = { System.Windows.Forms.Message.Create(form.Handle, down ? 0x100 : 0x101, (IntPtr)(int)key, IntPtr.Zero) };
        form.GetType().GetMethod("WndProc", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(form, args);
    }

    [Fact]
    public void PlayerFallsOntoGroundAndWalksForward()
    {
        using (GameHarness h = new GameHarness(viewDistance: 4))
        {
            StartWorld(h, 35);
            DoubleVector3 start = Camera(h);
            for (int i = 0; i < 120; i++) { h.Frame(); if (i % 20 == 0) output.WriteLine("fall " + Camera(h).X + " " + Camera(h).Y + " " + Camera(h).Z); }
            DoubleVector3 landed = Camera(h);
            output.WriteLine("landed " + landed.X + " " + landed.Y + " " + landed.Z + " eye " + h.Get("eyeOffset"));
            Key(h, System.Windows.Forms.Keys.W, true);
            for (int i = 0; i < 30; i++) h.Frame();
            Key(h, System.Windows.Forms.Keys.W, false);
            DoubleVector3 walked = Camera(h);
            DoubleVector3 forward = (DoubleVector3)h.Get("forward");
            output.WriteLine("walked " + walked.X + " " + walked.Y + " " + walked.Z + " fwd " + forward.X + " " + forward.Y + " " + forward.Z);
            Assert.True(false);
        }
    }
}
