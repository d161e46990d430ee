/*
 * Runs one frame of a voxel game: Draw2 advances the time-of-day angle, updates movers, music and
 * positional sounds, derives lighting colours, pushes a shared set of colour vectors into every
 * effect, and then picks either the full pass sequence or an overlay path when the camera sits in
 * a blocked cell. The time-of-day value in ElapsedSeconds is treated as an angle in degrees and is
 * read and written under playersLock. UpdateLighting turns that angle into a sun height and blends
 * colours from it. Those colours are stored in fields that ApplyEffectParameters copies into each
 * effect, so it must run before the effect loop. DrawSelectionOutline traces a ray from the camera
 * and draws a textured quad and a one-unit marker on the face that the ray hits.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;

public sealed partial class MainGame : Game
{
	public void DrawSelectionOutline(int num, int phase, int width, GameTime gameTime)
	{
		try
		{
			GraphicsDevice.RasterizerState = RenderStates.MultisampledRasterizer;
			GraphicsDevice.BlendState = BlendState.AlphaBlend;
			GraphicsDevice.DepthStencilState = DepthStencilState.Default;
			
			// Every vertex pass below uses dustEffect's first pass, so the technique is chosen
			// once at the top.
			dustEffect.CurrentTechnique = dustEffect.Techniques["LightPass1"];
			
			// The returned vector is used as the ray direction for the trace and for the hit
			// point.
			DoubleVector3 ray_dir = CreateCameraPosition();
			
			// These are placeholders that TraceChunkSurfaces overwrites through ref on a hit: the
			// hit cell, the face normal (defaulting to +X) and the distance along the ray.
			GridCell2 ii;
			ii.X = -1;
			ii.Y = -1;
			ii.Z = -1;
			IntVector3 d = default(IntVector3);
			d.X = 1;
			d.Y = 0;
			d.Z = 0;
			float min_dist = 0f;
			
			// When the trace misses, nothing is drawn and the selection fields keep their previous
			// values.
			if (TraceChunkSurfaces(chunks3, cameraPosition.X, cameraPosition.Y, cameraPosition.Z, (float)ray_dir.X, (float)ray_dir.Y, (float)ray_dir.Z, false, ref ii, ref d, ref min_dist))
			{
				// The hit cell is stored three ways (voxel, chunk, local cell) so other code can
				// read the current selection.
				PlayerData = RelativeToVoxel(ii);
				SelectedTarget = VoxelToChunk(PlayerData);
				CameraCell = VoxelToLocal(PlayerData);
				cursorPosition = d;
				cursorX = min_dist;
				
				// The hit point is the camera position plus the direction scaled by the traced
				// distance.
				DoubleVector3 hitPoint = cameraPosition + ray_dir * (double)min_dist;
				DoubleVector3 dir_sign = new DoubleVector3(d.X, d.Y, d.Z);
				
				// The face normal d is turned into a side code, and FindBlock returns a layout
				// whose AxisU and AxisV span that face and whose Normal points out of it.
				int side = TileTable.GetDirectionCode(d);
				
				BlendLayout face = FindBlock((byte)2, (byte)side);
				
				// The 0.01 nudge along the normal lifts the quad just off the block surface so it
				// does not share depth with the face underneath.
				DoubleVector3 v3_3 = hitPoint + dir_sign * 0.01;
				
				// This offset centres a width-sized quad on the hit cell. For example, width 4
				// gives 1.5, so a hit at 10.3 on an axis gives Math.Floor(8.8) = 8 and the quad
				// covers 8 to 12.
				float actual_width_t = width * 0.5f - 0.5f;
				
				// Modes 6 and 9 fill QuadVertices through their own builders; every other mode
				// builds the quad inline below.
				switch (num)
				{
					case 6:
						BuildSurfaceQuad(hitPoint, face, v3_3, width);
						break;
					case 9:
						BuildPlacementQuad(ray_dir, d, hitPoint, width, phase);
						break;
					default:
						
						// The nudged point is projected onto the face's U, V and normal axes so it
						// can be snapped in face-local coordinates.
						double gi = v3_3.Dot(face.AxisU.ToDoubleVector());
						double gf = v3_3.Dot(face.AxisV.ToDoubleVector());
						double gj = v3_3.Dot(face.Normal.ToDoubleVector());
						int gg = (int)Math.Floor(gi - actual_width_t);
						int gh = (int)Math.Floor(gf - actual_width_t);
						
						// With snapping on, the corner drops to a multiple of width. The mask
						// works as a modulo only for power-of-two widths: 10 with width 4 gives 10
						// & 3 = 2, so the corner is 8. In two's complement, -3 gives -3 & 3 = 1,
						// so the corner is -4.
						if (snapToGrid == true)
						{
							gg = (int)Math.Floor(gi);
							gh = (int)Math.Floor(gf);
							
							gg -= gg & (width - 1);
							gh -= gh & (width - 1);
						}
						
						// The face-local corner is turned back into world axes, keeping the exact
						// normal coordinate gj.
						DoubleVector3 main_pos3 = face.AxisU.ToDoubleVector() * (double)gg + face.AxisV.ToDoubleVector() * (double)gh + face.Normal.ToDoubleVector() * gj;
						// This offset is subtracted again for the marker quad further down, so
						// both quads stay in the same coordinate space.
						main_pos3.X = (main_pos3.X - WorldDimensions.X * 32);
						main_pos3.Y = (main_pos3.Y - WorldDimensions.Y * 32);
						main_pos3.Z = (main_pos3.Z - WorldDimensions.Z * 32);
						main_pos3.X = (main_pos3.X - HalfExtent / 2);
						main_pos3.Y = (main_pos3.Y - HalfExtent / 2);
						main_pos3.Z = (main_pos3.Z - HalfExtent / 2);
						
						// GetTile may return null; in that case LightLevel keeps its previous
						// value.
						CellGrid q = GetTile(SelectedTarget);
						
						if (q != null)
						{
							LightLevel = q.CellAt(CameraCell.X, CameraCell.Z).temperature;
						}
						
						ToIntTriple(ii);
						
						// The quad's four corners carry texture coordinates from (0,0) to (1,1).
						// The two triangles (v4,v3,v2) and (v4,v2,v1) share the diagonal from v4
						// to v2.
						FloatQuintet v4 = new FloatQuintet((float)main_pos3.X, (float)main_pos3.Y, (float)main_pos3.Z, 0f, 0f);
						FloatQuintet v3 = new FloatQuintet((float)(main_pos3.X + face.AxisV.X * width), (float)(main_pos3.Y + face.AxisV.Y * width), (float)(main_pos3.Z + face.AxisV.Z * width), 0f, 1f);
						FloatQuintet v2 = new FloatQuintet((float)(main_pos3.X + face.AxisV.X * width + face.AxisU.X * width), (float)(main_pos3.Y + face.AxisV.Y * width + face.AxisU.Y * width), (float)(main_pos3.Z + face.AxisV.Z * width + face.AxisU.Z * width), 1f, 1f);
						FloatQuintet v1 = new FloatQuintet((float)(main_pos3.X + face.AxisU.X * width), (float)(main_pos3.Y + face.AxisU.Y * width), (float)(main_pos3.Z + face.AxisU.Z * width), 1f, 0f);
						QuadVertices[0] = v4;
						QuadVertices[1] = v3;
						QuadVertices[2] = v2;
						QuadVertices[3] = v4;
						QuadVertices[4] = v2;
						QuadVertices[5] = v1;
						break;
				}
				
				// The quad is uploaded to gridBuffer and drawn as QuadVertices.Length / 3
				// triangles.
				gridBuffer.SetData<FloatQuintet>(0, QuadVertices, 0, QuadVertices.Length, 0);
				
				graphics.GraphicsDevice.SamplerStates[0] = SamplerState.AnisotropicWrap;
				// The texture depends on the mode and the width. A width other than 1, 2 or 4
				// leaves whatever texture was bound to slot 0 before.
				if (num == 6)
				{
					switch (width)
					{
						case 1:
							graphics.GraphicsDevice.Textures[0] = CursorTexture;
							break;
						case 2:
							graphics.GraphicsDevice.Textures[0] = PanelTexture;
							break;
						
						case 4:
							graphics.GraphicsDevice.Textures[0] = ButtonTexture;
							break;
					}
				}
				else if (num == 9)
				{
					graphics.GraphicsDevice.Textures[0] = CursorTexture;
				}
				else
				{
					switch (width)
					{
						case 1:
							graphics.GraphicsDevice.Textures[0] = CursorTexture;
							break;
						case 2:
							graphics.GraphicsDevice.Textures[0] = BorderTexture;
							break;
						case 4:
							graphics.GraphicsDevice.Textures[0] = IconTexture;
							break;
					}
				}
				
				graphics.GraphicsDevice.SetVertexBuffer(gridBuffer);
				dustEffect.CurrentTechnique.Passes[0].Apply();
				graphics.GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleList, 0, QuadVertices.Length / 3);
				// The vertex buffer is unbound so the second SetData on gridBuffer below does not
				// write to a buffer that is still bound.
				graphics.GraphicsDevice.SetVertexBuffer(null);
				
				// The marker is a one-unit quad whose corner is moved half a unit along the
				// layout's North and West from the nudged hit point.
				DoubleVector3 v3_4 = v3_3 + face.North.ToDoubleVector() * 0.5 + face.West.ToDoubleVector() * 0.5;
				
				// A second 0.01 nudge places the marker 0.02 off the surface, in front of the
				// outline quad.
				v3_4 += (dir_sign * 0.01f);
				
				v3_4.X = (v3_4.X - WorldDimensions.X * 32);
				v3_4.Y = (v3_4.Y - WorldDimensions.Y * 32);
				v3_4.Z = (v3_4.Z - WorldDimensions.Z * 32);
				v3_4.X = (v3_4.X - HalfExtent / 2);
				v3_4.Y = (v3_4.Y - HalfExtent / 2);
				v3_4.Z = (v3_4.Z - HalfExtent / 2);
				
				FloatQuintet v1t = new FloatQuintet((float)v3_4.X, (float)v3_4.Y, (float)v3_4.Z, 0f, 0f);
				FloatQuintet v2t = new FloatQuintet((float)(v3_4.X + face.AxisV.X), (float)(v3_4.Y + face.AxisV.Y), (float)(v3_4.Z + face.AxisV.Z), 0f, 1f);
				FloatQuintet v3t = new FloatQuintet((float)(v3_4.X + face.AxisV.X + face.AxisU.X), (float)(v3_4.Y + face.AxisV.Y + face.AxisU.Y), (float)(v3_4.Z + face.AxisV.Z + face.AxisU.Z), 1f, 1f);
				FloatQuintet v4t = new FloatQuintet((float)(v3_4.X + face.AxisU.X), (float)(v3_4.Y + face.AxisU.Y), (float)(v3_4.Z + face.AxisU.Z), 1f, 0f);
				
				QuadVertices[0] = v1t;
				QuadVertices[1] = v2t;
				QuadVertices[2] = v3t;
				QuadVertices[3] = v1t;
				QuadVertices[4] = v3t;
				QuadVertices[5] = v4t;
				
				gridBuffer.SetData<FloatQuintet>(0, QuadVertices, 0, QuadVertices.Length, 0);
				
				// The marker uses linear sampling and HudTexture, unlike the anisotropic sampling
				// of the outline.
				graphics.GraphicsDevice.SamplerStates[0] = SamplerState.LinearWrap;
				graphics.GraphicsDevice.Textures[0] = HudTexture;
				graphics.GraphicsDevice.SetVertexBuffer(gridBuffer);
				dustEffect.CurrentTechnique.Passes[0].Apply();
				graphics.GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleList, 0, QuadVertices.Length / 3);
				graphics.GraphicsDevice.SetVertexBuffer(null);
			}
		}
		catch (Exception ex)
		{
			// Errors are logged and swallowed, so a failing frame only loses its outline; device
			// states set before the failure stay in place.
			AppLog.AppendLine("В произошла неизвестая ошибка OnRender\r\n" + ex.ToString());
		}
	}

	/// <summary>
	/// Copies the shared colour fields into effect parameters by index, so each effect must declare
	/// its parameters in that order. Index 5 gets the caller's vector, and indices 6 and 12 are not
	/// touched here.
	/// </summary>
	public void ApplyEffectParameters(Effect fx, Vector4 color)
	{
		fx.Parameters[0].SetValue(baseColor);
		fx.Parameters[1].SetValue(shadowColor);
		fx.Parameters[2].SetValue(rimColor);
		fx.Parameters[3].SetValue(outlineColor);
		fx.Parameters[4].SetValue(glowColor);
		fx.Parameters[5].SetValue(color);
		fx.Parameters[7].SetValue(fogColor);
		fx.Parameters[8].SetValue(ambientColor);
		fx.Parameters[9].SetValue(skyColor);
		fx.Parameters[10].SetValue(highlightColor);
		fx.Parameters[11].SetValue(tintColor);
		fx.Parameters[13].SetValue(accentColor);
	}
	
	/// <summary>
	/// Rotates a unit vector by the time-of-day angle and uses its Y component (the sun height, -1
	/// to 1) to pick one of four bands: day, dawn, twilight or night. Within a band, the lighting
	/// values are blended by a 0-to-1 factor e. The bands meet with equal values: at Y = 0, both
	/// sides give sun_light_mul 0.3, day_light_mul 0 and the dawn fog colour. At Y = -0.5, both
	/// sides give 0.1, 0.5 and the star colour. So colours change smoothly through a day.
	/// </summary>
	private void UpdateLighting()
	{
		SingleVector3 v3n = SingleVector3.Left;
		v3n.RotateDegrees(0f, 0f, -(float)ElapsedSeconds);

		SingleVector3 unit_x = new SingleVector3(Palette.ShadowTone, Palette.GreyTone, Palette.LightGreyTone);
		SingleVector3 unit_y = new SingleVector3(Palette.OutlineWidth, Palette.OutlineSoftness, Palette.OutlineFade);
		SingleVector3 day_sun_color = new SingleVector3(Palette.HalfLevel, Palette.HighLevel, Palette.NearFull);
		
		SingleVector3 sun_color = new SingleVector3(0f);
		
		SingleVector3 day_fog_color = new SingleVector3(Palette.PaleLevel, Palette.SoftLevel, Palette.MidTone);
		SingleVector3 dawn_fog_color = new SingleVector3(Palette.BrightTone, Palette.DeepTone, Palette.DarkestTone);

		SingleVector3 star_color = day_sun_color * 0.3f;
		SingleVector3 blue_dawn_fog_color = day_sun_color * 0.1f;
		SingleVector3 night_color = new SingleVector3(Palette.Level70, Palette.Level60, Palette.Level30);
		
		float star_visibility = 0f;
		
		float sun_light_mul = 1f;
		float day_light_mul = 1f;
		
		// Above the horizon, star_visibility stays 0.
		if(v3n.Y >= 0f)
		{
			if(v3n.Y >= 0.5)
			{
				float e = (v3n.Y - 0.5f)*2f;
				sun_color = day_sun_color * (e) + day_fog_color * (1f-e);
			}
			else
			{
				// Example: Y = 0.25 gives e = 0.5, so sun_light_mul is 0.65, day_light_mul is 0.5,
				// and the sun colour is half day fog and half dawn fog.
				float e = (v3n.Y)*2f;
				sun_light_mul = 1f * e + 0.3f*(1f-e);
				day_light_mul = 1f * e + 0.0f*(1f-e);
				sun_color = day_fog_color * e + dawn_fog_color * (1f-e);
			}
		}
		else
		{
			// Below the horizon, the night colour base is replaced before it is scaled by
			// day_light_mul.
			night_color = new SingleVector3(Palette.OffsetX, Palette.OffsetY, Palette.OffsetZ);
			
			float e_v3n_z = -v3n.Y;
			
			if(e_v3n_z >= 0.5)
			{
				float e = (e_v3n_z-0.5f)*2f;
				day_light_mul = 1f * e + 0.5f*(1f-e);
				sun_light_mul = 0.03f * e + 0.1f*(1f-e);
				sun_color = blue_dawn_fog_color*e + star_color*(1f-e);
				star_visibility = 1f;
			}
			else
			{
				// Stars fade in linearly as the sun sinks from Y = 0 to Y = -0.5 and stay fully
				// visible below that.
				float e = e_v3n_z*2f;
				day_light_mul = 0.5f * e + 0.0f*(1f-e);
				sun_light_mul = 0.1f * e + 0.3f*(1f-e);
				sun_color = star_color*e + dawn_fog_color*(1f-e);
				star_visibility = e;
			}
		}
		
		// Two colour vectors are dimmed by the sun multiplier, and the night colour is dimmed by
		// the day multiplier.
		unit_x *= sun_light_mul;
		unit_y *= sun_light_mul;
		night_color *= day_light_mul;
		
		// These fields are read by ApplyEffectParameters. tintColor.Y carries star visibility,
		// while tintColor.X is written separately in Draw2.
		fogColor = new Vector4(sun_color.X, sun_color.Y, sun_color.Z, 1f);
		highlightColor = new Vector4(unit_x.X, unit_x.Y, unit_x.Z, 1f);
		skyColor = new Vector4(unit_y.X, unit_y.Y, unit_y.Z, 1f);
		ambientColor = new Vector4(night_color.X, night_color.Y, night_color.Z, 1f);
		tintColor.Y = star_visibility;
	}
	
	/// <summary>
	/// Sets the angle without wrapping, so a value of 360 or more stays as it is until the next
	/// AdvanceTimeOfDay brings it back below 360.
	/// </summary>
	public void SetTimeOfDay(double value)
	{
		lock(playersLock)
		{
			ElapsedSeconds = value;
		}
	}
	public void AdvanceTimeOfDay(double value)
	{
		lock(playersLock)
		{
			// The loop wraps steps of any size, for example 350 + 25 = 375 becomes 15. Only the
			// upper bound is wrapped.
			double new_ctr = ElapsedSeconds + value;
			while(new_ctr >= 360.0)
			{
				new_ctr -= 360.0;
			}
			ElapsedSeconds = new_ctr;
		}
	}
	
	/// <summary>
	/// Searches the 3x3x3 block neighbourhood around the light for occupied octants and keeps the
	/// one whose centre is nearest to the camera position, not to the light. On a tie, the first
	/// one found wins. A hit is written into the light's Mesh and Layer. On a miss, false is
	/// returned and both stay unchanged.
	/// </summary>
	private bool TryFindTargetFace(LightSource light)
	{
		BlockPosition abi = DoubleToVoxel(light.Position);
		
		EntityRecord bestRecord = null;
		
		BlockPosition active_block_q = default(BlockPosition);
		
		double dist_m = 0;
		
		byte d_octant = 0;
		
		for(int z = 0; z < 3; z++)
		{
			for(int y = 0; y < 3; y++)
			{
				for(int x = 0; x < 3; x++)
				{
					BlockPosition abj;
					
					// The outer loop variable z steps the X coordinate and the inner x steps Z;
					// all 27 cells are still visited.
					abj.X = abi.X-1+z;
					abj.Y = abi.Y-1+y;
					abj.Z = abi.Z-1+x;

					byte c;
					EntityRecord ws;
					
					ReadBlockState(abj, out c, out ws);

					if(ws != null && ws.Entries != null)
					{
						// Each block state has eight octant entries, and only the non-null ones
						// are candidates.
						for(byte oct_ctr = 0; oct_ctr < 8; oct_ctr++)
						{
							if(ws.Entries[oct_ctr] != null)
							{
								BlendLayout layout = FindBlock(c, oct_ctr);
								
								DoubleVector3 p1 = abj.ToVector() + layout.Center.ToDoubleVector();
								
								double dist_m2 = (cameraPosition - p1).Length();
	
								if(bestRecord == null || dist_m2 < dist_m)
								{
									bestRecord = ws;
									dist_m = dist_m2;
									d_octant = oct_ctr;
									active_block_q = abj;
								}
							}
						}
					}
				}
			}
		}
		
		if (bestRecord != null)
		{
			light.Mesh = active_block_q;
			light.Layer = d_octant;
			return true;
		}

		return false;
	}

	/// <summary>
	/// Writes the three axes as the matrix rows and leaves the translation row and the fourth
	/// column as identity.
	/// </summary>
	private void BuildBasisMatrix(out Matrix cp, SingleVector3 dirx, SingleVector3 diry, SingleVector3 dirz)
	{
		cp = Matrix.Identity;
		cp.M11 = dirx.X;
		cp.M12 = dirx.Y;
		cp.M13 = dirx.Z;
		cp.M21 = diry.X;
		cp.M22 = diry.Y;
		cp.M23 = diry.Z;
		cp.M31 = dirz.X;
		cp.M32 = dirz.Y;
		cp.M33 = dirz.Z;
	}

	/// <summary>
	/// Builds an orthonormal basis around diry, with x perpendicular to the world up vector and y
	/// perpendicular to both.
	/// </summary>
	private void BuildLookMatrix(out Matrix nf, SingleVector3 dirx, SingleVector3 diry)
	{
		SingleVector3 x = SingleVector3.Cross(SingleVector3.Up, diry);
		x.Normalize();
		SingleVector3 y = SingleVector3.Cross(diry, x);
		y.Normalize();
		this.BuildBasisMatrix(out nf, x, y, diry);
	}
	
	/// <summary>
	/// Moves each queued light at one unit per second towards the centre of its stored target
	/// octant, and re-targets it when the target is reached or gone. A light with no target falls
	/// one unit per second along Y.
	/// </summary>
	private void UpdateMovers(GameTime gameTime)
	{
		double smallest_coll_time;
		
		EntityRecord ws;
		byte block;
		BlendLayout layout;
		Matrix lookMatrix;
		
		foreach (LightSource poso in QueuedEffects)
		{
			// The distance resets to 0 each pass, so if the stored octant has disappeared, a light
			// that was enabled fails the distance test below and looks for a new target.
			smallest_coll_time = 0.0;

			ReadBlockState(poso.Mesh, out block, out ws);
	
			if (ws != null && ws.Entries != null && ws.Entries[poso.Layer] != null)
			{
				layout = FindBlock(block, poso.Layer);
				
				// The target point is recomputed every frame from the stored block and octant, so
				// it follows changes in layout.
				poso.Direction = poso.Mesh.ToVector() + layout.Center.ToDoubleVector();

				poso.DiffuseColor = (poso.Direction - poso.Position).ToSingleVector();

				smallest_coll_time = poso.DiffuseColor.Length();
				
				poso.DiffuseColor.Normalize();

				poso.IsEnabled = true;
			}
			
			if(poso.IsEnabled)
			{
				// If the remaining distance is less than one frame of movement at unit speed, the
				// light re-targets instead of overshooting. For example, 0.01 units left with a
				// 1/60 s frame means re-target.
				if(smallest_coll_time < gameTime.ElapsedGameTime.TotalSeconds)
				{
					poso.IsEnabled = TryFindTargetFace(poso);
				}
				else
				{
					poso.Position += poso.DiffuseColor.ToDoubleVector() * gameTime.ElapsedGameTime.TotalSeconds;
				}
			}
			else
			{
				poso.IsEnabled = TryFindTargetFace(poso);
			}
			
			if(poso.IsEnabled)
			{
				// Enabled lights are oriented along their unit travel direction.
				BuildLookMatrix(out lookMatrix, SingleVector3.Up, poso.DiffuseColor);
				
				poso.World = lookMatrix;
			}
			else
			{
				poso.Position.Y -= gameTime.ElapsedGameTime.TotalSeconds;
			}
		}
	}

	/// <summary>
	/// Floors the point to its voxel, reads the four block values for it, and reports whether
	/// IsFaceVisible accepts them. Any exception is logged, shown through SharedState, and treated
	/// as not blocked. Draw2 and UpdateNearbySounds both use this result to switch modes.
	/// </summary>
	private bool IsPositionBlocked(DoubleVector3 p)
	{
		try
		{
			BlockPosition gl;

			gl.X = (int)Math.Floor(p.X);
			gl.Y = (int)Math.Floor(p.Y);
			gl.Z = (int)Math.Floor(p.Z);
			
			byte block_1;
			byte block_2;
			byte block_3;
			byte block_4;
			
			ReadBlockQuad(gl, out block_1, out block_2, out block_3, out block_4);
			
			if (IsFaceVisible(block_1, block_2, block_3, block_4))
			{
				return true;
			}
		}
		catch (Exception ex)
		{
			AppLog.AppendLine("Исключение в функции CollisionCheck()\r\n" + ex.ToString());
			SharedState.SetLabel("Исключение в функции CollisionCheck()\r\n" + ex.ToString());
		}
		return false;
	}

	/// <summary>
	/// Packs the per-frame shader vector: -1 when on is true and 1 otherwise, the Y of the
	/// normalized (0, HalfUnit, 0) position, the total game seconds, and the tile texture scale.
	/// </summary>
	public Vector4 ComputeShaderParams(GameTime gameTime, bool on)
	{
		SingleVector3 v3n_time = new SingleVector3(0f, TileTable.HalfUnit, 0f);
		
		v3n_time = this.NormalizeFloatPosition(v3n_time);
		
		int on_val = 1;
		
		if(on==true)
		{
			on_val = -1;
		}
		
		Vector4 ret_v4 = new Vector4(on_val, v3n_time.Y, (float)gameTime.TotalGameTime.TotalSeconds, TileTable.TextureScale);

		return ret_v4;
	}

	/// <summary>
	/// Runs one frame: simulation and audio updates first, then the colour fields, then the effect
	/// parameters, then drawing. Each pass re-sets the device state it needs, because the previous
	/// draws leave their own states bound.
	/// </summary>
	public void Draw2(GameTime gameTime)
	{
		try
		{
			int phase_d = 0;
			int phase_e = 0;
			int phase_b = 0;
			int phase_c = 0;
			int phase = 0;

			timeScale += gameTime.ElapsedGameTime.TotalSeconds;

			// One full 360-degree cycle takes dayLength seconds of game time. For example, with
			// dayLength 600, a 1/60 s frame adds 0.01 degrees.
			AdvanceTimeOfDay(gameTime.ElapsedGameTime.TotalSeconds / dayLength * 360.0);
			
			RefreshNeighbourChunks();
			UpdatePlayer(gameTime);
			UpdateMovers(gameTime);
			PlayNextTrack();
			UpdateNearbySounds();
			FlushPendingSounds();
			UpdateSideFaces();

			// The target point lies 250 units ahead of the camera along the forward vector.
			targetPosition = cameraPosition + forward * 250.0;

			RefreshCells();
			CollectVisibleChunks();
			ApplyTimeBlend();
			
			DoubleVector3 rv01 = NormalizeDoublePosition(cameraPosition);
			
			baseColor = rv01.ToVector4();
			
			shadowColor = new Vector4(yawSin, yawCos, contrast, contrastScale);
			rimColor = new Vector4(pitchSin, pitchCos, blurStrength, bloomStrength);
			outlineColor = new Vector4(0f, 0f, 0f, 0f);

			glowColor = camera.ToVector4();
			accentColor = GetSunDirection().ToVector4();
			
			// UpdateLighting must follow the field writes above and precede the effect loop,
			// because it sets fogColor, highlightColor, skyColor, ambientColor and tintColor.Y.
			UpdateLighting();
			
			// For example, a ChunkSpan of 8 gives 8 * 32 / 2 = 128.
			tintColor.X = ChunkSpan * 32 / 2f;
			
			Vector4 skydata = ComputeShaderParams(gameTime, false);

			ApplyEffectParameters(blockEffect, skydata);
			ApplyEffectParameters(blockEffectAlt, skydata);
			ApplyEffectParameters(fogEffect, skydata);
			ApplyEffectParameters(fadeEffect, skydata);
			ApplyEffectParameters(additiveEffect, skydata);
			ApplyEffectParameters(lightEffect, skydata);
			ApplyEffectParameters(cloudEffect, skydata);
			ApplyEffectParameters(particleEffect, skydata);
			ApplyEffectParameters(bloomEffect, skydata);
			ApplyEffectParameters(tintEffect, skydata);
			ApplyEffectParameters(distortEffect, skydata);
			ApplyEffectParameters(skyEffect, skydata);
			ApplyEffectParameters(overlayEffect, skydata);
			ApplyEffectParameters(grainEffect, skydata);
			ApplyEffectParameters(vignetteEffect, skydata);
			ApplyEffectParameters(WaterEffect, skydata);
			ApplyEffectParameters(PropEffect, skydata);
			ApplyEffectParameters(ShadowEffect, skydata);
			ApplyEffectParameters(OverlayEffect, skydata);
			ApplyEffectParameters(FogEffect, skydata);
			ApplyEffectParameters(SkyDomeEffect, skydata);
			ApplyEffectParameters(ObjectEffect, skydata);
			ApplyEffectParameters(TerrainEffect, skydata);
			ApplyEffectParameters(dustEffect, skydata);
			ApplyEffectParameters(Shader, skydata);
			ApplyEffectParameters(detailEffect, skydata);
			ApplyEffectParameters(OverlayEffect2, skydata);
			
			// Only sceneEffect receives the vector with the flag set to -1; every other effect
			// gets +1.
			skydata = ComputeShaderParams(gameTime, true);
			
			ApplyEffectParameters(sceneEffect, skydata);
			
			GraphicsDevice.DepthStencilState = DepthStencilState.Default;
			// When the camera cell is blocked, the full scene is skipped and only the overlay and
			// sky dome are drawn on a transparent clear.
			showDebug = IsPositionBlocked(cameraPosition);
			if (showDebug == false)
			{
				DrawScene(gameTime, ref phase, ref phase_b, ref phase_c);
				
				// The clear comes after DrawScene and before every later pass in this branch.
				GraphicsDevice.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, new Color(0, 0, 0, 255), 1f, 0);
				GraphicsDevice.RasterizerState = RenderStates.GetRasterizerState();

				DrawSky(gameTime, false);
				
				if (flagEight == true)
				{
					GraphicsDevice.DepthStencilState = DepthStencilState.Default;
					GraphicsDevice.RasterizerState = RenderStates.GetRasterizerState();
					DrawBlocksByShader(gameTime, ref phase, ref phase_d, ref phase_e);
				}
				GraphicsDevice.RasterizerState = RenderStates.GetRasterizerState();

				GraphicsDevice.DepthStencilState = DepthStencilState.Default;
				GraphicsDevice.SamplerStates[0] = SamplerState.PointWrap;
				GraphicsDevice.Textures[0] = tileTexture;
				
				GraphicsDevice.SamplerStates[1] = SamplerState.PointWrap;
				GraphicsDevice.Textures[1] = OverlayTexture;
				
				GraphicsDevice.SamplerStates[2] = SamplerState.PointClamp;
				GraphicsDevice.Textures[2] = skyboxTexture;
				
				GraphicsDevice.BlendState = BlendState.AlphaBlend;
				
				DrawEffectPass(gameTime, skyEffect, "LightPass1", 3, false);
				
				if (flagFive == true)
				{
					GraphicsDevice.RasterizerState = RenderStates.GetRasterizerState();
					GraphicsDevice.DepthStencilState = DepthStencilState.Default;
					GraphicsDevice.SamplerStates[0] = SamplerState.PointWrap;
					GraphicsDevice.Textures[0] = tileTexture;
					
					GraphicsDevice.SamplerStates[1] = SamplerState.PointWrap;
					GraphicsDevice.Textures[1] = OverlayTexture;
					
					GraphicsDevice.SamplerStates[2] = SamplerState.PointClamp;
					GraphicsDevice.Textures[2] = skyboxTexture;
					
					GraphicsDevice.BlendState = BlendState.AlphaBlend;
					
					DrawEffectPass(gameTime, cloudEffect, "LightPass1", 2, false);
				}
				
				GraphicsDevice.SamplerStates[0] = SamplerState.PointWrap;
				GraphicsDevice.Textures[0] = gridTexture;
				
				GraphicsDevice.SamplerStates[1] = SamplerState.PointWrap;
				GraphicsDevice.Textures[1] = OverlayTexture;
				
				GraphicsDevice.SamplerStates[2] = SamplerState.PointClamp;
				GraphicsDevice.Textures[2] = skyboxTexture;
				
				graphics.GraphicsDevice.BlendState = BlendState.Opaque;

				DrawEffectPass(gameTime, fogEffect, "LightPass1", 5, false);
				
				if (autoSave == true)
				{
					GraphicsDevice.DepthStencilState = DepthStencilState.Default;

					GraphicsDevice.RasterizerState = RenderStates.NoCullRasterizer;
					GraphicsDevice.BlendState = BlendState.AlphaBlend;

					GraphicsDevice.Textures[0] = glowTexture;
					GraphicsDevice.SamplerStates[0] = SamplerState.LinearWrap;

					DrawEffectPass(gameTime, fadeEffect, "LightPass1", 4, false);
				}

				GraphicsDevice.DepthStencilState = DepthStencilState.Default;
				
				GraphicsDevice.SamplerStates[0] = SamplerState.PointWrap;
				
				GraphicsDevice.BlendState = BlendState.Additive;

				GraphicsDevice.Textures[0] = lightTexture;

				DrawEffectPass(gameTime, additiveEffect, "LightPass1", 1, false);

				// DepthRead lets the light pass test against the depth already drawn without
				// writing depth.
				GraphicsDevice.DepthStencilState = DepthStencilState.DepthRead;
				GraphicsDevice.BlendState = BlendState.Additive;

				GraphicsDevice.Textures[0] = lightTexture;
				GraphicsDevice.SamplerStates[0] = SamplerState.LinearWrap;
				
				GraphicsDevice.Textures[1] = lightTexture;
				GraphicsDevice.SamplerStates[1] = SamplerState.LinearWrap;
				
				GraphicsDevice.Textures[2] = cloudTextureB;
				GraphicsDevice.SamplerStates[2] = SamplerState.LinearWrap;

				DrawEffectPass(gameTime, lightEffect, "LightPass1", 0, false);

				if (CurrentMode == 0)
				{
					DrawSelectedView(gameTime);
				}

				if (flagSeven == true)
				{
					graphics.GraphicsDevice.DepthStencilState = DepthStencilState.DepthRead;
					GraphicsDevice.RasterizerState = RenderStates.GetRasterizerState();
					graphics.GraphicsDevice.BlendState = RenderStates.PremultipliedBlend;
					GraphicsDevice.Textures[1] = OverlayTexture;
					GraphicsDevice.SamplerStates[1] = SamplerState.PointWrap;
					DrawEffectPass(gameTime, distortEffect, "LightPass1", 6, false);
				}

				GraphicsDevice.RasterizerState = RenderStates.GetRasterizerState();

				if (flagFour == true)
				{
					DrawTerrain(gameTime);
					AdjustLightVector(gameTime);
					DrawBackLayer(gameTime);
					DrawFoliage(gameTime);
					DrawWater(gameTime);
					DrawShadows(gameTime);
					DrawProps(gameTime);
				}

				if (flagSeven == true)
				{
					graphics.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
					GraphicsDevice.RasterizerState = RenderStates.GetRasterizerState();
					graphics.GraphicsDevice.BlendState = RenderStates.NoColorWriteBlend;
					DrawEffectPass(gameTime, tintEffect, "LightPass1", 6, false);
					GraphicsDevice.BlendState = BlendState.AlphaBlend;
					GraphicsDevice.Textures[0] = skyboxTexture;
					GraphicsDevice.Textures[1] = OverlayTexture;
					GraphicsDevice.SamplerStates[1] = SamplerState.PointWrap;
					GraphicsDevice.Textures[2] = tileTexture;
					GraphicsDevice.SamplerStates[2] = SamplerState.PointWrap;
					DrawEffectPass(gameTime, particleEffect, "LightPass1", 6, false);
					graphics.GraphicsDevice.BlendState = RenderStates.DisabledBlend;
					DrawEffectPass(gameTime, bloomEffect, "LightPass1", 6, false);
				}

				GraphicsDevice.DepthStencilState = DepthStencilState.Default;
				GraphicsDevice.RasterizerState = RenderStates.NoCullRasterizer;
				GraphicsDevice.BlendState = BlendState.Additive;
				GraphicsDevice.SamplerStates[0] = SamplerState.PointWrap;
				GraphicsDevice.Textures[0] = lightTexture;
				DrawEffectPass(gameTime, additiveEffect, StringTable.Get(328274791), 1, false);
			}
			else
			{
				GraphicsDevice.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, new Color(0, 0, 0, 0), 1f, 0);
					
				GraphicsDevice.DepthStencilState = DepthStencilState.Default;

				DrawOverlay(gameTime, ref phase, ref phase_d, ref phase_e);
				DrawSkyDome(gameTime);
			}
			
			// Counts frames against wall-clock time; once at least a second has passed, the count
			// goes to SetTargetFps and starts again.
			maxFps++;
			
			if ((DateTime.Now - startTime).TotalMilliseconds >= 1000.0)
			{
				SetTargetFps(maxFps);

				startTime = DateTime.Now;

				maxFps = 0;
			}

			SharedState.SetPhase(phase);
		}
		catch (Exception ex)
		{
			AppLog.AppendLine("Неизвестная ошибка в обработчике событий OnRender\r\n" + ex.ToString());
			SharedState.SetLabel("Неизвестная ошибка в обработчике событий OnRender\r\n" + ex.ToString());
			// Unlike DrawSelectionOutline, this handler passes the exception on after logging it.
			throw ex;
		}
	}
	
	/// <summary>
	/// PendingState is the index of the current playlist track, and a value of -2 or less turns
	/// music off. When playback has stopped, the index moves on and wraps to 0. A start value of -1
	/// therefore plays the first track. Exceptions are ignored, so with an empty playlist the
	/// failing Play call is simply tried again next frame.
	/// </summary>
	private void PlayNextTrack()
	{
		try
		{
			if (PendingState > -2 && mediaState == MediaState.Stopped)
			{
				PendingState++;
				if (PendingState >= playlist.Count)
				{
					PendingState = 0;
				}
				MediaPlayer.Volume = 0.5f;
				MediaPlayer.Play(playlist[PendingState]);
			}
		}
		catch (Exception)
		{
		}
	}

	private void UpdateAmbientLoop(ref SoundEffect sound, ref SoundEffectInstance instance, double minDist)
	{
		// The volume falls off quadratically and reaches zero at 48 units. For example, a distance
		// of 24 gives (1 - 0.5)^2 = 0.25. Beyond 48 units the loop keeps playing at volume 0.
		double change_me = ((minDist) / 48.0);
		if (change_me > 1.0)
		{
			change_me = 1.0;
		}
		change_me = 1.0 - change_me;
		change_me = change_me*change_me;
		// The instance is created on first use and stored through ref into the caller's field.
		if (instance == null)
		{
			instance = sound.CreateInstance();
		}
		if (instance.State != SoundState.Playing)
		{
			instance.Play();
		}
		instance.Volume = (float)change_me;
	}
	
	/// <summary>
	/// Scans the 27 chunks around the camera's chunk for the nearest chunk that needs a rebuild and
	/// the nearest loaded chunk. Distance is measured to each chunk's origin plus 16 on every axis.
	/// Those two distances drive the ambient and wind loops, and a blocked camera swaps both for
	/// the engine loop.
	/// </summary>
	private void UpdateNearbySounds()
	{
		bool toMod = false;
		bool toNotMod = false;
		double last_two = 0.0;
		double last_two_N = 0.0;

		BlockPosition b3 = DoubleToVoxel(cameraPosition);
		
		ChunkCoord cameraChunk = VoxelToChunk(b3);
		
		for (int z = 0; z < 3; z++)
		{
			for (int y = 0; y < 3; y++)
			{
				for (int x = 0; x < 3; x++)
				{
					ChunkCoord b4;
					b4.X = cameraChunk.X + z - 1;
					b4.Y = cameraChunk.Y + y - 1;
					b4.Z = cameraChunk.Z + x - 1;
					ChunkColumn column = GetChunkAt(b4);

					if(column != null)
					{
						if (column.NeedsRebuild == true)
						{
							BlockPosition l_cpos = ChunkToVoxelOrigin(column.ChunkKey);
							
							DoubleVector3 chunkCenter = l_cpos.ToVector() + 16.0;
							
							DoubleVector3 n_v3 = cameraPosition - chunkCenter;

							double l_dist2 = n_v3.Length();
							
							// The first match sets the minimum; later matches replace it only when
							// they are closer.
							if (toMod == false || l_dist2 < last_two)
							{
								toMod = true;
								last_two = l_dist2;
							}
						}
						if (column.IsLoaded == true)
						{
							DoubleVector3 chunkCenter = ChunkToVoxelOrigin(column.ChunkKey).ToVector() + 16.0;
							
							double l_dist2 = (cameraPosition - chunkCenter).Length();
							
							if(toNotMod == false || l_dist2 < last_two_N)
							{
								toNotMod = true;
								last_two_N = l_dist2;
							}
						}
					}
				}
			}
		}

		bool flag = IsPositionBlocked(cameraPosition);
		
		// While blocked, only the ambient loop is stopped; the wind loop keeps its last volume.
		if (flag == true)
		{
			if (ambientSoundInstance != null)
				ambientSoundInstance.Stop();

			if (engineSoundInstance == null)
				engineSoundInstance = engineSound.CreateInstance();

			if(engineSoundInstance.State != SoundState.Playing)
				engineSoundInstance.Play();
			return;
		}
		else
		{
			if(engineSoundInstance != null)
				engineSoundInstance.Stop();

			if (toMod == true)
			{
				// The ambient loop's volume follows the nearest chunk that needs a rebuild.
				UpdateAmbientLoop(ref ambientSound, ref ambientSoundInstance, last_two);
			}
			else
			{
				if (ambientSoundInstance != null)
					ambientSoundInstance.Stop();
			}
			if (toNotMod == true)
			{
				// The wind loop's volume follows the nearest loaded chunk, and it is stopped when
				// none is in range.
				UpdateAmbientLoop(ref windSound, ref windSoundInstance, last_two_N);
				return;
			}
			
			if(windSoundInstance != null)
				windSoundInstance.Stop();
		}
	}
}
