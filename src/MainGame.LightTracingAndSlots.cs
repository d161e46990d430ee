/*
 * Computes lighting for each face of block records, keeps the bookkeeping for block edits and slot
 * banks, and writes vertex arrays for single block faces. Each lighting method fills one channel
 * of a face's RawLight. AccumulateDirectionalLight fills Green and Blue, and fills them in
 * BlendedLight too. GatherBounceLight and GatherOcclusion both write Red, and ComputeSmoothLight
 * writes Alpha. TraceLight walks a ray through chunks for GatherBounceLight, and the face geometry
 * comes from GetCachedBlockRenderInfo. Every edit method queues a coded request on the block's
 * chunk column and then, holding lockObject, asks for the surrounding 27 chunks to be updated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public sealed partial class MainGame : Game
{
    /// <summary>
    /// Lights each non-null face slot of the record from up to two directional sources. A count of
    /// zero or less leaves that source's colour at default(FloatColor), which is all zeros for a
    /// struct. The channel is still written with that value, so an earlier result for that source
    /// is replaced, not kept.
    /// </summary>
    private void AccumulateDirectionalLight(ChunkContext context, EntityRecord record, int primaryCount, SingleVector3 primaryOrigin, SingleVector3 primaryDirection, int secondaryCount, SingleVector3 secondaryOrigin, SingleVector3 secondaryDirection)
    {
        try
        {
            if (record.Entries != null)
            {
                for (int face = 0; face < 8; face++)
                {
                    if (record.Entries[face] != null)
                    {
                        FloatColor primaryColor = default(FloatColor);
                        FloatColor secondaryColor = default(FloatColor);
                        if (primaryCount > 0)
                        {
                            // Material is passed by ref, so ComputeFaceColor works on the entry's
                            // own field and not on a copy. The secondary call below therefore sees
                            // any change the primary call makes to it.
                            primaryColor = this.ComputeFaceColor(context, record, face, primaryOrigin, primaryDirection, ref record.Entries[face].Material);
                        }
                        if (secondaryCount > 0)
                        {
                            secondaryColor = this.ComputeFaceColor(context, record, face, secondaryOrigin, secondaryDirection, ref record.Entries[face].Material);
                        }
                        // The primary colour goes to blm and the secondary colour to bln, in both
                        // RawLight and BlendedLight, so both halves of the face take the same light.
                        record.Entries[face].RawLight.Green.SetFromFloatColor(ref primaryColor);
                        record.Entries[face].RawLight.Blue.SetFromFloatColor(ref secondaryColor);
                        // BlendedLight gets the same two colours as RawLight, so right after this
                        // call the Green and Blue parts of the two structures match.
                        record.Entries[face].BlendedLight.Green.SetFromFloatColor(ref primaryColor);
                        record.Entries[face].BlendedLight.Blue.SetFromFloatColor(ref secondaryColor);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Logs the full exception text and then wraps it. The original stays as
            // InnerException, so its stack trace survives the rethrow.
            AppLog.AppendLine(StringTable.GetUnsigned(328270631) + ex.ToString());
            throw new Exception(StringTable.GetUnsigned(328270646), ex);
        }
    }

    /// <summary>
    /// Resolves a definition from kind, variant and value through ResolveDefinition, then returns
    /// that definition's layout for the given part. It returns null when no definition is found.
    /// Any failure, including a part index past the end of Parts, comes back as a wrapped
    /// Exception. Unlike FindBlock, this method writes nothing to the log.
    /// </summary>
    public BlendLayout GetBlock(byte kind, byte variant, float value, byte part)
    {
        try
        {
            Chunk chunk = this.ResolveDefinition(kind, variant, value);
            BlendLayout success = null;
            if (chunk != null)
            {
                success = chunk.Parts[(int)part];
            }
            return success;
        }
        catch (Exception ex)
        {
            throw new Exception(StringTable.GetUnsigned(328270539), ex);
        }
    }

    /// <summary>
    /// Looks the kind up directly in TileTable.Tiles, with no variant or value, and returns the
    /// layout for the part. It returns null when the table slot is empty. On failure it logs the
    /// kind and part numbers next to the exception before wrapping it, so the log shows which
    /// indices failed.
    /// </summary>
    public BlendLayout FindBlock(byte kind, byte part)
    {
        try
        {
            // kind is a byte, so the index runs from 0 to 255. An index the table cannot serve
            // throws, and the catch below logs it.
            Chunk chunk = TileTable.Tiles[(int)kind];
            BlendLayout success = null;
            if (chunk != null)
            {
                success = chunk.Parts[(int)part];
            }
            return success;
        }
        catch (Exception ex)
        {
            AppLog.AppendLine(StringTable.GetUnsigned(328270556) + kind + StringTable.GetUnsigned(328279941) + part + StringTable.GetUnsigned(328270551) + ex.ToString());
            throw new Exception(StringTable.GetUnsigned(328270539), ex);
        }
    }

    /// <summary>
    /// Follows a light ray from a start point in fixed steps and returns
    /// the colour left after passing the blocks on its way.
    /// </summary>
    private FloatColor TraceLight(ChunkContext context, SingleVector3 start, SingleVector3 step, int steps)
    {
        // The ray starts at 1.0 in every channel, and the blocks it passes can only scale it down.
        // A fully blocking sample returns black at once.
        FloatColor result = new FloatColor(1.0f);
        // The counter starts at 1, so the loop takes steps - 1 samples. With steps = 4 it reads
        // the blocks at start, start + step and start + 2 * step. With steps of 1 or less nothing
        // is sampled and the colour stays white.
        int i = 1;
        SingleVector3 position = start;
        for (; i < steps; i++)
        {
            byte shape;
            byte blockType = 0;
            byte lightA, lightB;
            // previous keeps the position from before the wrap; only the error message below uses
            // it.
            SingleVector3 previous = position;
            // WrapToChunk can move the position and switch the context to another chunk, which is why the
            // sample is read after this call.
            this.WrapToChunk(ref context, ref position);
            // When the ray leaves the loaded chunks, the trace ends and returns the colour
            // gathered so far, not black.
            if (context == null)
            {
                return result;
            }
            if (context.Column == null)
            {
                return result;
            }
            // After WrapToChunk the position is local to the chunk, so each part fits in an sbyte.
            SByteVector local = new SByteVector((sbyte)position.X, (sbyte)position.Y, (sbyte)position.Z);
            try
            {
                context.Column.GetBlockQuad(local, out shape, out blockType, out lightA, out lightB);
            }
            catch (Exception ex)
            {
                // The message holds the local sample, the wrapped position, the position before
                // the wrap, and whether the context became null, so a bad wrap can be traced back.
                throw new Exception(StringTable.GetUnsigned(328270786) + local.ToString() + StringTable.GetUnsigned(328279948) + position.ToString() + StringTable.GetUnsigned(328279948) + previous.ToString() + StringTable.GetUnsigned(328279948) + (context == null), ex);
            }
            bool visible = false;
            // A lit sample skips the visible and plant tints. Only the shape-31 factor below can
            // still change the colour.
            bool lit = this.IsFaceLit(shape, blockType, lightA, (float)lightB);
            bool plant = false;
            if (!lit)
            {
                bool hasLight = lightA != 0 && lightB > 0;
                visible = this.IsFaceVisible(shape, blockType, lightA, lightB);
                plant = this.IsPlantBlock(shape, blockType);
                // The ray stops and returns black for a block that is not lit, carries no light
                // (lightA is zero or lightB is zero), is not a plant and is not shape 31.
                if (!hasLight && !plant && shape != 31)
                {
                    return default(FloatColor);
                }
            }
            if (visible)
            {
                // Each visible block on the path takes 10 percent off every channel, so three such
                // blocks leave 0.9^3, about 0.73.
                result.R = result.R * 0.9f;
                result.G = result.G * 0.9f;
                result.B = result.B * 0.9f;
            }
            if (plant)
            {
                // A plant block tints the ray channel by channel with the Effect vector of its
                // block type. For example, an Effect of (0.5, 1, 0.5) halves red and blue and
                // keeps green.
                BlockType type = this.blockTypes[(int)blockType];
                result.R = result.R * type.Effect.X;
                result.G = result.G * type.Effect.Y;
                result.B = result.B * type.Effect.Z;
            }
            if (shape == 31)
            {
                // Shape 31 passes only a fifth of the light, and this applies to lit samples of
                // that shape as well.
                result = result * 0.2f;
            }
            // The step comes after the sample, so the first sample is the start point itself.
            position.X = position.X + step.X;
            position.Y = position.Y + step.Y;
            position.Z = position.Z + step.Z;
        }
        return result;
    }

    /// <summary>
    /// Adds up the light that reaches each face from the pending positions listed in the given
    /// columns, and stores the clamped sum in RawLight.Red. A source counts only when it lies in
    /// another voxel, within 32 units of the face centre, and in front of the face. Its colour from
    /// TraceLight is tinted by what sits at the source, then weighted by distance, facing and
    /// strength.
    /// </summary>
    private void GatherBounceLight(ChunkContext context, EntityRecord record, ChunkColumn[] columns)
    {
        if (record.Entries != null)
        {
            for (int face = 0; face < 8; face++)
            {
                FaceData entry = record.Entries[face];
                if (entry != null)
                {
                    // The sum starts at default, so a face with no qualifying source stores zero.
                    FloatColor bounce = default(FloatColor);
                    BlendLayout layout = this.GetCachedBlockRenderInfo(record, (byte)face);
                    // Null columns and columns without PendingPositions are skipped. Every source
                    // in every remaining column is tested against every face.
                    for (int c = 0; c < columns.Length; c++)
                    {
                        ChunkColumn column = columns[c];
                        if (column != null)
                        {
                            if (column.PendingPositions != null)
                            {
                                foreach (SByteVector source in column.PendingPositions)
                                {
                                    // Comparing voxel positions skips a source in the face's own
                                    // block, so a block never lights itself.
                                    BlockPosition origin = this.ToVoxelPosition(context.Column.ChunkKey, record.Header);
                                    BlockPosition target = this.ToVoxelPosition(column.ChunkKey, source);
                                    if (origin.X != target.X || origin.Y != target.Y || origin.Z != target.Z)
                                    {
                                        EntityRecord sourceRecord = column.GetBlockModel(source);
                                        // From and to are world-space points: each chunk key is
                                        // scaled by 32 and added to the local coordinates. The
                                        // start is the face's LiftedCenter and the end is the
                                        // middle of the source voxel (+0.5). For example, local x
                                        // 3 in chunk x 2 with LiftedCenter.X of 0.5 gives 3 + 64 +
                                        // 0.5 = 67.5.
                                        float fromX = record.Header.X + context.Column.ChunkKey.X * 32 + layout.LiftedCenter.X;
                                        float fromY = record.Header.Y + context.Column.ChunkKey.Y * 32 + layout.LiftedCenter.Y;
                                        float fromZ = record.Header.Z + context.Column.ChunkKey.Z * 32 + layout.LiftedCenter.Z;
                                        float toX = source.X + column.ChunkKey.X * 32 + 0.5f;
                                        float toY = source.Y + column.ChunkKey.Y * 32 + 0.5f;
                                        float toZ = source.Z + column.ChunkKey.Z * 32 + 0.5f;
                                        float dirX = toX - fromX;
                                        float dirY = toY - fromY;
                                        float dirZ = toZ - fromZ;
                                        float distance = (float)Math.Sqrt((double)(dirX * dirX + dirY * dirY + dirZ * dirZ));
                                        // Sources 32 units or farther away are ignored. This bound
                                        // also keeps 1 - distance/32, and so the weight below,
                                        // above zero.
                                        if (distance < 32.0f)
                                        {
                                            dirX /= distance;
                                            dirY /= distance;
                                            dirZ /= distance;
                                            // The direction now has unit length, so facing is the
                                            // face normal's component along the ray; the weight
                                            // below is multiplied by it.
                                            float facing = dirX * layout.Normal.X + dirY * layout.Normal.Y + dirZ * layout.Normal.Z;
                                            // Only sources in front of the face count, from the
                                            // dot product with the face normal Normal.
                                            if (facing > 0)
                                            {
                                                // Dividing by the largest absolute component makes
                                                // each step move exactly one unit along the dominant
                                                // axis. For example, a direction of (0.8, 0.6, 0)
                                                // becomes a step of (1, 0.75, 0).
                                                float largest = Math.Abs(dirX);
                                                if (Math.Abs(dirY) > largest)
                                                {
                                                    largest = Math.Abs(dirY);
                                                }
                                                if (Math.Abs(dirZ) > largest)
                                                {
                                                    largest = Math.Abs(dirZ);
                                                }
                                                float stepX = dirX / largest;
                                                float stepY = dirY / largest;
                                                float stepZ = dirZ / largest;
                                                // The step count is the largest difference between
                                                // the two voxel positions on any axis, one step per
                                                // voxel along the dominant axis. For example,
                                                // offsets of 5, -2 and 3 give 5 steps, which
                                                // TraceLight turns into 4 samples.
                                                int steps = Math.Abs(origin.X - target.X);
                                                if (Math.Abs(origin.Y - target.Y) > steps)
                                                {
                                                    steps = Math.Abs(origin.Y - target.Y);
                                                }
                                                if (Math.Abs(origin.Z - target.Z) > steps)
                                                {
                                                    steps = Math.Abs(origin.Z - target.Z);
                                                }
                                                // The trace starts in local coordinates without the
                                                // chunk offset, because TraceLight moves between
                                                // chunks through WrapToChunk.
                                                SingleVector3 start = new SingleVector3(record.Header.X + layout.LiftedCenter.X, record.Header.Y + layout.LiftedCenter.Y, record.Header.Z + layout.LiftedCenter.Z);
                                                FloatColor rayColor = this.TraceLight(context, start, new SingleVector3(stepX, stepY, stepZ), steps);
                                                // The weight falls off as the square of 1 -
                                                // distance/32 and is scaled by facing. For example,
                                                // distance 16 with facing 0.5 gives (1 - 0.5)^2 *
                                                // 0.5 = 0.125.
                                                float weight = distance / 32.0f;
                                                weight = 1.0f - weight;
                                                weight *= weight;
                                                weight *= facing;
                                                float strength = 1.0f;
                                                if (sourceRecord != null)
                                                {
                                                    // A shape-31 source tints the ray with its
                                                    // BlockTextures entry. Any other source tints it
                                                    // only when IsTransparentKind holds, and then with
                                                    // its blockTypes entry.
                                                    if (sourceRecord.Cell.GetKind() == 31)
                                                    {
                                                        TintedItem texture = this.BlockTextures[(int)sourceRecord.Cell.GetValue()];
                                                        rayColor.R = rayColor.R * texture.Effect.X;
                                                        rayColor.G = rayColor.G * texture.Effect.Y;
                                                        rayColor.B = rayColor.B * texture.Effect.Z;
                                                    }
                                                    else
                                                    {
                                                        if (this.IsTransparentKind(sourceRecord.Cell.GetKind(), (int)sourceRecord.Cell.GetValue()))
                                                        {
                                                            // A transparent source with a non-negative Code
                                                            // takes its strength from its grid entry's Index
                                                            // divided by 256, so an Index of 128 halves the
                                                            // contribution. Without a Code the strength stays 1.
                                                            if (sourceRecord.Code >= 0)
                                                            {
                                                                GridEntry gridEntry = column.Entities[(int)sourceRecord.Code];
                                                                strength = gridEntry.Index / 256.0f;
                                                            }
                                                            BlockType type = this.blockTypes[(int)sourceRecord.Cell.GetValue()];
                                                            rayColor.R = rayColor.R * type.Effect.X;
                                                            rayColor.G = rayColor.G * type.Effect.Y;
                                                            rayColor.B = rayColor.B * type.Effect.Z;
                                                        }
                                                    }
                                                    // Level 8 with a positive sub-level adds one more
                                                    // tint. The lookup index is the level just tested,
                                                    // so this reads cornerTypes2[8].
                                                    if (sourceRecord.Cell.GetLevel() == 8)
                                                    {
                                                        if (sourceRecord.Cell.GetSubLevel() > 0)
                                                        {
                                                            TaggedRecord corner = this.cornerTypes2[(int)sourceRecord.Cell.GetLevel()];
                                                            rayColor.R = rayColor.R * corner.Effect.X;
                                                            rayColor.G = rayColor.G * corner.Effect.Y;
                                                            rayColor.B = rayColor.B * corner.Effect.Z;
                                                        }
                                                    }
                                                }
                                                weight *= strength;
                                                rayColor *= weight;
                                                // Contributions from every column and source add up
                                                // here, and the total is clamped only once, after
                                                // all of them.
                                                bounce += rayColor;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    bounce.Clamp();
                    // GatherOcclusion writes the same RawLight.Red channel, so whichever of the
                    // two runs last decides the stored value.
                    record.Entries[face].RawLight.Red.SetFromFloatColor(ref bounce);
                }
            }
        }
    }

    /// <summary>
    /// Stores in RawLight.Red how open each face is toward the pending positions in the given
    /// columns. It uses the same 32-unit range, facing test and falloff as GatherBounceLight.
    /// Instead of tracing colour, it asks TraceChunkBlocks for the first block hit and counts a
    /// source only when nothing lies before it. Each unblocked source adds its scalar weight
    /// through FloatColor's addition with a float. Unlike GatherBounceLight, there is no same-voxel
    /// skip and no Clamp.
    /// </summary>
    private void GatherOcclusion(ChunkContext context, EntityRecord record, ChunkColumn[] columns)
    {
        if (record.Entries != null)
        {
            for (int face = 0; face < 8; face++)
            {
                FaceData entry = record.Entries[face];
                if (entry != null)
                {
                    FloatColor light = default(FloatColor);
                    BlendLayout layout = this.GetCachedBlockRenderInfo(record, (byte)face);
                    for (int c = 0; c < columns.Length; c++)
                    {
                        ChunkColumn column = columns[c];
                        if (column != null)
                        {
                            if (column.PendingPositions != null)
                            {

                                foreach (SByteVector source in column.PendingPositions)
                                {
                                    float fromX = record.Header.X + context.Column.ChunkKey.X * 32 + layout.LiftedCenter.X;
                                    float fromY = record.Header.Y + context.Column.ChunkKey.Y * 32 + layout.LiftedCenter.Y;
                                    float fromZ = record.Header.Z + context.Column.ChunkKey.Z * 32 + layout.LiftedCenter.Z;
                                    float toX = source.X + column.ChunkKey.X * 32 + 0.5f;
                                    float toY = source.Y + column.ChunkKey.Y * 32 + 0.5f;
                                    float toZ = source.Z + column.ChunkKey.Z * 32 + 0.5f;
                                    float dirX = toX - fromX;
                                    float dirY = toY - fromY;
                                    float dirZ = toZ - fromZ;
                                    float distance = (float)Math.Sqrt((double)(dirX * dirX + dirY * dirY + dirZ * dirZ));
                                    if (distance < 32.0f)
                                    {
                                        dirX /= distance;
                                        dirY /= distance;
                                        dirZ /= distance;
                                        float facing = dirX * layout.Normal.X + dirY * layout.Normal.Y + dirZ * layout.Normal.Z;
                                        if (facing > 0)
                                        {
                                            // The hit outputs are passed by ref, so C# requires
                                            // them to be assigned before the call; only
                                            // hitDistance is read afterwards.
                                            BlockPosition hitBlock;
                                            hitBlock.X = -1;
                                            hitBlock.Y = -1;
                                            hitBlock.Z = -1;

                                            IntVector3 hitNormal;
                                            hitNormal.X = 1;
                                            hitNormal.Y = 0;
                                            hitNormal.Z = 0;
                                            float hitDistance = 0.0f;
                                            bool blocked = false;

                                            // A hit blocks the source only when it lies nearer
                                            // than the source. A hit at or beyond the source
                                            // distance leaves the source visible.
                                            if (this.TraceChunkBlocks(columns, fromX, fromY, fromZ, dirX, dirY, dirZ, ref hitBlock, ref hitNormal, ref hitDistance) && hitDistance < distance)
                                            {
                                                blocked = true;
                                            }

                                            if (blocked == false)
                                            {
                                                float weight = distance / 32.0f;
                                                weight = 1.0f - weight;
                                                weight *= weight;
                                                weight *= facing;
                                                // For example, an unblocked source at distance 8
                                                // with facing 1 adds (1 - 0.25)^2 = 0.5625.
                                                light = light + weight;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    record.Entries[face].RawLight.Red.SetFromFloatColor(ref light);
                }
            }
        }
    }


    /// <summary>
    /// Estimates sky light for each face from nine upward rays, stores the average in
    /// RawLight.Alpha and sets HasLongSkyRay. One ray goes straight up through CastLongLightRay.
    /// The other eight use CastLightRay with a Y step of 1 and each non-zero X/Z pair built from
    /// -1, 0 and 1. A ray is cast only when the face normal's dot product with its direction sum is
    /// above 0.1, or when IsFaceVisible returns true for the block, in which case all nine are
    /// cast.
    /// </summary>
    private void ComputeSmoothLight(ChunkContext context, EntityRecord record)
    {
        try
        {
            if (record.Entries != null)
            {
                for (int face = 0; face < 8; face++)
                {
                    if (record.Entries[face] != null)
                    {
                        // The flag is cleared first so it reflects only this pass; it is set again
                        // at the end if a long ray is found.
                        record.Entries[face].HasLongSkyRay = 0;

                        int longest = 0;
                        int rayLength = 0;
                        FloatColor sky = default(FloatColor);
                        BlendLayout layout = this.GetCachedBlockRenderInfo(record, (byte)face);
                        bool always = this.IsFaceVisible(record.Cell.GetKind(), record.Cell.GetValue());
                        // Sums such as Up + Left are not normalised, so the 0.1 threshold applies
                        // to raw dot products, not to angles.
                        if (layout.Normal.Dot(SingleVector3.Up) > 0.1 || always == true)
                        {
                            // rayLength is shared by all nine calls and read after each one, so
                            // longest ends up as the greatest length any cast reported.
                            sky = sky + this.CastLongLightRay(context, record.Cell.GetKind(), face, record.Header, ref rayLength);
                            if (rayLength > longest)
                            {
                                longest = rayLength;
                            }
                        }

                        if (layout.Normal.Dot(SingleVector3.Up + SingleVector3.Left) > 0.1 || always == true)
                        {
                            sky = sky + this.CastLightRay(context, record.Cell.GetKind(), face, record.Header, -1, 1, 0, ref rayLength);
                            if (rayLength > longest)
                            {
                                longest = rayLength;
                            }
                        }

                        if (layout.Normal.Dot(SingleVector3.Up + SingleVector3.Right) > 0.1 || always == true)
                        {
                            sky = sky + this.CastLightRay(context, record.Cell.GetKind(), face, record.Header, 1, 1, 0, ref rayLength);
                            if (rayLength > longest)
                            {
                                longest = rayLength;
                            }
                        }

                        if (layout.Normal.Dot(SingleVector3.Up + SingleVector3.Backward) > 0.1 || always == true)
                        {
                            sky = sky + this.CastLightRay(context, record.Cell.GetKind(), face, record.Header, 0, 1, -1, ref rayLength);
                            if (rayLength > longest)
                            {
                                longest = rayLength;
                            }
                        }

                        if (layout.Normal.Dot(SingleVector3.Up + SingleVector3.Forward) > 0.1 || always == true)
                        {
                            sky = sky + this.CastLightRay(context, record.Cell.GetKind(), face, record.Header, 0, 1, 1, ref rayLength);
                            if (rayLength > longest)
                            {
                                longest = rayLength;
                            }
                        }

                        if (layout.Normal.Dot(SingleVector3.Up + SingleVector3.Left + SingleVector3.Forward) > 0.1 || always == true)
                        {
                            sky = sky + this.CastLightRay(context, record.Cell.GetKind(), face, record.Header, -1, 1, 1, ref rayLength);
                            if (rayLength > longest)
                            {
                                longest = rayLength;
                            }
                        }

                        if (layout.Normal.Dot(SingleVector3.Up + SingleVector3.Left + SingleVector3.Backward) > 0.1 || always == true)
                        {
                            sky = sky + this.CastLightRay(context, record.Cell.GetKind(), face, record.Header, -1, 1, -1, ref rayLength);
                            if (rayLength > longest)
                            {
                                longest = rayLength;
                            }
                        }

                        if (layout.Normal.Dot(SingleVector3.Up + SingleVector3.Right + SingleVector3.Forward) > 0.1 || always == true)
                        {
                            sky = sky + this.CastLightRay(context, record.Cell.GetKind(), face, record.Header, 1, 1, 1, ref rayLength);
                            if (rayLength > longest)
                            {
                                longest = rayLength;
                            }
                        }

                        if (layout.Normal.Dot(SingleVector3.Up + SingleVector3.Right + SingleVector3.Backward) > 0.1 || always == true)
                        {
                            sky = sky + this.CastLightRay(context, record.Cell.GetKind(), face, record.Header, 1, 1, -1, ref rayLength);
                            if (rayLength > longest)
                            {
                                longest = rayLength;
                            }
                        }

                        // The sum is always divided by nine, even when fewer rays were cast. A
                        // face that casts only the straight-up ray therefore keeps a ninth of that
                        // ray's light.
                        sky /= 9.0f;

                        // HasLongSkyRay marks faces where at least one ray ran more than two blocks.
                        if (longest > 2)
                        {
                            record.Entries[face].HasLongSkyRay = 1;
                        }

                        // Alpha holds the sky term; the directional and bounce methods above fill
                        // the other RawLight channels.
                        record.Entries[face].RawLight.Alpha.SetFromFloatColor(ref sky);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            AppLog.AppendLine(StringTable.GetUnsigned(328270569) + ex.ToString());
            throw new Exception(StringTable.GetUnsigned(328270584), ex);
        }
    }

    private void ClearLayerMask(int layer)
    {
    }

    private void ClearLayerBits(int layer)
    {
    }

    private void ResetChunkState(EntityRecord record, int value)
    {
    }

    /// <summary>
    /// Accepts layers 0 to 31 inclusive; negative layers and layers of 32 or more are rejected.
    /// </summary>
    private bool IsValidLayer(int layer)
    {
        if (layer >= 0 && layer < 32)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Adds the line at the end of logLines2, so lines stay in the order they were appended.
    /// </summary>
    private void AppendLog(string line)
    {
        this.logLines2.AddLast(line);
    }

    /// <summary>
    /// Traces over chunks3 from cameraPosition with the value from CreateCameraPosition, and
    /// returns the cell that TraceChunkSurfaces reports. The cell starts as (-1, -1, -1), and that
    /// is what comes back unless the trace writes through its ref parameter. The normal and
    /// distance results are discarded.
    /// </summary>
    private GridCell2 CalculateSpawnPoint()
    {
        DoubleVector3 target;
        target = this.CreateCameraPosition();
        GridCell2 success;
        success.X = -1;
        success.Y = -1;
        success.Z = -1;
        IntVector3 normal;
        normal.X = 1;
        normal.Y = 1;
        normal.Z = 1;
        float distance = 0.0f;
        this.TraceChunkSurfaces(this.chunks3, this.cameraPosition.X, this.cameraPosition.Y, this.cameraPosition.Z, (float)target.X, (float)target.Y, (float)target.Z, false, ref success, ref normal, ref distance);
        return success;
    }


    /// <summary>
    /// Returns the first cell whose Stack is null, searching Cells only. It returns null when every
    /// cell is taken or Cells is empty.
    /// </summary>
    private GridCell3 FindFreeInnerSlot(ChunkSection section)
    {
        for (int index = 0; index < section.Cells.Length; index++)
        {
            if (section.Cells[index].Stack == null)
            {
                return section.Cells[index];
            }
        }
        return null;
    }


    /// <summary>
    /// The first empty entry in Faces wins, and Cells are searched only when every face slot holds
    /// a stack. RegisterUse uses this order to place a new block type.
    /// </summary>
    private GridCell3 FindFreeSlot(ChunkSection section)
    {
        for (int index = 0; index < section.Faces.Length; index++)
        {
            if (section.Faces[index].Stack == null)
            {
                return section.Faces[index];
            }
        }

        for (int index = 0; index < section.Cells.Length; index++)
        {
            if (section.Cells[index].Stack == null)
            {
                return section.Cells[index];
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the first actor without a Tool, searching Panels before GridCells. It returns null
    /// when every actor has a Tool.
    /// </summary>
    private Actor FindFreeChunk()
    {
        for (int index = 0; index < this.Panels.Length; index++)
        {
            if (this.Panels[index].Tool == null)
            {
                return this.Panels[index];
            }
        }
        for (int index = 0; index < this.GridCells.Length; index++)
        {
            if (this.GridCells[index].Tool == null)
            {
                return this.GridCells[index];
            }
        }

        return null;
    }

    /// <summary>
    /// Maps a kind to a bank index: 0 gives 1, a liquid gives 3, kind 31 gives 2 and anything else
    /// gives 1. The liquid test runs before the case for 31, so a kind 31 that IsLiquid accepts
    /// gets 3. This method never returns 0.
    /// </summary>
    private int GetChannelIndex(byte kind)
    {
        if (kind == 0)
        {
            return 1;
        }
        else
        {
            if (this.IsLiquid(kind) == true)
            {
                return 3;
            }
            else
            {
                switch (kind)
                {
                    case 31:
                        return 2;
                    default:
                        return 1;
                }

            }
        }
    }

    /// <summary>
    /// Indexes banksByChannel with GetChannelIndex, so liquid kinds need the array to have at least
    /// four entries. The entry found may be null, which RegisterUse checks.
    /// </summary>
    private ChunkSection GetBank(byte kind)
    {
        return this.banksByChannel[this.GetChannelIndex(kind)];
    }

    private bool MatchesName(Actor actor, String name)
    {
        return false;
    }

    /// <summary>
    /// Returns the first actor with a Tool for which MatchesName is true.
    /// </summary>
    private Actor FindByName(Actor[] actors, String name)
    {

        // Null entries and entries without a Tool are skipped. The result is null for an empty
        // array or when MatchesName is false for every candidate.
        for (int index = 0; index < actors.Length; index++)
        {
            if (actors[index] != null && actors[index].Tool != null)
            {
                if (this.MatchesName(actors[index], name))
                    if (actors[index] != null)
                        return actors[index];
            }

        }
        return null;
    }

    private Actor FindRegionByName(string name)
    {
        // GridCells are searched first and Panels only when nothing is found there, the reverse of
        // the order FindFreeChunk uses.
        Actor actor = this.FindByName(this.GridCells, name);
        if (actor != null)
        {
            return actor;
        }
        actor = this.FindByName(this.Panels, name);
        return actor;
    }

    private void ProbeRegion(String name)
    {
        Actor actor = this.FindRegionByName(name);
    }

    /// <summary>
    /// Returns the substitute index defined for a kind, or the original index.
    /// </summary>
    /// <param name="kind"></param>
    /// <param name="index"></param>
    /// <returns></returns>
    private int ResolveSubstitute(int kind, int index)
    {
        // A kind missing from ItemsByKind, a null definition or a Capacity of 0 all fall through
        // to the unchanged index. For example, with definitions[5].Capacity = 12, index 5 resolves
        // to 12. An index past the end of the definition array throws.
        if (this.ItemsByKind.ContainsKey(kind))
        {
            ItemDefinition[] definitions = this.ItemsByKind[kind];
            if (definitions[index] != null)
            {
                if (definitions[index].Capacity != 0)
                {
                    return definitions[index].Capacity;
                }
            }
        }
        // render the original index.
        return index;
    }

    /// <summary>
    /// Counts a use of a block type in the bank of its kind,
    /// taking a free slot when the type is not listed yet.
    /// </summary>
    /// <param name="kind"></param>
    /// <param name="blockType"></param>
    private void RegisterUse(byte kind, byte blockType)
    {
        // Kind 0 counts as empty and registers nothing.
        byte empty = 0;

        if (kind != empty)
        {
            ChunkSection bank = this.GetBank(kind);

            if (bank != null)
            {
                int idx = blockType;
                // The bank's Depth is the key for the substitute lookup, and a result of 0 means
                // nothing is recorded. The substitute only decides whether to record: the slots
                // below are still matched and created by the raw blockType.
                idx = this.ResolveSubstitute(bank.Depth, idx);

                if (idx != 0)
                {
                    bool found = false;

                    // Every face slot whose stack holds this blockType is incremented, not just
                    // the first. Cells are searched only when no face slot matched.
                    for (int slot = 0; slot < bank.Faces.Length; slot++)
                    {
                        if (bank.Faces[slot].Stack != null)
                        {
                            if (bank.Faces[slot].Stack.Kind == blockType)
                            {
                                bank.Faces[slot].Stack.Count++;
                                found = true;
                            }
                        }
                    }
                    if (found == false)
                    {

                        for (int slot = 0; slot < bank.Cells.Length; slot++)
                        {

                            if (bank.Cells[slot].Stack != null)
                            {
                                if (bank.Cells[slot].Stack.Kind == blockType)
                                {
                                    bank.Cells[slot].Stack.Count++;
                                    found = true;
                                }
                            }
                        }
                    }
                    if (found == false)
                    {
                        // When no existing stack matches, the first free slot from FindFreeSlot,
                        // faces first, gets a new Occupancy for this type. Its count is then
                        // incremented once.
                        GridCell3 freeSlot = this.FindFreeSlot(bank);
                        freeSlot.Stack = new Occupancy();
                        freeSlot.Stack.Kind = blockType;
                        freeSlot.Stack.Count++;
                    }

                }
            }

        }
    }

    #region region updates neighbouring chunk geometry.

    /// <summary>
    /// Does nothing when the block's chunk is not loaded. Otherwise it queues a code-4 request
    /// carrying value for the block's local position on its chunk column. It then asks for the 27
    /// chunks around that chunk to be updated: the chunk itself with 0 and each neighbour with 1.
    /// </summary>
    private void AddTrackedCell(BlockPosition position, byte value)
    {
        ChunkCoord chunkCoord = this.VoxelToChunk(position);
        // Get the area.
        ChunkColumn column = this.GetChunkAt(chunkCoord);
        SByteVector local = this.VoxelToLocal(position);
        if (column != null)
        {
            if (column.PendingRequests == null)
            {
                // PendingRequests is created on first use, so a column that never had an edit
                // keeps it null.
                column.PendingRequests = new LinkedList<BoneWeight>();
            }
            // The request is appended before lockObject is taken; only the AddCellRequest calls
            // run under the lock.
            column.PendingRequests.AddLast(new BoneWeight(4, value, 0, local, 0.0d));

            bool lockTaken = false;
            try
            {
                // With the lockTaken overload, the finally block releases the lock only if it was
                // actually acquired, even when an exception interrupts the loops.
                Monitor.Enter(this.lockObject, ref lockTaken);
                // x, y and z run from 0 to 2, so subtracting 1 gives offsets of -1, 0 and +1 on
                // each axis: 27 chunk coordinates centred on chunkCoord.
                for (int x = 0; x < 3; x++)
                {
                    for (int y = 0; y < 3; y++)
                    {

                        for (int z = 0; z < 3; z++)
                        {

                            ChunkCoord neighbor;
                            neighbor.X = chunkCoord.X - 1 + x;
                            neighbor.Y = chunkCoord.Y - 1 + y;
                            neighbor.Z = chunkCoord.Z - 1 + z;

                            if (neighbor.X == chunkCoord.X && neighbor.Y == chunkCoord.Y && neighbor.Z == chunkCoord.Z)
                            {

                                this.AddCellRequest(neighbor, 0);
                            }
                            else
                            {

                                this.AddCellRequest(neighbor, 1);
                            }
                        }
                    }
                }


            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(this.lockObject);
                }
            }
        }
    }

    /// <summary>
    /// Updates neighbouring chunk geometry.
    /// </summary>
    private void UpdateNeighborhood(ChunkCoord chunkCoord)
    {
        // Takes no lock itself; RemoveTrackedCell calls it while holding lockObject. The centre
        // chunk gets 0 and the 26 others get 1, as in the loops of the other edit methods.
        for (int x = 0; x < 3; x++)
        {
            for (int y = 0; y < 3; y++)
            {
                for (int z = 0; z < 3; z++)
                {
                    ChunkCoord neighbor;
                    neighbor.X = chunkCoord.X - 1 + x;
                    neighbor.Y = chunkCoord.Y - 1 + y;
                    neighbor.Z = chunkCoord.Z - 1 + z;

                    if (neighbor.X == chunkCoord.X && neighbor.Y == chunkCoord.Y && neighbor.Z == chunkCoord.Z)
                    {
                        this.AddCellRequest(neighbor, 0);
                    }
                    else
                    {
                        this.AddCellRequest(neighbor, 1);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Acts only when the slot at TopLeftLayout.Revision in TopLeftLayout.Faces holds a stack with
    /// a non-zero Kind. That kind is sent with value in a code-5 request, and then the
    /// neighbourhood is updated under the lock.
    /// </summary>
    private void RemoveTrackedCell(BlockPosition position, byte value)
    {
        int selected = 0;
        // The selected item is the leftmost char.
        if (this.TopLeftLayout.Faces[this.TopLeftLayout.Revision].Stack != null)
        {
            selected = this.TopLeftLayout.Faces[this.TopLeftLayout.Revision].Stack.Kind;
        }
        // An empty slot or a stack of kind 0 leaves selected at 0, so no request is queued and no
        // chunk is updated.
        if (selected != 0)
        {
            ChunkCoord chunkCoord = this.VoxelToChunk(position);
            ChunkColumn column = this.GetChunkAt(chunkCoord);
            if (column != null)
            {
                SByteVector local = this.VoxelToLocal(position);
                if (column.PendingRequests == null)
                {
                    column.PendingRequests = new LinkedList<BoneWeight>();
                }
                column.PendingRequests.AddLast(new BoneWeight(5, value, (byte)selected, local, 0.0d));
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(this.lockObject, ref lockTaken);
                    this.UpdateNeighborhood(chunkCoord);
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(this.lockObject);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Queues a code-3 request for the block and updates the 27 surrounding chunks like
    /// AddTrackedCell. It then makes a second pass over the 27 voxels around the block.
    /// </summary>
    private void ReleaseCell(BlockPosition position)
    {

        ChunkCoord chunkCoord = this.VoxelToChunk(position);
        // Get the area.
        ChunkColumn column = this.GetChunkAt(chunkCoord);
        if (column != null)
        {
            SByteVector local = this.VoxelToLocal(position);
            if (column.PendingRequests == null)
            {
                column.PendingRequests = new LinkedList<BoneWeight>();
            }
            // Code 3 carries no value or kind; both bytes are 0.
            column.PendingRequests.AddLast(new BoneWeight(3, (byte)0, (byte)0, local, 0.0d));


            bool lockTaken = false;
            try
            {
                Monitor.Enter(this.lockObject, ref lockTaken);
                for (int x = 0; x < 3; x++)
                {
                    for (int y = 0; y < 3; y++)
                    {

                        for (int z = 0; z < 3; z++)
                        {

                            ChunkCoord neighbor;
                            neighbor.X = chunkCoord.X - 1 + x;
                            neighbor.Y = chunkCoord.Y - 1 + y;
                            neighbor.Z = chunkCoord.Z - 1 + z;

                            if (neighbor.X == chunkCoord.X && neighbor.Y == chunkCoord.Y && neighbor.Z == chunkCoord.Z)
                            {

                                this.AddCellRequest(neighbor, 0);
                            }
                            else
                            {

                                this.AddCellRequest(neighbor, 1);
                            }
                        }
                    }
                }

                // The second pass sends a 0 request for each chunk that holds one of the block's
                // neighbours but is not the block's own chunk. A block in the middle of its chunk
                // adds nothing here. A block on a chunk face gets a 0 request for the chunk across
                // that face, on top of the 1 it got above.
                for (int x = 0; x < 3; x++)
                {
                    for (int y = 0; y < 3; y++)
                    {

                        for (int z = 0; z < 3; z++)
                        {
                            BlockPosition around;
                            around.X = position.X - 1 + x;
                            around.Y = position.Y - 1 + y;
                            around.Z = position.Z - 1 + z;

                            ChunkCoord aroundChunk;

                            aroundChunk = this.VoxelToChunk(around);

                            if (aroundChunk.X != chunkCoord.X || aroundChunk.Y != chunkCoord.Y || aroundChunk.Z != chunkCoord.Z)
                            {
                                this.AddCellRequest(aroundChunk, 0);
                            }
                        }
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(this.lockObject);
                }
            }
        }
    }

    /// <summary>
    /// Runs the same steps as ReleaseCell, but queues a code-8 request.
    /// </summary>
    private void RefreshNeighborhood(BlockPosition position)
    {
        ChunkCoord chunkCoord = this.VoxelToChunk(position);
        // Get the area.
        ChunkColumn column = this.GetChunkAt(chunkCoord);
        if (column != null)
        {
            SByteVector local = this.VoxelToLocal(position);

            if (column.PendingRequests == null)
            {
                column.PendingRequests = new LinkedList<BoneWeight>();
            }
            // Code 8 also carries zero value and kind bytes, as ReleaseCell's code 3 does.
            column.PendingRequests.AddLast(new BoneWeight(8, (byte)0, (byte)0, local, 0.0d));

            bool lockTaken = false;
            try
            {
                Monitor.Enter(this.lockObject, ref lockTaken);
                for (int x = 0; x < 3; x++)
                {
                    for (int y = 0; y < 3; y++)
                    {

                        for (int z = 0; z < 3; z++)
                        {

                            ChunkCoord neighbor;
                            neighbor.X = chunkCoord.X - 1 + x;
                            neighbor.Y = chunkCoord.Y - 1 + y;
                            neighbor.Z = chunkCoord.Z - 1 + z;

                            if (neighbor.X == chunkCoord.X && neighbor.Y == chunkCoord.Y && neighbor.Z == chunkCoord.Z)
                            {

                                this.AddCellRequest(neighbor, 0);
                            }
                            else
                            {

                                this.AddCellRequest(neighbor, 1);
                            }
                        }
                    }
                }

                // Several of the 27 offsets can fall in the same neighbouring chunk. A block on a
                // chunk face has nine neighbours across it, so that chunk gets nine 0 requests
                // here.
                for (int x = 0; x < 3; x++)
                {
                    for (int y = 0; y < 3; y++)
                    {

                        for (int z = 0; z < 3; z++)
                        {
                            BlockPosition around;
                            around.X = position.X - 1 + x;
                            around.Y = position.Y - 1 + y;
                            around.Z = position.Z - 1 + z;

                            ChunkCoord aroundChunk;

                            aroundChunk = this.VoxelToChunk(around);

                            if (aroundChunk.X != chunkCoord.X || aroundChunk.Y != chunkCoord.Y || aroundChunk.Z != chunkCoord.Z)
                            {
                                this.AddCellRequest(aroundChunk, 0);
                            }
                        }
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(this.lockObject);
                }
            }
        }
    }
    #endregion

    /// <summary>
    /// Writes 24 vertices, eight triangles, for the top face of the block at (x, y, z). The
    /// vertices form a 3 by 3 grid at height y + 1, at 0, 0.5 and 1 along x and z. The last two
    /// bytes of each vertex are its grid indices along x and z, each 0 to 2. The array must hold at
    /// least 24 entries.
    /// </summary>
    private void BuildLitCubeVertices(MeshVertex[] vertices, int x, int y, int z)
    {
        // A regular block that is complete.
        MeshVertex vertex00 = new MeshVertex((float)x, (float)(y + 1), (float)z, (byte)255, (byte)255, (byte)255, (byte)255, (byte)0, (byte)0);

        MeshVertex vertex02 = new MeshVertex((float)x, (float)(y + 1), (float)(z + 1), (byte)255, (byte)255, (byte)255, (byte)255, (byte)0, (byte)2);

        MeshVertex vertex01 = new MeshVertex((float)x, (float)(y + 1), (float)z + 0.5f, (byte)255, (byte)255, (byte)255, (byte)255, (byte)0, (byte)1);

        MeshVertex vertex22 = new MeshVertex((float)(x + 1), (float)(y + 1), (float)(z + 1), (byte)255, (byte)255, (byte)255, (byte)255, (byte)2, (byte)2);

        MeshVertex vertex20 = new MeshVertex((float)(x + 1), (float)(y + 1), (float)z, (byte)255, (byte)255, (byte)255, (byte)255, (byte)2, (byte)0);
        MeshVertex vertex21 = new MeshVertex((float)(x + 1), (float)(y + 1), (float)z + 0.5f, (byte)255, (byte)255, (byte)255, (byte)255, (byte)2, (byte)1);

        MeshVertex vertex12 = new MeshVertex(x + 0.5f, (float)(y + 1), (float)(z + 1), (byte)255, (byte)255, (byte)255, (byte)255, (byte)1, (byte)2);
        MeshVertex vertex10 = new MeshVertex(x + 0.5f, (float)(y + 1), (float)z, (byte)255, (byte)255, (byte)255, (byte)255, (byte)1, (byte)0);
        MeshVertex vertex11 = new MeshVertex(x + 0.5f, (float)(y + 1), z + 0.5f, (byte)255, (byte)255, (byte)255, (byte)255, (byte)1, (byte)1);

        // Each triangle joins two neighbouring border points with the centre vertex11. The border
        // is walked in the order 00, 01, 02, 12, 22, 21, 20, 10 and back to 00, giving a fan of
        // eight triangles around the centre.
        vertices[0] = vertex00;
        vertices[1] = vertex01;
        vertices[2] = vertex11;
        vertices[3] = vertex01;
        vertices[4] = vertex02;
        vertices[5] = vertex11;

        vertices[6] = vertex02;
        vertices[7] = vertex12;
        vertices[8] = vertex11;
        vertices[9] = vertex12;
        vertices[10] = vertex22;
        vertices[11] = vertex11;

        vertices[12] = vertex22;
        vertices[13] = vertex21;
        vertices[14] = vertex11;
        vertices[15] = vertex21;
        vertices[16] = vertex20;
        vertices[17] = vertex11;

        vertices[18] = vertex20;
        vertices[19] = vertex10;
        vertices[20] = vertex11;
        vertices[21] = vertex10;
        vertices[22] = vertex00;
        vertices[23] = vertex11;

    }

    /// <summary>
    /// Writes the top face of the block at (x, y, z) as two triangles at height y + 1, using
    /// indices 0 to 5 of the array. Both triangles share the diagonal from (x, z) to (x + 1, z +
    /// 1), and every vertex gets the colour bytes 255, 200, 200, 200.
    /// </summary>
    private void BuildShadedCubeVertices(MeshVertex[] vertices, int x, int y, int z)
    {

        vertices[0] = new MeshVertex((float)x, (float)(y + 1), (float)z, (byte)255, (byte)200, (byte)200, (byte)200);

        vertices[1] = new MeshVertex((float)x, (float)(y + 1), (float)(z + 1), (byte)255, (byte)200, (byte)200, (byte)200);

        vertices[2] = new MeshVertex((float)(x + 1), (float)(y + 1), (float)(z + 1), (byte)255, (byte)200, (byte)200, (byte)200);

        vertices[3] = new MeshVertex((float)x, (float)(y + 1), (float)z, (byte)255, (byte)200, (byte)200, (byte)200);
        vertices[4] = new MeshVertex((float)(x + 1), (float)(y + 1), (float)(z + 1), (byte)255, (byte)200, (byte)200, (byte)200);

        vertices[5] = new MeshVertex((float)(x + 1), (float)(y + 1), (float)z, (byte)255, (byte)200, (byte)200, (byte)200);
    }

    /// <summary>
    /// Writes one face in the plane z, spanning x to x + 1 and y to y + 1, into indices 0 to 5. Its
    /// two triangles share the diagonal from (x, y) to (x + 1, y + 1). The colour bytes use 100
    /// where the top face uses 200.
    /// </summary>
    private void BuildDarkCubeVertices(MeshVertex[] vertices, int x, int y, int z)
    {
        // A regular block that is complete.
        vertices[0] = new MeshVertex((float)x, (float)y, (float)z, (byte)255, (byte)100, (byte)100, (byte)100);
        vertices[1] = new MeshVertex((float)x, (float)(y + 1), (float)z, (byte)255, (byte)100, (byte)100, (byte)100);
        vertices[2] = new MeshVertex((float)(x + 1), (float)(y + 1), (float)z, (byte)255, (byte)100, (byte)100, (byte)100);

        vertices[3] = new MeshVertex((float)x, (float)y, (float)z, (byte)255, (byte)100, (byte)100, (byte)100);
        vertices[4] = new MeshVertex((float)(x + 1), (float)(y + 1), (float)z, (byte)255, (byte)100, (byte)100, (byte)100);
        vertices[5] = new MeshVertex((float)(x + 1), (float)y, (float)z, (byte)255, (byte)100, (byte)100, (byte)100);
    }

    /// <summary>
    /// Writes the face in the plane x, spanning y to y + 1 and z to z + 1, into indices 0 to 5. Its
    /// two triangles share the diagonal from (y, z + 1) to (y + 1, z), and the colour bytes are the
    /// same 100 values as in BuildDarkCubeVertices.
    /// </summary>
    private void BuildOutlineCubeVertices(MeshVertex[] vertices, int x, int y, int z)
    {
        // A regular block that is complete.
        vertices[0] = new MeshVertex((float)x, (float)y, (float)(z + 1), (byte)255, (byte)100, (byte)100, (byte)100);
        vertices[1] = new MeshVertex((float)x, (float)(y + 1), (float)(z + 1), (byte)255, (byte)100, (byte)100, (byte)100);
        vertices[2] = new MeshVertex((float)x, (float)(y + 1), (float)z, (byte)255, (byte)100, (byte)100, (byte)100);

        vertices[3] = new MeshVertex((float)x, (float)y, (float)(z + 1), (byte)255, (byte)100, (byte)100, (byte)100);
        vertices[4] = new MeshVertex((float)x, (float)(y + 1), (float)z, (byte)255, (byte)100, (byte)100, (byte)100);
        vertices[5] = new MeshVertex((float)x, (float)y, (float)z, (byte)255, (byte)100, (byte)100, (byte)100);
    }
}
