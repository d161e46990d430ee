using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SPGame;
using Xunit;

public class ChatTests
{
    private const int Enter = 13;

    /// <summary>Enter opens the chat line, the text is typed, Enter sends it; the game-loop pass runs it.</summary>
    private static void Say(Player p, string line)
    {
        p.Press(Enter);
        Assert.Equal(9, p.H.Get("CurrentMode"));
        p.Type(line);
        p.Press(Enter);
        p.H.Pass();
    }

    /// <summary>
    /// The newest message is at the head of TimedMessages, so First is the reply to the last line
    /// said.
    /// </summary>
    private static ItemSlot Last(Player p) => ((LinkedList<ItemSlot>)p.H.Get("TimedMessages")).First.Value;

    [Fact]
    public void TimeCommandSetsTheSunAndAnswersWithoutArgument()
    {
        using (Player p = new Player())
        {
            string time = StringTable.Get(328272744);
            Say(p, time + " 12");
            // With the argument 12, ElapsedSeconds must be exactly 90, checked to six decimal
            // places.
            Assert.Equal(90d, (double)p.H.Get("ElapsedSeconds"), 6);
            Assert.Equal(time + " 12", Last(p).Label.Trim());
            Say(p, time);
            // Given no argument, the command answers with a message of Level 1 instead of changing
            // anything.
            Assert.Equal(1, Last(p).Level);
            // The label stays empty only if nothing in the command or its answer threw.
            Assert.Equal(string.Empty, SharedState.GetLabel());
        }
    }

    [Fact]
    public void FlagCommandsToggleTheirFlags()
    {
        var flags = new (int id, string field)[] { (328272760, "ShowDebug"), (328272668, "ShowOverlay"), (328272662, "flagFour"),
            (328272694, "flagFive"), (328272678, "flagSeven"), (328272576, "autoSave"), (328272594, "flagEight") };
        using (Player p = new Player())
        {
            foreach (var flag in flags)
            {
                bool was = (bool)p.H.Get(flag.field);
                // Each flag is set to the opposite of its current value, so the test works
                // whatever state the game starts in.
                Say(p, StringTable.Get(flag.id) + (was ? " 0" : " 1"));
                Assert.Equal(!was, p.H.Get(flag.field));
                // A full frame is drawn with the flag changed, so a drawing path that only runs
                // under the new value is exercised too.
                p.H.Frame();
                Assert.Equal(string.Empty, SharedState.GetLabel()); // Draw's catch writes any exception here
                Say(p, StringTable.Get(flag.id));
                // The command alone answers with the current value, "0" or "1", not the command
                // text.
                Assert.Equal(was ? "0" : "1", Last(p).Label);
            }
            bool wire = RenderStates.UseAlternateRasterizer;
            Say(p, StringTable.Get(328272636) + (wire ? " 0" : " 1"));
            Assert.Equal(!wire, RenderStates.UseAlternateRasterizer);
            // UseAlternateRasterizer is static and outlives this Player, so it is put back for the
            // tests after this one.
            RenderStates.UseAlternateRasterizer = wire;
        }
    }

    [Fact]
    public void BadArgumentIsAnsweredAndUnknownTextIsOnlyShown()
    {
        using (Player p = new Player())
        {
            Say(p, StringTable.Get(328272744) + " noon");
            Assert.Equal(StringTable.Get(328271453), Last(p).Label);
            // Counted before the unknown line, which must add exactly one message and change
            // nothing else.
            int count = ((LinkedList<ItemSlot>)p.H.Get("TimedMessages")).Count;
            Say(p, "hello");
            Assert.Equal(count + 1, ((LinkedList<ItemSlot>)p.H.Get("TimedMessages")).Count);
            Assert.Equal("hello", Last(p).Label.Trim());
        }
    }

    [Fact]
    public void SpawnCommandPlacesTheAnimatedModelThatFallsThenWalksAndIsDrawn()
    {
        using (Player p = new Player())
        {
            Say(p, StringTable.Get(328272648) + " " + StringTable.Get(328273768));
            LightSource mover = ((LinkedList<LightSource>)p.H.Get("QueuedEffects")).Single();
            DoubleVector3 start = mover.Position, camera = (DoubleVector3)p.H.Get("cameraPosition");
            // The model starts 10 units from the camera, to three decimals.
            Assert.Equal(10d, (start - camera).Length(), 3);
            // Up to 1000 frames (16 s of game time) for the fall to end.
            for (int i = 0; i < 1000 && !mover.IsEnabled; i++) p.H.Frame();
            Assert.True(mover.IsEnabled, "found no face"); // fell until a block face was near
            Assert.True(mover.Position.Y < start.Y - 1);
            double away = (mover.Position - camera).Length();
            for (int i = 0; i < 200; i++) p.H.Frame();
            Assert.True((mover.Position - camera).Length() < away - 1); // walks to the face nearest the camera
            Effect effect = (Effect)p.H.Get("OverlayEffect2");
            // An all-zero matrix would mean parameter 14 was never set by Draw.
            Assert.NotEqual(new Matrix(), effect.Parameters[14].GetValueMatrix());
            Assert.Equal(string.Empty, SharedState.GetLabel());
        }
    }
}
