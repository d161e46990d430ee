/*
 * Builds vertex lists for one chunk column and uploads each list into a fixed slot of the
 * ObjectState's Surfaces or Overlays arrays. BuildAllMeshes drives a full rebuild: it advances
 * passStamp and calls BuildBlockMeshes. It then runs tall-grass, plant, liquid and ceiling passes,
 * each of which clears the shared TileTable.Meshes scratch lists, fills them and uploads, and it
 * ends with BuildChunkMesh and BuildChunkMeshes. A face whose Stamp equals passStamp counts as
 * already emitted in the current build; MergeCellFaces, MergeRegion and TryMergeBlock use this to
 * join the top faces of an 8×8 group into larger quads without drawing any face twice. The small
 * predicates and lookups classify cells by kind, shape and sub-level, and BuildCellFaces creates a
 * pooled record with one face per open slot.
 */
using System;
using Microsoft.Xna.Framework;

public sealed partial class MainGame : Game
{
    #region build verts area

    /// <summary>
    /// Meshes cells whose third ReadChunkData value is 1 to 5 (corner-height tops and side walls)
    /// and cells whose value is 8 (plant sprites), then merges level-1 top faces. Scratch lists 0
    /// to 3 are used as top quads, walls, merged tops and sprites, and each is uploaded to its own
    /// Overlays slot at the end. Merged faces are stamped with passStamp, so the caller must have
    /// advanced passStamp for this build before calling.
    /// </summary>
    public void BuildChunkMeshes(ChunkContext m, ObjectState state)
    {
        // Both flags start false and are only set again below: IsLoaded when a type-8 cell is
        // seen, NeedsRebuild when a type 1–5 cell passes the filter or a top face is merged. A
        // column with no such cells ends with both false.
        m.Column.IsLoaded = false;
        m.Column.NeedsRebuild = false;
        // Only lists 0 to 3 are cleared, because this method writes no other list; higher indices
        // keep whatever an earlier pass left in them.
        TileTable.Meshes[0].Clear();
        TileTable.Meshes[1].Clear();
        TileTable.Meshes[2].Clear();
        TileTable.Meshes[3].Clear();

        // Chunks are walked from index 31 down to 0. GetChunk can give null or a chunk without
        // Entries, and both are skipped.
        for (int i = 31; i >= 0; i--)
        {
            // get chunk col
            TileChunk chunkColumn = m.Column.GetChunk(i);
            // Null entries inside a chunk are skipped the same way, so sparse entry arrays are
            // fine.
            if (chunkColumn != null && chunkColumn.Entries != null)
            {
                for (int j = 0; j < chunkColumn.Entries.Length; j++)
                {
                    // get chunk
                    EntityRecord cell = chunkColumn.Entries[j];
                    if (cell != null)
                    {
                        byte lightv = 0;

                        byte tv, tv2, tv3;
                        // The cell is handled only when tv is not 2, tv3 is nonzero and lightv is
                        // positive. tv3 then picks the branch.
                        this.ReadChunkData(m, cell.Header, out tv, out tv2, out tv3, out lightv);

                        if (tv != 2 && tv3 != 0 && lightv > 0)
                        {
                            // tv3 8 emits plant sprites and moves straight to the next cell.
                            // Values 1 to 5 fall through to the corner and face code below, and
                            // any other value skips the cell. For example, tv3 = 6 is ignored, and
                            // a type-8 cell never reaches the NeedsRebuild line.
                            switch (tv3)
                            {
                                case 8:
                                    {
                                        // Sprites come only from slot 1 of the cell's Entries. The
                                        // cell's local Header is turned into a world voxel
                                        // position through the column's ChunkKey. IsLoaded is set
                                        // even when slot 1 is null.
                                        FaceData plantFaces = cell.Entries[1];
                                        if (plantFaces != null)
                                        {
                                            BlockPosition worldPos = this.ToVoxelPosition(m.Column.ChunkKey, cell.Header);
                                            // cornerTypes2 is indexed by tv3, which is always 8
                                            // inside this branch.
                                            TaggedRecord corner = cornerTypes2[(int)tv3];
                                            this.AddPlantSprites(cell, worldPos, plantFaces, corner, TileTable.Meshes[3]);
                                        }
                                        m.Column.IsLoaded = true;
                                        continue;
                                    }
                                case 1:
                                case 2:
                                case 3:
                                case 4:
                                case 5:
                                    break;
                                default:
                                    continue;
                            }
                            // This is set before the Entries null check, so a type 1–5 cell marks
                            // the column even when it has no face slots.
                            m.Column.NeedsRebuild = true;
                            if (cell.Entries != null)
                            {
                                byte secondtop;
                                // get corners
                                float[] cornerz = new float[4];
                                SingleVector3[] cnormals = new SingleVector3[4];

                                // A nonzero byte in the cell above makes the surface full: all
                                // four corner heights become 1 and flow sampling is skipped. A
                                // successful read alone is not enough, because the byte must also
                                // be positive.
                                bool hascover = TryGetChunkByte(m, cell.Header + IntVector3.Up, out secondtop);
                                if (hascover && secondtop > 0)
                                {
                                    cornerz[0] = 1f;
                                    cornerz[1] = 1;
                                    cornerz[2] = 1;
                                    cornerz[3] = 1;
                                }
                                else
                                {
                                    // Each call samples a different lattice point (the cell,
                                    // +Forward, +Forward+Right, +Right), matching the corner
                                    // order, and writes that corner's normal through the ref
                                    // argument.
                                    cornerz[0] = ComputeFluidFlow(m, cell.Header, ref cnormals[0]);
                                    cornerz[1] = ComputeFluidFlow(m, cell.Header + IntVector3.Forward, ref cnormals[1]);
                                    cornerz[2] = ComputeFluidFlow(m, cell.Header + IntVector3.Forward + IntVector3.Right, ref cnormals[2]);
                                    cornerz[3] = ComputeFluidFlow(m, cell.Header + IntVector3.Right, ref cnormals[3]);
                                }

                                // top
                                FaceData p21_ = cell.Entries[1];
                                // The top quad needs slot 1 and IsFaceExposed. The cell's level is
                                // passed in the shape position, so levels 2 to 5 with a positive
                                // sub-level and a kind other than 2 qualify, while level 1 does
                                // not. The quad uses the four corner heights and normals.
                                if (p21_ != null && IsFaceExposed(cell.Cell.GetKind(), cell.Cell.GetValue(), cell.Cell.GetLevel(), cell.Cell.GetSubLevel()))
                                {
                                    this.MeshQuad(m.Column, cell, cornerz, cnormals, p21_, TileTable.Meshes[0]);
                                }

                                // w
                                p21_ = cell.Entries[0];
                                // Walls use slot 0 for −X, 4 for −Z, 2 for +X and 5 for +Z, each
                                // only when IsFluidFace is nonzero. A wall runs from the cell
                                // floor at Y up to the heights of the two corners on its edge, so
                                // corner heights 0.5 and 1 give a trapezoid. Its outward normal is
                                // passed as the IntVector3.
                                if (p21_ != null && p21_.IsFluidFace > 0)
                                {
                                    // make the face corners for return 
                                    SingleVector3[] temp = new SingleVector3[4];
                                    // The −X wall lists bottom at Z+1, top over corner 1, top over
                                    // corner 0, bottom at Z. Every wall follows this bottom, top,
                                    // top, bottom order, so a new face should too.
                                    temp[0] = new SingleVector3((float)cell.Header.X, (float)cell.Header.Y, (float)cell.Header.Z + 1);
                                    temp[1] = new SingleVector3((float)cell.Header.X, cell.Header.Y + cornerz[1], (float)cell.Header.Z + 1);
                                    temp[2] = new SingleVector3((float)cell.Header.X, cell.Header.Y + cornerz[0], (float)cell.Header.Z);
                                    temp[3] = new SingleVector3((float)cell.Header.X, (float)cell.Header.Y, (float)cell.Header.Z);
                                    this.EmitAmbientQuad(m.Column, cell, temp, p21_, new IntVector3(-1, 0, 0), TileTable.Meshes[1]);
                                }

                                // north
                                p21_ = cell.Entries[4];
                                if (p21_ != null && p21_.IsFluidFace > 0)
                                {
                                    SingleVector3[] temp = new SingleVector3[4];
                                    temp[0] = new SingleVector3((float)cell.Header.X, (float)cell.Header.Y, (float)cell.Header.Z);
                                    temp[1] = new SingleVector3((float)cell.Header.X, cell.Header.Y + cornerz[0], (float)cell.Header.Z);
                                    temp[2] = new SingleVector3((float)cell.Header.X + 1, cell.Header.Y + cornerz[3], (float)cell.Header.Z);
                                    temp[3] = new SingleVector3((float)cell.Header.X + 1, (float)cell.Header.Y, (float)cell.Header.Z);
                                    this.EmitAmbientQuad(m.Column, cell, temp, p21_, new IntVector3(0, 0, -1), TileTable.Meshes[1]);
                                }

                                // east
                                p21_ = cell.Entries[2];
                                if (p21_ != null && p21_.IsFluidFace > 0)
                                {
                                    SingleVector3[] temp = new SingleVector3[4];
                                    temp[0] = new SingleVector3((float)cell.Header.X + 1, (float)cell.Header.Y, (float)cell.Header.Z);
                                    temp[1] = new SingleVector3((float)cell.Header.X + 1, cell.Header.Y + cornerz[3], (float)cell.Header.Z);
                                    temp[2] = new SingleVector3((float)cell.Header.X + 1, cell.Header.Y + cornerz[2], (float)cell.Header.Z + 1);
                                    temp[3] = new SingleVector3((float)cell.Header.X + 1, (float)cell.Header.Y, (float)cell.Header.Z + 1);

                                    this.EmitAmbientQuad(m.Column, cell, temp, p21_, new IntVector3(1, 0, 0), TileTable.Meshes[1]);
                                }

                                // south
                                p21_ = cell.Entries[5];
                                if (p21_ != null && p21_.IsFluidFace > 0)
                                {
                                    SingleVector3[] temp = new SingleVector3[4];
                                    temp[0] = new SingleVector3((float)cell.Header.X + 1, (float)cell.Header.Y, (float)cell.Header.Z + 1);
                                    temp[1] = new SingleVector3((float)cell.Header.X + 1, cell.Header.Y + cornerz[2], (float)cell.Header.Z + 1);
                                    temp[2] = new SingleVector3((float)cell.Header.X, cell.Header.Y + cornerz[1], (float)cell.Header.Z + 1);
                                    temp[3] = new SingleVector3((float)cell.Header.X, (float)cell.Header.Y, (float)cell.Header.Z + 1);
                                    this.EmitAmbientQuad(m.Column, cell, temp, p21_, new IntVector3(0, 0, 1), TileTable.Meshes[1]);
                                }
                            }
                        }
                    }
                }
            }
        }// end for each chunk columns

        // This second sweep merges top faces. The ik loop runs eight times per chunk, but only the
        // ik == 1 iteration can pass the test below, so each record is checked once, for its
        // slot-1 face, and must also report level 1.
        for (int i = 31; i >= 0; i--)
        {
            // get chunk col
            TileChunk chunkColumn = m.Column.GetChunk(i);
            if (chunkColumn != null && chunkColumn.Entries != null)
            {
                for (int ik = 0; ik < 8; ik++)
                {
                    for (int j = 0; j < chunkColumn.Entries.Length; j++)
                    {
                        // get chunk
                        EntityRecord record = chunkColumn.Entries[j];
                        if (record != null && record.Entries != null)
                        {
                            FaceData face = record.Entries[ik];
                            // Cells already absorbed into an earlier 8×8 group still pass this
                            // test, but MergeCellFaces returns at once for them because their top
                            // face already carries this pass's stamp.
                            if (face != null && face.IsFluidFace > 0 && ik == 1 && record.Cell.GetLevel() == 1)
                            {
                                // make shadow mesh
                                this.MergeCellFaces(m.Column, record, TileTable.Meshes[2]);
                                m.Column.NeedsRebuild = true;
                            }
                        }
                    }
                }
            }
        }
        // Fixed slot mapping: list 2 (merged tops) goes to Overlays[8], 0 (top quads) to 9, 1
        // (walls) to 7 and 3 (sprites) to 0. Every slot is uploaded even when its list is empty.
        this.UploadVertices(ref state.Overlays[8], TileTable.Meshes[2].GetItems(), TileTable.Meshes[2].GetCount());
        this.UploadVertices(ref state.Overlays[9], TileTable.Meshes[0].GetItems(), TileTable.Meshes[0].GetCount());
        this.UploadVertices(ref state.Overlays[7], TileTable.Meshes[1].GetItems(), TileTable.Meshes[1].GetCount());
        this.UploadVertices(ref state.Overlays[0], TileTable.Meshes[3].GetItems(), TileTable.Meshes[3].GetCount());
    }

    /// <summary>
    /// Merges the slot-1 faces of the 8×8 group containing chunkp into as few quads as possible and
    /// writes them to shadows. Every candidate in the group ends up stamped, so later group members
    /// that were candidates stop at the first test and each group is processed once per pass.
    /// </summary>
    private void MergeCellFaces(ChunkColumn m, EntityRecord chunkp, CellList shadows)
    {
        if (chunkp.Entries[1].Stamp != passStamp)
        {
            // every chunk is divisible by 8
            int offsetX = chunkp.Header.X & 7;
            int buildupshadow = chunkp.Header.Z & 7;

            SByteVector northshadow = chunkp.Header + IntVector3.Left * offsetX + IntVector3.Back * buildupshadow;

            // 8 x 8 shadow list
            EntityRecord[] shadowlist = new EntityRecord[64];
            int countshadowlist = 0;
            for (int i = 0; i < 8; i++)
            {
                for (int j = 0; j < 8; j++)
                {
                    SByteVector realnorthshadow = northshadow + (IntVector3.Right * i) + (IntVector3.Forward * j);
                    EntityRecord adjacentshadowswap = m.GetBlockModel(realnorthshadow);
                    // Only cells that report simple-active and have a top face with a nonzero IsFluidFace
                    // become candidates; all other slots stay null and block any merge that covers
                    // them.
                    if (adjacentshadowswap != null && adjacentshadowswap.Cell.IsSimpleActive() && adjacentshadowswap.Entries != null)
                    {
                        FaceData chunkpp21 = adjacentshadowswap.Entries[1];
                        if (chunkpp21 != null && chunkpp21.IsFluidFace > 0)
                        {
                            shadowlist[j * 8 + i] = adjacentshadowswap;
                            countshadowlist++;
                        }
                    }
                }
            }
            // knock one out, and let the rest build
            this.MergeRegion(m, shadows, shadowlist, 0, 0, 8, 8);

            // knock out the chunks after the first is built
            for (int k = 0; k < 64; k++)
            {
                if (shadowlist[k] != null && shadowlist[k].Entries[1].Stamp != passStamp)
                {
                    this.EmitColumnQuads(m, shadowlist[k], 1, 1, shadows);
                    shadowlist[k].Entries[1].Stamp = passStamp;
                }
            }
        }
    }

    /// <summary>
    /// Quadtree merge over shadowlist. If the square at (startx, startz) cannot be merged whole and
    /// is larger than 2, it is split into four half-size squares tried at (x, z), (x, z+h), (x+h,
    /// z+h), (x+h, z). Sizes go 8, 4, 2, and a failing 2×2 is left for the caller's single-cell
    /// loop. The split uses sizex / 2 for both sides, so regions stay square.
    /// </summary>
    private void MergeRegion(ChunkColumn m, CellList shadows, EntityRecord[] shadowlist, int startx, int startz, int sizex, int sizez)
    {
        {
            // Example: in an 8×8 group whose first 4×4 quarter is full and the rest empty, the
            // size-8 try fails and the first quarter merges as one 4×4 quad. The three empty
            // quarters each split into four 2×2 tries that fail and stop.
            bool was_merged = TryMergeBlock(m, shadows, shadowlist, startx, startz, sizex, sizez);
            int lowvert = sizex / 2;
            if (was_merged == false && sizex > 2)
            {
                this.MergeRegion(m, shadows, shadowlist, startx, startz, lowvert, lowvert);
                this.MergeRegion(m, shadows, shadowlist, startx, startz + lowvert, lowvert, lowvert);
                this.MergeRegion(m, shadows, shadowlist, startx + lowvert, startz + lowvert, lowvert, lowvert);
                this.MergeRegion(m, shadows, shadowlist, startx + lowvert, startz, lowvert, lowvert);
            }
        }
    }

    /// <summary>
    /// Merges one rectangle only if every slot holds a candidate not yet stamped in this pass. A
    /// single null or stamped slot rejects the whole rectangle, and then nothing is emitted or
    /// stamped. On success one EmitColumnQuads call covers the rectangle, and every covered top
    /// face is stamped so no later try or the single-cell loop reuses it.
    /// </summary>
    private bool TryMergeBlock(ChunkColumn m, CellList shadows, EntityRecord[] shadowlist, int startx, int startz, int sizex, int sizez)
    {
        // make sure none of these chunks are done already
        int good_vert = 0;
        for (int i = startx; i < startx + sizex; i++)
        {
            for (int j = startz; j < startz + sizez; j++)
            {
                if (shadowlist[j * 8 + i] != null && shadowlist[j * 8 + i].Entries[1].Stamp != passStamp)
                {
                    good_vert++;
                }
            }
        }
        if (good_vert == sizex * sizez)
        {
            // The anchor is the record at the rectangle's start corner, with the rectangle's size.
            // The other covered records are only stamped.
            EntityRecord first = shadowlist[startz * 8 + startx];
            this.EmitColumnQuads(m, first, sizex, sizez, shadows);
            for (int i = startx; i < startx + sizex; i++)
            {
                for (int j = startz; j < startz + sizez; j++)
                {
                    shadowlist[j * 8 + i].Entries[1].Stamp = passStamp;
                }
            }
            return true;
        }

        return false;
    }

    /// <summary>
    /// Scans every record in the column, top chunk first. The smallest X is kept in temp1 and temp2
    /// and the smallest Z in temp1 and temp3, all seeded from the first record found; Y and the
    /// other components keep the seed values. Any exception is caught and written to AppLog.
    /// </summary>
    public void ComputeBounds(ChunkContext m, ObjectState state)
    {
        try
        {
            bool flags = false;
            SByteVector temp1;
            temp1.X = 0;
            temp1.Y = 0;
            temp1.Z = 0;
            SByteVector temp2;
            temp2.X = 0;
            temp2.Y = 0;
            temp2.Z = 0;
            SByteVector temp3;
            temp3.X = 0;
            temp3.Y = 0;
            temp3.Z = 0;
            for (int j = 31; j >= 0; j--)
            {
                TileChunk p_chunkm = m.Column.GetChunk(j);
                if (p_chunkm != null && p_chunkm.Entries != null)
                {
                    for (int i = 0; i < p_chunkm.Entries.Length; i++)
                    {
                        EntityRecord p_chunk = p_chunkm.Entries[i];
                        // for each chunk
                        if (p_chunk != null)
                        {
                            // flags shows whether a seed has been taken. Without it the minima
                            // would start from the zero vectors, and positive headers could never
                            // lower them.
                            if (flags == false)
                            {
                                temp1 = p_chunk.Header;
                                temp2 = p_chunk.Header;
                                temp3 = p_chunk.Header;
                                flags = true;
                            }
                            else
                            {
                                if (p_chunk.Header.X < temp1.X)
                                {
                                    temp1.X = p_chunk.Header.X;
                                    temp2.X = p_chunk.Header.X;
                                }
                                if (p_chunk.Header.Z < temp1.Z)
                                {
                                    temp1.Z = p_chunk.Header.Z;
                                    temp3.Z = p_chunk.Header.Z;
                                }
                            }
                        }
                    }
                }
            }
        }
        catch (System.Exception ex)
        {
            // The log prefix is BuildSolidVerts_Error, so log searches for this method need that
            // text.
            AppLog.AppendLine("BuildSolidVerts_Error: " + ex.ToString());
        }
    }

    #region buid4level

    /// <summary>
    /// Samples the state at the eight corners of a cube of side 32 from the origin and turns the
    /// samples into a 0/1 field. Lighting.Triangulate cuts that field at threshold 0.5, and the
    /// triangles it returns are written to TileTable.Meshes[6] and uploaded to Surfaces[6].
    /// </summary>
    public void BuildShadowMesh(ChunkContext m, ObjectState state)
    {
        CellGrid mi = GetTile(m.Column.ChunkKey);
        SByteVector temp;
        temp.X = 0;
        temp.Y = 0;
        temp.Z = 0;
        // temp2 to temp4 are the other bottom corners, 32 along Forward, Forward plus Right, and
        // Right. temp5 to temp8 are the same four corners raised 32 along Up.
        SByteVector temp2 = temp + IntVector3.Forward * 32;
        SByteVector temp3 = temp + IntVector3.Forward * 32 + IntVector3.Right * 32;
        SByteVector temp4 = temp + IntVector3.Right * 32;
        SByteVector temp5 = temp + IntVector3.Up * 32;
        SByteVector temp6 = temp5 + IntVector3.Forward * 32;
        SByteVector temp7 = temp5 + IntVector3.Forward * 32 + IntVector3.Right * 32;
        SByteVector temp8 = temp5 + IntVector3.Right * 32;

        Lighting.CellLighting result = new Lighting.CellLighting();
        byte realv = 0;

        // cellCount goes up on every call, including calls that produce no triangles.
        cellCount++;
        // The slot numbers follow the corner order Lighting.Triangulate expects: bottom corners in 3, 0,
        // 1, 2 and top corners in 7, 4, 5, 6. Keep each position paired with its slot.
        result.Values[3] = this.GetCellStateAt(m.Column, mi, temp, out realv);
        result.Corners[3] = temp.ToVector3();

        result.Values[0] = this.GetCellStateAt(m.Column, mi, temp2, out realv);
        result.Corners[0] = temp2.ToVector3();

        result.Values[1] = this.GetCellStateAt(m.Column, mi, temp3, out realv);
        result.Corners[1] = temp3.ToVector3();

        result.Values[2] = this.GetCellStateAt(m.Column, mi, temp4, out realv);
        result.Corners[2] = temp4.ToVector3();

        result.Values[7] = this.GetCellStateAt(m.Column, mi, temp5, out realv);
        result.Corners[7] = temp5.ToVector3();

        result.Values[4] = this.GetCellStateAt(m.Column, mi, temp6, out realv);
        result.Corners[4] = temp6.ToVector3();

        result.Values[5] = this.GetCellStateAt(m.Column, mi, temp7, out realv);
        result.Corners[5] = temp7.ToVector3();

        result.Values[6] = this.GetCellStateAt(m.Column, mi, temp8, out realv);
        result.Corners[6] = temp8.ToVector3();

        // Inverts the samples: a zero state becomes 1 and any nonzero state becomes 0. With the
        // 0.5 threshold the surface therefore lies between zero-state corners and the rest.
        for (int i = 0; i < 8; i++)
        {
            if (result.Values[i] == 0f)
            {
                result.Values[i] = 1f;
            }
            else
            {
                result.Values[i] = 0f;
            }
        }
        int countof = 0;
        // Five polygons are preallocated, and the loop below reads only the first countof of them.
        Lighting.Polygon[] return_ptrs = new Lighting.Polygon[5];
        for (int i = 0; i < return_ptrs.Length; i++)
        {
            return_ptrs[i] = new Lighting.Polygon();
        }
        // in cube
        countof = Lighting.Triangulate(result, .5f, return_ptrs);

        // When the count is zero nothing is cleared or uploaded, so Surfaces[6] keeps its earlier
        // contents.
        if (countof > 0)
        {
            // build the solid verts
            CellList temporarysolidvertbuffer = TileTable.Meshes[6];
            temporarysolidvertbuffer.Clear();

            for (int i = 0; i < countof; i++)
            {
                // Each triangle corner becomes one vertex. Value1 to Value3 hold its X, Y and Z
                // truncated to byte (31.7 becomes 31), and every vertex gets Value9 63 and Value10
                // 0.
                CellData nv = default(CellData);
                nv.Value9 = 63;
                nv.Value10 = 0;
                nv.Value1 = (byte)(return_ptrs[i].Points[0].X);
                nv.Value2 = (byte)(return_ptrs[i].Points[0].Y);
                nv.Value3 = (byte)(return_ptrs[i].Points[0].Z);

                CellData nv2 = default(CellData);
                nv2.Value9 = 63;
                nv2.Value10 = 0;
                nv2.Value1 = (byte)(return_ptrs[i].Points[1].X);
                nv2.Value2 = (byte)(return_ptrs[i].Points[1].Y);
                nv2.Value3 = (byte)(return_ptrs[i].Points[1].Z);

                CellData nv3 = default(CellData);
                nv3.Value9 = 63;
                nv3.Value10 = 0;
                nv3.Value1 = (byte)(return_ptrs[i].Points[2].X);
                nv3.Value2 = (byte)(return_ptrs[i].Points[2].Y);
                nv3.Value3 = (byte)(return_ptrs[i].Points[2].Z);

                // Vertices are added as 0, 2, 1, which reverses the winding Triangulate gave and
                // so flips which side the triangle faces.
                temporarysolidvertbuffer.Add(nv);
                temporarysolidvertbuffer.Add(nv3);
                temporarysolidvertbuffer.Add(nv2);
            }
            this.UploadVertices(ref state.Surfaces[6], temporarysolidvertbuffer.GetItems(), temporarysolidvertbuffer.GetCount());
        }
    }

    /// <summary>
    /// Meshes floor blocks that the two-argument IsFaceVisible rejects into slot lists 0 to 7 and
    /// uploads list i to Surfaces[i]. The first sweep sends Index-0 tiles to shape-specific
    /// collectors. The second sweep sends tiles with a geometry Index to EmitCubeFaces in list 6
    /// and adds the remaining unstamped slot faces one at a time.
    /// </summary>
    public void BuildBlockMeshes(ChunkContext m, ObjectState state)
    {
        CellGrid mi = GetTile(m.Column.ChunkKey);
        int ik = 0;
        // Every list is cleared because every one is uploaded at the end. TileTable.Meshes needs
        // at least eight lists, since slot ik indexes it directly.
        for (int ix = 0; ix < TileTable.Meshes.Length; ix++)
            TileTable.Meshes[ix].Clear();
        // With SkyLightSum below 1 the collector sweep is skipped and these blocks are left to the
        // per-face sweep below.
        if (m.Column.SkyLightSum >= 1)
        {
            for (int j = 31; j >= 0; j--)
            {
                TileChunk chunk = m.Column.GetChunk(j);

                if (chunk != null && chunk.Entries != null)
                {
                    for (int i = 0; i < chunk.Entries.Length; i++)
                    {
                        EntityRecord record = chunk.Entries[i];
                        // for each chunk
                        if (record != null)
                        {
                            // build for EACH face level
                            if (CellInfo.IsKnownKind(record.Cell.GetKind()))
                            {
                                // Only tiles with Index 0 use the slot collectors. Tiles with a
                                // geometry index are handled by EmitCubeFaces in the second sweep.
                                Chunk bp = TileTable.Tiles[record.Cell.GetKind()];
                                if (bp.Index == 0)
                                {
                                    if (record.Entries != null)
                                    {
                                        for (ik = 0; ik < 8; ik++)
                                        {
                                            // Slots for which FindBlock gives no layout are
                                            // skipped.
                                            BlendLayout s = FindBlock(record.Cell.GetKind(), (byte)ik);
                                            if (s != null)
                                            {
                                                FaceData face = record.Entries[ik];
                                                if (face != null)
                                                {
                                                    // The target list is chosen by slot, so slot ik's
                                                    // geometry always ends up in Surfaces[ik].
                                                    CellList mesh = TileTable.Meshes[ik];
                                                    if (IsFloorBlock(record.Cell.GetKind(), record.Cell.GetValue()) && !this.IsFaceVisible(record.Cell.GetKind(), record.Cell.GetValue()))
                                                    {
                                                        // The layout's Shape picks the collector: 0
                                                        // CollectEightByEightFaces, 5
                                                        // CollectDirectionalFaces, 8 AppendBlockGeometry.
                                                        // Any other shape adds nothing in this sweep.
                                                        switch (s.Shape)
                                                        {
                                                            case 0:
                                                                this.CollectEightByEightFaces(mi, m, record.Header.X, record.Header.Y, record.Header.Z, record, ik, face, record.Cell.GetKind(), record.Cell.GetValue(), mesh);
                                                                break;
                                                            case 5:
                                                                CollectDirectionalFaces(mi, m, record.Header.X, record.Header.Y, record.Header.Z, record, ik, face, record.Cell.GetKind(), record.Cell.GetValue(), mesh);
                                                                break;
                                                            case 8://four level block
                                                                AppendBlockGeometry(mi, m, record.Header.X, record.Header.Y, record.Header.Z, record, ik, face, record.Cell.GetKind(), record.Cell.GetValue(), mesh);
                                                                break;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        // This second sweep runs whatever SkyLightSum is.
        for (int j = 31; j >= 0; j--)
        {
            TileChunk chunk = m.Column.GetChunk(j);
            if (chunk != null && chunk.Entries != null)
            {
                for (int i = 0; i < chunk.Entries.Length; i++)
                {
                    EntityRecord record = chunk.Entries[i];
                    // for each chunk
                    if (record != null)
                    {
                        if (IsFloorBlock(record.Cell.GetKind(), record.Cell.GetValue()) && !this.IsFaceVisible(record.Cell.GetKind(), record.Cell.GetValue()))
                        {
                            Chunk bp = TileTable.Tiles[record.Cell.GetKind()];
                            // A nonzero Index means the tile has its own geometry. EmitCubeFaces
                            // builds it into list 6 from the tile's positions, and the slot faces
                            // are not visited.
                            if (bp.Index != 0)
                            {
                                // do geometry process
                                this.EmitCubeFaces(record, TileTable.Meshes[6], bp.Index, bp.PositionC, bp.PositionA, bp.PositionB, 0);
                            }
                            else if (record.Entries != null)
                            {
                                for (ik = 0; ik < 8; ik++)
                                {
                                    BlendLayout s = FindBlock(record.Cell.GetKind(), (byte)ik);
                                    if (s != null)
                                    {
                                        FaceData face = record.Entries[ik];
                                        // Faces whose Stamp already equals passStamp are skipped,
                                        // so anything marked during this pass is not added again
                                        // as a 1×1 face.
                                        if (face != null && face.Stamp != passStamp)
                                        {
                                            CellList mesh = TileTable.Meshes[ik];
                                            if (IsFloorBlock(record.Cell.GetKind(), record.Cell.GetValue()) && !this.IsFaceVisible(record.Cell.GetKind(), record.Cell.GetValue()))
                                            {
                                                this.AppendVoxelFaces(m, mi, record, 1, 1, ik, face, record.Cell.GetKind(), record.Cell.GetValue(), mesh);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        // List i goes to Surfaces[i] for every list, so state.Surfaces must be at least as long as
        // TileTable.Meshes.
        for (int i = 0; i < TileTable.Meshes.Length; i++)
        {
            CellList ox = TileTable.Meshes[i];
            this.UploadVertices(ref state.Surfaces[i], ox.GetItems(), ox.GetCount());
        }
    }

    /// <summary>
    /// Full rebuild of one column. After BuildBlockMeshes the passes upload tall grass to
    /// Overlays[3], plants to 6, liquids to 5 and ceilings to 2, and then BuildChunkMesh and
    /// BuildChunkMeshes run. Any exception ends the whole sequence and is logged. Slots already
    /// uploaded keep their new data, and slots not yet reached are not uploaded.
    /// </summary>
    public void BuildAllMeshes(ChunkContext m, ObjectState state)
    {
        try
        {
            int ik = 0;

            CellGrid grid = GetTile(m.Column.ChunkKey);
            // passStamp must rise before any pass reads or writes Stamp. Otherwise faces stamped
            // in the previous build would still match and be skipped. BuildChunkMeshes at the end
            // uses this same value.
            passStamp++;
            BuildBlockMeshes(m, state);

            // Each pass starts by clearing every scratch list, because BuildBlockMeshes and the
            // previous pass leave their vertices in them.
            for (int i = 0; i < TileTable.Meshes.Length; i++)
                TileTable.Meshes[i].Clear();
            for (int j = 31; j >= 0; j--)
            {
                TileChunk chunk = m.Column.GetChunk(j);
                if (chunk != null && chunk.Entries != null)
                {
                    for (int i = 0; i < chunk.Entries.Length; i++)
                    {
                        EntityRecord record = chunk.Entries[i];
                        // for each chunk
                        if (record != null && IsTallGrassBlock(record.Cell.GetKind(), record.Cell.GetValue()))
                        {
                            // Tall-grass tiles with an Index use EmitCubeFaces, and the others add
                            // each slot face as a 1×1 face. Both paths write list 6, which becomes
                            // Overlays[3]. There is no stamp check here.
                            Chunk bp = TileTable.Tiles[record.Cell.GetKind()];
                            if (bp.Index != 0)
                            {
                                // do geometry process
                                this.EmitCubeFaces(record, TileTable.Meshes[6], bp.Index, bp.PositionC, bp.PositionA, bp.PositionB, 0);
                            }
                            else
                            {
                                for (ik = 0; ik < 8; ik++)
                                {
                                    BlendLayout s = FindBlock(record.Cell.GetKind(), (byte)ik);
                                    if (s != null && record.Entries != null)
                                    {
                                        FaceData face = record.Entries[ik];
                                        if (face != null)
                                        {
                                            CellList mesh = TileTable.Meshes[6];
                                            if (IsTallGrassBlock(record.Cell.GetKind(), record.Cell.GetValue()))
                                            {
                                                this.AppendVoxelFaces(m, grid, record, 1, 1, ik, face, record.Cell.GetKind(), record.Cell.GetValue(), mesh);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            this.UploadVertices(ref state.Overlays[3], TileTable.Meshes[6].GetItems(), TileTable.Meshes[6].GetCount());

            for (int j = 0; j < TileTable.Meshes.Length; j++)
                TileTable.Meshes[j].Clear();
            for (int j = 31; j >= 0; j--)
            {
                TileChunk chunk = m.Column.GetChunk(j);
                if (chunk != null && chunk.Entries != null)
                {
                    // Here the slot loop is outside the record loop, so list 0 gets all slot-0
                    // faces of a chunk first, then all slot-1 faces, and so on. The ceiling pass
                    // uses the same order.
                    for (ik = 0; ik < 8; ik++)
                    {
                        for (int i = 0; i < chunk.Entries.Length; i++)
                        {
                            EntityRecord record = chunk.Entries[i];
                            // for each chunk
                            if (record != null)
                            {
                                BlendLayout s = FindBlock(record.Cell.GetKind(), (byte)ik);
                                if (s != null && record.Entries != null)
                                {
                                    FaceData face = record.Entries[ik];
                                    if (face != null)
                                    {
                                        CellList mesh = TileTable.Meshes[0];
                                        if (this.IsPlantBlock(record.Cell.GetKind(), record.Cell.GetValue()))
                                        {
                                            this.AppendVoxelFaces(m, grid, record, 1, 1, ik, face, record.Cell.GetKind(), record.Cell.GetValue(), mesh);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            this.UploadVertices(ref state.Overlays[6], TileTable.Meshes[0].GetItems(), TileTable.Meshes[0].GetCount());

            for (int j = 0; j < TileTable.Meshes.Length; j++)
                TileTable.Meshes[j].Clear();
            for (int j = 31; j >= 0; j--)
            {
                TileChunk chunk = m.Column.GetChunk(j);
                if (chunk != null && chunk.Entries != null)
                {
                    for (int i = 0; i < chunk.Entries.Length; i++)
                    {
                        EntityRecord record = chunk.Entries[i];
                        // for each chunk
                        if (record != null && IsLiquid(record.Cell.GetKind()))
                        {
                            // Liquid cells with value 1 use EmitNeighborFaces; any other value
                            // goes to EmitOrientedBlock together with that value.
                            if (record.Cell.GetValue() == 1)
                            {
                                // do geometry process
                                this.EmitNeighborFaces(m, record, record.Cell.GetKind(), TileTable.Meshes[0]);
                            }
                            else
                            {
                                // do geometry process
                                this.EmitOrientedBlock(m, record, record.Cell.GetKind(), record.Cell.GetValue(), TileTable.Meshes[0]);
                            }
                        }
                    }
                }
            }
            this.UploadVertices(ref state.Overlays[5], TileTable.Meshes[0].GetItems(), TileTable.Meshes[0].GetCount());

            for (int j = 0; j < TileTable.Meshes.Length; j++)
                TileTable.Meshes[j].Clear();
            for (int j = 31; j >= 0; j--)
            {
                TileChunk chunk = m.Column.GetChunk(j);
                if (chunk != null && chunk.Entries != null)
                {
                    // for each level
                    for (ik = 0; ik < 8; ik++)
                    {
                        // for each chunk
                        for (int i = 0; i < chunk.Entries.Length; i++)
                        {
                            EntityRecord record = chunk.Entries[i];
                            if (record != null)
                            {
                                BlendLayout s = FindBlock(record.Cell.GetKind(), (byte)ik);
                                if (s != null && record.Entries != null)
                                {
                                    FaceData face = record.Entries[ik];
                                    if (face != null)
                                    {
                                        CellList mesh = TileTable.Meshes[0];
                                        if (this.IsCeilingBlock(record.Cell.GetKind(), record.Cell.GetValue()))
                                        {
                                            this.AppendVoxelFaces(m, grid, record, 1, 1, ik, face, record.Cell.GetKind(), record.Cell.GetValue(), mesh);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            this.UploadVertices(ref state.Overlays[2], TileTable.Meshes[0].GetItems(), TileTable.Meshes[0].GetCount());
            // BuildChunkMesh runs before BuildChunkMeshes. The latter clears lists 0 to 3 itself
            // and stamps merged top faces with the passStamp set above.
            this.BuildChunkMesh(grid, m, state);
            this.BuildChunkMeshes(m, state);
        }
        catch (System.Exception ex)
        {
            // The log prefix is BuildSolidMesh_Error.
            AppLog.AppendLine("BuildSolidMesh_Error: " + ex.ToString());
        }
    }

    /// <summary>
    /// A kind with no tile in TileTable.Tiles counts as not liquid. Otherwise the tile's FirstByte
    /// must be 3.
    /// </summary>
    private bool IsLiquid(byte lookup)
    {
        Chunk qw = TileTable.Tiles[lookup];
        if (qw == null)
        {
            return false;
        }
        return qw.FirstByte == 3;
    }

    /// <summary>
    /// WrapToChunk may move m and pos into another chunk. Its reassignments change only this
    /// method's parameters, not the caller's variables. Block index 0 and block index 32 both count
    /// as empty.
    /// </summary>
    private bool IsEmptyAt(ChunkContext m, SByteVector pos)
    {
        this.WrapToChunk(ref m, ref pos);
        return (m.Column.GetBlockIndex(pos) == 0 || m.Column.GetBlockIndex(pos) == 32);
    }

    /// <summary>
    /// Calls ReadTileIds for every (j, k) pair from 0 to 31 in each non-null chunk and discards
    /// both outputs. This method writes nothing itself, so any effect comes from ReadTileIds.
    /// </summary>
    private void ResetChunkData(ChunkContext m)
    {
        for (sbyte i = 0; i < 32; i++)
        {
            TileChunk chunkp = m.Column.GetChunk(i);
            if (chunkp != null)
            {
                for (sbyte k = 0; k < 32; k++)
                {
                    for (sbyte j = 0; j < 32; j++)
                    {
                        byte schid, scha;
                        chunkp.ReadTileIds(j, k, out schid, out scha);
                    }
                }
            }
        }
    }

    /// <summary>
    /// True when shape is 1 to 5, kind is not 2 and subLevel is positive. It differs from
    /// IsFaceExposed only by also accepting shape 1: kind 0, shape 1, subLevel 3 passes here but
    /// not there.
    /// </summary>
    private bool IsFaceVisible(byte kind, byte value, byte shape, byte subLevel)
    {
        if (shape == 2 || shape == 3 || shape == 4 || shape == 5 || shape == 1)
            if (kind != 2)
                return subLevel > 0;
        return false;
    }

    private bool IsFaceExposed(byte kind, byte value, byte shape, byte subLevel)
    {
        if (shape == 2 || shape == 3 || shape == 4 || shape == 5)
            if (kind != 2)
                return subLevel > 0;
        return false;
    }

    /// <summary>
    /// False for kind 2, and for shape 1 with a positive subLevel. Every other combination,
    /// including shape 0, counts as solid; for example, kind 5, shape 1, subLevel 0 gives true.
    /// </summary>
    private bool IsSolidNeighbor(byte kind, byte value, byte shape, byte subLevel)
    {
        if (shape == 1)
            if (subLevel > 0)
                return false;

        if (kind == 2)
            return false;

        return true;
    }

    /// <summary>
    /// True only for kind 0 when either subLevel or shape is zero.
    /// </summary>
    private bool IsFaceLit(byte kind, byte value, byte shape, float subLevel)
    {
        if (kind == 0)
            if (subLevel == 0 || shape == 0)
                return true;
        return false;
    }

    /// <summary>
    /// Kind 2 is always shaded. Otherwise subLevel must be exactly 1.0 and shape positive, so
    /// subLevel 0.5 or 2 gives false.
    /// </summary>
    private bool IsFaceShaded(byte kind, byte value, byte shape, float subLevel)
    {
        if (kind == 2)
            return true;
        if (subLevel == 1 && shape > 0)
            return true;
        return false;
    }

    /// <summary>
    /// sd 8 gives TileTable.EmptyTile, and 1 to 5 give Tiles[2] only when type_dat is positive.
    /// Every other sd, including 0, gives null.
    /// </summary>
    public Chunk GetBlockDefinition(byte sd, float type_dat)
    {
        switch (sd)
        {
            case (byte)8:
                return TileTable.EmptyTile;
            case (byte)1:
            case (byte)2:
            case (byte)3:
            case (byte)4:
            case (byte)5:
                if (type_dat > 0)
                    return TileTable.Tiles[2];
                return null;
            default:
                break;
        }
        return null;
    }

    /// <summary>
    /// Passes the cell's kind, level and sub-level, so a kind-0 cell is resolved by its level.
    /// </summary>
    public Chunk GetCellDefinition(EntityRecord p_chunk)
    {
        return this.ResolveDefinition(p_chunk.Cell.GetKind(), p_chunk.Cell.GetLevel(), (float)p_chunk.Cell.GetSubLevel());
    }

    /// <summary>
    /// Any nonzero kind maps straight to TileTable.Tiles[kind] whatever the other arguments. Kind 0
    /// follows the GetBlockDefinition table on blockindex. For example, (0, 3, 0.5) gives Tiles[2],
    /// (0, 3, 0) gives null and (7, 3, 0) gives Tiles[7].
    /// </summary>
    public Chunk ResolveDefinition(byte mattypedata, byte blockindex, float chunkdatabit)
    {
        switch (mattypedata)
        {
            case (byte)0:
                {
                    switch (blockindex)
                    {
                        case (byte)8:
                            return TileTable.EmptyTile;
                        case (byte)1:
                        case (byte)2:
                        case (byte)3:
                        case (byte)4:
                        case (byte)5:
                            if (chunkdatabit > 0)
                                return TileTable.Tiles[2];
                            return null;
                        default:
                            break;
                    }
                }
                break;
            default:
                {
                    return TileTable.Tiles[mattypedata];
                }
        }
        return null;
    }

    /// <summary>
    /// Starts from true and refuses only these pairs: shape 0 with 0, 1 with 3 or 0, 3 with 1 or 0,
    /// 2 with 4 or 0, and 4 with 2 or 0. Shapes 5 and above never refuse. The test is not symmetric
    /// for shape 0: CanConnect(3, 0) is false but CanConnect(0, 3) is true, so argument order
    /// matters.
    /// </summary>
    private bool CanConnect(BlendLayout type, BlendLayout otherLayout)
    {
        bool flagIndicator = true;
        switch (type.Shape)
        {
            case (byte)0:
                {
                    if (otherLayout.Shape == 0)
                    {
                        flagIndicator = false;
                    }
                }
                break;
            case (byte)3:
                {
                    if (otherLayout.Shape == 1 || otherLayout.Shape == 0)
                    {
                        flagIndicator = false;
                    }
                }
                break;
            case (byte)1:
                {
                    if (otherLayout.Shape == 3 || otherLayout.Shape == 0)
                    {
                        flagIndicator = false;
                    }
                }
                break;
            case (byte)4:
                {
                    if (otherLayout.Shape == 2 || otherLayout.Shape == 0)
                    {
                        flagIndicator = false;
                    }
                }
                break;
            case (byte)2:
                {
                    if (otherLayout.Shape == 4 || otherLayout.Shape == 0)
                    {
                        flagIndicator = false;
                    }
                }
                break;
            case (byte)5:
            case (byte)6:
            case (byte)7:
            case (byte)8:
            case (byte)9:
            case (byte)10:
            case (byte)11:
            case (byte)12:
            case (byte)13:
                {
                    break;
                }
            default:
                break;
        }
        return flagIndicator;
    }

    /// <summary>
    /// Creates an entity with up to eight face slots for position wp. Each slot p gets a face with
    /// IsFluidFace 1 unless a neighbour blocks it. The entity is created lazily, so it stays null when
    /// shape is 0 or no face survives.
    /// </summary>
    private EntityRecord BuildCellFaces(ChunkContext context, SByteVector wp, byte shape, byte height)
    {
        EntityRecord record = null;

        if (shape != 0)
        {
            // check if the sides are clear too
            for (int p = 0; p < 8; p++)
            {
                // GetBlock is asked for the kind-0 layout of this shape and height in slot p. A
                // slot without a layout gets no face.
                BlendLayout layout = this.GetBlock((byte)0, shape, (float)height, (byte)p);
                if (layout != null)
                {
                    bool flag1 = true;
                    // Only shapes 1 to 5 look at a neighbour. Shapes 6 to 8 and any other shape
                    // keep every slot that has a layout.
                    switch (shape)
                    {
                        case 1:
                        case 2:
                        case 3:
                        case 4:
                        case 5:
                            {
                                // neighborContext starts as the caller's context, and WrapToChunk
                                // may replace it. If it comes back null, the neighbour is not
                                // checked and the face is kept.
                                ChunkContext neighborContext = context;
                                SByteVector pos10 = wp;
                                // The neighbour offset comes from the layout's SlopeAxis vector and is
                                // narrowed to sbyte before it is added.
                                pos10.X += (sbyte)layout.SlopeAxis.X;
                                pos10.Y += (sbyte)layout.SlopeAxis.Y;
                                pos10.Z += (sbyte)layout.SlopeAxis.Z;

                                // make pos10
                                this.WrapToChunk(ref neighborContext, ref pos10);
                                if (neighborContext != null)
                                {
                                    byte typ;
                                    byte dat;
                                    byte layer;
                                    byte nodat;
                                    // The outputs go to IsFaceVisible as kind, value, shape and
                                    // sub-level in that order. A neighbour of kind 2 drops the
                                    // face outright.
                                    neighborContext.Column.GetBlockQuad(pos10, out dat, out typ, out layer, out nodat);
                                    if (dat == 2)
                                    {
                                        flag1 = false;
                                    }
                                    bool flagger = this.IsFaceVisible(dat, typ, layer, nodat);
                                    if (flagger)
                                    {
                                        // When the neighbour passes IsFaceVisible, slots 1 and 3
                                        // are always dropped. Other slots survive only if the cell
                                        // above wp reads a positive byte and the cell above the
                                        // neighbour reads zero. For example, ti 4 and top 0 keeps
                                        // the face, while ti 0 or top 1 drops it.
                                        if (p == 1 || p == 3)
                                        {
                                            // cant go up
                                            flag1 = false;
                                        }
                                        else
                                        {
                                            byte ti;
                                            this.TryGetChunkByte(context, wp + IntVector3.Up, out ti);
                                            byte top;
                                            this.TryGetChunkByte(context, pos10 + IntVector3.Up, out top);
                                            if (ti <= 0 || top != 0)
                                            {
                                                flag1 = false;
                                            }
                                        }
                                    }
                                }
                            }
                            break;
                        case 6:
                        case 7:
                        case 8:
                            break;
                        default:
                            break;
                    }

                    if (flag1)
                    {
                        if (record == null)
                        {
                            // Every field of the rented record is set here: Code −1, Flags 0, a
                            // default Cell, Header wp, and a rented eight-slot Entries array whose
                            // dropped slots are not written.
                            record = Registry.Parsers.Rent();
                            record.Code = -1;
                            record.Flags = 0;
                            record.Cell = default(CellInfo);
                            record.Header = wp;
                            record.Entries = Registry.Validators.RentArray(8);
                        }
                        // Each surviving slot gets its own rented face with cleared RawLight and
                        // IsFluidFace 1. BuildChunkMeshes and MergeCellFaces test that field
                        // before emitting a face.
                        FaceData face = Registry.Importers.Rent();
                        face.RawLight = default(VertexChannels);
                        face.IsFluidFace = 1;
                        record.Entries[p] = face;
                    }
                }
            }
        }
        return record;
    }
    #endregion
    #endregion
}
