/// <summary>
/// Holds a kind, a level and a label; Timeout starts at -1, and the constructor leaves it there.
/// </summary>
public sealed class ItemSlot
{
    public byte Kind;
    public byte Level;
    public string Label;
    public double Timeout = -1;
    public ItemSlot(byte kind, byte level, string label)
    {
        this.Level = level;
        this.Kind = kind;
        this.Label = label;
    }
}
