// Stand-in for XNA 4.0: keyboard, mouse and gamepad state, fed by the game window's own key and mouse events.
using System.Collections.Generic;

namespace Microsoft.Xna.Framework.Input
{
    public enum ButtonState { Released, Pressed }

    /// <summary>XNA key codes (the Windows virtual-key codes) of the keys the game reads.</summary>
    public enum Keys
    {
        None = 0, Enter = 13, Escape = 27, Space = 32, PageUp = 33, PageDown = 34,
        D0 = 48, D1, D2, D3, D4, D5, D6, D7, D8, D9,
        A = 65, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Add = 107, Subtract = 109, LeftShift = 160, LeftControl = 162, LeftAlt = 164
    }

    public struct KeyboardState
    {
        private readonly Keys[] pressed;

        internal KeyboardState(Keys[] keys) { pressed = keys; }

        public bool IsKeyDown(Keys key) { return pressed != null && System.Array.IndexOf(pressed, key) >= 0; }
    }

    public static class Keyboard
    {
        private static readonly List<Keys> down = new List<Keys>();

        public static KeyboardState GetState() { lock (down) return new KeyboardState(down.ToArray()); }

        internal static void SetKey(Keys key, bool isDown)
        {
            lock (down)
            {
                down.Remove(key);
                if (isDown) down.Add(key);
            }
        }

        internal static void Clear() { lock (down) down.Clear(); }
    }

    public struct MouseState
    {
        public int X { get; internal set; }
        public int Y { get; internal set; }
        public int ScrollWheelValue { get; internal set; }
        public ButtonState LeftButton { get; internal set; }
        public ButtonState RightButton { get; internal set; }
    }

    public static class Mouse
    {
        internal static MouseState State;
        internal static System.IntPtr WindowHandle;

        public static MouseState GetState() { return State; }

        /// <summary>Moves the stored position and, as XNA does, the pointer over the game window.</summary>
        public static void SetPosition(int x, int y)
        {
            State.X = x;
            State.Y = y;
            System.Windows.Forms.Control window = System.Windows.Forms.Control.FromHandle(WindowHandle);
            if (window != null) System.Windows.Forms.Cursor.Position = window.PointToScreen(new System.Drawing.Point(x, y));
        }
    }

    public struct GamePadButtons
    {
        public ButtonState Back { get { return ButtonState.Released; } }
    }

    /// <summary>No gamepad is connected.</summary>
    public struct GamePadState
    {
        public GamePadButtons Buttons { get { return new GamePadButtons(); } }
    }

    public static class GamePad
    {
        /// <summary>
        /// In this stub every player index gives a pad with no button pressed, unlike XNA, which
        /// reads the connected controller's state.
        /// </summary>
        public static GamePadState GetState(PlayerIndex playerIndex) { return new GamePadState(); }
    }
}
