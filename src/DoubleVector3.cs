using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using SysMat = Microsoft.Xna.Framework;
//
// vec3(double)
//
public struct DoubleVector3
{
    public double X;
    public double Y;
    public double Z;

    public DoubleVector3(double x, double y, double z)
    {
        this.X = x;
        this.Y = y;
        this.Z = z;
    }



    public static DoubleVector3 Zero = new DoubleVector3(0.0, 0.0, 0.0);
    public static DoubleVector3 Down = new DoubleVector3(0.0, -1.0, 0.0);
    public static DoubleVector3 Up = new DoubleVector3(0.0, 1.0, 0.0);
    public static DoubleVector3 Left = new DoubleVector3(-1.0, 0.0, 0.0);
    public static DoubleVector3 Right = new DoubleVector3(1.0, 0.0, 0.0);
    public static DoubleVector3 Forward = new DoubleVector3(0.0, 0.0, 1.0);
    public static DoubleVector3 Back = new DoubleVector3(0.0, 0.0, -1.0);

    /// <summary>
    /// Narrowing to float loses precision at large coordinates.
    /// </summary>
    public SysMat.Vector3 ToVector3()
    {
        return new Vector3((float)this.X, (float)this.Y, (float)this.Z);
    }

    public SingleVector3 ToSingleVector() { return new SingleVector3((float)this.X, (float)this.Y, (float)this.Z); }
    public bool IsZero()
    {
        if (this.X == 0 && this.Y == 0 && this.Z == 0)
            return true;
        return false;
    }
    /// <summary>
    /// W is 1, so the result acts as a point under affine transforms.
    /// </summary>
    public SysMat.Vector4 ToVector4()
    {
        return new SysMat.Vector4((float)this.X, (float)this.Y, (float)this.Z, 1.0f);
    }
    public static DoubleVector3 operator -(DoubleVector3 a)
    {
        return new DoubleVector3(-a.X, -a.Y, -a.Z);
    }
    public static DoubleVector3 operator *(DoubleVector3 a, double b)
    {
        return new DoubleVector3(a.X * b, a.Y * b, a.Z * b);
    }
    public static DoubleVector3 operator +(DoubleVector3 a, double b)
    {
        return new DoubleVector3(a.X + b, a.Y + b, a.Z + b);
    }
    public static DoubleVector3 operator -(DoubleVector3 a, double b)
    {
        return new DoubleVector3(a.X - b, a.Y - b, a.Z - b);
    }
    public static DoubleVector3 operator /(DoubleVector3 a, double b)
    {
        return new DoubleVector3(a.X / b, a.Y / b, a.Z / b);
    }
    public static DoubleVector3 operator *(DoubleVector3 a, DoubleVector3 b)
    {
        return new DoubleVector3(a.X * b.X, a.Y * b.Y, a.Z * b.Z);
    }
    public static DoubleVector3 operator +(DoubleVector3 a, DoubleVector3 b)
    {
        return new DoubleVector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    }
    public static DoubleVector3 operator -(DoubleVector3 a, DoubleVector3 b)
    {
        return new DoubleVector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    }
    /// <summary>
    /// Find the magnitude of this vector.
    /// </summary>
    public double Length()
    {
        return Math.Sqrt(X * X + Y * Y + Z * Z);
    }
    /// <summary>
    /// Scales this vector to have unit length, keeping the same direction.
    /// </summary>
    public void Normalize()
    {
        this = this / this.Length();
    }
    /// <summary>
    /// Divide this vector by a scalar constant. THIS DOES NOT NORMALIZE THE VECTOR
    /// </summary>
    /// <param name="scalar">The constant to divide by</param>
    private void Normalize(double scalar)
    {
        this = this / scalar;
    }
    /// <summary>
    /// Compute the dot product of this vector and the supplied vector.
    /// </summary>
    /// <param name="that">The vector to take the dot product with.</param>
    /// <returns>The dot product of this vector and the supplied vector.</returns>
    public double Dot(DoubleVector3 that)
    {
        return X * that.X + Y * that.Y + Z * that.Z;
    }
    public DoubleVector3 CrossWith(DoubleVector3 that)
    {
        return Cross(this, that);
    }
    /// <summary>
    /// Compute the cross product of this vector with the supplied vector.
    /// </summary>
    /// <param name="v1">The vector being crosses</param>
    /// <param name="v2">The vector which will be crossed with</param>
    /// <returns>The produce of v1 CROSSED AGAINST v2</returns>
    public static DoubleVector3 Cross(DoubleVector3 v1, DoubleVector3 v2)
    {
        return new DoubleVector3(v1.Y * v2.Z - v1.Z * v2.Y, v1.Z * v2.X - v1.X * v2.Z, v1.X * v2.Y - v1.Y * v2.X);
    }
    public void RotateDegrees(double x, double y, double z)
    {
        RotateRadians(x * Math.PI / 180.0, y * Math.PI / 180.0, z * Math.PI / 180.0);
    }
    /// <summary>
    /// Rotates this vector in place about the Z axis, then the X axis, then the Y axis. Angles are given in Radians
    /// </summary>
    public void RotateRadians(double x, double y, double z)
    {
        double xAsinR = Math.Sin(x);
        double xAcosR = Math.Cos(x);

        double yAsinR = Math.Sin(y);
        double yAcosR = Math.Cos(y);

        double zAsinR = Math.Sin(z);
        double zAcosR = Math.Cos(z);
        // Saves the component that gets overwritten first, because the next line needs the old
        // value.
        double vyp = this.X;

        this.X = this.X * zAcosR - this.Y * zAsinR;
        this.Y = vyp * zAsinR + this.Y * zAcosR;

        double vzp = this.Y;

        this.Y = this.Y * xAcosR - this.Z * xAsinR;
        this.Z = vzp * xAsinR + this.Z * xAcosR;

        double vxp = this.Z;

        this.Z = this.Z * yAcosR - this.X * yAsinR;
        this.X = vxp * yAsinR + this.X * yAcosR;
    }
}
