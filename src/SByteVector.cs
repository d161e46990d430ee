/// <summary>
/// Small signed grid vector: a block offset inside a chunk, ordered east-west, up-down, north-south.
/// </summary>
public struct SByteVector
{
    public sbyte X;
    public sbyte Y;
    public sbyte Z;
    public SByteVector(sbyte x, sbyte y, sbyte z)
    {
        this.X = x;
        this.Y = y;
        this.Z = z;
    }
    public SByteVector(int x, int y, int z)
    {
        this.X = (sbyte)x;
        this.Y = (sbyte)y;
        this.Z = (sbyte)z;
    }
    /// <summary>
    /// One byte per component, X highest: a key that is distinct for every offset.
    /// </summary>
    public int PackAligned()
    {
        return ((byte)this.X << 16) | ((byte)this.Y << 8) | (byte)this.Z;
    }
    public SingleVector3 ToVector3()
    {
        return new SingleVector3(this.X, this.Y, this.Z);
    }
    public override string ToString()
    {
        return this.X.ToString() + "," + this.Y.ToString() + "," + this.Z.ToString();
    }
    public static SByteVector operator +(SByteVector a, IntVector3 b)
    {
        return new SByteVector()
        {
            X = (sbyte)(a.X + b.X),
            Y = (sbyte)(a.Y + b.Y),
            Z = (sbyte)(a.Z + b.Z)
        };
    }
}
