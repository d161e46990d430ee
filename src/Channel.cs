/// <summary>
/// One transform step of a scene node: its kind and its numbers (x y z, or x y z degrees for a rotation).
/// </summary>
public sealed class Channel
{
	public TrackKind Target;

	public double[] Values;

	public Channel(TrackKind target, double[] values)
	{
		Target = target;
		Values = values;
	}
}
