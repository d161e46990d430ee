/// <summary>
/// Pairs a string key with an integer offset, both set once by the constructor.
/// </summary>
public sealed class Reference {
    public string Key; public int Offset;
    public Reference(string name, int value) { Key = name; Offset = value; }
}
