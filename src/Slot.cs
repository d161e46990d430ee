/// <summary>
/// A queued chunk request: the chunk key and an index (TakeReadyUpdates takes index 0 first).
/// </summary>
public sealed class Slot
{
    public ChunkCoord Item;
    public int Index;

    public Slot(ChunkCoord item, int index)
    {
        this.Item = item;
        this.Index = index;
    }
}
