/*
 * An integer 3D vector for grid positions and directions. It has unit-direction constants,
 * component-wise and scalar arithmetic, dot and cross products, and conversion to float and double
 * vectors. The operators build new values, while TransformByRows changes the vector in place.
 */
using System;

public struct IntVector3
{
    public int X;
    public int Y;
    public int Z;
    /// <summary>
    /// The parameter names map eastWest to X, upDown to Y and northSouth to Z.
    /// </summary>
    public IntVector3(int eastWest, int upDown, int northSouth)
    {
        this.X = eastWest;
        this.Y = upDown;
        this.Z = northSouth;
    }
    /// <summary>
    /// These are mutable static fields rather than readonly ones, so assigning to one changes the
    /// shared value for every user.
    /// </summary>
    public static IntVector3 Zero = new IntVector3(0, 0, 0);
    public static IntVector3 Up = new IntVector3(0, 1, 0);
    public static IntVector3 Down = new IntVector3(0, -1, 0);
    public static IntVector3 Left = new IntVector3(-1, 0, 0);
    public static IntVector3 Right = new IntVector3(1, 0, 0);
    public static IntVector3 Forward = new IntVector3(0, 0, 1);
    public static IntVector3 Back = new IntVector3(0, 0, -1);
    public float Length()
    {
        // The sum of squares is computed in int before the cast to double. For example, (3, 4, 0)
        // gives 5.
        return (float)Math.Sqrt((double)(this.X * this.X + this.Y * this.Y + this.Z*this.Z));
    }
    public override string ToString()
    {
        return this.X.ToString() + "," + this.Y.ToString() + "," + this.Z.ToString();
    }
    public int MaxAbsComponent()
    {
        // For example, (-5, 2, 3) gives 5. Math.Abs throws an OverflowException for int.MinValue.
        return Math.Max(Math.Abs(this.X), Math.Max(Math.Abs(this.Y), Math.Abs(this.Z)));
    }
    public int Dot(IntVector3 that)
    {
        return this.X * that.X + this.Y * that.Y + this.Z * that.Z;
    }
    /// <summary>
    /// Reads X, Y and Z from a BlockPosition, so it gives the same result as the IntVector3
    /// overload for equal components.
    /// </summary>
    public int Dot(BlockPosition that)
    {
        return this.X * that.X + this.Y * that.Y + this.Z * that.Z;
    }
    public static IntVector3 operator +(IntVector3 a, IntVector3 b)
    {
        return new IntVector3()
        {
            X = a.X + b.X,
            Y = a.Y + b.Y,
            Z = a.Z + b.Z
        };
    }
    public static IntVector3 operator -(IntVector3 a, IntVector3 b)
    {
        return new IntVector3()
        {
            X = a.X - b.X,
            Y = a.Y - b.Y,
            Z = a.Z - b.Z
        };
    }
    public static IntVector3 Cross(IntVector3 v1, IntVector3 v2)
    {
        // For example, Right crossed with Up gives (0*0-0*1, 0*0-1*0, 1*1-0*0) = (0, 0, 1), which
        // is Forward.
        return new IntVector3(v1.Y * v2.Z - v1.Z * v2.Y, v1.Z * v2.X - v1.X * v2.Z, v1.X * v2.Y - v1.Y * v2.X);
    }
    /// <summary>
    /// Computes X*iEast + Y*iUp + Z*iSouth. For example, with iEast = (0,0,1), iUp = Up and iSouth
    /// = (-1,0,0), the vector (1,0,0) becomes (0,0,1).
    /// </summary>
    public void TransformByRows(IntVector3 iEast, IntVector3 iUp, IntVector3 iSouth)
    {
        // The vector is copied into a first, so all three outputs are computed from the original
        // components rather than from ones already overwritten.
        IntVector3 a = this;
        this.X = iEast.X * a.X + iUp.X * a.Y + iSouth.X * a.Z;
        this.Y = iEast.Y * a.X + iUp.Y * a.Y + iSouth.Y * a.Z;
        this.Z = iEast.Z * a.X + iUp.Z * a.Y + iSouth.Z * a.Z;
    }
    /// <summary>
    /// Subtracts the scalar from every component, so (1,2,3) - 1 gives (0,1,2).
    /// </summary>
    public static IntVector3 operator -(IntVector3 a, int b)
    {
        return new IntVector3()
        {
            X = a.X - b,
            Y = a.Y - b,
            Z = a.Z - b
        };
    }
    public static IntVector3 operator +(IntVector3 a, int b)
    {
        return new IntVector3()
        {
            X = a.X + b,
            Y = a.Y + b,
            Z = a.Z + b
        };
    }
    public IntVector3 Abs()
    {
        // The casts do not change the value. Math.Abs throws an OverflowException for
        // int.MinValue.
        return new IntVector3((int)Math.Abs(this.X), (int)Math.Abs(this.Y), (int)Math.Abs(this.Z));
    }
    /// <summary>
    /// Multiplies component by component, so (1,2,3) * (4,5,6) gives (4,10,18); this is neither a
    /// dot nor a cross product.
    /// </summary>
    public static IntVector3 operator *(IntVector3 a, IntVector3 b)
    {
        return new IntVector3()
        {
            X = a.X * b.X,
            Y = a.Y * b.Y,
            Z = a.Z * b.Z
        };
    }
    public static IntVector3 operator *(IntVector3 a, int b)
    {
        return new IntVector3()
        {
            X = (int)a.X * b,
            Y = (int)a.Y * b,
            Z = (int)a.Z * b
        };
    }
    /// <summary>
    /// Declared without an access modifier, so it is private. It does not override object.Equals,
    /// and no == operator is defined here.
    /// </summary>
    bool Equals(IntVector3 that)
    {
        return this.X == that.X && this.Y == that.Y && this.Z == that.Z;
    }
    public static IntVector3 operator -(IntVector3 a)
    {
        return new IntVector3(-a.X, -a.Y, -a.Z);
    }
    /// <summary>
    /// Each int becomes a float, and magnitudes above 2^24 can lose precision in that conversion.
    /// </summary>
    public SingleVector3 ToSingleVector()
    {
        return new SingleVector3(X, Y, Z);
    }
    public DoubleVector3 ToDoubleVector()
    {
        return new DoubleVector3(this.X, this.Y, this.Z);
    }

    /// <summary>
    /// For example, (1, -2, 3) gives 2.
    /// </summary>
    internal int SumComponents()
    {
        return this.X + this.Y + this.Z;
    }
}
