// Stand-in for XNA 4.0: Game with its real loop on a Windows Forms window, GameTime, GameWindow and GraphicsDeviceManager.
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Microsoft.Xna.Framework
{
    public enum PlayerIndex { One, Two, Three, Four }

    public class GameTime
    {
        public GameTime() { }
        public GameTime(TimeSpan totalGameTime, TimeSpan elapsedGameTime) { TotalGameTime = totalGameTime; ElapsedGameTime = elapsedGameTime; }

        public TimeSpan TotalGameTime { get; set; }
        public TimeSpan ElapsedGameTime { get; set; }
    }

    /// <summary>The game's window: a plain form that feeds Keyboard and Mouse and hands its messages to the hook seam.</summary>
    internal sealed class GameForm : Form
    {
        internal GameForm()
        {
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            KeyDown += (s, e) => Keyboard.SetKey(ToXna(e.KeyCode), true);
            KeyUp += (s, e) => Keyboard.SetKey(ToXna(e.KeyCode), false);
            Deactivate += (s, e) => Keyboard.Clear();
            MouseMove += (s, e) => { Mouse.State.X = e.X; Mouse.State.Y = e.Y; };
            MouseDown += (s, e) => SetButton(e.Button, Input.ButtonState.Pressed);
            MouseUp += (s, e) => SetButton(e.Button, Input.ButtonState.Released);
            MouseWheel += (s, e) => Mouse.State.ScrollWheelValue += e.Delta;
        }

        private static Input.Keys ToXna(System.Windows.Forms.Keys key)
        {
            // Right-hand Shift, Control and Alt also come out as the left keys in this stub,
            // unlike XNA, which tells them apart.
            switch (key)
            {
                case System.Windows.Forms.Keys.ShiftKey: return Input.Keys.LeftShift;
                case System.Windows.Forms.Keys.ControlKey: return Input.Keys.LeftControl;
                case System.Windows.Forms.Keys.Menu: return Input.Keys.LeftAlt;
                default: return (Input.Keys)(int)key;
            }
        }

        private static void SetButton(MouseButtons button, Input.ButtonState state)
        {
            if (button == MouseButtons.Left) Mouse.State.LeftButton = state;
            else if (button == MouseButtons.Right) Mouse.State.RightButton = state;
        }

        protected override bool IsInputKey(System.Windows.Forms.Keys keyData) { return true; }

        protected override void WndProc(ref Message m)
        {
            HookBridge.Dispatch(ref m);
            base.WndProc(ref m);
        }
    }

    public class GameWindow
    {
        internal readonly GameForm Form = new GameForm();

        internal GameWindow() { }

        public IntPtr Handle { get { return Form.Handle; } }

        /// <summary>The client area in screen coordinates.</summary>
        public Rectangle ClientBounds
        {
            get
            {
                System.Drawing.Rectangle r = Form.RectangleToScreen(Form.ClientRectangle);
                return new Rectangle(r.X, r.Y, r.Width, r.Height);
            }
        }
    }

    public class Game : IDisposable
    {
        private static readonly TimeSpan TargetElapsedTime = TimeSpan.FromTicks(166667);
        private readonly GameWindow window = new GameWindow();
        private bool exiting;
        private bool isMouseVisible;
        internal GraphicsDeviceManager graphicsDeviceManager;

        public Game()
        {
            Content = new ContentManager(this);
            window.Form.FormClosed += (s, e) => exiting = true;
            Mouse.WindowHandle = window.Handle;
        }

        public GameWindow Window { get { return window; } }
        public ContentManager Content { get; private set; }
        public GraphicsDevice GraphicsDevice { get { return graphicsDeviceManager == null ? null : graphicsDeviceManager.GraphicsDevice; } }
        public bool IsActive { get { return Form.ActiveForm == window.Form; } }
        public bool IsFixedTimeStep { get; set; } = true;
        public bool IsMouseVisible
        {
            get { return isMouseVisible; }
            set { if (value != isMouseVisible) { isMouseVisible = value; if (value) Cursor.Show(); else Cursor.Hide(); } }
        }

        /// <summary>Creates the device, shows the window, runs Initialize, then Update and Draw with the real time until Exit or the window closes.</summary>
        public void Run()
        {
            if (graphicsDeviceManager != null)
            {
                graphicsDeviceManager.CreateDevice(window.Handle);
                PresentationParameters pp = GraphicsDevice.PresentationParameters;
                window.Form.ClientSize = new System.Drawing.Size(pp.BackBufferWidth, pp.BackBufferHeight);
            }
            window.Form.Show();
            Initialize();
            Stopwatch clock = Stopwatch.StartNew();
            TimeSpan last = TimeSpan.Zero, total = TimeSpan.Zero;
            while (!exiting)
            {
                Application.DoEvents();
                TimeSpan elapsed = clock.Elapsed - last;
                if (IsFixedTimeStep)
                {
                    if (elapsed < TargetElapsedTime) { Thread.Sleep(TargetElapsedTime - elapsed); continue; }
                    // When behind, this stub still runs one Update and one Draw per pass with the
                    // target step, catching up only by not sleeping on later passes; XNA instead
                    // runs several Updates before one Draw.
                    elapsed = TargetElapsedTime;
                }
                last += elapsed;
                total += elapsed;
                GameTime time = new GameTime(total, elapsed);
                if (!exiting) Update(time);
                if (!exiting) Draw(time);
                Thread.Sleep(1);
            }
            UnloadContent();
            if (!window.Form.IsDisposed) window.Form.Close();
        }

        public void Exit() { exiting = true; }

        /// <summary>As in XNA, content is loaded only once the graphics device exists.</summary>
        protected virtual void Initialize() { if (GraphicsDevice != null) LoadContent(); }
        protected virtual void LoadContent() { }
        protected virtual void UnloadContent() { }
        protected virtual void Update(GameTime gameTime) { }
        protected virtual void Draw(GameTime gameTime) { }

        public void Dispose()
        {
            if (GraphicsDevice != null) GraphicsDevice.Dispose();
            window.Form.Dispose();
        }
    }

    public class GraphicsDeviceInformation
    {
        public GraphicsAdapter Adapter { get; set; }
        public PresentationParameters PresentationParameters { get; set; }
    }

    public class PreparingDeviceSettingsEventArgs : EventArgs
    {
        public PreparingDeviceSettingsEventArgs(GraphicsDeviceInformation graphicsDeviceInformation) { GraphicsDeviceInformation = graphicsDeviceInformation; }
        public GraphicsDeviceInformation GraphicsDeviceInformation { get; private set; }
    }

    public class GraphicsDeviceManager
    {
        public GraphicsDeviceManager(Game game) { game.graphicsDeviceManager = this; }

        public GraphicsDevice GraphicsDevice { get; private set; }
        public int PreferredBackBufferWidth { get; set; } = 800;
        public int PreferredBackBufferHeight { get; set; } = 480;
        public bool PreferMultiSampling { get; set; }
        /// <summary>
        /// Never read in this stub; in XNA it sets the device's presentation interval.
        /// </summary>
        public bool SynchronizeWithVerticalRetrace { get; set; } = true;
        public bool IsFullScreen { get; set; }

        public event EventHandler<PreparingDeviceSettingsEventArgs> PreparingDeviceSettings;

        /// <summary>Raises PreparingDeviceSettings with the default adapter and the preferred settings, then makes the device from what the handler left.</summary>
        internal void CreateDevice(IntPtr windowHandle)
        {
            GraphicsDeviceInformation info = new GraphicsDeviceInformation
            {
                Adapter = GraphicsAdapter.DefaultAdapter,
                PresentationParameters = new PresentationParameters
                {
                    BackBufferWidth = PreferredBackBufferWidth, BackBufferHeight = PreferredBackBufferHeight,
                    MultiSampleCount = PreferMultiSampling ? 4 : 0, IsFullScreen = IsFullScreen, DeviceWindowHandle = windowHandle
                }
            };
            if (PreparingDeviceSettings != null) PreparingDeviceSettings(this, new PreparingDeviceSettingsEventArgs(info));
            GraphicsDevice = new GraphicsDevice(info.Adapter, info.PresentationParameters);
        }
    }
}
