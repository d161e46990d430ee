/// <summary>
/// One box's extent, layer, group and mask; Clone copies all four into a new entry.
/// </summary>
public sealed class BlockEntry2
{
	public SByteVector Extent;

	public byte Layer;

	public byte Group;

	public byte Mask;

	public BlockEntry2 Clone ()
	{
		return new BlockEntry2 {
			Extent = this.Extent,
			Layer = this.Layer,
			Group = this.Group,
			Mask = this.Mask
		};
	}
}
