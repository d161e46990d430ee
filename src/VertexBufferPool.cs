/*
 * Hands out GPU vertex buffers in power-of-two sizes and recycles them. Allocate rounds the
 * request up to a size level, then reuses a free buffer index of that level or creates a new
 * buffer. Release pushes the index back onto its level's stack. Index 0 is a null placeholder, so
 * a zeroed BufferSlot names no buffer.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
//
// An efficient VBO allocator.
// Buffers are sized in powers of two, with 1/2 unusable worst case.
public sealed class VertexBufferPool
{
    private GraphicsDevice device;
    private VertexDeclaration vertexDeclaration;
    /// <summary>
    /// One stack of free buffer indices per level, from 0 to 31.
    /// </summary>
    public Stack<int>[] FreeSlots = new Stack<int>[32];
    public List<VertexBuffer> Buffers = new List<VertexBuffer>();

    public int TotalCapacity = 0;
    public int NextIndex = 1; // start at 1 for 0 null refrence
    public VertexBufferPool(GraphicsDevice device,VertexDeclaration vertexDeclaration)
    {
        this.device = device;
        this.vertexDeclaration = vertexDeclaration;
        for(int i =0;i<32;i++)
        {
            FreeSlots[i] = new Stack<int>();
        }
        // Adds the null at Buffers[0], so each new buffer's list index equals the NextIndex it
        // receives.
        Reserve();
    }
    public BufferSlot Allocate(int length)
    {
        uint level = 0;
        // Capacity at a level is (1 << level) >> 1, giving 0, 1, 2, 4, 8 and so on. For example,
        // length 5 passes levels 0 through 3 and stops at level 4, whose size is 8.
        while (length > (1 << ((int)level) >> 1))
            level++;
        int finalLength = (1 << ((int)level)) >> 1;

        BufferSlot reusedSlot;
        
        // A reused buffer has the full capacity of its level, which is at least the requested
        // length.
        if (FreeSlots[(int)level].Count > 0)
        {
            reusedSlot.BufferIndex = FreeSlots[(int)level].Pop();
        
            reusedSlot.Level = (int)level;
            reusedSlot.RequestedSize = length;
            return reusedSlot;
        }
        else
        {
            
            VertexBuffer vbuffer = new VertexBuffer(device, vertexDeclaration, finalLength,BufferUsage.None);
            // This keeps BufferIndex equal to the list position only if Buffers.Count equals
            // NextIndex before the Add, which holds while Reserve runs only from the constructor.
            Buffers.Add(vbuffer);
            BufferSlot newSlot;
            newSlot.BufferIndex = NextIndex;
            newSlot.Level = (int)level;
            newSlot.RequestedSize = length;
            NextIndex++;
            // Counts only the capacity of newly created buffers; reusing or releasing a buffer
            // leaves this total unchanged.
            TotalCapacity += finalLength;
            return newSlot;
        }
    }
    /// <summary>
    /// Clears the caller's slot so a second Release does nothing.
    /// </summary>
    public void Release(ref BufferSlot slot)
    {
        // Index 0 means the slot holds nothing, so releasing it pushes nothing onto a stack.
        if (slot.BufferIndex > 0)
        {
            FreeSlots[slot.Level].Push(slot.BufferIndex);
        }
        slot.BufferIndex = 0;
        slot.RequestedSize = 0;
        slot.Level = 0;
    }
    public void Reserve()
    {
        Buffers.Add(null);
    }
    internal string GetSummary()
    {
        // NextIndex is one more than the number of buffers created, and the ents value is their
        // summed vertex capacity.
        return "VBO alive:" + NextIndex.ToString() + " ents:" + TotalCapacity.ToString();
    }
}
