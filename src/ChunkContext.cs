/// <summary>
/// Nothing here sets or checks any field; Owner starts null until assigned.
/// </summary>
public sealed class ChunkContext
{
	public ChunkColumn Owner;

	public float X;

	public float Y;

	public float Z;

	public GridCoord Marker;
}
