/*
 * A two-component double vector with subtraction, negation and Euclidean length; each operator
 * returns a new value.
 */
using System;

public struct DoubleVector2
{
    public double X;
    public double Y;
    public DoubleVector2(double a, double b)
    {
        this.X = a;
        this.Y = b;
    }
    public static DoubleVector2 operator -(DoubleVector2 a, DoubleVector2 b)
    {
        return new DoubleVector2(a.X - b.X, a.Y - b.Y);
    }
    public static DoubleVector2 operator -(DoubleVector2 a)
    {
        return new DoubleVector2(-a.X, -a.Y);
    }
    /// <summary>
    /// Get the length of this vector.
    /// </summary>
    public double Length()
    {
        // For example, (3, 4) gives sqrt(9 + 16) = 5.
        return Math.Sqrt(X * X + Y * Y);
    }
}
