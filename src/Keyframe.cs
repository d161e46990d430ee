using Microsoft.Xna.Framework;

/// <summary>
/// Time and Anchor use doubles, while Width and Height are floats.
/// </summary>
public struct Keyframe
{
    public double Time;
    public DoubleVector3 Anchor;
    public float Width;
    public float Height;
}
