/*
 * A two-component float vector with subtraction, negation and length; each operator returns a new
 * value.
 */
using System;

public struct SingleVector2
{
    public float X;
    public float Y;
    public SingleVector2(float x, float y)
    {
        this.X = x;
        this.Y = y;
    }
    public static SingleVector2 operator -(SingleVector2 a, SingleVector2 b)
    {
        return new SingleVector2(a.X - b.X, a.Y - b.Y);
    }
    public static SingleVector2 operator -(SingleVector2 a)
    {
        return new SingleVector2(-a.X, -a.Y);
    }
    /// <summary>
    /// Find the magnitude of this vector.
    /// </summary>
    public float Length()
    {
        // X*X + Y*Y is computed in float, widened to double for Math.Sqrt and narrowed back. For
        // example, (3, 4) gives 5.
        return (float)Math.Sqrt(X * X + Y * Y);
    }
}
