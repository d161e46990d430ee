/// <summary>
/// Triangle sets of the mesh-built shapes (device bodies, connectors, oriented tiles), by shape id.
/// The project's sources hold no data for any set, so every id gives an empty set.
/// </summary>
public static class MeshCache
{
    static readonly CellFace[] Empty = new CellFace[0];

    public static CellFace[] GetTriangles(int shape)
    {
        return Empty;
    }
}
