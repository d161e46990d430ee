/// <summary>
/// Element type of Bundle.Chunks; nothing reads or writes its contents.
/// </summary>
public sealed class Chunk3
{
}
