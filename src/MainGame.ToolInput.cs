using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

public sealed partial class MainGame : Game
{
    /// <summary>
    /// Places at the cell in front of the face that the camera ray hits, using a brush sized by
    /// Brightness. It does nothing when the ray hits no surface.
    /// </summary>
    private void PlaceWithBrush()
    {
        // The ray starts at cameraPosition and runs along this direction. Each trace below narrows
        // the components to float.
        DoubleVector3 direction = CreateCameraPosition();
        // The hit outputs are passed by ref, so they have to be definitely assigned before the
        // call. These starting values are overwritten when the trace reports a hit.
        GridCell2 hitCell;
        hitCell.X = -1;
        hitCell.Y = -1;
        hitCell.Z = -1;
        IntVector3 hitNormal = new IntVector3(1, 0, 0);
        float hitDistance = 0f;
        // Passes false as the boolean argument. RemoveWithBrush makes the same call with true and
        // is otherwise built the same way.
        if (TraceChunkSurfaces(chunks3, cameraPosition.X, cameraPosition.Y, cameraPosition.Z, (float)direction.X, (float)direction.Y, (float)direction.Z, false, ref hitCell, ref hitNormal, ref hitDistance))
        {
            BlockPosition hitBlock = RelativeToVoxel(hitCell);
            // Steps one cell out along the hit face's normal, so the brush lands in the open cell
            // next to the surface. For example, block (5,2,7) hit on its top face with normal
            // (0,1,0) gives target (5,3,7).
            BlockPosition target = hitBlock + hitNormal;

            // Every SpreadToNeighbor call for one brush stroke runs under a single hold of
            // lockObject.
            lock (lockObject)
            {
                // Brightness sets the brush size. A value of 1 touches the single target cell, 2
                // and 4 use the spherical brush, and any other value does nothing.
                switch (Brightness)
                {
                    default:
                        break;
                    case 1:
                        SpreadToNeighbor(target);
                        break;
                    case 2:
                    case 4:

                        // Each axis covers offsets from -Brightness/2 to +Brightness/2 using
                        // integer division. Brightness 2 gives -1..1, a 3×3×3 block, and
                        // Brightness 4 gives -2..2, a 5×5×5 block.
                        for (int i = 0; i < Brightness + 1; i++)
                        {
                            for (int j = 0; j < Brightness + 1; j++)
                            {
                                for (int k = 0; k < Brightness + 1; k++)
                                {
                                    BlockPosition brushCell = target;
                                    brushCell.X = brushCell.X + (i - Brightness / 2);
                                    brushCell.Y = brushCell.Y + (j - Brightness / 2);
                                    brushCell.Z = brushCell.Z + (k - Brightness / 2);
                                    // Keeps only the cells of the block whose DistanceTo the
                                    // target is under Brightness/2 + 0.5, which is 1.5 for
                                    // Brightness 2 and 2.5 for Brightness 4. This trims the cube's
                                    // corners.
                                    if (brushCell.DistanceTo(target) < Brightness / 2f + 0.5f)
                                    {
                                        SpreadToNeighbor(brushCell);
                                    }
                                }
                            }
                        }
                        break;
                }
            }
        }
    }
    /// <summary>
    /// Mirrors PlaceWithBrush step for step. The differences are that the trace gets true and each
    /// brush cell goes to ValidateCellTint.
    /// </summary>
    private void RemoveWithBrush()
    {
        DoubleVector3 direction = CreateCameraPosition();
        GridCell2 hitCell;
        hitCell.X = -1;
        hitCell.Y = -1;
        hitCell.Z = -1;
        IntVector3 hitNormal = new IntVector3(1, 0, 0);
        float hitDistance = 0f;

        if (TraceChunkSurfaces(chunks3, cameraPosition.X, cameraPosition.Y, cameraPosition.Z, (float)direction.X, (float)direction.Y, (float)direction.Z, true, ref hitCell, ref hitNormal, ref hitDistance))
        {
            BlockPosition hitBlock = RelativeToVoxel(hitCell);
            // Like placing, this acts on the cell one step along the hit normal, not on the hit
            // block itself.
            BlockPosition target = hitBlock + hitNormal;

            lock (lockObject)
            {
                switch (Brightness)
                {
                    default:
                        break;
                    case 1:
                        ValidateCellTint(target);
                        break;
                    case 2:
                    case 4:

                        for (int i = 0; i < Brightness + 1; i++)
                        {
                            for (int j = 0; j < Brightness + 1; j++)
                            {
                                for (int k = 0; k < Brightness + 1; k++)
                                {
                                    BlockPosition brushCell = target;
                                    brushCell.X = brushCell.X + (i - Brightness / 2);
                                    brushCell.Y = brushCell.Y + (j - Brightness / 2);
                                    brushCell.Z = brushCell.Z + (k - Brightness / 2);
                                    if (brushCell.DistanceTo(target) < Brightness / 2f + 0.5f)
                                    {
                                        ValidateCellTint(brushCell);
                                    }
                                }
                            }
                        }
                        break;
                }
            }
        }
    }
    /// <summary>
    /// Traces against chunk geometry, snaps the hit point to the closest of the three corners that
    /// TraceChunks returns, and calls EmitLightAt there.
    /// </summary>
    private void PlaceAtNearestEdge()
    {
        DoubleVector3 direction = CreateCameraPosition();
        SingleVector3 normal;
        normal.X = 1f;
        normal.Y = 0f;
        normal.Z = 0f;
        float hitDistance = 0f;
        DoubleVector3 vertexA = DoubleVector3.Zero;
        DoubleVector3 vertexB = DoubleVector3.Zero;
        DoubleVector3 vertexC = DoubleVector3.Zero;
        // On a hit, TraceChunks fills the normal, the distance along the ray and the three corner
        // positions vertexA to vertexC.
        if (TraceChunks(chunks3, cameraPosition.X, cameraPosition.Y, cameraPosition.Z, (float)direction.X, (float)direction.Y, (float)direction.Z, ref normal, ref hitDistance, ref vertexA, ref vertexB, ref vertexC))
        {
            // The point on the ray at hitDistance. It is used only to measure which corner lies
            // closest.
            DoubleVector3 hitPoint = cameraPosition + direction * (double)hitDistance;
            DoubleVector3 nearestVertex = vertexA;
            double nearestDistance, candidateDistance;
            DoubleVector3 toVertexA = hitPoint - vertexA;
            nearestDistance = toVertexA.Length();
            DoubleVector3 toVertexB = hitPoint - vertexB;
            candidateDistance = toVertexB.Length();
            // Uses strict less-than, so on a tie the earlier candidate wins, in the order vertexA,
            // vertexB, vertexC.
            if (candidateDistance < nearestDistance)
            {
                nearestDistance = candidateDistance;
                nearestVertex = vertexB;
            }
            candidateDistance = (hitPoint - vertexC).Length();
            if (candidateDistance < nearestDistance)
            {
                nearestDistance = candidateDistance;
                nearestVertex = vertexC;
            }
            // Replaces the exact hit point with the chosen corner, so the result always lands on
            // one of the three returned vertices.
            hitPoint = nearestVertex;
            EmitLightAt(hitPoint);
        }
    }
    /// <summary>
    /// Looks for a Blueprint whose box contains cell. On success, origin holds that box's minimum
    /// corner in world voxels, taken from the first match found. On failure it returns false and
    /// origin stays default.
    /// </summary>
    private bool TryFindSurfaceCell(BlockPosition cell, out BlockPosition origin)
    {
        origin = default(BlockPosition);
        ChunkCoord centerChunk = VoxelToChunk(cell);
        ChunkCoord chunk;

        BlockPosition top;
        // Each axis runs from centerChunk-1 up to, but not including, centerChunk+1. That visits
        // two chunks per axis, eight chunks in all.
        for (chunk.X = centerChunk.X - 1; chunk.X < centerChunk.X + 1; chunk.X++)
        {
            for (chunk.Y = centerChunk.Y - 1; chunk.Y < centerChunk.Y + 1; chunk.Y++)
            {
                for (chunk.Z = centerChunk.Z - 1; chunk.Z < centerChunk.Z + 1; chunk.Z++)
                {
                    ChunkColumn column = GetChunkAt(chunk);
                    // Chunks that GetChunkAt returns null for are skipped.
                    if (column != null)
                    {
                        foreach (Blueprint p in column.Observers)
                        {
                            // p.Offset is relative to the chunk's voxel origin. p.Origin acts as
                            // the box extent in the test below.
                            top = ChunkToVoxelOrigin(chunk) + p.Offset;
                            // The test is half-open: it includes the minimum corner and excludes
                            // top + Origin. With top.X = 10 and Origin.X = 4, cells 10 to 13 on X
                            // match.
                            if (cell.X >= top.X && cell.Y >= top.Y && cell.Z >= top.Z && cell.X < top.X + p.Origin.X && cell.Y < top.Y + p.Origin.Y && cell.Z < top.Z + p.Origin.Z)
                            {
                                origin = top;
                                return true;
                            }
                        }
                    }
                }
            }
        }
        return false;
    }
    /// <summary>
    /// Finds the block under the cursor and returns true when the ray hits a surface. cell stays
    /// default on a miss.
    /// </summary>
    private bool TryFindCursorCell(out BlockPosition cell)
    {
        cell = default(BlockPosition);
        DoubleVector3 direction = CreateCameraPosition();
        GridCell2 hitCell;
        hitCell.X = -1;
        hitCell.Y = -1;
        hitCell.Z = -1;
        IntVector3 hitNormal = new IntVector3(1, 0, 0);
        float distance = 0f;
        if (TraceChunkSurfaces(chunks3, cameraPosition.X, cameraPosition.Y, cameraPosition.Z, (float)direction.X, (float)direction.Y, (float)direction.Z, false, ref hitCell, ref hitNormal, ref distance))
        {
            // The exact hit point lies on the face between the hit block and the empty cell in
            // front of it.
            DoubleVector3 @min_point = cameraPosition + direction * (double)distance;
            // Backs off half a cell against the normal, so the point sits inside the hit block and
            // not on the shared face where either neighbour could be chosen. For example, x = 5.0
            // with normal +X becomes 4.5.
            @min_point -= hitNormal.ToDoubleVector() * 0.5;
            cell = DoubleToVoxel(@min_point);
            return true;
        }
        return false;
    }
    private bool CanSelectCell(BlockPosition cell)
    {
        return false;
    }
    /// <summary>
    /// Makes the panel whose tool names mat the selected panel.
    /// </summary>
    private void SelectTileByName(string @mat)
    {
        for (int i = 0; i < Panels.Length; i++)
        {
            if (Panels[i] != null)
            {
                if (Panels[i].Tool != null)
                {
                    // Only panels with tool code 9 are considered. In that case Tool.Y indexes
                    // Heroes, the same code that ProcessActionInput routes to SpawnObjectParts.
                    if (Panels[i].Tool.X == 9)
                    {
                        ChunkData senlist = Heroes[Panels[i].Tool.Y];
                        // The comparison ignores case through ToLower on both sides. The loop does
                        // not break, so when several panels match, the last one is selected. With
                        // no match, selectedIndex is unchanged.
                        if (senlist.Name.ToLower() == mat.ToLower())
                        {
                            selectedIndex = i;
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// Maps a block byte to a name from StringTable and selects the matching panel. Several byte
    /// values share one name.
    /// </summary>
    private void SelectTileByKey(byte @matOrItemRet)
    {
        switch (@matOrItemRet)
        {
            // The default case and the explicit list at the end have the same effect: they leave
            // the selection unchanged.
            default:
                break;
            case 19:
            case 20:
            case 21:
            case 22:
                SelectTileByName(StringTable.Get(328271277));
                break;
            case 33:
            case 34:
            case 35:
            case 36:
                SelectTileByName(StringTable.Get(328271289));
                break;
            case 37:
            case 38:
            case 39:
            case 40:
                SelectTileByName(StringTable.Get(328271173));
                break;
            case 54:
            case 57:
                SelectTileByName(StringTable.Get(328271344));
                break;
            case 31:
                SelectTileByName(StringTable.Get(328271257));
                break;
            case 2:
                SelectTileByName(StringTable.Get(328271238));
                break;
            case 3:
            case 4:
            case 5:
            case 6:
                SelectTileByName(StringTable.Get(328271185));
                break;
            case 11:
            case 12:
            case 13:
            case 14:
                SelectTileByName(StringTable.Get(328271205));
                break;
            case 27:
            case 28:
            case 29:
            case 30:
                SelectTileByName(StringTable.Get(328271217));
                break;
            case 7:
            case 8:
            case 9:
            case 10:
            case 15:
            case 16:
            case 17:
            case 18:
            case 23:
            case 24:
            case 25:
            case 26:
            case 32:
            case 41:
            case 42:
            case 43:
            case 44:
            case 45:
            case 46:
            case 47:
            case 48:
            case 49:
            case 50:
            case 51:
            case 52:
            case 53:
            case 55:
            case 56:
            case 58:
                break;
        }
    }
    /// <summary>
    /// Sets the active grid's Revision to the index of a face whose Stack.Kind equals matType. The
    /// first parameter does not take part in the search.
    /// </summary>
    private void SetSelectedLayerByKind(int @colorIndex, int matType)
    {
        ChunkSection @destColors = GetActiveGrid();
        // When GetActiveGrid returns null, nothing changes.
        if (@destColors != null)
        {
            for (int i = 0; i < @destColors.Faces.Length; i++)
            {
                if (@destColors.Faces[i] != null)
                {
                    if (@destColors.Faces[i].Stack != null)
                    {
                        // Faces with a null entry or a null Stack are skipped.
                        if (@destColors.Faces[i].Stack.Kind == matType)
                        {
                            // The loop does not break, so the last matching index wins. The cast
                            // to byte wraps indices above 255.
                            @destColors.Revision = (byte)i;
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// Picks tools from the block under the cursor. The first byte that ReadBlockPair returns picks
    /// the panel by name, and the second is matched against Stack.Kind to pick the layer.
    /// </summary>
    private bool HandleSelectKey(BlockPosition @avgNeedle)
    {
        byte @matOrItemRet;
        byte @colorIndexAt;
        this.ReadBlockPair(@avgNeedle, out @matOrItemRet, out @colorIndexAt);
        SelectTileByKey(@matOrItemRet);
        SetSelectedLayerByKind((int)@matOrItemRet, (int)@colorIndexAt);
        return false;
    }
    /// <summary>
    /// Handles the primary action key. Modifier handling on the cell under the cursor runs first,
    /// and the selected panel's tool only runs when none of those steps claimed the input.
    /// </summary>
    private void ProcessActionInput()
    {
        KeyboardState @k = Keyboard.GetState();
        bool @handled_key = false;
        BlockPosition cursorCell;
        if (TryFindCursorCell(out cursorCell))
        {
            // Left Alt copies the tool from the block under the cursor and blocks the tool
            // dispatch below. The Shift check that follows still runs.
            if (k.IsKeyDown(Keys.LeftAlt))
            {
                HandleSelectKey(cursorCell);
                handled_key = true;
            }
            // While Left Shift is held, the blueprint and structure checks in the else branch are
            // skipped entirely. Only CanSelectCell can then claim the input.
            if (k.IsKeyDown(Keys.LeftShift))
            {
                if (CanSelectCell(cursorCell))
                {
                    handled_key = true;
                }
            }
            else
            {
                // A blueprint box that contains the cursor cell takes priority over a structure
                // cell at the same spot.
                if (!handled_key)
                {
                    BlockPosition blueprintCorner;
                    if (TryFindSurfaceCell(cursorCell, out blueprintCorner))
                    {
                        SetVoxelFlagTwo(blueprintCorner);
                        handled_key = true;
                    }
                }
                if (!handled_key)
                {
                    // Cells whose block type has Layer above 1 get a refresh queued instead of a
                    // tool action.
                    if (IsStructureCell(cursorCell))
                    {
                        QueueVoxelRefresh(cursorCell);
                        handled_key = true;
                    }
                }
            }
        }

        // This step also runs when the ray misses, since a miss leaves handled_key false.
        if (!handled_key)
        {
            // Panels[selectedIndex] is used without a null check, so the selected slot has to hold
            // a panel. A null Tool, though, simply does nothing.
            Coordinate action = Panels[selectedIndex].Tool;
            if (action != null)
            {
                // Tool codes 1 to 6 share ApplyOperation, which receives the code itself. Codes 7
                // to 11 each have their own handler, and unknown codes are ignored.
                switch (action.X)
                {
                    default:
                        break;
                    case 6:
                    case 5:
                    case 4:
                    case 3:
                    case 2:
                    case 1:
                        ApplyOperation(action.X);
                        break;
                    case 7:
                        PlaceAtNearestEdge();
                        break;
                    case 8:
                        PlaceWithBrush();
                        break;
                    case 9:
                        SpawnObjectParts(action.Y);
                        break;
                    case 11:
                        RemoveWithBrush();
                        break;
                    case 10:
                        SpawnBlock();
                        break;
                }
            }
        }
    }
    /// <summary>
    /// Derives horizontal facing axes from center's X and Z. When type is 1, the choice depends on
    /// the quadrant, that is, the signs of X and Z. Otherwise it follows whichever of |X| and |Z|
    /// is larger, and ties go to the Z branch. The vertical output is always set before centerSide.
    /// </summary>
    private void GetFaceDirections(DoubleVector3 @center, out IntVector3 @centerSide, out IntVector3 @normalized, out IntVector3 @vertical, int @type)
    {
        // Example: center (3,0,-1) gives Right and Back both ways. For type 1 that is because X >=
        // 0 and Z < 0, and for other types because |3| > |-1|.
        if (type == 1)
        {
            if (center.X >= 0)
            {
                if (center.Z >= 0)
                {
                    vertical = IntVector3.Forward;
                    centerSide = IntVector3.Right;
                }
                else
                {
                    vertical = IntVector3.Right;
                    centerSide = IntVector3.Back;
                }
            }
            else
            {
                if (center.Z >= 0)
                {
                    vertical = IntVector3.Left;
                    centerSide = IntVector3.Forward;
                }
                else
                {
                    vertical = IntVector3.Back;
                    centerSide = IntVector3.Left;
                }
            }
        }
        else if (Math.Abs(center.X) > Math.Abs(center.Z))
        {
            if (center.X >= 0)
            {
                vertical = IntVector3.Right;
                centerSide = IntVector3.Back;
            }
            else
            {
                vertical = IntVector3.Left;
                centerSide = IntVector3.Forward;
            }
        }
        else
        {
            if (center.Z >= 0)
            {
                vertical = IntVector3.Forward;
                centerSide = IntVector3.Right;
            }
            else
            {
                vertical = IntVector3.Back;
                centerSide = IntVector3.Left;
            }
        }
        // The normalized output is always Up, whatever type and center are.
        normalized = IntVector3.Up;
    }
    /// <summary>
    /// Returns child n of the Heroes entry id. The index is not range-checked here.
    /// </summary>
    private ChunkData GetObjectVariant(int @id, int @n)
    {
        ChunkData @p = Heroes[id];
        return @p.GetChild(n);
    }
    private void LoadVariant(int @id)
    {
        ChunkData @p = GetObjectVariant(id, 4);
    }
    /// <summary>
    /// Builds the Heroes object id at the surface under the cursor. The variant is chosen by
    /// Brightness. It is written either as one voxel-data block or box by box with rotation and
    /// optional vertical mirroring.
    /// </summary>
    private void SpawnObjectParts(int @id)
    {
        DoubleVector3 direction = CreateCameraPosition();
        GridCell2 hitCell;
        hitCell.X = -1;
        hitCell.Y = -1;
        hitCell.Z = -1;
        IntVector3 hitNormal = new IntVector3(1, 0, 0);
        float hitDistance = 0f;
        if (TraceChunkSurfaces(chunks3, cameraPosition.X, cameraPosition.Y, cameraPosition.Z, (float)direction.X, (float)direction.Y, (float)direction.Z, false, ref hitCell, ref hitNormal, ref hitDistance))
        {
            DoubleVector3 hitPoint = cameraPosition + direction * (double)hitDistance;
            int width = 0;
            int height = 0;
            int depth = 0;
            IntVector3 axisU, axisV, up, right, facing;
            DoubleVector3 origin;
            // ResolveMovement supplies the placement frame (up, right and facing) and the origin
            // the object is built from. It may also adjust hitPoint.
            ResolveMovement(direction, hitNormal, ref hitPoint, @id, out axisU, out axisV, out width, out height, out depth, out up, out right, out facing, out origin);
            ChunkData item = Heroes[id];
            // Brightness doubles as the child index here. The size of this variant, not of the
            // base item, drives the placement below.
            ChunkData variant = GetObjectVariant(id, Brightness);
            IntVector3 size = variant.GetSize();

            bool flipVertical = false;
            // For PlacementMode 1, aiming upward (direction.Y > 0) mirrors the object vertically.
            if (item.PlacementMode == 1)
            {
                if (direction.Y > 0)
                {
                    flipVertical = true;
                }
            }

            // Moves half a cell along up, right and facing before flooring. This picks the cell on
            // the positive side of each axis from the origin corner.
            origin = origin + up.ToDoubleVector() * 0.5;
            origin = origin + right.ToDoubleVector() * 0.5;
            origin = origin + facing.ToDoubleVector() * 0.5;

            // Example: origin (2,3,4) with up (0,1,0), right (1,0,0) and facing (0,0,-1) moves to
            // (2.5,3.5,3.5), which floors to anchor (2,3,3).
            BlockPosition anchor = new BlockPosition((int)Math.Floor(origin.X), (int)Math.Floor(origin.Y), (int)Math.Floor(origin.Z));

            if (variant.HasVariant())
            {
                lock (lockObject)
                {
                    BlockPosition startCorner = new BlockPosition(anchor.X, anchor.Y, anchor.Z);
                    IntVector3 rotatedSize = size;

                    // When the object faces along X, its footprint turns a quarter, so X and Z
                    // swap. For example, size (3,2,5) becomes (5,2,3).
                    if (facing.X != 0)
                    {
                        rotatedSize.X = size.Z;
                        rotatedSize.Z = size.X;
                    }
                    // For some facings, startCorner is moved away from anchor by size-1 along Left
                    // or Back, depending on the facing.
                    if (facing.Z == -1)
                    {
                        startCorner = startCorner + (IntVector3.Left * (size.X - 1));
                        startCorner = startCorner + (IntVector3.Back * (size.Z - 1));
                    }
                    if (facing.X == 1)
                    {
                        startCorner = startCorner + (IntVector3.Back * (size.X - 1));
                    }
                    if (facing.X == -1)
                    {
                        startCorner = startCorner + (IntVector3.Left * (size.Z - 1));
                    }
                    // anchor - startCorner gives the anchor's position inside the box, so
                    // SetVoxelData knows where the object's origin lies.
                    SetVoxelData(startCorner, rotatedSize, anchor - startCorner, @id, facing, right);
                }
            }
            else
            {
                lock (lockObject)
                {
                    // Each box entry writes one cell, so the entry count sets how many cells are
                    // touched.
                    foreach (BlockEntry2 box in variant.Boxes)
                    {
                        SByteVector offset = box.Extent;

                        if (flipVertical)
                        {
                            // Mirrors the Y offset within the variant's height. With size.Y = 4,
                            // offset 0 becomes 3 and offset 3 becomes 0.
                            offset.Y = (sbyte)(-offset.Y + size.Y - 1);
                        }

                        BlockPosition cell = new BlockPosition(anchor.X, anchor.Y, anchor.Z);

                        // Entry offsets are in object space and are mapped onto the world frame,
                        // with X along right, Y along up and Z along facing.
                        cell = cell + right * (int)offset.X;
                        cell = cell + up * (int)offset.Y;
                        cell = cell + facing * (int)offset.Z;


                        byte blockId = box.Layer;
                        // Layer 0 passes through unrotated. Any other layer is turned to match
                        // facing.
                        if (box.Layer != 0)
                        {
                            blockId = RotateBlock(box.Layer, facing);
                        }


                        // Mirroring is applied after rotation, to the already rotated id.
                        if (flipVertical)
                        {
                            blockId = GetMirroredBlock(blockId);
                        }


                        // Entries with a non-zero Group are queued. Entries with Group 0 are
                        // written straight into the world.
                        if (box.Group != 0)
                        {
                            // The high nibble of Mask becomes the first byte and the low nibble
                            // the second. For example, Mask 0x35 splits into 3 and 5.
                            QueueVoxelEdit(cell, blockId, box.Group, (byte)(box.Mask >> 4), (byte)(box.Mask & 15));
                        }
                        else
                        {
                            SetVoxelKindInWorld(cell, blockId, (byte)(box.Mask >> 4), (byte)(box.Mask & 15));
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// Gives the vertically mirrored id by reading FourthByte from the tile's TileTable entry.
    /// </summary>
    private byte GetMirroredBlock(byte @matAtTarget)
    {
        Chunk @matAt = TileTable.Tiles[(int)matAtTarget];
        return @matAt.FourthByte;
    }
    /// <summary>
    /// Turns a block id to match a horizontal facing by stepping through ThirdByte links in
    /// TileTable. Each step moves one position in that chain.
    /// </summary>
    private byte RotateBlock(byte @matOrItemRet, IntVector3 @normalized)
    {
        // The step count is 0 for +Z, 1 for +X, 2 for -Z and 3 for -X. Facings with no such
        // component, such as pure Y, keep 0 and return the id unchanged.
        int i = 0;
        if (normalized.Z == 1)
        {
            i = 0;
        }
        if (normalized.X == 1)
        {
            i = 1;
        }
        if (normalized.Z == -1)
        {
            i = 2;
        }
        if (normalized.X == -1)
        {
            i = 3;
        }
        // Example: facing -X follows ThirdByte three times, from matOrItemRet through two
        // intermediate ids to the result.
        for (int j = 0; j < i; j++)
        {
            Chunk _m = TileTable.Tiles[(int)matOrItemRet];
            matOrItemRet = _m.ThirdByte;
        }
        return matOrItemRet;
    }
    /// <summary>
    /// Handles the secondary action key. A blueprint box under the cursor takes priority, and
    /// otherwise the selected panel's tool runs its secondary handler.
    /// </summary>
    private void ProcessSecondaryInput()
    {
        KeyboardState k = Keyboard.GetState();
        BlockPosition blueprintCorner;
        BlockPosition cursorCell;
        bool handled_key = false;

        if (TryFindCursorCell(out cursorCell))
        {
            if (TryFindSurfaceCell(cursorCell, out blueprintCorner))
            {
                // Left Shift chooses SetVoxelFlagOne for the blueprint corner, and otherwise
                // SetVoxelFlagTwo is set. Either way, the tool dispatch is skipped.
                if (k.IsKeyDown(Keys.LeftShift))
                {
                    SetVoxelFlagOne(blueprintCorner);
                }
                else
                {
                    SetVoxelFlagTwo(blueprintCorner);
                }
                handled_key = true;
            }
        }

        if (!handled_key)
        {
            // As in ProcessActionInput, the selected slot must hold a panel for this lookup to
            // work.
            Coordinate action = Panels[selectedIndex].Tool;
            if (action != null)
            {
                // Tool codes map to different handlers here than for the primary key. Code 9 uses
                // SpawnObjectType, and codes 1 to 6 go through FillArea.
                switch (action.X)
                {
                    default:
                        break;
                    case 9:
                        SpawnObjectType(action.Y);
                        break;
                    case 11:
                        RemoveStructureBrush();
                        break;
                    case 10:
                        RemoveCell();
                        break;
                    case 8:
                        PlaceStructureBrush();
                        break;
                    case 7:
                        PlaceStructureNearest();
                        break;
                    case 1:
                    case 2:
                    case 3:
                    case 4:
                    case 5:
                    case 6:
                        FillArea(action.X);
                        break;
                }
            }
            else
            {
                // A panel with no tool falls back to SpawnObjectType for MainSlotIndex.
                SpawnObjectType(MainSlotIndex);
            }
        }
    }
    /// <summary>
    /// Plays alertSound and clears cells with the same spherical brush as PlaceWithBrush. Unlike
    /// that method, it centers on the hit block itself, not the cell in front of the face.
    /// </summary>
    private void PlaceStructureBrush()
    {
        DoubleVector3 direction = CreateCameraPosition();
        GridCell2 hitCell;
        hitCell.X = -1;
        hitCell.Y = -1;
        hitCell.Z = -1;
        IntVector3 hitNormal = new IntVector3(1, 0, 0);
        float hitDistance = 0f;
        if (TraceChunkSurfaces(chunks3, cameraPosition.X, cameraPosition.Y, cameraPosition.Z, (float)direction.X, (float)direction.Y, (float)direction.Z, false, ref hitCell, ref hitNormal, ref hitDistance))
        {
            alertSound.Play();
            BlockPosition hitBlock = RelativeToVoxel(hitCell);
            // There is no offset along the normal, so the brush starts inside the surface.
            BlockPosition target = hitBlock;
            lock (lockObject)
            {
                switch (Brightness)
                {
                    default:
                        break;
                    case 1:
                        ClearCell(target);
                        break;
                    case 2:
                    case 4:

                        for (int i = 0; i < Brightness + 1; i++)
                        {
                            for (int j = 0; j < Brightness + 1; j++)
                            {
                                for (int k = 0; k < Brightness + 1; k++)
                                {
                                    BlockPosition brushCell = target;
                                    brushCell.X = brushCell.X + (i - Brightness / 2);
                                    brushCell.Y = brushCell.Y + (j - Brightness / 2);
                                    brushCell.Z = brushCell.Z + (k - Brightness / 2);
                                    if (brushCell.DistanceTo(target) < Brightness / 2f + 0.5f)
                                    {
                                        ClearCell(brushCell);
                                    }
                                }
                            }
                        }
                        break;
                }
            }
        }
    }
    /// <summary>
    /// A brush that calls RedrawCell. It traces with true, centers on the hit block and plays no
    /// sound.
    /// </summary>
    private void RemoveStructureBrush()
    {
        DoubleVector3 direction = CreateCameraPosition();
        GridCell2 hitCell;
        hitCell.X = -1;
        hitCell.Y = -1;
        hitCell.Z = -1;
        IntVector3 hitNormal = new IntVector3(1, 0, 0);
        float hitDistance = 0f;
        if (TraceChunkSurfaces(chunks3, cameraPosition.X, cameraPosition.Y, cameraPosition.Z, (float)direction.X, (float)direction.Y, (float)direction.Z, true, ref hitCell, ref hitNormal, ref hitDistance))
        {
            BlockPosition hitBlock = RelativeToVoxel(hitCell);
            BlockPosition target = hitBlock;
            lock (lockObject)
            {
                switch (Brightness)
                {
                    default:
                        break;
                    case 1:
                        RedrawCell(target);
                        break;
                    case 2:
                    case 4:
                        for (int i = 0; i < Brightness + 1; i++)
                        {
                            for (int j = 0; j < Brightness + 1; j++)
                            {
                                for (int k = 0; k < Brightness + 1; k++)
                                {
                                    BlockPosition brushCell = target;
                                    brushCell.X = brushCell.X + (i - Brightness / 2);
                                    brushCell.Y = brushCell.Y + (j - Brightness / 2);
                                    brushCell.Z = brushCell.Z + (k - Brightness / 2);
                                    if (brushCell.DistanceTo(target) < Brightness / 2f + 0.5f)
                                    {
                                        RedrawCell(brushCell);
                                    }
                                }
                            }
                        }
                        break;
                }
            }
        }
    }
    /// <summary>
    /// Works like PlaceAtNearestEdge, including the tie rule for the nearest corner. It differs
    /// only by playing alertSound and calling EmitLightAroundPoint at the chosen corner.
    /// </summary>
    private void PlaceStructureNearest()
    {
        DoubleVector3 direction = CreateCameraPosition();
        SingleVector3 normal;
        normal.X = 1f;
        normal.Y = 0f;
        normal.Z = 0f;
        float hitDistance = 0f;
        DoubleVector3 vertexA = DoubleVector3.Zero;
        DoubleVector3 vertexB = DoubleVector3.Zero;
        DoubleVector3 vertexC = DoubleVector3.Zero;
        if (TraceChunks(chunks3, cameraPosition.X, cameraPosition.Y, cameraPosition.Z, (float)direction.X, (float)direction.Y, (float)direction.Z, ref normal, ref hitDistance, ref vertexA, ref vertexB, ref vertexC))
        {
            alertSound.Play();
            DoubleVector3 hitPoint = cameraPosition + direction * (double)hitDistance;
            DoubleVector3 nearestVertex = vertexA;
            double nearestDistance, candidateDistance;
            DoubleVector3 toVertexA = hitPoint - vertexA;
            nearestDistance = toVertexA.Length();
            DoubleVector3 toVertexB = hitPoint - vertexB;
            candidateDistance = toVertexB.Length();
            if (candidateDistance < nearestDistance)
            {
                nearestDistance = candidateDistance;
                nearestVertex = vertexB;
            }
            candidateDistance = (hitPoint - vertexC).Length();
            if (candidateDistance < nearestDistance)
            {
                nearestDistance = candidateDistance;
                nearestVertex = vertexC;
            }
            hitPoint = nearestVertex;
            EmitLightAroundPoint(hitPoint);
        }
    }
    /// <summary>
    /// Returns true when the cell has a light node whose material indexes a BlockTypes entry with
    /// Layer above 1. A missing node or a null entry returns false.
    /// </summary>
    private bool IsStructureCell(BlockPosition @away)
    {
        GridEntry @pl = FindLightNode(away);
        if (@pl != null)
        {
            ChunkMesh @ms = BlockTypes[(int)@pl.Material.GetValue()];
            if (ms != null)
            {
                if (ms.Layer > 1)
                {
                    return true;
                }
            }
        }
        return false;
    }
    /// <summary>
    /// Releases only the hit block, under lockObject. Nothing happens when the ray misses.
    /// </summary>
    private void RemoveCell()
    {
        DoubleVector3 direction = CreateCameraPosition();
        GridCell2 hitCell;
        hitCell.X = -1;
        hitCell.Y = -1;
        hitCell.Z = -1;
        IntVector3 hitNormal = new IntVector3(1, 0, 0);
        float hitDistance = 0f;
        if (TraceChunkSurfaces(chunks3, cameraPosition.X, cameraPosition.Y, cameraPosition.Z, (float)direction.X, (float)direction.Y, (float)direction.Z, false, ref hitCell, ref hitNormal, ref hitDistance))
        {
            BlockPosition hitBlock = RelativeToVoxel(hitCell);
            lock (lockObject)
            {
                ReleaseCell(hitBlock);
            }
        }
    }
    /// <summary>
    /// Tries to remove a slab of solid blocks behind the hit face, sized by ResolveMovement for
    /// itemIndex. A 2D mask marks which cells belong to the slab. Layers are then collected going
    /// inward until a layer reaches beyond the slab's outline. The removal depends on weight and
    /// chance.
    /// </summary>
    private void SpawnObjectType(int itemIndex)
    {
        DoubleVector3 direction = CreateCameraPosition();
        GridCell2 hitCell;
        hitCell.X = -1;
        hitCell.Y = -1;
        hitCell.Z = -1;
        IntVector3 hitNormal = new IntVector3(1, 0, 0);
        float hitDistance = 0f;
        if (TraceChunkSurfaces(chunks3, cameraPosition.X, cameraPosition.Y, cameraPosition.Z, (float)direction.X, (float)direction.Y, (float)direction.Z, false, ref hitCell, ref hitNormal, ref hitDistance))
        {
            DoubleVector3 hitPoint = cameraPosition + direction * (double)hitDistance;
            ChunkData item = Heroes[itemIndex];
            item.GetSize();
            // Points from the face into the surface. The second pass and the layers below step
            // along this direction.
            IntVector3 inward = -hitNormal;
            IntVector3 along, across, up, right, facing;
            DoubleVector3 origin;
            int width = 0, height = 0, depth = 0;
            ResolveMovement(direction, hitNormal, ref hitPoint, itemIndex, out along, out across, out width, out height, out depth, out up, out right, out facing, out origin);
            // Starts at hitPoint, moves back by half the footprint along both axes, then forward
            // half a cell, then half a cell out along the normal. After flooring, this gives the
            // footprint's first cell in the open layer in front of the face.
            DoubleVector3 cornerCenter = hitPoint + -along.ToDoubleVector() * (double)width * 0.5;
            cornerCenter = cornerCenter + -across.ToDoubleVector() * (double)height * 0.5;
            cornerCenter = cornerCenter + along.ToDoubleVector() * 0.5;
            cornerCenter = cornerCenter + across.ToDoubleVector() * 0.5;
            cornerCenter = cornerCenter + hitNormal.ToDoubleVector() * 0.5;
            // Floor and not truncation, so negative coordinates land on the correct cell. For
            // example, -0.5 floors to -1.
            IntVector3 maskOrigin = new IntVector3((int)Math.Floor(cornerCenter.X), (int)Math.Floor(cornerCenter.Y), (int)Math.Floor(cornerCenter.Z));
            // Adds a one-cell border on every side. The mask is (height+2) by (width+2) and is
            // indexed as [j*acrossCount + i], with i across and j along.
            int acrossCount = height + 2;
            int alongCount = width + 2;
            maskOrigin = maskOrigin + (-across);
            maskOrigin = maskOrigin + (-along);
            // Mask values: 0 means open, 1 means part of the slab, and 2 means blocked. A blocked
            // cell stops the slab from including that column.
            int[] mask = new int[acrossCount * alongCount];
            for (int i = 0; i < acrossCount; i++)
            {
                for (int j = 0; j < alongCount; j++)
                {
                    BlockPosition cell = new BlockPosition(maskOrigin.X, maskOrigin.Y, maskOrigin.Z);
                    cell = cell + across * i;
                    cell = cell + along * j;
                    // This first pass samples the layer in front of the face. Anything solid
                    // there, border or inner, marks the column as blocked.
                    int kind = GetBlockType(cell);
                    if (kind != 0)
                    {
                        mask[j * acrossCount + i] = 2;
                    }
                    else
                    {
                        mask[j * acrossCount + i] = 0;
                    }
                }
            }
            // The second pass and all later layers use the surface layer, one step inward.
            maskOrigin = maskOrigin + inward;
            for (int i = 0; i < acrossCount; i++)
            {
                for (int j = 0; j < alongCount; j++)
                {
                    BlockPosition probe = new BlockPosition(maskOrigin.X, maskOrigin.Y, maskOrigin.Z);
                    probe = probe + across * i;
                    probe = probe + along * j;
                    // Inner cells that are solid and not already blocked join the slab as 1. Solid
                    // border cells become 2, so the slab cannot continue into the material around
                    // it.
                    if (i > 0 && j > 0 && i < acrossCount - 1 && j < alongCount - 1)
                    {
                        int innerKind = GetBlockType(probe);
                        if (innerKind != 0)
                        {
                            if (mask[j * acrossCount + i] != 2)
                            {
                                mask[j * acrossCount + i] = 1;
                            }
                        }
                    }
                    else
                    {
                        int edgeKind = GetBlockType(probe);
                        if (edgeKind != 0)
                        {
                            mask[j * acrossCount + i] = 2;
                        }
                    }
                }
            }
            LinkedList<BlockPosition> cells = new LinkedList<BlockPosition>();
            lock (lockObject)
            {
                // Layer i lies i steps inward from the surface layer. At most depth layers are
                // taken.
                for (int i = 0; i < depth; i++)
                {
                    bool touchesNeighbour = false;
                    for (int j = 0; j < acrossCount; j++)
                    {
                        for (int k = 0; k < alongCount; k++)
                        {
                            // Blocked columns are ignored. A solid cell in a column marked 0 means
                            // the material reaches outside the outline, and that ends the
                            // collection.
                            int maskValue = mask[k * acrossCount + j];
                            if (maskValue != 2)
                            {
                                BlockPosition layerCell = new BlockPosition(maskOrigin.X, maskOrigin.Y, maskOrigin.Z);
                                layerCell = layerCell + across * j;
                                layerCell = layerCell + along * k;
                                layerCell = layerCell + inward * i;
                                int layerKind = GetBlockType(layerCell);
                                if (layerKind != 0)
                                {
                                    if (mask[k * acrossCount + j] != 1)
                                    {
                                        touchesNeighbour = true;
                                    }
                                }
                            }
                        }
                    }
                    // A layer is added only when none of its open columns hold a solid cell. Every
                    // column marked 1 is added, even where that cell is empty at this depth.
                    if (!touchesNeighbour)
                    {
                        for (int j = 0; j < acrossCount; j++)
                        {
                            for (int k = 0; k < alongCount; k++)
                            {
                                BlockPosition objectCell = new BlockPosition(maskOrigin.X, maskOrigin.Y, maskOrigin.Z);
                                if (mask[k * acrossCount + j] == 1)
                                {
                                    objectCell = objectCell + across * j;
                                    objectCell = objectCell + along * k;
                                    objectCell = objectCell + inward * i;
                                    cells.AddLast(objectCell);
                                }
                            }
                        }
                    }
                    else
                    {
                        // The first layer that touches a neighbour ends the loop. Layers deeper
                        // than that are never examined, even if they would qualify.
                        break;
                    }
                }
            }
            // Sums the weight of floor blocks. The heaviest floor block, where the first one wins
            // ties, chooses the sound. allFlagged stays true only if every cell reports its flag.
            int totalWeight = 0;
            int heaviestType = 0;
            int heaviestWeight = 1;
            bool allFlagged = true;
            foreach (BlockPosition candidate in cells)
            {
                byte tileId;
                byte tileMeta;
                bool flagged;
                // An unflagged cell clears allFlagged. Every collected cell is read, whether or
                // not it is a floor block.
                ReadBlockFlags(candidate, out tileId, out tileMeta, out flagged);
                if (!flagged)
                {
                    allFlagged = false;
                }
                if (IsFloorBlock(tileId, tileMeta))
                {
                    // Floor blocks with meta 0 add no weight and do not take part in the sound
                    // choice.
                    if (tileMeta != 0)
                    {
                        BlockType blockType = blockTypes[tileMeta];
                        totalWeight += blockType.Weight;
                        if (heaviestType == 0)
                        {
                            heaviestType = tileMeta;
                            heaviestWeight = blockType.Weight;
                        }
                        else
                        {
                            if (blockType.Weight > heaviestWeight)
                            {
                                heaviestType = tileMeta;
                                heaviestWeight = blockType.Weight;
                            }
                        }
                    }
                }
            }
            // A sound plays only when at least one weighted floor block was found, even if the
            // removal then fails.
            if (heaviestType != 0)
            {
                BlockType heaviestBlockType = blockTypes[heaviestType];
                PlaySoundByIndex(heaviestBlockType.Cost);
            }
            bool shouldRemove = false;
            // Removal is guaranteed when mode is 1 or when every collected cell was flagged,
            // including the case where no cells were collected.
            if (mode == 1 || allFlagged)
            {
                shouldRemove = true;
            }
            else
            {
                // The weight is clamped to at least 1, which avoids dividing by zero and sets the
                // threshold at 1024 at most.
                if (totalWeight < 1)
                {
                    totalWeight = 1;
                }
                // The threshold is 1024 divided by the total weight, rounded to nearest. A weight
                // of 8 gives 128, and 3 gives 341.
                float removeChance = 1.0f / ((float)totalWeight) * 1024;
                int removeThreshold = (int)(removeChance + 0.5);
                // pendingJobs goes up on every attempt, so successive attempts hash different
                // inputs.
                if (rainfallNoise.Hash1(pendingJobs++) < (removeThreshold))
                {
                    shouldRemove = true;
                }
            }
            if (shouldRemove)
            {
                lock (lockObject)
                {
                    foreach (BlockPosition releasedCell in cells)
                    {
                        ReleaseCell(releasedCell);
                    }
                }
            }
        }
    }
    /// <summary>
    /// Plays a sound from sfxTable at index soundMat. An index at or past the end, or an empty
    /// slot, plays nothing.
    /// </summary>
    private void PlaySoundByIndex(int @soundMat)
    {
        if (soundMat < sfxTable.Length)
        {
            if (sfxTable[soundMat] != null)
            {
                sfxTable[soundMat].Play();
            }
        }
    }
    /// <summary>
    /// Releases a Brightness-sized region at the hit. Tool 6 clears a square aligned to the face's
    /// layout axes, and other tools clear a cube. The elapsed time is always passed to
    /// SharedState.SetScale, even when the ray misses.
    /// </summary>
    private void FillArea(int tool)
    {
        PerformanceTimer timer = new PerformanceTimer();
        timer.Restart();
        DoubleVector3 direction = CreateCameraPosition();
        GridCell2 hitCell;
        hitCell.X = -1;
        hitCell.Y = -1;
        hitCell.Z = -1;
        // The normal starts at (1,1,1), but it is only used after a hit has set it.
        IntVector3 hitNormal = new IntVector3(1, 1, 1);
        float hitDistance = 0f;
        if (TraceChunkSurfaces(chunks3, cameraPosition.X, cameraPosition.Y, cameraPosition.Z, (float)direction.X, (float)direction.Y, (float)direction.Z, false, ref hitCell, ref hitNormal, ref hitDistance))
        {
            alertSound.Play();
            DoubleVector3 normalVector = hitNormal.ToDoubleVector();
            DoubleVector3 brushOrigin = cameraPosition + direction * (double)hitDistance;
            // Moves the brush centre Brightness/2 into the surface along the normal, so the cube
            // sits inside the material.
            brushOrigin = brushOrigin - hitNormal.ToDoubleVector() * (double)(Brightness * 0.5f);
            if (tool == 6)
            {
                int faceCode = TileTable.GetDirectionCode(hitNormal);
                // The layout for the hit face comes from its direction code and supplies the U, V,
                // slope and North axes.
                BlendLayout layout = FindBlock((byte)2, (byte)faceCode);
                DoubleVector3 toCamera = cameraPosition - brushOrigin;
                toCamera.Normalize();
                IntVector3 axisU = layout.AxisU;
                IntVector3 axisV = layout.AxisV;
                IntVector3 slopeAxis = layout.SlopeAxis;
                // When the camera lines up more with AxisU than with AxisV, the axes are swapped:
                // U becomes AxisV and V becomes North.
                if (Math.Abs(toCamera.Dot(layout.AxisU.ToDoubleVector())) > Math.Abs(toCamera.Dot(layout.AxisV.ToDoubleVector())))
                {
                    axisU = layout.AxisV;
                    axisV = layout.North;
                }
                // Tool 6 starts again from the raw hit point and drops half a cell inward to find
                // the hit block.
                brushOrigin = cameraPosition + direction * (double)hitDistance;
                DoubleVector3 blockCenter = brushOrigin - normalVector * 0.5;
                IntVector3 blockPosition = new IntVector3((int)Math.Floor(blockCenter.X), (int)Math.Floor(blockCenter.Y), (int)Math.Floor(blockCenter.Z));
                // Flips negative components to +1, so that the dot products below give signed
                // world coordinates along each axis.
                if (axisU.X == -1)
                {
                    axisU.X = 1;
                }
                if (axisU.Y == -1)
                {
                    axisU.Y = 1;
                }
                if (axisU.Z == -1)
                {
                    axisU.Z = 1;
                }
                if (slopeAxis.X == -1)
                {
                    slopeAxis.X = 1;
                }
                if (slopeAxis.Y == -1)
                {
                    slopeAxis.Y = 1;
                }
                if (slopeAxis.Z == -1)
                {
                    slopeAxis.Z = 1;
                }

                // With unit axes, x, y and z are the hit block's coordinates along U, V and the
                // slope axis.
                int x = blockPosition.Dot(axisU);
                int y = blockPosition.Dot(axisV);
                int z = blockPosition.Dot(slopeAxis);

                // Clearing the low bits rounds down to a multiple of Brightness, which only works
                // when Brightness is a power of two. With Brightness 4, 13 becomes 12 and -3
                // becomes -4. The y coordinate is left as is.
                z = z - (z & (Brightness - 1));
                x = x - (x & (Brightness - 1));


                // Rebuilds a world position from the snapped coordinates.
                IntVector3 corner = axisU * x + axisV * y + slopeAxis * z;

                lock (lockObject)
                {
                    // Clears a Brightness × Brightness square across U and the slope axis, one
                    // cell thick along V.
                    for (int i = 0; i < Brightness; i++)
                    {
                        for (int j = 0; j < Brightness; j++)
                        {
                            int thisX = corner.X + axisU.X * j + slopeAxis.X * i;
                            int thisY = corner.Y + axisU.Y * j + slopeAxis.Y * i;
                            int thisZ = corner.Z + axisU.Z * j + slopeAxis.Z * i;

                            ReleaseCell(new BlockPosition(thisX, thisY, thisZ));
                        }
                    }
                }
            }
            else
            {
                // Centres a Brightness-wide cube on brushOrigin. With Brightness 4 and X = 10.3,
                // 10.3 - 2 + 0.5 floors to 8, so the cube covers 8 to 11.
                int x = (int)Math.Floor(brushOrigin.X - Brightness * 0.5 + 0.5);
                int y = (int)Math.Floor(brushOrigin.Y - Brightness * 0.5 + 0.5);
                int z = (int)Math.Floor(brushOrigin.Z - Brightness * 0.5 + 0.5);
                // With snapToGrid set, the cube is aligned to multiples of Brightness instead,
                // starting from the hit block. X = 13.5 with Brightness 4 floors 3.375 to 3 and
                // gives 12, and -0.5 gives -4.
                if (snapToGrid)
                {
                    brushOrigin = cameraPosition + direction * (double)hitDistance;
                    brushOrigin = brushOrigin - hitNormal.ToDoubleVector() * 0.5;
                    x = (int)Math.Floor(brushOrigin.X / Brightness);
                    y = (int)Math.Floor(brushOrigin.Y / Brightness);
                    z = (int)Math.Floor(brushOrigin.Z / Brightness);
                    x *= Brightness;
                    y *= Brightness;
                    z *= Brightness;
                }
                lock (lockObject)
                {
                    for (int i = 0; i < Brightness; i++)
                    {
                        for (int j = 0; j < Brightness; j++)
                        {
                            for (int k = 0; k < Brightness; k++)
                            {
                                int thisX = x + i;
                                int thisY = y + j;
                                int thisZ = z + k;
                                ReleaseCell(new BlockPosition(thisX, thisY, thisZ));
                            }
                        }
                    }
                }
            }
            // This runs only after a hit, once the region has been released and the lock has been
            // let go.
            Initialize2();
        }
        // Reports the time spent in milliseconds, whether or not anything was cleared.
        SharedState.SetScale(timer.ElapsedMilliseconds());
    }
}
