public class R2Debug
{
    private readonly Xunit.Abstractions.ITestOutputHelper o;
    public R2Debug(Xunit.Abstractions.ITestOutputHelper o) { this.o = o; }
    [Xunit.Fact]
    public void Probe()
    {
        using (Player p = new Player(false))
        {
            ViewState v = (ViewState)p.H.Get("inputQueueA");
            foreach (Entry e in v.Entries) o.WriteLine(e.Id + " " + e.Title + " at " + e.Height + "," + e.Width + " scroll " + v.Scroll);
            o.WriteLine("mode " + p.H.Get("CurrentMode") + " state " + p.H.Get("GameState"));
            var f = typeof(Microsoft.Xna.Framework.Input.Mouse).GetField("State", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            p.Click("inputQueueA", 0);
            o.WriteLine("mouse " + Microsoft.Xna.Framework.Input.Mouse.GetState().X + "," + Microsoft.Xna.Framework.Input.Mouse.GetState().Y + " " + Microsoft.Xna.Framework.Input.Mouse.GetState().LeftButton);
            Xunit.Assert.True(false, "mode " + p.H.Get("CurrentMode") + " label " + SPGame.SharedState.GetLabel());
        }
    }
}
