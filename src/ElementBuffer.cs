public sealed class ElementBuffer
{
    /// <summary>
    /// Pairs a FloatTriple array with an integer count that nothing here ties to the array length.
    /// </summary>
    public FloatTriple[] Elements;
    public int ElementCount;

    public ElementBuffer()
    {
    }
}
