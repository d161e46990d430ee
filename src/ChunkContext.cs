/// <summary>
/// Nothing here sets or checks any field; Column starts null until assigned.
/// </summary>
public sealed class ChunkContext
{
	public ChunkColumn Column;

	public float Distance;

	public float HorizontalDistance;

	public float VerticalDistance;

	public GridCoord GridPosition;
}
