public sealed class Triangle
{
    /// <summary>
    /// Holds four corner fields; the constructor sets none, so each keeps its default value.
    /// </summary>
    public SingleVector3 Primary;
    public SingleVector3 Secondary;
    public SingleVector3 Tertiary;
    public SingleVector3 Quaternary;

    public Triangle()
    {
    }
}
