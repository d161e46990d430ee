using System;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;

/// <summary>
/// Builds MainGame as Updater does, past the sign-in, and runs the program's own start-up steps in
/// the program's order. Under Mono the game-loop thread stops at InitializeScene's WPF image code
/// (README), so InitializeScene's other steps run here, and Pass() is one pass of GameLoopThread.
/// </summary>
internal sealed class GameHarness : IDisposable
{
    private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    public readonly MainGame Game;
    private TimeSpan time;

    public GameHarness(bool server = false, bool host = false, int viewDistance = 3, string name = "tester")
    {
        Game = new MainGame(800, 600, false, name, server, host, "127.0.0.1", viewDistance, false);
        // Initialize before the device exists: as in XNA it then skips LoadContent, whose game-loop thread would
        // stop at InitializeScene's WPF code (README). LoadContent's other steps follow once the device is made.
        // The window gets the back buffer's size first, as Game.Run gives it.
        System.Windows.Forms.Control.FromHandle(Game.Window.Handle).ClientSize = new System.Drawing.Size(800, 600);
        Call("Initialize");
        object manager = typeof(Game).GetField("graphicsDeviceManager", All).GetValue(Game);
        manager.GetType().GetMethod("CreateDevice", All).Invoke(manager, new object[] { Game.Window.Handle });
        Set("spriteBatch", new SpriteBatch(Game.GraphicsDevice));
        GameServices.BufferPool = new VertexBufferPool(Game.GraphicsDevice, TileTable.ColorVertexLayout);
        Set("PreviousMouse", Microsoft.Xna.Framework.Input.Mouse.GetState());
        Set("PreviousKeyboard", Microsoft.Xna.Framework.Input.Keyboard.GetState());
        // InitializeScene, less the images that only WPF decodes.
        if ((int)Call("LoadCounter") < 312) Call("ClearAllCacheFiles");
        Set("isReloading", false); // static: a harness before this one released its workers
        WorkQueues.Pending.Clear(); WorkQueues.Completed.Clear(); // static: meshes of a harness before this one, from its buffer pool
        Call("StartWorkers");
        Call("FillGammaTable");
        TileTable.InitializeTiles();
        Call("BuildFaceMasks");
        Call("LoadLevelEntries");
        Call("LoadSceneAssets");
        Call("UpdateRotationCache");
        for (int index = 0; index < TileTable.Meshes.Length; index++) TileTable.Meshes[index] = new CellList();
        Call("BuildRingMeshes");
        GraphicsDevice device = Game.GraphicsDevice;
        Set("sceneTarget", new RenderTarget2D(device, 1024, 1024, false, SurfaceFormat.Color, DepthFormat.Depth24));
        Set("finalTarget", new RenderTarget2D(device, 1024, 1024, false, SurfaceFormat.Single, DepthFormat.Depth24));
        Set("gridBuffer2", new VertexBuffer(device, TileTable.ColorVertexLayout, 6, BufferUsage.WriteOnly));
        Set("particleBuffer", new VertexBuffer(device, TileTable.PositionVertexLayout, 6, BufferUsage.WriteOnly));
        foreach (string step in new[] { "CreateGridBuffer", "CreateQuadBuffer", "CreatePanelBuffer", "CreateBadgeBuffer", "CreateAxisBuffer",
            "CreateShellBuffer", "CreateBodyBuffer", "CreateCapBuffer", "CreateTipBuffer", "CreateKnobBuffer",
            "BuildModelInstances", "BuildTerrainBuffer", "LoadMeshGroups" })
            Call(step);
        // Content gives blank assets (README): every effect, texture, font, sound and song field gets one.
        foreach (FieldInfo field in typeof(MainGame).GetFields(All))
        {
            if (field.IsStatic || field.GetValue(Game) != null) continue;
            if (field.FieldType == typeof(Effect)) field.SetValue(Game, Game.Content.Load<Effect>(field.Name));
            else if (field.FieldType == typeof(Texture2D)) field.SetValue(Game, Game.Content.Load<Texture2D>(field.Name));
            else if (field.FieldType == typeof(TextureCube)) field.SetValue(Game, new TextureCube(device, 512, false, SurfaceFormat.Color));
            else if (field.FieldType == typeof(SpriteFont)) field.SetValue(Game, Game.Content.Load<SpriteFont>(field.Name));
            else if (field.FieldType == typeof(SoundEffect)) field.SetValue(Game, Game.Content.Load<SoundEffect>(field.Name));
            else if (field.FieldType == typeof(Song)) field.SetValue(Game, Game.Content.Load<Song>(field.Name));
        }
        SoundEffect[] sfx = (SoundEffect[])Get("sfxTable");
        for (int index = 2; index <= 5; index++) sfx[index] = Game.Content.Load<SoundEffect>("sfx" + index);
        Set("lavaTexture", Call("CreateNormalMap"));
        Call("LoadNoiseTextures");
        System.Collections.Generic.List<Song> playlist = (System.Collections.Generic.List<Song>)Get("playlist");
        playlist.Add((Song)Get("titleSong")); playlist.Add((Song)Get("calmSong"));
        playlist.Add((Song)Get("battleSong")); playlist.Add((Song)Get("calmSong"));
        Call("Initialize2");
        Call("SaveCounter", 312);
        Set("FillRatioA", 1f);
    }

    public object Get(string name) => typeof(MainGame).GetField(name, All).GetValue(Game);

    public void Set(string name, object value) => typeof(MainGame).GetField(name, All).SetValue(Game, value);

    /// <summary>Kind and value of the cell at a world position (ReadBlockPair).</summary>
    public (byte kind, byte value) Block(double x, double y, double z)
    {
        object[] args = { new BlockPosition((int)Math.Floor(x), (int)Math.Floor(y), (int)Math.Floor(z)), null, null };
        Call("ReadBlockPair", args);
        return ((byte)args[1], (byte)args[2]);
    }

    public object Call(string name, params object[] args)
    {
        foreach (MethodInfo method in typeof(MainGame).GetMethods(All))
            if (method.Name == name && method.GetParameters().Length == args.Length)
                return method.Invoke(method.IsStatic ? null : Game, args);
        throw new MissingMethodException(name);
    }

    /// <summary>One pass of GameLoopThread's loop.</summary>
    public void Pass()
    {
        lock (Get("stateLock"))
        {
            switch ((int)Get("GameState"))
            {
                case 3: Call("RunRestartStep"); break;
                case 5: Call("RunLoadStep"); break;
                case 2:
                    if ((bool)Get("exportRequested")) { Call("SaveProgress"); Set("exportRequested", false); }
                    Call("UpdateWorld");
                    break;
            }
        }
    }

    /// <summary>One frame on the UI thread, as Game.Run does it: Update, then Draw.</summary>
    public void Frame()
    {
        TimeSpan step = TimeSpan.FromMilliseconds(16);
        time += step;
        GameTime gameTime = new GameTime(time, step);
        Call("Update", gameTime);
        Call("Draw", gameTime);
    }

    public void Dispose()
    {
        // GameState 4 ends GameLoopThread's loop, which then releases the world and the workers.
        Set("GameState", 4);
        Call("ResetGraphicsResources");
        // The workers stop on the static isReloading, which the next harness clears again: let them stop first.
        foreach (Chunk2 worker in (Chunk2[])Get("workers")) worker.SaveDone.WaitOne(10000);
        Call("DisposeSessionObjects"); // the process ending would close the sockets; here the next harness may need the port
        ((IDisposable)Get("sceneController")).Dispose(); // the process ending would drop the hook; here a later window would call it
        Game.Dispose();
    }
}
