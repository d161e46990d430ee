/// <summary>
/// Pairs a chunk column with the cell grid that belongs to it.
/// </summary>
public sealed class Job {
    public ChunkColumn Column;
    public CellGrid Grid;

    /// <summary>
    /// Leaves Column and Grid null; callers must assign both before use.
    /// </summary>
    public Job() {
    }
}
