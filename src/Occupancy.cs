public sealed class Occupancy
{
	/// <summary>
	/// Stored as a byte, so only values 0 through 255 fit.
	/// </summary>
	public byte Kind;

	public int Count;
}
public sealed class GridCell3
{
	public int X;

	public int Y;

	public bool IsHovered;

	public Occupancy Stack;
}
public sealed class Counter
{
	public int Total;
}
