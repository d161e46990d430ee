using System.Collections.Generic;
using System.IO;

/// <summary>
/// A multi-block object placed in a column: its two states are the model's side variants, and it
/// is stored with those boxes so a save does not depend on the loaded models.
/// </summary>
public sealed class Blueprint
{
    public IntVector3 Origin;
    public SByteVector Offset;
    public IntVector3 Pivot;
    public IntVector3 Anchor;
    public IntVector3 Extent;
    public int Flags;
    public ChunkData[] Parts = new ChunkData[2];

    public Blueprint()
    {
    }

    /// <summary>
    /// Offset is the corner cell inside the column, origin the footprint, extent the anchor cell
    /// from that corner, pivot the facing and anchor the object's X axis in the world.
    /// </summary>
    public Blueprint(ChunkData template, SByteVector offset, IntVector3 origin, IntVector3 extent, IntVector3 pivot, IntVector3 anchor)
    {
        this.Parts = template.Variants;
        this.Offset = offset;
        this.Origin = origin;
        this.Extent = extent;
        this.Pivot = pivot;
        this.Anchor = anchor;
    }

    /// <summary>
    /// Reads one record of the given byte length from the raw stream, so nothing past it is consumed.
    /// </summary>
    public void LoadParts(Stream stream, int length)
    {
        byte[] data = new byte[length];
        int read = 0;
        while (read < length)
        {
            read += stream.Read(data, read, length - read);
        }
        this.Load(new BinaryReader(new MemoryStream(data)));
    }

    public void Load(BinaryReader reader)
    {
        this.Offset = new SByteVector(reader.ReadSByte(), reader.ReadSByte(), reader.ReadSByte());
        this.Origin = Blueprint.ReadVector(reader);
        this.Extent = Blueprint.ReadVector(reader);
        this.Pivot = Blueprint.ReadVector(reader);
        this.Anchor = Blueprint.ReadVector(reader);
        this.Flags = reader.ReadInt32();
        for (int i = 0; i < this.Parts.Length; i++)
        {
            this.Parts[i] = null;
            int count = reader.ReadInt32();
            if (count < 0)
            {
                continue;
            }
            ChunkData part = new ChunkData();
            for (int j = 0; j < count; j++)
            {
                BlockEntry2 box = new BlockEntry2();
                box.Extent = new SByteVector(reader.ReadSByte(), reader.ReadSByte(), reader.ReadSByte());
                box.Layer = reader.ReadByte();
                box.Group = reader.ReadByte();
                box.Mask = reader.ReadByte();
                part.Boxes.AddLast(box);
            }
            this.Parts[i] = part;
        }
    }

    /// <summary>
    /// A missing part is written as count -1.
    /// </summary>
    public void Save(BinaryWriter writer)
    {
        writer.Write(this.Offset.X);
        writer.Write(this.Offset.Y);
        writer.Write(this.Offset.Z);
        Blueprint.WriteVector(writer, this.Origin);
        Blueprint.WriteVector(writer, this.Extent);
        Blueprint.WriteVector(writer, this.Pivot);
        Blueprint.WriteVector(writer, this.Anchor);
        writer.Write(this.Flags);
        for (int i = 0; i < 2; i++)
        {
            ChunkData part = this.Parts[i];
            if (part == null)
            {
                writer.Write(-1);
                continue;
            }
            writer.Write(part.Boxes.Count);
            foreach (BlockEntry2 box in part.Boxes)
            {
                writer.Write(box.Extent.X);
                writer.Write(box.Extent.Y);
                writer.Write(box.Extent.Z);
                writer.Write(box.Layer);
                writer.Write(box.Group);
                writer.Write(box.Mask);
            }
        }
    }

    static IntVector3 ReadVector(BinaryReader reader)
    {
        return new IntVector3(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
    }

    static void WriteVector(BinaryWriter writer, IntVector3 value)
    {
        writer.Write(value.X);
        writer.Write(value.Y);
        writer.Write(value.Z);
    }
}
