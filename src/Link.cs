/*
 * Data holder pairing a source column with a signed-byte target, a layer and a priority.
 */
using Microsoft.Xna.Framework;

public sealed class Link
{
	public ChunkColumn Source;

	public SByteVector Target;

	public byte Layer;

	public byte Priority;

	/// <summary>
	/// Priority comes before layer here.
	/// </summary>
	public Link(ChunkColumn source, SByteVector target, byte priority, byte layer)
	{
		this.Source = source;
		this.Target = target;
		this.Layer = layer;
		this.Priority = priority;
	}
}
