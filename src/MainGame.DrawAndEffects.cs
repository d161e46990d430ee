/*
 * Draws each frame according to a numbered GameState, and holds the helpers those states use for
 * loading meters, eased transitions, 3D effects and HUD layout. Draw moves the game through the
 * states. State 0 fills a meter by FillRatioA, then goes to state 1 or 3. States 3 and 5 slide a
 * meter while FillRatioB or FillRatioC fills, then go to state 2. State 2 renders the full scene,
 * overlays and a fading meter on top. Every state change happens under stateLock and records
 * StateStartTime, which the ease and fade helpers measure from. Any exception thrown while drawing
 * is written to AppLog and stored as the SharedState label, which the debug overlay prints.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

#pragma warning disable 168
#pragma warning disable 414
#pragma warning disable 169
#pragma warning disable 219

public sealed partial class MainGame : Microsoft.Xna.Framework.Game {

	/// <summary>
	/// SplitAngle splits ElapsedSeconds into three outputs. Cells whose Index is below the first
	/// output get depth 1, and every other cell gets the third output. For example, with a
	/// threshold of 3, cells with Index 0 to 2 get 1 and the cell with Index 3 gets the fractional
	/// depth.
	/// </summary>
	private void ApplyTimeBlend() {
		int threshold, minutes;
		float depth;
		SplitAngle(ElapsedSeconds, out threshold, out minutes, out depth);
		for (int i = 0; i < CellCount; i++) {
			if (threshold > Cells[i].Index) {
				Cells[i].Depth = 1f;
			}
			else {
				Cells[i].Depth = depth;
			}
		}
	}

	/// <summary>
	/// Draws debug text in opaque white.
	/// </summary>
	private void DrawTextLine(int x, int y, string text) {
		DrawSmallText(x, y, text, new Color(255, 255, 255));
	}

	// Used to render text to screen for debugging
	private void DrawDebugOverlay() {
		// The empty catch means a failing read stops the remaining lines without ending the frame,
		// and lines already drawn stay on screen.
		try {
			// Each line sits 16 pixels below the previous one, and oy tracks the running offset.
			int spacing = 16;
			int oy = 0;
			// This one table format is shared by most of the numeric readouts below.
			string fmt = StringTable.Get(328279060);

			DrawTextLine(0, oy, GetTargetFps().ToString() + StringTable.Get(328274694) + ShowFps.ToString()
				+ StringTable.Get(328274705) + ShowTiming.ToString()
				+ StringTable.Get(328274751) + ShowSpriteStats.ToString()
				+ StringTable.Get(328279941));
			oy += spacing;

			DrawTextLine(0, oy, StringTable.Get(328274630) + SharedState.ReadTotalR().ToString(fmt)
				+ StringTable.Get(328274649) + SharedState.ReadTotalW().ToString(fmt)
				+ StringTable.Get(328274670) + SharedState.ReadTotalY().ToString(fmt)
				+ StringTable.Get(328274659) + SharedState.ReadTotalT().ToString(fmt)
				+ StringTable.Get(328274673) + SharedState.ReadTotalQ().ToString(fmt)
				+ StringTable.Get(328274567) + SharedState.ReadTotalP().ToString(fmt)
				+ StringTable.Get(328274580) + SharedState.ReadTotalS().ToString(fmt)
				+ StringTable.Get(328274601) + SharedState.ReadTotalU().ToString(fmt)
				+ StringTable.Get(328274622) + SharedState.ReadTotalV().ToString(fmt));
			oy += spacing;

			DrawTextLine(0, oy, StringTable.Get(328271317) + SharedState.PendingCount.ToString()
				+ StringTable.Get(328274673) + SharedState.FrameCount.ToString());
			oy += spacing;

			DrawTextLine(0, oy, StringTable.Get(328274611) + SharedState.ReadLatestG().ToString(fmt)
				+ StringTable.Get(328274502) + SharedState.ReadLatestE().ToString(fmt)
				+ StringTable.Get(328274516) + SharedState.ReadLatestC().ToString(fmt));
			oy += spacing;

			DrawTextLine(0, oy, StringTable.Get(328274538) + SharedState.ReadTotalG().ToString(fmt)
				+ StringTable.Get(328274502) + SharedState.ReadTotalE().ToString(fmt)
				+ StringTable.Get(328274516) + SharedState.ReadTotalC().ToString(fmt));
			oy += spacing;

			DrawTextLine(0, oy, StringTable.Get(328274553) + SharedState.GetScale().ToString(fmt));
			oy += spacing;

			DrawTextLine(0, oy, StringTable.Get(328274445) + PlayerData.ToString()
				+ StringTable.Get(328274433) + SelectedTarget.ToString()
				+ StringTable.Get(328274454) + CameraCell.ToString());
			oy += spacing;

			// This line is written only when a chunk column exists at SelectedTarget, so when
			// there is none every later line moves up by 16 pixels.
			ChunkColumn column = GetChunkAt(SelectedTarget);
			if (column != null) {
				DrawTextLine(0, oy, StringTable.Get(328274468) + column.IsVisible.ToString()
					+ StringTable.Get(328274491) + column.ChangeCount.ToString()
					+ StringTable.Get(328274377) + column.LastIndex.ToString()
					+ StringTable.Get(328274399) + column.Version.ToString());
				oy += spacing;
			}

			CellGrid grid = GetTile(SelectedTarget);
			if (grid != null) {
				// Density is sampled at the player's position, but height and humidity come from
				// the cell at CameraCell inside the tile at SelectedTarget.
				float density = SampleDensity(PlayerData.X, PlayerData.Y, PlayerData.Z);
				DrawTextLine(0, oy, StringTable.Get(328274413) + grid.CellAt(CameraCell.X, CameraCell.Z).groundHeight.ToString(StringTable.Get(328274428))
					+ StringTable.Get(328274421) + grid.CellAt(CameraCell.X, CameraCell.Z).humidity.ToString(StringTable.Get(328274428))
					+ StringTable.Get(328274313) + density.ToString(StringTable.Get(328284843)));
				oy += spacing;
			}

			DrawTextLine(0, oy, StringTable.Get(328274335) + FrameTicks.ToString());
			oy += spacing;

			int hours, minutes;
			float fraction;
			// This is the same split that ApplyTimeBlend uses, so these numbers show what
			// currently drives the cell depths.
			SplitAngle(ElapsedSeconds, out hours, out minutes, out fraction);
			DrawTextLine(0, oy, StringTable.Get(328274350) + ElapsedSeconds.ToString(fmt)
				+ StringTable.Get(328274365) + hours.ToString()
				+ StringTable.Get(328274354) + minutes.ToString()
				+ StringTable.Get(328274247) + fraction.ToString(StringTable.Get(328284843)));
			oy += spacing;

			DrawTextLine(0, oy, StringTable.Get(328274260) + SharedState.GetMode().ToString());
			oy += spacing;

			DrawTextLine(0, oy, StringTable.Get(328274276) + Registry.Resolvers.GetSummary()
				+ StringTable.Get(328274294) + Registry.Exporters.GetSummary()
				+ StringTable.Get(328274180) + Registry.Parsers.GetSummary()
				+ StringTable.Get(328274200) + Registry.Items.GetSummary());
			oy += spacing;

			DrawTextLine(0, oy, StringTable.Get(328274222) + Registry.Validators.GetSummary()
				+ StringTable.Get(328274233) + Registry.Importers.GetSummary());
			oy += spacing;

			DrawTextLine(0, oy, StringTable.Get(328274126) + GameServices.BufferPool.GetSummary());
			oy += spacing;

			DrawTextLine(0, oy, StringTable.Get(328274141) + SharedState.CountD.ToString());
			oy += spacing;

			DrawTextLine(0, oy, StringTable.Get(328274129) + SharedState.CountI.ToString()
				+ StringTable.Get(328279050) + SharedState.CountL.ToString()
				+ StringTable.Get(328274149) + SharedState.CountH.ToString()
				+ StringTable.Get(328279050) + SharedState.CountK.ToString()
				+ StringTable.Get(328274171) + SharedState.CountJ.ToString()
				+ StringTable.Get(328279050) + SharedState.CountM.ToString()
				+ StringTable.Get(328279948));
			oy += spacing;

			// Draw's catch block sets this label, so the text of the last caught exception appears
			// at the bottom of the overlay.
			if (SharedState.GetLabel().Length > 0) {
				DrawTextLine(0, oy, SharedState.GetLabel());
			}
		}
		catch (Exception) {
		}
	}

	/// <summary>
	/// 48 bars of 16 pixels each make the meter 768 pixels wide.
	/// </summary>
	int BarCount() {
		return 48;
	}
	/// <summary>
	/// 5 rows of 16 pixels give an 80-pixel meter, which matches the 80-pixel bar slices in
	/// BarTexture.
	/// </summary>
	int RowCount() {
		return 5;
	}
	int GetBarTop() {
		// Centres the meter vertically, then raises it by 64. With a 720-pixel screen, (720 - 80)
		// / 2 - 64 = 256.
		return (screenHeight - RowCount() * 16) / 2 - 64;
	}
	int GetBarLeft() {
		// With a 1280-pixel screen, (1280 - 768) / 2 = 256.
		return (screenWidth - BarCount() * 16) / 2;
	}

	void DrawMeterBars() {
		GraphicsDevice.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.Black, 1f, 0);

		spriteBatch.Begin();

		Color a = new Color(128, 128, 123);
		Color b = new Color(223, 214, 74);

		int x = GetBarLeft();
		int y = (screenHeight - RowCount() * 16) / 2;

		for (int c = 0; c < BarCount(); c++) {
			Color color = a;
			// Bar c is lit while c / 48 is below the fill. A fill of 0.5 lights bars 0 to 23,
			// because 24 / 48 is not below 0.5.
			if ((float)c / (float)BarCount() < FillRatioA) {
				color = b;
			}

			// Source column c * 16 selects this bar's own 80-pixel slice of BarTexture.
			spriteBatch.Draw(
				BarTexture,
				new Rectangle(x, y, 16, 80),
				new Rectangle(c * 16, 0, 16, 80),
				color);

			// Adds a 16-pixel strip from texture row 112 directly under the bar, at y + 80.
			spriteBatch.Draw(
				BarTexture,
				new Rectangle(x, y + 16 * 5, 16, 16),
				new Rectangle(c * 16, 80 + 32, 16, 16),
				color);
			x += 16;
		}

		spriteBatch.End();
	}

	/// <summary>
	/// Applies a cubic ease-out over one second from StateStartTime: 1 - (1 - t)^3. At t = 0.5 this
	/// gives 0.875. The time is clamped only from above, at 1.
	/// </summary>
	float GetEaseOutProgress(GameTime gameTime) {
		float alpha = (float)((gameTime.TotalGameTime.TotalSeconds - StateStartTime) / 1d);
		if (alpha > 1f) alpha = 1f;
		alpha = 1f - alpha;
		alpha = alpha * alpha * alpha;
		alpha = 1f - alpha;
		return alpha;
	}

	/// <summary>
	/// Clamps minx - x to between 0 and 1 and returns 1 - t^3. When x equals minx the result is 1,
	/// and when x is a second or more before minx it is 0.
	/// </summary>
	float GetEaseProgress(double x, double minx) {
		float alpha = (float)((minx - x) / 1d);
		if (alpha > 1f) alpha = 1f;
		if (alpha < 0f) alpha = 0f;
		alpha = alpha * alpha * alpha;
		alpha = 1f - alpha;
		return alpha;
	}

	/// <summary>
	/// Returns 1 - t^3. It starts at 1 when the state begins and reaches 0 one second later, and at
	/// t = 0.5 it is 0.875.
	/// </summary>
	float GetFadeProgress(GameTime gameTime) {
		float alpha = (float)((gameTime.TotalGameTime.TotalSeconds - StateStartTime) / 1d);
		if (alpha > 1f) alpha = 1f;
		alpha = alpha * alpha * alpha;
		alpha = 1f - alpha;
		return alpha;
	}

	/// <summary>
	/// Draws without calling Begin or End, so the caller must already have the sprite batch open.
	/// </summary>
	void DrawMeterWithShadow(GameTime gameTime) {
		Color a = new Color(128, 128, 123);
		Color b = new Color(223, 214, 74);

		int centre = (screenHeight - RowCount() * 16) / 2;
		int x = GetBarLeft();
		int top = GetBarTop();
		float alpha = GetEaseOutProgress(gameTime);
		// The meter slides from the centred position up to GetBarTop. On a 720-pixel screen,
		// centre 320, top 256 and alpha 0.875 give y = 264.
		float y = centre + (top - centre) * alpha;

		// shadow
		for (int c = 0; c < BarCount(); c++) {
			// The shadow is offset by one pixel right and down at 40% black, and is drawn first so
			// the coloured bars cover it.
			Vector2 loc = new Vector2(x + 1, y + 1f);

			spriteBatch.Draw(
				BarTexture,
				loc,
				new Rectangle(c * 16, 0, 16, 80),
				Color.Black * 0.4f);

			x += 16;
		}

		// Resets x so the second pass starts again at the left edge.
		x = GetBarLeft();
		for (int c = 0; c < BarCount(); c++) {
			Color color = a;
			if ((float)c / (float)BarCount() < FillRatioA) {
				color = b;
			}

			Vector2 loc = new Vector2(x, y);

			spriteBatch.Draw(
				BarTexture,
				loc,
				new Rectangle(c * 16, 0, 16, 80),
				color);

			x += 16;
		}
	}

	/// <summary>
	/// A 10×10 texel patch is stretched over the whole screen as black at the fade alpha. The meter
	/// lit by FillRatioB is faded by the same alpha, so it and the black cover disappear together
	/// one second after StateStartTime.
	/// </summary>
	void DrawFadeOverlay(GameTime gameTime) {
		float alpha = GetFadeProgress(gameTime);
		spriteBatch.Begin();
		spriteBatch.Draw(
			BarTexture,
			new Rectangle(0, 0, screenWidth, screenHeight),
			new Rectangle(1, 65, 10, 10),
			Color.Black * alpha);

		Color a = new Color(118, 118, 115);
		Color b = new Color(223, 214, 74);

		int y = (screenHeight - 80) / 2;
		int x = (screenWidth - BarCount() * 16) / 2;

		for (int c = 0; c < BarCount(); c++) {
			Color color = a;
			if ((float)c / (float)BarCount() < FillRatioB) {
				color = b;
			}

			Vector2 loc = new Vector2(x, y);

			spriteBatch.Draw(
				BarTexture,
				loc,
				new Rectangle(c * 16, 0, 16, 80),
				color * alpha);

			x += 16;
		}

		spriteBatch.End();
	}

	/// <summary>
	/// This is the reverse slide of DrawMeterWithShadow. It moves from GetBarTop down to the
	/// centred y as the ease runs; on a 720-pixel screen, alpha 0.875 gives 256 + 64 × 0.875 = 312.
	/// </summary>
	private void DrawMeterAnimated(GameTime time, float fill) {
		GraphicsDevice.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.Black, 1f, 0);

		spriteBatch.Begin();

		Color a = new Color(118, 118, 115);
		Color b = new Color(223, 214, 74);

		float alpha = GetEaseOutProgress(time);
		int y = (screenHeight - 80) / 2;
		int y0 = GetBarTop();
		float y1 = y0 + (y - y0) * alpha;
		int x = (screenWidth - BarCount() * 16) / 2;

		for (int c = 0; c < BarCount(); c++) {
			Color color = a;
			if ((float)c / (float)BarCount() < fill) {
				color = b;
			}

			spriteBatch.Draw(
				BarTexture,
				new Vector2(x, y1),
				new Rectangle(c * 16, 0, 16, 80),
				color);

			x += 16;
		}

		spriteBatch.End();
	}

	void CheckEscapeKey(GameTime gameTime) {
		// Compares against PreviousKeyboard so the mode is set only on the frame the key goes
		// down, not again while it is held.
		if (Keyboard.GetState().IsKeyDown(Keys.Escape) && !PreviousKeyboard.IsKeyDown(Keys.Escape)) {
			CurrentMode = 5;
		}
	}

	void StopAudio() {
		MediaPlayer.Stop();
		// Sets PendingState to -2 after stopping the media, and stops the alarm sound only when
		// one exists.
		PendingState = -2;
		if (AlarmSound != null) {
			AlarmSound.Stop();
		}
	}

	protected override void Draw(GameTime time) {
		try {
			MouseState mouse = Mouse.GetState();

			// Each case both draws its state and may switch to the next one, so a change takes
			// effect from the following frame.
			switch (GameState) {
				case 0:
					DrawMeterBars();
					// Once the meter is full, the lock chooses the next state. An active window
					// that is not closing goes to state 3 with the second meter reset to 0.
					// Otherwise the game goes to state 1, stamping the start time so the meter
					// slide begins now.
					if (FillRatioA >= 1f) {
						lock (stateLock) {
							if (IsActive && !IsClosing) {
								GameState = 3;
								FillRatioB = 0f;
							}
							else {
								GameState = 1;
								StateStartTime = (float)time.TotalGameTime.TotalSeconds;
								ShowOptions();
							}
						}
					}
					break;
				case 1:
					// When UpdateCurrentScreen returns false, nothing is drawn for this state on
					// this frame.
					if (UpdateCurrentScreen(mouse, time)) {
						CheckEscapeKey(time);

						GraphicsDevice.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.Black, 1f, 0);
						// Immediate mode with the scissor rasterizer lets the panel drawn next
						// clip its content.
						RasterizerState rs = RenderStates.ScissorOnlyRasterizer;
						spriteBatch.Begin(SpriteSortMode.Immediate, null, null, null, rs);
						DrawMeterWithShadow(time);

						DrawActivePanel(time);
						spriteBatch.End();
					}
					break;
				case 3:
					DrawMeterAnimated(time, FillRatioB);
					// Both loading states end in state 2 and stamp StateStartTime, so
					// DrawFadeOverlay starts from full black.
					if (FillRatioB >= 1f) {
						lock (stateLock) {
							StateStartTime = (float)time.TotalGameTime.TotalSeconds;
							GameState = 2;
							PendingState = -1;
						}
					}
					break;
				case 5:
					DrawMeterAnimated(time, FillRatioC);
					if (FillRatioC >= 1f) {
						lock (stateLock) {
							StateStartTime = (float)time.TotalGameTime.TotalSeconds;
							GameState = 2;
							PendingState = -1;
						}
					}
					break;
				case 2:
					if (UpdateCurrentScreen(mouse, time)) {
						UpdateInput(time);
						// The Simulation timer wraps only Draw2, and its milliseconds are
						// published as SharedState.CountD for the debug overlay.
						Simulation.Restart();
						Draw2(time);
						SharedState.CountD = (int)Simulation.ElapsedMilliseconds();
						// Ring layers and queued effects are drawn as 3D geometry after the main
						// scene and before the sprite pass.
						InterpolateSegments(time);
						DrawQueuedEffects(OverlayEffect2, time);

						RasterizerState mygrid = RenderStates.ScissorOnlyRasterizer;
						spriteBatch.Begin(SpriteSortMode.Immediate, null, null, null, mygrid);
						DrawLog(time);
						if (CurrentMode == 4) {
							DrawBackdrop();
						}
						if (ShowOverlay || CurrentMode == 4) {
							DrawHud();
						}
						// In only these modes are the meter and the active panel drawn over the
						// scene.
						switch (CurrentMode) {
							case 1:
							case 2:
							case 3:
							case 6:
							case 7:
							case 10:
							case 11:
								DrawMeterWithShadow(time);
								DrawActivePanel(time);
								break;
						}
						if (ShowDebug) {
							DrawDebugOverlay();
						}
						spriteBatch.End();

						// Clears only depth, so what DrawPanels and the later calls draw is
						// depth-tested against a fresh buffer instead of the scene.
						GraphicsDevice.Clear(ClearOptions.DepthBuffer, new Color(0, 0, 0, 255), 1f, 0);

						if (ShowOverlay || CurrentMode == 4) {
							DrawPanels(mouse);
							DrawSelectionTarget(mouse);
							spriteBatch.Begin(SpriteSortMode.Immediate, null, null, null, mygrid);
							DrawSelectionDetails(mouse);
							DrawScrollThumb(mouse);
							DrawPanelCells(mouse);
							DrawCellOverlays(mouse);
							spriteBatch.End();
						}
						// The fade is drawn last, so it covers everything else in state 2.
						DrawFadeOverlay(time);
					}
					break;
			}

			// The accent bar is drawn in every state when debug mode is on, after that state's own
			// drawing.
			if (IsDebugMode) {
				spriteBatch.Begin();
				DrawAccentBar();
				spriteBatch.End();
			}

			// The mouse is stored only after drawing, so next frame's code sees this frame's state
			// as the previous one.
			PreviousMouse = mouse;
			base.Draw(time);
		} catch (Exception ex) {
			// The same text goes to the log and to the label, and the label is printed by the
			// debug overlay.
			AppLog.AppendLine(StringTable.Get(328274057) + ex.ToString());
			SharedState.SetLabel(StringTable.Get(328274057) + ex.ToString());
		}
	}

	private void DrawCellOverlays(MouseState mouse) {
		// The six panels are always labelled, while grid cells are labelled only in mode 4, the
		// mode in which they are shown.
		for (int i = 0; i < 6; i++) {
			DrawItemLabel(
				Panels[i],
				mouse, 0);
		}
		if (CurrentMode == 4) {
			for (int i = 0; i < GridCells.Length; i++) {
				DrawItemLabel(
					GridCells[i],
					mouse, 0);
			}
		}
	}

	private void QueueEffectsByName(string type, DoubleVector3 position) {
		// Queues one effect for each group with a matching name. Duplicate names queue several and
		// no match queues none. DrawQueuedEffect later indexes MeshGroups by this Id, so a group's
		// Id must equal its array position.
		for (int i = 0; i < MeshGroups.Length; i++) {
			if (MeshGroups[i] != null && MeshGroups[i].Name == type) {
				QueueEffect(MeshGroups[i].Id, position);
			}
		}
	}

	private void QueueEffect(int type, DoubleVector3 position) {
		// The new light source starts with no position besides the one set here, and QueuedEffects
		// keeps it so it is drawn on later frames too.
		LightSource r = new LightSource(type);
		r.Position = position;
		QueuedEffects.AddLast(r);
	}

	private void DrawQueuedEffects(Effect effect, GameTime gameTime) {
		// Every queued effect is redrawn each frame with the same effect object.
		foreach (LightSource queued in QueuedEffects) {
			DrawQueuedEffect(effect, queued, gameTime);
		}
	}

	private byte GetActiveMode() {
		if (IsActive && !IsClosing) {
			// Returns the current settings id only while the window is active and not closing, and
			// 0 otherwise.
			return CurrentSettings.Id;
		} else {
			return 0;
		}
	}

	private void InterpolateSegments(GameTime gameTime) {
		// A slot Time of 0 counts as unset and is stamped with the current time. Blend is the
		// seconds since slot 1's time multiplied by BlendSpeed, clamped to between 0 and 1. For
		// example, with BlendSpeed 4 and 0.1 seconds elapsed, blend is 0.4, so position, yaw and
		// pitch are 40% of the way from slot 0 to slot 1. The handle at SkipIndex is never drawn.
		lock (LogLock) {
			if (IsActive) {
				for (int i = 0; i < ChunkHandles.Length; i++) {
					if (i != SkipIndex) {
						Layer layer = ChunkHandles[i];
						if (layer != null) {
							if (layer.Slots[0].Time == 0d) {
								layer.Slots[0].Time = gameTime.TotalGameTime.TotalSeconds;
							}
							if (layer.Slots[1].Time == 0d) {
								layer.Slots[1].Time = gameTime.TotalGameTime.TotalSeconds;
							}
							float blend = (float)(gameTime.TotalGameTime.TotalSeconds - layer.Slots[1].Time);
							blend *= BlendSpeed;
							if (blend < 0f) blend = 0f;
							if (blend > 1f) blend = 1f;
							DoubleVector3 position = layer.Slots[0].Position + (layer.Slots[1].Position - layer.Slots[0].Position) * (double)blend;
							float yaw = layer.Slots[0].Yaw + (layer.Slots[1].Yaw - layer.Slots[0].Yaw) * blend;
							float pitch = layer.Slots[0].Pitch + (layer.Slots[1].Pitch - layer.Slots[0].Pitch) * blend;
							DrawRingLayer(position, yaw, pitch);
						}
					}
				}
			}
		}
	}

	private void DrawMeshPart(Effect effect, MeshBuffer part, Matrix world) {
		// Parts without a vertex buffer are skipped, and the buffer is unbound after drawing so
		// later draws start clean.
		if (part.Buffer != null) {
			effect.Parameters[14].SetValue(world);
			effect.CurrentTechnique.Passes[0].Apply();
			graphics.GraphicsDevice.SetVertexBuffer(part.Buffer);
			// The vertex count divided by 3 gives the triangle count, so the list must hold whole
			// triangles.
			graphics.GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleList, 0, part.Vertices.Length / 3);
			graphics.GraphicsDevice.SetVertexBuffer(null);
		}
	}

	private void DrawMeshNode(Effect effect, SkeletonBone bone, Matrix parent, int frame) {
		Matrix local = bone.Transform;
		// Uses the animation pose for this frame when the bone has one, and falls back to its rest
		// transform otherwise.
		if (bone.Poses != null && bone.Poses.Length > frame) {
			local = bone.Poses[frame];
		}
		// In row-vector order, local * parent applies the bone's own transform first and the
		// parent's after it. Children inherit this result through the recursion.
		Matrix world = local * parent;
		if (bone.Skin != null) {
			DrawMeshPart(effect, bone.Skin, world);
		}
		foreach (SkeletonBone child in bone.Children) {
			DrawMeshNode(effect, child, world, frame);
		}
	}

	private void DrawQueuedEffect(Effect effect, LightSource source, GameTime gameTime) {
		Skeleton model = MeshGroups[source.Id];
		// Range stores the time of the first draw, so each effect's animation starts from when it
		// first appears.
		if (source.Range == 0d) {
			source.Range = gameTime.TotalGameTime.TotalSeconds;
		}
		double age = gameTime.TotalGameTime.TotalSeconds - source.Range;
		// Plays at 16 frames per second, rounded, and & 31 wraps the frame into 0 to 31. At 0.5
		// seconds the frame is 8; at 2.0 seconds the frame is 32, which wraps to pose 0.
		int frame = (int)(age * 16d + 0.5);
		int pose = frame & 31;

		GraphicsDevice.RasterizerState = RenderStates.CullClockwiseRasterizer;
		effect.CurrentTechnique = effect.Techniques[StringTable.Get(328270859)];
		GraphicsDevice.SamplerStates[0] = SamplerState.PointWrap;
		GraphicsDevice.Textures[0] = tileTexture;
		GraphicsDevice.SamplerStates[1] = SamplerState.PointWrap;
		GraphicsDevice.Textures[1] = OverlayTexture;
		GraphicsDevice.BlendState = BlendState.AlphaBlend;

		Vector4 position = DoubleToVector4(source.Position);
		effect.CurrentTechnique.Passes[0].Apply();

		Matrix world = Matrix.CreateTranslation(new Vector3(position.X, position.Y, position.Z));
		// With row vectors this matrix swaps the Y and Z axes, mapping (x, y, z) to (x, z, y).
		Matrix swap = Matrix.Identity;
		swap.M21 = 0f;
		swap.M22 = 0f;
		swap.M23 = 1f;
		swap.M31 = 0f;
		swap.M32 = 1f;
		swap.M33 = 0f;
		Matrix scale = Matrix.CreateScale((float)(4d * model.Duration));
		// The model is axis-swapped, uniformly scaled by 4 × Duration, transformed by the source's
		// own matrix, and then moved to its position.
		world = swap * scale * source.World * world;

		// Models with a bone hierarchy are drawn bone by bone; otherwise every skin is drawn with
		// the same world matrix.
		if (model.Bones != null) {
			foreach (SkeletonBone bone in model.Bones) {
				DrawMeshNode(effect, bone, world, pose);
			}
		}
		else {
			foreach (MeshBuffer part in model.Skins.Values) {
				DrawMeshPart(effect, part, world);
			}
		}
	}

	private void DrawRingLayer(DoubleVector3 position, float yaw, float pitch) {
		GraphicsDevice.RasterizerState = RenderStates.GetRasterizerState();
		vignetteEffect.CurrentTechnique = vignetteEffect.Techniques[StringTable.Get(328270859)];
		GraphicsDevice.SamplerStates[0] = SamplerState.PointWrap;
		GraphicsDevice.Textures[0] = tileTexture;
		GraphicsDevice.SamplerStates[1] = SamplerState.PointWrap;
		GraphicsDevice.Textures[1] = OverlayTexture;
		GraphicsDevice.BlendState = BlendState.AlphaBlend;

		Vector4 offset = DoubleToVector4(position);
		vignetteEffect.Parameters[6].SetValue(offset);

		// Each angle is packed as the sine and cosine of itself and of its negation, so the shader
		// gets both rotation directions from a single parameter.
		Vector4 yawRotation = new Vector4((float)Math.Sin(yaw), (float)Math.Cos(yaw), (float)Math.Sin(-yaw), (float)Math.Cos(-yaw));
		Vector4 pitchRotation = new Vector4((float)Math.Sin(pitch), (float)Math.Cos(pitch), (float)Math.Sin(-pitch), (float)Math.Cos(-pitch));
		vignetteEffect.Parameters[14].SetValue(yawRotation);
		vignetteEffect.Parameters[15].SetValue(pitchRotation);

		vignetteEffect.CurrentTechnique.Passes[0].Apply();
		graphics.GraphicsDevice.SetVertexBuffer(QuadVertexBuffer);
		// The vertex count is taken from QuadVertices3, so QuadVertexBuffer must hold at least
		// that many vertices.
		graphics.GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleList, 0, QuadVertices3.Length / 3);
		graphics.GraphicsDevice.SetVertexBuffer(null);
	}

	private void LayoutGridCells(ChunkSection section, int left, int top) {
		// Fills 22 rows of 6 cells, 64 pixels apart, so section.Cells needs at least 132 entries.
		for (int row = 0; row < 22; row++) {
			for (int col = 0; col < 6; col++) {
				section.Cells[row * 6 + col].X = left + col * 64;
				section.Cells[row * 6 + col].Y = top + row * 64;
			}
		}
		// The face row is placed at top + 512, which is 8 cell rows below the section's top.
		for (int col = 0; col < 6; col++) {
			section.Faces[col].X = left + col * 64;
			section.Faces[col].Y = top + 512;
		}
	}

	public void LayoutHud(int width, int height) {
		int gridWidth = 768;
		// On a 1280 × 720 screen, left is 256 and top is 720 - 80 - 512 = 128. The 512-pixel grid
		// ends where the bottom strip begins.
		int left = (width - gridWidth) / 2;
		int top = height - 80 - 512;
		int x = left;
		int y = height - 80;

		// The six panels are placed side by side along the bottom 80 pixels.
		for (int i = 0; i < 6; i++) {
			Panels[i].X = x;
			Panels[i].Y = y;
			x += 64;
		}

		for (int row = 0; row < 8; row++) {
			for (int col = 0; col < 6; col++) {
				GridCells[row * 6 + col].X = left + col * 64;
				GridCells[row * 6 + col].Y = top + row * 64;
			}
		}

		// All four sections share one position, the right half of the 768-pixel area (640 on a
		// 1280-pixel screen), to the right of the six grid columns.
		int sectionLeft = left + 384;
		LayoutGridCells(TopLeftLayout, sectionLeft, top);
		LayoutGridCells(TopRightLayout, sectionLeft, top);
		LayoutGridCells(BottomLeftLayout, sectionLeft, top);
		LayoutGridCells(BottomRightLayout, sectionLeft, top);
	}

	public void LayoutPanel(ViewState what, int p0, int p1, SpriteFont my_font) {
		// Frame is the stacked size n × DefaultWidth + (n - 1) × DefaultHeight. An empty list
		// gives -DefaultHeight.
		what.Frame = what.Entries.Count * Entry.DefaultWidth;
		what.Frame += (what.Entries.Count - 1) * Entry.DefaultHeight;
		// The panel sits 160 pixels right of the meter and 16 pixels below its bottom edge.
		what.PanelX = GetBarLeft() + 160;
		what.PanelY = GetBarTop() + RowCount() * 16 + 16;
		what.ItemX = what.PanelX + 256 + 16;
		int currentHeight = what.PanelY;
		// Each entry's Height gets PanelX and its Width gets the running y. The running y then
		// advances by DefaultWidth + DefaultHeight, and Cost allows 16 pixels per title character.
		for (int i = 0; i < what.Entries.Count; i++) {
			what.Entries[i].Height = what.PanelX;
			what.Entries[i].Width = currentHeight;
			what.Entries[i].Cost = what.Entries[i].Title.Length * 16;
			what.Entries[i].Level = 16;
			currentHeight += Entry.DefaultWidth;
			currentHeight += Entry.DefaultHeight;
		}
	}
}
