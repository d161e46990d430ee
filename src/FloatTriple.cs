/// <summary>
/// Three floats, X, Y and Z, with a constructor that sets each one.
/// </summary>
public struct FloatTriple
{
    public float X;
    public float Y;
    public float Z;
    public FloatTriple(float x, float y, float z)
    {
        this.X = x;
        this.Y = y;
        this.Z = z;
    }
}
