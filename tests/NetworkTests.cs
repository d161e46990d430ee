using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Xna.Framework;
using Xunit;

/// <summary>
/// Hosting and joining on 127.0.0.1 (TCP 3232): two games in one process, each game loop run in turn.
/// </summary>
public class NetworkTests
{
    private static byte BlockAt(GameHarness h, int x, int y, int z) => (byte)h.Call("GetBlockType", new BlockPosition(x, y, z));

    private static ItemSlot Heard(GameHarness h, string text)
    {
        lock (h.Get("EntriesLock"))
            return ((LinkedList<ItemSlot>)h.Get("TimedMessages")).FirstOrDefault(m => m.Label == text);
    }

    private static void RunBoth(GameHarness a, GameHarness b, Func<bool> done)
    {
        for (int i = 0; i < 300 && !done(); i++) { a.Pass(); a.Frame(); b.Pass(); b.Frame(); Thread.Sleep(5); }
        Assert.True(done());
    }

    [Fact]
    public void JoinerGetsTheWorldThenEditsAndChatGoBothWays()
    {
        using (GameHarness host = new GameHarness(server: true, host: true, name: "host"))
        using (GameHarness joiner = new GameHarness(server: true, host: false, name: "joiner"))
        {
            // The host starts a new flat creative world from its menus (GameState 0 -> 1 -> 3 -> 2); that starts listening.
            host.Frame();
            MainGame.IsDebugMode = false; // creative worlds need the full version
            try { host.Call("HandleMenuAction", new Entry(13, "x"), new GameTime()); } finally { MainGame.IsDebugMode = true; }
            Assert.Equal(10, host.Get("CurrentMode"));
            host.Call("HandleMenuAction", new Entry(35, "x"), new GameTime());
            host.Pass();
            host.Frame();
            Assert.Equal(2, host.Get("GameState"));
            Assert.Equal(2, BlockAt(host, 430, 7, 175));
            host.Call("ReleaseCell", new BlockPosition(430, 7, 175)); // an edit made before anyone joins
            for (int i = 0; i < 5; i++) host.Pass();
            Assert.Equal(0, BlockAt(host, 430, 7, 175));

            // The joiner leaves its first screen for the restart step by itself and connects there. The
            // connect waits for the host's answer, so its game loop runs on a thread of its own while the
            // host runs its network step (FlushDirtyChunks, as UpdateWorld does) until it answered.
            joiner.Frame();
            Assert.Equal(3, joiner.Get("GameState"));
            Exception failed = null;
            Thread loop = new Thread(() => { try { joiner.Pass(); } catch (Exception e) { failed = e; } });
            loop.Start();
            Layer[] hostSlots = (Layer[])host.Get("ChunkHandles");
            for (int i = 0; i < 500 && hostSlots[1] == null; i++)
            {
                lock (host.Get("stateLock")) host.Call("FlushDirtyChunks");
                Thread.Sleep(10);
            }
            Assert.True(loop.Join(TimeSpan.FromMinutes(3)));
            Assert.Null(failed);
            joiner.Frame();
            Assert.Equal(2, joiner.Get("GameState"));
            Assert.Equal("", joiner.Get("lastErrorText"));
            Assert.Equal((byte)1, joiner.Get("SkipIndex")); // slot id from type 9
            Assert.Equal(1, joiner.Get("mode"));            // world from type 3
            Assert.Equal("joiner", hostSlots[1].Name);
            Assert.Equal("host", ((Layer[])joiner.Get("ChunkHandles"))[0].Name); // names from type 7
            Assert.Equal(0, BlockAt(joiner, 430, 7, 175));  // the host's column from type 1
            Assert.Equal(2, BlockAt(joiner, 431, 7, 175));

            // One block edit each way (type 2) and one chat line each way (type 6).
            host.Call("ReleaseCell", new BlockPosition(431, 7, 175));
            joiner.Call("ReleaseCell", new BlockPosition(432, 7, 175));
            host.Call("EnqueueLog", "hello joiner");
            joiner.Call("EnqueueLog", "hello host");
            RunBoth(host, joiner, () => BlockAt(joiner, 431, 7, 175) == 0 && BlockAt(host, 432, 7, 175) == 0
                && Heard(joiner, "hello joiner") != null && Heard(host, "hello host") != null);
            Assert.Equal(0, Heard(joiner, "hello joiner").Kind);
            Assert.Equal(1, Heard(host, "hello host").Kind);
            // Positions (type 8, 33 bytes) reach the other side whole: the last ones sent once the players stand still.
            for (int i = 0; i < 30; i++) { host.Pass(); joiner.Pass(); Thread.Sleep(10); }
            Assert.Equal((DoubleVector3)joiner.Get("cameraPosition"), hostSlots[1].Slots[1].Position);
            Assert.Equal((DoubleVector3)host.Get("cameraPosition"), ((Layer[])joiner.Get("ChunkHandles"))[0].Slots[1].Position);

            // The joiner ends its session (as a reset or load does): the host drops the slot and says so.
            joiner.Call("DisposeSessionObjects");
            for (int i = 0; i < 300 && hostSlots[1] != null; i++) { host.Pass(); Thread.Sleep(10); }
            Assert.Null(hostSlots[1]);
            Assert.NotNull(Heard(host, "joiner" + StringTable.Get(328271464)));
        }
    }

    [Fact]
    public void SessionStartFailuresSetTheErrorText()
    {
        // Nobody listens on 3232: the joiner's connect is refused.
        using (GameHarness joiner = new GameHarness(server: true, host: false))
        {
            Assert.False((bool)joiner.Call("StartNetworkSession"));
            Assert.Equal(StringTable.Decode(328271488), joiner.Get("lastErrorText"));
            Assert.Null(joiner.Get("CurrentSettings"));
        }
        // The port is taken: the host cannot listen.
        TcpListener taken = new TcpListener(IPAddress.Loopback, 3232);
        taken.Start();
        try
        {
            using (GameHarness host = new GameHarness(server: true, host: true))
            {
                Assert.False((bool)host.Call("StartNetworkSession"));
                Assert.Equal(StringTable.Decode(328271587), host.Get("lastErrorText"));
            }
        }
        finally
        {
            taken.Stop();
        }
    }
}
