/*
 * Loads a block model from an XML file into two block sets, one for solid blocks and one for clear
 * blocks. LoadModel scans the root for the model element, ReadModel reads the name, the version
 * and the two block lists, and ReadBlocks builds each entry through ReadBlock. After reading, both
 * sets widen one shared bounds before either fills its grid, so both grids come out the same size.
 */
using System;
using System.Xml;

/// <summary>
/// A block model read from an XML file
/// </summary>
public sealed class ModelFile
{
    public string Name;
    public string FilePath;
    public string Version;
    public IntVector3 Bounds;
    public BlockSet SolidBlocks = new BlockSet();
    public BlockSet ClearBlocks = new BlockSet();

    /// <summary>
    /// Reads the id, an optional data byte and a comma-separated position from the attributes,
    /// clamps each coordinate into 0..31, and then consumes any child elements so the reader
    /// finishes on this block.
    /// </summary>
    private static void ReadBlock(XmlReader reader, ref BlockEntry block)
    {
        block.Id = Convert.ToByte(reader[StringTable.Get(328279296)]);
        if (reader[StringTable.Get(328279323)] != null)
        {
            block.Data = Convert.ToByte(reader[StringTable.Get(328279323)]);
        }
        // The position attribute needs at least three comma-separated parts, and text outside the
        // sbyte range throws on conversion.
        string[] parts = reader[StringTable.Get(328279237)].Split(',');
        block.Position.X = Convert.ToSByte(parts[0]);
        block.Position.Y = Convert.ToSByte(parts[1]);
        block.Position.Z = Convert.ToSByte(parts[2]);
        // Clamping keeps every coordinate within 0..31; e.g. -2 becomes 0 and 40 becomes 31. This
        // limits the later grid to at most 32 cells per axis.
        if (block.Position.X < 0) { block.Position.X = 0; }
        if (block.Position.Y < 0) { block.Position.Y = 0; }
        if (block.Position.Z < 0) { block.Position.Z = 0; }
        if (block.Position.X >= 32) { block.Position.X = 31; }
        if (block.Position.Y >= 32) { block.Position.Y = 31; }
        if (block.Position.Z >= 32) { block.Position.Z = 31; }
        if (!reader.IsEmptyElement)
        {
            while (reader.Read())
            {
                if (!reader.IsStartElement()) { break; }
                reader.Skip();
            }
        }
    }

    /// <summary>
    /// Reads sibling elements until the enclosing end tag, adds each block element to the set in
    /// file order, and skips every other element.
    /// </summary>
    private static void ReadBlocks(XmlReader reader, BlockSet set)
    {
        while (reader.Read())
        {
            if (!reader.IsStartElement()) { break; }
            if (reader.Name == StringTable.Get(328285046))
            {
                BlockEntry block = default(BlockEntry);
                ReadBlock(reader, ref block);
                set.Entries.AddLast(block);
            }
            else
            {
                reader.Skip();
            }
        }
    }

    private static void ReadModel(XmlReader reader, ModelFile model)
    {
        while (reader.Read())
        {
            if (!reader.IsStartElement()) { break; }
            string elm = reader.Name;
            if (elm == StringTable.Get(328279267))
            {
                model.Name = reader.ReadInnerXml();
            }
            else if (elm == StringTable.Get(328279286))
            {
                model.Version = reader.ReadInnerXml();
            }
            else if (elm == StringTable.Get(328279969))
            {
                ReadBlocks(reader, model.SolidBlocks);
            }
            else if (elm == StringTable.Get(328284935))
            {
                ReadBlocks(reader, model.ClearBlocks);
            }
            else
            {
                reader.Skip();
            }
        }
        // Both sets update the same bounds before either one fills, so the solid and clear grids
        // share one size; e.g. a solid maximum X of 5 and a clear maximum X of 9 give bounds.X 10
        // for both.
        model.SolidBlocks.UpdateBounds(ref model.Bounds);
        model.ClearBlocks.UpdateBounds(ref model.Bounds);
        model.SolidBlocks.FillBlocks(model.Bounds);
        model.ClearBlocks.FillBlocks(model.Bounds);
    }

    public static ModelFile LoadModel(string path)
    {
        System.IO.FileInfo info = new System.IO.FileInfo(path);
        ModelFile model = new ModelFile();
        // Removes the last four characters of the file name, so a name such as house.xml becomes
        // house; a name shorter than four characters throws.
        model.Name = info.Name.Substring(0, info.Name.Length - 4);
        model.FilePath = info.FullName;
        XmlReader reader = XmlReader.Create(path);
        while (reader.Read())
        {
            if (!reader.IsStartElement()) { break; }
            if (reader.Name == StringTable.Get(328284948))
            {
                ReadModel(reader, model);
            }
            else
            {
                reader.Skip();
            }
        }
        return model;
    }
}
