using System.Windows.Forms;

/// <summary>
/// The launcher dialog Updater shows before each sign-in. Its choices (all but the password) are
/// kept with SettingsStore, one key per control name: loaded when it opens, saved on OK.
/// </summary>
internal class LaunchOptionsForm : Form
{
    private readonly SettingsStore settings = new SettingsStore();
    private readonly TextBox user = new TextBox { Name = "user" };
    private readonly TextBox password = new TextBox { Name = "password", UseSystemPasswordChar = true };
    private readonly NumericUpDown width = Number("width", 320, 7680, 1280);
    private readonly NumericUpDown height = Number("height", 200, 4320, 720);
    private readonly CheckBox fullScreen = new CheckBox { Name = "fullscreen" };
    // Odd view distances (the game's own default is 17): MainGame's grid is the distance + 6 cells a side, and
    // CollectVisibleChunks walks its shells out from a centre cell, which an even grid doesn't have.
    private readonly NumericUpDown view = Number("view", 1, 31, 17);
    private readonly CheckBox invert = new CheckBox { Name = "invertY" };
    private readonly CheckBox network = new CheckBox { Name = "network" };
    private readonly CheckBox host = new CheckBox { Name = "host" };
    private readonly TextBox server = new TextBox { Name = "server", Text = "127.0.0.1" };
    private readonly Control[] inputs;

    public LaunchOptionsForm()
    {
        inputs = new Control[] { user, password, width, height, fullScreen, view, invert, network, host, server };
        view.Increment = 2;
        Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
        Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
        TableLayoutPanel table = new TableLayoutPanel { ColumnCount = 2, AutoSize = true };
        foreach (Control input in inputs)
        {
            table.Controls.Add(new Label { Text = input.Name, AutoSize = true, Anchor = AnchorStyles.Left });
            table.Controls.Add(input);
        }
        table.Controls.Add(ok);
        table.Controls.Add(cancel);
        Controls.Add(table);
        AcceptButton = ok;
        CancelButton = cancel;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        ok.Click += (sender, e) => SaveChoices();
        settings.Load();
        foreach (Control input in inputs)
        {
            if (input is CheckBox box)
                box.Checked = settings.GetBool(input.Name, box.Checked);
            else if (input is NumericUpDown number)
                number.Value = settings.GetInt(input.Name, (int)number.Value);
            else if (input != password)
                input.Text = settings.GetString(input.Name, input.Text);
        }
    }

    private static NumericUpDown Number(string name, int min, int max, int value)
    {
        return new NumericUpDown { Name = name, Minimum = min, Maximum = max, Value = value };
    }

    private void SaveChoices()
    {
        foreach (Control input in inputs)
        {
            if (input is CheckBox box)
                settings.SetBool(input.Name, box.Checked);
            else if (input is NumericUpDown number)
                settings.SetInt(input.Name, (int)number.Value);
            else if (input != password)
                settings.SetValue(input.Name, input.Text);
        }
        settings.Save();
    }

    public string GetUserName() => user.Text;

    public string GetPassword() => password.Text;

    public Resolution GetSelectedResolution() => new Resolution { Width = (int)width.Value, Height = (int)height.Value };

    /// <summary>Full screen (MainGame's useFullScreen).</summary>
    public bool IsVsyncEnabled() => fullScreen.Checked;

    /// <summary>Network session on (MainGame's server).</summary>
    public bool IsCustomDisplay() => network.Checked;

    /// <summary>This side hosts (MainGame's isHost).</summary>
    public bool IsWindowedSelected() => host.Checked;

    /// <summary>The host's dotted IPv4 address, for joining.</summary>
    public string GetCustomValue() => server.Text;

    public ViewDistance GetSelectedViewDistance() => new ViewDistance { Radius = (int)view.Value };

    public bool IsExtraOptionChecked() => invert.Checked;
}

/// <summary>Back-buffer size.</summary>
internal struct Resolution
{
    public int Width, Height;
}

/// <summary>Preload radius (view distance) in chunks.</summary>
internal struct ViewDistance
{
    public int Radius;
}
