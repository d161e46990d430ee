/*
 * Turns voxel edits and light changes into per-column pending requests, and schedules chunk
 * rebuilds through a shared priority queue. It also builds two ring-and-dome vertex buffers and
 * produces tiled noise and normal-map textures. The edit methods write to a column's
 * PendingRequests or MeshBuilder while holding lockObject, then call AddCellRequest.
 * AddCellRequest merges each request into actionQueue by chunk coordinate and keeps the lowest
 * priority number for that chunk. The noise path runs in this order: GenerateNoise,
 * NormalizeNoise, pack into 32-bit pixels, then CreateMipmapTexture. Generated bytes and each mip
 * level are cached under the user's application-data folder and reused on later runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

/// <summary>
/// The main class.
/// </summary>
public sealed partial class MainGame : Microsoft.Xna.Framework.Game
{
	/// <summary>
	/// Fills the first six entries of the caller's array with two triangles on the x + 1 face of
	/// the unit cell at (x, y, z): corners (1,0,0), (1,1,0), (1,1,1) and (1,0,0), (1,1,1), (1,0,1).
	/// All six vertices get the same colour arguments.
	/// </summary>
	void WriteQuadVertices(MeshVertex[] a, int x, int y, int z) {
		a[0] = new MeshVertex(x + 1.0f, y + 0.0f, z + 0.0f, 255, 100, 100, 100);
		a[1] = new MeshVertex(x + 1.0f, y + 1.0f, z + 0.0f, 255, 100, 100, 100);
		a[2] = new MeshVertex(x + 1.0f, y + 1.0f, z + 1.0f, 255, 100, 100, 100);
		a[3] = new MeshVertex(x + 1.0f, y + 0.0f, z + 0.0f, 255, 100, 100, 100);
		a[4] = new MeshVertex(x + 1.0f, y + 1.0f, z + 1.0f, 255, 100, 100, 100);
		a[5] = new MeshVertex(x + 1.0f, y + 0.0f, z + 1.0f, 255, 100, 100, 100);
	}

	/// <summary>
	/// Same layout as WriteQuadVertices, but the two triangles lie on the z + 1 face: corners
	/// (1,0,1), (1,1,1), (0,1,1) and (1,0,1), (0,1,1), (0,0,1).
	/// </summary>
	void WriteQuadVerticesAlt(MeshVertex[] a, int x, int y, int z) {
		a[0] = new MeshVertex(x + 1.0f, y + 0.0f, z + 1.0f, 255, 100, 100, 100);
		a[1] = new MeshVertex(x + 1.0f, y + 1.0f, z + 1.0f, 255, 100, 100, 100);
		a[2] = new MeshVertex(x + 0.0f, y + 1.0f, z + 1.0f, 255, 100, 100, 100);
		a[3] = new MeshVertex(x + 1.0f, y + 0.0f, z + 1.0f, 255, 100, 100, 100);
		a[4] = new MeshVertex(x + 0.0f, y + 1.0f, z + 1.0f, 255, 100, 100, 100);
		a[5] = new MeshVertex(x + 0.0f, y + 0.0f, z + 1.0f, 255, 100, 100, 100);
	}

	void ReserveSlot(int start, int dx, int dy, MeshVertex[] b, int offset) {
	}

	/// <summary>
	/// Splits the quad v0-v1-v2-v3 into triangles (v0, v1, v2) and (v0, v2, v3), so both triangles
	/// share the v0–v2 diagonal. A new six-element array is returned on each call.
	/// </summary>
	MeshVertex[] BuildQuadTriangles(MeshVertex v0, MeshVertex v1, MeshVertex v2, MeshVertex v3) {
		MeshVertex[] a = new MeshVertex[6];
		a[0] = v0;
		a[1] = v1;
		a[2] = v2;
		a[3] = v0;
		a[4] = v2;
		a[5] = v3;
		return a;
	}

	/// <summary>
	/// Uses one entry per chunk coordinate. A repeat request for a chunk that is already queued
	/// only lowers its stored priority. For example, a queued priority of 1 followed by a request
	/// at 0 leaves one entry at 0, while a later request at 1 changes nothing. The check is a
	/// linear scan of the whole queue. The lock is re-entrant, so callers that already hold
	/// lockObject can call this safely.
	/// </summary>
	void AddCellRequest(ChunkCoord coord, int priority) {
		lock (lockObject) {
			foreach (Slot slot in actionQueue) {
				if (coord.X == slot.Item.X && coord.Y == slot.Item.Y && coord.Z == slot.Item.Z) {
					// The update goes onto the queued entry itself. Smaller numbers mean more
					// urgent, so the minimum of all requests is kept.
					if (priority < slot.Index)
						slot.Index = priority;
					return;
				}
			}
			actionQueue.AddLast(new Slot(coord, priority));
		}
	}

	/// <summary>
	/// Records a light change at a voxel and schedules rebuilds for its chunk and the 26 chunks
	/// around it. The request's kind comes from the current revision of TopLeftLayout. If that
	/// revision has no stack, or the stack's kind is 0, nothing is queued. Nothing is queued either
	/// when the owning column is not loaded.
	/// </summary>
	void QueueLightSource(BlockPosition position, double intensity) {
		int kind = 0;
		if (TopLeftLayout.Faces[TopLeftLayout.Revision].Stack != null)
			kind = TopLeftLayout.Faces[TopLeftLayout.Revision].Stack.Kind;
		if (kind == 0) return;
		ChunkCoord chunkCoord = VoxelToChunk(position);
		ChunkColumn column = GetChunkAt(chunkCoord);
		if (column == null) return;
		SByteVector local = VoxelToLocal(position);
		lock (lockObject) {
			if (column.PendingRequests == null)
				column.PendingRequests = new LinkedList<BoneWeight>();
			// The leading 0 is the only thing that sets this request apart from the one
			// QueueLightSourceRemove adds, which uses 1.
			column.PendingRequests.AddLast(new BoneWeight(0, 1, (byte)kind, local, intensity));
			ChunkCoord neighbour = new ChunkCoord();
			// Visits the 3×3×3 block of chunks around the centre. For chunk (5, 0, -2) that is X
			// 4..6, Y -1..1 and Z -3..-1. The centre gets priority 0 and the others get 1, so the
			// edited chunk is rebuilt first.
			for (int dx = 0; dx < 3; dx++)
				for (int dy = 0; dy < 3; dy++)
					for (int dz = 0; dz < 3; dz++) {
						neighbour.X = chunkCoord.X - 1 + dx;
						neighbour.Y = chunkCoord.Y - 1 + dy;
						neighbour.Z = chunkCoord.Z - 1 + dz;
						bool centre = neighbour.X == chunkCoord.X && neighbour.Y == chunkCoord.Y && neighbour.Z == chunkCoord.Z;
						AddCellRequest(neighbour, centre ? 0 : 1);
					}
		}
	}

	/// <summary>
	/// Mirror of QueueLightSource, with the same kind check, the same null-column exit and the same
	/// 27-chunk scheduling. It differs only in the leading 1 of the queued request.
	/// </summary>
	void QueueLightSourceRemove(BlockPosition position, double intensity) {
		int kind = 0;
		if (TopLeftLayout.Faces[TopLeftLayout.Revision].Stack != null)
			kind = TopLeftLayout.Faces[TopLeftLayout.Revision].Stack.Kind;
		if (kind == 0) return;
		ChunkCoord chunkCoord = VoxelToChunk(position);
		ChunkColumn column = GetChunkAt(chunkCoord);
		if (column == null) return;
		SByteVector local = VoxelToLocal(position);
		lock (lockObject) {
			if (column.PendingRequests == null)
				column.PendingRequests = new LinkedList<BoneWeight>();
			column.PendingRequests.AddLast(new BoneWeight(1, 1, (byte)kind, local, intensity));
			ChunkCoord neighbour = new ChunkCoord();
			for (int dx = 0; dx < 3; dx++)
				for (int dy = 0; dy < 3; dy++)
					for (int dz = 0; dz < 3; dz++) {
						neighbour.X = chunkCoord.X - 1 + dx;
						neighbour.Y = chunkCoord.Y - 1 + dy;
						neighbour.Z = chunkCoord.Z - 1 + dz;
						bool centre = neighbour.X == chunkCoord.X && neighbour.Y == chunkCoord.Y && neighbour.Z == chunkCoord.Z;
						AddCellRequest(neighbour, centre ? 0 : 1);
					}
		}
	}

	/// <summary>
	/// Uses logLock rather than lockObject, so logging never waits on the chunk queue.
	/// </summary>
	void EnqueueLog(string line) {
		lock (logLock) {
			logLines.AddLast(line);
		}
	}

	void SetVoxelKind(BlockPosition position, byte bank) {
		SetVoxelKindInWorld(position, bank, 0, 0);
	}

	/// <summary>
	/// Reads the block kind from the current revision of the section that GetBank returns for this
	/// bank. If that revision has no stack, nothing is queued. A kind of 0 is dropped later by
	/// QueueVoxelEdit.
	/// </summary>
	void SetVoxelKindInWorld(BlockPosition position, byte bank, byte a, byte b) {
		ChunkSection section = GetBank(bank);
		if (section.Faces[section.Revision].Stack != null) {
			byte kind = section.Faces[section.Revision].Stack.Kind;
			QueueVoxelEdit(position, bank, kind, a, b);
		}
	}

	/// <summary>
	/// Replaces whatever BoneBounds the column held before, so only the last call before the chunk
	/// is processed takes effect. The chunk is then queued at top priority. Unlike the queue
	/// methods, there is no null check on the looked-up column.
	/// </summary>
	void SetVoxelData(BlockPosition position, IntVector3 first, IntVector3 second, int size, IntVector3 third, IntVector3 fourth) {
		ChunkCoord chunkCoord = VoxelToChunk(position);
		SByteVector local = VoxelToLocal(position);
		ChunkColumn column = GetChunkAt(chunkCoord);
		lock (lockObject) {
			column.MeshBuilder = new BoneBounds(0, size, local, first, second, third, fourth);
			AddCellRequest(chunkCoord, 0);
		}
	}

	/// <summary>
	/// Like SetVoxelData, but stores a BoneBounds tagged 2 that carries only the local position.
	/// </summary>
	void SetVoxelFlagTwo(BlockPosition position) {
		ChunkCoord chunkCoord = VoxelToChunk(position);
		SByteVector local = VoxelToLocal(position);
		ChunkColumn column = GetChunkAt(chunkCoord);
		lock (lockObject) {
			column.MeshBuilder = new BoneBounds(2, local);
			AddCellRequest(chunkCoord, 0);
		}
	}

	/// <summary>
	/// Like SetVoxelFlagTwo, but with tag 1.
	/// </summary>
	void SetVoxelFlagOne(BlockPosition position) {
		ChunkCoord chunkCoord = VoxelToChunk(position);
		SByteVector local = VoxelToLocal(position);
		ChunkColumn column = GetChunkAt(chunkCoord);
		lock (lockObject) {
			column.MeshBuilder = new BoneBounds(1, local);
			AddCellRequest(chunkCoord, 0);
		}
	}

	/// <summary>
	/// Adds a request coded 6 with no kind or intensity. Only the owning chunk is scheduled, at
	/// priority 0, and neighbours are not scheduled.
	/// </summary>
	void QueueVoxelRefresh(BlockPosition position) {
		ChunkCoord chunkCoord = VoxelToChunk(position);
		ChunkColumn column = GetChunkAt(chunkCoord);
		if (column == null) return;
		SByteVector local = VoxelToLocal(position);
		lock (lockObject) {
			if (column.PendingRequests == null)
				column.PendingRequests = new LinkedList<BoneWeight>();
			column.PendingRequests.AddLast(new BoneWeight(6, 0, 0, local, 0d));
			AddCellRequest(chunkCoord, 0);
		}
	}

	void SetVoxelKindBasic(BlockPosition position, byte bank, byte kind) {
		QueueVoxelEdit(position, bank, kind, 0, 0);
	}

	/// <summary>
	/// Kind 0 returns at once, as does an unloaded column. Otherwise the request coded 2 carries
	/// bank, kind and the two extra bytes. Scheduling is left to UpdateNeighborhood rather than to
	/// AddCellRequest directly.
	/// </summary>
	void QueueVoxelEdit(BlockPosition position, byte bank, byte kind, byte a, byte b) {
		if (kind == 0) return;
		ChunkCoord chunkCoord = VoxelToChunk(position);
		ChunkColumn column = GetChunkAt(chunkCoord);
		if (column == null) return;
		SByteVector local = VoxelToLocal(position);
		lock (lockObject) {
			if (column.PendingRequests == null)
				column.PendingRequests = new LinkedList<BoneWeight>();
			column.PendingRequests.AddLast(new BoneWeight(2, bank, kind, a, b, local, 0d));
			UpdateNeighborhood(chunkCoord);
		}
	}

	/// <summary>
	/// Skips the edit when a is 0. Otherwise it queues a request coded 7 with the two bytes and
	/// hands scheduling to UpdateNeighborhood, as QueueVoxelEdit does.
	/// </summary>
	void QueueVoxelRemove(BlockPosition position, byte a, byte b) {
		if (a == 0) return;
		ChunkCoord chunkCoord = VoxelToChunk(position);
		ChunkColumn column = GetChunkAt(chunkCoord);
		if (column == null) return;
		SByteVector local = VoxelToLocal(position);
		lock (lockObject) {
			if (column.PendingRequests == null)
				column.PendingRequests = new LinkedList<BoneWeight>();
			column.PendingRequests.AddLast(new BoneWeight(7, 0, 0, a, b, local, 0d));
			UpdateNeighborhood(chunkCoord);
		}
	}

	/// <summary>
	/// Always marks the column visible, but adds it to activeItems only if no listed column has the
	/// same ChunkKey. Duplicates are found by a linear scan on all three key components.
	/// </summary>
	void RegisterChunk(ChunkColumn column) {
		column.IsVisible = true;
		bool found = false;
		foreach (ChunkColumn active in activeItems) {
			if (column.ChunkKey.X == active.ChunkKey.X && column.ChunkKey.Y == active.ChunkKey.Y && column.ChunkKey.Z == active.ChunkKey.Z) {
				found = true;
				break;
			}
		}
		if (!found)
			activeItems.AddLast(column);
	}

	/// <summary>
	/// Writes the block pair straight into the loaded column. It bypasses PendingRequests, takes no
	/// lock and schedules no rebuild. An unloaded column is ignored.
	/// </summary>
	void ApplyVoxelChange(BlockPosition position, byte a, byte b) {
		ChunkColumn column = GetChunkAt(VoxelToChunk(position));
		if (column == null) return;
		SByteVector local = VoxelToLocal(position);
		column.SetBlockPair(local, a, b);
	}

	/// <summary>
	/// Builds a 16-sided shape with an outer ring of radius 500 at height 0 and an inner ring of
	/// radius 350 at height 350. An apex sits at (0, 500, 0). One band of quads joins the two
	/// rings, and a fan joins the inner ring to the apex. The same geometry is stored twice, first
	/// as decalBuffer and then as capVertexBuffer with altered Value2 and reversed winding.
	/// </summary>
	void BuildRingMeshes() {
		int segments = 16;
		// 16 band quads at 6 vertices each give 96, and 16 fan triangles at 3 vertices each give
		// 48, for 144 vertices per buffer.
		int vertexCount = segments * 6 + segments * 3;
		int radius = 500;
		FloatQuintet[] outer = new FloatQuintet[segments];
		FloatQuintet[] inner = new FloatQuintet[segments];
		// Texture coordinates map the shape onto a disc. The outer ring touches the rim (cos·0.5 +
		// 0.5), the inner ring sits at half that radius, and the apex sits at the centre (0.5,
		// 0.5).
		FloatQuintet top = new FloatQuintet(0f, radius, 0f, 0.5f, 0.5f);
		for (int i = 0; i < segments; i++) {
			float angle = (float)i / (float)segments;
			angle *= 6.2831855f;
			float cos = (float)Math.Cos(angle);
			float sin = (float)Math.Sin(angle);
			float u = cos * 0.5f + 0.5f;
			float v = sin * 0.5f + 0.5f;
			outer[i] = new FloatQuintet(cos * radius, 0f, sin * radius, u, v);
			u = cos * 0.5f * 0.5f + 0.5f;
			v = sin * 0.5f * 0.5f + 0.5f;
			inner[i] = new FloatQuintet(cos * 0.7f * radius, 0.7f * radius, sin * 0.7f * radius, u, v);
		}

		decalChunks = new FloatQuintet[vertexCount];
		int n = 0;
		for (int i = 0; i < segments; i++) {
			int a = i;
			int b = i + 1;
			// Wraps the last segment back to the first, so when i is 15, b becomes 0 and the ring
			// closes.
			if (b >= segments) b = 0;
			decalChunks[n++] = outer[b];
			decalChunks[n++] = inner[b];
			decalChunks[n++] = inner[a];
			decalChunks[n++] = outer[b];
			decalChunks[n++] = inner[a];
			decalChunks[n++] = outer[a];
		}
		for (int i = 0; i < segments; i++) {
			int a = i;
			int b = i + 1;
			if (b >= segments) b = 0;
			decalChunks[n++] = inner[b];
			decalChunks[n++] = top;
			decalChunks[n++] = inner[a];
		}
		// decalChunks is uploaded here, before Value2 is rewritten below. Reordering these steps
		// would change what this buffer receives.
		decalBuffer = new VertexBuffer(graphics.GraphicsDevice, TileTable.PositionNormalVertexLayout, vertexCount, BufferUsage.WriteOnly);
		decalBuffer.SetData<FloatQuintet>(0, decalChunks, 0, decalChunks.Length, 0);

		// For the cap copy, Value2 of the apex and the inner ring is set to
		// -TileTable.TextureScale, and Value2 of the outer ring is set to 0.
		top.Value2 = -TileTable.TextureScale;
		for (int i = 0; i < segments; i++) {
			inner[i].Value2 = -TileTable.TextureScale;
			outer[i].Value2 = 0f;
		}

		// Same vertex positions as the decal pass, but each triangle lists its corners in the
		// opposite winding. The band quads are also split along the other diagonal, inner b to
		// outer a.
		capVertices = new FloatQuintet[vertexCount];
		n = 0;
		for (int i = 0; i < segments; i++) {
			int a = i;
			int b = i + 1;
			if (b >= segments) b = 0;
			capVertices[n++] = inner[b];
			capVertices[n++] = outer[b];
			capVertices[n++] = outer[a];
			capVertices[n++] = inner[b];
			capVertices[n++] = outer[a];
			capVertices[n++] = inner[a];
		}
		for (int i = 0; i < segments; i++) {
			int a = i;
			int b = i + 1;
			if (b >= segments) b = 0;
			capVertices[n++] = top;
			capVertices[n++] = inner[b];
			capVertices[n++] = inner[a];
		}
		capVertexBuffer = new VertexBuffer(graphics.GraphicsDevice, TileTable.PositionNormalVertexLayout, vertexCount, BufferUsage.WriteOnly);
		capVertexBuffer.SetData<FloatQuintet>(0, capVertices, 0, capVertices.Length, 0);
	}

	/// <summary>
	/// Scales the array in place so its largest value becomes 1. An empty array throws when it
	/// reads px[0].
	/// </summary>
	void NormalizeNoise(float[] px) {
		float max = px[0];
		for (int i = 0; i < px.Length; i++)
			if (px[i] > max) max = px[i];
		for (int i = 0; i < px.Length; i++)
			px[i] /= max;
	}

            /// <summary>
            /// Applies a 3×3 blur with weights 1-2-1 / 2-4-2 / 1-2-1, whose sum of 16 keeps the
            /// average level. Edges wrap to the opposite side, so the result tiles. The result goes
            /// to ret, which must be a separate w×h array, because reading from an array that is
            /// being overwritten would blur already-blurred cells.
            /// </summary>
            void BlurNoise(float[] px, float[] ret, int w, int h) {
            for (int j = 0; j < h; j++)
                  for (int i = 0; i < w; i++) {
            int l = i - 1;
            int r = i + 1;
            int u = j + 1;
            int d = j - 1;
            // Wraps toroidally. On a 512-wide map, column 0 takes its left neighbour from column
            // 511.
            if (l < 0) l = w - 1;
            if (r >= w) r = 0;
            if (d < 0) d = h - 1;
            if (u >= h) u = 0;
            ret[j * w + i] = px[j * w + i] * 4;
            ret[j * w + i] += px[j * w + l] * 2;
            ret[j * w + i] += px[j * w + r] * 2;
            ret[j * w + i] += px[d * w + i] * 2;
            ret[j * w + i] += px[u * w + i] * 2;
            ret[j * w + i] += px[d * w + l];
            ret[j * w + i] += px[d * w + r];
            ret[j * w + i] += px[u * w + l];
            ret[j * w + i] += px[u * w + r];
            ret[j * w + i] /= 16f;
                  }
      }

            /// <summary>
            /// Upscales an x×y grid to w×h with cubic B-spline weights over a 4×4 neighbourhood,
            /// wrapping at the edges so the output tiles seamlessly. Output pixel i maps to source
            /// position i·x/w. With x = 4 and w = 512, i = 100 gives 0.78125: sx is 0, xd is
            /// 0.78125, and the taps are columns -1 (wrapped to 3), 0, 1 and 2.
            /// </summary>
            void ResampleBicubicWrap(float[] px, int x, int y, float[] ret, int w, int h) {

      for (int j = 0; j < h; j++) {
            for (int i = 0; i < w; i++) {
            int sx = i * x / w;
            int sy = j * y / h;
                  double xm = i * x/(double)w;
                  double ym = j * y/(double)h;
            double xd = xm - sx;
            double yd = ym - sy;
            int bx, by, cox, coy;
            long cc;
            double v = 0;
            double tv = 0;
                  for (bx = -1; bx <= 2; bx++)
                        for (by = -1; by <= 2; by++) {
                              cox = sx+bx;
                              coy = sy+by;
                              // One wrap step is enough, because offsets only range from -1 to +2.
                              if (cox < 0) cox = x+cox; 
            if (cox >= x) cox-=x;
                              if (coy < 0) coy = y+coy;   
            if (coy >= y) coy-=y;

            cc = (coy)*x + cox;


                        // The weight is separable: the x weight times the y weight. The 16 weights
                        // of a tap set add up to 1, so no division follows.
                        v = CubicWeight(bx - xd) * CubicWeight(by - yd);
                        tv+=v*px[cc];


                  }
                  ret[j*w+i] = (float)tv;
            }
            }

      }

            /// <summary>
            /// Same as ResampleBicubicWrap, except that out-of-range taps repeat the border row or
            /// column instead of wrapping. The output therefore does not tile.
            /// </summary>
            void ResampleBicubicClamp(float[] px, int x, int y, float[] ret, int w, int h) {
                  for (int j = 0; j < h; j++) {
                        for (int i = 0; i < w; i++) {
                              int sx = i * x / w;
                              int sy = j * y / h;
                              double xm = i * x / (double)w;
                              double ym = j * y / (double)h;
                              double xd = xm - sx;
                              double yd = ym - sy;
                              int bx, by, cox, coy;
                              long cc;
                              double v = 0;
                              double tv = 0;
                              for (bx = -1; bx <= 2; bx++)
                                    for (by = -1; by <= 2; by++)
                                    {
                                          cox = sx + bx;
                                          coy = sy + by;
                                          if (cox < 0) cox = 0;
                                          if (cox >= x) cox = x - 1;
                                          if (coy < 0) coy = 0;
                                          if (coy >= y) coy = y - 1;
                                          cc = (coy) * x + cox;
                                          v = CubicWeight(bx - xd) * CubicWeight(by - yd);
                                          tv += v * px[cc];
                                    }

                              ret[j * w + i] = (float)tv;
                        }
                  }
            }

      /// <summary>
      /// Gives the uniform cubic B-spline weight for distances in the range (-2, 2] that the
      /// resamplers pass in. It returns 2/3 at 0, 1/6 at ±1 and 0 at ±2. For x = 0, only r = 2 and
      /// r1 = 1 contribute: (8 − 4) / 6.
      /// </summary>
      double CubicWeight(double x) {
            double r,r1,r2,r3;
            double f = 0;
            r = x + 2;
            r1 = x + 1;
            r2 = x + 0;
            r3 = x - 1;
            if (r > 0)
                  f += r * r * r;
            if (r1 > 0)
                  f -= (4 * r1 * r1 * r1);
            if (r2 > 0)
                  f += (6 * r2 * r2 * r2);
            if (r3 > 0)
                  f -= (4 * r3 * r3 * r3);
            return f / 6;
            
      }

            /// <summary>
            /// Fills a w×w grid with uniform random values in [0, 1) and upscales it to h×h with
            /// wrapping, which yields tileable value noise. Every caller in this code passes seed
            /// 1. Grids of different sizes therefore start from the same random sequence, and a 4×4
            /// grid reuses the first 16 values of an 8×8 one.
            /// </summary>
            float[] GenerateNoise(int w, int h, int stx) {
                  float[] tc = new float[w * w];
                  float[] ftc = new float[h * h];
                  Random v = new Random(stx);
                  int i;
                  for (i = 0; i < tc.Length; i++)
                        tc[i] = (float)v.NextDouble();

                 ResampleBicubicWrap(tc, w, w, ftc, h, h);

                  return ftc;
            }

            /// <summary>
            /// Produces two 512×512 noise sets; 262144 is 512·512. Each pixel packs four octaves
            /// into one int, with the coarsest octave in the top byte. Each set is first looked up
            /// in the byte cache. A missing cache file means the set is generated, normalized,
            /// packed and saved. The packed arrays are then turned into mipmapped textures, where
            /// the top byte becomes alpha and the lower three bytes become red, green and blue.
            /// </summary>
            void LoadNoiseTextures() {

                  noisePixelsA = new int[262144];
                  highScoreTable = new int[262144];
                  byte[] texer = ReadCacheBytes(StringTable.GetUnsigned(328270477));
                  if (texer == null) {
                        {
                              // Grid sizes 4, 8, 16 and 32 give four octaves, each upscaled to
                              // 512. Each octave is normalized so its peak maps to byte 255.
                              float[] bit16 = GenerateNoise(4, 512, 1);
                              float[] bit32 = GenerateNoise(8, 512, 1);
                              float[] bit64 = GenerateNoise(16, 512, 1);
                              float[] bit128 = GenerateNoise(32, 512, 1);
                              NormalizeNoise(bit16);
                              NormalizeNoise(bit32);
                              NormalizeNoise(bit64);
                              NormalizeNoise(bit128);
                              texer = new byte[noisePixelsA.Length * 4];
                              int p = 0;
                              for (int i = 0; i < 262144; i++) {
                                    byte p1 = (byte)(bit16[i] * 255);
                                    byte p2 = (byte)(bit32[i] * 255);
                                    byte p3 = (byte)(bit64[i] * 255);
                                    byte p4 = (byte)(bit128[i] * 255);
                                    // The bytes are packed big-endian into the int, and the byte
                                    // array stores them in the same order. A top byte of 128 or
                                    // more makes the int negative, which the later right shift and
                                    // mask still decode correctly.
                                    noisePixelsA[i] = (int)(p1 << 24 | p2 << 16 | p3 << 8 | p4);
                                    texer[p] = p1;
                                    texer[p+1] = p2;
                                    texer[p+2] = p3;
                                    texer[p+3] = p4;
                                    p += 4;
                              }
                              SaveCacheBytes(StringTable.GetUnsigned(328270477), texer);
                        }
                  }
                  else {
                        int p = 0;
                        // Rebuilds the ints from cached bytes, four per pixel in the order they
                        // were written.
                        for (int i = 0; i < texer.Length; i += 4) {
                              noisePixelsA[p] = (int)(texer[i] << 24 | texer[i + 1] << 16 | texer[i + 2] << 8 | texer[i + 3]);
                              p++;
                        }
                  }

                  texer = ReadCacheBytes(StringTable.GetUnsigned(328270466));
                  if (texer == null) {

                        {
                              // Second set, using finer grids of 64, 128, 256 and 512 in the same
                              // packing.
                              float[] bit64 = GenerateNoise(64, 512, 1);
                              float[] bit128 = GenerateNoise(128, 512, 1);
                              float[] bit256 = GenerateNoise(256, 512, 1);
                              float[] bit512 = GenerateNoise(512, 512, 1);
                              NormalizeNoise(bit64);
                              NormalizeNoise(bit128);
                              NormalizeNoise(bit256);
                              NormalizeNoise(bit512);
                              texer = new byte[highScoreTable.Length * 4];
                              int p = 0;
                              for (int i = 0; i < 262144; i++)
                              {
                                    byte p1 = (byte)(bit64[i] * 255);
                                    byte p2 = (byte)(bit128[i] * 255);
                                    byte p3 = (byte)(bit256[i] * 255);
                                    byte p4 = (byte)(bit512[i] * 255);
                                    highScoreTable[i] = (int)(p1 << 24 | p2 << 16 | p3 << 8 | p4);
                                    texer[p] = p1;
                                    texer[p + 1] = p2;
                                    texer[p + 2] = p3;
                                    texer[p + 3] = p4;
                                    p += 4;
                              }
                              SaveCacheBytes(StringTable.GetUnsigned(328270466), texer);
                        }

                  }
                  else {
                        int p = 0;
                        for (int i = 0; i < texer.Length; i += 4)
                        {
                            highScoreTable[p] = (int)(texer[i] << 24 | texer[i + 1] << 16 | texer[i + 2] << 8 | texer[i + 3]);
                              p++;
                        }
                  }

            // The cache name is passed on, so each mip level is also cached to its own file with
            // the size in its name.
            cloudTextureA = CreateMipmapTexture(StringTable.GetUnsigned(328270477), noisePixelsA, 512, true, false); 
            cloudTextureB = CreateMipmapTexture(StringTable.GetUnsigned(328270466), highScoreTable, 512, true, false); 

      }
      /// <summary>
      /// Builds a 1024×1024 tangent-space style normal map from one 64-grid noise height field.
      /// Heights are scaled by 8. Each normal is the normalized cross product of the edges from (i,
      /// j) to (i, j+1) and to (i+1, j+1).
      /// </summary>
      Texture2D CreateNormalMap()
      { 
            int sz = 1024;
            // Because 1024 is a power of two, masking with 1023 wraps index 1024 back to 0. This
            // makes the right and bottom edges read the opposite side, so the map tiles.
            int szm = sz-1;
            levelTable = new int[sz*sz];
         float[] bit64 = GenerateNoise(64, sz, 1);
         for (int i = 0; i < sz; i++) {
            for (int j = 0; j < sz; j++) {
               SingleVector3 p1 = new SingleVector3(i, bit64[((j) & szm) * sz + ((i) & szm)] * 8, j);
               SingleVector3 p2 = new SingleVector3(i, bit64[((j + 1) & szm) * sz + ((i) & szm)] * 8, j + 1);
               SingleVector3 p3 = new SingleVector3(i + 1, bit64[((j + 1) & szm) * sz + ((i + 1) & szm)] * 8,
                     j + 1);
               SingleVector3 vp2p3 = p2 - p1;
               SingleVector3 vp3p4 = p3 - p1;
               SingleVector3 cp = vp2p3.CrossWith(vp3p4);
               cp.Normalize();
               // The top byte is fixed at 255, so alpha is always fully opaque. Each normal
               // component in [-1, 1] is mapped to 0..255: a component of 0 becomes 127 and a
               // component of 1 becomes 255.
               byte x = (byte)255;
                  byte y = (byte)((cp.X * 0.5 + 0.5) * 255);
               byte z = (byte)((cp.Y * 0.5 + 0.5) * 255);
               byte w = (byte)((cp.Z * 0.5 + 0.5) * 255);
                  levelTable[j * sz + i] = (int)(x << 24 | y << 16 | z << 8 | w);
               
            }
         }
            return CreateMipmapTexture(StringTable.GetUnsigned(328270487), levelTable, sz, true, false); 
      }

            /// <summary>
            /// Stores pixels as A, B, G, R bytes, the order that LoadColorCache reads back. The
            /// file name carries the size, so each mip level gets its own file.
            /// </summary>
            void SaveColorCache(string name, int size, Microsoft.Xna.Framework.Color[] data) {

                  string completeName = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/blockscape/" + name + "_" + size + ".blockscapetexture";
                  byte[] b = new byte[data.Length*4];
                  int j = 0;
                  for (int i = 0; i < b.Length; i+=4) {
                        b[i] = data[j].A;
                        b[i+1] = data[j].B;
                        b[i+2] = data[j].G;
                        b[i+3] = data[j].R;
                        j++;
                  }
                  Directory.CreateDirectory(Path.GetDirectoryName(completeName));
                  File.WriteAllBytes(completeName, b);
            }
            /// <summary>
            /// Writes raw bytes to a fixed subfolder of the user's application-data folder,
            /// creating the folder if it does not exist.
            /// </summary>
            void SaveCacheBytes(string name, byte[] data)
            {

                  string completeName = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/blockscape/" + name + ".blockscapetexture";
                  Directory.CreateDirectory(Path.GetDirectoryName(completeName));
                  File.WriteAllBytes(completeName, data);
            }

            /// <summary>
            /// Returns null when the file does not exist, and LoadNoiseTextures treats null as the
            /// signal to regenerate.
            /// </summary>
            byte[] ReadCacheBytes(string name)
            {

                  byte[] ret = null;
                  string completeName = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/blockscape/" + name + ".blockscapetexture";
                  if (File.Exists(completeName))
                  {

                        ret = File.ReadAllBytes(completeName);
                  }
                  return ret;
            }

            /// <summary>
            /// Returns null both when the file is missing and when its length is not p·p·4. For p =
            /// 512, only a file of exactly 1048576 bytes is accepted.
            /// </summary>
            Microsoft.Xna.Framework.Color[] LoadColorCache(string name, int p) {

                  Microsoft.Xna.Framework.Color[] ret = null;
                  string completeName = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/blockscape/" + name + "_" + p + ".blockscapetexture";
                  if (File.Exists(completeName))
                  {

                        byte[] texis = File.ReadAllBytes(completeName);
                        if (texis.Length == p*p*4) {
                              ret = new Microsoft.Xna.Framework.Color[p * p];
                              int j = 0;
                              for (int i = 0; i < texis.Length; i+=4)
                              {
                                    ret[j].A = texis[i];
                                    ret[j].B = texis[i+1];
                                    ret[j].G = texis[i+2];
                                    ret[j].R = texis[i+3];
                                    j++;
                              }
                        }
                  }
                  return ret;
            }

            /// <summary>
            /// Builds the full mip chain. Level n has side size / 2ⁿ and averages blocks of scale =
            /// 2ⁿ source texels. For size 512, level 0 copies texel for texel, and level 9 averages
            /// all 262144 texels into one. A cached level, when present, is used as-is and the
            /// packed input is ignored for that level. The top byte of each int feeds alpha, and
            /// the three lower bytes feed red, green and blue.
            /// </summary>
            Microsoft.Xna.Framework.Graphics.Texture2D CreateMipmapTexture(string name, int[] noisedata, int size, bool smooth, bool sharpen)
            {
                  Microsoft.Xna.Framework.Graphics.Texture2D tex = new Microsoft.Xna.Framework.Graphics.Texture2D(graphics.GraphicsDevice, size, size, true, Microsoft.Xna.Framework.Graphics.SurfaceFormat.Color);

                  int ir = size;
                  int lev = 0;
                  int scale = 1;
                  while (ir >= 1) {
                        Microsoft.Xna.Framework.Color[] texer = LoadColorCache(name, ir);
                        if (texer == null)
                        {
                              texer = new Microsoft.Xna.Framework.Color[ir * ir];
                              for (int j = 0; j < ir; j++)
                                    for (int i = 0; i < ir; i++)
                                    {
                                          float red = 0;
                                          float green = 0;
                                          float blue = 0;
                                          float total = 0;
                                          // In smooth mode, all four channels are plain block
                                          // means.
                                          if (smooth)
                                          {
                                                for (int k = i * scale; k < i * scale + scale; k++)
                                                      for (int m = j * scale; m < j * scale + scale; m++)
                                                      {
                                                            total += ((noisedata[m * size + k] >> 24) & 255) / 255f;
                                                            red += ((noisedata[m * size + k] >> 16) & 255) / 255f;
                                                            green += ((noisedata[m * size + k] >> 8) & 255) / 255f;
                                                            blue += ((noisedata[m * size + k]) & 255) / 255f;
                                                }
                                                total /= (scale * scale);
                                                red /= (scale * scale);
                                                green /= (scale * scale);
                                                blue /= (scale * scale);
                                          }
                                          else if (sharpen)
                                          {
                                                float add = 0;
                                                int cx = 0;
                                                for (int k = i * scale; k < i * scale + scale; k++)
                                                      for (int m = j * scale; m < j * scale + scale; m++)
                                                      {
                                                            float chance = (((noisedata[m * size + k]) >> 24) & 255) / 255f;
                                                            if (chance >= 0.5) cx++;
                                                            total+=chance;
                                                            add += chance;
                                                            red += (((noisedata[m * size + k]) >> 16) & 255) / 255f * chance;
                                                            green += (((noisedata[m * size + k]) >> 8) & 255) / 255f * chance;
                                                            blue+=((noisedata[m*size+k])&255)/255f*chance;
                                    }
                                          if (total > 0) {
                                                      red /= total;
                                                      green /= total;
                                                      blue /= total;
                                          }
                                          total /= (scale * scale);
                                          if (cx > 0 && (scale != 1))
                                                total = 1;
                              }
                                          else
                                          {
                                                // The default path weights colour by alpha and
                                                // divides by the summed alpha, so fully transparent
                                                // texels add no colour. Alpha is the plain block
                                                // mean.
                                                float add = 0;
                                                for (int k = i * scale; k < i * scale + scale; k++)
                                                      for (int m = j * scale; m < j * scale + scale; m++)
                                                      {
                                                            float chance = (((noisedata[m * size + k]) >> 24) & 255) / 255f;
                                                            total+=chance;
                                                            red += (((noisedata[m * size + k]) >> 16) & 255) / 255f * chance;
                                                            green += (((noisedata[m * size + k]) >> 8) & 255) / 255f * chance;
                                                            blue+=((noisedata[m*size+k])&255)/255f*chance;
                                                            add+=chance;
                                          }
                                          total /= (scale * scale);
                                                if (add > 0) {
                                                      red /= (add);
                                                      green /= (add);
                                                      blue /= (add);
                                          }
                              }
                                          texer[j * ir + i] = new Microsoft.Xna.Framework.Color(red, green, blue, total);
                           }
                              // Each newly computed level is saved, so later runs load it instead
                              // of recomputing it.
                              SaveColorCache(name, ir, texer);
                        }
                        // Uploads to mip level lev. The loop runs until side 1 has been written,
                        // so every level the texture was created with gets data.
                        tex.SetData<Microsoft.Xna.Framework.Color>(lev, null, texer, 0, ir*ir);
                        ir/=2;
                        lev++;
                        scale*=2;
                  }
                  return tex;
            }
            /// <summary>
            /// Swaps row j with row size − 1 − j in place and returns the same array it was given.
            /// For an odd size, the middle row stays where it is.
            /// </summary>
            int[] FlipRows(int[] d1, int size) {

                  int[] d = d1;
                  for (int j = 0; j < size / 2; j++)
                        for (int i = 0; i < size; i++)
                        {
                              int w = d[j * size + i];
                              d[j * size + i] = d[(size - 1 - j) * size + i];
                              d[(size - 1 - j) * size + i] = w;
                        }
                  return d;
            }

            /// <summary>
            /// A cell holding -1 counts as empty, so it adds 0 to the count and nothing to hit.
            /// Otherwise its value is added to hit and the method returns 1. No bounds check is
            /// made on x or y.
            /// </summary>
            public int TryReadCell(float[] px, int x, int y, int size, ref float hit)
            {
                  if (px[y * size + x] == -1) return 0;
                  hit += px[y * size + x];
                  return 1;
            }

            public void WriteCell(float[] px, int x, int y, int size, float v)
            {
                  px[y * size + x] = v;
            }
            /// <summary>
            /// Replaces the cell with the mean of the non-empty cells that lie range steps left,
            /// right, up and down. For neighbours 0.2, -1, 0.4 and 0.6, pass is 3 and hit is 1.2,
            /// so 0.4 is written.
            /// </summary>
            public void AverageNeighbours(float[] px, int x, int y, int size, int range)
            {
                  float hit = 0;
                  int pass = 0;
                  pass += TryReadCell(px, x - range, y, size, ref hit);
                  pass += TryReadCell(px, x, y + range, size, ref hit);
                  pass += TryReadCell(px, x + range, y, size, ref hit);
                  pass += TryReadCell(px, x, y - range, size, ref hit);
                  hit /= pass;
                  WriteCell(px, x, y, size, hit);
            }
}
