/// <summary>
/// Stores an index and four bytes given at construction, plus three integer positions and two
/// arrays. Parts is created with eight default entries, and Details is left null.
/// </summary>
public sealed class Chunk
{
    public int Index;
    public byte FirstByte;
    public byte SecondByte;
    public byte ThirdByte;
    public byte FourthByte;

    public BlendLayout[] Parts;
    public Triangle[] Details;
    public IntVector3 PositionA;
    public IntVector3 PositionB;
    public IntVector3 PositionC;
    public Chunk(byte firstByte, byte secondByte,byte thirdByte,byte fourthByte, int index)
    {
        this.Index = index;
        this.FirstByte = firstByte;
        this.SecondByte = secondByte;
        this.FourthByte = fourthByte;
        this.ThirdByte = thirdByte;
        this.Parts = new BlendLayout[8];
    }
}
