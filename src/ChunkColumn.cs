/*
 * Stores a 32×32×32 block of cells as 32 horizontal layers (TileChunk), one per Y level, each
 * addressed by X and Z. It offers recursive ray queries and many per-cell readers and writers.
 * Readers go through GetChunk or the array directly and return zero, null or true defaults when a
 * layer slot is empty. Writers go through GetOrLoadChunk, which rents the layer on first use. The
 * ray methods split the 0..32 cube into eight octants and descend only into boxes the ray crosses.
 * At unit cells they keep the nearest hit in ref arguments shared across the whole recursion, so
 * the caller seeds those arguments (hit.X = -1, or found = false) before the first call. Positions
 * are column-local sbyte vectors; mesh hits come back in world space using ChunkKey times 32.
 */
using System;
using System.Collections.Generic;

public sealed class ChunkColumn
{
    public byte SkyLightSum;

    public LinkedList<Blueprint> Observers = new LinkedList<Blueprint>();

    /// <summary>
    /// Shared by every instance: each constructor call copies it into InstanceId and then
    /// increments it, so ids follow construction order starting from 0 unless other code writes
    /// this public field.
    /// </summary>
    public static int InstanceCount;

    public bool NeedsRebuild;

    public bool IsLoaded;

    public bool IsEnabled = true;

    public int Version;

    public int LastIndex = -1;

    public int InstanceId;

    public int ChangeCount;

    public bool IsVisible;

    public int SectionCount;

    /// <summary>
    /// Left null by the constructor, as are PendingRequests, PendingPositions and Entities, so any
    /// code that uses them must assign them first.
    /// </summary>
    public BoneBounds MeshBuilder;

    public LinkedList<BoneWeight> PendingRequests;

    public LinkedList<SByteVector> PendingPositions;

    public List<GridEntry> Entities;

    public int OffsetX;

    public int OffsetY;

    public bool IsSaved;

    public bool IsActive = true;

    /// <summary>
    /// CastRayIntoMeshes multiplies each component of a column's key by 32 to turn that column's
    /// cell coordinates into world coordinates.
    /// </summary>
    public ChunkCoord ChunkKey;

    public int Generation;

    /// <summary>
    /// One slot per Y level, 0..31, and a null slot means that layer has not been created. Every
    /// accessor here indexes this array with position.Y or minY and then addresses the layer with X
    /// and Z, so a Y outside 0..31 throws IndexOutOfRangeException from the array access.
    /// </summary>
    public TileChunk[] Chunks;

    /// <summary>
    /// All 32 slots start null; a layer only appears through GetOrLoadChunk, one of the writers
    /// that call it, or SetChunk.
    /// </summary>
    public ChunkColumn(ChunkCoord key)
    {
        this.InstanceId = ChunkColumn.InstanceCount;
        ChunkColumn.InstanceCount++;
        this.ChunkKey = key;
        this.Chunks = new TileChunk[32];
    }

    /// <summary>
    /// The index must be 0..31; an out-of-range index throws from the array access instead of
    /// returning false.
    /// </summary>
    public bool HasChunk(int index)
    {
        return this.Chunks[index] != null;
    }

    /// <summary>
    /// Lazily creates a layer: an empty slot is filled from Registry.Resolvers.RentWithId with the
    /// slot index, and later calls return the same object.
    /// </summary>
    public TileChunk GetOrLoadChunk(int index)
    {
        try
        {
            if (this.Chunks[index] == null)
                this.Chunks[index] = Registry.Resolvers.RentWithId(index);
            return this.Chunks[index];
        }
        catch (Exception ex)
        {
            // If RentWithId throws, the assignment never happens, so the slot stays null; the
            // index and exception are logged and the exception still reaches the caller.
            AppLog.AppendLine("GetRasterLayerForEdit: " + (object)index + ": " + (object)ex);
            throw ex;
        }
    }

    public TileChunk GetChunk(int index)
    {
        return this.Chunks[index];
    }

    /// <summary>
    /// Starts from 13 (12 plus the increment) and adds 2049 (1 + 2048) for each present layer. For
    /// example two layers give 13 + 2 × 2049 = 4111, and 31 layers give 63532. The additions are
    /// ushort arithmetic.
    /// </summary>
    public ushort BuildHeaderWord()
    {
        ushort header = 12;
        ++header;
        for (int index = 0; index < 32; ++index)
        {
            if (this.HasChunk(index))
            {
                ++header;
                header += (ushort)2048;
            }
        }
        return header;
    }

    /// <summary>
    /// Counts non-null slots, giving 0 to 32, which fits in a byte.
    /// </summary>
    public byte CountLoadedChunks()
    {
        byte count = 0;
        for (int index = 0; index < 32; ++index)
        {
            if (this.HasChunk(index))
                ++count;
        }
        return count;
    }

    /// <summary>
    /// In this class only StepRayAxisAligned's unit-cell step calls it; true when each coordinate
    /// is in 0..31.
    /// </summary>
    private bool IsInBounds(int x, int y, int z)
    {
        return x >= 0 && x < 32 && y >= 0 && y < 32 && z >= 0 && z < 32;
    }

    /// <summary>
    /// Finds the nearest non-empty cell along a ray inside the box min..max by octree descent:
    /// non-unit boxes recurse into eight octants when the ray crosses them, and unit cells test the
    /// face the ray enters on each axis. The origin is column-local. hit, normal and distance hold
    /// the best result so far and are only overwritten by a strictly nearer hit. With
    /// includeOverlays set, cells whose base tile is empty but that carry an overlay also count.
    /// </summary>
    public void CastRayAcrossFaces(float originX, float originY, float originZ, float directionX, float directionY, float directionZ, int minX, int minY, int minZ, int maxX, int maxY, int maxZ, bool includeOverlays, ref SByteVector hit, ref IntVector3 normal, ref float distance)
    {
        // A width of 1 means a single cell whose corner is minX, minY, minZ, with minY choosing
        // the layer. Only the X width is tested, so the box is taken to be a cube; that holds when
        // descent starts from the 0..32 cube, since every halving of 32 stays a whole number.
        if (maxX - minX == 1)
        {
            // Per axis only the entering face is tested: the min face for a positive direction,
            // the max face for a negative one. For example, cell (3,5,7), origin (0,5.5,7.5) and
            // direction (1,0,0) give t = (0 - 3) / -1 = 3, with y = 5.5 and z = 7.5 inside the
            // face, so a solid tile there sets distance 3, hit (3,5,7) and normal (-1,0,0).
            if ((double)directionX > 0.0)
            {
                float t = (originX - (float)minX) / -directionX;
                // hit.X of -1 marks that nothing has been hit yet; once a hit exists, only a
                // strictly smaller t replaces it, which keeps the nearest cell whatever order the
                // cells are visited in.
                if ((double)t >= 0.0 && ((int)hit.X == -1 || (double)t < (double)distance))
                {
                    float y = originY + directionY * t;
                    float z = originZ + directionZ * t;
                    // The bounds are inclusive, so a ray grazing exactly along a face edge counts
                    // for the cells on both sides of that edge.
                    if ((double)y >= (double)minY && (double)y <= (double)maxY && ((double)z >= (double)minZ && (double)z <= (double)maxZ))
                    {
                        TileChunk chunk = this.GetChunk(minY);
                        if (chunk != null)
                        {
                            byte tileId;
                            byte tileMeta;
                            byte overlayId;
                            byte overlayLevel;
                            // The sbyte casts leave the values unchanged, because cell coordinates
                            // stay within 0..31.
                            chunk.ReadTileAttributes((int)(sbyte)minX, (int)(sbyte)minZ, out tileId, out tileMeta, out overlayId, out overlayLevel);
                            // Tile ids 0 and 1 count as empty. With includeOverlays set, an empty
                            // cell still counts when its overlay id is non-zero and its overlay
                            // level is positive; && binds tighter than ||, so the whole overlay
                            // test is one alternative.
                            if (tileId != 0 && tileId != 1 || includeOverlays && overlayId != 0 && overlayLevel > 0)
                            {
                                distance = t;
                                hit.X = (sbyte)minX;
                                hit.Y = (sbyte)minY;
                                hit.Z = (sbyte)minZ;
                                // The normal points against the ray, back out through the face
                                // that was entered.
                                normal.X = -1;
                                normal.Y = 0;
                                normal.Z = 0;
                            }
                        }
                    }
                }
            }
            if ((double)directionX < 0.0)
            {
                float t = ((float)maxX - originX) / directionX;
                if ((double)t >= 0.0 && ((int)hit.X == -1 || (double)t < (double)distance))
                {
                    float y = originY + directionY * t;
                    float z = originZ + directionZ * t;
                    if ((double)y >= (double)minY && (double)y <= (double)maxY && ((double)z >= (double)minZ && (double)z <= (double)maxZ))
                    {
                        TileChunk chunk = this.GetChunk(minY);
                        if (chunk != null)
                        {
                            byte tileId;
                            byte tileMeta;
                            byte overlayId;
                            byte overlayLevel;
                            chunk.ReadTileAttributes((int)(sbyte)minX, (int)(sbyte)minZ, out tileId, out tileMeta, out overlayId, out overlayLevel);
                            if (tileId != 0 && tileId != 1 || includeOverlays && overlayId != 0 && overlayLevel > 0)
                            {
                                distance = t;
                                hit.X = (sbyte)minX;
                                hit.Y = (sbyte)minY;
                                hit.Z = (sbyte)minZ;
                                normal.X = 1;
                                normal.Y = 0;
                                normal.Z = 0;
                            }
                        }
                    }
                }
            }
            // The Y and Z faces follow the same pattern. The layer is still chosen by minY and the
            // cell by minX and minZ, so every face test within one cell reads the same tile and
            // differs only in t and the normal it reports.
            if ((double)directionY > 0.0)
            {
                float t = (originY - (float)minY) / -directionY;
                if ((double)t >= 0.0 && ((int)hit.X == -1 || (double)t < (double)distance))
                {
                    float x = originX + directionX * t;
                    float z = originZ + directionZ * t;
                    if ((double)x >= (double)minX && (double)x <= (double)maxX && ((double)z >= (double)minZ && (double)z <= (double)maxZ))
                    {
                        TileChunk chunk = this.GetChunk(minY);
                        if (chunk != null)
                        {
                            byte tileId;
                            byte tileMeta;
                            byte overlayId;
                            byte overlayLevel;
                            chunk.ReadTileAttributes((int)(sbyte)minX, (int)(sbyte)minZ, out tileId, out tileMeta, out overlayId, out overlayLevel);
                            if (tileId != 0 && tileId != 1 || includeOverlays && overlayId != 0 && overlayLevel > 0)
                            {
                                distance = t;
                                hit.X = (sbyte)minX;
                                hit.Y = (sbyte)minY;
                                hit.Z = (sbyte)minZ;
                                normal.X = 0;
                                normal.Y = -1;
                                normal.Z = 0;
                            }
                        }
                    }
                }
            }
            if ((double)directionY < 0.0)
            {
                float t = ((float)maxY - originY) / directionY;
                if ((double)t >= 0.0 && ((int)hit.X == -1 || (double)t < (double)distance))
                {
                    float x = originX + directionX * t;
                    float z = originZ + directionZ * t;
                    if ((double)x >= (double)minX && (double)x <= (double)maxX && ((double)z >= (double)minZ && (double)z <= (double)maxZ))
                    {
                        TileChunk chunk = this.GetChunk(minY);
                        if (chunk != null)
                        {
                            byte tileId;
                            byte tileMeta;
                            byte overlayId;
                            byte overlayLevel;
                            chunk.ReadTileAttributes((int)(sbyte)minX, (int)(sbyte)minZ, out tileId, out tileMeta, out overlayId, out overlayLevel);
                            if (tileId != 0 && tileId != 1 || includeOverlays && overlayId != 0 && overlayLevel > 0)
                            {
                                distance = t;
                                hit.X = (sbyte)minX;
                                hit.Y = (sbyte)minY;
                                hit.Z = (sbyte)minZ;
                                normal.X = 0;
                                normal.Y = 1;
                                normal.Z = 0;
                            }
                        }
                    }
                }
            }
            if ((double)directionZ > 0.0)
            {
                float t = (originZ - (float)minZ) / -directionZ;
                if ((double)t >= 0.0 && ((int)hit.X == -1 || (double)t < (double)distance))
                {
                    float y = originY + directionY * t;
                    float x = originX + directionX * t;
                    if ((double)y >= (double)minY && (double)y <= (double)maxY && ((double)x >= (double)minX && (double)x <= (double)maxX))
                    {
                        TileChunk chunk = this.GetChunk(minY);
                        if (chunk != null)
                        {
                            byte tileId;
                            byte tileMeta;
                            byte overlayId;
                            byte overlayLevel;
                            chunk.ReadTileAttributes((int)(sbyte)minX, (int)(sbyte)minZ, out tileId, out tileMeta, out overlayId, out overlayLevel);
                            if (tileId != 0 && tileId != 1 || includeOverlays && overlayId != 0 && overlayLevel > 0)
                            {
                                distance = t;
                                hit.X = (sbyte)minX;
                                hit.Y = (sbyte)minY;
                                hit.Z = (sbyte)minZ;
                                normal.X = 0;
                                normal.Y = 0;
                                normal.Z = -1;
                            }
                        }
                    }
                }
            }
            if ((double)directionZ < 0.0)
            {
                float t = ((float)maxZ - originZ) / directionZ;
                if ((double)t >= 0.0 && ((int)hit.X == -1 || (double)t < (double)distance))
                {
                    float y = originY + directionY * t;
                    float x = originX + directionX * t;
                    if ((double)y >= (double)minY && (double)y <= (double)maxY && ((double)x >= (double)minX && (double)x <= (double)maxX))
                    {
                        TileChunk chunk = this.GetChunk(minY);
                        if (chunk != null)
                        {
                            byte tileId;
                            byte tileMeta;
                            byte overlayId;
                            byte overlayLevel;
                            chunk.ReadTileAttributes((int)(sbyte)minX, (int)(sbyte)minZ, out tileId, out tileMeta, out overlayId, out overlayLevel);
                            if (tileId != 0 && tileId != 1 || includeOverlays && overlayId != 0 && overlayLevel > 0)
                            {
                                distance = t;
                                hit.X = (sbyte)minX;
                                hit.Y = (sbyte)minY;
                                hit.Z = (sbyte)minZ;
                                normal.X = 0;
                                normal.Y = 0;
                                normal.Z = 1;
                                return;
                            }
                        }
                    }
                }
            }
        }
        else
        {
            // crossesBox becomes true once any of the six face planes is met at t >= 0 inside that
            // face's rectangle. An axis with zero direction is skipped. A ray that starts inside
            // the box still meets the face it leaves through, so it passes too.
            bool crossesBox = false;
            if ((double)directionX != 0.0)
            {
                float t = (originX - (float)minX) / -directionX;
                if ((double)t >= 0.0)
                {
                    float y = originY + directionY * t;
                    float z = originZ + directionZ * t;
                    if ((double)y >= (double)minY && (double)y <= (double)maxY && ((double)z >= (double)minZ && (double)z <= (double)maxZ))
                        crossesBox = true;
                }
            }
            // The !crossesBox guard makes the remaining face tests stop as soon as one face has
            // matched.
            if (!crossesBox && (double)directionX != 0.0)
            {
                float t = ((float)maxX - originX) / directionX;
                if ((double)t >= 0.0)
                {
                    float y = originY + directionY * t;
                    float z = originZ + directionZ * t;
                    if ((double)y >= (double)minY && (double)y <= (double)maxY && ((double)z >= (double)minZ && (double)z <= (double)maxZ))
                        crossesBox = true;
                }
            }
            if (!crossesBox && (double)directionY != 0.0)
            {
                float t = (originY - (float)minY) / -directionY;
                if ((double)t >= 0.0)
                {
                    float x = originX + directionX * t;
                    float z = originZ + directionZ * t;
                    if ((double)x >= (double)minX && (double)x <= (double)maxX && ((double)z >= (double)minZ && (double)z <= (double)maxZ))
                        crossesBox = true;
                }
            }
            if (!crossesBox && (double)directionY != 0.0)
            {
                float t = ((float)maxY - originY) / directionY;
                if ((double)t >= 0.0)
                {
                    float x = originX + directionX * t;
                    float z = originZ + directionZ * t;
                    if ((double)x >= (double)minX && (double)x <= (double)maxX && ((double)z >= (double)minZ && (double)z <= (double)maxZ))
                        crossesBox = true;
                }
            }
            if (!crossesBox && (double)directionZ != 0.0)
            {
                float t = (originZ - (float)minZ) / -directionZ;
                if ((double)t >= 0.0)
                {
                    float y = originY + directionY * t;
                    float x = originX + directionX * t;
                    if ((double)y >= (double)minY && (double)y <= (double)maxY && ((double)x >= (double)minX && (double)x <= (double)maxX))
                        crossesBox = true;
                }
            }
            if (!crossesBox && (double)directionZ != 0.0)
            {
                float t = ((float)maxZ - originZ) / directionZ;
                if ((double)t >= 0.0)
                {
                    float y = originY + directionY * t;
                    float x = originX + directionX * t;
                    if ((double)y >= (double)minY && (double)y <= (double)maxY && ((double)x >= (double)minX && (double)x <= (double)maxX))
                        crossesBox = true;
                }
            }
            if (crossesBox)
            {
                // half comes from the X width and is used on all three axes. From 32 the widths go
                // 16, 8, 4, 2 and 1, so unit cells are reached after five levels of recursion.
                int half = (maxX - minX) / 2;
                // The eight calls cover each octant once. They are not ordered front to back, so a
                // nearer cell found later still replaces a farther one through the distance test.
                this.CastRayAcrossFaces(originX, originY, originZ, directionX, directionY, directionZ, minX, minY, minZ, minX + half, minY + half, minZ + half, includeOverlays, ref hit, ref normal, ref distance);
                this.CastRayAcrossFaces(originX, originY, originZ, directionX, directionY, directionZ, minX, minY, minZ + half, minX + half, minY + half, maxZ, includeOverlays, ref hit, ref normal, ref distance);
                this.CastRayAcrossFaces(originX, originY, originZ, directionX, directionY, directionZ, minX + half, minY, minZ + half, maxX, minY + half, maxZ, includeOverlays, ref hit, ref normal, ref distance);
                this.CastRayAcrossFaces(originX, originY, originZ, directionX, directionY, directionZ, minX + half, minY, minZ, maxX, minY + half, minZ + half, includeOverlays, ref hit, ref normal, ref distance);
                this.CastRayAcrossFaces(originX, originY, originZ, directionX, directionY, directionZ, minX, minY + half, minZ, minX + half, maxY, minZ + half, includeOverlays, ref hit, ref normal, ref distance);
                this.CastRayAcrossFaces(originX, originY, originZ, directionX, directionY, directionZ, minX, minY + half, minZ + half, minX + half, maxY, maxZ, includeOverlays, ref hit, ref normal, ref distance);
                this.CastRayAcrossFaces(originX, originY, originZ, directionX, directionY, directionZ, minX + half, minY + half, minZ + half, maxX, maxY, maxZ, includeOverlays, ref hit, ref normal, ref distance);
                this.CastRayAcrossFaces(originX, originY, originZ, directionX, directionY, directionZ, minX + half, minY + half, minZ, maxX, maxY, minZ + half, includeOverlays, ref hit, ref normal, ref distance);
            }
        }
    }

    /// <summary>
    /// One-sided ray/triangle test in the Möller–Trumbore form, with u and v left unscaled and
    /// compared against the determinant instead of divided by it. A negative determinant always
    /// fails the u range, so a triangle is only hit from one winding side. Triangle vertices are
    /// model-local; offsetX..Z move VertexA into the origin's space, and the edges need no offset
    /// because it cancels in differences. Example: A(0,0,0), B(1,0,0), C(0,1,0), origin
    /// (0.25,0.25,1), direction (0,0,-1) give determinant 1, u 0.25, v 0.25 and distance 1. The
    /// reversed ray from (0.25,0.25,-1) gets determinant -1 and is rejected.
    /// </summary>
    public bool RayIntersectsTriangle(Triangle triangle, int offsetX, int offsetY, int offsetZ, float originX, float originY, float originZ, float directionX, float directionY, float directionZ, ref float distance)
    {
        float edge1X = triangle.VertexB.X - triangle.VertexA.X;
        float edge1Y = triangle.VertexB.Y - triangle.VertexA.Y;
        float edge1Z = triangle.VertexB.Z - triangle.VertexA.Z;
        float edge2X = triangle.VertexC.X - triangle.VertexA.X;
        float edge2Y = triangle.VertexC.Y - triangle.VertexA.Y;
        float edge2Z = triangle.VertexC.Z - triangle.VertexA.Z;
        // cross is direction × edge2, and the determinant is edge1 · cross.
        float crossX = (float)((double)directionY * (double)edge2Z - (double)directionZ * (double)edge2Y);
        float crossY = (float)((double)directionZ * (double)edge2X - (double)directionX * (double)edge2Z);
        float crossZ = (float)((double)directionX * (double)edge2Y - (double)directionY * (double)edge2X);
        float determinant = (float)((double)edge1X * (double)crossX + (double)edge1Y * (double)crossY) + edge1Z * crossZ;
        float toOriginX = originX - (triangle.VertexA.X + (float)offsetX);
        float toOriginY = originY - (triangle.VertexA.Y + (float)offsetY);
        float toOriginZ = originZ - (triangle.VertexA.Z + (float)offsetZ);
        float barycentricU = (float)((double)toOriginX * (double)crossX + (double)toOriginY * (double)crossY) + toOriginZ * crossZ;
        // u / determinant must lie in 0..1; comparing the unscaled u with the determinant avoids a
        // division when the test fails early.
        if ((double)barycentricU < 0.0 || (double)barycentricU > (double)determinant)
            return false;
        // This is toOrigin × edge1, reused for both v and the distance.
        float normalX = toOriginY * edge1Z - toOriginZ * edge1Y;
        float normalY = toOriginZ * edge1X - toOriginX * edge1Z;
        float normalZ = toOriginX * edge1Y - toOriginY * edge1X;
        float barycentricV = (float)((double)directionX * (double)normalX + (double)directionY * (double)normalY) + directionZ * normalZ;
        // v must be non-negative and u + v at most the determinant, which keeps the hit point
        // inside the triangle rather than just inside its plane.
        if ((double)barycentricV < 0.0 || (double)barycentricU + (double)barycentricV > (double)determinant)
            return false;
        // distance is written before the sign check, so it is overwritten even when false is
        // returned; the caller in this class passes a fresh local for it.
        distance = (float)((double)edge2X * (double)normalX + (double)edge2Y * (double)normalY) + edge2Z * normalZ;
        float inverseDeterminant = 1f / determinant;
        distance = distance * inverseDeterminant;
        if ((double)distance < 0.0)
            return false;
        return true;
    }

    /// <summary>
    /// Octree descent like CastRayAcrossFaces, but unit cells test the triangles of the tile's
    /// model instead of cell faces. found, distance and vertexA..C hold the nearest triangle so
    /// far. The three vertices are written in world space, offset by the cell corner and by
    /// column.ChunkKey times 32.
    /// </summary>
    public void CastRayIntoMeshes(ChunkColumn column, float originX, float originY, float originZ, float directionX, float directionY, float directionZ, int minX, int minY, int minZ, int maxX, int maxY, int maxZ, ref bool found, ref SingleVector3 normal, ref float distance, ref DoubleVector3 vertexA, ref DoubleVector3 vertexB, ref DoubleVector3 vertexC)
    {
        // Unit cells get no face test: every cell reached through a crossed parent has all of its
        // tile's triangles tested, and the triangle test alone decides.
        if (maxX - minX == 1)
        {
            TileChunk chunk = this.GetChunk(minY);
            if (chunk != null)
            {
                byte tileId;
                byte tileMeta;
                chunk.ReadTileIds((int)(sbyte)minX, (int)(sbyte)minZ, out tileId, out tileMeta);
                // Ids 0 and 1 skip the model lookup; any other id indexes TileTable.Tiles
                // directly, so the table needs an entry at that index.
                if (tileId != 0 && tileId != 1)
                {
                    Chunk model = TileTable.Tiles[(int)tileId];
                    for (int index = 0; index < model.Details.Length; ++index)
                    {
                        float hitDistance = 0.0f;
                        // The cell's min corner is passed as the offset, so triangles are tested
                        // in column-local space like the origin.
                        if (this.RayIntersectsTriangle(model.Details[index], minX, minY, minZ, originX, originY, originZ, directionX, directionY, directionZ, ref hitDistance))
                        {
                            // !found lets the first hit be stored whatever distance holds; after
                            // that only a nearer triangle replaces it.
                            if ((double)hitDistance < (double)distance || !found)
                            {
                                DoubleVector3 cellOffset = new DoubleVector3((float)minX, (float)minY, (float)minZ);
                                // Example: with key (2,0,-1) and cell (3,4,5), a model vertex at
                                // (0.5,0,0) becomes (0.5+3+64, 0+4+0, 0+5-32) = (67.5, 4, -27).
                                DoubleVector3 columnOffset = new DoubleVector3((float)((int)column.ChunkKey.X * 32), (float)((int)column.ChunkKey.Y * 32), (float)((int)column.ChunkKey.Z * 32));
                                vertexA = model.Details[index].VertexA.ToDoubleVector() + cellOffset + columnOffset;
                                vertexB = model.Details[index].VertexB.ToDoubleVector() + cellOffset + columnOffset;
                                vertexC = model.Details[index].VertexC.ToDoubleVector() + cellOffset + columnOffset;
                                distance = hitDistance;
                                found = true;
                            }
                        }
                    }
                    return;
                }
            }
        }
        else
        {
            // Same six-face crossing test as in CastRayAcrossFaces; it only decides whether this
            // box is split further.
            bool crossesBox = false;
            if ((double)directionX != 0.0)
            {
                float t = (originX - (float)minX) / -directionX;
                if ((double)t >= 0.0)
                {
                    float y = originY + directionY * t;
                    float z = originZ + directionZ * t;
                    if ((double)y >= (double)minY && (double)y <= (double)maxY && ((double)z >= (double)minZ && (double)z <= (double)maxZ))
                        crossesBox = true;
                }
            }
            if (!crossesBox && (double)directionX != 0.0)
            {
                float t = ((float)maxX - originX) / directionX;
                if ((double)t >= 0.0)
                {
                    float y = originY + directionY * t;
                    float z = originZ + directionZ * t;
                    if ((double)y >= (double)minY && (double)y <= (double)maxY && ((double)z >= (double)minZ && (double)z <= (double)maxZ))
                        crossesBox = true;
                }
            }
            if (!crossesBox && (double)directionY != 0.0)
            {
                float t = (originY - (float)minY) / -directionY;
                if ((double)t >= 0.0)
                {
                    float x = originX + directionX * t;
                    float z = originZ + directionZ * t;
                    if ((double)x >= (double)minX && (double)x <= (double)maxX && ((double)z >= (double)minZ && (double)z <= (double)maxZ))
                        crossesBox = true;
                }
            }
            if (!crossesBox && (double)directionY != 0.0)
            {
                float t = ((float)maxY - originY) / directionY;
                if ((double)t >= 0.0)
                {
                    float x = originX + directionX * t;
                    float z = originZ + directionZ * t;
                    if ((double)x >= (double)minX && (double)x <= (double)maxX && ((double)z >= (double)minZ && (double)z <= (double)maxZ))
                        crossesBox = true;
                }
            }
            if (!crossesBox && (double)directionZ != 0.0)
            {
                float t = (originZ - (float)minZ) / -directionZ;
                if ((double)t >= 0.0)
                {
                    float y = originY + directionY * t;
                    float x = originX + directionX * t;
                    if ((double)y >= (double)minY && (double)y <= (double)maxY && ((double)x >= (double)minX && (double)x <= (double)maxX))
                        crossesBox = true;
                }
            }
            if (!crossesBox && (double)directionZ != 0.0)
            {
                float t = ((float)maxZ - originZ) / directionZ;
                if ((double)t >= 0.0)
                {
                    float y = originY + directionY * t;
                    float x = originX + directionX * t;
                    if ((double)y >= (double)minY && (double)y <= (double)maxY && ((double)x >= (double)minX && (double)x <= (double)maxX))
                        crossesBox = true;
                }
            }
            if (crossesBox)
            {
                int half = (maxX - minX) / 2;
                this.CastRayIntoMeshes(column, originX, originY, originZ, directionX, directionY, directionZ, minX, minY, minZ, minX + half, minY + half, minZ + half, ref found, ref normal, ref distance, ref vertexA, ref vertexB, ref vertexC);
                this.CastRayIntoMeshes(column, originX, originY, originZ, directionX, directionY, directionZ, minX, minY, minZ + half, minX + half, minY + half, maxZ, ref found, ref normal, ref distance, ref vertexA, ref vertexB, ref vertexC);
                this.CastRayIntoMeshes(column, originX, originY, originZ, directionX, directionY, directionZ, minX + half, minY, minZ + half, maxX, minY + half, maxZ, ref found, ref normal, ref distance, ref vertexA, ref vertexB, ref vertexC);
                this.CastRayIntoMeshes(column, originX, originY, originZ, directionX, directionY, directionZ, minX + half, minY, minZ, maxX, minY + half, minZ + half, ref found, ref normal, ref distance, ref vertexA, ref vertexB, ref vertexC);
                this.CastRayIntoMeshes(column, originX, originY, originZ, directionX, directionY, directionZ, minX, minY + half, minZ, minX + half, maxY, minZ + half, ref found, ref normal, ref distance, ref vertexA, ref vertexB, ref vertexC);
                this.CastRayIntoMeshes(column, originX, originY, originZ, directionX, directionY, directionZ, minX, minY + half, minZ + half, minX + half, maxY, maxZ, ref found, ref normal, ref distance, ref vertexA, ref vertexB, ref vertexC);
                this.CastRayIntoMeshes(column, originX, originY, originZ, directionX, directionY, directionZ, minX + half, minY + half, minZ + half, maxX, maxY, maxZ, ref found, ref normal, ref distance, ref vertexA, ref vertexB, ref vertexC);
                this.CastRayIntoMeshes(column, originX, originY, originZ, directionX, directionY, directionZ, minX + half, minY + half, minZ, maxX, maxY, minZ + half, ref found, ref normal, ref distance, ref vertexA, ref vertexB, ref vertexC);
            }
        }
    }

    /// <summary>
    /// Same descent and entering-face tests as CastRayAcrossFaces, with no overlay option and a
    /// stricter rule for what a unit cell counts as.
    /// </summary>
    public void TraverseRayBlocks(float originX, float originY, float originZ, float directionX, float directionY, float directionZ, int minX, int minY, int minZ, int maxX, int maxY, int maxZ, ref SByteVector hit, ref IntVector3 normal, ref float distance)
    {
        if (maxX - minX == 1)
        {
            if ((double)directionX > 0.0)
            {
                float t = (originX - (float)minX) / -directionX;
                if ((double)t >= 0.0 && ((int)hit.X == -1 || (double)t < (double)distance))
                {
                    float y = originY + directionY * t;
                    float z = originZ + directionZ * t;
                    if ((double)y >= (double)minY && (double)y <= (double)maxY && ((double)z >= (double)minZ && (double)z <= (double)maxZ))
                    {
                        TileChunk chunk = this.GetChunk(minY);
                        // A cell counts only when its layer exists, its id is neither 0 nor 1, and
                        // GetTileFlags at that cell is not 12; the id is read twice for the same
                        // cell.
                        if (chunk != null && (int)chunk.GetTileId((int)(sbyte)minX, (int)(sbyte)minZ) != 0 && ((int)chunk.GetTileId((int)(sbyte)minX, (int)(sbyte)minZ) != 1 && (int)chunk.GetTileFlags((int)(sbyte)minX, (int)(sbyte)minZ) != 12))
                        {
                            distance = t;
                            hit.X = (sbyte)minX;
                            hit.Y = (sbyte)minY;
                            hit.Z = (sbyte)minZ;
                            normal.X = -1;
                            normal.Y = 0;
                            normal.Z = 0;
                        }
                    }
                }
            }
            if ((double)directionX < 0.0)
            {
                float t = ((float)maxX - originX) / directionX;
                if ((double)t >= 0.0 && ((int)hit.X == -1 || (double)t < (double)distance))
                {
                    float y = originY + directionY * t;
                    float z = originZ + directionZ * t;
                    if ((double)y >= (double)minY && (double)y <= (double)maxY && ((double)z >= (double)minZ && (double)z <= (double)maxZ))
                    {
                        TileChunk chunk = this.GetChunk(minY);
                        if (chunk != null && (int)chunk.GetTileId((int)(sbyte)minX, (int)(sbyte)minZ) != 0 && ((int)chunk.GetTileId((int)(sbyte)minX, (int)(sbyte)minZ) != 1 && (int)chunk.GetTileFlags((int)(sbyte)minX, (int)(sbyte)minZ) != 12))
                        {
                            distance = t;
                            hit.X = (sbyte)minX;
                            hit.Y = (sbyte)minY;
                            hit.Z = (sbyte)minZ;
                            normal.X = 1;
                            normal.Y = 0;
                            normal.Z = 0;
                        }
                    }
                }
            }
            if ((double)directionY > 0.0)
            {
                float t = (originY - (float)minY) / -directionY;
                if ((double)t >= 0.0 && ((int)hit.X == -1 || (double)t < (double)distance))
                {
                    float x = originX + directionX * t;
                    float z = originZ + directionZ * t;
                    if ((double)x >= (double)minX && (double)x <= (double)maxX && ((double)z >= (double)minZ && (double)z <= (double)maxZ))
                    {
                        TileChunk chunk = this.GetChunk(minY);
                        if (chunk != null && (int)chunk.GetTileId((int)(sbyte)minX, (int)(sbyte)minZ) != 0 && ((int)chunk.GetTileId((int)(sbyte)minX, (int)(sbyte)minZ) != 1 && (int)chunk.GetTileFlags((int)(sbyte)minX, (int)(sbyte)minZ) != 12))
                        {
                            distance = t;
                            hit.X = (sbyte)minX;
                            hit.Y = (sbyte)minY;
                            hit.Z = (sbyte)minZ;
                            normal.X = 0;
                            normal.Y = -1;
                            normal.Z = 0;
                        }
                    }
                }
            }
            if ((double)directionY < 0.0)
            {
                float t = ((float)maxY - originY) / directionY;
                if ((double)t >= 0.0 && ((int)hit.X == -1 || (double)t < (double)distance))
                {
                    float x = originX + directionX * t;
                    float z = originZ + directionZ * t;
                    if ((double)x >= (double)minX && (double)x <= (double)maxX && ((double)z >= (double)minZ && (double)z <= (double)maxZ))
                    {
                        TileChunk chunk = this.GetChunk(minY);
                        if (chunk != null && (int)chunk.GetTileId((int)(sbyte)minX, (int)(sbyte)minZ) != 0 && ((int)chunk.GetTileId((int)(sbyte)minX, (int)(sbyte)minZ) != 1 && (int)chunk.GetTileFlags((int)(sbyte)minX, (int)(sbyte)minZ) != 12))
                        {
                            distance = t;
                            hit.X = (sbyte)minX;
                            hit.Y = (sbyte)minY;
                            hit.Z = (sbyte)minZ;
                            normal.X = 0;
                            normal.Y = 1;
                            normal.Z = 0;
                        }
                    }
                }
            }
            if ((double)directionZ > 0.0)
            {
                float t = (originZ - (float)minZ) / -directionZ;
                if ((double)t >= 0.0 && ((int)hit.X == -1 || (double)t < (double)distance))
                {
                    float y = originY + directionY * t;
                    float x = originX + directionX * t;
                    if ((double)y >= (double)minY && (double)y <= (double)maxY && ((double)x >= (double)minX && (double)x <= (double)maxX))
                    {
                        TileChunk chunk = this.GetChunk(minY);
                        if (chunk != null && (int)chunk.GetTileId((int)(sbyte)minX, (int)(sbyte)minZ) != 0 && ((int)chunk.GetTileId((int)(sbyte)minX, (int)(sbyte)minZ) != 1 && (int)chunk.GetTileFlags((int)(sbyte)minX, (int)(sbyte)minZ) != 12))
                        {
                            distance = t;
                            hit.X = (sbyte)minX;
                            hit.Y = (sbyte)minY;
                            hit.Z = (sbyte)minZ;
                            normal.X = 0;
                            normal.Y = 0;
                            normal.Z = -1;
                        }
                    }
                }
            }
            if ((double)directionZ < 0.0)
            {
                float t = ((float)maxZ - originZ) / directionZ;
                if ((double)t >= 0.0 && ((int)hit.X == -1 || (double)t < (double)distance))
                {
                    float y = originY + directionY * t;
                    float x = originX + directionX * t;
                    if ((double)y >= (double)minY && (double)y <= (double)maxY && ((double)x >= (double)minX && (double)x <= (double)maxX))
                    {
                        TileChunk chunk = this.GetChunk(minY);
                        if (chunk != null && (int)chunk.GetTileId((int)(sbyte)minX, (int)(sbyte)minZ) != 0 && ((int)chunk.GetTileId((int)(sbyte)minX, (int)(sbyte)minZ) != 1 && (int)chunk.GetTileFlags((int)(sbyte)minX, (int)(sbyte)minZ) != 12))
                        {
                            distance = t;
                            hit.X = (sbyte)minX;
                            hit.Y = (sbyte)minY;
                            hit.Z = (sbyte)minZ;
                            normal.X = 0;
                            normal.Y = 0;
                            normal.Z = 1;
                            return;
                        }
                    }
                }
            }
        }
        else
        {
            // Same crossing test as the other ray methods, deciding whether to descend into the
            // eight octants.
            bool crossesBox = false;
            if ((double)directionX != 0.0)
            {
                float t = (originX - (float)minX) / -directionX;
                if ((double)t >= 0.0)
                {
                    float y = originY + directionY * t;
                    float z = originZ + directionZ * t;
                    if ((double)y >= (double)minY && (double)y <= (double)maxY && ((double)z >= (double)minZ && (double)z <= (double)maxZ))
                        crossesBox = true;
                }
            }
            if (!crossesBox && (double)directionX != 0.0)
            {
                float t = ((float)maxX - originX) / directionX;
                if ((double)t >= 0.0)
                {
                    float y = originY + directionY * t;
                    float z = originZ + directionZ * t;
                    if ((double)y >= (double)minY && (double)y <= (double)maxY && ((double)z >= (double)minZ && (double)z <= (double)maxZ))
                        crossesBox = true;
                }
            }
            if (!crossesBox && (double)directionY != 0.0)
            {
                float t = (originY - (float)minY) / -directionY;
                if ((double)t >= 0.0)
                {
                    float x = originX + directionX * t;
                    float z = originZ + directionZ * t;
                    if ((double)x >= (double)minX && (double)x <= (double)maxX && ((double)z >= (double)minZ && (double)z <= (double)maxZ))
                        crossesBox = true;
                }
            }
            if (!crossesBox && (double)directionY != 0.0)
            {
                float t = ((float)maxY - originY) / directionY;
                if ((double)t >= 0.0)
                {
                    float x = originX + directionX * t;
                    float z = originZ + directionZ * t;
                    if ((double)x >= (double)minX && (double)x <= (double)maxX && ((double)z >= (double)minZ && (double)z <= (double)maxZ))
                        crossesBox = true;
                }
            }
            if (!crossesBox && (double)directionZ != 0.0)
            {
                float t = (originZ - (float)minZ) / -directionZ;
                if ((double)t >= 0.0)
                {
                    float y = originY + directionY * t;
                    float x = originX + directionX * t;
                    if ((double)y >= (double)minY && (double)y <= (double)maxY && ((double)x >= (double)minX && (double)x <= (double)maxX))
                        crossesBox = true;
                }
            }
            if (!crossesBox && (double)directionZ != 0.0)
            {
                float t = ((float)maxZ - originZ) / directionZ;
                if ((double)t >= 0.0)
                {
                    float y = originY + directionY * t;
                    float x = originX + directionX * t;
                    if ((double)y >= (double)minY && (double)y <= (double)maxY && ((double)x >= (double)minX && (double)x <= (double)maxX))
                        crossesBox = true;
                }
            }
            if (crossesBox)
            {
                int half = (maxX - minX) / 2;
                this.TraverseRayBlocks(originX, originY, originZ, directionX, directionY, directionZ, minX, minY, minZ, minX + half, minY + half, minZ + half, ref hit, ref normal, ref distance);
                this.TraverseRayBlocks(originX, originY, originZ, directionX, directionY, directionZ, minX, minY, minZ + half, minX + half, minY + half, maxZ, ref hit, ref normal, ref distance);
                this.TraverseRayBlocks(originX, originY, originZ, directionX, directionY, directionZ, minX + half, minY, minZ + half, maxX, minY + half, maxZ, ref hit, ref normal, ref distance);
                this.TraverseRayBlocks(originX, originY, originZ, directionX, directionY, directionZ, minX + half, minY, minZ, maxX, minY + half, minZ + half, ref hit, ref normal, ref distance);
                this.TraverseRayBlocks(originX, originY, originZ, directionX, directionY, directionZ, minX, minY + half, minZ, minX + half, maxY, minZ + half, ref hit, ref normal, ref distance);
                this.TraverseRayBlocks(originX, originY, originZ, directionX, directionY, directionZ, minX, minY + half, minZ + half, minX + half, maxY, maxZ, ref hit, ref normal, ref distance);
                this.TraverseRayBlocks(originX, originY, originZ, directionX, directionY, directionZ, minX + half, minY + half, minZ + half, maxX, maxY, maxZ, ref hit, ref normal, ref distance);
                this.TraverseRayBlocks(originX, originY, originZ, directionX, directionY, directionZ, minX + half, minY + half, minZ, maxX, maxY, minZ + half, ref hit, ref normal, ref distance);
            }
        }
    }

    /// <summary>
    /// Box test by the slab method: each axis gives an entry and exit t, the ray hits the box only
    /// if all three intervals overlap, and the axis entered last gives the normal. Example: box
    /// 0..1, origin (-1,0,0), direction (1,0.25,0.25). X gives 1..2 with normal (-1,0,0); Y and Z
    /// each give 0..4, and neither enters later than 1. So tMin is 1, the normal stays on X, and
    /// the ray enters at (0,0.25,0.25).
    /// </summary>
    public void StepRayAxisAligned(float originX, float originY, float originZ, float directionX, float directionY, float directionZ, int minX, int minY, int minZ, int maxX, int maxY, int maxZ, bool includeOverlays, ref SByteVector hit, ref IntVector3 normal, ref float distance)
    {
        // A positive direction keeps the sign -1, so the entered face's normal points against the
        // ray; a negative direction flips it to 1.
        int signX = -1;
        int signY = -1;
        int signZ = -1;
        float tMin;
        float tMax;
        // tMin and tMax are where the ray enters and leaves the slab; for a negative direction the
        // faces swap so that tMin stays the smaller.
        if ((double)directionX > 0.0)
        {
            tMin = ((float)minX - originX) / directionX;
            tMax = ((float)maxX - originX) / directionX;
        }
        else if ((double)directionX < 0.0)
        {
            tMin = ((float)maxX - originX) / directionX;
            tMax = ((float)minX - originX) / directionX;
            signX = 1;
        }
        else
        {
            // A zero X direction never limits the interval.
            tMin = Single.NegativeInfinity;
            tMax = Single.PositiveInfinity;
        }
        int hitNormalX = signX;
        int hitNormalY = 0;
        int hitNormalZ = 0;
        float tMinY;
        float tMaxY;
        // Y and Z use >= 0, so a zero direction lands here and divides by zero. C# float division
        // gives infinities instead of throwing, or NaN when the origin lies exactly on the plane.
        if ((double)directionY >= 0.0)
        {
            tMinY = ((float)minY - originY) / directionY;
            tMaxY = ((float)maxY - originY) / directionY;
        }
        else
        {
            tMinY = ((float)maxY - originY) / directionY;
            tMaxY = ((float)minY - originY) / directionY;
            signY = 1;
        }
        // Disjoint intervals mean the ray misses the box.
        if ((double)tMin > (double)tMaxY || (double)tMinY > (double)tMax)
            return;
        // The axis whose slab is entered latest sets tMin and owns the normal, so the other normal
        // components are reset to 0.
        if ((double)tMinY > (double)tMin)
        {
            tMin = tMinY;
            hitNormalX = 0;
            hitNormalY = signY;
            hitNormalZ = 0;
        }
        if ((double)tMaxY < (double)tMax)
            tMax = tMaxY;
        float tMinZ;
        float tMaxZ;
        if ((double)directionZ >= 0.0)
        {
            tMinZ = ((float)minZ - originZ) / directionZ;
            tMaxZ = ((float)maxZ - originZ) / directionZ;
        }
        else
        {
            tMinZ = ((float)maxZ - originZ) / directionZ;
            tMaxZ = ((float)minZ - originZ) / directionZ;
            signZ = 1;
        }
        if ((double)tMin > (double)tMaxZ || (double)tMinZ > (double)tMax)
            return;
        if ((double)tMinZ > (double)tMin)
        {
            tMin = tMinZ;
            hitNormalX = 0;
            hitNormalY = 0;
            hitNormalZ = signZ;
        }
        if ((double)tMaxZ < (double)tMax)
            tMax = tMaxZ;
        // tMax <= 0 means the whole box lies behind the origin.
        if ((double)tMax <= 0.0)
            return;
        if (maxX - minX == 1)
        {
            // tMin must be positive, so a cell containing the origin is not reported. The hit must
            // also be nearer than any existing one and lie within 0..31 on each axis.
            if ((double)tMin <= 0.0 || ((int)hit.X != -1 && (double)tMin >= (double)distance) || !this.IsInBounds(minX, minY, minZ))
                return;
            TileChunk chunk = this.GetChunk(minY);
            // Ids 0 and 1 count as empty here, with no overlay or flag check.
            if (chunk == null || (int)chunk.GetTileId((int)(sbyte)minX, (int)(sbyte)minZ) == 0 || (int)chunk.GetTileId((int)(sbyte)minX, (int)(sbyte)minZ) == 1)
                return;
            distance = tMin;
            hit.X = (sbyte)minX;
            hit.Y = (sbyte)minY;
            hit.Z = (sbyte)minZ;
            normal.X = hitNormalX;
            normal.Y = hitNormalY;
            normal.Z = hitNormalZ;
        }
        else
        {
            // The children go to CastRayAcrossFaces, not back to this method, so the slab test
            // runs only at this top level and the children use face tests with the includeOverlays
            // rule.
            int half = (maxX - minX) / 2;
            this.CastRayAcrossFaces(originX, originY, originZ, directionX, directionY, directionZ, minX, minY, minZ, minX + half, minY + half, minZ + half, includeOverlays, ref hit, ref normal, ref distance);
            this.CastRayAcrossFaces(originX, originY, originZ, directionX, directionY, directionZ, minX, minY, minZ + half, minX + half, minY + half, maxZ, includeOverlays, ref hit, ref normal, ref distance);
            this.CastRayAcrossFaces(originX, originY, originZ, directionX, directionY, directionZ, minX + half, minY, minZ + half, maxX, minY + half, maxZ, includeOverlays, ref hit, ref normal, ref distance);
            this.CastRayAcrossFaces(originX, originY, originZ, directionX, directionY, directionZ, minX + half, minY, minZ, maxX, minY + half, minZ + half, includeOverlays, ref hit, ref normal, ref distance);
            this.CastRayAcrossFaces(originX, originY, originZ, directionX, directionY, directionZ, minX, minY + half, minZ, minX + half, maxY, minZ + half, includeOverlays, ref hit, ref normal, ref distance);
            this.CastRayAcrossFaces(originX, originY, originZ, directionX, directionY, directionZ, minX, minY + half, minZ + half, minX + half, maxY, maxZ, includeOverlays, ref hit, ref normal, ref distance);
            this.CastRayAcrossFaces(originX, originY, originZ, directionX, directionY, directionZ, minX + half, minY + half, minZ + half, maxX, maxY, maxZ, includeOverlays, ref hit, ref normal, ref distance);
            this.CastRayAcrossFaces(originX, originY, originZ, directionX, directionY, directionZ, minX + half, minY + half, minZ, maxX, maxY, minZ + half, includeOverlays, ref hit, ref normal, ref distance);
        }
    }

    /// <summary>
    /// Runs TraverseRayBlocks over the whole 0..32 cube and reports whether hit.X has left the
    /// no-hit marker. The caller sets hit.X to -1 first; otherwise a leftover hit reads as true and
    /// also limits which cells can replace it.
    /// </summary>
    public bool RaycastBlock(float originX, float originY, float originZ, float directionX, float directionY, float directionZ, ref SByteVector hit, ref IntVector3 normal, ref float distance)
    {
        this.TraverseRayBlocks(originX, originY, originZ, directionX, directionY, directionZ, 0, 0, 0, 32, 32, 32, ref hit, ref normal, ref distance);
        if ((int)hit.X != -1)
            return true;
        return false;
    }

    /// <summary>
    /// Whole-column mesh query. The result lives in found, distance and the three vertices, which
    /// change only when a nearer triangle is hit.
    /// </summary>
    public void RaycastMeshTriangles(ChunkColumn column, float originX, float originY, float originZ, float directionX, float directionY, float directionZ, ref bool found, ref SingleVector3 normal, ref float distance, ref DoubleVector3 vertexA, ref DoubleVector3 vertexB, ref DoubleVector3 vertexC)
    {
        this.CastRayIntoMeshes(column, originX, originY, originZ, directionX, directionY, directionZ, 0, 0, 0, 32, 32, 32, ref found, ref normal, ref distance, ref vertexA, ref vertexB, ref vertexC);
    }

    /// <summary>
    /// Whole-column face query with the overlay option; true means hit.X is no longer -1, which
    /// again needs hit.X seeded to -1.
    /// </summary>
    public bool RaycastBlockFiltered(float originX, float originY, float originZ, float directionX, float directionY, float directionZ, bool includeOverlays, ref SByteVector hit, ref IntVector3 normal, ref float distance)
    {
        this.CastRayAcrossFaces(originX, originY, originZ, directionX, directionY, directionZ, 0, 0, 0, 32, 32, 32, includeOverlays, ref hit, ref normal, ref distance);
        if ((int)hit.X != -1)
            return true;
        return false;
    }

    public void ResetState()
    {
    }

    public void Tick()
    {
    }

    /// <summary>
    /// The outputs start as zero and null, so an absent layer reads as empty. Y must still be 0..31
    /// because GetChunk indexes the array directly.
    /// </summary>
    public void GetBlockAndState(SByteVector position, out byte tileId, out byte tileMeta, out EntityRecord entry)
    {
        tileId = (byte)0;
        tileMeta = (byte)0;
        entry = null;
        TileChunk chunk = this.GetChunk((int)position.Y);
        if (chunk == null)
            return;
        chunk.ReadTileWithEntryInfo((int)position.X, (int)position.Z, out tileId, out tileMeta, out entry);
    }

    /// <summary>
    /// The first value ReadTileDetails yields goes into flags and the second into blockType; the
    /// fifth is dropped.
    /// </summary>
    public void GetBlockAndLights(SByteVector position, out byte blockType, out byte firstLevel, out byte secondLevel)
    {
        blockType = (byte)0;
        firstLevel = (byte)0;
        secondLevel = (byte)0;
        TileChunk chunk = this.GetChunk((int)position.Y);
        if (chunk == null)
            return;
        byte flags = 0;
        byte extra;
        chunk.ReadTileDetails((int)position.X, (int)position.Z, out flags, out blockType, out firstLevel, out secondLevel, out extra);
        // Only type 1 is remapped: it becomes 2 when flags equals CellInfo.SignBit and 0
        // otherwise. Any other type and both levels pass through as read.
        if (blockType != 1)
            return;
        if (flags == CellInfo.SignBit)
        {
            blockType = (byte)2;
            return;
        }
        blockType = (byte)0;
    }

    /// <summary>
    /// Here the first value from ReadTileDetails lands in blockType, the next two in the levels,
    /// and the last two are dropped; unlike GetBlockAndLights, there is no remapping.
    /// </summary>
    public void ReadBlockLevels(SByteVector position, out byte blockType, out byte firstLevel, out byte secondLevel)
    {
        firstLevel = (byte)0;
        secondLevel = (byte)0;
        blockType = (byte)0;
        byte thirdLevel;
        byte fourthLevel;
        TileChunk chunk = this.GetChunk((int)position.Y);
        if (chunk == null)
            return;
        chunk.ReadTileDetails((int)position.X, (int)position.Z, out blockType, out firstLevel, out secondLevel, out thirdLevel, out fourthLevel);
    }

    /// <summary>
    /// Zero outputs for an absent layer; otherwise whatever the layer's ReadTileIds gives at X, Z.
    /// </summary>
    public void GetBlockPair(SByteVector position, out byte tileId, out byte tileMeta)
    {
        tileId = (byte)0;
        tileMeta = (byte)0;
        TileChunk chunk = this.GetChunk((int)position.Y);
        if (chunk == null)
            return;
        chunk.ReadTileIds((int)position.X, (int)position.Z, out tileId, out tileMeta);
    }

    /// <summary>
    /// Zero and false for an absent layer; otherwise the layer's ReadTileFlags result.
    /// </summary>
    public void GetBlockFlag(SByteVector position, out byte tileId, out byte tileMeta, out bool flag)
    {
        tileId = (byte)0;
        tileMeta = (byte)0;
        flag = false;
        TileChunk chunk = this.GetChunk((int)position.Y);
        if (chunk == null)
            return;
        chunk.ReadTileFlags((int)position.X, (int)position.Z, out tileId, out tileMeta, out flag);
    }

    /// <summary>
    /// All four outputs are zero for an absent layer; otherwise they come from ReadTileAttributes,
    /// the same read the face ray test uses.
    /// </summary>
    public void GetBlockQuad(SByteVector position, out byte tileId, out byte tileMeta, out byte overlayId, out byte overlayLevel)
    {
        tileId = (byte)0;
        tileMeta = (byte)0;
        overlayId = (byte)0;
        overlayLevel = (byte)0;
        TileChunk chunk = this.GetChunk((int)position.Y);
        if (chunk == null)
            return;
        chunk.ReadTileAttributes((int)position.X, (int)position.Z, out tileId, out tileMeta, out overlayId, out overlayLevel);
    }

    /// <summary>
    /// Like GetBlockQuad, but also returns the layer's entry at the cell; the entry is null for an
    /// absent layer.
    /// </summary>
    public void GetBlockQuadState(SByteVector position, out byte tileId, out byte tileMeta, out byte overlayId, out byte overlayLevel, out EntityRecord entry)
    {
        tileId = (byte)0;
        tileMeta = (byte)0;
        overlayId = (byte)0;
        overlayLevel = (byte)0;
        entry = null;
        TileChunk chunk = this.GetChunk((int)position.Y);
        if (chunk == null)
            return;
        chunk.ReadTileAttributesWithEntry((int)position.X, (int)position.Z, out tileId, out tileMeta, out overlayId, out overlayLevel, out entry);
    }

    /// <summary>
    /// Same layout as GetBlockAndLights plus a third level, with one extra case for type 1. When
    /// flags equals CellInfo.SignBit and firstLevel is 14, blockType stays 1, secondLevel becomes 1
    /// and thirdLevel becomes CellInfo.SubtypeMask. For example (SignBit, 1, 14, a, b) comes back
    /// as (1, 14, 1, SubtypeMask).
    /// </summary>
    public void ReadBlockQuad(SByteVector position, out byte blockType, out byte firstLevel, out byte secondLevel, out byte thirdLevel)
    {
        blockType = (byte)0;
        firstLevel = (byte)0;
        secondLevel = (byte)0;
        thirdLevel = (byte)0;
        TileChunk chunk = this.GetChunk((int)position.Y);
        if (chunk == null)
            return;
        byte flags = 0;
        chunk.ReadTileDetails((int)position.X, (int)position.Z, out flags, out blockType, out firstLevel, out secondLevel, out thirdLevel);
        if (blockType != 1)
            return;
        if (flags == CellInfo.SignBit)
        {
            if (firstLevel == 14)
            {
                secondLevel = (byte)1;
                thirdLevel = CellInfo.SubtypeMask;
                return;
            }
            blockType = (byte)2;
            return;
        }
        blockType = (byte)0;
    }

    /// <summary>
    /// Null for an absent layer; otherwise the layer's entry at X, Z.
    /// </summary>
    public EntityRecord GetBlockModel(SByteVector position)
    {
        TileChunk chunk = this.GetChunk((int)position.Y);
        if (chunk != null)
            return chunk.GetEntryAt((int)position.X, (int)position.Z);
        return null;
    }

    /// <summary>
    /// Zero and null for an absent layer; otherwise both come from ReadTileWithEntry.
    /// </summary>
    public void GetBlockModelOut(SByteVector position, out byte tileId, out EntityRecord entry)
    {
        tileId = (byte)0;
        entry = null;
        TileChunk chunk = this.GetChunk((int)position.Y);
        if (chunk == null)
            return;
        chunk.ReadTileWithEntry((int)position.X, (int)position.Z, out tileId, out entry);
    }

    /// <summary>
    /// Writers always go through GetOrLoadChunk, so writing into an absent layer rents it first.
    /// SetCellPrimary receives the raw sbyte X and Z.
    /// </summary>
    public void SetBlockValue(SByteVector position, byte value)
    {
        this.GetOrLoadChunk((int)position.Y).SetCellPrimary(position.X, position.Z, value);
    }

    public void SetBlockPair(SByteVector position, byte first, byte second)
    {
        this.GetOrLoadChunk((int)position.Y).SetCellPair(position.X, position.Z, first, second);
    }

    /// <summary>
    /// Writes first and second and hands back the four values ExchangeTile reports through the out
    /// parameters.
    /// </summary>
    public void WriteBlockLevels(SByteVector position, byte first, byte second, out byte oldFirst, out byte oldSecond, out byte oldThird, out byte oldFourth)
    {
        this.GetOrLoadChunk((int)position.Y).ExchangeTile(position.X, position.Z, first, second, out oldFirst, out oldSecond, out oldThird, out oldFourth);
    }

    /// <summary>
    /// Creates the layer if needed, then leaves the write decision to SetCellIfEmpty.
    /// </summary>
    public void SetBlockFlag(SByteVector position, byte value)
    {
        this.GetOrLoadChunk((int)position.Y).SetCellIfEmpty(position.X, position.Z, value);
    }

    /// <summary>
    /// SetTile takes int coordinates, unlike the sbyte-taking setters around it.
    /// </summary>
    public void SetBlockTriple(SByteVector position, byte first, byte second, byte third)
    {
        this.GetOrLoadChunk((int)position.Y).SetTile((int)position.X, (int)position.Z, first, second, third);
    }

    /// <summary>
    /// The body is the same ExchangeTile call as WriteBlockLevels.
    /// </summary>
    public void WriteBlockLevelsChecked(SByteVector position, byte first, byte second, out byte oldFirst, out byte oldSecond, out byte oldThird, out byte oldFourth)
    {
        this.GetOrLoadChunk((int)position.Y).ExchangeTile(position.X, position.Z, first, second, out oldFirst, out oldSecond, out oldThird, out oldFourth);
    }

    /// <summary>
    /// 0 for an absent layer; otherwise the layer's GetTileVariant at X, Z.
    /// </summary>
    public byte GetBlockValue(SByteVector position)
    {
        TileChunk chunk = this.GetChunk((int)position.Y);
        if (chunk != null)
            return chunk.GetTileVariant((int)position.X, (int)position.Z);
        return (byte)0;
    }

    /// <summary>
    /// value goes to GetCellVariant by ref; when the layer is absent, value is left untouched and 0
    /// is returned.
    /// </summary>
    public byte ReadBlockWithRef(SByteVector position, ref byte value)
    {
        TileChunk chunk = this.GetChunk((int)position.Y);
        if (chunk != null)
            return chunk.GetCellVariant((int)position.X, (int)position.Z, ref value);
        return (byte)0;
    }

    /// <summary>
    /// The tile id is widened to int; an absent layer gives 0, the same value as an empty id.
    /// </summary>
    public int GetBlockIndex(SByteVector position)
    {
        TileChunk chunk = this.GetChunk((int)position.Y);
        if (chunk != null)
            return (int)chunk.GetTileId((int)position.X, (int)position.Z);
        return 0;
    }

    /// <summary>
    /// Unlike the other readers, coordinates outside 0..31 return 0 before any array or layer is
    /// touched, so a bad Y cannot throw here.
    /// </summary>
    public byte GetBlockBounded(SByteVector position)
    {
        if (position.X < 0 || position.Y < 0 || position.Z < 0 || (position.X >= 32 || position.Y >= 32 || position.Z >= 32))
            return (byte)0;
        TileChunk chunk = this.GetChunk((int)position.Y);
        if (chunk == null)
            return (byte)0;
        return chunk.GetTileId((int)position.X, (int)position.Z);
    }

    /// <summary>
    /// 0 for an absent layer; otherwise the layer's GetTileBrightness at X, Z.
    /// </summary>
    public byte GetBlockLight(SByteVector position)
    {
        TileChunk chunk = this.GetChunk((int)position.Y);
        if (chunk == null)
            return (byte)0;
        return chunk.GetTileBrightness((int)position.X, (int)position.Z);
    }

    /// <summary>
    /// An absent layer answers true; otherwise HasTileAt decides. The catch rethrows whatever is
    /// thrown.
    /// </summary>
    public bool IsBlockSolid(SByteVector position)
    {
        try
        {
            TileChunk chunk = this.GetChunk((int)position.Y);
            if (chunk != null)
                return chunk.HasTileAt(position.X, position.Z);
            return true;
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }

    /// <summary>
    /// An absent layer answers true here too; otherwise HasActiveFlag decides.
    /// </summary>
    public bool IsBlockOpaque(SByteVector position)
    {
        try
        {
            TileChunk chunk = this.GetChunk((int)position.Y);
            if (chunk != null)
                return chunk.HasActiveFlag(position.X, position.Z);
            return true;
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }

    /// <summary>
    /// Out-of-range coordinates and absent layers both count as air. Otherwise only id 0 does, so
    /// id 1, which the ray tests treat as empty, is not air here.
    /// </summary>
    public bool IsBlockAir(SByteVector position)
    {
        try
        {
            if (position.X < 0 || position.Y < 0 || position.Z < 0 || (position.X >= 32 || position.Y >= 32 || position.Z >= 32))
                return true;
            TileChunk chunk = this.GetChunk((int)position.Y);
            if (chunk == null)
                return true;
            return (int)chunk.GetTileId((int)position.X, (int)position.Z) == 0;
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }

    /// <summary>
    /// Replaces the slot outright, with null as well, without renting or logging; any layer already
    /// in the slot is no longer referenced by this column.
    /// </summary>
    internal void SetChunk(int index, TileChunk chunk)
    {
        this.Chunks[index] = chunk;
    }

    /// <summary>
    /// Writes through GetOrLoadChunk, creating the layer if absent; SetCellAndRead stores value at
    /// X, Z and fills oldFirst and oldSecond.
    /// </summary>
    internal void GetBlockInfoAt(SByteVector position, byte value, out byte oldFirst, out byte oldSecond)
    {
        this.GetOrLoadChunk((int)position.Y).SetCellAndRead(position.X, position.Z, value, out oldFirst, out oldSecond);
    }

    /// <summary>
    /// Same pattern with two values, through SetCellPairAndRead.
    /// </summary>
    internal void SetBlockAndLight(SByteVector position, byte first, byte second, out byte oldFirst, out byte oldSecond)
    {
        this.GetOrLoadChunk((int)position.Y).SetCellPairAndRead(position.X, position.Z, first, second, out oldFirst, out oldSecond);
    }

    /// <summary>
    /// Reads the slot directly, with the same null handling as GetChunk; 0 for an absent layer.
    /// </summary>
    internal byte GetBlockByte(SByteVector position)
    {
        if (this.Chunks[(int)position.Y] != null)
            return this.Chunks[(int)position.Y].GetTileCategory((int)position.X, (int)position.Z);
        return (byte)0;
    }

    /// <summary>
    /// SingleVector3.Zero for an absent layer; otherwise the layer's CreateUnitScale at X, Z.
    /// </summary>
    internal SingleVector3 GetBlockColor(SByteVector position)
    {
        if (this.Chunks[(int)position.Y] != null)
            return this.Chunks[(int)position.Y].CreateUnitScale(position.X, position.Z);
        return SingleVector3.Zero;
    }

    /// <summary>
    /// An absent layer returns true with tileType 0; otherwise the layer's TryReadTileType decides
    /// both the result and tileType.
    /// </summary>
    internal bool TryGetBlock(SByteVector position, out byte tileType)
    {
        tileType = (byte)0;
        if (this.Chunks[(int)position.Y] == null)
            return true;
        return this.Chunks[(int)position.Y].TryReadTileType((int)position.X, (int)position.Z, out tileType);
    }

    /// <summary>
    /// Same rule as TryGetBlock: an absent layer returns true with both outputs 0, otherwise
    /// TryReadTileInfo decides.
    /// </summary>
    internal bool TryGetBlockPair(SByteVector position, out byte first, out byte second)
    {
        second = (byte)0;
        first = (byte)0;
        if (this.Chunks[(int)position.Y] == null)
            return true;
        return this.Chunks[(int)position.Y].TryReadTileInfo((int)position.X, (int)position.Z, out first, out second);
    }
}
