/*
 * Holds one chunk's id, cell array, offsets, coordinates and three events that other threads can
 * signal and wait on.
 */
using System.Threading;

public sealed class Chunk2
{
	public int Id;

	public CacheEntry[] Cells;

	public int Pending;

	public float[] Offsets = new float[3];

	public int[] Coordinates = new int[3];

	/// <summary>
	/// Each event starts unsignaled; a Set releases one waiter and then resets itself.
	/// </summary>
	internal AutoResetEvent MeshReady = new AutoResetEvent(initialState: false);

	internal AutoResetEvent LightReady = new AutoResetEvent(initialState: false);

	internal AutoResetEvent SaveDone = new AutoResetEvent(initialState: false);

	public Chunk2(int id)
	{
		this.Id = id;
		Cells = new CacheEntry[35937];
	}
}
