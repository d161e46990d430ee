/// <summary>
/// Holds six byte weights, each limited to 0 through 255.
/// </summary>
public struct Weights
{
    public byte Weight0;
    public byte Weight1;
    public byte Weight2;
    public byte Weight3;
    public byte Weight4;
    public byte Weight5;
}
