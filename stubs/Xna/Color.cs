// Stand-in for XNA 4.0: the packed RGBA Color (computed for real; packed value is ABGR like XNA).
using System;

namespace Microsoft.Xna.Framework
{
    [Serializable]
    public struct Color : IEquatable<Color>
    {
        private uint packedValue;

        public Color(int r, int g, int b) : this(r, g, b, 255) { }
        public Color(int r, int g, int b, int a)
        {
            packedValue = (uint)(Clamp(r) | Clamp(g) << 8 | Clamp(b) << 16 | Clamp(a) << 24);
        }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public Color(float r, float g, float b, float a) : this(ToByte(r), ToByte(g), ToByte(b), ToByte(a)) { }
        public Color(Vector3 vector) : this(vector.X, vector.Y, vector.Z, 1f) { }
        public Color(Vector4 vector) : this(vector.X, vector.Y, vector.Z, vector.W) { }

        private static int Clamp(int v) { return v < 0 ? 0 : v > 255 ? 255 : v; }
        private static int ToByte(float v) { return (int)Math.Round(MathHelper.Clamp(v, 0f, 1f) * 255f); }

        public byte R { get { return (byte)packedValue; } set { packedValue = (packedValue & 0xFFFFFF00) | value; } }
        public byte G { get { return (byte)(packedValue >> 8); } set { packedValue = (packedValue & 0xFFFF00FF) | (uint)value << 8; } }
        public byte B { get { return (byte)(packedValue >> 16); } set { packedValue = (packedValue & 0xFF00FFFF) | (uint)value << 16; } }
        public byte A { get { return (byte)(packedValue >> 24); } set { packedValue = (packedValue & 0x00FFFFFF) | (uint)value << 24; } }
        public uint PackedValue { get { return packedValue; } set { packedValue = value; } }

        public Vector3 ToVector3() { return new Vector3(R / 255f, G / 255f, B / 255f); }
        public Vector4 ToVector4() { return new Vector4(R / 255f, G / 255f, B / 255f, A / 255f); }

        public static Color Lerp(Color value1, Color value2, float amount)
        {
            int t = (int)Math.Round(MathHelper.Clamp(amount, 0f, 1f) * 65536f);
            return new Color(value1.R + ((value2.R - value1.R) * t >> 16), value1.G + ((value2.G - value1.G) * t >> 16),
                value1.B + ((value2.B - value1.B) * t >> 16), value1.A + ((value2.A - value1.A) * t >> 16));
        }
        public static Color FromNonPremultiplied(int r, int g, int b, int a) { return new Color(r * a / 255, g * a / 255, b * a / 255, a); }
        public static Color Multiply(Color value, float scale) { return value * scale; }
        public static Color operator *(Color value, float scale)
        {
            return new Color((int)(value.R * scale), (int)(value.G * scale), (int)(value.B * scale), (int)(value.A * scale));
        }
        public static bool operator ==(Color a, Color b) { return a.packedValue == b.packedValue; }
        public static bool operator !=(Color a, Color b) { return a.packedValue != b.packedValue; }
        public bool Equals(Color other) { return packedValue == other.packedValue; }
        public override bool Equals(object obj) { return obj is Color && Equals((Color)obj); }
        public override int GetHashCode() { return packedValue.GetHashCode(); }
        public override string ToString() { return "{R:" + R + " G:" + G + " B:" + B + " A:" + A + "}"; }

        public static Color Transparent { get { return new Color(0, 0, 0, 0); } }
        public static Color White { get { return new Color(255, 255, 255, 255); } }
        public static Color Black { get { return new Color(0, 0, 0, 255); } }
        public static Color Gray { get { return new Color(128, 128, 128, 255); } }
        public static Color Red { get { return new Color(255, 0, 0, 255); } }
        public static Color Green { get { return new Color(0, 128, 0, 255); } }
        public static Color Blue { get { return new Color(0, 0, 255, 255); } }
        public static Color Yellow { get { return new Color(255, 255, 0, 255); } }
    }
}
