/*
 * Derives terrain corner shapes and smoothed per-corner face light for the cells of a chunk
 * column, with a few helpers for noise sampling, mesh queueing and tinting. RebuildTerrain walks
 * the cells of the 32 layers and fills the shared cornerBits and cornerTypes arrays with the eight
 * cells of the 2×2×2 block starting at each cell. It then passes them to ResolveCornerCode, which
 * turns the filled pattern into a shape number and picks a kind. ComputeTileIndex does the same
 * for a single position using wrapped lookups. BlendTileCorners works separately, averaging light
 * from neighbouring samples into each face corner, with the sampling pattern chosen by the cached
 * layout shape. PickCornerShape and ClassifyEdgeCase map four corner flags or values to an area
 * code and a rotation.
 */
using System;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;


public sealed partial class MainGame : Microsoft.Xna.Framework.Game
{
	/// <summary>
	/// Sets Corner0–Corner3 of one face of a record from its BlendedLight and the light sampled
	/// around it; nothing happens when the record has no data for that face. Each Blend call gets
	/// the neighbour samples next to that corner plus the center, and as its last argument the sum
	/// of their weights, where the center always counts as 1.
	/// </summary>
	private void BlendTileCorners(ChunkContext chunk, EntityRecord record, int face) {
		FaceData faceData = record.Entries[face];
		
		if(faceData != null) {
			// The layout is cached per record and face; its Shape selects the sampling pattern and
			// its offset vectors (North, West, AxisU, AxisV, SlopeAxis) place the samples.
			BlendLayout layout = GetCachedBlockRenderInfo(record, (byte)face);

			switch(layout.Shape) {
				case 0:
				case 1:
				case 2:
				case 3:
				// Flat shapes: eight samples around the face are given to ComputeAmbientOcclusion
				// as offsets relative to the layout, not absolute positions, each with the face
				// direction it belongs to. Each corner blends the center with its two edge
				// neighbours and the diagonal between them, e.g. Corner0 uses northWest, north and
				// west.
				case 4: {
					FloatChannelSet center = new FloatChannelSet(ref faceData.BlendedLight);
					FloatChannelSet northWest = default(FloatChannelSet);
					float northWestWeight = ComputeAmbientOcclusion(chunk, record, layout, layout.North + layout.West, layout.NorthFace, ref northWest);
					FloatChannelSet north = default(FloatChannelSet);
					float northWeight = ComputeAmbientOcclusion(chunk, record, layout, layout.North, layout.NorthFace, ref north);
					FloatChannelSet northEast = default(FloatChannelSet);
					float northEastWeight = ComputeAmbientOcclusion(chunk, record, layout, layout.North + layout.AxisV, layout.NorthFace, ref northEast);
					FloatChannelSet east = default(FloatChannelSet);
					float eastWeight = ComputeAmbientOcclusion(chunk, record, layout, layout.AxisV, layout.EastFace, ref east);
					FloatChannelSet southEast = default(FloatChannelSet);
					// South is reached via AxisU and east via AxisV, so the south-east diagonal is
					// their sum.
					float southEastWeight = ComputeAmbientOcclusion(chunk, record, layout, layout.AxisU + layout.AxisV, layout.SouthFace, ref southEast);
					FloatChannelSet south = default(FloatChannelSet);
					float southWeight = ComputeAmbientOcclusion(chunk, record, layout, layout.AxisU, layout.SouthFace, ref south);
					FloatChannelSet southWest = default(FloatChannelSet);
					float southWestWeight = ComputeAmbientOcclusion(chunk, record, layout, layout.AxisU + layout.West, layout.SouthFace, ref southWest);
					FloatChannelSet west = default(FloatChannelSet);
					float westWeight = ComputeAmbientOcclusion(chunk, record, layout, layout.West, layout.WestFace, ref west);
					faceData.Corner0.Blend(ref northWest, ref north, ref center, ref west, northWestWeight + northWeight + 1f + westWeight);
					faceData.Corner1.Blend(ref north, ref northEast, ref east, ref center, northWeight + northEastWeight + eastWeight + 1f);
					faceData.Corner2.Blend(ref center, ref east, ref southEast, ref south, 1f + eastWeight + southEastWeight + southWeight);
					faceData.Corner3.Blend(ref west, ref center, ref south, ref southWest, westWeight + 1f + southWeight + southWestWeight);
				} break;
				case 5:
				case 12:
				case 13:
				case 14:
				// Same eight-neighbour scheme and corner wiring as the flat case, but sampled
				// through ComputeFaceLight.
				case 15: {
					FloatChannelSet center = new FloatChannelSet(ref faceData.BlendedLight);
					FloatChannelSet northWest = default(FloatChannelSet);
					// The positions here are absolute, taken from record.Header. Diagonals are
					// shifted by +SlopeAxis on the west side and by -SlopeAxis on the east side, so the
					// samples follow the sloped surface.
					float northWestWeight = ComputeFaceLight(chunk, record, face, record.Header + layout.North + layout.West + layout.SlopeAxis, ref northWest);
					FloatChannelSet north = default(FloatChannelSet);
					float northWeight = ComputeFaceLight(chunk, record, face, record.Header + layout.North, ref north);
					FloatChannelSet northEast = default(FloatChannelSet);
					float northEastWeight = ComputeFaceLight(chunk, record, face, record.Header + layout.AxisV + layout.North + -layout.SlopeAxis, ref northEast);
					FloatChannelSet east = default(FloatChannelSet);
					float eastWeight = ComputeFaceLight(chunk, record, face, record.Header + layout.AxisV + -layout.SlopeAxis, ref east);
					FloatChannelSet southEast = default(FloatChannelSet);
					float southEastWeight = ComputeFaceLight(chunk, record, face, record.Header + layout.AxisV + layout.AxisU + -layout.SlopeAxis, ref southEast);
					FloatChannelSet south = default(FloatChannelSet);
					float southWeight = ComputeFaceLight(chunk, record, face, record.Header + layout.AxisU, ref south);
					FloatChannelSet southWest = default(FloatChannelSet);
					float southWestWeight = ComputeFaceLight(chunk, record, face, record.Header + layout.West + layout.AxisU + layout.SlopeAxis, ref southWest);
					FloatChannelSet west = default(FloatChannelSet);
					float westWeight = ComputeFaceLight(chunk, record, face, record.Header + layout.West + layout.SlopeAxis, ref west);
					faceData.Corner0.Blend(ref northWest, ref north, ref center, ref west, northWestWeight + northWeight + 1f + westWeight);
					faceData.Corner1.Blend(ref north, ref northEast, ref east, ref center, northWeight + northEastWeight + eastWeight + 1f);
					faceData.Corner3.Blend(ref west, ref center, ref south, ref southWest, westWeight + 1f + southWeight + southWestWeight);
					faceData.Corner2.Blend(ref center, ref east, ref southEast, ref south, 1f + eastWeight + southEastWeight + southWeight);
				} break;
				// Each corner here blends five neighbours and the center. The twelve samples
				// alternate between the cell's own kind and its paired kind, and only Corner0,
				// Corner1 and Corner3 are written in this case.
				case 6: {
					// Maps kinds 11–14 to 19–22 (11→19, 12→20, 13→21, 14→22); any other kind
					// leaves 0, which is then passed as the paired kind.
					int pairedKind = 0;
					switch((int)record.Cell.GetKind()) {
						case 11:
						pairedKind = 19;
						break;
						case 12:
						pairedKind = 20;
						break;
						case 14:
						pairedKind = 22;
						break;
						case 13:
						pairedKind = 21;
						break;
					}
					FloatChannelSet center = new FloatChannelSet(ref faceData.BlendedLight);
					FloatChannelSet westUp = default(FloatChannelSet);
					float westUpWeight = ComputeSideLight(chunk, record, face, record.Header + layout.West + layout.SlopeAxis, (int)record.Cell.GetKind(), ref westUp);
					FloatChannelSet northWestUp = default(FloatChannelSet);
					float northWestUpWeight = ComputeSideLight(chunk, record, face, record.Header + layout.West + layout.SlopeAxis + layout.North, pairedKind, ref northWestUp);
					FloatChannelSet northUp = default(FloatChannelSet);
					float northUpWeight = ComputeSideLight(chunk, record, face, record.Header + layout.North + layout.SlopeAxis, (int)record.Cell.GetKind(), ref northUp);
					FloatChannelSet north = default(FloatChannelSet);
					float northWeight = ComputeSideLight(chunk, record, face, record.Header + layout.North, pairedKind, ref north);
					FloatChannelSet northEast = default(FloatChannelSet);
					float northEastWeight = ComputeSideLight(chunk, record, face, record.Header + layout.North + layout.AxisV, (int)record.Cell.GetKind(), ref northEast);
					FloatChannelSet northEastDown = default(FloatChannelSet);
					float northEastDownWeight = ComputeSideLight(chunk, record, face, record.Header + layout.North + layout.AxisV + -layout.SlopeAxis, pairedKind, ref northEastDown);
					FloatChannelSet eastDown = default(FloatChannelSet);
					float eastDownWeight = ComputeSideLight(chunk, record, face, record.Header + layout.AxisV + -layout.SlopeAxis, (int)record.Cell.GetKind(), ref eastDown);
					FloatChannelSet down = default(FloatChannelSet);
					float downWeight = ComputeSideLight(chunk, record, face, record.Header + -layout.SlopeAxis, pairedKind, ref down);
					FloatChannelSet southDown = default(FloatChannelSet);
					float southDownWeight = ComputeSideLight(chunk, record, face, record.Header + layout.AxisU + -layout.SlopeAxis, (int)record.Cell.GetKind(), ref southDown);
					FloatChannelSet southWestDown = default(FloatChannelSet);
					float southWestDownWeight = ComputeSideLight(chunk, record, face, record.Header + layout.West + layout.AxisU + -layout.SlopeAxis, pairedKind, ref southWestDown);
					FloatChannelSet southWest = default(FloatChannelSet);
					float southWestWeight = ComputeSideLight(chunk, record, face, record.Header + layout.West + layout.AxisU, (int)record.Cell.GetKind(), ref southWest);
					FloatChannelSet west = default(FloatChannelSet);
					float westWeight = ComputeSideLight(chunk, record, face, record.Header + layout.West, pairedKind, ref west);
					// Corner0 takes the six samples on its side, from westUp round to west, with
					// the center; the weight sum lists them in the same order as the arguments.
					faceData.Corner0.Blend(ref westUp, ref northWestUp, ref northUp, ref north, ref center, ref west, westUpWeight + northWestUpWeight + northUpWeight + northWeight + 1f + westWeight);
					faceData.Corner1.Blend(ref north, ref northEast, ref northEastDown, ref eastDown, ref down, ref center, northWeight + northEastWeight + northEastDownWeight + eastDownWeight + downWeight + 1f);
					faceData.Corner3.Blend(ref west, ref center, ref down, ref southDown, ref southWestDown, ref southWest, westWeight + 1f + downWeight + southDownWeight + southWestDownWeight + southWestWeight);
				} break;
				// Samples twelve positions with ComputeCornerLight, again alternating own and
				// paired kind, and writes Corner1, Corner2 and Corner3 only, so Corner0 is not set
				// in this case.
				case 7: {
					// The reverse of the case 6 mapping: 19→11, 20→12, 21→13, 22→14, anything else
					// 0.
					int pairedKind = 0;
					switch((int)record.Cell.GetKind()) {
						case 19:
						pairedKind = 11;
						break;
						case 20:
						pairedKind = 12;
						break;
						case 22:
						pairedKind = 14;
						break;
						case 21:
						pairedKind = 13;
						break;
					}
					FloatChannelSet center = new FloatChannelSet(ref faceData.BlendedLight);
					FloatChannelSet westUp = default(FloatChannelSet);
					float westUpWeight = ComputeCornerLight(chunk, record, face, record.Header + layout.West + layout.SlopeAxis, (int)record.Cell.GetKind(), ref westUp);
					FloatChannelSet up = default(FloatChannelSet);
					float upWeight = ComputeCornerLight(chunk, record, face, record.Header + layout.SlopeAxis, pairedKind, ref up);
					FloatChannelSet northUp = default(FloatChannelSet);
					float northUpWeight = ComputeCornerLight(chunk, record, face, record.Header + layout.North + layout.SlopeAxis, (int)record.Cell.GetKind(), ref northUp);
					FloatChannelSet northEastUp = default(FloatChannelSet);
					float northEastUpWeight = ComputeCornerLight(chunk, record, face, record.Header + layout.North + layout.AxisV + layout.SlopeAxis, pairedKind, ref northEastUp);
					FloatChannelSet northEast = default(FloatChannelSet);
					float northEastWeight = ComputeCornerLight(chunk, record, face, record.Header + layout.North + layout.AxisV, (int)record.Cell.GetKind(), ref northEast);
					FloatChannelSet east = default(FloatChannelSet);
					float eastWeight = ComputeCornerLight(chunk, record, face, record.Header + layout.AxisV, pairedKind, ref east);
					FloatChannelSet eastDown = default(FloatChannelSet);
					float eastDownWeight = ComputeCornerLight(chunk, record, face, record.Header + layout.AxisV + -layout.SlopeAxis, (int)record.Cell.GetKind(), ref eastDown);
					FloatChannelSet southEastDown = default(FloatChannelSet);
					float southEastDownWeight = ComputeCornerLight(chunk, record, face, record.Header + layout.AxisV + -layout.SlopeAxis + layout.AxisU, pairedKind, ref southEastDown);
					FloatChannelSet southDown = default(FloatChannelSet);
					float southDownWeight = ComputeCornerLight(chunk, record, face, record.Header + layout.AxisU + -layout.SlopeAxis, (int)record.Cell.GetKind(), ref southDown);
					FloatChannelSet south = default(FloatChannelSet);
					float southWeight = ComputeCornerLight(chunk, record, face, record.Header + layout.AxisU, pairedKind, ref south);
					FloatChannelSet southWest = default(FloatChannelSet);
					float southWestWeight = ComputeCornerLight(chunk, record, face, record.Header + layout.West + layout.AxisU, (int)record.Cell.GetKind(), ref southWest);
					FloatChannelSet southWestUp = default(FloatChannelSet);
					float southWestUpWeight = ComputeCornerLight(chunk, record, face, record.Header + layout.West + layout.AxisU + layout.SlopeAxis, pairedKind, ref southWestUp);
					faceData.Corner1.Blend(ref up, ref northUp, ref northEastUp, ref northEast, ref east, ref center, upWeight + northUpWeight + northEastUpWeight + northEastWeight + eastWeight + 1f);
					faceData.Corner2.Blend(ref east, ref eastDown, ref southEastDown, ref southDown, ref south, ref center, eastWeight + eastDownWeight + southEastDownWeight + southDownWeight + southWeight + 1f);
					faceData.Corner3.Blend(ref westUp, ref up, ref center, ref south, ref southWest, ref southWestUp, westUpWeight + upWeight + 1f + southWeight + southWestWeight + southWestUpWeight);
				} break;
				// Reuses the flat four-sample blend per corner, sampling with
				// ComputeSimpleFaceLight at absolute positions.
				case 8: {
					FloatChannelSet center = new FloatChannelSet(ref faceData.BlendedLight);
					FloatChannelSet northWest = default(FloatChannelSet);
					// The north samples sit one step along +SlopeAxis and the south samples one step
					// along -SlopeAxis. The east and west samples stay in the face's own plane.
					float northWestWeight = ComputeSimpleFaceLight(chunk, record, face, record.Header + layout.North + layout.West + layout.SlopeAxis, ref northWest);
					FloatChannelSet north = default(FloatChannelSet);
					float northWeight = ComputeSimpleFaceLight(chunk, record, face, record.Header + layout.North + layout.SlopeAxis, ref north);
					FloatChannelSet northEast = default(FloatChannelSet);
					float northEastWeight = ComputeSimpleFaceLight(chunk, record, face, record.Header + layout.North + layout.AxisV + layout.SlopeAxis, ref northEast);
					FloatChannelSet east = default(FloatChannelSet);
					float eastWeight = ComputeSimpleFaceLight(chunk, record, face, record.Header + layout.AxisV, ref east);
					FloatChannelSet southEast = default(FloatChannelSet);
					float southEastWeight = ComputeSimpleFaceLight(chunk, record, face, record.Header + layout.AxisU + layout.AxisV + -layout.SlopeAxis, ref southEast);
					FloatChannelSet south = default(FloatChannelSet);
					float southWeight = ComputeSimpleFaceLight(chunk, record, face, record.Header + layout.AxisU + -layout.SlopeAxis, ref south);
					FloatChannelSet southWest = default(FloatChannelSet);
					float southWestWeight = ComputeSimpleFaceLight(chunk, record, face, record.Header + layout.AxisU + layout.West + -layout.SlopeAxis, ref southWest);
					FloatChannelSet west = default(FloatChannelSet);
					float westWeight = ComputeSimpleFaceLight(chunk, record, face, record.Header + layout.West, ref west);
					faceData.Corner0.Blend(ref northWest, ref north, ref center, ref west, northWestWeight + northWeight + 1f + westWeight);
					faceData.Corner1.Blend(ref north, ref northEast, ref east, ref center, northWeight + northEastWeight + eastWeight + 1f);
					faceData.Corner2.Blend(ref center, ref east, ref southEast, ref south, 1f + eastWeight + southEastWeight + southWeight);
					faceData.Corner3.Blend(ref west, ref center, ref south, ref southWest, westWeight + 1f + southWeight + southWestWeight);
				} break;
				// Any other shape gets no smoothing: all four corners copy the face's
				// BlendedLight.
				default: {
					faceData.Corner0 = faceData.BlendedLight;
					faceData.Corner1 = faceData.BlendedLight;
					faceData.Corner2 = faceData.BlendedLight;
					faceData.Corner3 = faceData.BlendedLight;
				} break;
			}
		}
	}
	private void ReservedHook3() {
	}
	/// <summary>
	/// Only index 2 has an effect, setting Gross[0] to 128, the value ResolveCornerCode treats as a
	/// filled corner; every other index leaves the array untouched.
	/// </summary>
	public void MarkSingleCorner(int index, byte[] Gross) {
		switch(index)
		{
			case 2: {
				Gross[0] = 128;
			} break;
		}
	}
	/// <summary>
	/// Turns eight corner bytes Z and their types into a shape number, and fills Type2 with a kind
	/// if it is still 0. Z is modified in place: entries whose type is 0 or 14 are cleared before
	/// counting, so callers that need those entries must read them first.
	/// </summary>
	public byte ResolveCornerCode(byte[] Z, byte[] Type, ref byte Type2) {
		// Walking from slot 7 down means the highest-numbered kept slot supplies Type2; e.g. with
		// filled slots 1 and 5 of types 3 and 9, Type2 becomes 9. A nonzero Type2 passed in is
		// never replaced.
		for(int W = 7; W >= 0; W--) {
			if(Z[W] != 0) {
				if(Type[W] == 14 || Type[W] == 0) {
					Z[W] = 0;
				} else {
					if(Type2 == 0)
						Type2 = Type[W];
				}
			}
		}
		int filledCount =0;
		for(int WW = 0; WW < 8; WW++)
		{
			// Shifting a byte right by 7 gives 1 for values 128 to 255 and 0 below, so this counts
			// entries with the top bit set; the pattern tests below compare with exactly 128.
			filledCount += Z[WW]>>7;
		}
		// The initial 1 is never returned: every branch of the switch assigns shape.
		byte shape = 1;
		switch(filledCount)
		{
			case 0: {
				shape = 0;
			} break;
			case 1: {
				// One filled corner: each slot has its own shape (slot 0 → 14, 3 → 12, 1 → 13, 2 →
				// 11, 4 → 18, 7 → 16, 5 → 17, 6 → 15).
				if(Z[0]==128){ shape =14;} else if(Z[3]==128){shape =12;} else if(Z[1]==128){shape =13;}
				else if(Z[2]==128){shape =11;} else if(Z[4]==128){shape =18;} else if(Z[7]==128){shape =16;}
				else if(Z[5]==128){shape =17;} else if(Z[6]==128){shape =15;} else {shape =2;}
			} break;
			case 2: {
				// Two filled corners: edge pairs in the lower or upper four slots and vertical
				// pairs such as 5 with 1 map to shapes, while any other pair, e.g. the diagonal 0
				// and 2, gives 2. Example: slots 0 and 1 filled → shape 4.
				if(Z[0]==128 && Z[1]==128){shape =4;} else if(Z[3]==128 && Z[2]==128){shape =3;} else if(Z[1]==128 && Z[2]==128){shape =5;}
				else if(Z[0]==128 && Z[3]==128){shape =6;} else if(Z[4]==128 && Z[5]==128){shape =8;} else if(Z[7]==128 && Z[6]==128){shape =7;}
				else if(Z[5]==128 && Z[6]==128){shape =9;} else if(Z[4]==128 && Z[7]==128){shape =10;} else if(Z[5]==128 && Z[1]==128){shape =27;}
				else if(Z[6]==128 && Z[2]==128){shape =28;} else if(Z[7]==128 && Z[3]==128){shape =29;} else if(Z[4]==128 && Z[0]==128){shape =30;}
				else {shape =2;}
			} break;
			case 3: {
				// Three filled corners: each slot adds one to the four counters it touches, and a
				// counter reaching 3 means all three filled slots share it. Example: slots 0, 1
				// and 3 give NearSE = 3 while NearNW, NearSW and NearNE are 2, so the shape is 22.
				int NearSE =0;
				int NearSW = 0;
				int NearNW = 0;
				int NearNE = 0;
				int NearUDS = 0;
				int NearUDN = 0;
				int NearUDW = 0;
				int NearUDE = 0;
				if(Z[0]==128){NearSE++; NearSW++; NearNE++; NearUDS++;}
				if(Z[1]==128){NearSE++; NearNW++; NearNE++; NearUDE++;}
				if(Z[3]==128){NearSE++; NearNW++; NearSW++; NearUDN++;}
				if(Z[2]==128){NearNE++; NearNW++; NearSW++; NearUDW++;}
				if(Z[4]==128){NearSE++; NearUDN++; NearUDS++; NearUDE++;}
				if(Z[5]==128){NearNE++; NearUDW++; NearUDS++; NearUDE++;}
				if(Z[7]==128){NearSW++; NearUDN++; NearUDW++; NearUDS++;}
				if(Z[6]==128){NearNW++; NearUDN++; NearUDW++; NearUDE++;}
				// Counters are tested in this order and the first equal to 3 wins; if none reaches
				// 3 the shape is 2.
				if(NearNW == 3){shape =19;} else if(NearSW == 3){shape =20;} else if(NearNE == 3){shape =21;}
				else if(NearSE == 3){shape =22;} else if(NearUDW == 3){shape =23;} else if(NearUDN == 3){shape =24;}
				else if(NearUDE == 3){shape =25;} else if(NearUDS == 3){shape =26;} else {shape =2;}
			} break;
			case 4: {
				// Each listed group is exactly the four slots that feed one counter of the
				// three-corner case, and it gets that counter's shape; e.g. slots 0, 1, 3 and 4
				// all feed NearSE → 22. Any other set of four gives 2.
				if(Z[0]==128 && Z[1]==128 && Z[3]==128 && Z[4]==128){shape =22;} else if(Z[0]==128 && Z[3]==128 && Z[2]==128 && Z[7]==128){shape =20;}
				else if(Z[0]==128 && Z[1]==128 && Z[2]==128 && Z[5]==128){shape =21;} else if(Z[3]==128 && Z[1]==128 && Z[2]==128 && Z[6]==128){shape =19;}
				else if(Z[0]==128 && Z[4]==128 && Z[5]==128 && Z[7]==128){shape =26;} else if(Z[3]==128 && Z[4]==128 && Z[6]==128 && Z[7]==128){shape =24;}
				else if(Z[1]==128 && Z[4]==128 && Z[5]==128 && Z[6]==128){shape =25;} else if(Z[2]==128 && Z[5]==128 && Z[6]==128 && Z[7]==128){shape =23;}
				else {shape =2;}
			} break;
			// Five or more filled corners always give 2.
			default:
				shape =2;
				break;
		}
		return shape;
	}
	/// <summary>
	/// WrapToChunk may replace both the column and the position through ref before the index is
	/// read, so the lookup uses the adjusted pair.
	/// </summary>
	public int ComputeCellIndex(ChunkColumn Origin, SByteVector BiomePos)
	{
		WrapToChunk(ref Origin, ref BiomePos);
		return  Origin.GetBlockIndex(BiomePos);
	}
	/// <summary>
	/// Same wrapping as ComputeCellIndex, then returns the block byte and writes its type through
	/// Type2.
	/// </summary>
	public byte GetCornerPattern(ChunkColumn Origin, SByteVector BiomePos, ref byte Type2)
	{
		WrapToChunk(ref Origin, ref BiomePos);
		return Origin.ReadBlockWithRef(BiomePos, ref Type2);
	}
	/// <summary>
	/// ChunkContext variant of the wrapped read; the Column of the possibly replaced context is the
	/// one read.
	/// </summary>
	public byte GetTilePattern(ChunkContext chunk, SByteVector BiomePos, ref byte Type2)
	{
		WrapToChunk(ref chunk, ref BiomePos);
		return chunk.Column.ReadBlockWithRef(BiomePos, ref Type2);
	}
	/// <summary>
	/// Fills the shared cornerBits and cornerTypes arrays for the eight cells of the block starting
	/// at BiomePos and resolves them to a shape. Both arrays are fields also written by
	/// RebuildTerrain, so their contents only hold until the next call of either.
	/// </summary>
	public byte ComputeTileIndex(ChunkContext chunk, SByteVector BiomePos, ref byte Type2)
	{
		// Types are cleared first so that a slot whose read does not set its type starts at 0
		// rather than at a value left from an earlier cell.
		for(int i = 0; i < cornerTypes.Length; i++) {
			cornerTypes[i] = 0;
		}
		// Slot 0 is the cell itself and is read without wrapping; slots 1–3 add Forward,
		// Forward+Right and Right, and slots 4–7 repeat slots 0–3 shifted by Up, all through
		// GetTilePattern.
		cornerBits[0] = chunk.Column.ReadBlockWithRef(BiomePos, ref cornerTypes[0]);
		cornerBits[1] = GetTilePattern(chunk, BiomePos + IntVector3.Forward, ref cornerTypes[1]);
		cornerBits[2] = GetTilePattern(chunk, BiomePos + IntVector3.Forward + IntVector3.Right, ref cornerTypes[2]);
		cornerBits[3] = GetTilePattern(chunk, BiomePos + IntVector3.Right, ref cornerTypes[3]);
		cornerBits[4] = GetTilePattern(chunk, BiomePos + IntVector3.Up, ref cornerTypes[4]);
		cornerBits[5] = GetTilePattern(chunk, BiomePos + IntVector3.Up + IntVector3.Forward, ref cornerTypes[5]);
		cornerBits[6] = GetTilePattern(chunk, BiomePos + IntVector3.Up + IntVector3.Forward + IntVector3.Right, ref cornerTypes[6]);
		cornerBits[7] = GetTilePattern(chunk, BiomePos + IntVector3.Up + IntVector3.Right, ref cornerTypes[7]);
		byte shape = ResolveCornerCode(cornerBits, cornerTypes, ref Type2);
		return shape;
	}
	/// <summary>
	/// Recomputes the shape and kind of cells in all 32 layers of the column. With Corners false
	/// every cell is rewritten through SetCellLayers, including mountain data. With Corners true
	/// only cells whose tile id is 1 are visited, each change must be accepted by
	/// TryConsumeFromSlot, and results go to SetTileLayers and are broadcast while IsActive.
	/// </summary>
	private void RebuildTerrain(ChunkContext chunk, bool Corners) {
		try {
		// Incremented before the loops, so the count rises even if a later cell throws.
		SharedState.PendingCount++;
		for(sbyte CY = 0; CY < 32; CY++) {
			// Layers that return null are skipped. Within a layer cells are addressed by (x, z),
			// with the layer number as y.
			TileChunk tiles = chunk.Column.GetChunk((int)CY);
			if(tiles != null) {
				for(sbyte CZ = 0; CZ < 32; CZ++) {
					for(sbyte CX = 0; CX < 32; CX++) {
						try {
						SByteVector position;
						position.X = CX;
						position.Y = CY;
						position.Z = CZ;
						byte kind = 0;
						// By precedence this reads (id == 1 && Corners) || !Corners.
						if(tiles.GetTileId((int)CX, (int)CZ) == 1 && Corners || !Corners) {
							// Away from the last row, column and layer, the 2×2 block at
							// (CX..CX+1, CZ..CZ+1) is read straight from this layer for slots 0–3
							// and from layer CY+1 for slots 4–7.
							if(CX < 31 && CZ < 31 && CY < 31) {
								cornerTypes[0] = tiles.GetTileFlags(CX, CZ);
								cornerTypes[1] = tiles.GetTileFlags(CX, CZ + 1);
								cornerTypes[2] = tiles.GetTileFlags(CX + 1, CZ + 1);
								cornerTypes[3] = tiles.GetTileFlags(CX + 1, CZ);
								cornerBits[0] = tiles.GetTileVariant((int)CX, (int)CZ);
								cornerBits[1] = tiles.GetTileVariant((int)CX, CZ + 1);
								cornerBits[2] = tiles.GetTileVariant(CX + 1, CZ + 1);
								cornerBits[3] = tiles.GetTileVariant(CX + 1, (int)CZ);
								TileChunk above = chunk.Column.GetChunk(CY + 1);
								// A missing layer above counts as empty, so slots 4–7 are zero.
								if(above == null) {
									cornerTypes[4] = 0;
									cornerTypes[5] = 0;
									cornerTypes[6] = 0;
									cornerTypes[7] = 0;
									cornerBits[4] = 0;
									cornerBits[5] = 0;
									cornerBits[6] = 0;
									cornerBits[7] = 0;
								} else {
									cornerTypes[4] = above.GetTileFlags(CX, CZ);
									cornerTypes[5] = above.GetTileFlags(CX, CZ + 1);
									cornerTypes[6] = above.GetTileFlags(CX + 1, CZ + 1);
									cornerTypes[7] = above.GetTileFlags(CX + 1, CZ);
									cornerBits[4] = above.GetTileVariant((int)CX, (int)CZ);
									cornerBits[5] = above.GetTileVariant((int)CX, CZ + 1);
									cornerBits[6] = above.GetTileVariant(CX + 1, CZ + 1);
									cornerBits[7] = above.GetTileVariant(CX + 1, (int)CZ);
								}
							}
							else {
								// When any coordinate is 31, the +1 neighbours lie outside this
								// layer or column, so the same wrapped reads as ComputeTileIndex
								// are used.
								for(int i = 0; i < cornerTypes.Length; i++) {
									cornerTypes[i] = 0;
								}
								cornerBits[0] = chunk.Column.ReadBlockWithRef(position, ref cornerTypes[0]);
								cornerBits[1] = GetTilePattern(chunk, position + IntVector3.Forward, ref cornerTypes[1]);
								cornerBits[2] = GetTilePattern(chunk, position + IntVector3.Forward + IntVector3.Right, ref cornerTypes[2]);
								cornerBits[3] = GetTilePattern(chunk, position + IntVector3.Right, ref cornerTypes[3]);
								cornerBits[4] = GetTilePattern(chunk, position + IntVector3.Up, ref cornerTypes[4]);
								cornerBits[5] = GetTilePattern(chunk, position + IntVector3.Up + IntVector3.Forward, ref cornerTypes[5]);
								cornerBits[6] = GetTilePattern(chunk, position + IntVector3.Up + IntVector3.Forward + IntVector3.Right, ref cornerTypes[6]);
								cornerBits[7] = GetTilePattern(chunk, position + IntVector3.Up + IntVector3.Right, ref cornerTypes[7]);
							}
							// Mountain data must be read before ResolveCornerCode, which zeroes
							// entries of type 14. A filled type-14 slot among 0–3 gives half of
							// SubtypeMask and one among 4–7 gives the full mask; because that loop
							// runs second, an upper match wins over a lower one.
							byte mountainous = 0;
							byte mountainLevel = 0;
							for(int i = 0; i < 4; i++)
							{
								if(cornerBits[i]==128 && cornerTypes[i] == 14)
								{
									mountainous = 1;
									mountainLevel = (byte)(CellInfo.SubtypeMask / 2);
								}
							}
							for(int i = 4; i < cornerBits.Length; i++)
							{
								if(cornerBits[i]==128 && cornerTypes[i] == 14)
								{
									mountainous = 1;
									mountainLevel = CellInfo.SubtypeMask;
								}
							}
							byte shape = ResolveCornerCode(cornerBits, cornerTypes, ref kind);
							// Shape 2 is the fallback for unmatched patterns, and it carries no
							// mountain data.
							if(shape == 2)
							{
								mountainous = 0;
								mountainLevel = 0;
							}
							bool CanIDoThis = false;
							if(Corners)
							{
								// In corner mode a shape is only applied when TryConsumeFromSlot
								// accepts it; otherwise the cell's secondary value is cleared
								// below.
								if(TryConsumeFromSlot(shape, kind, mountainous, mountainLevel))
								{
									CanIDoThis = true;
								}
							}
							else
							{
								CanIDoThis = true;
							}
							if(CanIDoThis)
							{
								if(Corners)
								{
									tiles.SetTileLayers((int)CX, (int)CZ, shape, kind);
									// A broadcast goes out only while IsActive, with the column
									// key and the in-column position of the cell.
									if(IsActive)
									{
										BlockPosition worldPosition = new BlockPosition(chunk.Column.ChunkKey, position);
										BroadcastBlockEdit(ref worldPosition, shape, kind);
									}
								}
								else
								{
									tiles.SetCellLayers(CX, CZ, shape, kind, mountainous, mountainLevel);
								}
							}
							else
							{
								// Reached only in corner mode, since the other mode always sets
								// CanIDoThis; the broadcast sends shape 0 together with the kind
								// ResolveCornerCode chose.
								tiles.SetCellSecondary(CX, CZ, (byte)0);
								if(Corners && IsActive)
								{
									BlockPosition worldPosition = new BlockPosition(chunk.Column.ChunkKey, position);
									BroadcastBlockEdit(ref worldPosition, (byte)0, kind);
								}
							}
						}
						} catch(System.Exception cellError) {
							// A per-cell failure leaves the loops and reaches the outer handler,
							// ending the rebuild at that cell.
							throw cellError;
						}
					}
				}
			}
		}
		
		} catch(System.Exception error) {
			// Wraps the failure in a new exception that keeps the original as InnerException.
			throw new System.Exception("Fucking cockslap for ", error);
		}
	}
	/// <summary>
	/// Maps four corner flags to an area code and a rotation. None set gives (8, Type). One set
	/// gives 12 with the set corner's index (top-left 0, top-right 1, bottom-left 2, bottom-right
	/// 3). Two set gives 16 for a left or right pair and 20 for the other pairs. Three set gives
	/// 24, rotated by the missing corner. All four give 0 and leave Biome_Flip untouched. Example:
	/// top-left and bottom-right → (20, 1).
	/// </summary>
	private void PickCornerShape(bool CornerTopLeft, bool CornerTopRight, bool CornerBottomLeft, bool CornerBottomRight, ref byte Biome_Flip_Areas, ref byte Biome_Flip, byte Type)
	{
		int filledCount=0;
		if(CornerTopLeft)
			filledCount++;
		if(CornerTopRight)
			filledCount++;
		if(CornerBottomLeft)
			filledCount++;
		if(CornerBottomRight)
			filledCount++;
		switch(filledCount)
		{
				default: return;
			case 0: Biome_Flip_Areas = 8; Biome_Flip = Type; break;
			case 1: Biome_Flip_Areas = 12;
				if(CornerTopLeft) { Biome_Flip =0; }
				if(CornerTopRight) { Biome_Flip =1; }
				if(CornerBottomLeft) { Biome_Flip =2; }
				if(CornerBottomRight) { Biome_Flip =3; break; }
				break;
			// Exactly two flags are true here, so only one of the pair tests below can match.
			case 2:
				if(CornerTopRight)
				{
					if(CornerBottomRight)
					{
						Biome_Flip_Areas = 16;
						Biome_Flip = 1;
					}
				}
				if(CornerTopLeft)
				{
					if(CornerBottomLeft)
					{
						Biome_Flip_Areas = 16;
						Biome_Flip = 0;
					}
				}
				if(CornerBottomRight)
				{
					if(CornerBottomLeft)
					{
						Biome_Flip_Areas = 20;
						Biome_Flip =0;
					}
				}
				if(CornerTopLeft)
				{
					if(CornerBottomRight)
					{
						Biome_Flip_Areas = 20;
						Biome_Flip =1;
					}
				}
				if(CornerTopLeft)
				{
					if(CornerTopRight)
					{
						Biome_Flip_Areas = 20;
						Biome_Flip =2;
					}
				}
				if(CornerTopRight)
				{
					if(CornerBottomLeft)
					{
						Biome_Flip_Areas = 20;
						Biome_Flip =3;
						break;
					}
				}
				break;
			// The missing corner picks the rotation: top-right missing → 0, bottom-left → 1,
			// bottom-right → 2, top-left → 3.
			case 3:
				if(CornerTopLeft)
				{
					if(CornerBottomRight)
					{
						if(CornerBottomLeft)
						{
							Biome_Flip_Areas = 24;
							Biome_Flip = 0;
						}
					}
				}
				if(CornerTopLeft)
				{
					if(CornerBottomRight)
					{
						if(CornerTopRight)
						{
							Biome_Flip_Areas = 24;
							Biome_Flip = 1;
						}
					}
				}
				if(CornerTopLeft)
				{
					if(CornerTopRight)
					{
						if(CornerBottomLeft)
						{
							Biome_Flip_Areas = 24;
							Biome_Flip = 2;
						}
					}
				}
				if(CornerTopRight)
				{
					if(CornerBottomLeft)
					{
						if(CornerBottomRight)
						{
							Biome_Flip_Areas = 24;
							Biome_Flip = 3;
							break;
						}
					}
				}
				break;
			case 4:
				Biome_Flip_Areas = 0;
				break;
		}
	}
	/// <summary>
	/// Sets a divider code from how many of four values lie above threshold and a rotation from
	/// which ones do, treating the values as a ring 1→2→3→4→1. None above → divider 0; one → 1; two
	/// adjacent → 2; three → 4; all four → 5 with RootType as the flip.
	/// </summary>
	private void ClassifyEdgeCase(float Value1, float Value2, float Value3, float Value4, float threshold, byte RootType, ref byte Random_Areas_Divider, ref byte Flip_Random_Areas_Divider) {
		int above1 = 0;
		int above2 = 0;
		int above3 = 0;
		int above4 = 0;
		int aboveCount = 0;
		// Counts the values that are strictly above threshold, so a value equal to the threshold counts
		// as below.
		if(Value1 > threshold) {
			above1 = 1;
			aboveCount++;
		}
		if(Value2 > threshold) {
			above2 = 1;
			aboveCount++;
		}
		if(Value3 > threshold) {
			above3 = 1;
			aboveCount++;
		}
		if(Value4 > threshold) {
			above4 = 1;
			aboveCount++;
		}
		switch(aboveCount)
		{
			default: return;
			case 0:
				Random_Areas_Divider = 0;
				return;
			case 1:
				// When only Value1 is above, no test below matches and the flip keeps its incoming
				// value; Value2, Value3 or Value4 give 1, 2 or 3.
				Random_Areas_Divider = 1;
				if((above2)==1)
				{
					Flip_Random_Areas_Divider =1;
				}
				if((above3)==1)
				{
					Flip_Random_Areas_Divider =2;
				}
				if((above4)==1)
				{
					Flip_Random_Areas_Divider =3;
					return;
				}
				break;
			case 2:
				// Only neighbouring pairs on the ring match: (4,1) → 0, (1,2) → 1, (2,3) → 2,
				// (3,4) → 3. An opposite pair such as Value1 and Value3 matches none, leaving both
				// refs as they were.
				if((above1+above4)==2)
				{
					Random_Areas_Divider = 2;
					Flip_Random_Areas_Divider = 0;
				}
				if((above2+above1)==2)
				{
					Random_Areas_Divider = 2;
					Flip_Random_Areas_Divider = 1;
				}
				if((above3+above2)==2)
				{
					Random_Areas_Divider = 2;
					Flip_Random_Areas_Divider = 2;
				}
				if((above4+above3)==2)
				{
					Random_Areas_Divider = 2;
					Flip_Random_Areas_Divider = 3;
					return;
				}
				break;
			case 3:
				// The rotation follows the value that is not above: missing 3 → 0, missing 4 → 1,
				// missing 1 → 2, missing 2 → 3. Example: values 5, 5, 0, 5 with threshold 1 →
				// divider 4, flip 0.
				if((above4+above1+above2)==3)
				{
					Random_Areas_Divider = 4;
					Flip_Random_Areas_Divider = 0;
				}
				if((above1+above2+above3)==3)
				{
					Random_Areas_Divider = 4;
					Flip_Random_Areas_Divider = 1;
				}
				if((above2+above3+above4)==3)
				{
					Random_Areas_Divider = 4;
					Flip_Random_Areas_Divider = 2;
				}
				if((above3+above4+above1)==3)
				{
					Random_Areas_Divider = 4;
					Flip_Random_Areas_Divider = 3;
					return;
				}
				break;
			case 4:
				Random_Areas_Divider = 5;
				Flip_Random_Areas_Divider = RootType;
				break;
		}
	}
	/// <summary>
	/// Weighted average of Layers noise samples at the same position; each layer divides the
	/// coordinates by twice the previous divisor and carries twice the previous weight. Example:
	/// DivVOL 16 and Layers 3 sample at /16, /32 and /64 with weights 1, 2 and 4, and the total is
	/// divided by 7, so the coarsest sample counts most. With Layers 0 the result is 0/0, i.e. NaN.
	/// </summary>
	private float SampleAveragedHeight(NoiseTable gen, BlockPosition OA, float DivVOL, int Layers)
	{
		float RTN = 0;
		int DivX = 1;
		float DVV = DivVOL;
		float DnDV = 0;
		for(int i = 0; i < Layers; i++) {
			RTN += gen.Sample3DLinear((float)OA.X/(DVV), (float)OA.Y/(DVV), (float)OA.Z/(DVV))*DivX;
			DnDV += DivX;
			DivX *= 2;
			DVV *= 2;
		}
		return RTN/DnDV;
	}
	/// <summary>
	/// Calls ResolveEntries on each of the column's 32 layers that exists.
	/// </summary>
	private void FlushChunkColumns(ChunkColumn gen)
	{
		for(sbyte i = 0; i < 32; i++) {
			TileChunk tiles = gen.GetChunk((int)i);
			if(tiles != null) {
				tiles.ResolveEntries();
			}
		}
	}
	/// <summary>
	/// Returns 0 up to 1.9, 1 above 1.9 up to 4.9, and 2 above 4.9; the bounds are exclusive, so
	/// 1.9 gives 0 and 5 gives 2.
	/// </summary>
	private byte GetLevelFromValue(int Collect, float Height)
	{
		byte Bush = 0;
		if(Height > 1.9)
		{
			Bush = 1;
			if(Height > 4.9)
			{
				Bush = 2;
			}
		}
		return Bush;
	}
	/// <summary>
	/// Builds meshes for the column and queues an ObjectState describing them. The level from
	/// chunk.Distance is stored in SkyLightSum first and later copied into the state's Flags. Any
	/// exception is written to AppLog and swallowed, and the state is not queued if it happens
	/// before the enqueue.
	/// </summary>
	public void ProcessMapUpdate(ChunkContext chunk)
	{
		try {
		chunk.Column.SkyLightSum = GetLevelFromValue(chunk.Column.Generation, chunk.Distance);
		ObjectState state = new ObjectState();
		state.Target = chunk.Column.ChunkKey;
		state.Index = chunk.Column.LastIndex;
		BuildAllMeshes(chunk, state);
		// ChangeCount rises once per processed update, after the meshes were built.
		chunk.Column.ChangeCount++;
		state.Owner = chunk.Column;
		state.Flags = chunk.Column.SkyLightSum;
		// Enqueued last, after Owner and Flags are set, so the queued state is complete.
		WorkQueues.EnqueuePending(state);
		} catch (System.Exception error) {
			AppLog.AppendLine(error.ToString());
		}
	}
	/// <summary>
	/// Copies the tint of lightM into worldBL only for plant blocks, with Value31, Value32 and
	/// Value8 receiving R, G and B in that order; for other blocks worldBL is left as it is.
	/// </summary>
	private void ApplyTintColor(ref CellData worldBL, byte block, byte block_master, BlockType lightM)
	{
		if(IsPlantBlock(block, block_master))
		{
			worldBL.Value31 = lightM.Tint.R;
			worldBL.Value32 = lightM.Tint.G;
			worldBL.Value8 = lightM.Tint.B;
		}
		
	}
}
