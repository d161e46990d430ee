public sealed class Occupancy
{
	public byte Tag;

	public int Value;
}
public sealed class GridCell3
{
	public int Position;

	public int Length;

	public bool IsActive;

	/// <summary>
	/// Null until assigned, since nothing here creates an Occupancy.
	/// </summary>
	public Occupancy Entry;
}
public sealed class Counter
{
	public int Total;
}
