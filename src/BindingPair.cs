/// <summary>
/// Holds a target block position and two integer vectors; the constructor takes the second vector
/// before the first.
/// </summary>
public sealed class BindingPair
{
    public BlockPosition Target;
    public IntVector3 First;
    public IntVector3 Second;

    public BindingPair(BlockPosition target, IntVector3 second, IntVector3 first)
    {
        Second = second;
        First = first;
        Target = target;
    }
}
