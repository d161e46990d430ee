/*
 * Reads block data at world positions by splitting each position into a 32-block chunk coordinate
 * and a local offset, and computes light for the faces of tile entries. Two upward ray casts walk
 * from a position through loaded chunks and build a tint: 0.9 per dimming block, the block type's
 * Effect for plant and tinted blocks, 0.2 for block 31, and the default color when a block stops
 * the ray. ComputeChunkLighting walks the eight faces of every tile entry in an inactive column,
 * and ApplyBlockLighting blends each face's RawLight with weighted neighbour samples into
 * BlendedLight. The neighbour helpers take the light set by ref, write or add the neighbour's
 * light into it, and return the weight the sample earned. They rely on WrapToChunk to move a local
 * position and its context into the chunk that owns it.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

public sealed partial class MainGame : Game {

	/// <summary>
	/// Returns the light tint reaching a face along an upward ray that also shifts by stepX and
	/// stepZ each step; dimCount reports how many dimming blocks the ray passed.
	/// </summary>
	FloatColor CastLightRay(ChunkContext context, byte blockMeta, int face, SByteVector position, int stepX, int stepY, int stepZ, ref int dimCount) {
		try {
			// dimCount is an output only, so every call starts counting from zero whatever the
			// caller passed in.
			dimCount = 0;

			//adjust location for geometry surfaces
			if(face==6)
			{
				// Only face 6 moves the start, and only for these metas: 19, 28, 21 and 27 move it
				// one block toward -Z; 20, 29, 22 and 30 move it one toward +Z. Every other meta,
				// and every other face, leaves the position as it was.
				switch(blockMeta)
				{
				case 19:
				case 28:
					position.Z-=1;
					break;
				case 20:
				case 29:
					position.Z+=1;
					break;
				case 22:
				case 30:
					position.Z+=1;
					break;
				case 21:
				case 27:
					position.Z-=1;
					break;
				}
			}

			FloatColor tint = new FloatColor(1f);
			// The ray is capped at 32 steps; if it leaves loaded data first (Column null) the tint
			// gathered so far is returned as if the sky were reached.
			for (int step = 0; step < 32; step++) {
				// The ray climbs one block per step, so after the 32 steps it has sampled the 32
				// cells above the start.
				position.Y++;
				// Offsets are truncated to sbyte, so stepX and stepZ only shift the ray sideways
				// by their low byte each step; WrapToChunk is relied on to carry the position into the
				// neighbouring chunk.
				position.X = (sbyte)(position.X + (sbyte)stepX);
				position.Z = (sbyte)(position.Z + (sbyte)stepZ);
				// From here on blockMeta holds the meta of the sampled cell; the caller's value
				// only matters for the face-6 shift above.
				blockMeta = 0;
				WrapToChunk(ref context, ref position);
				if(context.Column == null)
					return tint;
				context.Column.GetBlockQuad(position, out byte blockId, out blockMeta, out byte extraId, out byte extraLevel);

				bool dims = false;
				bool isPlant = false;
				bool isTinted = false;

				// A block for which IsFaceLit is true passes with all three flags still false, so
				// it leaves the tint unchanged.
				bool isLit = IsFaceLit(blockId, blockMeta, extraId, extraLevel);
				if (!isLit) {
					bool hasExtra = extraId != 0 && extraLevel > 0;
					dims = IsFaceVisible(blockId, blockMeta, extraId, extraLevel);
					isPlant = IsPlantBlock(blockId, blockMeta);
					isTinted = IsFaceVisible(blockId, blockMeta);

					// An unlit block lets light through only if it has an extra with a level above
					// 0, is a plant, is tinted, or has id 11, 12, 13, 14 or 31; any other block
					// ends the ray with the default color.
					if (hasExtra == false && isPlant == false && isTinted == false && blockId != 11 && blockId != 12 && blockId != 14 && blockId != 13 && blockId != 31)
						return default(FloatColor);
				}

				// Each dimming block scales every channel by 0.9, so two of them leave 1 × 0.9 ×
				// 0.9 = 0.81 per channel, with dimCount at 2.
				if (dims) {
					dimCount++;
					tint.R = tint.R * 0.9f;
					tint.G = tint.G * 0.9f;
					tint.B = tint.B * 0.9f;
				}

				if (isPlant) {
					// Plant and tinted blocks both index blockTypes by the meta byte, not the
					// block id. A block with both flags applies its Effect twice; for example,
					// Effect.X = 0.5 turns R from 1 into 0.25.
					BlockType plantType = blockTypes[blockMeta];
					tint.R = tint.R * plantType.Effect.X;
					tint.G = tint.G * plantType.Effect.Y;
					tint.B = tint.B * plantType.Effect.Z;
					
				}
				if (isTinted) {
					BlockType tintedType = blockTypes[blockMeta];
					tint.R = tint.R * tintedType.Effect.X;
					tint.G = tint.G * tintedType.Effect.Y;
					tint.B = tint.B * tintedType.Effect.Z;
				}

				// Block 31 scales the whole tint by 0.2 on top of any other factors, so a dimming
				// block 31 gives 0.9 × 0.2 = 0.18.
				if (blockId == 31) {
					tint = tint * 0.2f;
				}
				
			}
			// Reached only when all 32 steps stayed inside loaded data and none of them met a
			// blocking cell.
			return tint;
		}
		catch (Exception ex) {
			// The failure is logged and then rethrown with the original exception kept as
			// InnerException, so callers still see what went wrong.
			AppLog.AppendLine("auy_in_water() err: " + ex.ToString());
			throw new Exception("error counting water", ex);
		}
	}

	/// <summary>
	/// Works like CastLightRay with four differences: the ray goes straight up for up to 60 steps,
	/// it uses ReadBlockQuad, Y wraps through an sbyte cast, and only air (id 0) skips the blocking
	/// test.
	/// </summary>
	FloatColor CastLongLightRay(ChunkContext context, byte blockMeta, int face, SByteVector position, ref int dimCount) {
		FloatColor tint;
		try {
			dimCount = 0;

			//adjust location for geometry surfaces
			if (face == 6) {
				switch (blockMeta) {
					case 19:
					case 28:
						position.Z -= 1;
						break;
					case 20:
					case 29:
						position.Z += 1;
						break;
					case 22:
					case 30:
						position.Z += 1;
						break;
					case 21:
					case 27:
						position.Z -= 1;
						break;
				}
			}

			tint = new FloatColor(1f);
			for (int step = 0; step < 60; step++) {
				// The cast lets Y wrap within the sbyte range; WrapToChunk is expected to turn the
				// overflowed local Y into a position in the chunk that owns it.
				position.Y = (sbyte)(position.Y + 1);
				WrapToChunk(ref context, ref position);
				if(context.Column == null)
				{
					return tint;
				}

				context.Column.ReadBlockQuad(position, out byte blockId, out byte meta, out byte extraId, out byte extraLevel);
				// The result is discarded; whether a cell passes depends only on the air test and
				// the flags below.
				IsFaceLit(blockId, meta, extraId, extraLevel);

				bool isPlant = false;
				bool isTinted = false;
				bool dims = false;
				// Air leaves all three flags false, so an air cell changes neither the tint nor
				// dimCount.
				if (blockId != 0) {
					bool hasExtra = extraId != 0 && extraLevel > 0;
					dims = IsFaceVisible(blockId, meta, extraId, extraLevel);
					isPlant = IsPlantBlock(blockId, meta);
					isTinted = IsFaceVisible(blockId, meta);
					if (isPlant == false && isTinted == false && hasExtra == false
						&& blockId != 11 && blockId != 12 && blockId != 14 && blockId != 13 && blockId != 31)
						return default(FloatColor);
				}

				if (dims) {
					dimCount++;
					tint.R = tint.R * 0.9f;
					tint.G = tint.G * 0.9f;
					tint.B = tint.B * 0.9f;
				}

				if (isPlant) {
					BlockType plantType = blockTypes[meta];
					tint.R = tint.R * plantType.Effect.X;
					tint.G = tint.G * plantType.Effect.Y;
					tint.B = tint.B * plantType.Effect.Z;
				}
				if (isTinted) {
					BlockType tintedType = blockTypes[meta];
					tint.R = tint.R * tintedType.Effect.X;
					tint.G = tint.G * tintedType.Effect.Y;
					tint.B = tint.B * tintedType.Effect.Z;
				}
				if (blockId == 31) {
					tint = tint * 0.2f;
				}
			}
			return tint;
		}
		catch (Exception ex) {
			AppLog.AppendLine("auy_in_water_all() err: " + ex.ToString());
			// As in CastLightRay, the error is logged and rethrown with the cause kept as
			// InnerException.
			throw new Exception("error in auy_in_water_all()", ex);
		}
	}

	/// <summary>
	/// Fills the shared NeighborChunks buffer with the 3x3x3 cells around context.GridPosition. Out-of-range
	/// cells are skipped without leaving a gap, so the entries are packed and the tail stays null;
	/// callers must not map an index to a fixed direction. The same array is returned on every
	/// call.
	/// </summary>
	ChunkColumn[] GetNeighborChunks(ChunkContext context) {
		int index = 0;
		// Every slot is cleared first, so columns from an earlier call cannot linger after the
		// packed entries of this one.
		for (index = 0; index < NeighborChunks.Length; index++) {
			NeighborChunks[index] = null;
		}

		index = 0;
		// Cells are visited with dz changing fastest, then dy, then dx, which fixes the order of
		// the packed entries.
		for (int dx = 0; dx < 3; dx++) {
			for (int dy = 0; dy < 3; dy++) {
				for (int dz = 0; dz < 3; dz++) {
					GridCoord cell;
					cell.X = context.GridPosition.X + dx - 1;
					cell.Y = context.GridPosition.Y + dy - 1;
					cell.Z = context.GridPosition.Z + dz - 1;
					// Cells outside 0 to ChunkCountPerAxis - 1 on any axis are skipped. At grid
					// (0,0,0) only the 8 cells with offsets 0 or +1 pass, and they fill slots 0 to
					// 7.
					if (cell.X < 0 || cell.Y < 0 || cell.Z < 0 || cell.X >= ChunkCountPerAxis || cell.Y >= ChunkCountPerAxis || cell.Z >= ChunkCountPerAxis)
						continue;

					NeighborChunks[index] = GetCellAt(cell).Column;
					index++;
				}
			}
		}

		return NeighborChunks;
	}

	/// <summary>
	/// Maps a world point to its chunk and local offset, then returns whatever ReadBlockWithRef
	/// returns; an unloaded chunk returns 0 and leaves value untouched.
	/// </summary>
	int ReadChunkValue(BlockPosition point, ref byte value) {
		try {
			//get the chunk that this point is in
			ChunkCoord clickedchunk;
			// Floor division keeps negative positions in the right chunk: X = -1 gives chunk -1,
			// and the local X becomes -1 - (-32) = 31.
			clickedchunk.X = (int)Math.Floor(point.X / 32f);
			clickedchunk.Y = (int)Math.Floor(point.Y / 32f);
			clickedchunk.Z = (int)Math.Floor(point.Z / 32f);

			ChunkColumn chunk = GetChunkAt(clickedchunk);
			if (chunk == null)
				return 0;

			//get the block sub-coords
			SByteVector subp;
			subp.X = (sbyte)(point.X - (clickedchunk.X * 32));
			subp.Y = (sbyte)(point.Y - (clickedchunk.Y * 32));
			subp.Z = (sbyte)(point.Z - (clickedchunk.Z * 32));

			return chunk.ReadBlockWithRef(subp, ref value);
		}
		catch (Exception ex) {
			throw ex;
		}
	}

	/// <summary>
	/// Uses the same world-to-chunk mapping as ReadChunkValue but returns GetBlockValue, or 0 when
	/// the chunk is not loaded.
	/// </summary>
	int GetChunkBlockValue(BlockPosition point) {
		try {
			//get the chunk that this point is in
			ChunkCoord clickedchunk;
			clickedchunk.X = (int)Math.Floor(point.X / 32f);
			clickedchunk.Y = (int)Math.Floor(point.Y / 32f);
			clickedchunk.Z = (int)Math.Floor(point.Z / 32f);

			ChunkColumn chunk = GetChunkAt(clickedchunk);
			if (chunk == null)
				return 0;

			//get the block sub-coords
			SByteVector subp;
			subp.X = (sbyte)(point.X - (clickedchunk.X * 32));
			subp.Y = (sbyte)(point.Y - (clickedchunk.Y * 32));
			subp.Z = (sbyte)(point.Z - (clickedchunk.Z * 32));

			return chunk.GetBlockValue(subp);
		}
		catch (Exception ex) {
			throw ex;
		}
	}

	/// <summary>
	/// Reads both bytes through ReadBlockPair and keeps the first, so an unloaded position gives 0.
	/// </summary>
	byte GetBlockType(BlockPosition point) {
		byte blockId, blockMeta;
		ReadBlockPair(point, out blockId, out blockMeta);
		return blockId;
	}
	/// <summary>
	/// Reads both bytes through ReadBlockPair and keeps the second, so an unloaded position gives
	/// 0.
	/// </summary>
	byte GetBlockMeta(BlockPosition point) {
		byte blockId, blockMeta;
		ReadBlockPair(point, out blockId, out blockMeta);
		return blockMeta;
	}
	/// <summary>
	/// The outputs are zeroed first so that a position in an unloaded chunk reads as 0, 0 rather
	/// than failing.
	/// </summary>
	void ReadBlockPair(BlockPosition point, out byte first, out byte second) {
		first = 0;
		second = 0;
		
		//get the chunk that this point is in
		ChunkCoord coord;
		// The division here uses double, while ReadChunkValue and GetChunkBlockValue divide by
		// 32f; both round down to the chunk index.
		coord.X = (int)Math.Floor(point.X / 32d);
		coord.Y = (int)Math.Floor(point.Y / 32d);
		coord.Z = (int)Math.Floor(point.Z / 32d);

		ChunkColumn chunk = GetChunkAt(coord);
		if (chunk == null)
			return;

		//get the block sub-coords
		SByteVector subp;
		subp.X = (sbyte)(point.X - (coord.X * 32));
		subp.Y = (sbyte)(point.Y - (coord.Y * 32));
		subp.Z = (sbyte)(point.Z - (coord.Z * 32));

		chunk.GetBlockPair(subp, out first, out second);
	}
	/// <summary>
	/// Same mapping as ReadBlockPair; an unloaded chunk leaves both bytes at 0 and the flag false.
	/// </summary>
	void ReadBlockFlags(BlockPosition point, out byte first, out byte second, out bool flag) {
		first = 0;
		second = 0;
		flag = false;
		
		//get the chunk that this point is in
		ChunkCoord coord;
		coord.X = (int)Math.Floor(point.X / 32d);
		coord.Y = (int)Math.Floor(point.Y / 32d);
		coord.Z = (int)Math.Floor(point.Z / 32d);

		ChunkColumn chunk = GetChunkAt(coord);
		if (chunk == null)
			return;

		//get the block sub-coords
		SByteVector subp;
		subp.X = (sbyte)(point.X - (coord.X * 32));
		subp.Y = (sbyte)(point.Y - (coord.Y * 32));
		subp.Z = (sbyte)(point.Z - (coord.Z * 32));

		chunk.GetBlockFlag(subp, out first, out second, out flag);
	}
	/// <summary>
	/// Same mapping as ReadBlockPair; all four outputs stay 0 when the chunk is not loaded.
	/// </summary>
	void ReadBlockQuad(BlockPosition point, out byte first, out byte second, out byte third, out byte fourth) {
		first = 0;
		second = 0;
		third = 0;
		fourth = 0;
		
		//get the chunk that this point is in
		ChunkCoord coord;
		coord.X = (int)Math.Floor(point.X / 32d);
		coord.Y = (int)Math.Floor(point.Y / 32d);
		coord.Z = (int)Math.Floor(point.Z / 32d);

		ChunkColumn chunk = GetChunkAt(coord);
		if (chunk == null) {
			return;
		}

		//get the block sub-coords
		SByteVector subp;
		subp.X = (sbyte)(point.X - (coord.X * 32));
		subp.Y = (sbyte)(point.Y - (coord.Y * 32));
		subp.Z = (sbyte)(point.Z - (coord.Z * 32));

		chunk.GetBlockQuad(subp, out first, out second, out third, out fourth);
	}
	/// <summary>
	/// WrapToChunk moves the context and local position into the owning chunk; context.Column is used without
	/// a null check.
	/// </summary>
	void ReadNeighborBlockQuad(ChunkContext context, SByteVector position, out byte first, out byte second, out byte third) {
		WrapToChunk(ref context, ref position);
		// ReadBlockLevels returns three values, the same call ReadBlockTriple makes for world
		// positions.
		context.Column.ReadBlockLevels(position, out first, out second, out third);
	}
	/// <summary>
	/// The world-position form of ReadNeighborBlockQuad; all three outputs stay 0 when the chunk is
	/// not loaded.
	/// </summary>
	void ReadBlockTriple(BlockPosition point, out byte first, out byte second, out byte third) {
		second = 0;
		third = 0;
		first = 0;
		
		//get the chunk that this point is in
		ChunkCoord coord;
		coord.X = (int)Math.Floor(point.X / 32d);
		coord.Y = (int)Math.Floor(point.Y / 32d);
		coord.Z = (int)Math.Floor(point.Z / 32d);

		ChunkColumn chunk = GetChunkAt(coord);
		if (chunk == null)
			return;

		//get the block sub-coords
		SByteVector subp;
		subp.X = (sbyte)(point.X - (coord.X * 32));
		subp.Y = (sbyte)(point.Y - (coord.Y * 32));
		subp.Z = (sbyte)(point.Z - (coord.Z * 32));

		chunk.ReadBlockLevels(subp, out first, out second, out third);
	}
	/// <summary>
	/// Unlike ReadBlockState, the outputs are not preset, so the column reached after WrapToChunk
	/// must exist.
	/// </summary>
	void ReadNeighborBlockState(ChunkContext context, SByteVector position, out byte blockId, out EntityRecord record) {
		WrapToChunk(ref context, ref position);
		context.Column.GetBlockModelOut(position, out blockId, out record);
	}
	/// <summary>
	/// When the chunk is not loaded the block id is 0 and the record is null, so callers must check
	/// the record before using it.
	/// </summary>
	void ReadBlockState(BlockPosition point, out byte blockId, out EntityRecord record) {
		blockId = 0;
		record = null;
		
		//get the chunk that this point is in
		ChunkCoord coord;
		coord.X = (int)Math.Floor(point.X / 32d);
		coord.Y = (int)Math.Floor(point.Y / 32d);
		coord.Z = (int)Math.Floor(point.Z / 32d);

		ChunkColumn chunk = GetChunkAt(coord);
		if (chunk == null) {
			return;
		}

		//get the block sub-coords
		SByteVector subp;
		subp.X = (sbyte)(point.X - (coord.X * 32));
		subp.Y = (sbyte)(point.Y - (coord.Y * 32));
		subp.Z = (sbyte)(point.Z - (coord.Z * 32));

		//actually get the data for the block at the specified coordinates
		chunk.GetBlockModelOut(subp, out blockId, out record);
	}
	/// <summary>
	/// Uses the WrapToChunk overload that takes a column instead of a context; the column it leaves
	/// behind must be non-null.
	/// </summary>
	void ReadChunkBlockPair(ChunkColumn chunk, SByteVector position, out byte first, out byte second) {
		WrapToChunk(ref chunk, ref position);
		chunk.GetBlockPair(position, out first, out second);
	}



	//opacity = [0(invisible),1(opaque)]
	float ComputeFaceLight(ChunkContext context, EntityRecord record, int face, SByteVector position, ref FloatChannelSet light) {
		// Returns 1 and adds the neighbour's BlendedLight when the neighbour is a slope that
		// matches this face's SlopeAxis and has a light entry. Returns 0.5 for any other solid
		// neighbour, and 0 for air, ids 11 to 14, a missing neighbour, or a neighbour in a column
		// with a different LastIndex.
		BlendLayout layout = FindBlock(record.Cell.GetKind(), (byte)face);
		ChunkContext neighbor = context;
		WrapToChunk(ref neighbor, ref position);
		if (neighbor==null)
			return 0f;
		EntityRecord neighborRecord;
		byte neighborBlock;
		neighbor.Column.GetBlockModelOut(position, out neighborBlock, out neighborRecord);
		// A neighbour whose column has a different LastIndex from the current column never
		// contributes light or weight.
		if (neighbor.Column.LastIndex != context.Column.LastIndex)
			return 0f;
		bool matches = false;
		int lightFace = face;
		// Ids 3 to 6 are compared through their face-6 layout. Ids 33 to 40 check faces 6 and 7,
		// and face 7 wins when both match because it is tested last.
		switch (neighborBlock) {
			case 3:
			case 6:
			case 4:
			case 5:
				BlendLayout neighborLayout = FindBlock(neighborBlock, (byte)6);
				if (neighborLayout.SlopeAxis.Equals(layout.SlopeAxis)) {
					matches = true;
					lightFace = 6;
				}
				break;
			default:
				if (neighborBlock == 33 || neighborBlock == 34 || neighborBlock == 35 || neighborBlock == 36 || neighborBlock == 37 || neighborBlock == 38 || neighborBlock == 39 || neighborBlock == 40) {
					BlendLayout slopeLayout = FindBlock(neighborBlock, (byte)6);
					if (slopeLayout.SlopeAxis.Equals(layout.SlopeAxis)) {
						matches = true;
						lightFace = 6;
					}
					slopeLayout = FindBlock(neighborBlock, (byte)7);
					if (slopeLayout.SlopeAxis.Equals(layout.SlopeAxis)) {
						matches = true;
						lightFace = 7;
					}
				}
				break;
		}
		// This second switch turns the match found above into a weight; ids 0 and 11 to 14 fall
		// through to 0.
		switch (neighborBlock) {
			case 0:
			case 11:
			case 12:
			case 14:
			case 13:
				break;
			default:
				if (matches && neighborRecord != null && neighborRecord.Entries != null && neighborRecord.Entries[lightFace] != null) {
					light.Add(ref neighborRecord.Entries[lightFace].BlendedLight);
					return 1f;
				} else {
					return 0.5f;
				}
		}
		return 0f;
	}
	/// <summary>
	/// Returns the same 0, 0.5 or 1 weights as ComputeFaceLight, but a neighbour matches only when
	/// its id equals expectedBlock and it has an entry for the same face.
	/// </summary>
	float ComputeCornerLight(ChunkContext context, EntityRecord record, int face, SByteVector position, int expectedBlock, ref FloatChannelSet light) {
		BlendLayout layout = FindBlock(record.Cell.GetKind(), (byte)face);
		ChunkContext neighbor = context;
		WrapToChunk(ref neighbor, ref position);
		if (neighbor == null)
			return 0f;
		EntityRecord neighborRecord;
		byte neighborBlock;
		neighbor.Column.GetBlockModelOut(position, out neighborBlock, out neighborRecord);
		if (neighbor.Column.LastIndex != context.Column.LastIndex)
			return 0f;
		bool facing = true;
		switch (neighborBlock) {
			case 3:
			case 6:
			case 4:
			case 5:
				BlendLayout neighborLayout = FindBlock(neighborBlock, (byte)6);
				BlockPosition neighborPosition = ToVoxelPosition(neighbor.Column.ChunkKey, position);
				DoubleVector3 neighborCenter = neighborPosition.ToVector() + neighborLayout.Center.ToDoubleVector();
				BlockPosition ownPosition = ToVoxelPosition(context.Column.ChunkKey, record.Header);
				DoubleVector3 ownCenter = ownPosition.ToVector() + layout.Center.ToDoubleVector();
				// Both centres come from world positions (the column's ChunkKey plus the local
				// position) plus each layout's Center, so the offset points from this block toward
				// the neighbour.
				DoubleVector3 offset = neighborCenter - ownCenter;
				// A neighbour whose centre lies behind this face's Normal direction (negative dot
				// product) is ignored.
				if (layout.Normal.ToDoubleVector().Dot(offset) < 0d)
					facing = false;
				break;
		}
		// Only solid neighbours count; for ids other than 3 to 6, facing stays true.
		if (neighborBlock != 0) {
			if (facing) {
				if (expectedBlock == neighborBlock && neighborRecord != null && neighborRecord.Entries != null && neighborRecord.Entries[face] != null) {
					light.Add(ref neighborRecord.Entries[face].BlendedLight);
					return 1f;
				} else {
					return 0.5f;
				}
			}
		}
		return 0f;
	}
	/// <summary>
	/// Uses the same tests and weights as ComputeCornerLight: 1 with the light added for a facing
	/// neighbour with the expected id and an entry, 0.5 for other facing solids, and 0 otherwise.
	/// </summary>
	float ComputeSideLight(ChunkContext context, EntityRecord record, int face, SByteVector position, int expectedBlock, ref FloatChannelSet light) {
		BlendLayout layout = FindBlock(record.Cell.GetKind(), (byte)face);
		ChunkContext neighbor = context;
		WrapToChunk(ref neighbor, ref position);
		if (neighbor == null)
			return 0f;
		EntityRecord neighborRecord;
		byte neighborBlock;
		neighbor.Column.GetBlockModelOut(position, out neighborBlock, out neighborRecord);
		if (neighbor.Column.LastIndex != context.Column.LastIndex)
			return 0f;
		bool facing = true;
		switch (neighborBlock) {
			case 3:
			case 6:
			case 4:
			case 5:
				BlendLayout neighborLayout = FindBlock(neighborBlock, (byte)6);
				BlockPosition neighborPosition = ToVoxelPosition(neighbor.Column.ChunkKey, position);
				DoubleVector3 neighborCenter = neighborPosition.ToVector() + neighborLayout.Center.ToDoubleVector();
				BlockPosition ownPosition = ToVoxelPosition(context.Column.ChunkKey, record.Header);
				DoubleVector3 ownCenter = ownPosition.ToVector() + layout.Center.ToDoubleVector();
				DoubleVector3 offset = neighborCenter - ownCenter;
				if (layout.Normal.ToDoubleVector().Dot(offset) < 0d)
					facing = false;
				break;
		}
		if (neighborBlock != 0) {
			if (facing) {
				if (expectedBlock == neighborBlock && neighborRecord != null && neighborRecord.Entries != null && neighborRecord.Entries[face] != null) {
					light.Add(ref neighborRecord.Entries[face].BlendedLight);
					return 1f;
				} else {
					return 0.5f;
				}
			}
		}
		return 0f;
	}
	/// <summary>
	/// The FindBlock result is discarded; a neighbour matches only when its id equals this record's
	/// kind.
	/// </summary>
	float ComputeSimpleFaceLight(ChunkContext context, EntityRecord record, int face, SByteVector position, ref FloatChannelSet light) {
		FindBlock(record.Cell.GetKind(), (byte)face);
		ChunkContext neighbor = context;
		WrapToChunk(ref neighbor, ref position);
		if (neighbor==null)
			return 0f;
		EntityRecord neighborRecord;
		byte neighborBlock;
		neighbor.Column.GetBlockModelOut(position, out neighborBlock, out neighborRecord);
		if (neighbor.Column.LastIndex != context.Column.LastIndex)
			return 0f;
		switch (neighborBlock) {
			case 0:
			case 11:
			case 12:
			case 14:
			case 13:
				break;
			default:
				// A matching neighbour without an entry for this face still counts as solid and
				// returns 0.5.
				if (record.Cell.GetKind() == neighborBlock && neighborRecord != null && neighborRecord.Entries != null && neighborRecord.Entries[face] != null) {
					light.Add(ref neighborRecord.Entries[face].BlendedLight);
					return 1f;
				} else {
					return 0.5f;
				}
		}
		return 0f;
	}
	/// <summary>
	/// Adds the neighbour's light for layout.PartIndex when its resolved definition has that part; the
	/// weight is 1 even when no light entry exists. The adjacent lookup along SlopeAxis is read but not
	/// used in the result.
	/// </summary>
	float ComputeAmbientOcclusion(ChunkContext context, EntityRecord record, BlendLayout layout, IntVector3 offset, int textureFace, ref FloatChannelSet light) {
		FindBlock((byte)2, (byte)textureFace);
		// The offset is taken from the record's local Header, so the sampled cell may lie in a
		// neighbouring chunk until WrapToChunk moves it.
		SByteVector position = record.Header + offset;
		ChunkContext neighbor = context;
		WrapToChunk(ref neighbor, ref position);
		if (neighbor==null)
			return 0f;
		EntityRecord neighborRecord;
		byte neighborBlock = 0;
		byte neighborMeta, variant, variantLevel;
		neighbor.Column.GetBlockQuadState(position, out neighborBlock, out neighborMeta, out variant, out variantLevel, out neighborRecord);
		EntityRecord adjacentRecord;
		byte adjacentBlock = 0;
		byte adjacentMeta = 0;
		SByteVector adjacent = position + layout.SlopeAxis;
		ChunkContext adjacentContext = neighbor;
		WrapToChunk(ref adjacentContext, ref adjacent);
		if (adjacentContext != null) {
			adjacentContext.Column.GetBlockAndState(adjacent, out adjacentBlock, out adjacentMeta, out adjacentRecord);
		}
		Chunk definition = ResolveDefinition(neighborBlock, variant, variantLevel);
		// Both columns must share a LastIndex other than -1, and the resolved definition must have
		// a part at layout.PartIndex.
		if (definition != null && neighbor != null && neighbor.Column.LastIndex == context.Column.LastIndex && context.Column.LastIndex != -1 && definition.Parts[layout.PartIndex] != null)
		{
			if (neighborRecord != null && neighborRecord.Entries != null && neighborRecord.Entries[layout.PartIndex] != null) {
				light.Add(ref neighborRecord.Entries[layout.PartIndex].BlendedLight);
			}
			return 1f;
		}
		return 0f;
	}
	/// <summary>
	/// Sets light from the neighbour's RawLight scaled by weight when the block ids match; any solid
	/// neighbour counts for the weight.
	/// </summary>
	float ApplyLightSample(ChunkContext context, EntityRecord record, int face, SByteVector position, ref FloatChannelSet light, float weight) {
		ChunkContext neighbor = context;
		WrapToChunk(ref neighbor, ref position);
		if (neighbor==null)
			return 0f;
		EntityRecord neighborRecord;
		byte neighborBlock = 0;
		// The neighbour's column must share this column's LastIndex before its light is used.
		neighbor.Column.GetBlockModelOut(position, out neighborBlock, out neighborRecord);
		if (neighbor.Column.LastIndex != context.Column.LastIndex)
			return 0f;
		if (neighborBlock != 0) {
			if (record.Cell.GetKind() == neighborBlock && neighborRecord != null && neighborRecord.Entries != null && neighborRecord.Entries[face] != null) {
				light.Assign(ref neighborRecord.Entries[face].RawLight, weight);
			}
			return weight;
		}
		return 0f;
	}
	/// <summary>
	/// Returns the weight when the neighbour is solid, shares a LastIndex other than -1, and its
	/// TileTable entry has a part for this face. In that case the neighbour's RawLight is assigned
	/// into light only if its record has that face entry; otherwise the method returns 0.
	/// </summary>
	float ApplyWeightedLight(ChunkContext context, EntityRecord record, int face, IntVector3 offset, int textureFace, ref FloatChannelSet light, float weight) {
		BlendLayout layout = GetCachedBlockRenderInfo(record, (byte)face);
		FindBlock((byte)2, (byte)textureFace);
		SByteVector position = record.Header + offset;
		ChunkContext neighbor = context;
		WrapToChunk(ref neighbor, ref position);
		if (neighbor==null)
			return 0f;
		EntityRecord neighborRecord;
		byte neighborBlock = 0;
		neighbor.Column.GetBlockModelOut(position, out neighborBlock, out neighborRecord);
		EntityRecord adjacentRecord;
		byte adjacentBlock = 0;
		byte adjacentMeta = 0;
		// The block one step along SlopeAxis is read here, but its values do not affect the
		// result.
		SByteVector adjacent = position + layout.SlopeAxis;
		ChunkContext adjacentContext = neighbor;
		WrapToChunk(ref adjacentContext, ref adjacent);
		if (adjacentContext != null) {
			adjacentContext.Column.GetBlockAndState(adjacent, out adjacentBlock, out adjacentMeta, out adjacentRecord);
		}
		if (neighborBlock != 0 && neighbor != null && neighbor.Column.LastIndex == context.Column.LastIndex && context.Column.LastIndex != -1 && TileTable.Tiles[neighborBlock].Parts[face] != null) {
			if (neighborRecord != null && neighborRecord.Entries != null && neighborRecord.Entries[face] != null) {
				light.Assign(ref neighborRecord.Entries[face].RawLight, weight);
			}
			return weight;
		}
		return 0f;
	}

	/// <summary>
	/// Looks up the part for this face first in the tile table under the record's kind, then falls
	/// back to the definition for the record's level and sublevel; the fallback can return a null
	/// part, and the method returns null when neither definition exists.
	/// </summary>
	BlendLayout GetCachedBlockRenderInfo(EntityRecord record, byte face) {
		Chunk definition = TileTable.Tiles[record.Cell.GetKind()];
		if (definition != null && definition.Parts[(byte)face] != null) {
			return definition.Parts[(byte)face];
		}
		definition = GetBlockDefinition(record.Cell.GetLevel(), record.Cell.GetSubLevel());
		if (definition != null) {
			return definition.Parts[(byte)face];
		}
		return null;
	}

	/// <summary>
	/// Runs only for inactive columns. It walks all 32 tile chunks and every entry with face data,
	/// and lights faces 0 to 7.
	/// </summary>
	void ComputeChunkLighting(ChunkContext context) {
		try {
			if (!context.Column.IsActive) {
				for (int index = 0; index < 32; index++) {
					TileChunk tiles = context.Column.GetChunk(index);
					if (tiles != null && tiles.Entries != null) {
						for (int entry = 0; entry < tiles.Entries.Length; entry++) {
							EntityRecord record = tiles.Entries[entry];
							if (record != null && record.Entries != null) {
								for (int face = 0; face < 8; face++) {
									ApplyBlockLighting(context, record, face);
								}
							}
						}
					}
				}
			}
		}
		catch (Exception ex) {
			// The exception is logged and not rethrown, so faces processed before the failure keep
			// their new light and the rest keep their old light.
			AppLog.AppendLine("auz() err: " + ex.ToString());
		}
	}

	/// <summary>
	/// Does the same walk as ComputeChunkLighting with BlendTileCorners, with no exception
	/// handling. Version becomes 2 whether or not the column was active.
	/// </summary>
	void RelightChunk(ChunkContext context) {

		if (!context.Column.IsActive) {
			for (int index = 0; index < 32; index++) {
				TileChunk tiles = context.Column.GetChunk(index);
				if (tiles != null && tiles.Entries != null) {
					for (int entry = 0; entry < tiles.Entries.Length; entry++) {
						EntityRecord record = tiles.Entries[entry];
						if (record != null && record.Entries != null) {
							for (int face = 0; face < 8; face++) {
								BlendTileCorners(context, record, face);
							}
						}
					}
				}
			}
		}
		context.Column.Version = 2;
	}

	void ApplyBlockLighting(ChunkContext context, EntityRecord record, int face) { //light the quad
		FaceData faceData = record.Entries[face];
		if (faceData != null) {
			// The layout's Shape chooses how many neighbour samples feed the blend.
			BlendLayout layout = GetCachedBlockRenderInfo(record, (byte)face);
			switch (layout.Shape) {
				case 0: //plane
				case 1: //geometry
				case 2:
				case 3:
				case 4:
					// The face's own RawLight starts with weight 4, and total starts at 4 to
					// match.
					FloatChannelSet light = new FloatChannelSet(ref faceData.RawLight);
					light.Assign(4f);
					float total = 4f;
					// Each edge sample earns weight 2 only when ApplyWeightedLight finds a
					// qualifying neighbour; otherwise it returns 0.
					float up = ApplyWeightedLight(context, record, face, layout.North, layout.NorthFace, ref light, 2f); //up
					float down = ApplyWeightedLight(context, record, face, layout.AxisV, layout.EastFace, ref light, 2f); //down
					float right = ApplyWeightedLight(context, record, face, layout.AxisU, layout.SouthFace, ref light, 2f); //right
					float left = ApplyWeightedLight(context, record, face, layout.West, layout.WestFace, ref light, 2f); //left
					total += up;
					total += down;
					total += right;
					total += left;
					// A diagonal is sampled only when both edges next to it qualified, at weight
					// 1. If all edges and diagonals qualify, total is 4 + 4 × 2 + 4 × 1 = 16.
					if (up > 0 && down > 0) {
						total += ApplyWeightedLight(context, record, face, layout.North + layout.AxisV, layout.NorthFace, ref light, 1f);
					}
					if (down > 0 && right > 0) {
						total += ApplyWeightedLight(context, record, face, layout.AxisU + layout.AxisV, layout.SouthFace, ref light, 1f);
					}
					if (right > 0 && left > 0) {
						total += ApplyWeightedLight(context, record, face, layout.AxisU + layout.West, layout.SouthFace, ref light, 1f);
					}
					if (left > 0 && up > 0) {
						total += ApplyWeightedLight(context, record, face, layout.North + layout.West, layout.NorthFace, ref light, 1f);
					}

					// The summed weight is handed to the light set before it is written back into
					// BlendedLight.
					light.Add(total);
					faceData.BlendedLight.SetFromChannelSet(ref light);
					break;
				// Layout 5 uses only four edge samples, with the right and left offsets moved
				// along -SlopeAxis and +SlopeAxis.
				case 5:
					FloatChannelSet crossLight = new FloatChannelSet(ref faceData.RawLight);
					crossLight.Assign(4f);
					float crossTotal = 4f;
					float crossUp = ApplyLightSample(context, record, face, record.Header + layout.North, ref crossLight, 2f); //up
					float crossDown = ApplyLightSample(context, record, face, record.Header + layout.AxisU, ref crossLight, 2f); //down
					float crossRight = ApplyLightSample(context, record, face, record.Header + layout.AxisV + -(layout.SlopeAxis), ref crossLight, 2f); //right
					float crossLeft = ApplyLightSample(context, record, face, record.Header + layout.West + layout.SlopeAxis, ref crossLight, 2f); //left
					crossTotal += crossUp;
					crossTotal += crossDown;
					crossTotal += crossRight;
					crossTotal += crossLeft;
					crossLight.Add(crossTotal);
					faceData.BlendedLight.SetFromChannelSet(ref crossLight);
					break;
				default:
					// Shapes other than 0 to 5 get no blending; BlendedLight is a copy of
					// RawLight.
					faceData.BlendedLight = faceData.RawLight;
					break;
			}
		}
	}

	/// <summary>
	/// Bilinear blend: u mixes a0 with a1 and b0 with b1, then v mixes the two results. For
	/// example, u = 0.5 and v = 0 gives r = (a0R + a1R) / 2.
	/// </summary>
	void InterpolateColor(float u, float v, float a0R, float a0G, float a0B, float b0R, float b0G, float b0B, float b1R, float b1G, float b1B, float a1R, float a1G, float a1B, out float r, out float g, out float b) {
		float aR = a0R * (1f - u) + a1R * u;
		float aG = a0G * (1f - u) + a1G * u;
		float aB = a0B * (1f - u) + a1B * u;
		float bR = b0R * (1f - u) + b1R * u;
		float bG = b0G * (1f - u) + b1G * u;
		float bB = b0B * (1f - u) + b1B * u;
		r = aR * (1f - v) + bR * v;
		g = aG * (1f - v) + bG * v;
		b = aB * (1f - v) + bB * v;
	}

	void ComputeAverageLight(ChunkColumn chunk, EntityRecord record, SByteVector position, int face, ref byte y, ref byte x) {
		FindBlock((byte)2, (byte)face);

		int lightsum = 0;
		float l_FT = 0, l_FF = 0;

		// y is taken from l_FF and x from l_FT, each scaled by 255 over lightsum, with 0.5 added
		// before the byte cast to round.
		y = (byte)(l_FF / lightsum * 255f + 0.5);
		x = (byte)(l_FT / lightsum * 255f + 0.5);
	}
}
