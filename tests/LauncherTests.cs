using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

// Windows Forms under Mono (libgdiplus) crashes when two tests open windows at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LauncherTests
{
    /// <summary>
    /// Searches nested controls too and takes the first match; a name with no match throws
    /// IndexOutOfRangeException.
    /// </summary>
    private static T Find<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true)[0];

    private static DialogResult Show(Form form, string button)
    {
        // The click comes once the dialog is shown, so ShowDialog returns the button's
        // DialogResult without anyone at the screen.
        form.Shown += (sender, e) => ((Button)(button == "OK" ? form.AcceptButton : form.CancelButton)).PerformClick();
        return form.ShowDialog();
    }

    [Fact]
    public void ChoicesSavedOnOkAreShownNextTime()
    {
        string file = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + StringTable.Get(328279390) + StringTable.Get(328279400);
        // No saved choices before the first form.
        File.Delete(file);
        LaunchOptionsForm first = new LaunchOptionsForm();
        Find<TextBox>(first, "user").Text = "someone";
        Find<TextBox>(first, "password").Text = "secret";
        Find<TextBox>(first, "server").Text = "127.0.0.2";
        Find<NumericUpDown>(first, "width").Value = 800;
        Find<NumericUpDown>(first, "height").Value = 600;
        Find<NumericUpDown>(first, "view").Value = 7;
        foreach (string box in new[] { "fullscreen", "invertY", "network", "host" })
            Find<CheckBox>(first, box).Checked = true;
        Assert.Equal(DialogResult.OK, Show(first, "OK"));

        LaunchOptionsForm cancelled = new LaunchOptionsForm();
        Find<TextBox>(cancelled, "user").Text = "other";
        // The cancelled form's "other" must not replace the saved "someone".
        Assert.Equal(DialogResult.Cancel, Show(cancelled, "Cancel"));

        LaunchOptionsForm next = new LaunchOptionsForm();
        // Deleted only after the form is built, so the getters report what the constructor read;
        // no file is left for a later run.
        File.Delete(file);
        Assert.Equal("someone", next.GetUserName());
        // The password is not brought back, though the first form had one.
        Assert.Equal("", next.GetPassword());
        Assert.Equal("127.0.0.2", next.GetCustomValue());
        Assert.Equal(800, next.GetSelectedResolution().Width);
        Assert.Equal(600, next.GetSelectedResolution().Height);
        Assert.Equal(7, next.GetSelectedViewDistance().Radius);
        Assert.True(next.IsVsyncEnabled() && next.IsExtraOptionChecked() && next.IsCustomDisplay() && next.IsWindowedSelected());
    }
}
