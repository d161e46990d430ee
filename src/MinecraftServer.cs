#region Program

/// <summary>
/// Chunks and Data are set separately; nothing checks one against the other.
/// </summary>
public sealed class Bundle
{
    public Chunk3[] Chunks;
    public byte[] Data;
}

public sealed class FaceData
{
    public byte Kind;
    public VertexChannels Head;
    public VertexChannels Body;
    public VertexChannels Tail;
    public VertexChannels Index;
    public VertexChannels Footer;
    public VertexChannels Trailer;
    public byte Major;
    /// <summary>
    /// Unsigned, so a length is never negative.
    /// </summary>
    public uint Length;
    public byte Minor;
    public byte Patch;
}

#endregion
