/// <summary>
/// The 33×33 per-column height and biome cells of one chunk column; cell 32 is the shared far edge.
/// Owner holds the chunk X and Z (in Y).
/// </summary>
public sealed class CellGrid
{
    public Point2 Owner;
    private TuningParameters[] cells = new TuningParameters[33 * 33];

    public CellGrid(Point2 owner)
    {
        this.Owner = owner;
        for (int i = 0; i < this.cells.Length; i++)
        {
            this.cells[i] = new TuningParameters();
        }
    }

    public TuningParameters CellAt(int x, int z)
    {
        return this.cells[z * 33 + x];
    }
}
