/*
 * Edits the voxel world along the camera's view ray, which is traced against chunks3 to find the
 * surface being looked at. ApplyOperation stamps cubes, walls and stepped or diagonal slopes with
 * an edge length of Brightness cells. SpawnBlock places one tile turned toward the viewer.
 * EnqueueBlock queues the hit cell, and DequeueAndApply later hands it to ExpandAndFillRegion.
 * That method grows a box around the cell, trims its empty slices, and replaces the contents when
 * they equal a SceneAssets model. lockObject guards the voxel writes, commandQueue and idMap, and
 * sounds marked through idMap play only when FlushPendingSounds runs.
 */
using System;
using System.Collections.Generic;

public sealed partial class MainGame : Microsoft.Xna.Framework.Game
{
	/// <summary>
	/// Stamps a shape chosen by operation (1 cube, 2 and 3 stepped slopes, 4 and 5 diagonal slopes,
	/// 6 wall) on the face under the crosshair. Any other operation value plays the sound and
	/// places nothing. When the ray hits nothing, the method does nothing.
	/// </summary>
	private void ApplyOperation(int operation)
	{
		try
		{
			// The returned vector is used as the ray direction from cameraPosition, not as a
			// position.
			DoubleVector3 direction = this.CreateCameraPosition();
			GridCell2 hitCell = default(GridCell2);
			hitCell.X = -1;
			hitCell.Y = -1;
			hitCell.Z = -1;
			IntVector3 hitNormal = default(IntVector3);
			hitNormal.X = 1;
			hitNormal.Y = 0;
			hitNormal.Z = 0;
			float hitDistance = 0f;
			// hitCell, hitNormal and hitDistance are filled by the trace. The seeded values are
			// used only if the trace leaves them unchanged.
			if (this.TraceChunkSurfaces(this.chunks3, this.cameraPosition.X, this.cameraPosition.Y, this.cameraPosition.Z, (float)direction.X, (float)direction.Y, (float)direction.Z, false, ref hitCell, ref hitNormal, ref hitDistance))
			{
				// The low two bits of a per-cell hash pick the sound, so one cell always gives the
				// same sound. Values 0 and 1 both give the footstep, so that sound is twice as
				// likely. Volume grows with Brightness: 4 gives full volume.
				int soundIndex = MainGame.plantTiltNoise.Hash3(hitCell.X, hitCell.Y, hitCell.Z) & 3;
				switch (soundIndex)
				{
					case 0:
					case 1:
						this.footstepSound.Play((float)this.Brightness / 4f, 0f, 0f);
						break;
					case 2:
						this.pickupSound.Play((float)this.Brightness / 4f, 0f, 0f);
						break;
					case 3:
						this.explosionSound.Play((float)this.Brightness / 4f, 0f, 0f);
						break;
				}
				int faceCode = TileTable.GetDirectionCode(hitNormal);
				DoubleVector3 hitPoint = this.cameraPosition + direction * (double)hitDistance;
				DoubleVector3 normal = new DoubleVector3(hitNormal.X, hitNormal.Y, hitNormal.Z);
				// Pushes the shape's centre half an edge out from the hit face, so the shape sits
				// against the face rather than inside it. For example, with Brightness 4, a hit at
				// x=10.0 and normal +X, center.X is 12.0.
				DoubleVector3 center = hitPoint + normal * (double)((float)this.Brightness * 0.5f);
				// blockKind depends on the operation and view direction, and tileIndex is then
				// derived from that kind. Every cell written below uses this tileIndex, including
				// the kind 2 filler cells.
				byte blockKind = this.ComputeOrientation(operation, direction);
				byte tileIndex = this.ResolveTileIndex(blockKind, direction);
				int startX;
				int startY;
				int startZ;
				switch (operation)
				{
					case 6:
					{
						// The wall's layout comes from FindBlock with kind 2 and the hit face's
						// direction code. Its SlopeAxis becomes the wall's vertical, and AxisU and
						// AxisV are the candidate width axes.
						BlendLayout layout = this.FindBlock(2, (byte)faceCode);
						IntVector3 upAxis = layout.SlopeAxis;
						DoubleVector3 toCamera = this.cameraPosition - hitPoint;
						toCamera.Normalize();
						IntVector3 rowAxis = layout.AxisU;
						IntVector3 columnAxis = layout.AxisV;
						// The wall's row axis is swapped when the view lies more along AxisU than
						// AxisV. This keeps the wall's width running across the player's line of
						// sight.
						if (Math.Abs(toCamera.Dot(layout.AxisU.ToDoubleVector())) > Math.Abs(toCamera.Dot(layout.AxisV.ToDoubleVector())))
						{
							rowAxis = layout.AxisV;
							columnAxis = layout.North;
						}
						IntVector3 origin = default(IntVector3);
						// Shifts the start back along rowAxis by half the width minus a half cell,
						// which centres the row on the hit point. With Brightness 4 the shift is
						// 1.5 cells, so the four cells span the hit point evenly.
						origin.X = (int)Math.Floor(hitPoint.X + normal.X * 0.5 - (double)rowAxis.X * (double)((float)this.Brightness * 0.5f - 0.5f));
						origin.Y = (int)Math.Floor(hitPoint.Y + normal.Y * 0.5 - (double)rowAxis.Y * (double)((float)this.Brightness * 0.5f - 0.5f));
						origin.Z = (int)Math.Floor(hitPoint.Z + normal.Z * 0.5 - (double)rowAxis.Z * (double)((float)this.Brightness * 0.5f - 0.5f));
						// Snapping first flips each -1 component of the axes to +1, so the dot
						// products below read plain grid coordinates. The origin is then rebuilt
						// from the axis offsets.
						if (this.snapToGrid)
						{
							center = hitPoint + normal * 0.5;
							IntVector3 snapped = default(IntVector3);
							snapped.X = (int)Math.Floor(center.X);
							snapped.Y = (int)Math.Floor(center.Y);
							snapped.Z = (int)Math.Floor(center.Z);
							if (rowAxis.X == -1)
							{
								rowAxis.X = 1;
							}
							if (rowAxis.Y == -1)
							{
								rowAxis.Y = 1;
							}
							if (rowAxis.Z == -1)
							{
								rowAxis.Z = 1;
							}
							if (upAxis.X == -1)
							{
								upAxis.X = 1;
							}
							if (upAxis.Y == -1)
							{
								upAxis.Y = 1;
							}
							if (upAxis.Z == -1)
							{
								upAxis.Z = 1;
							}
							int rowOffset = snapped.Dot(rowAxis);
							int columnOffset = snapped.Dot(columnAxis);
							int upOffset = snapped.Dot(upAxis);
							// Clears the low bits, which rounds down to a multiple of Brightness
							// when Brightness is a power of two. For example, 10 & 3 = 2 gives 8,
							// and -5 & 3 = 3 gives -8. The column offset is left unaligned, so the
							// wall stays on the face's layer.
							upOffset -= (upOffset & (this.Brightness - 1));
							rowOffset -= (rowOffset & (this.Brightness - 1));
							origin = rowAxis * rowOffset + columnAxis * columnOffset + upAxis * upOffset;
						}
						lock (this.lockObject)
						{
							// Writes a Brightness by Brightness sheet of kind 2, spanned by
							// rowAxis and upAxis and one cell thick along columnAxis.
							for (int layer = 0; layer < this.Brightness; layer++)
							{
								for (int step = 0; step < this.Brightness; step++)
								{
									BlockPosition cell = default(BlockPosition);
									cell.X = origin.X + rowAxis.X * step + upAxis.X * layer;
									cell.Y = origin.Y + rowAxis.Y * step + upAxis.Y * layer;
									cell.Z = origin.Z + rowAxis.Z * step + upAxis.Z * layer;
									this.SetVoxelKindBasic(cell, 2, tileIndex);
								}
							}
						}
						break;
					}
					case 1:
					{
						// Adding 0.5 before flooring makes the cube start at the hit face. For
						// example, with Brightness 4 and center.X 12.0, startX = floor(10.5) = 10,
						// so cells 10 to 13 are filled.
						startX = (int)Math.Floor(center.X - (double)this.Brightness * 0.5 + 0.5);
						startY = (int)Math.Floor(center.Y - (double)this.Brightness * 0.5 + 0.5);
						startZ = (int)Math.Floor(center.Z - (double)this.Brightness * 0.5 + 0.5);
						if (this.snapToGrid)
						{
							// Snapping re-centres on the cell just outside the face and aligns
							// each coordinate down to the Brightness grid. For example, center.X
							// 10.5 floors to 10, and 10 & 3 = 2 gives a start of 8, so the cube
							// covers 8 to 11.
							center = hitPoint + normal * 0.5;
							startX = (int)Math.Floor(center.X);
							startY = (int)Math.Floor(center.Y);
							startZ = (int)Math.Floor(center.Z);
							startX -= (startX & (this.Brightness - 1));
							startY -= (startY & (this.Brightness - 1));
							startZ -= (startZ & (this.Brightness - 1));
						}
						lock (this.lockObject)
						{
							for (int x = 0; x < this.Brightness; x++)
							{
								for (int y = 0; y < this.Brightness; y++)
								{
									for (int z = 0; z < this.Brightness; z++)
									{
										BlockPosition cell = default(BlockPosition);
										cell.X = startX + x;
										cell.Y = startY + y;
										cell.Z = startZ + z;
										this.SetVoxelKindBasic(cell, blockKind, tileIndex);
									}
								}
							}
						}
						break;
					}
					case 2:
					{
						try
						{
							BlendLayout layout = this.FindBlock(blockKind, 6);
							// For Brightness 4, half is 1.5. corner therefore sits 1.5 cells from
							// the centre along North, West and SlopeAxis, which is the cell from
							// which AxisU, AxisV and -SlopeAxis walk across the shape.
							float half = (float)((double)this.Brightness * 0.5) - 0.5f;
							DoubleVector3 corner = center + layout.North.ToDoubleVector() * (double)half + layout.West.ToDoubleVector() * (double)half + layout.SlopeAxis.ToDoubleVector() * (double)half;
							BlockPosition start = default(BlockPosition);
							start.X = (int)Math.Floor(corner.X);
							start.Y = (int)Math.Floor(corner.Y);
							start.Z = (int)Math.Floor(corner.Z);
							if (this.snapToGrid)
							{
								center = hitPoint + normal * 0.5;
								startX = (int)Math.Floor(center.X);
								startY = (int)Math.Floor(center.Y);
								startZ = (int)Math.Floor(center.Z);
								startX -= (startX & (this.Brightness - 1));
								startY -= (startY & (this.Brightness - 1));
								startZ -= (startZ & (this.Brightness - 1));
								// When snapped, the start is moved along Origin by Brightness minus
								// 1, to the same side of the aligned block that the unsnapped
								// corner would reach.
								start.X = startX + layout.Origin.X * (this.Brightness - 1);
								start.Y = startY + layout.Origin.Y * (this.Brightness - 1);
								start.Z = startZ + layout.Origin.Z * (this.Brightness - 1);
							}
							// When the player looks upward, each row sinks Brightness-row-1 steps
							// along SlopeAxis and has no filler beneath it. Otherwise the staircase runs
							// the other way, and the cells behind each step are filled with kind
							// 2.
							if (direction.Y > 0.0)
							{
								lock (this.lockObject)
								{
									// The depth for each row is Brightness-row-1. With Brightness
									// 4, row 0 lies 3 steps down SlopeAxis and row 3 lies at depth
									// 0.
									for (int row = 0; row < this.Brightness; row++)
									{
										for (int column = 0; column < this.Brightness; column++)
										{
											int depth = this.Brightness - row - 1;
											BlockPosition cell = start;
											cell += layout.AxisU * column;
											cell += layout.AxisV * row;
											cell -= layout.SlopeAxis * depth;
											this.SetVoxelKindBasic(cell, blockKind, tileIndex);
										}
									}
								}
							}
							else
							{
								// Each row sinks by its own index: row 0 is at depth 0 and row 3
								// at depth 3 when Brightness is 4.
								for (int row = 0; row < this.Brightness; row++)
								{
									for (int column = 0; column < this.Brightness; column++)
									{
										BlockPosition cell = start;
										cell += layout.AxisU * column;
										cell += layout.AxisV * row;
										cell -= layout.SlopeAxis * row;
										this.SetVoxelKindBasic(cell, blockKind, tileIndex);
									}
								}
								lock (this.lockObject)
								{
									for (int row = 0; row < this.Brightness; row++)
									{
										for (int column = 0; column < this.Brightness; column++)
										{
											// Fills the cells behind each step. For example, row 1
											// with Brightness 4 gets kind 2 at depths 2 and 3, and
											// the last row gets none.
											for (int depth = row + 1; depth < this.Brightness; depth++)
											{
												BlockPosition cell = start;
												cell += layout.AxisU * column;
												cell += layout.AxisV * row;
												cell -= layout.SlopeAxis * depth;
												this.SetVoxelKindBasic(cell, 2, tileIndex);
											}
										}
									}
								}
							}
						}
						catch (Exception ex)
						{
							throw ex;
						}
						break;
					}
					case 3:
					{
						try
						{
							BlendLayout layout = this.FindBlock(blockKind, 6);
							float half = (float)((double)this.Brightness * 0.5) - 0.5f;
							DoubleVector3 corner = center + layout.North.ToDoubleVector() * (double)half + layout.West.ToDoubleVector() * (double)half + layout.SlopeAxis.ToDoubleVector() * (double)half;
							BlockPosition start = default(BlockPosition);
							start.X = (int)Math.Floor(corner.X);
							start.Y = (int)Math.Floor(corner.Y);
							start.Z = (int)Math.Floor(corner.Z);
							if (this.snapToGrid)
							{
								center = hitPoint + normal * 0.5;
								startX = (int)Math.Floor(center.X);
								startY = (int)Math.Floor(center.Y);
								startZ = (int)Math.Floor(center.Z);
								startX -= (startX & (this.Brightness - 1));
								startY -= (startY & (this.Brightness - 1));
								startZ -= (startZ & (this.Brightness - 1));
								start.X = startX + layout.Origin.X * (this.Brightness - 1);
								start.Y = startY + layout.Origin.Y * (this.Brightness - 1);
								start.Z = startZ + layout.Origin.Z * (this.Brightness - 1);
							}
							lock (this.lockObject)
							{
								for (int row = 0; row < this.Brightness; row++)
								{
									for (int column = 0; column < this.Brightness; column++)
									{
										BlockPosition cell = start;
										cell += layout.AxisU * column;
										cell += layout.AxisV * row;
										// The step follows the column instead of the row. Column c
										// sits at depth c, so the slope climbs across the width,
										// not the length.
										cell -= layout.SlopeAxis * column;
										this.SetVoxelKindBasic(cell, blockKind, tileIndex);
									}
								}
							}
							lock (this.lockObject)
							{
								for (int row = 0; row < this.Brightness; row++)
								{
									for (int column = 0; column < this.Brightness; column++)
									{
										// Filler goes behind each column's step, at depths
										// column+1 to Brightness-1.
										for (int depth = column + 1; depth < this.Brightness; depth++)
										{
											BlockPosition cell = start;
											cell += layout.AxisU * column;
											cell += layout.AxisV * row;
											cell -= layout.SlopeAxis * depth;
											this.SetVoxelKindBasic(cell, 2, tileIndex);
										}
									}
								}
							}
						}
						catch (Exception ex)
						{
							throw ex;
						}
						break;
					}
					case 4:
					{
						try
						{
							// edgeKind is the kind that operation 5 would use for the same view.
							// It is written on the cells next to this slope's diagonal.
							byte edgeKind = this.ComputeOrientation(5, direction);
							BlendLayout layout = this.FindBlock(blockKind, 6);
							float half = (float)((double)this.Brightness * 0.5) - 0.5f;
							DoubleVector3 corner = center + layout.North.ToDoubleVector() * (double)half + layout.West.ToDoubleVector() * (double)half + layout.SlopeAxis.ToDoubleVector() * (double)half;
							BlockPosition start = default(BlockPosition);
							start.X = (int)Math.Floor(corner.X);
							start.Y = (int)Math.Floor(corner.Y);
							start.Z = (int)Math.Floor(corner.Z);
							if (this.snapToGrid)
							{
								center = hitPoint + normal * 0.5;
								startX = (int)Math.Floor(center.X);
								startY = (int)Math.Floor(center.Y);
								startZ = (int)Math.Floor(center.Z);
								startX -= (startX & (this.Brightness - 1));
								startY -= (startY & (this.Brightness - 1));
								startZ -= (startZ & (this.Brightness - 1));
								start.X = startX + layout.Origin.X * (this.Brightness - 1);
								start.Y = startY + layout.Origin.Y * (this.Brightness - 1);
								start.Z = startZ + layout.Origin.Z * (this.Brightness - 1);
							}
							lock (this.lockObject)
							{
								for (int row = 0; row < this.Brightness; row++)
								{
									int depth;
									int column;
									// Walks the diagonal for each row: column k at depth row+k,
									// stopping when either index reaches Brightness. With
									// Brightness 4, row 0 writes (0,0), (1,1), (2,2) and (3,3),
									// and row 3 writes only (0,3).
									for (depth = row, column = 0; column < this.Brightness && depth < this.Brightness; depth++, column++)
									{
										BlockPosition cell = start;
										cell += layout.AxisU * column;
										cell += layout.AxisV * row;
										cell -= layout.SlopeAxis * depth;
										this.SetVoxelKindBasic(cell, blockKind, tileIndex);
									}
								}
								for (int row = 0; row < this.Brightness; row++)
								{
									int depth;
									int column;
									// The edge band lies one step deeper than the surface. With
									// Brightness 4, row 0 gets (0,1), (1,2) and (2,3).
									for (depth = row + 1, column = 0; column < this.Brightness && depth < this.Brightness; depth++, column++)
									{
										BlockPosition cell = start;
										cell += layout.AxisU * column;
										cell += layout.AxisV * row;
										cell -= layout.SlopeAxis * depth;
										this.SetVoxelKindBasic(cell, edgeKind, tileIndex);
									}
								}
								for (int row = 0; row < this.Brightness; row++)
								{
									for (int column = 0; column < this.Brightness; column++)
									{
										// Filler starts two steps past the surface. With
										// Brightness 4, row 0 column 0 fills depths 2 and 3, and
										// column 1 fills depth 3.
										for (int depth = row + 2 + column; depth < this.Brightness; depth++)
										{
											BlockPosition cell = start;
											cell += layout.AxisU * column;
											cell += layout.AxisV * row;
											cell -= layout.SlopeAxis * depth;
											this.SetVoxelKindBasic(cell, 2, tileIndex);
										}
									}
								}
							}
						}
						catch (Exception ex)
						{
							throw ex;
						}
						break;
					}
					case 5:
					{
						try
						{
							// edgeKind is the kind that operation 4 would use for the same view.
							// It is written beside this slope's diagonal.
							byte edgeKind = this.ComputeOrientation(4, direction);
							BlendLayout layout = this.FindBlock(blockKind, 6);
							float half = (float)((double)this.Brightness * 0.5) - 0.5f;
							DoubleVector3 corner = center + layout.North.ToDoubleVector() * (double)half + layout.West.ToDoubleVector() * (double)half + layout.SlopeAxis.ToDoubleVector() * (double)half;
							BlockPosition start = default(BlockPosition);
							start.X = (int)Math.Floor(corner.X);
							start.Y = (int)Math.Floor(corner.Y);
							start.Z = (int)Math.Floor(corner.Z);
							if (this.snapToGrid)
							{
								center = hitPoint + normal * 0.5;
								startX = (int)Math.Floor(center.X);
								startY = (int)Math.Floor(center.Y);
								startZ = (int)Math.Floor(center.Z);
								startX -= (startX & (this.Brightness - 1));
								startY -= (startY & (this.Brightness - 1));
								startZ -= (startZ & (this.Brightness - 1));
								start.X = startX + layout.Origin.X * (this.Brightness - 1);
								start.Y = startY + layout.Origin.Y * (this.Brightness - 1);
								start.Z = startZ + layout.Origin.Z * (this.Brightness - 1);
							}
							lock (this.lockObject)
							{
								for (int row = 0; row < this.Brightness; row++)
								{
									int column;
									int depth;
									// The diagonal runs the other way: each row starts at column
									// Brightness-row-1 with depth 0. With Brightness 4, row 0
									// writes only column 3, and row 3 writes columns 0 to 3 at
									// depths 0 to 3.
									for (column = this.Brightness - row - 1, depth = 0; depth < this.Brightness && column < this.Brightness; column++, depth++)
									{
										BlockPosition cell = start;
										cell += layout.AxisU * column;
										cell += layout.AxisV * row;
										cell -= layout.SlopeAxis * depth;
										this.SetVoxelKindBasic(cell, blockKind, tileIndex);
									}
								}
								for (int row = 1; row < this.Brightness; row++)
								{
									int column;
									int depth;
									// Row 0 is skipped because its edge column would be
									// Brightness, which lies outside the shape.
									for (column = this.Brightness - row, depth = 0; depth < this.Brightness && column < this.Brightness; column++, depth++)
									{
										BlockPosition cell = start;
										cell += layout.AxisU * column;
										cell += layout.AxisV * row;
										cell -= layout.SlopeAxis * depth;
										this.SetVoxelKindBasic(cell, edgeKind, tileIndex);
									}
								}
								for (int row = 0; row < this.Brightness; row++)
								{
									for (int depth = 0; depth < this.Brightness; depth++)
									{
										// Fills columns before the surface column for each depth.
										// With Brightness 4, row 0 at depth 0 fills columns 0 to
										// 2.
										for (int column = 0; column < this.Brightness - row - 1 + depth && column < this.Brightness; column++)
										{
											BlockPosition cell = start;
											cell += layout.AxisU * column;
											cell += layout.AxisV * row;
											cell -= layout.SlopeAxis * depth;
											this.SetVoxelKindBasic(cell, 2, tileIndex);
										}
									}
								}
							}
						}
						catch (Exception ex)
						{
							throw ex;
						}
						break;
					}
				}
			}
		}
		catch (Exception ex)
		{
			throw ex;
		}
	}

	/// <summary>
	/// Returns true for kinds 2 to 30 and 33 to 40, and false for 0, 1, 31, 32 and anything above
	/// 40. SpreadToNeighbor uses it to test the cell underneath.
	/// </summary>
	private bool IsPassableKind(int kind)
	{
		switch (kind)
		{
			case 2:
			case 3:
			case 4:
			case 5:
			case 6:
			case 7:
			case 8:
			case 9:
			case 10:
			case 11:
			case 12:
			case 13:
			case 14:
			case 15:
			case 16:
			case 17:
			case 18:
			case 19:
			case 20:
			case 21:
			case 22:
			case 23:
			case 24:
			case 25:
			case 26:
			case 27:
			case 28:
			case 29:
			case 30:
			case 33:
			case 34:
			case 35:
			case 36:
			case 37:
			case 38:
			case 39:
			case 40:
				return true;
			default:
				return false;
		}
	}

	/// <summary>
	/// Runs only when the bottom-right layout's current face holds a stack. It queues a removal
	/// with the selected kind and CellInfo.SubtypeMask when the cell's second kind/subtype pair
	/// differs from them. Cells whose first kind is 2 are always left alone.
	/// </summary>
	private void ValidateCellTint(BlockPosition position)
	{
		if (this.BottomRightLayout.Faces[this.BottomRightLayout.Revision].Stack != null)
		{
			byte selectedKind = this.BottomRightLayout.Faces[this.BottomRightLayout.Revision].Stack.Kind;
			byte subtype = CellInfo.SubtypeMask;
			byte kind;
			byte value;
			byte currentKind;
			byte currentSubtype;
			this.ReadBlockQuad(position, out kind, out value, out currentKind, out currentSubtype);
			bool changed = false;
			if (kind != 2)
			{
				if (currentKind != selectedKind || currentSubtype != subtype)
				{
					changed = true;
				}
			}
			if (changed)
			{
				this.QueueVoxelRemove(position, selectedKind, subtype);
			}
		}
	}

	/// <summary>
	/// Writes kind 31 with the top-right layout's selected kind as its value. The target must be
	/// empty (kind 0) or already kind 31 with a different value, so re-applying the same value is
	/// skipped.
	/// </summary>
	private void SpreadToNeighbor(BlockPosition position)
	{
		if (this.TopRightLayout.Faces[this.TopRightLayout.Revision].Stack != null)
		{
			byte selectedKind = this.TopRightLayout.Faces[this.TopRightLayout.Revision].Stack.Kind;
			byte kind;
			byte value;
			this.ReadBlockPair(position, out kind, out value);
			bool canPlace = false;
			if (kind == 0)
			{
				canPlace = true;
			}
			else if (kind == 31 && value != selectedKind)
			{
				canPlace = true;
			}
			if (canPlace)
			{
				BlockPosition below = position + IntVector3.Down;
				byte belowKind = 0;
				byte belowValue = 0;
				this.ReadBlockPair(below, out belowKind, out belowValue);
				canPlace = false;
				// The cell below must have a kind in the IsPassableKind set. Unless mode is 1, its
				// value must also be 2 or 10.
				if (this.IsPassableKind((int)belowKind))
				{
					if (this.mode == 1)
					{
						canPlace = true;
					}
					else if (belowValue == 2 || belowValue == 10)
					{
						canPlace = true;
					}
				}
				if (canPlace)
				{
					this.SetVoxelKindBasic(position, 31, selectedKind);
				}
			}
		}
	}

	/// <summary>
	/// Releases the cell when it is kind 31 or when IsFaceVisible accepts its kind and value.
	/// Either test is enough on its own.
	/// </summary>
	private void ClearCell(BlockPosition position)
	{
		byte kind;
		byte value;
		this.ReadBlockPair(position, out kind, out value);
		bool release = false;
		if (kind == 31)
		{
			release = true;
		}
		if (this.IsFaceVisible(kind, value))
		{
			release = true;
		}
		if (release)
		{
			this.ReleaseCell(position);
		}
	}

	private void RedrawCell(BlockPosition position)
	{
		this.RefreshNeighborhood(position);
	}

	/// <summary>
	/// Places one tile on the empty side of the hit face, at the hit block plus the normal.
	/// </summary>
	private void SpawnBlock()
	{
		DoubleVector3 direction = this.CreateCameraPosition();
		GridCell2 hitCell = default(GridCell2);
		hitCell.X = -1;
		hitCell.Y = -1;
		hitCell.Z = -1;
		IntVector3 hitNormal = default(IntVector3);
		hitNormal.X = 1;
		hitNormal.Y = 0;
		hitNormal.Z = 0;
		float hitDistance = 0f;
		if (this.TraceChunkSurfaces(this.chunks3, this.cameraPosition.X, this.cameraPosition.Y, this.cameraPosition.Z, (float)direction.X, (float)direction.Y, (float)direction.Z, false, ref hitCell, ref hitNormal, ref hitDistance))
		{
			BlockPosition hitBlock = this.RelativeToVoxel(hitCell);
			BlockPosition target = hitBlock + hitNormal;
			byte bestTile = 44;
			double bestScore = -1.0;
			// Tiles 41 to 52 are candidates only when their PositionA lies along the hit normal.
			// Among those, the one whose PositionB best faces the camera (the largest dot with
			// -direction) wins. Ties keep the lower tile, and 44 is used if no candidate scores
			// above -1.
			for (byte tile = 41; tile <= 52; tile += 1)
			{
				Chunk candidate = TileTable.Tiles[(int)tile];
				if (Math.Abs(candidate.PositionA.Dot(hitNormal)) == 1)
				{
					double score = candidate.PositionB.ToDoubleVector().Dot(-direction);
					if (score > bestScore)
					{
						bestScore = score;
						bestTile = tile;
					}
				}
			}
			lock (this.lockObject)
			{
				this.SetVoxelKind(target, bestTile);
			}
		}
	}

	/// <summary>
	/// True when the cell is kind 2 with the given value and the cell four above it is kind 0.
	/// ExpandAndFillRegion uses this test to decide how far its base may grow.
	/// </summary>
	private bool IsCellOfKind(BlockPosition position, byte value)
	{
		BlockPosition above = position + IntVector3.Up * 4;
		byte kind;
		byte cellValue;
		this.ReadBlockPair(position, out kind, out cellValue);
		if (kind == 2 && cellValue == value)
		{
			this.ReadBlockPair(above, out kind, out cellValue);
			if (kind == 0)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Compares dimensions first, then every cell's kind and value against the model's SolidBlocks,
	/// using the same z*Y*X + y*X + x order as the caller. There is no early exit, so if several
	/// models match, the last one in SceneAssets is returned. Returns null when none match.
	/// </summary>
	private ModelFile FindMatchingChunk(CellInfo[] cells, IntVector3 size)
	{
		ModelFile match = null;
		for (int index = 0; index < this.SceneAssets.Length; index++)
		{
			ModelFile candidate = this.SceneAssets[index];
			if (candidate.Bounds.X == size.X && candidate.Bounds.Y == size.Y && candidate.Bounds.Z == size.Z)
			{
				bool matches = true;
				for (int x = 0; x < size.X; x++)
				{
					for (int y = 0; y < size.Y; y++)
					{
						for (int z = 0; z < size.Z; z++)
						{
							int cellIndex = z * size.Y * size.X + y * size.X + x;
							if (cells[cellIndex].GetKind() != candidate.SolidBlocks.Blocks[cellIndex].Id || cells[cellIndex].GetValue() != candidate.SolidBlocks.Blocks[cellIndex].Data)
							{
								matches = false;
							}
						}
					}
				}
				if (matches)
				{
					match = candidate;
				}
			}
		}
		return match;
	}

	/// <summary>
	/// On a match, overwrites the caller's array in place with the model's ClearBlocks in the same
	/// index order. The caller then writes that array back to the world.
	/// </summary>
	private bool TryApplyPattern(CellInfo[] cells, IntVector3 size)
	{
		ModelFile model = this.FindMatchingChunk(cells, size);
		if (model != null)
		{
			for (int index = 0; index < cells.Length; index++)
			{
				cells[index].kindAndFlags = model.ClearBlocks.Blocks[index].Id;
				cells[index].levelAndValid = model.ClearBlocks.Blocks[index].Data;
			}
			return true;
		}
		return false;
	}

	/// <summary>
	/// Only the dequeue happens under the lock, and the region is filled after the lock is
	/// released. Commands are taken one per call in FIFO order.
	/// </summary>
	private void DequeueAndApply()
	{
		BindingPair pair = null;
		lock (this.lockObject)
		{
			if (this.commandQueue.Count > 0)
			{
				pair = this.commandQueue.First.Value;
				this.commandQueue.RemoveFirst();
			}
		}
		if (pair != null)
		{
			// pair.Second becomes the width axis and pair.First becomes the depth axis.
			this.ExpandAndFillRegion(pair.Target, pair.Second, pair.First);
		}
	}

	/// <summary>
	/// Grows a base of kind 2 cells sharing the start cell's value, builds a box from one to four
	/// cells above that base, and trims empty slices from the box. If the remaining contents equal
	/// a SceneAssets model, they are replaced with the model's ClearBlocks. The edits are broadcast
	/// when active, and a chime is queued.
	/// </summary>
	private void ExpandAndFillRegion(BlockPosition position, IntVector3 widthAxis, IntVector3 depthAxis)
	{
		IntVector3 depth = depthAxis;
		IntVector3 width = widthAxis;
		IntVector3 up = IntVector3.Up;
		IntVector3 down = IntVector3.Down;
		IntVector3 back = -depth;
		IntVector3 left = -width;
		BlockPosition low = position;
		BlockPosition high = position;
		byte kind;
		byte value;
		this.ReadBlockPair(position, out kind, out value);
		if (kind != 2)
		{
			return;
		}
		// Four passes let each side move at most four cells. low moves toward -width and -depth,
		// and high moves toward +depth and +width, each only while the next cell passes
		// IsCellOfKind with the same value.
		for (int pass = 0; pass < 4; pass++)
		{
			if (this.IsCellOfKind(low + left, value))
			{
				low += left;
			}
			if (this.IsCellOfKind(low + back, value))
			{
				low += back;
			}
			if (this.IsCellOfKind(high + depth, value))
			{
				high += depth;
			}
			if (this.IsCellOfKind(high + width, value))
			{
				high += width;
			}
		}
		// The box starts one cell above the base and ends four cells above it. For example, with
		// width +X, low.X 5, high.X 8 and a base at y=10, the box is 4 wide and spans y 11 to 14.
		BlockPosition minCorner = low + IntVector3.Up;
		BlockPosition maxCorner = high + IntVector3.Up * 4;
		IntVector3 size = default(IntVector3);
		size.X = width.Dot(maxCorner) - width.Dot(minCorner) + 1;
		size.Z = depth.Dot(maxCorner) - depth.Dot(minCorner) + 1;
		size.Y = up.Dot(maxCorner) - up.Dot(minCorner) + 1;
		// Drops empty width slices from the low side, stopping at the first slice that has any
		// block.
		for (int column = 0; column < size.X; column++)
		{
			bool empty = true;
			for (int row = 0; row < size.Y; row++)
			{
				for (int layer = 0; layer < size.Z; layer++)
				{
					BlockPosition cell = minCorner + up * row + depth * layer;
					if (this.GetBlockType(cell) != 0)
					{
						empty = false;
					}
				}
			}
			if (!empty)
			{
				break;
			}
			minCorner += width;
		}
		// Trims empty width slices from the high side by walking maxCorner back along width.
		for (int column = size.X - 1; column >= 0; column--)
		{
			bool empty = true;
			for (int row = 0; row < size.Y; row++)
			{
				for (int layer = 0; layer < size.Z; layer++)
				{
					BlockPosition cell = maxCorner + down * row + back * layer;
					if (this.GetBlockType(cell) != 0)
					{
						empty = false;
					}
				}
			}
			if (!empty)
			{
				break;
			}
			maxCorner += left;
		}
		// The sizes are recomputed after each pair of trims, so the next loops scan only the
		// shrunken box.
		size.X = width.Dot(maxCorner) - width.Dot(minCorner) + 1;
		size.Z = depth.Dot(maxCorner) - depth.Dot(minCorner) + 1;
		size.Y = up.Dot(maxCorner) - up.Dot(minCorner) + 1;
		// Trims empty depth slices from each end in the same way.
		for (int layer = 0; layer < size.Z; layer++)
		{
			bool empty = true;
			for (int row = 0; row < size.Y; row++)
			{
				for (int column = 0; column < size.X; column++)
				{
					BlockPosition cell = minCorner + width * column + up * row;
					if (this.GetBlockType(cell) != 0)
					{
						empty = false;
					}
				}
			}
			if (!empty)
			{
				break;
			}
			minCorner += depth;
		}
		for (int layer = size.Z - 1; layer >= 0; layer--)
		{
			bool empty = true;
			for (int row = 0; row < size.Y; row++)
			{
				for (int column = 0; column < size.X; column++)
				{
					BlockPosition cell = maxCorner + left * column + down * row;
					if (this.GetBlockType(cell) != 0)
					{
						empty = false;
					}
				}
			}
			if (!empty)
			{
				break;
			}
			maxCorner += back;
		}
		size.X = width.Dot(maxCorner) - width.Dot(minCorner) + 1;
		size.Z = depth.Dot(maxCorner) - depth.Dot(minCorner) + 1;
		size.Y = up.Dot(maxCorner) - up.Dot(minCorner) + 1;
		// Trims empty rows from the top only. The bottom row stays at one above the base.
		for (int row = size.Y - 1; row >= 0; row--)
		{
			bool empty = true;
			for (int column = 0; column < size.X; column++)
			{
				for (int layer = 0; layer < size.Z; layer++)
				{
					BlockPosition cell = maxCorner + left * column + back * layer;
					if (this.GetBlockType(cell) != 0)
					{
						empty = false;
					}
				}
			}
			if (!empty)
			{
				break;
			}
			maxCorner += IntVector3.Down;
		}
		size.X = width.Dot(maxCorner) - width.Dot(minCorner) + 1;
		size.Z = depth.Dot(maxCorner) - depth.Dot(minCorner) + 1;
		size.Y = up.Dot(maxCorner) - up.Dot(minCorner) + 1;
		if (size.X <= 0 || size.Y <= 0)
		{
			if (size.Z <= 0)
			{
				return;
			}
		}
		// Cells are stored at layer*Y*X + row*X + column, with X along width, Y up and Z along
		// depth. FindMatchingChunk reads the array in this same order.
		CellInfo[] cells = new CellInfo[size.X * size.Y * size.Z];
		for (int column = 0; column < size.X; column++)
		{
			for (int row = 0; row < size.Y; row++)
			{
				for (int layer = 0; layer < size.Z; layer++)
				{
					BlockPosition cell = minCorner + width * column + up * row + depth * layer;
					byte cellKind;
					byte cellValue;
					this.ReadBlockPair(cell, out cellKind, out cellValue);
					CellInfo info = new CellInfo(cellKind, cellValue);
					cells[layer * size.Y * size.X + row * size.X + column] = info;
				}
			}
		}
		// If no model matches, the method returns without touching the world.
		if (!this.TryApplyPattern(cells, size))
		{
			return;
		}
		Dictionary<ChunkCoord, ChunkColumn> touchedChunks = new Dictionary<ChunkCoord, ChunkColumn>();
		for (int column = 0; column < size.X; column++)
		{
			for (int row = 0; row < size.Y; row++)
			{
				for (int layer = 0; layer < size.Z; layer++)
				{
					BlockPosition cell = minCorner + width * column + up * row + depth * layer;
					CellInfo info = cells[layer * size.Y * size.X + row * size.X + column];
					ChunkCoord chunkCoord = this.VoxelToChunk(cell);
					SByteVector local = this.VoxelToLocal(cell);
					ChunkColumn chunk = this.GetChunkAt(chunkCoord);
					byte oldKind;
					byte oldValue;
					byte oldLight;
					byte oldSkyLight;
					// Writes directly to the chunk. Every cell of the box is written, including
					// ones the model leaves the same.
					chunk.WriteBlockLevelsChecked(local, info.GetKind(), info.GetValue(), out oldKind, out oldValue, out oldLight, out oldSkyLight);
					this.RegisterChunk(chunk);
					if (this.IsActive)
					{
						this.BroadcastBlockEdit(ref cell, info.GetKind(), info.GetValue());
					}
					// Collects each chunk once, so the batch timing call gets one context per
					// touched chunk.
					if (!touchedChunks.ContainsKey(chunkCoord))
					{
						touchedChunks.Add(chunkCoord, chunk);
					}
				}
			}
		}
		ChunkContext[] contexts = new ChunkContext[touchedChunks.Count];
		int count = 0;
		foreach (ChunkColumn chunk in touchedChunks.Values)
		{
			contexts[count] = this.FindCell(chunk.ChunkKey);
			count++;
		}
		this.RecordBatchTimings(contexts);
		// Queues chime id 1, which plays on the next FlushPendingSounds.
		this.MarkSoundPending(1);
	}

	/// <summary>
	/// idMap acts as a set, so marking the same id twice before a flush still plays it only once.
	/// </summary>
	private void MarkSoundPending(int soundId)
	{
		lock (this.lockObject)
		{
			if (!this.idMap.ContainsKey(soundId))
			{
				this.idMap.Add(soundId, soundId);
			}
		}
	}

	/// <summary>
	/// Plays the chime once if id 1 is pending, then clears all pending ids. Ids other than 1 are
	/// cleared without playing.
	/// </summary>
	private void FlushPendingSounds()
	{
		lock (this.lockObject)
		{
			foreach (int soundId in this.idMap.Values)
			{
				int pending = soundId;
				if (pending == 1)
				{
					this.chimeSound.Play();
				}
			}
			this.idMap.Clear();
		}
	}

	/// <summary>
	/// Queues the hit block itself, not the cell beside it, together with axes from the view
	/// direction. The work is done later by DequeueAndApply.
	/// </summary>
	private void EnqueueBlock()
	{
		DoubleVector3 direction = this.CreateCameraPosition();
		GridCell2 hitCell = default(GridCell2);
		hitCell.X = -1;
		hitCell.Y = -1;
		hitCell.Z = -1;
		IntVector3 hitNormal = default(IntVector3);
		hitNormal.X = 1;
		hitNormal.Y = 0;
		hitNormal.Z = 0;
		float hitDistance = 0f;
		if (this.TraceChunkSurfaces(this.chunks3, this.cameraPosition.X, this.cameraPosition.Y, this.cameraPosition.Z, (float)direction.X, (float)direction.Y, (float)direction.Z, false, ref hitCell, ref hitNormal, ref hitDistance))
		{
			BlockPosition target = this.RelativeToVoxel(hitCell);
			IntVector3 firstAxis;
			IntVector3 secondAxis;
			IntVector3 thirdAxis;
			this.GetFaceDirections(direction, out firstAxis, out secondAxis, out thirdAxis, 0);
			lock (this.lockObject)
			{
				this.commandQueue.AddLast(new BindingPair(target, firstAxis, thirdAxis));
			}
		}
	}
}
