/// <summary>
/// Source starts null and X, Y, Z start at zero until set.
/// </summary>
public sealed class CellData2
{
	public ObjectState Source;

	public float X;

	public float Y;

	public float Z;
}
