public sealed class Triangle
{
    /// <summary>
    /// Holds four corner fields; the constructor sets none, so each keeps its default value.
    /// </summary>
    public SingleVector3 blz;
    public SingleVector3 bma;
    public SingleVector3 bmb;
    public SingleVector3 bmc;

    public Triangle()
    {
    }
}
