using Microsoft.Xna.Framework.Graphics;

//
// Identifies a block of memory from the pipe.
public struct BufferSlot
{
    /// <summary>
    /// The bucket index that Return uses to put this slot back.
    /// </summary>
    public int Level;
    
    public int BufferIndex;
    public int RequestedSize;
    /// <summary>
    /// Looks up the buffer through the global GameServices pipe rather than the pool that rented
    /// it.
    /// </summary>
    public VertexBuffer GetBuffer()
    {
        return GameServices.BufferPool.Buffers[BufferIndex];
    }
}
