// Stand-in for XNA 4.0: Game with its real loop on a Windows Forms window, GameTime, GameWindow and GraphicsDeviceManager.
using System;
using System.Collections.Generic;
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
        public GameTime(TimeSpan totalGameTime, TimeSpan elapsedGameTime, bool isRunningSlowly) : this(totalGameTime, elapsedGameTime) { IsRunningSlowly = isRunningSlowly; }

        public TimeSpan TotalGameTime { get; set; }
        public TimeSpan ElapsedGameTime { get; set; }
        public bool IsRunningSlowly { get; set; }
    }

    public class GameServiceContainer : IServiceProvider
    {
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();
        public void AddService(Type type, object provider) { services[type] = provider; }
        public void RemoveService(Type type) { services.Remove(type); }
        public object GetService(Type type) { object s; services.TryGetValue(type, out s); return s; }
    }

    /// <summary>The game's window: a plain form that feeds Keyboard/Mouse and hands its messages to the hook seam.</summary>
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
            MouseMove += (s, e) => { Mouse.X = e.X; Mouse.Y = e.Y; };
            MouseDown += (s, e) => SetButton(e.Button, Input.ButtonState.Pressed);
            MouseUp += (s, e) => SetButton(e.Button, Input.ButtonState.Released);
            MouseWheel += (s, e) => Mouse.Wheel += e.Delta;
        }

        private static Input.Keys ToXna(System.Windows.Forms.Keys key)
        {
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
            if (button == MouseButtons.Left) Mouse.Left = state;
            else if (button == MouseButtons.Right) Mouse.Right = state;
            else if (button == MouseButtons.Middle) Mouse.Middle = state;
        }

        protected override bool IsInputKey(System.Windows.Forms.Keys keyData) { return true; }

        protected override void WndProc(ref Message m)
        {
            HookBridge.Dispatch(ref m);
            base.WndProc(ref m);
        }
    }

    public abstract class GameWindow
    {
        public abstract IntPtr Handle { get; }
        public abstract Rectangle ClientBounds { get; }
        public abstract bool AllowUserResizing { get; set; }
        public string Title { get { return GetTitle(); } set { SetTitle(value); } }
        public event EventHandler<EventArgs> ClientSizeChanged;
        protected abstract string GetTitle();
        protected abstract void SetTitle(string title);
        protected void OnClientSizeChanged() { if (ClientSizeChanged != null) ClientSizeChanged(this, EventArgs.Empty); }
    }

    internal sealed class FormGameWindow : GameWindow
    {
        internal readonly GameForm Form = new GameForm();

        internal FormGameWindow() { Form.ClientSizeChanged += (s, e) => OnClientSizeChanged(); }

        public override IntPtr Handle { get { return Form.Handle; } }
        public override Rectangle ClientBounds
        {
            get
            {
                System.Drawing.Rectangle r = Form.RectangleToScreen(Form.ClientRectangle);
                return new Rectangle(r.X, r.Y, r.Width, r.Height);
            }
        }
        public override bool AllowUserResizing
        {
            get { return Form.FormBorderStyle == FormBorderStyle.Sizable; }
            set { Form.FormBorderStyle = value ? FormBorderStyle.Sizable : FormBorderStyle.FixedSingle; }
        }
        protected override string GetTitle() { return Form.Text; }
        protected override void SetTitle(string title) { Form.Text = title; }
    }

    public class Game : IDisposable
    {
        internal static Game Current;
        private readonly FormGameWindow window = new FormGameWindow();
        private bool exiting;
        private bool isMouseVisible;
        internal GraphicsDeviceManager graphicsDeviceManager;

        public Game()
        {
            Current = this;
            Services = new GameServiceContainer();
            Content = new ContentManager(Services);
            window.Form.FormClosed += (s, e) => exiting = true;
            Mouse.WindowHandle = window.Form.Handle;
        }

        public GameWindow Window { get { return window; } }
        public GameServiceContainer Services { get; private set; }
        public ContentManager Content { get; set; }
        public GraphicsDevice GraphicsDevice { get { return graphicsDeviceManager == null ? null : graphicsDeviceManager.GraphicsDevice; } }
        public bool IsActive { get { return Form.ActiveForm == window.Form; } }
        public bool IsFixedTimeStep { get; set; } = true;
        public TimeSpan TargetElapsedTime { get; set; } = TimeSpan.FromTicks(166667);
        public TimeSpan InactiveSleepTime { get; set; } = TimeSpan.FromMilliseconds(20);
        public bool IsMouseVisible
        {
            get { return isMouseVisible; }
            set { if (value != isMouseVisible) { isMouseVisible = value; if (value) Cursor.Show(); else Cursor.Hide(); } }
        }

        public event EventHandler<EventArgs> Exiting;

        /// <summary>Creates the device, shows the window, runs Initialize and then Update/Draw until Exit or the window closes.</summary>
        public void Run()
        {
            if (graphicsDeviceManager != null)
            {
                graphicsDeviceManager.CreateDevice(window.Form.Handle);
                PresentationParameters pp = graphicsDeviceManager.GraphicsDevice.PresentationParameters;
                window.Form.ClientSize = new System.Drawing.Size(pp.BackBufferWidth, pp.BackBufferHeight);
            }
            window.Form.Show();
            Initialize();
            Stopwatch clock = Stopwatch.StartNew();
            TimeSpan last = TimeSpan.Zero, total = TimeSpan.Zero;
            while (!exiting)
            {
                Application.DoEvents();
                if (exiting) break;
                TimeSpan now = clock.Elapsed, elapsed = now - last;
                if (IsFixedTimeStep)
                {
                    if (elapsed < TargetElapsedTime) { Thread.Sleep(TargetElapsedTime - elapsed); continue; }
                    elapsed = TargetElapsedTime;
                    last += elapsed;
                }
                else
                {
                    last = now;
                }
                total += elapsed;
                GameTime time = new GameTime(total, elapsed);
                Update(time);
                if (exiting) break;
                if (BeginDraw())
                {
                    Draw(time);
                    EndDraw();
                }
                if (!IsFixedTimeStep) Thread.Sleep(1);
            }
            if (Exiting != null) Exiting(this, EventArgs.Empty);
            UnloadContent();
            if (!window.Form.IsDisposed) window.Form.Close();
        }

        public void Exit() { exiting = true; }
        public void ResetElapsedTime() { }
        public void SuppressDraw() { }

        protected virtual void Initialize() { LoadContent(); }
        protected virtual void LoadContent() { }
        protected virtual void UnloadContent() { }
        protected virtual void Update(GameTime gameTime) { }
        protected virtual bool BeginDraw() { return true; }
        protected virtual void Draw(GameTime gameTime) { }
        protected virtual void EndDraw() { if (GraphicsDevice != null) GraphicsDevice.Present(); }

        public void Dispose() { Dispose(true); }
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Content.Dispose();
                if (GraphicsDevice != null) GraphicsDevice.Dispose();
                window.Form.Dispose();
            }
        }
    }

    public class GraphicsDeviceInformation
    {
        public GraphicsAdapter Adapter { get; set; }
        public GraphicsProfile GraphicsProfile { get; set; }
        public PresentationParameters PresentationParameters { get; set; }
    }

    public class PreparingDeviceSettingsEventArgs : EventArgs
    {
        public PreparingDeviceSettingsEventArgs(GraphicsDeviceInformation graphicsDeviceInformation) { GraphicsDeviceInformation = graphicsDeviceInformation; }
        public GraphicsDeviceInformation GraphicsDeviceInformation { get; private set; }
    }

    public class GraphicsDeviceManager : IDisposable
    {
        public static readonly int DefaultBackBufferWidth = 800;
        public static readonly int DefaultBackBufferHeight = 480;

        public GraphicsDeviceManager(Game game) { game.graphicsDeviceManager = this; }

        public GraphicsDevice GraphicsDevice { get; private set; }
        public int PreferredBackBufferWidth { get; set; } = DefaultBackBufferWidth;
        public int PreferredBackBufferHeight { get; set; } = DefaultBackBufferHeight;
        public SurfaceFormat PreferredBackBufferFormat { get; set; }
        public DepthFormat PreferredDepthStencilFormat { get; set; } = DepthFormat.Depth24;
        public bool PreferMultiSampling { get; set; }
        public bool SynchronizeWithVerticalRetrace { get; set; } = true;
        public bool IsFullScreen { get; set; }
        public GraphicsProfile GraphicsProfile { get; set; } = GraphicsProfile.HiDef;

        public event EventHandler<PreparingDeviceSettingsEventArgs> PreparingDeviceSettings;
        public event EventHandler<EventArgs> DeviceCreated;

        internal void CreateDevice(IntPtr windowHandle)
        {
            GraphicsDeviceInformation info = new GraphicsDeviceInformation
            {
                Adapter = GraphicsAdapter.DefaultAdapter,
                GraphicsProfile = GraphicsProfile,
                PresentationParameters = new PresentationParameters
                {
                    BackBufferWidth = PreferredBackBufferWidth, BackBufferHeight = PreferredBackBufferHeight, BackBufferFormat = PreferredBackBufferFormat,
                    DepthStencilFormat = PreferredDepthStencilFormat, MultiSampleCount = PreferMultiSampling ? 4 : 0, IsFullScreen = IsFullScreen,
                    DeviceWindowHandle = windowHandle
                }
            };
            if (PreparingDeviceSettings != null) PreparingDeviceSettings(this, new PreparingDeviceSettingsEventArgs(info));
            GraphicsDevice = new GraphicsDevice(info.Adapter, info.GraphicsProfile, info.PresentationParameters);
            if (DeviceCreated != null) DeviceCreated(this, EventArgs.Empty);
        }

        public void ApplyChanges()
        {
            if (GraphicsDevice == null) return;
            GraphicsDevice.PresentationParameters.BackBufferWidth = PreferredBackBufferWidth;
            GraphicsDevice.PresentationParameters.BackBufferHeight = PreferredBackBufferHeight;
            GraphicsDevice.PresentationParameters.IsFullScreen = IsFullScreen;
        }

        public void ToggleFullScreen() { IsFullScreen = !IsFullScreen; ApplyChanges(); }
        public void Dispose() { if (GraphicsDevice != null) GraphicsDevice.Dispose(); }
    }
}

namespace Microsoft.Xna.Framework.Graphics.PackedVector
{
    public interface IPackedVector
    {
        Vector4 ToVector4();
    }

    public struct Byte4 : IPackedVector
    {
        public Byte4(float x, float y, float z, float w)
        {
            PackedValue = (uint)Pack(x) | (uint)Pack(y) << 8 | (uint)Pack(z) << 16 | (uint)Pack(w) << 24;
        }
        public Byte4(Vector4 vector) : this(vector.X, vector.Y, vector.Z, vector.W) { }

        private static byte Pack(float v) { return (byte)Math.Round(MathHelper.Clamp(v, 0f, 255f)); }

        public uint PackedValue { get; set; }
        public Vector4 ToVector4() { return new Vector4(PackedValue & 0xFF, (PackedValue >> 8) & 0xFF, (PackedValue >> 16) & 0xFF, PackedValue >> 24); }
    }
}
