/// <summary>
/// Pairs a chunk column with the cell grid that belongs to it.
/// </summary>
public sealed class Job {
    public ChunkColumn First;
    public CellGrid Second;

    /// <summary>
    /// Leaves First and Second null; callers must assign both before use.
    /// </summary>
    public Job() {
    }
}
