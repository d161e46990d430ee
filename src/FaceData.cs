/*
 * Declares field-only data holders with no behaviour: Bundle pairs a Chunk3 array with a byte
 * array, and FaceData groups a material byte, six VertexChannels values, three more bytes and a
 * uint.
 */
#region Program

public sealed class Bundle
{
    public Chunk3[] Chunks;
    public byte[] Data;
}

public sealed class FaceData
{
    public byte Material;
    public VertexChannels RawLight;
    public VertexChannels BlendedLight;
    public VertexChannels Corner0;
    public VertexChannels Corner1;
    public VertexChannels Corner2;
    public VertexChannels Corner3;
    public byte IsFluidFace;
    public uint Stamp;
    public byte bfx;
    public byte HasLongSkyRay;
}

#endregion
