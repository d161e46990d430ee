/// <summary>
/// Exposes a single static VertexBufferPool field that all code shares and this class never
/// assigns.
/// </summary>
public sealed class GameServices
{
    public static VertexBufferPool BufferPool;

    public GameServices()
    {
    }
}
