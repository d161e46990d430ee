/*
 * Builds block geometry in two forms: float vertex buffers for a whole chunk in BuildChunkMesh,
 * and packed CellData vertices appended to a CellList by the Emit and Collect methods.
 * BuildChunkMesh culls faces against a 32x32x32 occupancy grid and splits vertices into a base
 * buffer and a variant buffer by block group. The Collect methods gather a 4x4 or 8x8 patch of
 * same-typed faces around a block and pass it to SplitFaceRegion or MergeFaceRegion. Those split
 * the patch quadtree-style into the largest rectangles whose cells are all present and unconsumed.
 * Consumed faces are marked by setting their Stamp to passStamp, so one face is never emitted
 * twice in the same pass. EmitCubeFaces rotates a cached triangle shape into place and takes its
 * texture coordinates from ComputeFaceTexture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public sealed partial class MainGame : Microsoft.Xna.Framework.Game
{
    private void BuildChunkMesh(ChunkData chunk)
    {
        // Only the primary variant's boxes are meshed, but the resulting buffers are stored on the
        // chunk that was passed in.
        ChunkData data = chunk.GetPrimaryVariant();
        // 32768 = 32*32*32 cells, indexed Z*1024 + Y*32 + X; for example cell (3,2,1) is slot 1024
        // + 64 + 3 = 1091.
        int[] tiles = new int[32768];
        int index;
        for (index = 0; index < tiles.Length; index++) { tiles[index] = 0; }
        foreach (BlockEntry2 entry in data.Boxes)
        {
            // Boxes whose extent falls outside 0..31 on any axis are left out of the occupancy
            // grid, so they never hide a neighbour's face. A later box at the same cell overwrites
            // an earlier one.
            if (entry.Extent.X >= 0 && entry.Extent.Y >= 0 && entry.Extent.Z >= 0 && entry.Extent.X < 32 && entry.Extent.Y < 32 && entry.Extent.Z < 32) { tiles[entry.Extent.Z * 32 * 32 + entry.Extent.Y * 32 + entry.Extent.X] = entry.Layer; }
        }

        {
            Chunk tile; 
            TintedVertex[] specialVertices; 
            int specialIndex; TintedVertex[] indexedVertices; int indexedIndex; int partIndex; BlendLayout part; 
            bool visible; BlendLayout neighborPart; SByteVector neighbor; int neighborTile; 
            int coordU; int coordV; int cellU; int cellV; 
            SingleVector3 shade; float topLight; float sideLight; int vertexIndex; 
            SingleVector3 position; float texU; float texV; BlockType blockType; 

            var up = SingleVector3.Up;
            // Side light direction, (-1,1,1) scaled to unit length so its dot product with a unit
            // normal stays in -1..1.
            var light = new SingleVector3(-1, 1, 1); light.Normalize();


            var size  = data.GetSize();
            // Half the largest size component, so dividing a centred position by it maps the chunk
            // into roughly -1..1. For a size of (16,8,4) the scale is 8.
            var scale = size.MaxAbsComponent() * 0.5f;

            var baseVertices    = new LinkedList<TintedVertex>();
            var variantVertices = new LinkedList<TintedVertex>();
            foreach (var block in data.Boxes)
            {
                // Layer 0 means empty, both here and in the occupancy grid.
                if (block.Layer == 0) { continue; }
                tile = TileTable.Tiles[block.Layer];
                // Tiles with FirstByte 3, and tiles with a non-zero Index, get their vertices from
                // the three-argument BuildChunkMesh overload instead of the per-part face loop
                // below.
                if (tile.FirstByte == 3)
                {
                    specialVertices = this.BuildChunkMesh(block.Extent, block.Layer, block.Group);
                    for (specialIndex = 0; specialIndex < specialVertices.Length; ++specialIndex)
                    {
                        // Blocks with a non-zero Group go to the variant list, all others to the
                        // base list. The same routing is used for every vertex source in this
                        // loop.
                        if (block.Group != 0) { variantVertices.AddLast(specialVertices[specialIndex]); } else { baseVertices.AddLast(specialVertices[specialIndex]); }
                    }
                    continue;
                }
                if (tile.Index != 0)
                {
                    indexedVertices = this.BuildChunkMesh(block.Extent, block.Layer, block.Group);
                    for (indexedIndex = 0; indexedIndex < indexedVertices.Length; ++indexedIndex)
                    {
                        if (block.Group != 0) { variantVertices.AddLast(indexedVertices[indexedIndex]); } else { baseVertices.AddLast(indexedVertices[indexedIndex]); }
                    }
                    continue;
                }
                for (partIndex = 0; partIndex < tile.Parts.Length; ++partIndex)
                {
                    part = tile.Parts[partIndex];
                    if (part == null) { continue; }
                    visible = true;
                    neighborPart = null;
                    // The neighbour that could cover this part is found one step along the part's
                    // SlopeAxis.
                    neighbor = block.Extent + part.SlopeAxis;
                    if (neighbor.X >= 0 && neighbor.Y >= 0 && neighbor.Z >= 0 && neighbor.X < 32 && neighbor.Y < 32 && neighbor.Z < 32)
                    {
                        neighborTile = tiles[neighbor.Z * 32*32 + neighbor.Y * 32 + neighbor.X];
                        if (neighborTile != 0)
                        {
                            neighborPart = TileTable.Tiles[neighborTile].Parts[part.OppositeFace];
                            // The face is dropped only when the cell across it is in the grid, is
                            // occupied, has a part on the opposite face, and CanConnect returns
                            // false for the pair. Faces on the grid boundary are always kept.
                            if (neighborPart != null) { visible = this.CanConnect(part, neighborPart); }
                        }
                    }
                    if (!visible) { continue; }
                    // Projects the block position onto the face's U axis; the +0.5 rounds to the
                    // nearest integer before truncation for non-negative sums.
                    coordU = (int)(block.Extent.X * part.AxisU.X + block.Extent.Y * part.AxisU.Y + block.Extent.Z * part.AxisU.Z + 0.5f);
                    coordV = (int)(block.Extent.X * part.AxisV.X + block.Extent.Y * part.AxisV.Y + block.Extent.Z * part.AxisV.Z + 0.5f);
                    // The low three bits select one of 8 cells along each texture axis, so a face
                    // texture repeats every 8 blocks; for example coordU 13 gives cellU 5.
                    cellU = coordU & 7;
                    cellV = coordV & 7;
                    shade = SingleVector3.Zero;
                    topLight = part.Normal.Dot(up);
                    // Faces pointing upward get one fixed Palette contribution, and faces turned
                    // toward the light direction get another, divided by 0.82. Faces meeting
                    // neither condition stay black.
                    if (topLight > 0) { shade += new SingleVector3(Palette.OutlineWidth, Palette.OutlineSoftness, Palette.OutlineFade); }
                    sideLight = part.Normal.Dot(light);
                    if (sideLight > 0) { shade += new SingleVector3(Palette.Level70, Palette.Level60, Palette.Level30) / 0.82f; }
                    for (vertexIndex = 0; vertexIndex < part.Vertices.Length; ++vertexIndex)
                    {
                        position = part.Vertices[vertexIndex].Position.ToSingleVector() + block.Extent.ToVector3();
                        texU = cellU + part.Vertices[vertexIndex].U;
                        texV = cellV + part.Vertices[vertexIndex].V;
                        if (block.Group != 0)
                        {
                            blockType = blockTypes[block.Group];
                            // Grouped blocks shift into the atlas tile of their block type's first
                            // face, each tile being 8 cells wide.
                            texU += blockType.Faces[0].Primary.OffsetX * 8;
                            texV += blockType.Faces[0].Primary.OffsetY * 8;
                        }
                        
                        // The atlas is treated as 64 cells on each axis. For example, cellU 5,
                        // vertex U 1 and OffsetX 2 give (5 + 1 + 16) / 64 = 0.34375.
                        texU /= 64;
                        texV /= 64;
                        TintedVertex vertex = new TintedVertex(position, texU, texV, new Microsoft.Xna.Framework.Color(shade.X, shade.Y, shade.Z));
                        if (block.Group != 0) { variantVertices.AddLast(vertex); } else { baseVertices.AddLast(vertex); }
                    }
                }
            }

            var vertices = baseVertices.ToArray();
            for (int i = 0; i < vertices.Length; ++i)
            {
                // Centres the chunk on the origin and divides by the scale. With size (16,8,4), a
                // vertex at (16,8,4) becomes (8,4,2)/8 = (1,0.5,0.25).
                var placed = (vertices[i].GetPosition() - size.ToSingleVector() * 0.5f) / scale;
                // Tilts every vertex into the same fixed view: RotateDegrees is called with -50 in
                // its second argument, then with -35 in its first, and the result is pushed 7
                // units along Z. The variant vertices below get identical treatment so both
                // buffers line up.
                placed.RotateDegrees(0, -50f, 0);
                placed.RotateDegrees(-35f, 0, 0);
                placed.Z += 7;
                vertices[i].SetPosition(placed);
            }
            // An empty list creates no buffer and leaves the chunk's existing BaseBuffer value
            // untouched; the variant buffer follows the same rule.
            if (vertices.Length > 0)
            {
                chunk.BaseBuffer = new VertexBuffer(this.GraphicsDevice, TileTable.PositionNormalColorVertexLayout, vertices.Length, BufferUsage.WriteOnly);
                chunk.BaseBuffer.SetData(0, vertices, 0, vertices.Length, 0);
            }

            vertices = variantVertices.ToArray();
            for (int i = 0; i < vertices.Length; ++i)
            {
                var placed = (vertices[i].GetPosition() - size.ToSingleVector() * 0.5f) / scale;
                placed.RotateDegrees(0, -50f, 0);
                placed.RotateDegrees(-35f, 0, 0);
                placed.Z += 7;
                vertices[i].SetPosition(placed);
            }
            if (vertices.Length > 0)
            {
                chunk.VariantBuffer = new VertexBuffer(this.GraphicsDevice, TileTable.PositionNormalColorVertexLayout, vertices.Length, BufferUsage.WriteOnly);
                chunk.VariantBuffer.SetData(0, vertices, 0, vertices.Length, 0);
            }
        }
    }

    /// <summary>
    /// Fills texture coordinates for one packed vertex, based on the tile's FirstByte. Any other
    /// FirstByte, or a missing tile or block type, returns without writing, so the outputs keep
    /// whatever the caller put in them.
    /// </summary>
    private void ComputeFaceTexture(SByteVector cell, IntVector3 corner, IntVector3 rotatedCorner, SingleVector3 normal, SingleVector3 rotatedNormal, int tileId, int typeId, ref byte texU, ref byte texV, ref byte detailU, ref byte detailV, int rowOffset)
    {
        Chunk tile = TileTable.Tiles[tileId];
        if (tile == null) { return; }

        switch (tile.FirstByte)
        {
            case 1:

                var blockType = blockTypes[typeId];
                if (blockType == null) { return; }

                // Tile 2's parts supply the candidate face frames. The search starts from part 1,
                // and a later part replaces it only if its normal is strictly closer to the
                // rotated normal, so ties keep the earlier part.
                var cube = TileTable.Tiles[2];
                var best = cube.Parts[1];
                for (int i = 0; i < cube.Parts.Length; ++i)
                {
                    var candidate = cube.Parts[i];
                    if (candidate != null && rotatedNormal.Dot(candidate.Normal) > rotatedNormal.Dot(best.Normal)) { best = candidate; }
                }

                // Cell position within the 8x8 texture repeat, measured in the chosen face's U/V
                // frame, like the & 7 in BuildChunkMesh.
                var offset = cell + best.Origin;
                var cellU = offset.X * best.AxisU.X + offset.Y * best.AxisU.Y + offset.Z * best.AxisU.Z;
                var cellV = offset.X * best.AxisV.X + offset.Y * best.AxisV.Y + offset.Z * best.AxisV.Z;
                cellU &= 7;
                cellV &= 7;

                // Projection of the rotated corner onto the face axes, scaled by 8. When it is
                // negative, 128 is added to bring it back into byte range. For U this depends on
                // the sign of the axis instead: a corner projection of 0 on a negative axis
                // becomes 128.
                var cornerU = (rotatedCorner.X * best.AxisU.X + rotatedCorner.Y * best.AxisU.Y + rotatedCorner.Z * best.AxisU.Z) * 8;
                var cornerV = (rotatedCorner.X * best.AxisV.X + rotatedCorner.Y * best.AxisV.Y + rotatedCorner.Z * best.AxisV.Z) * 8;
                if (best.AxisU.SumComponents() < 0) { cornerU += 128; }
                if (cornerV < 0) { cornerV += 128; }

                // The atlas tile offset times 8 plus the cell gives the texel cell; the detail
                // pair carries the position inside the face.
                texU = (byte)(blockType.Faces[0].Primary.OffsetX * 8 + cellU);
                texV = (byte)(blockType.Faces[0].Primary.OffsetY * 8 + cellV);
                detailU = (byte)cornerU;
                detailV = (byte)cornerV;
                return;

            case 3:

                switch (typeId)
                {
                    // Type 1 and type 13 use fixed coordinates and skip the BlockTypes lookup
                    // entirely.
                    case 1:
                        texU = 0;
                        texV = 0;
                        return;
                    case 13:
                        texU = 17;
                        texV = 1;
                        return;
                }
                var mesh = BlockTypes[typeId];
                if (mesh != null)
                {
                    // These tests run in order, so a later match overwrites an earlier one. Up and
                    // down faces take their tile from Red/Green, with rowOffset added only for up
                    // faces. Side faces take their tile from Blue/Alpha. Terms of the form 16 -
                    // corner mirror the corner across the 16-unit cell; for example Red 2,
                    // rowOffset 1 and corner.Z 4 give texU = 3*16 + 4 = 52.
                    if (normal.Y > 0.5)  { texU = (byte)((mesh.Red + rowOffset) * 16 + corner.Z); texV = (byte)(mesh.Green * 16 + (16 - corner.X)); }
                    if (normal.Y < -0.5) { texU = (byte)(mesh.Red * 16 + corner.Z);               texV = (byte)(mesh.Green * 16 + corner.X); }
                    if (normal.X >  0.9) { texU = (byte)(mesh.Blue * 16 + corner.Z);              texV = (byte)(mesh.Alpha * 16 + corner.Y); }
                    if (normal.X < -0.9) { texU = (byte)(mesh.Blue * 16 + (16 - corner.Z));       texV = (byte)(mesh.Alpha * 16 + corner.Y); }
                    if (normal.Z >  0.9) { texU = (byte)(mesh.Blue * 16 + (16 - corner.X));       texV = (byte)(mesh.Alpha * 16 + corner.Y); }
                    if (normal.Z < -0.9) { texU = (byte)(mesh.Blue * 16 + corner.X);              texV = (byte)(mesh.Alpha * 16 + corner.Y); }
                }
                return;
        }
    }

    /// <summary>
    /// Emits three packed vertices per cached triangle of the given shape. The shape is rotated by
    /// the basis axisX/axisY/axisZ, whose vectors form the columns of the rotation applied to each
    /// corner.
    /// </summary>
    private void EmitCubeFaces(EntityRecord record, CellList output, int shape, IntVector3 axisX, IntVector3 axisY, IntVector3 axisZ, int rowOffset)
    {
        CellFace[] faces = MeshCache.GetTriangles(shape);
        IntVector3[] corners = new IntVector3[3];
        for (int faceIndex = 0; faceIndex < faces.Length; ++faceIndex)
        {
            corners[0] = faces[faceIndex].CornerA;
            corners[1] = faces[faceIndex].CornerB;
            corners[2] = faces[faceIndex].CornerC;
            SingleVector3 normal = faces[faceIndex].Normal;
            // The normal is rotated for lighting and encoding, but ComputeFaceTexture also
            // receives the unrotated normal for its per-axis texture choice.
            normal.TransformByIntRows(axisX, axisY, axisZ);
            for (int cornerIndex = 0; cornerIndex < 3; ++cornerIndex)
            {
                CellData vertex = default(CellData);
                vertex.Value1 = (byte)record.Header.X;
                vertex.Value2 = (byte)record.Header.Y;
                vertex.Value3 = (byte)record.Header.Z;
                IntVector3 local = corners[cornerIndex];
                // Corners are rotated about the cell centre at 8. For example, corner (16,0,8)
                // becomes (8,-8,0), is rotated, and then has 8 added back.
                local -= 8;
                IntVector3 rotated;
                rotated.X = axisX.X * local.X + axisY.X * local.Y + axisZ.X * local.Z;
                rotated.Y = axisX.Y * local.X + axisY.Y * local.Y + axisZ.Y * local.Z;
                rotated.Z = axisX.Z * local.X + axisY.Z * local.Y + axisZ.Z * local.Z;
                rotated += 8;
                
                this.ComputeFaceTexture(record.Header, corners[cornerIndex], rotated, faces[faceIndex].Normal, normal, record.Cell.GetKind(), record.Cell.GetValue(), ref vertex.Value9, ref vertex.Value10, ref vertex.Value25, ref vertex.Value26, rowOffset);
                // Positions are stored in eighths: a rotated coordinate of 16 becomes 128, so
                // corners in 0..16 fit in a byte.
                vertex.Value11 = (byte)(rotated.X * 8);
                vertex.Value4 = (byte)(rotated.Y * 8);
                vertex.Value12 = (byte)(rotated.Z * 8);
                // Maps each normal component from -1..1 to a byte: -1 gives 0, 0 gives 127, 1
                // gives 254.
                vertex.Value13 = (byte)(normal.X * 127 + 127 + 0.5f);
                vertex.Value14 = (byte)(normal.Y * 127 + 127 + 0.5f);
                vertex.Value15 = (byte)(normal.Z * 127 + 127 + 0.5f);

                FloatChannelSet light = default(FloatChannelSet);
                int count = 0;
                if (record.Entries != null)
                {
                    // Sums Corner1 lighting from each of the record's 8 face entries whose part
                    // normal faces within roughly 84 degrees of this vertex's normal (dot above
                    // 0.1).
                    for (byte face = 0; face < 8; ++face)
                    {
                        if (record.Entries[face] != null)
                        {
                            BlendLayout part = FindBlock(record.Cell.GetKind(), face);
                            if (part.Normal.Dot(normal) > 0.1)
                            {
                                ++count;
                                light.Add(ref record.Entries[face].Corner1);
                            }
                        }
                    }
                }
                // When more than one face contributed, the contribution count is also passed to
                // light.Add before conversion to vertex channels.
                if (count > 1) { light.Add(count); }

                VertexChannels channels = default(VertexChannels);
                channels.SetFromChannelSet(ref light);

                this.SetVertexColors(ref vertex, ref channels);

                output.Add(vertex);
            }
        }
    }

    /// <summary>
    /// Always emits shape 11 in the unrotated basis, then emits shape 12 once for each of the six
    /// neighbours where HasFaceMaskAt is true. Each basis's third axis points toward that
    /// neighbour.
    /// </summary>
    private void EmitNeighborFaces(ChunkContext context, EntityRecord record, byte tileId, CellList output)
    {
        BlockPosition position = this.ToVoxelPosition(context.Column.ChunkKey, record.Header);

        this.EmitCubeFaces(record, output, 11, IntVector3.Right, IntVector3.Up, IntVector3.Forward, 0);
        if (HasFaceMaskAt(position + IntVector3.Left))    { this.EmitCubeFaces(record, output, 12, IntVector3.Forward, IntVector3.Up, IntVector3.Left, 0); }
        if (HasFaceMaskAt(position + IntVector3.Right))   { this.EmitCubeFaces(record, output, 12, IntVector3.Back, IntVector3.Up, IntVector3.Right, 0); }
        if (HasFaceMaskAt(position + IntVector3.Up))      { this.EmitCubeFaces(record, output, 12, IntVector3.Right, IntVector3.Back, IntVector3.Up, 0); }
        if (HasFaceMaskAt(position + IntVector3.Down))    { this.EmitCubeFaces(record, output, 12, IntVector3.Right, IntVector3.Forward, IntVector3.Down, 0); }
        if (HasFaceMaskAt(position + IntVector3.Back))    { this.EmitCubeFaces(record, output, 12, IntVector3.Left, IntVector3.Up, IntVector3.Back, 0); }
        if (HasFaceMaskAt(position + IntVector3.Forward)) { this.EmitCubeFaces(record, output, 12, IntVector3.Right, IntVector3.Up, IntVector3.Forward, 0); }
    }

    private void EmitOrientedBlock(ChunkContext context, EntityRecord record, byte tileId, byte typeId, CellList output)
    {
        Chunk tile = TileTable.Tiles[tileId];
        // Shape depends on the type id: 8 uses 14, 13 uses 17, and every other id uses 13.
        int shape = 13;
        switch (typeId)
        {
            case 8:  shape = 14; break;
            case 13: shape = 17; break;
            default: shape = 13; break;
        }
        BlockPosition position = this.ToVoxelPosition(context.Column.ChunkKey, record.Header);

        IntVector3 forward = tile.PositionA;
        IntVector3 side = tile.PositionC;
        // If the block behind the tile's forward direction has type 0, the block is turned around
        // by negating both forward and side. The third axis, PositionB, is never flipped.
        if (GetBlockType(position - forward) == 0) { forward = -forward; side = -side; }

        int rowOffset = 0;
        GridEntry node = FindLightNode(position);
        // A light node at this position supplies its Offset as the row shift that
        // ComputeFaceTexture applies to up-facing texture tiles.
        if (node != null) { rowOffset = node.Offset; }
        this.EmitCubeFaces(record, output, shape, side, forward, tile.PositionB, rowOffset);
    }

    /// <summary>
    /// Covers a square of an 8-wide records grid with as few merged quads as it can. It tries the
    /// whole square first; on failure it splits into four quadrants, for example 8 to 4 to 2. A
    /// failed 2x2 tries both 2x1 rows and then both 1x2 columns. A column overlapping a row that
    /// already succeeded fails because its cells are stamped. No single-cell attempt is made below
    /// 2x1 and 1x2.
    /// </summary>
    private void MergeFaceRegion(CellGrid grid, ChunkContext context, SByteVector origin, IntVector3 axisU, IntVector3 axisV, int face, byte tileId, byte typeId, CellList output, EntityRecord[] records, int x, int y, int width, int height)
    {
        if (!this.TryMergeFaceRegion(grid, context, origin, axisU, axisV, face, tileId, typeId, output, records, x, y, width, height))
        {
            if (width > 2)
            {
                var half = width / 2;
                // Recursive calls always pass half as both width and height, so the region is
                // assumed to be square.
                this.MergeFaceRegion(grid, context, origin, axisU, axisV, face, tileId, typeId, output, records, x, y, half, half);
                this.MergeFaceRegion(grid, context, origin, axisU, axisV, face, tileId, typeId, output, records, x, y + half, half, half);
                this.MergeFaceRegion(grid, context, origin, axisU, axisV, face, tileId, typeId, output, records, x + half, y + half, half, half);
                this.MergeFaceRegion(grid, context, origin, axisU, axisV, face, tileId, typeId, output, records, x + half, y, half, half);
                return;
            }
            if (width == 2)
            {
                this.TryMergeFaceRegion(grid, context, origin, axisU, axisV, face, tileId, typeId, output, records, x, y, 2, 1);
                this.TryMergeFaceRegion(grid, context, origin, axisU, axisV, face, tileId, typeId, output, records, x, y + 1, 2, 1);
                this.TryMergeFaceRegion(grid, context, origin, axisU, axisV, face, tileId, typeId, output, records, x, y, 1, 2);
                this.TryMergeFaceRegion(grid, context, origin, axisU, axisV, face, tileId, typeId, output, records, x + 1, y, 1, 2);
            }
        }
    }

    /// <summary>
    /// Succeeds only when every cell in the rectangle has a record whose face entry is not yet
    /// stamped in this pass. On success it emits one quad and stamps all the covered cells.
    /// </summary>
    private bool TryMergeFaceRegion(CellGrid grid, ChunkContext context, SByteVector origin, IntVector3 axisU, IntVector3 axisV, int face, byte tileId, byte typeId, CellList output, EntityRecord[] records, int x, int y, int width, int height)
    {
        int count = 0;
        VertexChannels light = default(VertexChannels);
        byte texture = 0;
        for (int i = x; i < x + width; ++i)
        {
            for (int j = y; j < y + height; ++j)
            {
                if (records[j * 8 + i] != null && records[j * 8 + i].Entries[face].Stamp != passStamp)
                {
                    // During the count, light and texture are overwritten by each qualifying cell,
                    // so they end up holding the last one's values. They act only as fallbacks for
                    // the corner reads below.
                    light = records[j * 8 + i].Entries[face].Corner0;
                    texture = records[j * 8 + i].Entries[face].Material;
                    ++count;
                }
            }
        }
        if (count == width * height)
        {
            SByteVector start = origin + axisU * x + axisV * y;
            VertexChannels light0 = light;
            VertexChannels light1 = light;
            VertexChannels light2 = light;
            VertexChannels light3 = light;
            // Each quad corner takes its own light from the matching corner cell: Corner0 at
            // (x,y), Corner1 at the top-left, Corner2 at the far corner, and Corner3 at
            // (x+width-1,y). Texture comes from the (x,y) cell.
            if (records[y * 8 + x] != null)
            {
                light0 = records[y * 8 + x].Entries[face].Corner0;
                texture = records[y * 8 + x].Entries[face].Material;
            }
            if (records[(y + height - 1) * 8 + x] != null)
            {
                light1 = records[(y + height - 1) * 8 + x].Entries[face].Corner1;
            }
            if (records[(y + height - 1) * 8 + (x + width - 1)] != null)
            {
                light2 = records[(y + height - 1) * 8 + (x + width - 1)].Entries[face].Corner2;
            }
            if (records[y * 8 + (x + width - 1)] != null)
            {
                light3 = records[y * 8 + (x + width - 1)].Entries[face].Corner3;
            }
            this.EmitFaceGeometry(context, grid, start, width, height, face, texture, tileId, typeId, light0, light1, light2, light3, output);
            for (int i = x; i < x + width; ++i)
            {
                for (int j = y; j < y + height; ++j)
                {
                    if (records[j * 8 + i] != null && records[j * 8 + i].Entries != null && records[j * 8 + i].Entries[face] != null)
                    {
                        // Stamping every covered cell with the current passStamp keeps later
                        // attempts in this pass, including overlapping strips from
                        // MergeFaceRegion, from emitting the same faces again.
                        records[j * 8 + i].Entries[face].Stamp = passStamp;
                    }
                }
            }
            return true;
        }
        return false;
    }

    private bool HasRoofBlock(BlockPosition position)
    {
        byte tile;
        EntityRecord record;
        FaceData face = null;
        // True only when the block below has entries, its entry 1 is null, and its entry 6 is
        // non-null.
        this.ReadBlockState(position + IntVector3.Down, out tile, out record); if (record != null && record.Entries != null) { face = record.Entries[1]; if (face == null) { face = record.Entries[6]; if (face != null) { return true; } } }
        return false;
    }

    private SByteVector ApplyCornerOffset(BlockPosition position, SByteVector offset)
    {
        IntVector3 up;
        BlockPosition above;
        up = IntVector3.Up;
        above = position + up;
        // Looks at the 2x2 cells in the layer above: above, left, back, and back-left. If any of
        // them has block type 31, the corner offset is raised by one step up.
        if (GetBlockType(above + IntVector3.Back + IntVector3.Left) == 31) { return offset + up; }
        if (GetBlockType(above + IntVector3.Left) == 31) { return offset + up; }
        if (GetBlockType(above) == 31) { return offset + up; }
        if (GetBlockType(above + IntVector3.Back) == 31) { return offset + up; }
        return offset;
    }

    /// <summary>
    /// Counterpart of TryMergeFaceRegion for a 4-wide records grid (index j*4+i). The quad's
    /// corners go through ApplyCornerOffset, so they can be raised independently of one another.
    /// </summary>
    private bool TryMergeQuad(CellGrid grid, ChunkContext context, int face, byte tileId, byte typeId, CellList output, EntityRecord[] records, int x, int y, int width, int height)
    {
        int count = 0;
        for (int i = x; i < x + width; ++i)
        {
            for (int j = y; j < y + height; ++j)
            {
                if (records[j * 4 + i] != null && records[j * 4 + i].Entries[face].Stamp != passStamp) { ++count; }
            }
        }
        if (count == width * height)
        {
            EntityRecord first = records[y * 4 + x];
            FaceData firstFace = first.Entries[face];
            int corner0 = y * 4 + x;
            int corner1 = (y + height - 1) * 4 + x;
            int corner2 = (y + height - 1) * 4 + (x + width - 1);
            int corner3 = (y) * 4 + (x + width - 1);
            // The four corner positions are the corner cells' voxel positions shifted to the
            // quad's outer edges: unchanged, +Forward, +Forward+Right and +Right. Each is then
            // passed to ApplyCornerOffset with that record's header as the offset to adjust.
            this.EmitFaceQuads(grid, first, width, height, face, firstFace, tileId, typeId, this.ApplyCornerOffset(this.ToVoxelPosition(context.Column.ChunkKey, records[corner0].Header), records[corner0].Header), this.ApplyCornerOffset(this.ToVoxelPosition(context.Column.ChunkKey, records[corner1].Header) + IntVector3.Forward, records[corner1].Header), this.ApplyCornerOffset(this.ToVoxelPosition(context.Column.ChunkKey, records[corner2].Header) + IntVector3.Forward + IntVector3.Right, records[corner2].Header), this.ApplyCornerOffset(this.ToVoxelPosition(context.Column.ChunkKey, records[corner3].Header) + IntVector3.Right, records[corner3].Header), records[corner0].Entries[face].Corner0, records[corner1].Entries[face].Corner1, records[corner2].Entries[face].Corner2, records[corner3].Entries[face].Corner3, output);
            for (int i = x; i < x + width; ++i)
            {
                for (int j = y; j < y + height; ++j)
                {
                    records[j * 4 + i].Entries[face].Stamp = passStamp;
                }
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Same quadtree covering as MergeFaceRegion, applied to the 4x4 grid through TryMergeQuad: try
    /// 4x4, then the 2x2 quadrants, then 2x1 rows and 1x2 columns.
    /// </summary>
    private void SplitFaceRegion(CellGrid grid, ChunkContext context, int face, byte tileId, byte typeId, CellList output, EntityRecord[] records, int x, int y, int width, int height)
    {
        if (!this.TryMergeQuad(grid, context, face, tileId, typeId, output, records, x, y, width, height))
        {
            if (width > 2)
            {
                var half = width / 2;
                SplitFaceRegion(grid, context, face, tileId, typeId, output, records, x, y, half, half);
                SplitFaceRegion(grid, context, face, tileId, typeId, output, records, x, y + half, half, half);
                SplitFaceRegion(grid, context, face, tileId, typeId, output, records, x + half, y + half, half, half);
                SplitFaceRegion(grid, context, face, tileId, typeId, output, records, x + half, y, half, half);
                return;
            }
            if (width == 2)
            {
                this.TryMergeQuad(grid, context, face, tileId, typeId, output, records, x, y, 2, 1);
                this.TryMergeQuad(grid, context, face, tileId, typeId, output, records, x, y + 1, 2, 1);
                this.TryMergeQuad(grid, context, face, tileId, typeId, output, records, x, y, 1, 2);
                this.TryMergeQuad(grid, context, face, tileId, typeId, output, records, x + 1, y, 1, 2);
            }
        }
    }

    private void CollectFaceNeighbors(CellGrid grid, ChunkContext context, sbyte x, sbyte y, sbyte z, EntityRecord record, int face, FaceData faceData, byte tileId, byte typeId, CellList output)
    {
        FindBlock(tileId, (byte)face);
        // Nothing is gathered when this face was already consumed in the current pass.
        if (faceData.Stamp != this.passStamp)
        {
            SByteVector start = new SByteVector(x, y, z);
            int offsetX = x & 3;
            int offsetY = y & 3;
            int offsetZ = z & 3;
            // Moves back to the start of the 4-aligned block holding the cell; for example x = 6
            // gives offsetX 2 and steps two cells Left.
            start = record.Header + IntVector3.Left * offsetX + IntVector3.Down * offsetY + IntVector3.Back * offsetZ;
            EntityRecord[] records = new EntityRecord[16];
            for (int i = 0; i < 4; ++i)
            {
                for (int j = 0; j < 4; ++j)
                {
                    for (int k = 0; k < 4; ++k)
                    {
                        SByteVector cell;
                        cell.X = (sbyte)(start.X + i);
                        cell.Y = (sbyte)(start.Y + j);
                        cell.Z = (sbyte)(start.Z + k);
                        EntityRecord neighbor = context.Column.GetBlockModel(cell);
                        if (neighbor != null && neighbor.Entries != null)
                        {
                            FaceData neighborFace = neighbor.Entries[(int)face];
                            if (neighborFace != null)
                            {
                                Chunk tile = TileTable.Tiles[neighbor.Cell.GetKind()];
                                if (tile != null)
                                {
                                    BlendLayout part = tile.Parts[face];
                                    // Only neighbours that have an entry and a tile part for this
                                    // face and share the same type value take part in the merge.
                                    // All other slots stay null and block any rectangle that would
                                    // include them.
                                    if (part != null && neighbor.Cell.GetValue() == typeId)
                                    {
                                        // Records are stored at k*4+i, so the 4x4 grid passed to
                                        // SplitFaceRegion spans the i and k loop axes.
                                        records[k * 4 + i] = neighbor;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            this.SplitFaceRegion(grid, context, face, tileId, typeId, output, records, 0, 0, 4, 4);
        }
    }

    private void CollectRotatedFaceNeighbors(CellGrid grid, ChunkContext context, sbyte x, sbyte y, sbyte z, EntityRecord record, int face, FaceData faceData, byte tileId, byte typeId, CellList output)
    {
        var layout = FindBlock(tileId, (byte)face);
        if (faceData.Stamp != this.passStamp)
        {
            SByteVector start = new SByteVector(x, y, z);
            start += layout.Origin;
            // Position of the cell within the face's 4x4 block, measured along the layout's U and
            // V axes; a projection of 6 gives 6 & 3 = 2.
            int offsetU = start.X * layout.AxisU.X + start.Y * layout.AxisU.Y + start.Z * layout.AxisU.Z;
            int offsetV = start.X * layout.AxisV.X + start.Y * layout.AxisV.Y + start.Z * layout.AxisV.Z;
            offsetU &= 3;
            offsetV &= 3;
            // The block's start is reached by stepping offsetU along layout.North and offsetV
            // along layout.West from the header. The grid then walks forward along AxisU and
            // AxisV.
            start = record.Header + layout.North * offsetU + layout.West * offsetV;
            EntityRecord[] records = new EntityRecord[16];
            for (int i = 0; i < 4; ++i)
            {
                for (int j = 0; j < 4; ++j)
                {
                    SByteVector cell = start + layout.AxisU * i + layout.AxisV * j;
                    EntityRecord neighbor = context.Column.GetBlockModel(cell);
                    if (neighbor != null && neighbor.Entries != null)
                    {
                        FaceData neighborFace = neighbor.Entries[face];
                        if (neighborFace != null)
                        {
                            Chunk tile = TileTable.Tiles[neighbor.Cell.GetKind()];
                            if (tile != null)
                            {
                                BlendLayout part = tile.Parts[face];
                                if (part != null && neighbor.Cell.GetValue() == typeId) { records[j * 4 + i] = neighbor; }
                            }
                        }
                    }
                }
            }
            this.SplitFaceRegion(grid, context, face, tileId, typeId, output, records, 0, 0, 4, 4);
        }
    }

    /// <summary>
    /// Like CollectRotatedFaceNeighbors, but over an 8x8 block: offsets use &amp; 7 (13 gives 5),
    /// and merging goes through MergeFaceRegion with its 8-wide grid. It only runs when the clicked
    /// face's layout has Shape 0.
    /// </summary>
    private void CollectEightByEightFaces(CellGrid grid, ChunkContext context, sbyte x, sbyte y, sbyte z, EntityRecord record, int face, FaceData faceData, byte tileId, byte typeId, CellList output)
    {
        var layout = FindBlock(tileId, (byte)face);
        if (faceData.Stamp != this.passStamp)
        {
            SByteVector start = new SByteVector(x, y, z);
            start += layout.Origin;
            int offsetU = start.X * layout.AxisU.X + start.Y * layout.AxisU.Y + start.Z * layout.AxisU.Z;
            int offsetV = start.X * layout.AxisV.X + start.Y * layout.AxisV.Y + start.Z * layout.AxisV.Z;
            offsetU &= 7;
            offsetV &= 7;
            IntVector3 axisU = layout.AxisU;
            IntVector3 axisV = layout.AxisV;
            start = record.Header + layout.North * offsetU + layout.West * offsetV;
            if (layout.Shape == 0)
            {
                EntityRecord[] records = new EntityRecord[64];
                for (int i = 0; i < 8; ++i)
                {
                    for (int j = 0; j < 8; ++j)
                    {
                        SByteVector cell = start + layout.AxisU * i + layout.AxisV * j;
                        EntityRecord neighbor = context.Column.GetBlockModel(cell);
                        if (neighbor != null && neighbor.Entries != null)
                        {
                            FaceData neighborFace = neighbor.Entries[face];
                            if (neighborFace != null)
                            {
                                Chunk tile = TileTable.Tiles[neighbor.Cell.GetKind()];
                                // Neighbours are accepted only when their tile has Index 0 and
                                // their face part has a Shape of 0 to 4. These tiles are the ones
                                // meshed by the per-part path rather than delegated.
                                if (tile != null && tile.Index == 0)
                                {
                                    BlendLayout part = tile.Parts[face];
                                    if (part != null)
                                    {
                                        if (part.Shape == 0 || part.Shape == 3 || part.Shape == 4 || part.Shape == 1 || part.Shape == 2)
                                        {
                                            if (neighbor.Cell.GetValue() == typeId) { records[j * 8 + i] = neighbor; }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // The block start and face axes are passed along so TryMergeFaceRegion can turn
                // grid coordinates into positions.
                this.MergeFaceRegion(grid, context, start, axisU, axisV, face, tileId, typeId, output, records, 0, 0, 8, 8);
            }
        }
    }

    /// <summary>
    /// Handles faces with layout Shape 5. Moving one row along V also steps once against SlopeAxis,
    /// so the 4x4 gathering grid follows a diagonal row of cells. Adding SlopeAxis * offsetV to the
    /// start undoes that shift back to row 0.
    /// </summary>
    private void CollectDirectionalFaces(CellGrid grid, ChunkContext context, sbyte x, sbyte y, sbyte z, EntityRecord record, int face, FaceData faceData, byte tileId, byte typeId, CellList output)
    {
        var layout = FindBlock(tileId, (byte)face);
        if (faceData.Stamp != this.passStamp)
        {
            SByteVector start = new SByteVector(x, y, z);
            start += layout.Origin;
            int offsetU = start.X * layout.AxisU.X + start.Y * layout.AxisU.Y + start.Z * layout.AxisU.Z;
            int offsetV = start.X * layout.AxisV.X + start.Y * layout.AxisV.Y + start.Z * layout.AxisV.Z;
            offsetU &= 3;
            offsetV &= 3;
            IntVector3 axisU = layout.AxisU;
            // The V axis given to MergeFaceRegion includes the slope step, matching how cells are
            // visited in the loop below.
            IntVector3 axisV = layout.AxisV - layout.SlopeAxis;
            start = record.Header + layout.North * offsetU + layout.West * offsetV + layout.SlopeAxis * offsetV;
            if (layout.Shape == 5)
            {
                // 64 slots with stride 8 match the 8-wide indexing that MergeFaceRegion and
                // TryMergeFaceRegion use, even though only a 4x4 corner is filled.
                EntityRecord[] records = new EntityRecord[64];
                for (int i = 0; i < 4; ++i)
                {
                    for (int j = 0; j < 4; ++j)
                    {
                        SByteVector cell = start + layout.AxisU * i + layout.AxisV * j + -layout.SlopeAxis * j;
                        // Cells outside the 0..31 range are skipped and stay null, so rectangles
                        // cannot reach past the grid.
                        if (cell.X >= 0 && cell.Y >= 0 && cell.Z >= 0 && cell.X < 32 && cell.Y < 32 && cell.Z < 32)
                        {
                            EntityRecord neighbor = context.Column.GetBlockModel(cell);
                            if (neighbor != null && neighbor.Entries != null)
                            {
                                FaceData neighborFace = neighbor.Entries[face];
                                if (neighborFace != null)
                                {
                                    Chunk tile = TileTable.Tiles[neighbor.Cell.GetKind()];
                                    if (tile != null)
                                    {
                                        BlendLayout part = tile.Parts[face];
                                        // Only neighbours whose face part also has Shape 5 and
                                        // whose type value matches are eligible for merging.
                                        if (part != null && part.Shape == 5 && neighbor.Cell.GetValue() == typeId) { records[j * 8 + i] = neighbor; }
                                    }
                                }
                            }
                        }
                    }
                }
                this.MergeFaceRegion(grid, context, start, axisU, axisV, face, tileId, typeId, output, records, 0, 0, 4, 4);
            }
        }
    }
}
