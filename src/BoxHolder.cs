/// <summary>
/// Holds one public, mutable DoubleVector3 field and has no behavior.
/// </summary>
public sealed class BoxHolder
{
    public DoubleVector3 Box;

    public BoxHolder()
    {
    }
}
