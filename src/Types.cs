/*
 * Value types for grid positions and RGB colors. A BlockPosition is built from a ChunkCoord scaled
 * by 32 plus a signed byte offset, and moved with IntVector3 or SByteVector deltas. Colors are
 * computed as FloatColor, with channels scaled from bytes into 0..1 and accumulated or weighted
 * there. They are then stored as ByteColor by scaling back by 255 and adding 0.5 before
 * truncation, so values round to the nearest byte. ChunkSection is a container whose cell objects
 * are all allocated up front.
 */
using System;

public struct ChunkCoord
{
    public int X;
    public int Y;
    public int Z;

    public ChunkCoord(int x, int y, int z)
    {
        this.X = x;
        this.Y = y;
        this.Z = z;
    }
    /// <summary>
    /// Zero and Empty hold the same coordinates, so they compare equal under Equals.
    /// </summary>
    public static ChunkCoord Zero = new ChunkCoord(0, 0, 0);
    public static ChunkCoord Empty = new ChunkCoord(0, 0, 0);

    /// <summary>
    /// Adds the vector component-wise, moving by whole chunk units rather than blocks.
    /// </summary>
    public static ChunkCoord operator +(ChunkCoord a, IntVector3 b)
    {
        ChunkCoord c;
        c.X = a.X + b.X;
        c.Y = a.Y + b.Y;
        c.Z = a.Z + b.Z;
        return c;
    }

    /// <summary>
    /// XOR of the three components, so coordinates that are equal under Equals always hash alike;
    /// permuted coordinates such as (1,2,3) and (3,2,1) share a hash as well.
    /// </summary>
    public override int GetHashCode()
    {
        return X ^ Y ^ Z;
    }

    public override bool Equals(object a)
    {
        return this.X == ((ChunkCoord)a).X && this.Y == ((ChunkCoord)a).Y && this.Z == ((ChunkCoord)a).Z;
    }

    public override string ToString()
    {
        return X + ", " + Y + ", " + Z;
    }
}

/// <summary>
/// Holds 6 Faces and 132 Cells, and every entry is filled by the constructor. Callers can therefore
/// read any index in range without a null check.
/// </summary>
public sealed class ChunkSection
{
    public int Depth;
    public int Revision;
    public GridCell3[] Faces = new GridCell3[6];
    public GridCell3[] Cells = new GridCell3[132];

    public ChunkSection(int depth)
    {
        this.Depth = depth;
        for (int i = 0; i < 6; i++)
        {
            Faces[i] = new GridCell3();
        }
        for (int i = 0; i < Cells.Length; i++)
        {
            Cells[i] = new GridCell3();
        }
    }
}

public struct FloatColor
{
    public float R;
    public float G;
    public float B;

    /// <summary>
    /// Sets all three channels to the same value, giving a gray or a uniform scale factor.
    /// </summary>
    public FloatColor(float scalar)
    {
        R = scalar;
        G = scalar;
        B = scalar;
    }

    /// <summary>
    /// Maps each byte from 0..255 to 0..1; for example 128 becomes about 0.502.
    /// </summary>
    public FloatColor(ByteColor src)
    {
        R = (float)src.R / 255f;
        G = (float)src.G / 255f;
        B = (float)src.B / 255f;
    }

    public FloatColor(float r, float g, float b)
    {
        this.R = r;
        this.G = g;
        this.B = b;
    }

    public static FloatColor operator -(FloatColor a, float b)
    {
        return new FloatColor(a.R - b, a.G - b, a.B - b);
    }

    public static FloatColor operator /(FloatColor a, float b)
    {
        return new FloatColor(a.R / b, a.G / b, a.B / b);
    }

    public static FloatColor operator +(FloatColor a, FloatColor b)
    {
        return new FloatColor(a.R + b.R, a.G + b.G, a.B + b.B);
    }

    public static FloatColor operator *(FloatColor a, float b)
    {
        return new FloatColor(a.R * b, a.G * b, a.B * b);
    }

    public static FloatColor operator +(FloatColor a, float b)
    {
        return new FloatColor(a.R + b, a.G + b, a.B + b);
    }

    /// <summary>
    /// Accumulates a weighted byte color into this one. Paired with Divide, it forms a weighted
    /// average before conversion back with ByteColor.SetFromFloatColor.
    /// </summary>
    internal void AddScaledByteColor(ByteColor src, float weight)
    {
        this.R += (float)src.R / 255f * weight;
        this.G += (float)src.G / 255f * weight;
        this.B += (float)src.B / 255f * weight;
    }

    internal void SetFromByteColor(ByteColor src)
    {
        this.R = (float)src.R / 255f;
        this.G = (float)src.G / 255f;
        this.B = (float)src.B / 255f;
    }

    internal void AddByteColor(ByteColor src)
    {
        this.R += (float)src.R / 255f;
        this.G += (float)src.G / 255f;
        this.B += (float)src.B / 255f;
    }

    internal void Multiply(float src)
    {
        this.R *= src;
        this.G *= src;
        this.B *= src;
    }

    internal void Divide(float src)
    {
        this.R /= src;
        this.G /= src;
        this.B /= src;
    }

    /// <summary>
    /// Caps channels only at 1; values below 0 are left as they are.
    /// </summary>
    internal void Clamp()
    {
        if (R > 1f) R = 1f;
        if (G > 1f) G = 1f;
        if (B > 1f) B = 1f;
    }
}

public struct ByteColor
{

    public byte R;
    public byte G;
    public byte B;

    public void SetRgb(byte r, byte g, byte b)
    {
        this.R = r;
        this.G = g;
        this.B = b;
    }

    public void SetGray(byte color)
    {
        this.R = color;
        this.G = color;
        this.B = color;
    }

    /// <summary>
    /// Writes one gray value to all channels. The +0.5 rounds before the cast truncates: 0.5 gives
    /// 127.5 + 0.5 = 128.
    /// </summary>
    public void SetFromFloat(float scalar)
    {
        this.R = (byte)((scalar * 255) + 0.5f);
        this.G = (byte)((scalar * 255) + 0.5f);
        this.B = (byte)((scalar * 255) + 0.5f);
    }

    /// <summary>
    /// Taken by ref so the FloatColor struct is read in place rather than copied.
    /// </summary>
    public void SetFromFloatColor(ref FloatColor src)
    {
        this.R = (byte)((src.R * 255) + 0.5f);
        this.G = (byte)((src.G * 255) + 0.5f);
        this.B = (byte)((src.B * 255) + 0.5f);
    }

    /// <summary>
    /// Sums four colors and divides by weight, which the caller sets, usually the number of
    /// contributors. For example, channels 1, 1, 0 and 0 with weight 4 give 0.5, then 0.5 * 255 +
    /// 0.5 = 128.
    /// </summary>
    internal void SetAveraged4(FloatColor src, FloatColor src2, FloatColor src3, FloatColor src4, float weight)
    {
        this.R = (byte)(((src.R + src2.R + src3.R + src4.R) / weight) * 255f + 0.5f);
        this.G = (byte)(((src.G + src2.G + src3.G + src4.G) / weight) * 255f + 0.5f);
        this.B = (byte)(((src.B + src2.B + src3.B + src4.B) / weight) * 255 + 0.5f);
    }

    /// <summary>
    /// Same rounding average as SetAveraged4, over six inputs.
    /// </summary>
    internal void SetAveraged6(FloatColor src, FloatColor src2, FloatColor src3, FloatColor src4, FloatColor src5, FloatColor src6, float weight)
    {
        this.R = (byte)(((src.R + src2.R + src3.R + src4.R + src5.R + src6.R) / weight) * 255 + 0.5f);
        this.G = (byte)(((src.G + src2.G + src3.G + src4.G + src5.G + src6.G) / weight) * 255 + 0.5f);
        this.B = (byte)(((src.B + src2.B + src3.B + src4.B + src5.B + src6.B) / weight) * 255 + 0.5f);
    }

    /// <summary>
    /// Same rounding average as SetAveraged4, over three inputs.
    /// </summary>
    internal void SetAveraged3(FloatColor src, FloatColor src2, FloatColor src3, float weight)
    {
        this.R = (byte)(((src.R + src2.R + src3.R) / weight) * 255 + 0.5f);
        this.G = (byte)(((src.G + src2.G + src3.G) / weight) * 255 + 0.5f);
        this.B = (byte)(((src.B + src2.B + src3.B) / weight) * 255 + 0.5f);
    }

    /// <summary>
    /// Same rounding average as SetAveraged4, over two inputs.
    /// </summary>
    internal void SetAveraged2(FloatColor src, FloatColor src2, float weight)
    {
        this.R = (byte)(((src.R + src2.R) / weight) * 255 + 0.5f);
        this.G = (byte)(((src.G + src2.G) / weight) * 255 + 0.5f);
        this.B = (byte)(((src.B + src2.B) / weight) * 255 + 0.5f);
    }

    /// <summary>
    /// Multiplies this color by src channel by channel in 0..1 space, so the result can only darken
    /// or stay the same. For example, 128 with 255 stays 128, and 128 with 128 gives 0.502 * 0.502
    /// * 255 + 0.5 = 64.75, which truncates to 64.
    /// </summary>
    internal void Blend(ByteColor src)
    {
        float r1 = (float)this.R / 255f;
        float g1 = (float)this.G / 255f;
        float b1 = (float)this.B / 255f;
        float r2 = (float)src.R / 255f;
        float g2 = (float)src.G / 255f;
        float b2 = (float)src.B / 255f;
        float r3 = r1 * r2;
        float g3 = g1 * g2;
        float b3 = b1 * b2;
        this.R = (byte)(r3 * 255d + 0.5);
        this.G = (byte)(g3 * 255d + 0.5);
        this.B = (byte)(b3 * 255d + 0.5);
    }
}

public struct IntVector
{
    public int X;
    public int Y;
    public int Z;

    public override string ToString()
    {
        return X + ", " + Y + ", " + Z;
    }
}

public struct Point2
{
    public int X;
    public int Y;

    public Point2(int x, int y)
    {
        this.X = x;
        this.Y = y;
    }

    public override string ToString()
    {
        return X + ", " + Y;
    }
}

public struct BlockPosition
{
    public int X;
    public int Y;
    public int Z;

    public BlockPosition(int x, int y, int z)
    {
        this.X = x;
        this.Y = y;
        this.Z = z;
    }

    /// <summary>
    /// Converts a chunk coordinate plus an in-chunk offset to world block units at 32 blocks per
    /// chunk. For example, chunk (2,0,-1) with offset (5,3,7) gives (69,3,-25).
    /// </summary>
    public BlockPosition(ChunkCoord chunk, SByteVector offset)
    {
        this.X = chunk.X * 32 + offset.X;
        this.Y = chunk.Y * 32 + offset.Y;
        this.Z = chunk.Z * 32 + offset.Z;
    }

    public DoubleVector3 ToVector()
    {
        return new DoubleVector3(X, Y, Z);
    }

    /// <summary>
    /// Euclidean distance. The squared sum is formed in int before the square root, and the result
    /// is narrowed to float.
    /// </summary>
    public float DistanceTo(BlockPosition v)
    {
        int x = v.X - X;
        int y = v.Y - Y;
        int z = v.Z - Z;
        return (float)System.Math.Sqrt(x * x + y * y + z * z);
    }

    public override string ToString()
    {
        return X + ", " + Y + ", " + Z;
    }

    public static BlockPosition operator +(BlockPosition a, IntVector3 b)
    {
        BlockPosition c;
        c.X = a.X + b.X;
        c.Y = a.Y + b.Y;
        c.Z = a.Z + b.Z;
        return c;
    }

    public static BlockPosition operator +(BlockPosition a, SByteVector b)
    {
        BlockPosition c;
        c.X = a.X + b.X;
        c.Y = a.Y + b.Y;
        c.Z = a.Z + b.Z;
        return c;
    }

    public static BlockPosition operator -(BlockPosition a, IntVector3 b)
    {
        BlockPosition c;
        c.X = a.X - b.X;
        c.Y = a.Y - b.Y;
        c.Z = a.Z - b.Z;
        return c;
    }

    /// <summary>
    /// Returns the delta from b to a, so b + (a - b) with the IntVector3 operator gives back a.
    /// </summary>
    public static IntVector3 operator -(BlockPosition a, BlockPosition b)
    {
        IntVector3 c;
        c.X = a.X - b.X;
        c.Y = a.Y - b.Y;
        c.Z = a.Z - b.Z;
        return c;
    }
}
