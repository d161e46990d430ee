/*
 * Tests three startup paths. Keyboard messages are pushed through the non-public static Dispatch
 * method found by reflection. The updater's Main runs while a WinForms timer answers its dialogs.
 * Start.exe is launched as a separate mono process, and its output and log files are checked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class StartTests
{
    /// <summary>
    /// Resolved once for the class, so every Send calls the same static method with a WinForms
    /// Message whose window handle is zero.
    /// </summary>
    private static readonly MethodInfo Dispatch = typeof(Microsoft.Xna.Framework.Game).Assembly
        .GetType("Microsoft.Xna.Framework.HookBridge").GetMethod("Dispatch", BindingFlags.NonPublic | BindingFlags.Static);

    private static void Send(int msg, int wParam) =>
        Dispatch.Invoke(null, new object[] { Message.Create(IntPtr.Zero, msg, (IntPtr)wParam, IntPtr.Zero) });

    // What Mono's window receives for one key: WM_KEYDOWN, its own WM_CHAR, WM_KEYUP.
    private static void Press(Keys key, char typed)
    {
        Send(0x100, (int)key);
        Send(0x102, typed);
        Send(0x101, (int)key);
    }

    [Fact]
    public void KeyboardHookReportsKeysInOrderAndTypedTextOnlyWhileCapturing()
    {
        using (KeyboardHook hook = new KeyboardHook(IntPtr.Zero))
        {
            string events = "";
            hook.AddKeyDownHandler((sender, e) => events += "down " + e.KeyCode + ",");
            hook.AddKeyUpHandler((sender, e) => events += "up " + e.KeyCode + ",");
            Press(Keys.X, 'x');
            // Only the down and up handlers append, so the WM_CHAR between them leaves no trace in
            // events.
            Assert.Equal("down X,up X,", events);
            hook.StartCapture();
            // The Shift key down and up carry no WM_CHAR, so the buffer should hold just the typed
            // characters H, i, space and 2.
            Send(0x100, (int)Keys.ShiftKey);
            Press(Keys.H, 'H');
            Send(0x101, (int)Keys.ShiftKey);
            Press(Keys.I, 'i');
            Press(Keys.Space, ' ');
            Press(Keys.D2, '2');
            Assert.Equal("Hi 2", hook.ReadBuffer());
            hook.StopCapture();
            // After StopCapture, a full key press must leave nothing to read.
            Press(Keys.Y, 'y');
            Assert.Equal("", hook.ReadBuffer());
        }
    }

    [Fact]
    public void SignInIsRefusedAndTheLauncherShowsAgain()
    {
        int launchers = 0, others = 0;
        HashSet<Form> seen = new HashSet<Form>();
        // A WinForms timer ticks on the thread that pumps messages, so it still fires while Main's
        // modal dialogs are shown.
        Timer timer = new Timer { Interval = 50 };
        timer.Tick += (sender, e) =>
        {
            Form form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
            // The seen set makes sure each form gets its DialogResult only once, even across many
            // ticks.
            if (form == null || !seen.Add(form))
                return;
            if (form is LaunchOptionsForm)
                form.DialogResult = ++launchers == 1 ? DialogResult.OK : DialogResult.Cancel;
            else
            {
                others++;
                form.DialogResult = DialogResult.OK;
            }
        };
        timer.Start();
        typeof(Updater).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] });
        timer.Dispose();
        Assert.Equal(2, launchers);
        Assert.Equal(1, others);
    }

    [Fact]
    public void GameWindowComesUpAndLoadingBegins()
    {
        // In a process of its own: the game-loop thread's stop at the WPF code (README) ends the process it runs in.
        string appData = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        ProcessStartInfo info = new ProcessStartInfo("mono", "Start.exe")
        {
            WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        info.EnvironmentVariables["MONO_IOMAP"] = "all";
        // Points the config folder at a new temp directory, so the log files written there can be
        // read afterwards.
        info.EnvironmentVariables["XDG_CONFIG_HOME"] = appData;
        using (Process process = Process.Start(info))
        {
            // Waits up to 120000 ms, which is two minutes. A process still running is killed
            // before the assertion fails.
            bool ended = process.WaitForExit(120000);
            if (!ended)
                process.Kill();
            Assert.True(ended);
            Assert.Contains("visible True, GameState 0, FillRatioA 0", process.StandardOutput.ReadToEnd());
        }
        // Joins the text of every file under the temp folder, searching subfolders too.
        string log = string.Concat(Directory.GetFiles(appData, "*", SearchOption.AllDirectories).Select(File.ReadAllText));
        Assert.Contains("System.IO.FileNotFoundException", log);
        Assert.Contains("PresentationCore", log);
        Directory.Delete(appData, true);
    }
}
