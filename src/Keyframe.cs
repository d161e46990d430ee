using Microsoft.Xna.Framework;

/// <summary>
/// Time and Position use doubles, while Yaw and Pitch are floats.
/// </summary>
public struct Keyframe
{
    public double Time;
    public DoubleVector3 Position;
    public float Yaw;
    public float Pitch;
}
