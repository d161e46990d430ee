using System;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Does what Updater does past the sign-in, with the launcher's default choices, and prints what the window shows.
/// Holding AppLog.FileLock keeps the game-loop thread inside its catch block (README) until the report is printed.
/// </summary>
internal static class Start
{
    private static void Main()
    {
        LaunchOptionsForm options = new LaunchOptionsForm();
        MainGame game = new MainGame(options.GetSelectedResolution().Width, options.GetSelectedResolution().Height, options.IsVsyncEnabled(), options.GetUserName(), options.IsCustomDisplay(), options.IsWindowedSelected(), options.GetCustomValue(), options.GetSelectedViewDistance().Radius, options.IsExtraOptionChecked());
        Form window = (Form)Control.FromHandle(game.Window.Handle);
        window.Icon = new Icon(StringTable.GetUnsigned(328277983));
        Monitor.Enter(AppLog.FileLock);
        // Game.Run ticks the timer between frames: by the second tick at least one frame was drawn.
        int ticks = 0;
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 250 };
        timer.Tick += (sender, e) =>
        {
            if (++ticks < 2)
                return;
            timer.Stop();
            FieldInfo fill = typeof(MainGame).GetField("FillRatioA", BindingFlags.NonPublic | BindingFlags.Instance);
            Console.WriteLine("visible " + window.Visible + ", GameState " + game.GameState + ", FillRatioA " + fill.GetValue(game));
            Monitor.Exit(AppLog.FileLock);
        };
        timer.Start();
        game.Run();
    }
}
