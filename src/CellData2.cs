/// <summary>
/// State starts null and the distances start at zero until set.
/// </summary>
public sealed class CellData2
{
	public ObjectState State;

	public float Distance;

	public float HorizontalDistance;

	public float VerticalDistance;
}
