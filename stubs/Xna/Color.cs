// Stand-in for XNA 4.0: the packed RGBA Color (computed for real; the packed value is ABGR as in XNA).
using System;

namespace Microsoft.Xna.Framework
{
    public struct Color
    {
        public Color(int r, int g, int b) : this(r, g, b, 255) { }
        public Color(int r, int g, int b, int a) : this()
        {
            PackedValue = (uint)(Clamp(r) | Clamp(g) << 8 | Clamp(b) << 16 | Clamp(a) << 24);
        }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public Color(float r, float g, float b, float a) : this(ToByte(r), ToByte(g), ToByte(b), ToByte(a)) { }

        private static int Clamp(int v) { return v < 0 ? 0 : v > 255 ? 255 : v; }
        private static int ToByte(float v) { return (int)Math.Round(MathHelper.Clamp(v, 0f, 1f) * 255f); }

        public uint PackedValue { get; set; }
        public byte R { get { return (byte)PackedValue; } set { PackedValue = (PackedValue & 0xFFFFFF00) | value; } }
        public byte G { get { return (byte)(PackedValue >> 8); } set { PackedValue = (PackedValue & 0xFFFF00FF) | (uint)value << 8; } }
        public byte B { get { return (byte)(PackedValue >> 16); } set { PackedValue = (PackedValue & 0xFF00FFFF) | (uint)value << 16; } }
        public byte A { get { return (byte)(PackedValue >> 24); } set { PackedValue = (PackedValue & 0x00FFFFFF) | (uint)value << 24; } }

        public Vector4 ToVector4() { return new Vector4(R / 255f, G / 255f, B / 255f, A / 255f); }

        public static Color Lerp(Color value1, Color value2, float amount)
        {
            int t = (int)Math.Round(MathHelper.Clamp(amount, 0f, 1f) * 65536f);
            return new Color(value1.R + ((value2.R - value1.R) * t >> 16), value1.G + ((value2.G - value1.G) * t >> 16),
                value1.B + ((value2.B - value1.B) * t >> 16), value1.A + ((value2.A - value1.A) * t >> 16));
        }
        public static Color operator *(Color value, float scale)
        {
            return new Color((int)(value.R * scale), (int)(value.G * scale), (int)(value.B * scale), (int)(value.A * scale));
        }
        public override string ToString() { return "{R:" + R + " G:" + G + " B:" + B + " A:" + A + "}"; }

        public static Color White { get { return new Color(255, 255, 255, 255); } }
        public static Color Black { get { return new Color(0, 0, 0, 255); } }
        public static Color Gray { get { return new Color(128, 128, 128, 255); } }
    }
}
