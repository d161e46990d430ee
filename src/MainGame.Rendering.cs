/*
 * Draws world chunks in several passes and decides which chunks take part. RefreshCells rebuilds a
 * cubic grid of cells around the camera from the chunks already held plus those waiting in
 * WorkQueues.Pending. CollectVisibleChunks then walks that grid from the centre outward, fills
 * Cells and CellCount with the chunks that pass the frustum planes, and every draw method loops
 * over that list. Each draw pass sets its effect technique and shared parameters, then for each
 * chunk sets parameter 6 to the chunk origin, re-applies pass 0 and draws one surface or overlay
 * buffer. TryCastRay uses the same chunk data to trace rays from a cluster of points around a
 * position.
 */
using System;
using System.Windows.Forms;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

public sealed partial class MainGame : Game
{
	/// <summary>
	/// Draws up to eight surface buffers of one chunk, skipping faces that point away from the
	/// camera by comparing the chunk's 32-unit extent with cameraPosition on one axis. For example,
	/// with Target.X = 3 the chunk spans 96 to 128, so with the camera at X = 100 both face 0 (128
	/// &gt; 100) and face 2 (96 &lt; 100) are drawn. totalVertices counts every non-empty face and
	/// drawnVertices only the faces drawn.
	/// </summary>
	private void DrawChunkCulled(ObjectState state, Effect effect, ref int chunkCount, ref int totalVertices, ref int drawnVertices, bool forceTopFaces)
	{
		Vector4 depth = new Vector4(state.Depth, 0f, 0f, 0f);
		effect.Parameters[12].SetValue(depth);
		Vector4 origin = this.ChunkToVector4Centered(state.Target);
		effect.Parameters[6].SetValue(origin);
		// Applied once for the whole chunk, because every face shares the depth and origin set
		// above.
		effect.CurrentTechnique.Passes[0].Apply();
		for (int face = 0; face < state.Surfaces.Length; face++)
		{
			if (state.Surfaces[face].RequestedSize > 0)
			{
				bool visible = false;
				switch (face)
				{
				case 0:
					if (state.Target.X * 32 + 32 > this.cameraPosition.X)
					{
						visible = true;
					}
					break;
				case 2:
					if (state.Target.X * 32 < this.cameraPosition.X)
					{
						visible = true;
					}
					break;
				case 4:
					if (state.Target.Z * 32 + 32 > this.cameraPosition.Z)
					{
						visible = true;
					}
					break;
				case 5:
					if (state.Target.Z * 32 < this.cameraPosition.Z)
					{
						visible = true;
					}
					break;
				// When forceTopFaces is set, the camera test on Y is bypassed: face 1 is never
				// drawn and face 3 always is.
				case 1:
					if (forceTopFaces)
					{
						visible = false;
					}
					else
					{
						if (state.Target.Y * 32 < this.cameraPosition.Y)
						{
							visible = true;
						}
					}
					break;
				case 3:
					if (forceTopFaces)
					{
						visible = true;
					}
					else
					{
						if (state.Target.Y * 32 + 32 > this.cameraPosition.Y)
						{
							visible = true;
						}
					}
					break;
				// Faces 6 and 7 have no orientation test and are drawn whenever they hold
				// vertices.
				case 6:
				case 7:
					visible = true;
					break;
				default:
					break;
				}
				if (visible)
				{
					VertexBuffer buffer = state.Surfaces[face].GetBuffer();
					this.graphics.GraphicsDevice.SetVertexBuffer(buffer);
					// Surfaces hold triangle lists, so RequestedSize / 3 gives the triangle count,
					// and any leftover vertices are ignored.
					this.graphics.GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleList, 0, state.Surfaces[face].RequestedSize / 3);
					this.graphics.GraphicsDevice.SetVertexBuffer(null);
					drawnVertices += state.Surfaces[face].RequestedSize;
				}
				totalVertices += state.Surfaces[face].RequestedSize;
			}
		}
	}
	/// <summary>
	/// Draws one caller-chosen buffer for a chunk, with the same depth and origin setup as
	/// DrawChunkCulled but no face culling; empty slots set the parameters but draw nothing.
	/// </summary>
	private void DrawChunkSingle(ObjectState state, Effect effect, BufferSlot slot)
	{
		Vector4 depth = new Vector4(state.Depth, 0f, 0f, 0f);
		effect.Parameters[12].SetValue(depth);
		Vector4 origin = this.ChunkToVector4Centered(state.Target);
		effect.Parameters[6].SetValue(origin);
		effect.CurrentTechnique.Passes[0].Apply();
		if (slot.RequestedSize > 0)
		{
			this.graphics.GraphicsDevice.SetVertexBuffer(slot.GetBuffer());
			this.graphics.GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleList, 0, slot.RequestedSize / 3);
			this.graphics.GraphicsDevice.SetVertexBuffer(null);
		}
	}
	private void DrawSkyDome(GameTime gameTime)
	{
		// The technique name comes from StringTable, and every pass in this file selects the same
		// key.
		this.SkyDomeEffect.CurrentTechnique = this.SkyDomeEffect.Techniques[StringTable.Get(328270859)];
		this.graphics.GraphicsDevice.BlendState = BlendState.AlphaBlend;
		SingleVector3 light = new SingleVector3(0f, TileTable.HalfUnit, 0f);
		light = this.NormalizeFloatPosition(light);
		// Shared settings vector: x is 0, y is the Y of (0, HalfUnit, 0) after
		// NormalizeFloatPosition, z is total game time in seconds and w is TileTable.TextureScale;
		// the other passes build the same vector for parameter 5.
		Vector4 settings = new Vector4(0f, light.Y, (float)gameTime.TotalGameTime.TotalSeconds, TileTable.TextureScale);
		this.SkyDomeEffect.Parameters[5].SetValue(settings);
		this.SkyDomeEffect.CurrentTechnique.Passes[0].Apply();
		this.graphics.GraphicsDevice.SetVertexBuffer(this.particleBuffer);
		// Two triangles taken from the start of particleBuffer, with no per-chunk origin set.
		this.graphics.GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleList, 0, 2);
	}
	/// <summary>
	/// Despite its name, this sets up OverlayEffect with premultiplied blending and the shared
	/// settings vector, then draws overlay 8 of every listed chunk and the fill quads through
	/// DrawVisibleChunks.
	/// </summary>
	private void AdjustLightVector(GameTime gameTime)
	{
		this.OverlayEffect.CurrentTechnique = this.OverlayEffect.Techniques[StringTable.Get(328270859)];
		this.graphics.GraphicsDevice.BlendState = RenderStates.PremultipliedBlend;
		SingleVector3 light = new SingleVector3(0f, TileTable.HalfUnit, 0f);
		light = this.NormalizeFloatPosition(light);
		Vector4 settings = new Vector4(0f, light.Y, (float)gameTime.TotalGameTime.TotalSeconds, TileTable.TextureScale);
		this.OverlayEffect.Parameters[5].SetValue(settings);
		this.OverlayEffect.CurrentTechnique.Passes[0].Apply();
		this.DrawVisibleChunks(gameTime, this.OverlayEffect);
	}
	private void DrawWater(GameTime gameTime)
	{
		this.WaterEffect.CurrentTechnique = this.WaterEffect.Techniques[StringTable.Get(328270859)];
		this.graphics.GraphicsDevice.BlendState = BlendState.AlphaBlend;
		SingleVector3 light = new SingleVector3(0f, TileTable.HalfUnit, 0f);
		light = this.NormalizeFloatPosition(light);
		Vector4 settings = new Vector4(0f, light.Y, (float)gameTime.TotalGameTime.TotalSeconds, TileTable.TextureScale);
		this.WaterEffect.Parameters[5].SetValue(settings);
		// Slots 0 and 1 are cleared again at the end of DrawVisibleChunks, while slot 2 keeps
		// cloudTextureB afterward.
		this.graphics.GraphicsDevice.Textures[0] = this.sceneTarget;
		this.graphics.GraphicsDevice.SamplerStates[0] = SamplerState.LinearWrap;
		this.graphics.GraphicsDevice.SamplerStates[1] = SamplerState.LinearWrap;
		this.graphics.GraphicsDevice.Textures[1] = this.lavaTexture;
		this.graphics.GraphicsDevice.Textures[2] = this.cloudTextureB;
		this.WaterEffect.CurrentTechnique.Passes[0].Apply();
		this.DrawVisibleChunks(gameTime, this.WaterEffect);
	}
	private void DrawShadows(GameTime gameTime)
	{
		// The depth state is set both before and after DrawTopLayer so that later passes begin
		// from the default state.
		base.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
		this.graphics.GraphicsDevice.BlendState = BlendState.AlphaBlend;
		this.DrawTopLayer(gameTime, this.ShadowEffect);
		base.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
	}
	private void DrawProps(GameTime gameTime)
	{
		base.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
		this.graphics.GraphicsDevice.BlendState = BlendState.AlphaBlend;
		this.DrawDetailLayer(gameTime, this.PropEffect);
	}
	private void DrawFoliage(GameTime gameTime)
	{
		this.graphics.GraphicsDevice.BlendState = RenderStates.PremultipliedBlend;
		this.DrawDetailLayer(gameTime, this.OverlayEffect);
	}
	/// <summary>
	/// Draws overlay 7 of each chunk in Cells with cloudTextureB and linear wrap sampling in slot
	/// 0, and leaves DepthStencilState at its default afterward.
	/// </summary>
	private void DrawDetailLayer(GameTime gameTime, Effect effect)
	{
		effect.CurrentTechnique = effect.Techniques[StringTable.Get(328270859)];
		SingleVector3 light = new SingleVector3(0f, TileTable.HalfUnit, 0f);
		light = this.NormalizeFloatPosition(light);
		Vector4 settings = new Vector4(0f, light.Y, (float)gameTime.TotalGameTime.TotalSeconds, TileTable.TextureScale);
		effect.Parameters[5].SetValue(settings);
		// This first Apply pushes the settings vector; the loop applies again after each origin
		// change, because parameter values only reach the device on Apply.
		effect.CurrentTechnique.Passes[0].Apply();
		this.graphics.GraphicsDevice.Textures[0] = this.cloudTextureB;
		this.graphics.GraphicsDevice.SamplerStates[0] = SamplerState.LinearWrap;
		for (int index = 0; index < this.CellCount; index++)
		{
			ObjectState state = this.Cells[index];
			Vector4 origin = this.ChunkToVector4Centered(state.Target);
			effect.Parameters[6].SetValue(origin);
			effect.CurrentTechnique.Passes[0].Apply();
			if (state.Overlays[7].RequestedSize > 0)
			{
				this.graphics.GraphicsDevice.SetVertexBuffer(state.Overlays[7].GetBuffer());
				this.graphics.GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleList, 0, state.Overlays[7].RequestedSize / 3);
				this.graphics.GraphicsDevice.SetVertexBuffer(null);
			}
		}
		base.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
	}
	/// <summary>
	/// Runs FogEffect through the three overlay passes (8 plus the fill quads, then 9, then 7)
	/// under RenderStates.NoColorWriteBlend; DrawDetailLayer sets its own technique, while
	/// DrawVisibleChunks here uses whatever technique FogEffect already has.
	/// </summary>
	private void DrawTerrain(GameTime gameTime)
	{
		this.graphics.GraphicsDevice.BlendState = RenderStates.NoColorWriteBlend;
		this.DrawVisibleChunks(gameTime, this.FogEffect);
		this.DrawTopLayer(gameTime, this.FogEffect);
		this.DrawDetailLayer(gameTime, this.FogEffect);
	}
	/// <summary>
	/// Same loop as DrawDetailLayer but draws overlay 9, does not set a sampler state and does not
	/// reset the depth state.
	/// </summary>
	private void DrawTopLayer(GameTime gameTime, Effect effect)
	{
		effect.CurrentTechnique = effect.Techniques[StringTable.Get(328270859)];
		SingleVector3 light = new SingleVector3(0f, TileTable.HalfUnit, 0f);
		light = this.NormalizeFloatPosition(light);
		Vector4 settings = new Vector4(0f, light.Y, (float)gameTime.TotalGameTime.TotalSeconds, TileTable.TextureScale);
		effect.Parameters[5].SetValue(settings);
		effect.CurrentTechnique.Passes[0].Apply();
		this.graphics.GraphicsDevice.Textures[0] = this.cloudTextureB;
		for (int index = 0; index < this.CellCount; index++)
		{
			ObjectState state = this.Cells[index];
			Vector4 origin = this.ChunkToVector4Centered(state.Target);
			effect.Parameters[6].SetValue(origin);
			effect.CurrentTechnique.Passes[0].Apply();
			if (state.Overlays[9].RequestedSize > 0)
			{
				this.graphics.GraphicsDevice.SetVertexBuffer(state.Overlays[9].GetBuffer());
				this.graphics.GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleList, 0, state.Overlays[9].RequestedSize / 3);
				this.graphics.GraphicsDevice.SetVertexBuffer(null);
			}
		}
	}
	private void DrawBackLayer(GameTime gameTime)
	{
		base.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
		this.graphics.GraphicsDevice.BlendState = RenderStates.PremultipliedBlend;
		this.DrawTopLayer(gameTime, this.OverlayEffect);
	}
	private void ReservedHook2()
	{
	}
	/// <summary>
	/// Draws overlay 8 of each listed chunk, then fills a 33 by 33 grid of chunk columns centred on
	/// the camera with a two-triangle quad from gridBuffer2 at height HalfUnit. Columns whose
	/// listed chunk already straddles that height get no quad. Any failure is logged through AppLog
	/// and rethrown wrapped, with the original as the inner exception.
	/// </summary>
	private void DrawVisibleChunks(GameTime gameTime, Effect effect)
	{
		try
		{
			// coveredCells is per frame, so it must be cleared before the chunks mark it.
			for (int index = 0; index < this.coveredCells.Length; index++)
			{
				this.coveredCells[index] = false;
			}
			for (int index = 0; index < this.CellCount; index++)
			{
				ObjectState state = this.Cells[index];
				Vector4 origin = this.ChunkToVector4Centered(state.Target);
				effect.Parameters[6].SetValue(origin);
				effect.CurrentTechnique.Passes[0].Apply();
				if (state.Overlays[8].RequestedSize > 0)
				{
					this.graphics.GraphicsDevice.SetVertexBuffer(state.Overlays[8].GetBuffer());
					this.graphics.GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleList, 0, state.Overlays[8].RequestedSize / 3);
					this.graphics.GraphicsDevice.SetVertexBuffer(null);
				}
				// A chunk counts as covering its column only when HalfUnit lies strictly inside
				// its vertical span from Target.Y * 32 to Target.Y * 32 + 32.
				if (state.Target.Y * 32 < TileTable.HalfUnit && state.Target.Y * 32 + 32 > TileTable.HalfUnit)
				{
					// The camera's chunk column maps to index 16. For example, with the camera at
					// X = 70 the floor of 70 / 32 is 2, so a chunk with Target.X = 4 lands in
					// column 18.
					int column = 16 + (state.Target.X - (int)System.Math.Floor((double)this.cameraPosition.X / 32.0));
					int row = 16 + (state.Target.Z - (int)System.Math.Floor((double)this.cameraPosition.Z / 32.0));
					this.coveredCells[row * 33 + column] = true;
				}
			}
			// One buffer is bound for all fill quads, and only the origin parameter changes
			// between draws.
			this.graphics.GraphicsDevice.SetVertexBuffer(this.gridBuffer2);
			for (int row = 0; row < 33; row++)
			{
				for (int column = 0; column < 33; column++)
				{
					if (!this.coveredCells[row * 33 + column])
					{
						ChunkCoord chunk;
						// This reverses the mapping above, from the grid column back to a world
						// chunk column; Y is 0 and the height comes from adding HalfUnit to
						// origin.Y below.
						chunk.X = (int)System.Math.Floor((double)this.cameraPosition.X / 32.0) - 16 + column;
						chunk.Z = (int)System.Math.Floor((double)this.cameraPosition.Z / 32.0) - 16 + row;
						chunk.Y = 0;
						Vector4 origin = this.ChunkToVector4Centered(chunk);
						origin.Y += TileTable.HalfUnit;
						effect.Parameters[6].SetValue(origin);
						effect.CurrentTechnique.Passes[0].Apply();
						this.graphics.GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleList, 0, 2);
					}
				}
			}
			this.graphics.GraphicsDevice.SetVertexBuffer(null);
			this.graphics.GraphicsDevice.Textures[0] = null;
			this.graphics.GraphicsDevice.Textures[1] = null;
		}
		catch (System.Exception exception)
		{
			AppLog.AppendLine(StringTable.Get(328270910) + exception.ToString());
			throw new System.Exception(StringTable.Get(328270797), exception);
		}
	}
	/// <summary>
	/// Draws, with opaque blending and point-sampled tileTexture, the culled surfaces of listed
	/// chunks whose bottom edge Target.Y * 32 is below HalfUnit, then draws all of capVertexBuffer
	/// with TerrainEffect.
	/// </summary>
	private void DrawOpaqueChunks(GameTime gameTime, ref int chunkCount, ref int totalVertices, ref int drawnVertices)
	{
		this.ObjectEffect.CurrentTechnique = this.ObjectEffect.Techniques[StringTable.Get(328270859)];
		this.graphics.GraphicsDevice.BlendState = BlendState.Opaque;
		this.graphics.GraphicsDevice.SamplerStates[0] = SamplerState.PointWrap;
		this.graphics.GraphicsDevice.Textures[0] = this.tileTexture;
		for (int index = 0; index < this.CellCount; index++)
		{
			ObjectState state = this.Cells[index];
			if (state.Target.Y * 32 < TileTable.HalfUnit)
			{
				this.DrawChunkCulled(state, this.ObjectEffect, ref chunkCount, ref totalVertices, ref drawnVertices, false);
			}
		}
		this.TerrainEffect.CurrentTechnique = this.TerrainEffect.Techniques[StringTable.Get(328270859)];
		// TerrainEffect is applied without any origin parameter being set in this method, so the
		// cap geometry is drawn with whatever values the effect already holds.
		this.TerrainEffect.CurrentTechnique.Passes[0].Apply();
		this.graphics.GraphicsDevice.SetVertexBuffer(this.capVertexBuffer);
		this.graphics.GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleList, 0, this.capVertices.Length / 3);
	}

	/// <summary>
	/// True when at least one of the eight corners of the chunk's 32-unit cube is above the plane;
	/// it returns on the first such corner and tests the last corner only if all others fail.
	/// </summary>
	public bool IsInFrustum(Plane plane, ChunkCoord chunk)
	{
		BlockPosition origin = this.ChunkToVoxelOrigin(chunk);
		DoubleVector3 corner = new DoubleVector3(origin.X, origin.Y, origin.Z);
		if (plane.IsAbove(corner))
		{
			return true;
		}
		corner = new DoubleVector3(origin.X + 32, origin.Y, origin.Z);
		if (plane.IsAbove(corner))
		{
			return true;
		}
		corner = new DoubleVector3(origin.X, origin.Y, origin.Z + 32);
		if (plane.IsAbove(corner))
		{
			return true;
		}
		corner = new DoubleVector3(origin.X + 32, origin.Y, origin.Z + 32);
		if (plane.IsAbove(corner))
		{
			return true;
		}
		corner = new DoubleVector3(origin.X, origin.Y + 32, origin.Z);
		if (plane.IsAbove(corner))
		{
			return true;
		}
		corner = new DoubleVector3(origin.X + 32, origin.Y + 32, origin.Z);
		if (plane.IsAbove(corner))
		{
			return true;
		}
		corner = new DoubleVector3(origin.X, origin.Y + 32, origin.Z + 32);
		if (plane.IsAbove(corner))
		{
			return true;
		}
		corner = new DoubleVector3(origin.X + 32, origin.Y + 32, origin.Z + 32);
		return plane.IsAbove(corner);
	}

	private bool IsPointVisible(DoubleVector3 point)
	{
		// A point counts as visible only when it is above all four planes; there is no top or
		// bottom plane.
		return this.frustumNear.IsAbove(point) && this.frustumFar.IsAbove(point) && this.frustumLeft.IsAbove(point) && this.frustumRight.IsAbove(point);
	}

	/// <summary>
	/// Each plane is tested on its own, so a chunk passes when every plane has some corner above
	/// it, even if no single corner is above all four. IsEntityBoundsVisible makes the stricter
	/// per-corner test.
	/// </summary>
	private bool IsChunkVisible(ChunkCoord chunk)
	{
		return this.IsInFrustum(this.frustumNear, chunk) && this.IsInFrustum(this.frustumLeft, chunk) && this.IsInFrustum(this.frustumFar, chunk) && this.IsInFrustum(this.frustumRight, chunk);
	}

	/// <summary>
	/// Same test as IsChunkVisible, applied to the column's ChunkKey.
	/// </summary>
	private bool IsEntityVisible(ChunkColumn column)
	{
		return this.IsInFrustum(this.frustumNear, column.ChunkKey) && this.IsInFrustum(this.frustumLeft, column.ChunkKey) && this.IsInFrustum(this.frustumFar, column.ChunkKey) && this.IsInFrustum(this.frustumRight, column.ChunkKey);
	}
	/// <summary>
	/// True when at least one corner of the column's 32-unit cube passes all four planes at once
	/// through IsPointVisible.
	/// </summary>
	private bool IsEntityBoundsVisible(ChunkColumn column)
	{
		BlockPosition origin = this.ChunkToVoxelOrigin(column.ChunkKey);
		DoubleVector3 corner = new DoubleVector3(origin.X, origin.Y, origin.Z);
		if (this.IsPointVisible(corner))
		{
			return true;
		}
		corner = new DoubleVector3(origin.X + 32, origin.Y, origin.Z);
		if (this.IsPointVisible(corner))
		{
			return true;
		}
		corner = new DoubleVector3(origin.X, origin.Y, origin.Z + 32);
		if (this.IsPointVisible(corner))
		{
			return true;
		}
		corner = new DoubleVector3(origin.X + 32, origin.Y, origin.Z + 32);
		if (this.IsPointVisible(corner))
		{
			return true;
		}
		corner = new DoubleVector3(origin.X, origin.Y + 32, origin.Z);
		if (this.IsPointVisible(corner))
		{
			return true;
		}
		corner = new DoubleVector3(origin.X + 32, origin.Y + 32, origin.Z);
		if (this.IsPointVisible(corner))
		{
			return true;
		}
		corner = new DoubleVector3(origin.X, origin.Y + 32, origin.Z + 32);
		if (this.IsPointVisible(corner))
		{
			return true;
		}
		corner = new DoubleVector3(origin.X + 32, origin.Y + 32, origin.Z + 32);
		return this.IsPointVisible(corner);
	}

	/// <summary>
	/// Sets WorldDimensions to the chunk coordinate of the grid's lowest corner, so that the
	/// camera's chunk sits at index GridSize / 2 on each axis. For example, with GridSize 9 and the
	/// camera at (70, -5, 300), the camera chunk is (2, -1, 9) (the floor makes -5 / 32 become -1)
	/// and the corner is (-2, -5, 5).
	/// </summary>
	private void UpdateGridOrigin()
	{
		int chunkX = (int)System.Math.Floor((double)this.cameraPosition.X / 32.0);
		int chunkY = (int)System.Math.Floor((double)this.cameraPosition.Y / 32.0);
		int chunkZ = (int)System.Math.Floor((double)this.cameraPosition.Z / 32.0);
		int half = this.GridSize / 2;
		this.WorldDimensions.X = chunkX - half;
		this.WorldDimensions.Y = chunkY - half;
		this.WorldDimensions.Z = chunkZ - half;
	}
	/// <summary>
	/// Places a chunk in its grid cell if it is inside the grid and the cell's horizontal and
	/// vertical distances are within half of ChunkSpan and VerticalViewRange. Otherwise the chunk
	/// goes to WorkQueues.EnqueueCompleted. A chunk already in the cell is displaced into that
	/// queue, so at most one state is held per cell.
	/// </summary>
	private void AddChunkToCell(ObjectState state)
	{
		GridOffset offset = this.ChunkToIndexWide(state.Target);
		bool placed = false;
		if (offset.X >= 0 && offset.Y >= 0 && offset.Z >= 0 && offset.X < this.GridSize && offset.Y < this.GridSize && offset.Z < this.GridSize)
		{
			// Cells are laid out Z-major: with GridSize 9, offset (1, 2, 3) gives 3 * 81 + 2 * 9 +
			// 1 = 262.
			int index = offset.Z * this.GridSize * this.GridSize + offset.Y * this.GridSize + offset.X;
			if ((double)this.cells[index].HorizontalDistance < (double)this.ChunkSpan / 2.0 && (double)this.cells[index].VerticalDistance < (double)this.VerticalViewRange / 2.0)
			{
				if (this.cells[index].State != null)
				{
					WorkQueues.EnqueueCompleted(this.cells[index].State);
				}
				this.cells[index].State = state;
				// The cell's Distance is copied into the chunk's Scale each time the chunk is
				// placed.
				this.cells[index].State.Scale = this.cells[index].Distance;
				for (int face = 0; face < 8; face++)
				{
					if (state.Surfaces[face].RequestedSize > 0)
					{
						// The counters add up the vertex capacity of each buffer
						// (GetBuffer().VertexCount), not RequestedSize: CountL for surfaces 0 to
						// 7, CountK for overlays 7, 8 and 9, and CountM for overlay 4.
						SharedState.CountL += state.Surfaces[face].GetBuffer().VertexCount;
					}
				}
				if (state.Overlays[7].RequestedSize > 0)
				{
					SharedState.CountK += state.Overlays[7].GetBuffer().VertexCount;
				}
				if (state.Overlays[9].RequestedSize > 0)
				{
					SharedState.CountK += state.Overlays[9].GetBuffer().VertexCount;
				}
				if (state.Overlays[8].RequestedSize > 0)
				{
					SharedState.CountK += state.Overlays[8].GetBuffer().VertexCount;
				}
				if (state.Overlays[4].RequestedSize > 0)
				{
					SharedState.CountM += state.Overlays[4].GetBuffer().VertexCount;
				}
				placed = true;
			}
		}
		if (!placed)
		{
			WorkQueues.EnqueueCompleted(state);
		}
	}
	/// <summary>
	/// Re-places every held chunk against a fresh grid origin and then drains the pending queue.
	/// The counters are zeroed first, because AddChunkToCell only adds to them.
	/// </summary>
	private void RefreshCells()
	{
		SharedState.CountK = 0;
		SharedState.CountM = 0;
		SharedState.CountL = 0;
		this.UpdateGridOrigin();
		// Every cell is emptied into decals before any chunk is re-added, so a chunk re-added
		// after the origin moves cannot displace one that has not been moved yet.
		int count = 0;
		for (int index = 0; index < this.cells.Length; index++)
		{
			if (this.cells[index].State != null)
			{
				this.decals[count] = this.cells[index].State;
				this.cells[index].State = null;
				count++;
			}
		}
		for (int index = 0; index < count; index++)
		{
			this.AddChunkToCell(this.decals[index]);
		}
		// Pending chunks are placed after the existing ones, so a pending chunk for an occupied
		// cell displaces the older state into the completed queue. The list is cleared under the
		// same lock it is read under.
		lock (WorkQueues.PendingLock)
		{
			foreach (ObjectState pending in WorkQueues.Pending)
			{
				this.AddChunkToCell(pending);
			}
			WorkQueues.Pending.Clear();
		}
	}
	/// <summary>
	/// Rebuilds Cells in centre-first order from cubic shells of the grid, adding only occupied
	/// cells whose chunk passes IsChunkVisible. Each shell spans indices start to start + size - 1
	/// on every axis, and size grows by 2 as start moves outward by 1.
	/// </summary>
	private void CollectVisibleChunks()
	{
		this.CellCount = 0;
		int size = 1;
		for (int start = this.GridSize / 2; start >= 0; start--)
		{
			if (size == 1)
			{
				int index = start * this.GridSize * this.GridSize + start * this.GridSize + start;
				if (this.cells[index].State != null && this.IsChunkVisible(this.cells[index].State.Target))
				{
					this.Cells[this.CellCount] = this.cells[index].State;
					this.CellCount++;
				}
			}
			else
			{
				// The six faces of a shell split its cells without overlap: the bottom and top
				// planes take all size by size cells, the X faces leave out the Y edges, and the Z
				// faces leave out both the Y and X edges. With GridSize 5, the shell at start 1
				// (size 3) yields 9 + 9 + 3 + 3 + 1 + 1 = 26 cells, which is 27 - 1, and the shell
				// at start 0 (size 5) yields 98, which is 125 - 27.
				int bottomY = start;
				for (int a = 0; a < size; a++)
				{
					for (int b = 0; b < size; b++)
					{
						int x = a + start;
						int z = b + start;
						int index = z * this.GridSize * this.GridSize + bottomY * this.GridSize + x;
						if (this.cells[index].State != null && this.IsChunkVisible(this.cells[index].State.Target))
						{
							this.Cells[this.CellCount] = this.cells[index].State;
							this.CellCount++;
						}
					}
				}
				int topY = start + size - 1;
				for (int a = 0; a < size; a++)
				{
					for (int b = 0; b < size; b++)
					{
						int x = a + start;
						int z = b + start;
						int index = z * this.GridSize * this.GridSize + topY * this.GridSize + x;
						if (this.cells[index].State != null && this.IsChunkVisible(this.cells[index].State.Target))
						{
							this.Cells[this.CellCount] = this.cells[index].State;
							this.CellCount++;
						}
					}
				}
				int minX = start;
				for (int a = 1; a < size - 1; a++)
				{
					for (int b = 0; b < size; b++)
					{
						int y = a + start;
						int z = b + start;
						int index = z * this.GridSize * this.GridSize + y * this.GridSize + minX;
						if (this.cells[index].State != null && this.IsChunkVisible(this.cells[index].State.Target))
						{
							this.Cells[this.CellCount] = this.cells[index].State;
							this.CellCount++;
						}
					}
				}
				int maxX = start + size - 1;
				for (int a = 1; a < size - 1; a++)
				{
					for (int b = 0; b < size; b++)
					{
						int y = a + start;
						int z = b + start;
						int index = z * this.GridSize * this.GridSize + y * this.GridSize + maxX;
						if (this.cells[index].State != null && this.IsChunkVisible(this.cells[index].State.Target))
						{
							this.Cells[this.CellCount] = this.cells[index].State;
							this.CellCount++;
						}
					}
				}
				int minZ = start;
				for (int a = 1; a < size - 1; a++)
				{
					for (int b = 1; b < size - 1; b++)
					{
						int y = a + start;
						int x = b + start;
						int index = minZ * this.GridSize * this.GridSize + y * this.GridSize + x;
						if (this.cells[index].State != null && this.IsChunkVisible(this.cells[index].State.Target))
						{
							this.Cells[this.CellCount] = this.cells[index].State;
							this.CellCount++;
						}
					}
				}
				int maxZ = start + size - 1;
				for (int a = 1; a < size - 1; a++)
				{
					for (int b = 1; b < size - 1; b++)
					{
						int y = a + start;
						int x = b + start;
						int index = maxZ * this.GridSize * this.GridSize + y * this.GridSize + x;
						if (this.cells[index].State != null && this.IsChunkVisible(this.cells[index].State.Target))
						{
							this.Cells[this.CellCount] = this.cells[index].State;
							this.CellCount++;
						}
					}
				}
			}
			size += 2;
		}
	}

	/// <summary>
	/// Fills 32 sample points around a position: 12 at foot level, 12 at eyeOffset + 0.1 above it
	/// and 8 at 0.9 above it. points must have room for indices 0 to 31.
	/// </summary>
	private void BuildCornerPoints(DoubleVector3 position, DoubleVector3[] points)
	{
		this.WriteOuterCorners(position, points, 0);
		this.WriteOuterCorners(position + DoubleVector3.Up * ((double)this.eyeOffset + 0.1), points, 12);
		this.WriteInnerCorners(position + DoubleVector3.Up * 0.9, points, 24);
	}
	/// <summary>
	/// Writes 8 points on a 4 by 4 horizontal grid around center with offsets of plus or minus 0.5
	/// and 1.5 times spacing. The four corners and the four inner points are left out, giving X/Z
	/// offsets of plus or minus 0.45 and 1.35.
	/// </summary>
	private void WriteInnerCorners(DoubleVector3 center, DoubleVector3[] points, int offset)
	{
		// This is the single-precision 0.9 widened to double.
		double spacing = 0.8999999761581421;
		for (int index = 0; index < 8; index++)
		{
			points[offset + index] = center;
		}
		points[offset].X -= spacing * 1.5;
		points[offset].Z -= spacing * 0.5;
		points[offset + 1].X -= spacing * 1.5;
		points[offset + 1].Z += spacing * 0.5;
		points[offset + 2].X -= spacing * 0.5;
		points[offset + 2].Z -= spacing * 1.5;
		points[offset + 3].X -= spacing * 0.5;
		points[offset + 3].Z += spacing * 1.5;
		points[offset + 4].X += spacing * 0.5;
		points[offset + 4].Z -= spacing * 1.5;
		points[offset + 5].X += spacing * 0.5;
		points[offset + 5].Z += spacing * 1.5;
		points[offset + 6].X += spacing * 1.5;
		points[offset + 6].Z -= spacing * 0.5;
		points[offset + 7].X += spacing * 1.5;
		points[offset + 7].Z += spacing * 0.5;
	}
	/// <summary>
	/// Writes 12 points on the same 4 by 4 grid, this time keeping the four inner points and
	/// leaving out only the four corners at plus or minus 1.5 times spacing on both axes.
	/// </summary>
	private void WriteOuterCorners(DoubleVector3 center, DoubleVector3[] points, int offset)
	{
		double spacing = 0.8999999761581421;
		for (int index = 0; index < 12; index++)
		{
			points[offset + index] = center;
		}
		points[offset].X -= spacing * 1.5;
		points[offset].Z -= spacing * 0.5;
		points[offset + 1].X -= spacing * 1.5;
		points[offset + 1].Z += spacing * 0.5;
		points[offset + 2].X -= spacing * 0.5;
		points[offset + 2].Z -= spacing * 1.5;
		points[offset + 3].X -= spacing * 0.5;
		points[offset + 3].Z -= spacing * 0.5;
		points[offset + 4].X -= spacing * 0.5;
		points[offset + 4].Z += spacing * 0.5;
		points[offset + 5].X -= spacing * 0.5;
		points[offset + 5].Z += spacing * 1.5;
		points[offset + 6].X += spacing * 0.5;
		points[offset + 6].Z -= spacing * 1.5;
		points[offset + 7].X += spacing * 0.5;
		points[offset + 7].Z -= spacing * 0.5;
		points[offset + 8].X += spacing * 0.5;
		points[offset + 8].Z += spacing * 0.5;
		points[offset + 9].X += spacing * 0.5;
		points[offset + 9].Z += spacing * 1.5;
		points[offset + 10].X += spacing * 1.5;
		points[offset + 10].Z -= spacing * 0.5;
		points[offset + 11].X += spacing * 1.5;
		points[offset + 11].Z += spacing * 0.5;
	}
	/// <summary>
	/// Traces the direction from each point built by BuildCornerPoints through TraceChunkSurfaces
	/// and keeps the nearest hit in the ref arguments. hitCell.X == -1 means no hit is stored yet,
	/// so the first hit is always taken. If a caller passes a real cell, hits must beat the
	/// hitDistance passed in. Returns true only if this call updated the result.
	/// </summary>
	private bool TryCastRay(DoubleVector3 origin, DoubleVector3 direction, ref GridCell2 hitCell, ref IntVector3 hitFace, ref float hitDistance)
	{
		bool found = false;
		this.BuildCornerPoints(origin, this.boundsCorners);
		// The loop runs over the whole boundsCorners array, so any slots past the 32 that
		// BuildCornerPoints writes would be traced with their old contents.
		for (int index = 0; index < this.boundsCorners.Length; index++)
		{
			GridCell2 cell;
			cell.X = -1;
			cell.Y = -1;
			cell.Z = -1;
			IntVector3 face;
			face.X = 1;
			face.Y = 0;
			face.Z = 0;
			float distance = 0f;
			// The origin point is passed as doubles while the direction is narrowed to float.
			if (this.TraceChunkSurfaces(this.chunks3, this.boundsCorners[index].X, this.boundsCorners[index].Y, this.boundsCorners[index].Z, (float)direction.X, (float)direction.Y, (float)direction.Z, false, ref cell, ref face, ref distance))
			{
				if (hitCell.X == -1 || distance < hitDistance)
				{
					hitCell = cell;
					hitFace = face;
					hitDistance = distance;
					found = true;
				}
			}
		}
		return found;
	}
}
