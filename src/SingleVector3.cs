/*
 * A float 3D vector used alongside IntVector3 and DoubleVector3. It provides many named constant
 * offsets, component-wise and scalar arithmetic, dot and cross products, rotation by three angles,
 * and transforms by three basis vectors. Operators return new values, while Normalize,
 * ClampToUnit, the TransformBy methods and the Rotate methods change the vector in place. On a
 * value returned from a property or indexer, those in-place methods change only a temporary copy.
 */
using System;
using System.Globalization;
using Microsoft.Xna.Framework;
using SysMat = Microsoft.Xna.Framework;

//
// Vector3
//
public struct SingleVector3
{
    public float X;
    public float Y;
    public float Z;
    
    public static float LargeLimit = 1e7f;
    
    // Constants for common vectors
    public static SingleVector3 Zero = new SingleVector3(0, 0, 0);
    
    /// <summary>
    /// Like every vector constant here, these are mutable static fields, so assigning to one
    /// changes the shared value for all users.
    /// </summary>
    public static SingleVector3 Down = new SingleVector3(0,-1,0);
    public static SingleVector3 Up = new SingleVector3(0,1,0);
    
    public static SingleVector3 Left = new SingleVector3(-1,0,0);
    public static SingleVector3 Right = new SingleVector3(1,0,0);
    
    public static SingleVector3 Forward = new SingleVector3(0,0,1);
    public static SingleVector3 Backward = new SingleVector3(0,0,-1);
    
    /// <summary>
    /// YAxisUp has the same value as Up, and Origin further down has the same value as Zero.
    /// </summary>
    public static SingleVector3 YAxisUp = new SingleVector3(0,1,0);
    public static SingleVector3 UpForward = new SingleVector3(0,1,1);
    public static SingleVector3 UpRight = new SingleVector3(1,1,0);
    public static SingleVector3 One = new SingleVector3(1,1,1);

    public static SingleVector3 Origin = new SingleVector3(0,0,0);
    public static SingleVector3 ZAxis = new SingleVector3(0,0,1);
    public static SingleVector3 XAxis = new SingleVector3(1,0,0);
    public static SingleVector3 RightForward = new SingleVector3(1,0,1);

    /// <summary>
    /// The Half constants below mix 0, 0.5 and 1 components, giving half-unit offsets within a unit
    /// cube.
    /// </summary>
    public static SingleVector3 HalfUp = new SingleVector3(0,0.5f,0);
    public static SingleVector3 HalfUpForward = new SingleVector3(0,0.5f,1);
    public static SingleVector3 HalfUpRight = new SingleVector3(1,0.5f,0);
    public static SingleVector3 HalfUpRightForward = new SingleVector3(1,0.5f,1);
    
    public static SingleVector3 HalfForward = new SingleVector3(0,0,0.5f);
    public static SingleVector3 UpHalfForward = new SingleVector3(0,1,0.5f);
    public static SingleVector3 UpRightHalfForward = new SingleVector3(1,1,0.5f);
    public static SingleVector3 RightHalfForward = new SingleVector3(1,0,0.5f);

    public static SingleVector3 HalfRight = new SingleVector3(0.5f,0,0);
    public static SingleVector3 HalfRightUp = new SingleVector3(0.5f,1,0);
    public static SingleVector3 HalfRightUpForward = new SingleVector3(0.5f,1,1);
    public static SingleVector3 HalfRightForward = new SingleVector3(0.5f,0,1);
    
    public SingleVector3(float x, float y, float z)
    {
        this.X = x;
        this.Y = y;
        this.Z = z;
    }
    /// <summary>
    /// Sets all three components to the same value, so new SingleVector3(2) gives (2, 2, 2).
    /// </summary>
    public SingleVector3(float xyz)
    {
        X = xyz;
        Y = xyz;
        Z = xyz;
    }
    public DoubleVector3 ToDoubleVector()
    {
        return new DoubleVector3(this.X, this.Y, this.Z);
    }
    /// <summary>
    /// Computes X*iEast + Y*iUp + Z*iSouth, with each int component converted to float. For
    /// example, with iEast = (0,0,1), iUp = (0,1,0) and iSouth = (-1,0,0), the vector (1, 2, 0)
    /// becomes (0, 2, 1).
    /// </summary>
    public void TransformByIntRows(IntVector3 iEast, IntVector3 iUp, IntVector3 iSouth)
    {
        // The copy in a keeps the original components available while X and Y are being
        // overwritten.
        SingleVector3 a = this;
        this.X = ((float)iEast.X * a.X + iUp.X * a.Y + iSouth.X*a.Z);
        this.Y = ((float)iEast.Y * a.X + iUp.Y * a.Y + iSouth.Y*a.Z);
        this.Z = ((float)iEast.Z * a.X + iUp.Z * a.Y + iSouth.Z*a.Z);
    }
    /// <summary>
    /// Does the same calculation as TransformByIntRows, but with float basis vectors.
    /// </summary>
    public void TransformByRows(SingleVector3 iEast, SingleVector3 iUp, SingleVector3 iSouth)
    {
        SingleVector3 a = this;
        this.X = iEast.X * a.X + iUp.X * a.Y + iSouth.X*a.Z;
        this.Y = iEast.Y * a.X + iUp.Y * a.Y + iSouth.Y*a.Z;
        this.Z = iEast.Z * a.X + iUp.Z * a.Y + iSouth.Z*a.Z;
    }
    /// <summary>
    /// Compares signed values, so (-5, 2, 1) gives 2, while MaxAbsComponent gives 5.
    /// </summary>
    public float MaxComponent()
    {
        return Math.Max(this.X, Math.Max(this.Y, this.Z));
    }
    public float MaxAbsComponent()
    {
        return Math.Max(Math.Abs(this.X), Math.Max(Math.Abs(this.Y), Math.Abs(this.Z)));
    }
    public bool IsZero()
    {
        // This is an exact comparison, so a tiny nonzero component such as 1e-9 makes the result
        // false.
        if (this.X == 0 && this.Y == 0 && this.Z == 0)
            return true;
        return false;
    }
    public SysMat.Vector4 ToVector4()
    {
        // W is always 1, which marks the vector as a point that a 4x4 matrix translation will
        // affect.
        return new SysMat.Vector4(this.X, this.Y, this.Z, 1.0f);
    }
    /// <summary>
    /// Only upper bounds are enforced: (2, -3, 0.5) becomes (1, -3, 0.5), and negative values are
    /// left unchanged.
    /// </summary>
    public void ClampToUnit()
    {
        if (X > 1.0f)
            X = 1.0f;
        if (Y > 1.0f)
            Y = 1.0f;
        if (Z > 1.0f)
            Z = 1.0f;
    }
    public override string ToString()
    {
        // The invariant culture keeps the decimal separator a dot, so the commas only separate
        // components. For example, (1, 0.5, -2) gives "1.000,0.500,-2.000".
        return this.X.ToString("0.000",CultureInfo.InvariantCulture) + "," + this.Y.ToString("0.000",CultureInfo.InvariantCulture) + "," + this.Z.ToString("0.000",CultureInfo.InvariantCulture);
    }
    public static SingleVector3 operator *(SingleVector3 a, float b)
    {
        return new SingleVector3(a.X * b, a.Y * b, a.Z * b);
    }
    public static SingleVector3 operator +(SingleVector3 a, float b)
    {
        return new SingleVector3(a.X + b, a.Y + b, a.Z + b);
    }
    public static SingleVector3 operator -(SingleVector3 a, float b)
    {
        return new SingleVector3(a.X - b, a.Y - b, a.Z - b);
    }
    public static SingleVector3 operator /(SingleVector3 a, float b)
    {
        return new SingleVector3(a.X / b, a.Y / b, a.Z / b);
    }
    /// <summary>
    /// Multiplies component by component, not as a dot or cross product.
    /// </summary>
    public static SingleVector3 operator *(SingleVector3 a, SingleVector3 b)
    {
        return new SingleVector3(a.X * b.X, a.Y * b.Y, a.Z * b.Z);
    }
    public static SingleVector3 operator +(SingleVector3 a, SingleVector3 b)
    {
        return new SingleVector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    }
    public static SingleVector3 operator -(SingleVector3 a, SingleVector3 b)
    {
        return new SingleVector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    }
    public static SingleVector3 operator -(SingleVector3 a)
    {
        return new SingleVector3(-a.X, -a.Y, -a.Z);
    }
    /// <summary>
    /// Find the magnitude of this vector.
    /// </summary>
    public float Length()
    {
        return (float)Math.Sqrt(X * X + Y * Y + Z * Z);
    }
    /// <summary>
    /// Scales this vector to have unit length, keeping the same direction.
    /// </summary>
    public void Normalize()
    {
        // A zero vector has length 0, so each component becomes 0/0, which is NaN. For example,
        // (3, 0, 4) becomes (0.6, 0, 0.8).
        this = this / this.Length();
    }
    /// <summary>
    /// Divide this vector by a scalar constant. THIS DOES NOT NORMALIZE THE VECTOR
    /// </summary>
    /// <param name="scalar">The constant to divide by</param>
    private void Normalize(float scalar)
    {
        this = this / scalar;
    }
    /// <summary>
    /// Compute the dot product of this vector and the supplied vector.
    /// </summary>
    /// <param name="that">The vector to take the dot product with.</param>
    /// <returns>The dot product of this vector and the supplied vector.</returns>
    public float Dot(SingleVector3 that)
    {
        // For example, (1,2,3) dot (4,5,6) gives 4 + 10 + 18 = 32.
        return X * that.X + Y * that.Y + Z * that.Z;
    }
    public SingleVector3 CrossWith(SingleVector3 that)
    {
        return Cross(this, that);
    }
    /// <summary>
    /// Compute the cross product of this vector with the supplied vector.
    /// </summary>
    /// <param name="v1">The vector being crosses</param>
    /// <param name="v2">The vector which will be crossed with</param>
    /// <returns>The produce of v1 CROSSED AGAINST v2</returns>
    public static SingleVector3 Cross(SingleVector3 v1, SingleVector3 v2)
    {
        // For example, Right crossed with Up gives (0, 0, 1), which equals Forward.
        return new SingleVector3(v1.Y * v2.Z - v1.Z * v2.Y, v1.Z * v2.X - v1.X * v2.Z, v1.X * v2.Y - v1.Y * v2.X);
    }
    public void RotateDegrees(float x, float y, float z)
    {
        // Converts each angle to radians, so 90 becomes about 1.5708, and passes all three to
        // RotateRadians.
        RotateRadians(x * (float)Math.PI / 180.0f, y * (float)Math.PI / 180.0f, z * (float)Math.PI / 180.0f);
    }
    /// <summary>
    /// Rotates this vector in place about the Z axis, then the X axis, then the Y axis. Angles are given in Radians
    /// </summary>
    public void RotateRadians(float x, float y, float z)
    {
        float xAsinR = (float)Math.Sin(x);
        float xAcosR = (float)Math.Cos(x);

        float yAsinR = (float)Math.Sin(y);
        float yAcosR = (float)Math.Cos(y);

        float zAsinR = (float)Math.Sin(z);
        float zAcosR = (float)Math.Cos(z);
        // vyp keeps the X value from before the Z-axis step, because X is overwritten before Y
        // uses it. For example, (1,0,0) rotated by z = 90 degrees becomes (0,1,0).
        float vyp = this.X;

        this.X = this.X * zAcosR - this.Y * zAsinR;
        this.Y = vyp * zAsinR + this.Y * zAcosR;

        // Keeps Y from after the Z-axis step, so the X-axis step rotates the Y-Z pair using
        // consistent inputs.
        float vzp = this.Y;

        this.Y = this.Y * xAcosR - this.Z * xAsinR;
        this.Z = vzp * xAsinR + this.Z * xAcosR;

        // Keeps Z from after the X-axis step; the Y-axis step then rotates Z and X, using this
        // value to compute the new X.
        float vxp = this.Z;

        this.Z = this.Z * yAcosR - this.X * yAsinR;
        this.X = vxp * yAsinR + this.X * yAcosR;
    }
}
