/*
 * Builds the vertex lists for a chunk's voxel surfaces, turning block faces, sloped part-faces,
 * liquid-like columns and free-floating quads into CellData vertices that are appended to a
 * CellList as triangle lists. AppendVoxelFaces hands a face to EmitFaceGeometry, which asks
 * ComputeFaceTexture for tile, overlay and decal coordinates. ComputeFaceTexture in turn uses
 * CountAmbientOccluders to build a neighbor bitmask that picks an overlay column.
 * AppendBlockGeometry gathers a 4x4 region of matching shape-8 faces for MergeFaceRegion.
 * GetFaceAt, GetFaceMatch and GetVisibleFaceMask query neighboring faces through ReadBlockState.
 * EmitFaceGeometry reuses the instance arrays cornerU and cornerV as scratch space, so their
 * contents only hold until the next call.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

public sealed partial class MainGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// Collects the 4x4 group of cells that shares this face's alignment block and passes it to
    /// MergeFaceRegion as one region. Only faces whose Stamp differs from the current passStamp are
    /// handled, and only layouts of Shape 8 produce output.
    /// </summary>
    private void AppendBlockGeometry(CellGrid grid, ChunkContext context, sbyte x, sbyte y, sbyte z, EntityRecord record, int face, FaceData faceData, byte block, byte typeIndex, CellList output)
    {
        BlendLayout layout = FindBlock(block, (byte)face);
        if (faceData.Stamp != passStamp)
        {
            SByteVector position = new SByteVector(x, y, z);
            position += layout.Origin;
            // The dot products project the shifted cell onto the face's U and V axes. Masking with
            // 3 keeps the position inside a 4-cell block, and two's complement makes negatives
            // wrap upward: position.X = 5 with AxisU = (1,0,0) gives offsetU = 1, and -1 gives 3.
            int offsetU = position.X * layout.AxisU.X + position.Y * layout.AxisU.Y + position.Z * layout.AxisU.Z;
            int offsetV = position.X * layout.AxisV.X + position.Y * layout.AxisV.Y + position.Z * layout.AxisV.Z;
            offsetU &= 3;
            offsetV &= 3;
            // Stepping one cell along U also moves back along SlopeAxis, so stepU carries the
            // slope with it. V steps stay flat.
            IntVector3 stepU = layout.AxisU - layout.SlopeAxis;
            IntVector3 stepV = layout.AxisV;
            // Moves from the record's cell back by the two in-block offsets, using North and West,
            // and forward along SlopeAxis by offsetU. This lands on the first cell of the 4x4
            // block, so every cell in a block derives the same origin.
            position = record.Header + layout.North * offsetU + layout.West * offsetV + layout.SlopeAxis * offsetU;
            if (layout.Shape == 8)
            {
                // Entries are indexed row * 8 + column, and only columns and rows 0 to 3 are
                // written. Any cell that fails a test below stays null, so MergeFaceRegion sees a
                // gap there.
                EntityRecord[] region = new EntityRecord[8 * 8];
                for (int column = 0; column < 4; column++)
                {
                    for (int row = 0; row < 4; row++)
                    {
                        // Each column step adds AxisU and subtracts SlopeAxis, which follows the
                        // same stair as stepU. Rows move straight along AxisV.
                        SByteVector cell = position + layout.AxisU * (int)column + layout.AxisV * (int)row + -layout.SlopeAxis * (int)column;
                        // Cells outside the 0 to 31 range on any axis lie beyond this column's
                        // block storage and are skipped rather than looked up.
                        if (cell.X >= 0 && cell.Y >= 0 && cell.Z >= 0 && cell.X < 32 && cell.Y < 32 && cell.Z < 32)
                        {
                            EntityRecord neighbor = context.Column.GetBlockModel(cell);
                            if (neighbor != null && neighbor.Entries != null)
                            {
                                FaceData neighborFace = neighbor.Entries[face];
                                if (neighborFace != null)
                                {
                                    Chunk chunk = TileTable.Tiles[(int)neighbor.Cell.GetKind()];
                                    if (chunk != null)
                                    {
                                        BlendLayout neighborLayout = chunk.Parts[face];
                                        if (neighborLayout != null && neighborLayout.Shape == 8)
                                        {
                                            // A neighbor joins the region only if it has an entry
                                            // for this face, its tile's part for this face is also
                                            // Shape 8, and its cell value equals typeIndex. Faces
                                            // of other types or shapes break the merge.
                                            if (neighbor.Cell.GetValue() == typeIndex)
                                            {
                                                region[row * 8 + column] = neighbor;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // The trailing 0, 0, 4, 4 give the start column, start row and extent of the
                // region to merge.
                MergeFaceRegion(grid, context, position, stepU, stepV, face, block, typeIndex, output, region, 0, 0, 4, 4);
            }
        }
    }

    /// <summary>
    /// Emits one face of a voxel at the record's header position, lighting each of the four corners
    /// from the matching Corner0 to Corner3 channels of faceData.
    /// </summary>
    private void AppendVoxelFaces(ChunkContext context, CellGrid grid, EntityRecord record, int width, int height, int face, FaceData faceData, byte block, byte typeIndex, CellList output)
    {
        EmitFaceGeometry(context, grid, record.Header, width, height, face, (int)faceData.Material, block, typeIndex, faceData.Corner0, faceData.Corner1, faceData.Corner2, faceData.Corner3, output);
    }

    /// <summary>
    /// Maps a face index to the slot in BlockType.Faces used by ComputeFaceTexture. Faces 0 and 2
    /// use slot 1, faces 1 and 3 use slot 2, and faces 4, 5 and any other value use slot 0.
    /// </summary>
    private int ToAxisIndex(int face)
    {
        switch (face)
        {
            case 0:
            case 2:
                return 1;
            case 1:
            case 3:
                return 2;
            case 4:
            case 5:
                return 0;
            default:
                return 0;
        }
    }

    /// <summary>
    /// Emits one unit quad whose four corners are placed at corner0 to corner3, offset along X and
    /// Z. Texture coordinates start at the texture's BaseLevel and BaseLimit and step by one toward
    /// each corner.
    /// </summary>
    private void EmitFaceQuads(CellGrid grid, EntityRecord record, int width, int height, int face, FaceData faceData, byte block, byte textureIndex, SByteVector corner0, SByteVector corner1, SByteVector corner2, SByteVector corner3, VertexChannels light0, VertexChannels light1, VertexChannels light2, VertexChannels light3, CellList output)
    {
        BlendLayout layout = FindBlock(block, (byte)face);
        CellData v0 = new CellData();
        CellData v1 = new CellData();
        CellData v2 = new CellData();
        CellData v3 = new CellData();
        byte texU = 0;
        byte texV = 0;
        TintedItem texture = BlockTextures[(int)textureIndex];
        texU = texture.BaseLevel;
        texV = texture.BaseLimit;
        // Adding 32 before the byte cast lets corner coordinates from -32 up to 223 fit in an
        // unsigned byte.
        v0.Value1 = (byte)(corner0.X + 32);
        v0.Value2 = (byte)(corner0.Y + 32);
        v0.Value3 = (byte)(corner0.Z + 32);
        v0.Value4 = (byte)(128);
        v0.Value9 = texU;
        v0.Value10 = texV;
        v0.Value27 = 0;
        v0.Value28 = 0;
        v0.Value8 = (byte)faceData.Material;
        // Packs a normal component from -1..1 into a byte: -1 becomes 0, 0 becomes 127 and 1
        // becomes 254. The 0.5 rounds instead of truncating.
        v0.Value13 = (byte)(layout.Normal.X * 127.0f + 127.0f + 0.5f);
        v0.Value14 = (byte)(layout.Normal.Y * 127.0f + 127.0f + 0.5f);
        v0.Value15 = (byte)(layout.Normal.Z * 127.0f + 127.0f + 0.5f);
        SetVertexColors(ref v0, ref light0);
        v1.Value1 = (byte)(corner1.X + 32);
        v1.Value2 = (byte)(corner1.Y + 32);
        v1.Value3 = (byte)(corner1.Z + 1 + 32);
        v1.Value4 = (byte)(128);
        v1.Value9 = texU;
        v1.Value10 = (byte)(texV + 1);
        v1.Value27 = 0;
        v1.Value28 = 0;
        v1.Value8 = (byte)faceData.Material;
        v1.Value13 = (byte)(layout.Normal.X * 127.0f + 127.0f + 0.5f);
        v1.Value14 = (byte)(layout.Normal.Y * 127.0f + 127.0f + 0.5f);
        v1.Value15 = (byte)(layout.Normal.Z * 127.0f + 127.0f + 0.5f);
        SetVertexColors(ref v1, ref light1);
        v2.Value1 = (byte)(corner2.X + 1 + 32);
        v2.Value2 = (byte)(corner2.Y + 32);
        v2.Value3 = (byte)(corner2.Z + 1 + 32);
        v2.Value4 = (byte)(128);
        v2.Value9 = (byte)(texU + 1);
        v2.Value10 = (byte)(texV + 1);
        v2.Value27 = 0;
        v2.Value28 = 0;
        v2.Value8 = (byte)faceData.Material;
        v2.Value13 = (byte)(layout.Normal.X * 127.0f + 127.0f + 0.5f);
        v2.Value14 = (byte)(layout.Normal.Y * 127.0f + 127.0f + 0.5f);
        v2.Value15 = (byte)(layout.Normal.Z * 127.0f + 127.0f + 0.5f);
        SetVertexColors(ref v2, ref light2);
        v3.Value1 = (byte)(corner3.X + 1 + 32);
        v3.Value2 = (byte)(corner3.Y + 32);
        v3.Value3 = (byte)(corner3.Z + 32);
        v3.Value4 = (byte)(128);
        v3.Value9 = (byte)(texU + 1);
        v3.Value10 = (byte)(texV);
        v3.Value27 = 0;
        v3.Value28 = 0;
        v3.Value8 = (byte)faceData.Material;
        v3.Value13 = (byte)(layout.Normal.X * 127.0f + 127.0f + 0.5f);
        v3.Value14 = (byte)(layout.Normal.Y * 127.0f + 127.0f + 0.5f);
        v3.Value15 = (byte)(layout.Normal.Z * 127.0f + 127.0f + 0.5f);
        SetVertexColors(ref v3, ref light3);
        // The six adds form two triangles, (v0, v1, v2) and (v0, v2, v3), which share the v0 to v2
        // diagonal.
        output.Add(v0);
        output.Add(v1);
        output.Add(v2);
        output.Add(v0);
        output.Add(v2);
        output.Add(v3);
    }

    /// <summary>
    /// Returns the neighbor's entry for the given face only when that face exists and its layout
    /// has the requested shape. Otherwise it returns null.
    /// </summary>
    private FaceData GetFaceAt(BlockPosition position, int face, int shape)
    {
        byte block;
        EntityRecord record;
        ReadBlockState(position, out block, out record);
        if (record != null && record.Entries != null && record.Entries[face] != null)
        {
            BlendLayout layout = FindBlock(block, (byte)face);
            if (layout.Shape == shape)
                return record.Entries[face];
        }
        return null;
    }

    /// <summary>
    /// Looks up the neighbor's entry at the reference layout's PartIndex and accepts it only if the
    /// neighbor's normal points the same way as the reference normal.
    /// </summary>
    private FaceData GetFaceMatch(BlockPosition position, BlendLayout reference)
    {
        byte block;
        EntityRecord record;
        ReadBlockState(position, out block, out record);
        if (record != null && record.Entries != null && record.Entries[reference.PartIndex] != null)
        {
            BlendLayout layout = FindBlock(block, (byte)reference.PartIndex);
            float alignment = layout.Normal.Dot(reference.Normal);
            // A dot product above 0.9 accepts nearly parallel faces. With unit normals this means
            // within about 26 degrees, so opposing or perpendicular faces are rejected.
            if (alignment > 0.9)
                return record.Entries[reference.PartIndex];
        }
        return null;
    }

    /// <summary>
    /// Returns a bitmask rather than a count. Each bit marks an edge of the layout where some
    /// group's neighbor has a face matching one of the expected triples. ComputeFaceTexture
    /// compares the result with layout.FullMask.
    /// </summary>
    private int CountAmbientOccluders(ChunkContext context, SByteVector position, BlendLayout layout)
    {
        int mask = 0;
        for (int edgeIndex = 0; edgeIndex < layout.Edges.Count; edgeIndex++)
        {
            Edge edge = layout.Edges[edgeIndex];
            if (edge != null)
            {
                if (edge.Groups != null)
                {
                    for (int groupIndex = 0; groupIndex < edge.Groups.Count; groupIndex++)
                    {
                        TintedGroup group = edge.Groups[groupIndex];
                        byte neighborBlock;
                        EntityRecord neighbor;
                        // Group origins are offsets from the face's cell, so each group probes one
                        // neighboring cell. Empty cells, with block 0, and cells without a record
                        // cannot set a bit.
                        ReadNeighborBlockState(context, position + group.Origin, out neighborBlock, out neighbor);
                        if (neighborBlock != 0 && neighbor != null)
                        {
                            for (int colorIndex = 0; colorIndex < group.Colors.Count; colorIndex++)
                            {
                                // Each expected triple is read as R = the neighbor face's Face
                                // value, G = its part index and B = its Shape. All three must
                                // match, and the neighbor must have an entry at part G.
                                ByteColor3 expected = group.Colors[colorIndex];
                                if (neighbor.Entries != null)
                                {
                                    BlendLayout neighborLayout = FindBlock(neighborBlock, expected.G);
                                    if (neighborLayout != null && neighbor.Entries[expected.G] != null && neighborLayout.Shape == expected.B && neighborLayout.Face == expected.R)
                                    {
                                        // With four edges (FullMask 15), edge 0 sets bit 8 and
                                        // edge 3 sets bit 1. Otherwise edge 0 sets 4 down to edge
                                        // 2 setting 1. Several matches on one edge set the same
                                        // bit only once.
                                        if (layout.FullMask == 15)
                                            mask |= 1 << (3 - edgeIndex);
                                        else
                                            mask |= 1 << (2 - edgeIndex);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        return mask;
    }

    /// <summary>
    /// Checks the four cells around a flat or sloped face for aligned faces, using GetFaceMatch,
    /// and returns a 4-bit mask. Layouts of other shapes report every side as matched.
    /// </summary>
    private int GetVisibleFaceMask(BlockPosition position, BlendLayout layout)
    {
        int mask = 0;
        int resolved = 0;
        BlockPosition forward = position;
        BlockPosition left = position;
        BlockPosition right = position;
        BlockPosition back = position;
        int shape = layout.Shape;
        // Shapes 5 and 8 slope along SlopeAxis, so the neighbors on the sloped sides are taken one
        // step up or down the slope to stay on the same surface.
        switch (shape)
        {
            case 0:
                forward = position + layout.AxisV;
                left = position + layout.North;
                right = position + layout.AxisU;
                back = position + layout.West;
                resolved = 1;
                break;
            case 5:
                forward = position + layout.AxisV - layout.SlopeAxis;
                left = position + layout.North;
                right = position + layout.AxisU;
                back = position + layout.West + layout.SlopeAxis;
                resolved = 1;
                break;
            case 8:
                forward = position + layout.AxisV;
                left = position + layout.North + layout.SlopeAxis;
                right = position + layout.AxisU - layout.SlopeAxis;
                back = position + layout.West;
                resolved = 1;
                break;
        }
        int hasNeighbors = resolved;
        // Only shapes 0, 5 and 8 set resolved, so every other shape falls to the else branch and
        // returns 15.
        if (hasNeighbors == 1)
        {
            // Bits are forward = 4, left = 8, right = 2 and back = 1. For example, matches only
            // forward and back give 5.
            if (GetFaceMatch(forward, layout) != null)
                mask |= 4;
            if (GetFaceMatch(left, layout) != null)
                mask |= 8;
            if (GetFaceMatch(right, layout) != null)
                mask |= 2;
            if (GetFaceMatch(back, layout) != null)
                mask |= 1;
        }
        else
            mask = 15;
        return mask;
    }

    /// <summary>
    /// Picks three coordinate sets for a face: the base tile (tileU, tileV), an overlay cell and a
    /// decal with its rotation. Any output that no branch sets stays 0.
    /// </summary>
    private void ComputeFaceTexture(ChunkContext context, SByteVector position, byte block, int typeIndex, int face, out byte tileU, out byte tileV, out byte overlayU, out byte overlayV, out byte decalU, out byte decalV, out byte decalRotation)
    {
        overlayU = 0;
        overlayV = 0;
        tileU = 0;
        tileV = 0;
        decalU = 0;
        decalV = 0;
        decalRotation = 0;
        BlockType type = blockTypes[(int)typeIndex];
        int occluders = 0;
        BlendLayout layout = FindBlock(block, (byte)face);
        BlockPosition blockPosition = ToVoxelPosition(context.Column.ChunkKey, position);
        // When this mask differs from layout.FullMask, the overlay column becomes OverlayColumn
        // plus a base plus the mask. Each pattern of matched edges therefore selects its own
        // overlay cell.
        occluders = CountAmbientOccluders(context, position, layout);
        // Type indices of 64 and above always use face slot 0 with a fixed column base of 56. They
        // are not scaled by 8 or offset per cell like the lower types below.
        if (typeIndex >= 64)
        {
            tileU = (byte)((int)56 + type.Faces[0].Primary.OffsetX);
            tileV = type.Faces[0].Primary.OffsetY;
            if (occluders != layout.FullMask)
            {
                overlayU = (byte)((int)layout.OverlayColumn + 48 + occluders);
                overlayV = (byte)((int)layout.OverlayRow + 20);
            }
        }
        else
        {
            // uIndex and vIndex are the cell's coordinates along the face's U and V axes. Their
            // low three bits choose a cell within an 8-wide tile further down.
            SByteVector shifted = position + layout.Origin;
            int uIndex = shifted.X * layout.AxisU.X + shifted.Y * layout.AxisU.Y + shifted.Z * layout.AxisU.Z;
            int vIndex = shifted.X * layout.AxisV.X + shifted.Y * layout.AxisV.Y + shifted.Z * layout.AxisV.Z;
            // The four corners of the face in world space: its origin, one step along V, the
            // diagonal, and one step along U. Sloped shapes pull some of them back along SlopeAxis
            // so the samples follow the sloped surface.
            BlockPosition corner = blockPosition;
            corner += layout.Origin;
            BlockPosition cornerAlongV = corner + layout.AxisV;
            BlockPosition cornerDiagonal = corner + layout.AxisV + layout.AxisU;
            BlockPosition cornerAlongU = corner + layout.AxisU;
            if (layout.Shape == 5)
            {
                cornerAlongV -= layout.SlopeAxis;
                cornerDiagonal -= layout.SlopeAxis;
            }
            if (layout.Shape == 6)
            {
                cornerAlongV -= layout.SlopeAxis;
                cornerAlongU -= layout.SlopeAxis;
            }
            if (layout.Shape == 7)
                cornerDiagonal -= layout.SlopeAxis;
            if (layout.Shape == 8)
            {
                cornerDiagonal -= layout.SlopeAxis;
                cornerAlongU -= layout.SlopeAxis;
            }
            // Selects the adjacency rule for the axis this face lies on, which supplies Primary
            // and Secondary textures.
            AdjacencyRule rule = type.Faces[ToAxisIndex(face)];
            if (type.Mode == 0)
            {
                // A hashed rotation in 0..3 taken from the corner's world position, so one cell
                // always gets the same rotation.
                byte noiseRotation = (byte)(heightNoise.Hash3(corner.X, corner.Y, corner.Z) & 3);
                tileU = rule.Primary.OffsetX;
                tileV = rule.Primary.OffsetY;
                switch (typeIndex)
                {
                    case 1:
                    case 4:
                        byte edgeTile = 0;
                        byte edgeRotation = 0;
                        // Samples averaged noise at the four corners and lets ClassifyEdgeCase
                        // pick an edge tile and rotation against a 0.2 threshold. The result
                        // becomes a decal in row 63.
                        ClassifyEdgeCase(SampleAveragedHeight(plantShapeNoise, corner, 2.22f, 2), SampleAveragedHeight(plantShapeNoise, cornerAlongV, 2.22f, 2), SampleAveragedHeight(plantShapeNoise, cornerDiagonal, 2.22f, 2), SampleAveragedHeight(plantShapeNoise, cornerAlongU, 2.22f, 2), 0.2f, noiseRotation, ref edgeTile, ref edgeRotation);
                        decalU = edgeTile;
                        decalRotation = edgeRotation;
                        decalV = 63;
                        break;
                    case 2:
                        // Density is averaged noise scaled by 9 and rounded. A sample of 0.5 gives
                        // 4.5, plus 0.5 is 5, so decal column 5. Non-positive density leaves
                        // decalU at 0, but decalV is still set to 62.
                        float density = SampleAveragedHeight(plantShapeNoise, corner, 2.22f, 1) * 9f;
                        if (density > 0)
                        {
                            decalU = (byte)(density + 0.5f);
                            decalRotation = noiseRotation;
                        }
                        decalV = 62;
                        break;
                    default:
                        overlayU = 1;
                        overlayV = 1;
                        break;
                }
                // Both overrides apply only when the mask is not full. If a type is Category 2 and
                // also one of the listed variants, the second assignment wins and row + 23 is
                // used.
                if (type.Category == 2 && occluders != layout.FullMask)
                {
                    overlayU = (byte)((int)layout.OverlayColumn + 48 + occluders);
                    overlayV = (byte)((int)layout.OverlayRow + 17);
                }
                if ((type.Variant == 1 || type.Variant == 19 || type.Variant == 20) && occluders != layout.FullMask)
                {
                    overlayU = (byte)((int)layout.OverlayColumn + 48 + occluders);
                    overlayV = (byte)((int)layout.OverlayRow + 23);
                }
            }
            else
            {
                FaceTexture texture = rule.Primary;
                // When the cell one step along AxisV has block type 0, the Secondary texture
                // replaces the Primary.
                if (GetBlockType(blockPosition + layout.AxisV) == 0)
                    texture = rule.Secondary;
                tileU = texture.OffsetX;
                tileV = texture.OffsetY;
                overlayU = texture.SizeX;
                overlayV = texture.SizeY;
                // Without neighbor overlays, the overlay steps through an 8x8 area starting at
                // SizeX, SizeY, using the cell's U and V indices.
                overlayU += (byte)(uIndex & 7);
                overlayV += (byte)(vIndex & 7);
                if (occluders != layout.FullMask)
                {
                    overlayU = (byte)((int)layout.OverlayColumn + texture.Tint + occluders);
                    overlayV = (byte)((int)layout.OverlayRow + texture.Alpha);
                }
            }
            // Tile offsets are counted in 8-cell tiles, and each cell takes one column and row of
            // that tile. For example, OffsetX 3 with uIndex 13 gives 3 * 8 + 5 = 29. Negative
            // indices also land in 0..7, since -3 & 7 is 5.
            tileU = (byte)((int)tileU * 8 + (uIndex & 7));
            tileV = (byte)((int)tileV * 8 + (vIndex & 7));
        }
    }

    /// <summary>
    /// Builds a face spanning width cells along AxisU and height cells along AxisV. It then pulls
    /// selected corners back along SlopeAxis for sloped shapes and appends two triangles, one
    /// triangle or nothing depending on layout.Shape.
    /// </summary>
    private void EmitFaceGeometry(ChunkContext context, CellGrid grid, SByteVector position, int width, int height, int face, int material, byte block, byte typeIndex, VertexChannels light0, VertexChannels light1, VertexChannels light2, VertexChannels light3, CellList output)
    {
        BlendLayout layout = FindBlock(block, (byte)face);
        CellData v0 = new CellData();
        CellData v1 = new CellData();
        CellData v2 = new CellData();
        CellData v3 = new CellData();
        byte tileU = 0;
        byte tileV = 0;
        byte overlayU = 0;
        byte overlayV = 0;
        byte rotation = 0;
        // The decal origin is written straight into cornerU[0] and cornerV[0]. Those instance
        // arrays are overwritten on every call.
        ComputeFaceTexture(context, position, block, (int)typeIndex, face, out tileU, out tileV, out overlayU, out overlayV, out cornerU[0], out cornerV[0], out rotation);
        BlockType type = blockTypes[(int)typeIndex];
        // Decal corners run (u, v), (u, v + 1), (u + 1, v + 1), (u + 1, v), which matches the
        // vertex order v0 to v3.
        cornerU[1] = cornerU[0];
        cornerV[1] = (byte)(cornerV[0] + 1);
        cornerU[2] = (byte)(cornerU[0] + 1);
        cornerV[2] = (byte)(cornerV[0] + 1);
        cornerU[3] = (byte)(cornerU[0] + 1);
        cornerV[3] = cornerV[0];
        // Positions here are the cell position plus Origin, cast to byte without the +32 bias used
        // by EmitFaceQuads.
        int baseX = position.X + layout.Origin.X;
        v0.Value1 = (byte)baseX;
        int baseY = position.Y + layout.Origin.Y;
        v0.Value2 = (byte)baseY;
        int baseZ = position.Z + layout.Origin.Z;
        v0.Value3 = (byte)baseZ;
        v0.Value9 = tileU;
        v0.Value10 = tileV;
        v0.Value25 = 1;
        v0.Value26 = 1;
        v0.Value27 = overlayU;
        v0.Value28 = overlayV;
        // Vertex i takes decal corner (i - rotation) & 3. With rotation 1, v0 takes corner 3, v1
        // takes corner 0, and so on, which turns the decal a quarter step.
        v0.Value29 = cornerU[-rotation & 3];
        v0.Value30 = cornerV[-rotation & 3];
        v0.Value8 = (byte)material;
        v0.Value13 = (byte)(layout.Normal.X * 127.0f + 127.0f + 0.5f);
        v0.Value14 = (byte)(layout.Normal.Y * 127.0f + 127.0f + 0.5f);
        v0.Value15 = (byte)(layout.Normal.Z * 127.0f + 127.0f + 0.5f);
        SetVertexColors(ref v0, ref light0);
        int alongVX = position.X + layout.Origin.X + layout.AxisV.X * height;
        v1.Value1 = (byte)alongVX;
        int alongVY = position.Y + layout.Origin.Y + layout.AxisV.Y * height;
        v1.Value2 = (byte)alongVY;
        int alongVZ = position.Z + layout.Origin.Z + layout.AxisV.Z * height;
        v1.Value3 = (byte)alongVZ;
        v1.Value9 = tileU;
        // A face of height h covers tile rows tileV to tileV + h - 1, so a 1x1 face keeps all four
        // corners on one tile cell.
        v1.Value10 = (byte)(tileV + height - 1);
        v1.Value25 = 1;
        // Value25 and Value26 mark each corner with 1 or 127, which tells apart the four corners
        // of a face: v0 is (1,1), v1 is (1,127), v2 is (127,127) and v3 is (127,1).
        v1.Value26 = 127;
        v1.Value27 = overlayU;
        v1.Value28 = (byte)(overlayV + 1);
        v1.Value29 = cornerU[1 - rotation & 3];
        v1.Value30 = cornerV[1 - rotation & 3];
        v1.Value8 = (byte)material;
        v1.Value13 = (byte)(layout.Normal.X * 127.0f + 127.0f + 0.5f);
        v1.Value14 = (byte)(layout.Normal.Y * 127.0f + 127.0f + 0.5f);
        v1.Value15 = (byte)(layout.Normal.Z * 127.0f + 127.0f + 0.5f);
        SetVertexColors(ref v1, ref light1);
        v2.Value1 = (byte)(position.X + layout.Origin.X + layout.AxisV.X * height + layout.AxisU.X * width);
        v2.Value2 = (byte)(position.Y + layout.Origin.Y + layout.AxisV.Y * height + layout.AxisU.Y * width);
        v2.Value3 = (byte)(position.Z + layout.Origin.Z + layout.AxisV.Z * height + layout.AxisU.Z * width);
        v2.Value9 = (byte)(tileU + width - 1);
        v2.Value10 = (byte)(tileV + height - 1);
        v2.Value25 = 127;
        v2.Value26 = 127;
        v2.Value27 = (byte)(overlayU + 1);
        v2.Value28 = (byte)(overlayV + 1);
        v2.Value29 = cornerU[2 - rotation & 3];
        v2.Value30 = cornerV[2 - rotation & 3];
        v2.Value8 = (byte)material;
        v2.Value13 = (byte)(layout.Normal.X * 127.0f + 127.0f + 0.5f);
        v2.Value14 = (byte)(layout.Normal.Y * 127.0f + 127.0f + 0.5f);
        v2.Value15 = (byte)(layout.Normal.Z * 127.0f + 127.0f + 0.5f);
        SetVertexColors(ref v2, ref light2);
        int edgeX = position.X + layout.Origin.X;
        v3.Value1 = (byte)(edgeX + layout.AxisU.X * width);
        int edgeY = position.Y + layout.Origin.Y;
        v3.Value2 = (byte)(edgeY + layout.AxisU.Y * width);
        int edgeZ = position.Z + layout.Origin.Z;
        v3.Value3 = (byte)(edgeZ + layout.AxisU.Z * width);
        v3.Value9 = (byte)(tileU + width - 1);
        v3.Value10 = tileV;
        v3.Value25 = 127;
        v3.Value26 = 1;
        v3.Value27 = (byte)(overlayU + 1);
        v3.Value28 = overlayV;
        v3.Value29 = cornerU[3 - rotation & 3];
        v3.Value30 = cornerV[3 - rotation & 3];
        v3.Value8 = (byte)material;
        v3.Value13 = (byte)(layout.Normal.X * 127.0f + 127.0f + 0.5f);
        v3.Value14 = (byte)(layout.Normal.Y * 127.0f + 127.0f + 0.5f);
        v3.Value15 = (byte)(layout.Normal.Z * 127.0f + 127.0f + 0.5f);
        SetVertexColors(ref v3, ref light3);
        if (IsPlantBlock(block, typeIndex))
        {
            ApplyTintColor(ref v0, block, typeIndex, type);
            ApplyTintColor(ref v1, block, typeIndex, type);
            ApplyTintColor(ref v2, block, typeIndex, type);
            ApplyTintColor(ref v3, block, typeIndex, type);
        }
        // Shape 5 lowers the far edge (v1, v2) by SlopeAxis times height, making a ramp along V.
        // Byte subtraction wraps, so a negative axis moves upward: 10 minus (byte)(-3), which is
        // 253, wraps to 13.
        if (layout.Shape == 5)
        {
            v1.Value1 -= (byte)(layout.SlopeAxis.X * height);
            v1.Value2 -= (byte)(layout.SlopeAxis.Y * height);
            v1.Value3 -= (byte)(layout.SlopeAxis.Z * height);
            v2.Value1 -= (byte)(layout.SlopeAxis.X * height);
            v2.Value2 -= (byte)(layout.SlopeAxis.Y * height);
            v2.Value3 -= (byte)(layout.SlopeAxis.Z * height);
        }
        // The following single-unit shapes move one or two chosen corners by one SlopeAxis step.
        // Shapes that become triangles then leave out the corner they do not use.
        if (layout.Shape == 9)
        {
            v0.Value1 -= (byte)(layout.SlopeAxis.X);
            v0.Value2 -= (byte)(layout.SlopeAxis.Y);
            v0.Value3 -= (byte)(layout.SlopeAxis.Z);
            v3.Value1 -= (byte)(layout.SlopeAxis.X);
            v3.Value2 -= (byte)(layout.SlopeAxis.Y);
            v3.Value3 -= (byte)(layout.SlopeAxis.Z);
        }
        if (layout.Shape == 6)
        {
            v1.Value1 -= (byte)(layout.SlopeAxis.X);
            v1.Value2 -= (byte)(layout.SlopeAxis.Y);
            v1.Value3 -= (byte)(layout.SlopeAxis.Z);
            v3.Value1 -= (byte)(layout.SlopeAxis.X);
            v3.Value2 -= (byte)(layout.SlopeAxis.Y);
            v3.Value3 -= (byte)(layout.SlopeAxis.Z);
        }
        if (layout.Shape == 12)
        {
            v1.Value1 -= (byte)(layout.SlopeAxis.X);
            v1.Value2 -= (byte)(layout.SlopeAxis.Y);
            v1.Value3 -= (byte)(layout.SlopeAxis.Z);
        }
        if (layout.Shape == 13)
        {
            v2.Value1 -= (byte)(layout.SlopeAxis.X);
            v2.Value2 -= (byte)(layout.SlopeAxis.Y);
            v2.Value3 -= (byte)(layout.SlopeAxis.Z);
        }
        if (layout.Shape == 14)
        {
            v1.Value1 -= (byte)(layout.SlopeAxis.X);
            v1.Value2 -= (byte)(layout.SlopeAxis.Y);
            v1.Value3 -= (byte)(layout.SlopeAxis.Z);
            v2.Value1 -= (byte)(layout.SlopeAxis.X);
            v2.Value2 -= (byte)(layout.SlopeAxis.Y);
            v2.Value3 -= (byte)(layout.SlopeAxis.Z);
        }
        if (layout.Shape == 15)
        {
            v1.Value1 -= (byte)(layout.SlopeAxis.X);
            v1.Value2 -= (byte)(layout.SlopeAxis.Y);
            v1.Value3 -= (byte)(layout.SlopeAxis.Z);
            v2.Value1 -= (byte)(layout.SlopeAxis.X);
            v2.Value2 -= (byte)(layout.SlopeAxis.Y);
            v2.Value3 -= (byte)(layout.SlopeAxis.Z);
        }
        if (layout.Shape == 10)
        {
            v0.Value1 -= (byte)(layout.SlopeAxis.X);
            v0.Value2 -= (byte)(layout.SlopeAxis.Y);
            v0.Value3 -= (byte)(layout.SlopeAxis.Z);
            v2.Value1 -= (byte)(layout.SlopeAxis.X);
            v2.Value2 -= (byte)(layout.SlopeAxis.Y);
            v2.Value3 -= (byte)(layout.SlopeAxis.Z);
        }
        if (layout.Shape == 7)
        {
            v2.Value1 -= (byte)(layout.SlopeAxis.X);
            v2.Value2 -= (byte)(layout.SlopeAxis.Y);
            v2.Value3 -= (byte)(layout.SlopeAxis.Z);
        }
        if (layout.Shape == 11)
        {
            v3.Value1 -= (byte)(layout.SlopeAxis.X);
            v3.Value2 -= (byte)(layout.SlopeAxis.Y);
            v3.Value3 -= (byte)(layout.SlopeAxis.Z);
        }
        // Shape 8 slopes along U instead, so the far U edge (v2, v3) moves by SlopeAxis times
        // width.
        if (layout.Shape == 8)
        {
            v2.Value1 -= (byte)(layout.SlopeAxis.X * width);
            v2.Value2 -= (byte)(layout.SlopeAxis.Y * width);
            v2.Value3 -= (byte)(layout.SlopeAxis.Z * width);
            v3.Value1 -= (byte)(layout.SlopeAxis.X * width);
            v3.Value2 -= (byte)(layout.SlopeAxis.Y * width);
            v3.Value3 -= (byte)(layout.SlopeAxis.Z * width);
        }
        // Shapes 0, 5, 8 and 9 emit a full quad as six vertices. The other listed shapes emit one
        // triangle, and any unlisted shape adds nothing.
        switch (layout.Shape)
        {
            case 0:
            case 5:
            case 8:
            case 9:
                output.Add(v0);
                output.Add(v1);
                output.Add(v2);
                output.Add(v0);
                output.Add(v2);
                output.Add(v3);
                break;
            case 6:
            case 12:
                output.Add(v0);
                output.Add(v1);
                output.Add(v3);
                break;
            case 13:
                output.Add(v0);
                output.Add(v2);
                output.Add(v3);
                break;
            case 14:
                output.Add(v3);
                output.Add(v1);
                output.Add(v2);
                break;
            case 15:
                output.Add(v0);
                output.Add(v1);
                output.Add(v2);
                break;
            case 10:
                output.Add(v0);
                output.Add(v1);
                output.Add(v2);
                break;
            case 7:
                output.Add(v1);
                output.Add(v2);
                output.Add(v3);
                break;
            case 11:
                output.Add(v0);
                output.Add(v2);
                output.Add(v3);
                break;
            case 1:
                output.Add(v0);
                output.Add(v1);
                output.Add(v3);
                break;
            case 2:
                output.Add(v1);
                output.Add(v2);
                output.Add(v3);
                break;
            case 3:
                output.Add(v0);
                output.Add(v2);
                output.Add(v3);
                break;
            case 4:
                output.Add(v0);
                output.Add(v1);
                output.Add(v2);
                break;
        }
    }

    /// <summary>
    /// Emits a horizontal quad at the record's Y, spanning width along X and depth along Z. Every
    /// vertex carries the cell's sub-level as its Value4.
    /// </summary>
    private void EmitColumnQuads(ChunkColumn column, EntityRecord record, int width, int depth, CellList output)
    {
        // The sub-level is scaled to 0..128 in Value4. A level of 0.5 gives 64.5, which is
        // truncated to 64 by the byte cast.
        float level = (float)record.Cell.GetSubLevel() / (float)CellInfo.SubtypeMask;
        CellData v0 = new CellData();
        CellData v1 = new CellData();
        CellData v2 = new CellData();
        CellData v3 = new CellData();
        v0.Value1 = (byte)record.Header.X;
        v0.Value2 = (byte)record.Header.Y;
        v0.Value3 = (byte)record.Header.Z;
        v0.Value11 = 0;
        v0.Value4 = (byte)(level * 128f + 0.5f);
        v0.Value12 = 0;
        v1.Value1 = (byte)record.Header.X;
        v1.Value2 = (byte)record.Header.Y;
        v1.Value3 = (byte)(record.Header.Z + depth);
        v1.Value11 = 0;
        v1.Value4 = (byte)(level * 128f + 0.5f);
        v1.Value12 = 0;
        v2.Value1 = (byte)(record.Header.X + width);
        v2.Value2 = (byte)record.Header.Y;
        v2.Value3 = (byte)(record.Header.Z + depth);
        v2.Value11 = 0;
        v2.Value4 = (byte)(level * 128f + 0.5f);
        v2.Value12 = 0;
        v3.Value1 = (byte)(record.Header.X + width);
        v3.Value2 = (byte)record.Header.Y;
        v3.Value3 = (byte)record.Header.Z;
        v3.Value11 = 0;
        v3.Value4 = (byte)(level * 128f + 0.5f);
        v3.Value12 = 0;
        // Uses the same two-triangle split as the other quad emitters: (v0, v1, v2) and (v0, v2,
        // v3).
        output.Add(v0);
        output.Add(v1);
        output.Add(v2);
        output.Add(v0);
        output.Add(v2);
        output.Add(v3);
    }

    /// <summary>
    /// Copies the four lighting channels, three bytes each, into the vertex: Red into Value5 to
    /// Value7, Green into Value16 to Value18, Blue into Value19 to Value21 and Alpha into Value22
    /// to Value24.
    /// </summary>
    private void SetVertexColors(ref CellData vertex, ref VertexChannels channels)
    {
        vertex.Value5 = channels.Red.R;
        vertex.Value6 = channels.Red.G;
        vertex.Value7 = channels.Red.B;
        vertex.Value16 = channels.Green.R;
        vertex.Value17 = channels.Green.G;
        vertex.Value18 = channels.Green.B;
        vertex.Value19 = channels.Blue.R;
        vertex.Value20 = channels.Blue.G;
        vertex.Value21 = channels.Blue.B;
        vertex.Value22 = channels.Alpha.R;
        vertex.Value23 = channels.Alpha.G;
        vertex.Value24 = channels.Alpha.B;
    }

    /// <summary>
    /// Emits a quad at four arbitrary float corners instead of grid-aligned ones. It uses a fixed
    /// texture coordinate and material 0, and lights each corner from the matching faceData corner
    /// channel.
    /// </summary>
    private void EmitAmbientQuad(ChunkColumn column, EntityRecord record, SingleVector3[] corners, FaceData faceData, IntVector3 normal, CellList output)
    {
        CellData[] vertices = new CellData[4];
        // Each float coordinate is split into two bytes. X fills Value1 and Value11, Y fills
        // Value2 and Value4, and Z fills Value3 and Value12.
        SplitUnitFloat(corners[0].X, out vertices[0].Value1, out vertices[0].Value11);
        SplitUnitFloat(corners[0].Y, out vertices[0].Value2, out vertices[0].Value4);
        SplitUnitFloat(corners[0].Z, out vertices[0].Value3, out vertices[0].Value12);
        vertices[0].Value9 = 0;
        vertices[0].Value10 = 1;
        vertices[0].Value8 = 0;
        // The normal has integer components, so no rounding term is needed: -1, 0 and 1 pack to 0,
        // 127 and 254.
        vertices[0].Value13 = (byte)(normal.X * 127 + 127);
        vertices[0].Value14 = (byte)(normal.Y * 127 + 127);
        vertices[0].Value15 = (byte)(normal.Z * 127 + 127);
        SetVertexColors(ref vertices[0], ref faceData.Corner0);
        SplitUnitFloat(corners[1].X, out vertices[1].Value1, out vertices[1].Value11);
        SplitUnitFloat(corners[1].Y, out vertices[1].Value2, out vertices[1].Value4);
        SplitUnitFloat(corners[1].Z, out vertices[1].Value3, out vertices[1].Value12);
        vertices[1].Value9 = 0;
        vertices[1].Value10 = 1;
        vertices[1].Value8 = 0;
        vertices[1].Value13 = (byte)(normal.X * 127 + 127);
        vertices[1].Value14 = (byte)(normal.Y * 127 + 127);
        vertices[1].Value15 = (byte)(normal.Z * 127 + 127);
        SetVertexColors(ref vertices[1], ref faceData.Corner1);
        SplitUnitFloat(corners[2].X, out vertices[2].Value1, out vertices[2].Value11);
        SplitUnitFloat(corners[2].Y, out vertices[2].Value2, out vertices[2].Value4);
        SplitUnitFloat(corners[2].Z, out vertices[2].Value3, out vertices[2].Value12);
        vertices[2].Value9 = 0;
        vertices[2].Value10 = 1;
        vertices[2].Value8 = 0;
        vertices[2].Value13 = (byte)(normal.X * 127 + 127);
        vertices[2].Value14 = (byte)(normal.Y * 127 + 127);
        vertices[2].Value15 = (byte)(normal.Z * 127 + 127);
        SetVertexColors(ref vertices[2], ref faceData.Corner2);
        SplitUnitFloat(corners[3].X, out vertices[3].Value1, out vertices[3].Value11);
        SplitUnitFloat(corners[3].Y, out vertices[3].Value2, out vertices[3].Value4);
        SplitUnitFloat(corners[3].Z, out vertices[3].Value3, out vertices[3].Value12);
        vertices[3].Value9 = 0;
        vertices[3].Value10 = 1;
        vertices[3].Value8 = 0;
        vertices[3].Value13 = (byte)(normal.X * 127 + 127);
        vertices[3].Value14 = (byte)(normal.Y * 127 + 127);
        vertices[3].Value15 = (byte)(normal.Z * 127 + 127);
        SetVertexColors(ref vertices[3], ref faceData.Corner3);
        output.Add(vertices[0]);
        output.Add(vertices[1]);
        output.Add(vertices[2]);
        output.Add(vertices[0]);
        output.Add(vertices[2]);
        output.Add(vertices[3]);
    }
}
