/*
 * Parses an XML scene description into a Scene made of groups of face sets with their data tracks,
 * resource registries, a tree of nodes and a unit scale. LoadFromStream finds the root element,
 * and ReadSections sends each library section to its reader, which in turn hands nested elements
 * to smaller readers. Each reader loops until its enclosing end tag and skips any element it does
 * not recognise. Groups, resources and nodes are appended to the scene in document order.
 * BuildVertices runs separately on a loaded group and turns its indexed triangles into a flat
 * vertex array, using the tracks that its face sets reference.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml;

/// <summary>
/// Loads scenes with their geometry, nodes and resources from XML
/// </summary>
public sealed class ModelLoader
{
    #region Public loading
    /// <summary>
    /// Opens the file read-only and disposes the stream once parsing returns or throws.
    /// </summary>
    public static Scene LoadFromFile(string path)
    {
        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
        {
            return LoadFromStream(stream);
        }
    }

    /// <summary>
    /// Only a root element with the expected name is parsed, so a document with a different root
    /// yields an empty Scene.
    /// </summary>
    public static Scene LoadFromStream(Stream stream)
    {
        Scene scene = new Scene();
        XmlReader reader = XmlReader.Create(stream);
        while (reader.Read())
        {
            if (!reader.IsStartElement()) { break; }
            if (reader.Name == StringTable.Get(328279457))
            {
                ReadSections(reader, scene);
            }
            else
            {
                reader.Skip();
            }
        }
        return scene;
    }
    #endregion

    #region BuildVertices
    /// <summary>
    /// Builds position and normal data for every triangle corner of a group
    /// </summary>
    public static FloatOctet[] BuildVertices(Scene scene, Group group)
    {
        // Returns null rather than an empty array when no face set has triangles, which includes
        // groups whose face sets were zeroed because they held non-triangle polygons.
        FloatOctet[] vertices = null;
        int vertexCount = 0;
        foreach (FaceSet faces in group.Entries)
        {
            // The first pass sizes the output at one vertex per triangle corner; e.g. face sets
            // with 4 and 2 triangles give 18 vertices.
            vertexCount += faces.TriangleCount * 3;
        }
        if (vertexCount > 0)
        {
            vertices = new FloatOctet[vertexCount];
            int index = 0;
            foreach (FaceSet faces in group.Entries)
            {
                if (faces.TriangleCount <= 0)
                {
                    continue;
                }
                Track positions = null;
                Track normals = null;
                int normalOffset = 0;
                // The indices interleave one value per input for each corner, so the stride equals
                // the number of inputs; e.g. 12 indices for 2 triangles give a stride of 2, and
                // the loop below steps through each corner's group.
                int stride = faces.Indices.Length / (faces.TriangleCount * 3);
                // Positions come through the override named by the vertex input, and so do normals
                // unless a direct normal input replaces them. Overrides and Tracks are keyed by
                // ids with the leading hash removed.
                if (faces.VertexRef != null)
                {
                    PartLink link = group.Overrides[faces.VertexRef.Key];
                    if (link.PositionRef != null)
                    {
                        positions = group.Tracks[link.PositionRef.Key];
                    }
                    if (link.NormalRef != null)
                    {
                        normals = group.Tracks[link.NormalRef.Key];
                    }
                }
                // A direct normal input replaces any normal taken from the override and supplies
                // where the normal index sits within each corner's group.
                if (faces.NormalRef != null)
                {
                    normals = group.Tracks[faces.NormalRef.Key];
                    normalOffset = faces.NormalRef.Offset;
                }
                // The position is always read from the first index of a corner's group, and the
                // normal from the index at normalOffset; e.g. with stride 2 and offset 1, corner k
                // reads Indices[2k] and Indices[2k+1].
                for (int i = 0; i < faces.Indices.Length; i += stride)
                {
                    int point = faces.Indices[i];
                    // Positions fill Value1 to Value3 and normals fill Value6 to Value8; Value4
                    // and Value5 are not written here.
                    vertices[index].Value1 = (float)positions.GetPoints()[point].X;
                    vertices[index].Value2 = (float)positions.GetPoints()[point].Y;
                    vertices[index].Value3 = (float)positions.GetPoints()[point].Z;
                    point = faces.Indices[i + normalOffset];
                    vertices[index].Value6 = (float)normals.GetPoints()[point].X;
                    vertices[index].Value7 = (float)normals.GetPoints()[point].Y;
                    vertices[index].Value8 = (float)normals.GetPoints()[point].Z;
                    index++;
                }
            }
        }
        return vertices;
    }
    #endregion

    #region Helpers
    /// <summary>
    /// Removes every leading hash, so a reference such as #mesh matches an id that is stored
    /// without it.
    /// </summary>
    private static string TrimHash(string value)
    {
        return value.TrimStart('#');
    }

    /// <summary>
    /// Trims the text, splits it on single spaces and parses each part with the invariant culture.
    /// Repeated inner spaces produce empty parts, and those fail to parse.
    /// </summary>
    private static double[] ConvertToDoubleArray(string value)
    {
        string[] strlst = value.Trim().Split(' ');
        double[] dblarr = new double[strlst.Length];
        for (int i = 0; i < strlst.Length; i++)
        {
            dblarr[i] = Convert.ToDouble(strlst[i], CultureInfo.InvariantCulture);
        }
        return dblarr;
    }

    /// <summary>
    /// Parses with the invariant culture, so a dot is always the decimal separator, and then
    /// narrows the result to float.
    /// </summary>
    private static float ParseFloat(string value)
    {
        return (float)Convert.ToDouble(value, CultureInfo.InvariantCulture);
    }
    #endregion

    #region ReadTrack
    /// <summary>
    /// Creates a track labelled by the element's id attribute with the hash removed, and fills its
    /// times from a child array element. That text is split on single spaces without trimming, so
    /// it must have no padding.
    /// </summary>
    private static Track ReadTrack(XmlReader reader, Scene scene)
    {
        Track track = new Track(TrimHash(reader[StringTable.Get(328279966)]));
        while (reader.Read())
        {
            if (!reader.IsStartElement()) { break; }
            if (reader.Name == StringTable.Get(328279959))
            {
                string[] parts = reader.ReadInnerXml().Split(' ');
                track.Times = new double[parts.Length];
                for (int i = 0; i < parts.Length; i++)
                {
                    track.Times[i] = Convert.ToDouble(parts[i], CultureInfo.InvariantCulture);
                }
            }
            else
            {
                reader.Skip();
            }
        }
        return track;
    }
    #endregion

    #region ReadOverride
    /// <summary>
    /// Registers the link in the group before reading its inputs, so the link exists even when no
    /// input matches; a duplicate id throws from Dictionary.Add.
    /// </summary>
    private static void ReadOverride(XmlReader reader, Scene scene, Group group)
    {
        PartLink link = new PartLink(TrimHash(reader[StringTable.Get(328279966)]));
        group.Overrides.Add(link.Id, link);
        while (reader.Read())
        {
            if (!reader.IsStartElement()) { break; }
            // Only the position and normal semantics are kept, both stored with offset zero; a
            // later input with the same semantic overwrites the earlier one.
            if (reader.Name == StringTable.Get(328279969))
            {
                string semantic = reader[StringTable.Get(328279989)];
                if (semantic == StringTable.Get(328279876))
                {
                    link.PositionRef = new Reference(TrimHash(reader[StringTable.Get(328279912)]), 0);
                }
                else if (semantic == StringTable.Get(328279899))
                {
                    link.NormalRef = new Reference(TrimHash(reader[StringTable.Get(328279912)]), 0);
                }
            }
            else
            {
                reader.Skip();
            }
        }
    }
    #endregion

    #region ReadGroup
    /// <summary>
    /// Appends the group to the scene first, then reads tracks keyed by label, overrides and face
    /// sets. The name comes from the enclosing group set, so every group in one set shares it.
    /// </summary>
    private static void ReadGroup(XmlReader reader, Scene scene, string name)
    {
        Group group = new Group(name);
        scene.Groups.AddLast(group);
        while (reader.Read())
        {
            if (!reader.IsStartElement()) { break; }
            string elm = reader.Name;
            if (elm == StringTable.Get(328279912))
            {
                Track track = ReadTrack(reader, scene);
                // Track labels must be unique within a group, because Add throws on a duplicate.
                group.Tracks.Add(track.Label, track);
            }
            else if (elm == StringTable.Get(328279933))
            {
                ReadOverride(reader, scene, group);
            }
            else if (elm == StringTable.Get(328279820) || elm == StringTable.Get(328279836))
            {
                // Both face element names lead to the same reader, and each one adds its own face
                // set to the group.
                ReadFaces(reader, scene, group);
            }
            else
            {
                reader.Skip();
            }
        }
    }
    #endregion

    #region ReadNode
    /// <summary>
    /// Fills the node recursively. Nested node elements become children, each appended after its
    /// own subtree is read, and the transform, tag and animation channels come from other child
    /// elements.
    /// </summary>
    private static void ReadNode(XmlReader reader, Scene scene, SceneNode node)
    {
        node.Name = TrimHash(reader[StringTable.Get(328279966)]);
        while (reader.Read())
        {
            if (!reader.IsStartElement()) { break; }
            string elm = reader.Name;
            if (elm == StringTable.Get(328279827))
            {
                SceneNode child = new SceneNode();
                ReadNode(reader, scene, child);
                node.Children.AddLast(child);
            }
            else if (elm == StringTable.Get(328279846))
            {
                // The sixteen values are transposed into the matrix: the first four fill M11, M21,
                // M31 and M41, so the values at text positions 3, 7 and 11 land in M41, M42 and
                // M43. Fewer than sixteen parts throws.
                string[] parts = reader.ReadInnerXml().Split(' ');
                node.Transform.M11 = ParseFloat(parts[0]);
                node.Transform.M21 = ParseFloat(parts[1]);
                node.Transform.M31 = ParseFloat(parts[2]);
                node.Transform.M41 = ParseFloat(parts[3]);
                node.Transform.M12 = ParseFloat(parts[4]);
                node.Transform.M22 = ParseFloat(parts[5]);
                node.Transform.M32 = ParseFloat(parts[6]);
                node.Transform.M42 = ParseFloat(parts[7]);
                node.Transform.M13 = ParseFloat(parts[8]);
                node.Transform.M23 = ParseFloat(parts[9]);
                node.Transform.M33 = ParseFloat(parts[10]);
                node.Transform.M43 = ParseFloat(parts[11]);
                node.Transform.M14 = ParseFloat(parts[12]);
                node.Transform.M24 = ParseFloat(parts[13]);
                node.Transform.M34 = ParseFloat(parts[14]);
                node.Transform.M44 = ParseFloat(parts[15]);
            }
            else if (elm == StringTable.Get(328279867))
            {
                // The tag is the referenced id from an attribute, without its leading hash; a
                // later element of this kind overwrites it.
                node.Tag = TrimHash(reader[StringTable.Get(328279796)]);
            }
            else if (elm == StringTable.Get(328279747))
            {
                // Each animation element adds a channel in document order, holding its parsed
                // numbers and a kind that depends on which element it was.
                node.Channels.AddLast(new Channel(TrackKind.Translate, ConvertToDoubleArray(reader.ReadInnerXml())));
            }
            else if (elm == StringTable.Get(328279763))
            {
                node.Channels.AddLast(new Channel(TrackKind.Rotate, ConvertToDoubleArray(reader.ReadInnerXml())));
            }
            else if (elm == StringTable.Get(328279783))
            {
                node.Channels.AddLast(new Channel(TrackKind.Scale, ConvertToDoubleArray(reader.ReadInnerXml())));
            }
            else
            {
                reader.Skip();
            }
        }
    }
    #endregion

    #region ReadFaces
    /// <summary>
    /// Appends the face set before reading it, so the set joins the group even when its data is
    /// later rejected.
    /// </summary>
    private static void ReadFaces(XmlReader reader, Scene scene, Group group)
    {
        bool allTriangles = true;
        FaceSet faces = new FaceSet();
        // A missing count attribute converts to 0, and BuildVertices skips a set whose count is 0.
        faces.TriangleCount = Convert.ToInt32(reader[StringTable.Get(328279694)]);
        group.Entries.AddLast(faces);
        while (reader.Read())
        {
            if (!reader.IsStartElement()) { break; }
            string elm = reader.Name;
            // Any per-polygon vertex count other than 3 marks the set as not made entirely of
            // triangles.
            if (elm == StringTable.Get(328279682))
            {
                foreach (string count in reader.ReadInnerXml().Trim().Split(' '))
                {
                    if (Convert.ToInt32(count) != 3)
                    {
                        allTriangles = false;
                    }
                }
            }
            else if (elm == StringTable.Get(328279969))
            {
                string semantic = reader[StringTable.Get(328279989)];
                if (semantic == StringTable.Get(328279727))
                {
                    // The offset records where this input's index sits within each corner's group
                    // of indices.
                    faces.VertexRef = new Reference(TrimHash(reader[StringTable.Get(328279912)]), Convert.ToInt32(reader[StringTable.Get(328279740)]));
                }
                else if (semantic == StringTable.Get(328279899))
                {
                    faces.NormalRef = new Reference(TrimHash(reader[StringTable.Get(328279912)]), Convert.ToInt32(reader[StringTable.Get(328279740)]));
                }
            }
            else if (elm == StringTable.Get(328279703))
            {
                // Indices are stored only if every polygon count read so far is 3. A count list
                // that comes after the index list does not stop them being stored, but it still
                // zeroes TriangleCount below.
                string data = reader.ReadInnerXml();
                if (allTriangles)
                {
                    string[] parts = data.Split(' ');
                    if (parts.Length > 0)
                    {
                        faces.Indices = new int[parts.Length];
                        for (int i = 0; i < parts.Length; i++)
                        {
                            faces.Indices[i] = Convert.ToInt32(parts[i]);
                        }
                    }
                }
            }
            else
            {
                reader.Skip();
            }
        }
        // Zeroing the count makes BuildVertices skip this set, so polygons that are not triangles
        // contribute no vertices.
        if (!allTriangles)
        {
            faces.TriangleCount = 0;
        }
    }
    #endregion

    #region ReadGroupSet
    /// <summary>
    /// Reads the set's id attribute without removing a hash and passes it to every group the set
    /// contains.
    /// </summary>
    private static void ReadGroupSet(XmlReader reader, Scene scene)
    {
        string name = reader[StringTable.Get(328279966)];
        while (reader.Read())
        {
            if (!reader.IsStartElement()) { break; }
            if (reader.Name == StringTable.Get(328279729))
            {
                ReadGroup(reader, scene, name);
            }
            else
            {
                reader.Skip();
            }
        }
    }
    #endregion

    #region ReadResource
    /// <summary>
    /// Stores the reference targets of the two recognised semantics as the primary and fallback
    /// keys, without their leading hash; a later input with the same semantic overwrites the
    /// earlier one.
    /// </summary>
    private static void ReadResourceKeys(XmlReader reader, Scene scene, ResourceRegistry resource)
    {
        while (reader.Read())
        {
            if (!reader.IsStartElement()) { break; }
            if (reader.Name == StringTable.Get(328279969))
            {
                string semantic = reader[StringTable.Get(328279989)];
                if (semantic == StringTable.Get(328279620))
                {
                    resource.PrimaryKey = TrimHash(reader[StringTable.Get(328279912)]);
                }
                else if (semantic == StringTable.Get(328279640))
                {
                    resource.FallbackKey = TrimHash(reader[StringTable.Get(328279912)]);
                }
            }
            else
            {
                reader.Skip();
            }
        }
    }

    /// <summary>
    /// Adds a registry to the scene's markers and fills it with tracks keyed by label, the two keys
    /// and a tag.
    /// </summary>
    private static void ReadResource(XmlReader reader, Scene scene)
    {
        ResourceRegistry resource = new ResourceRegistry();
        scene.Markers.AddLast(resource);
        while (reader.Read())
        {
            if (!reader.IsStartElement()) { break; }
            string elm = reader.Name;
            if (elm == StringTable.Get(328279912))
            {
                Track track = ReadTrack(reader, scene);
                resource.Entries.Add(track.Label, track);
            }
            else if (elm == StringTable.Get(328279661))
            {
                ReadResourceKeys(reader, scene, resource);
            }
            else if (elm == StringTable.Get(328279651))
            {
                string value = reader[StringTable.Get(328279665)];
                // Keeps only the text before the first slash and removes its leading hash; e.g.
                // #skin/part becomes skin. The attribute is required, because a missing value
                // throws here.
                resource.Tag = TrimHash(value.Split('/')[0]);
            }
            else
            {
                reader.Skip();
            }
        }
    }
    #endregion

    #region ReadNodeList
    /// <summary>
    /// Each node element at this level becomes a root in scene.Nodes, added after its whole subtree
    /// has been read.
    /// </summary>
    private static void ReadNodeList(XmlReader reader, Scene scene)
    {
        while (reader.Read())
        {
            if (!reader.IsStartElement()) { break; }
            if (reader.Name == StringTable.Get(328279827))
            {
                SceneNode node = new SceneNode();
                ReadNode(reader, scene, node);
                scene.Nodes.AddLast(node);
            }
            else
            {
                reader.Skip();
            }
        }
    }
    #endregion

    #region Libraries
    /// <summary>
    /// Descends only into group-set elements and skips all others; the next two library readers
    /// work the same way for their own element.
    /// </summary>
    private static void ReadGroupLibrary(XmlReader reader, Scene scene)
    {
        while (reader.Read())
        {
            if (!reader.IsStartElement()) { break; }
            if (reader.Name == StringTable.Get(328279558))
            {
                ReadGroupSet(reader, scene);
            }
            else
            {
                reader.Skip();
            }
        }
    }

    private static void ReadResourceLibrary(XmlReader reader, Scene scene)
    {
        while (reader.Read())
        {
            if (!reader.IsStartElement()) { break; }
            if (reader.Name == StringTable.Get(328279573))
            {
                ReadResource(reader, scene);
            }
            else
            {
                reader.Skip();
            }
        }
    }

    private static void ReadNodeLibrary(XmlReader reader, Scene scene)
    {
        while (reader.Read())
        {
            if (!reader.IsStartElement()) { break; }
            if (reader.Name == StringTable.Get(328279589))
            {
                ReadNodeList(reader, scene);
            }
            else
            {
                reader.Skip();
            }
        }
    }

    /// <summary>
    /// Only the expected element with the expected attribute changes the scale; without it,
    /// Scene.Scale keeps whatever value it already had.
    /// </summary>
    private static void ReadUnits(XmlReader reader, Scene scene)
    {
        while (reader.Read())
        {
            if (!reader.IsStartElement()) { break; }
            if (reader.Name == StringTable.Get(328279600))
            {
                string value = reader[StringTable.Get(328279499)];
                if (value != null)
                {
                    scene.Scale = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                }
            }
            else
            {
                reader.Skip();
            }
        }
    }

    /// <summary>
    /// Sections may appear in any order and more than once, and every call appends to the same
    /// scene.
    /// </summary>
    private static void ReadSections(XmlReader reader, Scene scene)
    {
        while (reader.Read())
        {
            if (!reader.IsStartElement()) { break; }
            string elm = reader.Name;
            if (elm == StringTable.Get(328279519))
            {
                ReadGroupLibrary(reader, scene);
            }
            else if (elm == StringTable.Get(328279520))
            {
                ReadResourceLibrary(reader, scene);
            }
            else if (elm == StringTable.Get(328279433))
            {
                ReadNodeLibrary(reader, scene);
            }
            else if (elm == StringTable.Get(328279469))
            {
                ReadUnits(reader, scene);
            }
            else
            {
                reader.Skip();
            }
        }
    }
    #endregion
}
