public sealed class Reference {
    public string Name; public int Value;
    /// <summary>
    /// Stores both arguments unchecked, so a null name is kept as is.
    /// </summary>
    public Reference(string name, int value) { Name = name; Value = value; }
}
