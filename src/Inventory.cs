/// <summary>
/// Holds two integers and a MeshVertex array; nothing here links or checks them.
/// </summary>
public sealed class Inventory
{
	public int Used;

	public int Capacity;

	public MeshVertex[] Slots;
}
