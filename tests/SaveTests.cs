using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using SPGame;
using Xunit;

/// <summary>
/// A player at the game window: window messages to the game's own form (keys, typed text through
/// the Windows-hook stand-in, clicks on menu entries where LayoutPanel put them).
/// </summary>
internal sealed class Player : IDisposable
{
    public readonly GameHarness H;

    /// <summary>The title menu, then (world) a new creative world from it (entries 0, 13, 35), played until GameState 2.</summary>
    public Player(bool world = true)
    {
        MainGame.IsDebugMode = false; // the trial state would lock entries 2 and 13
        SharedState.SetLabel(string.Empty);
        H = new GameHarness(viewDistance: 3); // odd, as CollectVisibleChunks needs
        H.Frame();
        if (!world) return;
        Click("inputQueueA", 0);
        Click("backPanel", 13);
        Click("eventQueueB", 35);
        for (int i = 0; i < 3 && (int)H.Get("GameState") != 2; i++) { H.Pass(); H.Frame(); }
    }

    private void Send(int msg, int wParam, int lParam)
    {
        Control form = Control.FromHandle(H.Game.Window.Handle);
        object[] args = { Message.Create(form.Handle, msg, (IntPtr)wParam, (IntPtr)lParam) };
        form.GetType().GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
    }

    /// <summary>A key (virtual-key code) down for one frame, then up for the next.</summary>
    public void Press(int key) { Hold(key, true); H.Frame(); Hold(key, false); H.Frame(); }

    public void Hold(int key, bool down) => Send(down ? 0x100 : 0x101, key, 0);

    public void Type(string text)
    {
        foreach (char c in text)
        {
            bool shift = char.IsUpper(c) || c == '_';
            int key = c == '_' ? 0xBD : char.ToUpper(c);
            if (shift) Send(0x100, 0x10, 0);
            Send(0x100, key, 0);
            Send(0x101, key, 0);
            if (shift) Send(0x101, 0x10, 0);
        }
    }

    public void Click(string panel, int id, string title = null)
    {
        ViewState view = (ViewState)H.Get(panel);
        Entry entry = view.Entries.First(e => e.Id == id && (title == null || e.Title == title));
        int at = (entry.Width + view.Scroll + 8) << 16 | (entry.Height + 8) & 0xFFFF;
        Send(0x200, 0, at);
        Send(0x201, 1, at);
        H.Frame();
        Send(0x202, 0, at);
        H.Frame();
    }

    /// <summary>Places a solid block (kind 2) of a bank-1 item three cells beside the camera, as the wall tool does.</summary>
    public BlockPosition PlaceBlock(byte item)
    {
        BlockPosition at = (BlockPosition)H.Call("DoubleToVoxel", H.Get("cameraPosition"));
        at.X += 3;
        H.Call("SetVoxelKindBasic", at, (byte)2, item);
        for (int i = 0; i < 5; i++) H.Pass();
        return at;
    }

    /// <summary>Switches the two-state object whose corner is there, as a click inside it does.</summary>
    public void Toggle(BlockPosition corner)
    {
        for (int i = 0; i < 5; i++) H.Pass();
        H.Call("SetVoxelFlagTwo", corner);
        for (int i = 0; i < 5; i++) H.Pass();
    }

    public object[] Read(BlockPosition at)
    {
        object[] args = { at, null, null, null, null };
        H.Call("ReadBlockQuad", args);
        return args.Skip(1).ToArray();
    }

    public void Dispose()
    {
        H.Dispose();
        MainGame.IsDebugMode = true;
    }
}

public class SaveTests
{
    private const int Enter = 13, Escape = 27;

    /// <summary>The save folder, made as Updater.Main makes it at start, and emptied.</summary>
    private static string SaveFolder()
    {
        string folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + StringTable.Decode(328279390);
        Directory.CreateDirectory(folder);
        foreach (string file in Directory.GetFiles(folder)) File.Delete(file);
        return folder;
    }

    private static string Inventory(Player p)
    {
        ChunkSection bank = (ChunkSection)p.H.Get("TopLeftLayout");
        return string.Join(" ", bank.Faces.Concat(bank.Cells).Select(c => c.Stack == null ? "-" : c.Stack.Kind + "x" + c.Stack.Count));
    }

    [Fact]
    public void SavedSlotIsListedAndLoadsBackItsWorldAndInventory()
    {
        string folder = SaveFolder();
        using (Player p = new Player())
        {
            ChunkSection bank = (ChunkSection)p.H.Get("TopLeftLayout");
            Occupancy moved = bank.Faces[0].Stack;
            bank.Faces[0].Stack = bank.Cells[10].Stack;
            bank.Cells[10].Stack = moved;
            moved.Count = 7;
            BlockPosition at = p.PlaceBlock(moved.Kind);
            object[] block = p.Read(at);
            Assert.Equal((byte)2, block[0]);
            // A two-state object beside it, switched to its second state (Blueprint, record 14).
            BlockPosition gate = new BlockPosition(at.X, at.Y, at.Z + 2);
            p.H.Call("SetVoxelData", gate, new IntVector3(2, 2, 1), new IntVector3(0, 0, 0),
                Array.FindIndex((ChunkData[])p.H.Get("Heroes"), o => o.Name == "gate"), new IntVector3(0, 0, 1), new IntVector3(1, 0, 0));
            p.Toggle(gate);
            Assert.Equal((byte)3, p.Read(new BlockPosition(gate.X + 1, gate.Y, gate.Z))[1]);
            string inventory = Inventory(p); // the switch gave back the cells it cleared

            p.Press(Escape);
            p.Click("bottomPanel", 2);
            Entry slot = ((ViewState)p.H.Get("frontPanel")).Entries[0];
            p.Click("frontPanel", 100);
            Assert.Equal(6, p.H.Get("CurrentMode"));
            p.Type("Ab1");
            p.Press(Enter);
            p.H.Pass();
            Assert.True(File.Exists(slot.Caption));
            Assert.Equal(StringTable.GetUnsigned(328271063), ((System.Collections.Generic.LinkedList<ItemSlot>)p.H.Get("TimedMessages")).First.Value.Label);
            // The folder and the file name are hidden strings with no path separator (README), so the
            // file lands beside the save folder; it goes where the separator would have put it.
            string fileName = slot.Caption.Substring((folder + StringTable.Decode(328271595)).Length);
            File.Move(slot.Caption, Path.Combine(folder, fileName));

            p.Press(Escape);
            p.Click("bottomPanel", 1);
            Entry listed = ((ViewState)p.H.Get("levelPanel")).Entries.Single();
            Assert.Equal((slot.Title + "AB1").ToUpper(), listed.Title);
            Assert.Equal(Path.Combine(folder, fileName), listed.Caption);
            p.Click("levelPanel", 101);
            Assert.Equal(5, p.H.Get("GameState"));
            p.H.Pass();
            p.H.Frame();
            Assert.Equal(2, p.H.Get("GameState"));
            Assert.Equal(block, p.Read(at));
            Assert.Equal(inventory, Inventory(p));
            Assert.Equal(1, ((Blueprint)p.H.Call("FindNodeForCell", gate)).Flags);
            p.Toggle(gate); // back to the first state, whose boxes only the save's record holds
            Assert.Equal((byte)1, p.Read(gate)[1]);
            Assert.Equal((byte)0, p.Read(new BlockPosition(gate.X + 1, gate.Y, gate.Z))[0]);
            Assert.Equal(string.Empty, SharedState.GetLabel());
        }
    }

    [Fact]
    public void TrialStateLocksCreativeWorldsAndSaveSlots()
    {
        using (Player p = new Player(world: false))
        {
            MainGame.IsDebugMode = true; // as the program starts: the sign-in decides it
            p.Click("inputQueueA", 0);
            p.Click("backPanel", 13);
            Assert.Equal(7, p.H.Get("CurrentMode"));
            p.Click("backPanel", 12); // survival worlds stay open
            for (int i = 0; i < 3 && (int)p.H.Get("GameState") != 2; i++) { p.H.Pass(); p.H.Frame(); }
            p.Press(Escape);
            p.Click("bottomPanel", 2);
            Assert.Equal(1, p.H.Get("CurrentMode"));
        }
    }

    [Fact]
    public void SaveFileWithNameOutOfShapeStopsTheLoadList()
    {
        string folder = SaveFolder();
        File.WriteAllBytes(Path.Combine(folder, "x" + StringTable.Decode(328271655)), new byte[0]);
        using (Player p = new Player(world: false))
        {
            p.Click("inputQueueA", 1);
            Assert.Equal(5, p.H.Get("CurrentMode"));
            Assert.Contains(nameof(ArgumentOutOfRangeException), SharedState.GetLabel());
        }
        SaveFolder();
    }

    /// <summary>A save in an older format, written as LoadGameV4 (version 4: tag, length, payload) or
    /// LoadGameLegacy (version 3: no lengths) read it: header, camera, one toolbar item and one column
    /// holding one block.</summary>
    private static void WriteOldSave(string path, int version, string name, DoubleVector3 camera, byte kind, BlockPosition at)
    {
        bool lengths = version >= 4;
        using (BinaryWriter w = new BinaryWriter(File.Create(path)))
        {
            Action<int, int> tag = (t, n) => { w.Write((ushort)t); if (lengths) w.Write(n); };
            w.Write((ushort)0); w.Write(version);
            tag(7, 1); w.Write((byte)1);
            tag(8, 4); w.Write(1234);
            tag(9, 4); w.Write(0);
            tag(10, 8); w.Write(200d);
            tag(3, 16); w.Write(name.PadRight(16).ToCharArray());
            if (lengths) { tag(99, 3); w.Write(new byte[3]); } // unknown: skipped by its length
            tag(1, 24); w.Write(camera.X); w.Write(camera.Y); w.Write(camera.Z);
            tag(4, 9); w.Write(2); w.Write(kind); w.Write(5);
            int x = at.X & 31, layer = at.Y & 31, z = at.Z & 31;
            byte[] cells = new byte[2048];
            cells[(z * 32 + x) * 2] = 64 | 2; // kind 2 with the edited bit SetKind sets: MergeLoadedChunk keeps only those
            cells[(z * 32 + x) * 2 + 1] = kind;
            tag(2, 6 + 12 + 6 + 2049);
            if (lengths) { w.Write((ushort)12); w.Write(12); }
            w.Write(at.X >> 5); w.Write(at.Y >> 5); w.Write(at.Z >> 5);
            if (lengths) { w.Write((ushort)13); w.Write(2049); } else w.Write((byte)1);
            w.Write((byte)layer); w.Write(cells);
            if (!lengths) w.Write(0); // from version 3: no blueprints
        }
    }

    [Fact]
    public void Version4AndLegacySaveFilesLoad()
    {
        string folder = SaveFolder();
        using (Player p = new Player())
        {
            byte kind = ((ChunkSection)p.H.Get("TopLeftLayout")).Faces[0].Stack.Kind;
            DoubleVector3 camera = (DoubleVector3)p.H.Get("cameraPosition");
            BlockPosition at = (BlockPosition)p.H.Call("DoubleToVoxel", camera);
            at.X += 3;
            WriteOldSave(Path.Combine(folder, StringTable.Decode(328271665) + "1" + StringTable.Decode(328271655)), 4, "FOUR", camera, kind, at);
            WriteOldSave(Path.Combine(folder, StringTable.Decode(328271665) + "2" + StringTable.Decode(328271655)), 3, "THREE", camera, kind, at);
            foreach (string name in new[] { "FOUR", "THREE" })
            {
                p.Press(Escape);
                p.Click("bottomPanel", 1);
                p.Click("levelPanel", 101, name);
                p.H.Pass();
                p.H.Frame();
                Assert.Equal(2, p.H.Get("GameState"));
                Assert.Equal(new object[] { 1, 1234, 0, 200d }, new[] { p.H.Get("mode"), p.H.Get("BaseBlockId"), p.H.Get("CurrentLevel"), p.H.Get("ElapsedSeconds") });
                Occupancy item = ((ChunkSection)p.H.Get("TopLeftLayout")).Faces[2].Stack;
                Assert.Equal(kind + "x5", item.Kind + "x" + item.Count);
                Assert.Equal(new object[] { (byte)2, kind }, p.Read(at).Take(2).ToArray());
            }
        }
        SaveFolder();
    }

    [Fact]
    public void CtrlSExportsTheBlocksAroundTheCamera()
    {
        string folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\ReClassed";
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        using (Player p = new Player())
        {
            p.PlaceBlock(((ChunkSection)p.H.Get("TopLeftLayout")).Faces[0].Stack.Kind);
            p.Hold(0x11, true);
            p.Press('S');
            p.Hold(0x11, false);
            System.Xml.Linq.XElement root = System.Xml.Linq.XElement.Load(folder + @"\test.xml");
            int[][] cells = root.Elements("Cell").Select(c => ((string)c.Attribute("Pos")).Split('|').Select(int.Parse).ToArray()).ToArray();
            Assert.Contains(root.Elements("Cell"), c => (string)c.Attribute("ID") == "2");
            Assert.Equal(new[] { 0, 0, 0 }, Enumerable.Range(0, 3).Select(a => cells.Min(c => c[a])));
        }
    }
}
