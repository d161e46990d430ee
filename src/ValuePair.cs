/// <summary>
/// Mutable pair of an integer index and a float weight.
/// </summary>
public sealed class ValuePair
{
    public int Index;
    public float Weight;

    public ValuePair(int index, float weight)
    {
        this.Index = index;
        this.Weight = weight;
    }
}
