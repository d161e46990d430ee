/// <summary>
/// Pairs a LitVertex array with an integer count that nothing here keeps in sync.
/// </summary>
public sealed class HandlerBuffer
{
    public LitVertex[] Handlers;
    public int HandlerCount;

    public HandlerBuffer()
    {
    }
}
