/*
 * Draws the interface's text and its icon previews. Text goes through SpriteBatch from glyph
 * strips in BarTexture in three sizes. Each glyph is drawn twice: a black shadow one pixel down
 * and right, then the glyph in the requested color. DrawActivePanel picks one ViewState by
 * CurrentMode, and DrawPanel lists that panel's entries in large text inside a scissor rectangle.
 * DrawActorIcons passes each actor to DrawActorIcon, which dispatches on Tool.X to methods that
 * set effect parameters by index (0 screen size, 1 position, 2 tile origin, 3 tile scale on
 * BaseEffect), shrink the viewport to the icon box with ClampViewport, draw triangle lists and
 * restore the viewport. A dragged actor is drawn offset by the mouse movement since
 * LastMouseState.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;

public sealed partial class MainGame : Game {

// Methods
	int GetSmallGlyph(int character, out int width) {
		// Maps a character code to its pixel offset in a packed strip of variable-width glyphs and
		// returns the glyph's width through width. Each glyph starts where the previous one ends,
		// so an offset is the last offset plus that glyph's width. Digits '0'–'9' (48–57) are 4
		// wide at 0..36; for example '5' (53) gives (53-48)*4 = 20.
		if (character >= 48 && character <= 57) {
			width = 4;
			return (character - 48) * 4;
		}
		else if (character >= 65 && character <= 72) {
			// 'A'–'H' are 6 wide from 40, where the digits end; 'C' (67) gives (67-65)*6+40 = 52.
			width = 6;
			return ((character - 65) * 6) + 40;
		}
		else if (character == 73) {
			// 'I' sits at 88, which is 40 + 8*6, the end of 'H'.
			width = 2;
			return 88;
		}
		else if (character == 74) {
			width = 5;
			return 90;
		}
		else if (character == 75) {
			width = 6;
			return 95;
		}
		else if (character == 76) {
			width = 5;
			return 101;
		}
		else if (character >= 77 && character <= 86) {
			// 'M'–'V' are 6 wide from 106, so 'V' ends at 106+10*6 = 166, where 'W' begins.
			width = 6;
			return ((character - 77) * 6) + 106;
		}
		else if (character == 87) {
			width = 8;
			return 166;
		}
		else if (character >= 88 && character <= 90) {
			width = 6;
			return ((character - 88) * 6) + 174;
		}
		else if (character >= 97 && character <= 101) {
			// Lowercase starts at 192, right after 'X'–'Z' end at 174+3*6.
			width = 5;
			return ((character - 97) * 5) + 192;
		}
		else if (character == 102) {
			width = 3;
			return 217;
		}
		else if (character >= 103 && character <= 104) {
			width = 5;
			return ((character - 103) * 5) + 220;
		}
		else if (character == 105) {
			width = 2;
			return 230;
		}
		else if (character == 106) {
			width = 3;
			return 232;
		}
		else if (character == 107) {
			width = 5;
			return 235;
		}
		else if (character == 108) {
			width = 2;
			return 240;
		}
		else if (character == 109) {
			width = 8;
			return 242;
		}
		else if (character >= 110 && character <= 113) {
			width = 5;
			return ((character - 110) * 5) + 250;
		}
		else if (character == 114) {
			width = 4;
			return 270;
		}
		else if (character == 115) {
			width = 5;
			return 274;
		}
		else if (character == 116) {
			width = 4;
			return 279;
		}
		else if (character >= 117 && character <= 118) {
			width = 5;
			return ((character - 117) * 5) + 283;
		}
		else if (character == 119) {
			width = 8;
			return 293;
		}
		else if (character >= 120 && character <= 122) {
			width = 5;
			// 'x'–'z' end the strip at 301+3*5 = 316.
			return ((character - 120) * 5) + 301;
		}
		else {
			// Any other code, including space and punctuation, gets width 0 and offset 0, so
			// DrawSmallText draws nothing for it and its cursor does not advance.
			width = 0;
			return 0;
		}
	}
	/// <summary>
	/// Draws small text from the strip at y 96 of BarTexture, 6 pixels tall. Each glyph is drawn at
	/// the running cursor with its own width. The shadow is drawn first so the colored glyph lands
	/// on top.
	/// </summary>
	void DrawSmallText(int x, int y, string text, Color color) {
		int cursorX = x;
		Color shadow = new Color(0, 0, 0);
		for (int i = 0; i < text.Length; i++) {
			int width;
			int offset = this.GetSmallGlyph(text[i], out width);
			(this.spriteBatch).Draw(this.BarTexture, new Rectangle((cursorX + 1), (y + 1), width, 6), new Rectangle?(new Rectangle(offset, 96, width, 6)), (shadow * 0.7f));
			(this.spriteBatch).Draw(this.BarTexture, new Rectangle(cursorX, y, width, 6), new Rectangle?(new Rectangle(offset, 96, width, 6)), color);
			// Advances by the glyph's width; for "A1" starting at x = 10, 'A' covers 10..15 and
			// '1' starts at 16.
			cursorX = cursorX + width;
		}
	}
	void DrawTextBox(int x, int y, int width, string text, Color color, float alpha) {
	}
	/// <summary>
	/// Draws fixed-width text in 8x16 cells from y 144 of BarTexture, placing character i at x +
	/// i*8. alpha scales both the glyph color and the shadow.
	/// </summary>
	void DrawMediumText(int x, int y, string text, Color color, float alpha) {
		Color shadow = new Color(0, 0, 0);
		for (int i = 0; i < text.Length; i++) {
			// Cells start at character 32, so a space is cell 0 and 'A' (65) is cell 33 at source
			// x 264.
			int glyph = (int)text[i] - 32;
			(this.spriteBatch).Draw(this.BarTexture, new Rectangle(((x + (i * 8)) + 1), (y + 1), 8, 16), new Rectangle?(new Rectangle((glyph * 8), 144, 8, 16)), ((shadow * alpha) * 0.7f));
			(this.spriteBatch).Draw(this.BarTexture, new Rectangle((x + (i * 8)), y, 8, 16), new Rectangle?(new Rectangle((glyph * 8), 144, 8, 16)), (color * alpha));
		}
	}
	/// <summary>
	/// Draws 16x16 text from y 80 of BarTexture, with character i at x + i*16.
	/// </summary>
	void DrawLargeText(int x, int y, string text, Color color) {
		// Upper-casing first means lowercase letters are drawn with the uppercase cells.
		text = text.ToUpper();
		Color shadow = new Color(0, 0, 0);
		for (int i = 0; i < text.Length; i++) {
			// Cell index is the character code minus 32; 'A' (65) gives cell 33 at source x 528.
			int glyph = ((int)text[i]) - 32;
			(this.spriteBatch).Draw(this.BarTexture, new Rectangle(((x + (i * 16)) + 1), (y + 1), 16, 16), new Rectangle?(new Rectangle((glyph * 16), 80, 16, 16)), (shadow * 0.7f));
			(this.spriteBatch).Draw(this.BarTexture, new Rectangle((x + (i * 16)), y, 16, 16), new Rectangle?(new Rectangle((glyph * 16), 80, 16, 16)), color);
		}
	}
	/// <summary>
	/// Draws one scrolling list panel. If Enabled, it first draws a 32x256 track at ItemX, PanelY
	/// and a 32x128 thumb at ItemBounds, both at 30% white.
	/// </summary>
	void DrawPanel(ViewState panel, GameTime gameTime) {
		// Entries start from mid gray before any brightening.
		Color baseColor = new Color(128, 128, 128);
		if (panel.Enabled) {
			(this.spriteBatch).Draw(this.SpriteSheet, new Rectangle(panel.ItemX, panel.PanelY, 32, 256), new Rectangle?(new Rectangle(992, 512, 32, 256)), (Color.White * 0.3f));
			Rectangle thumb = panel.ItemBounds();
			(this.spriteBatch).Draw(this.SpriteSheet, new Rectangle(thumb.X, thumb.Y, 32, 128), new Rectangle?(new Rectangle(960, 0, 32, 128)), (Color.White * 0.3f));
		}
		// The previous scissor rectangle is saved so it can be restored once all entries have been
		// drawn.
		Rectangle oldScissor = (this.GraphicsDevice).ScissorRectangle;
		(this.GraphicsDevice).ScissorRectangle = panel.PanelBounds();
		for (int i = 0; i < panel.Entries.Count; i++) {
			Entry entry = panel.Entries[i];
			Color color = baseColor;
			if (entry.IsLocked) {
				// Locked entries and entries with notes are each brightened by 1.2; an entry with
				// both goes from 128 to about 184.
				color *= 1.2f;
			}
			// An entry with non-empty Notes shows its notes in place of its Title. entry.Height is
			// passed as x, and entry.Width plus panel.Scroll is passed as y, so Scroll moves all
			// entries together.
			if (entry.Notes != string.Empty) {
				color *= 1.2f;
				this.DrawLargeText(entry.Height, (entry.Width + panel.Scroll), entry.Notes, color);
			}
			else {
				this.DrawLargeText(entry.Height, (entry.Width + panel.Scroll), entry.Title, color);
			}
		}
		(this.GraphicsDevice).ScissorRectangle = oldScissor;
	}
	void DrawStatusPrompt() {
		// Positions the prompt 160 pixels right of the bar and one 16-pixel row below its last
		// row; with GetBarTop 100 and RowCount 3, y = 100 + 48 + 16 = 164.
		int x = this.GetBarLeft() + 160;
		int y = this.GetBarTop() + (this.RowCount() * 16) + 16;
		Color color = new Color(128, 128, 128);
		this.DrawLargeText(x, y, this.statusText, color);
		(this.spriteBatch).Draw(this.BarTexture, new Rectangle(x + this.statusText.Length * 16, y, 16, 16), new Rectangle?(new Rectangle(944, 80, 16, 16)), color);
	}
	void DrawActivePanel(GameTime gameTime) {
		// Only the panel for the current mode is drawn; mode 6 draws the status prompt instead,
		// and modes without a case, such as 0 or 4, draw nothing here.
		switch (this.CurrentMode) {
		case 5:
			this.DrawPanel(this.inputQueueA, gameTime);
			break;
		case 1:
			this.DrawPanel(this.bottomPanel, gameTime);
			break;
		case 2:
			this.DrawPanel(this.levelPanel, gameTime);
			break;
		case 11:
			this.DrawPanel(this.debugMenu, gameTime);
			break;
		case 3:
			this.DrawPanel(this.frontPanel, gameTime);
			break;
		case 7:
			this.DrawPanel(this.backPanel, gameTime);
			break;
		case 10:
			this.DrawPanel(this.eventQueueB, gameTime);
			break;
		case 8:
			this.DrawPanel(this.eventQueueC, gameTime);
			break;
		case 6:
			this.DrawStatusPrompt();
			break;
		}
	}
	/// <summary>
	/// Picks the preview style from actor.Tool.X. Any value not listed falls through to the prop
	/// preview, and nothing is drawn when Tool is null.
	/// </summary>
	void DrawActorIcon(Actor actor, MouseState mouse) {
		if (actor.Tool != null) {
			switch (actor.Tool.X) {
			case 9:
				// Hero previews take the mesh index from Tool.Y and use a fixed 64x64 box. Whether
				// this actor is DraggedItem is passed as a flag because DrawHeroIcon receives
				// coordinates rather than the actor.
				this.DrawHeroIcon(actor.X, actor.Y, 64, 64, actor.Tool.Y, actor == this.DraggedItem, mouse);
				break;
			case 8:
				this.DrawQuadIcon(actor, mouse);
				break;
			case 10:
				this.DrawGridIcon(actor, mouse);
				break;
			case 11:
				this.DrawGlowIcon(actor, mouse);
				break;
			default:
				this.DrawPropIcon(actor, mouse);
				break;
			}
		}
	}
	/// <summary>
	/// Draws gridTexture through meshEffect with actorBuffer, in a 64x64 box at the actor's
	/// position.
	/// </summary>
	void DrawGridIcon(Actor actor, MouseState mouse) {
		if (actor.Tool != null) {
			Vector4 screenSize = new Vector4((float)this.screenWidth, (float)this.screenHeight, 0f, 1f);
			(this.meshEffect.Parameters)[0].SetValue(screenSize);
			(this.graphics.GraphicsDevice).SetVertexBuffer(null);
			(this.GraphicsDevice).DepthStencilState = DepthStencilState.Default;
			(this.GraphicsDevice).RasterizerState = RenderStates.MultisampledRasterizer;
			(this.GraphicsDevice).BlendState = BlendState.AlphaBlend;
			this.meshEffect.CurrentTechnique = this.meshEffect.Techniques[StringTable.GetUnsigned(328270859u)];
			(this.graphics.GraphicsDevice).SetVertexBuffer(this.actorBuffer);
			((this.GraphicsDevice).Textures)[0] = this.gridTexture;
			((this.GraphicsDevice).SamplerStates)[0] = SamplerState.LinearWrap;
			int x = actor.X;
			int y = actor.Y;
			// While dragged, the icon follows the mouse movement since LastMouseState without
			// changing actor.X or Y. For example, an actor at (100, 50) with the mouse moving from
			// (200, 200) to (210, 195) is drawn at (110, 45).
			if (actor == this.DraggedItem){
				x = x + (mouse.X - this.LastMouseState.X);
				y = y + (mouse.Y - this.LastMouseState.Y);
			}
			Vector4 position = new Vector4((float)x, (float)y, 0f, 1f);
			(this.meshEffect.Parameters)[1].SetValue(position);
			// The viewport is narrowed to the icon box only for this draw and restored afterwards,
			// so later draws use the full target again.
			Viewport oldViewport = (this.graphics.GraphicsDevice).Viewport;
			(this.graphics.GraphicsDevice).Viewport = this.ClampViewport(oldViewport, x, y, 64, 64);
			byte column = 0;
			byte row = 7;
			// Tile coordinates are in eighths of the atlas: column 0, row 7 gives origin (0,
			// 0.875).
			Vector4 tile = new Vector4((float)column / 8f, (float)row / 8f, 0f, 1f);
			(this.meshEffect.Parameters)[2].SetValue(tile);
			// Apply commits the parameters set above, so it has to come after the last SetValue
			// and before DrawPrimitives. The primitive count is the vertex count divided by 3 for
			// a triangle list.
			this.meshEffect.CurrentTechnique.Passes[0].Apply();
			(this.graphics.GraphicsDevice).DrawPrimitives(PrimitiveType.TriangleList, 0, (this.panelVertices).Length / 3);
			(this.graphics.GraphicsDevice).Viewport = oldViewport;
		}
	}
	/// <summary>
	/// Same steps as DrawGridIcon, but draws glowTexture.
	/// </summary>
	void DrawGlowIcon(Actor actor, MouseState mouse) {
		if (actor.Tool != null) {
			Vector4 screenSize = new Vector4((float)this.screenWidth, (float)this.screenHeight, 0f, 1f);
			(this.meshEffect.Parameters)[0].SetValue(screenSize);
			(this.graphics.GraphicsDevice).SetVertexBuffer(null);
			(this.GraphicsDevice).DepthStencilState = DepthStencilState.Default;
			(this.GraphicsDevice).RasterizerState = RenderStates.MultisampledRasterizer;
			(this.GraphicsDevice).BlendState = BlendState.AlphaBlend;
			this.meshEffect.CurrentTechnique = this.meshEffect.Techniques[StringTable.GetUnsigned(328270859u)];
			(this.graphics.GraphicsDevice).SetVertexBuffer(this.actorBuffer);
			((this.GraphicsDevice).Textures)[0] = this.glowTexture;
			((this.GraphicsDevice).SamplerStates)[0] = SamplerState.LinearWrap;
			int x = actor.X;
			int y = actor.Y;
			if (actor == this.DraggedItem){
				x = x + (mouse.X - this.LastMouseState.X);
				y = y + (mouse.Y - this.LastMouseState.Y);
			}
			Vector4 position = new Vector4((float)x, (float)y, 0f, 1f);
			(this.meshEffect.Parameters)[1].SetValue(position);
			Viewport oldViewport = (this.graphics.GraphicsDevice).Viewport;
			(this.graphics.GraphicsDevice).Viewport = this.ClampViewport(oldViewport, x, y, 64, 64);
			// Column 6, row 0 gives tile origin (0.75, 0).
			byte column = 6;
			byte row = 0;
			Vector4 tile = new Vector4((float)column / 8f, (float)row / 8f, 0f, 1f);
			(this.meshEffect.Parameters)[2].SetValue(tile);
			this.meshEffect.CurrentTechnique.Passes[0].Apply();
			(this.graphics.GraphicsDevice).DrawPrimitives(PrimitiveType.TriangleList, 0, (this.panelVertices).Length / 3);
			(this.graphics.GraphicsDevice).Viewport = oldViewport;
		}
	}
	/// <summary>
	/// Draws glowTexture through meshEffect with quadBuffer, using tile origin (0, 0.875) and
	/// taking the primitive count from quadVertices.
	/// </summary>
	void DrawQuadIcon(Actor actor, MouseState mouse) {
		if (actor.Tool != null) {
			Vector4 screenSize = new Vector4((float)this.screenWidth, (float)this.screenHeight, 0f, 1f);
			(this.meshEffect.Parameters)[0].SetValue(screenSize);
			(this.graphics.GraphicsDevice).SetVertexBuffer(null);
			(this.GraphicsDevice).DepthStencilState = DepthStencilState.Default;
			(this.GraphicsDevice).RasterizerState = RenderStates.MultisampledRasterizer;
			(this.GraphicsDevice).BlendState = BlendState.AlphaBlend;
			this.meshEffect.CurrentTechnique = this.meshEffect.Techniques[StringTable.GetUnsigned(328270859u)];
			(this.graphics.GraphicsDevice).SetVertexBuffer(this.quadBuffer);
			((this.GraphicsDevice).Textures)[0] = this.glowTexture;
			((this.GraphicsDevice).SamplerStates)[0] = SamplerState.LinearWrap;
			int x = actor.X;
			int y = actor.Y;
			if (actor == this.DraggedItem){
				x = x + (mouse.X - this.LastMouseState.X);
				y = y + (mouse.Y - this.LastMouseState.Y);
			}
			Vector4 position = new Vector4((float)x, (float)y, 0f, 1f);
			(this.meshEffect.Parameters)[1].SetValue(position);
			Viewport oldViewport = (this.graphics.GraphicsDevice).Viewport;
			(this.graphics.GraphicsDevice).Viewport = this.ClampViewport(oldViewport, x, y, 64, 64);
			byte column = 0;
			byte row = 7;
			Vector4 tile = new Vector4((float)column / 8f, (float)row / 8f, 0f, 1f);
			(this.meshEffect.Parameters)[2].SetValue(tile);
			this.meshEffect.CurrentTechnique.Passes[0].Apply();
			(this.graphics.GraphicsDevice).DrawPrimitives(PrimitiveType.TriangleList, 0, (this.quadVertices).Length / 3);
			(this.graphics.GraphicsDevice).Viewport = oldViewport;
		}
	}
	/// <summary>
	/// Draws a hero preview from Heroes[heroIndex] in two passes. BaseBuffer is drawn with the block tile,
	/// then VariantBuffer is drawn with an identity tile.
	/// </summary>
	void DrawHeroIcon(int x, int y, int width, int height, int heroIndex, bool isDragged, MouseState mouse) {
		// Heroes is indexed directly by heroIndex.
		ChunkData hero = this.Heroes[heroIndex];
		// The value 84 is used when the current face has no Stack. A block type of 0 skips the
		// preview entirely.
		int blockType = 84;
		if ((this.TopLeftLayout.Faces[this.TopLeftLayout.Revision].Stack) != null) {
			blockType = (this.TopLeftLayout.Faces[this.TopLeftLayout.Revision].Stack).Kind;
		}
		// The block type comes from the face at index Revision in TopLeftLayout.Faces.
		if (blockType != 0) {
			Vector4 screenSize = new Vector4((float)this.screenWidth, (float)this.screenHeight, 0f, 1f);
			(this.BaseEffect.Parameters)[0].SetValue(screenSize);
			(this.GraphicsDevice).DepthStencilState = DepthStencilState.Default;
			(this.GraphicsDevice).RasterizerState = RenderStates.GetRasterizerState();
			this.BaseEffect.CurrentTechnique = this.BaseEffect.Techniques[StringTable.GetUnsigned(328270859u)];
			(this.graphics.GraphicsDevice).SetVertexBuffer(this.QuadVertices2);
			((this.GraphicsDevice).Textures)[0] = this.tileTexture;
			((this.GraphicsDevice).SamplerStates)[0] = SamplerState.PointClamp;
			// Applies the same drag offset as the actor icons when isDragged is set.
			int drawX = x;
			int drawY = y;
			if (isDragged) {
				drawX = drawX + (mouse.X - this.LastMouseState.X);
				drawY = drawY + (mouse.Y - this.LastMouseState.Y);
			}
			Vector4 position = new Vector4((float)drawX, (float)drawY, 0f, 1f);
			(this.BaseEffect.Parameters)[1].SetValue(position);
			Viewport oldViewport = (this.graphics.GraphicsDevice).Viewport;
			(this.graphics.GraphicsDevice).Viewport = this.ClampViewport(oldViewport, drawX, drawY, width, height);
			// Writes the block type's tile origin and scale into parameters 2 and 3; the Apply
			// that follows sends them to the device before the first mesh is drawn.
			this.ApplyTileParameters(this.BaseEffect, blockType);
			this.BaseEffect.CurrentTechnique.Passes[0].Apply();
			// Either mesh may be absent: a null buffer is skipped and the other mesh is still
			// drawn, and the buffer is unbound after each draw.
			if (hero.BaseBuffer != null) {
				(this.graphics.GraphicsDevice).SetVertexBuffer(hero.BaseBuffer);
				(this.graphics.GraphicsDevice).DrawPrimitives(PrimitiveType.TriangleList, 0, hero.BaseBuffer.VertexCount / 3);
				(this.graphics.GraphicsDevice).SetVertexBuffer(null);
			}
			// This resets the tile to origin 0 with scale 1 for the second mesh. Apply is called
			// again so the change takes effect before VariantBuffer is drawn.
			Vector4 tileOrigin = new Vector4(0f, 0f, 0f, 1f);
			Vector4 tileScale = new Vector4(1f, 1f, 0f, 0f);
			(this.BaseEffect.Parameters)[2].SetValue(tileOrigin);
			(this.BaseEffect.Parameters)[3].SetValue(tileScale);
			this.BaseEffect.CurrentTechnique.Passes[0].Apply();
			if (hero.VariantBuffer != null) {
				(this.graphics.GraphicsDevice).SetVertexBuffer(hero.VariantBuffer);
				(this.graphics.GraphicsDevice).DrawPrimitives(PrimitiveType.TriangleList, 0, hero.VariantBuffer.VertexCount / 3);
				(this.graphics.GraphicsDevice).SetVertexBuffer(null);
			}
			(this.graphics.GraphicsDevice).Viewport = oldViewport;
		}
	}
	/// <summary>
	/// Needs both a Tool and a Stack on the current face. A block type of 0 draws nothing.
	/// </summary>
	void DrawPropIcon(Actor actor, MouseState mouse) {
		if (actor.Tool != null && (this.TopLeftLayout.Faces[this.TopLeftLayout.Revision].Stack) != null) {
			// The block type is read from the same face in TopLeftLayout that DrawHeroIcon uses,
			// but here there is no fallback value.
			int blockType = (this.TopLeftLayout.Faces[this.TopLeftLayout.Revision].Stack).Kind;
			if (blockType != 0) {
				Vector4 screenSize = new Vector4((float)this.screenWidth, (float)this.screenHeight, 0f, 1f);
				(this.BaseEffect.Parameters)[0].SetValue(screenSize);
				(this.GraphicsDevice).DepthStencilState = DepthStencilState.Default;
				(this.GraphicsDevice).RasterizerState = RenderStates.MultisampledRasterizer;
				this.BaseEffect.CurrentTechnique = this.BaseEffect.Techniques[StringTable.GetUnsigned(328270859u)];
				(this.graphics.GraphicsDevice).SetVertexBuffer(this.QuadVertices2);
				((this.GraphicsDevice).Textures)[0] = this.tileTexture;
				((this.GraphicsDevice).SamplerStates)[0] = SamplerState.PointWrap;
				// The icon box is a fixed 64x64 at the actor's position, offset by mouse movement
				// while the actor is dragged.
				int x = actor.X;
				int y = actor.Y;
				if (actor == this.DraggedItem){
					x = x + (mouse.X - this.LastMouseState.X);
					y = y + (mouse.Y - this.LastMouseState.Y);
				}
				Vector4 position = new Vector4((float)x, (float)y, 0f, 1f);
				(this.BaseEffect.Parameters)[1].SetValue(position);
				Viewport oldViewport = (this.graphics.GraphicsDevice).Viewport;
				(this.graphics.GraphicsDevice).Viewport = this.ClampViewport(oldViewport, x, y, 64, 64);
				// Tile parameters are set for the block type and then applied once; every mesh
				// case below draws with that same state.
				this.ApplyTileParameters(this.BaseEffect, blockType);
				this.BaseEffect.CurrentTechnique.Passes[0].Apply();
				// Tool.X picks which prop mesh is drawn, with 7 and 8 sharing the axis mesh.
				// Values without a case draw no mesh, but the buffer is still unbound and the
				// viewport restored.
				switch (actor.Tool.X) {
				case 1:
					(this.graphics.GraphicsDevice).SetVertexBuffer(this.QuadVertices2);
					(this.graphics.GraphicsDevice).DrawPrimitives(PrimitiveType.TriangleList, 0, (this.Triangles).Length / 3);
					break;
				case 7:
					(this.graphics.GraphicsDevice).SetVertexBuffer(this.axisBuffer);
					(this.graphics.GraphicsDevice).DrawPrimitives(PrimitiveType.TriangleList, 0, (this.axisVertices).Length / 3);
					break;
				case 2:
					(this.graphics.GraphicsDevice).SetVertexBuffer(this.shellBuffer);
					(this.graphics.GraphicsDevice).DrawPrimitives(PrimitiveType.TriangleList, 0, (this.rockMeshes).Length / 3);
					break;
				case 4:
					(this.graphics.GraphicsDevice).SetVertexBuffer(this.bodyBuffer);
					(this.graphics.GraphicsDevice).DrawPrimitives(PrimitiveType.TriangleList, 0, (this.bodyVertices).Length / 3);
					break;
				case 5:
					(this.graphics.GraphicsDevice).SetVertexBuffer(this.capBuffer);
					(this.graphics.GraphicsDevice).DrawPrimitives(PrimitiveType.TriangleList, 0, (this.capVertices2).Length / 3);
					break;
				case 3:
					(this.graphics.GraphicsDevice).SetVertexBuffer(this.fenceBuffer);
					(this.graphics.GraphicsDevice).DrawPrimitives(PrimitiveType.TriangleList, 0, (this.frameVertices).Length / 3);
					break;
				case 6:
					(this.graphics.GraphicsDevice).SetVertexBuffer(this.doorBuffer);
					(this.graphics.GraphicsDevice).DrawPrimitives(PrimitiveType.TriangleList, 0, (this.knobVertices).Length / 3);
					break;
				case 8:
					(this.graphics.GraphicsDevice).SetVertexBuffer(this.axisBuffer);
					(this.graphics.GraphicsDevice).DrawPrimitives(PrimitiveType.TriangleList, 0, (this.axisVertices).Length / 3);
					break;
				}
				(this.graphics.GraphicsDevice).SetVertexBuffer(null);
				(this.graphics.GraphicsDevice).Viewport = oldViewport;
			}
		}
	}
	void DrawActorIcons(MouseState mouse) {
		// Every Panels actor is drawn on every call.
		for (int i = 0; i < (this.Panels).Length; i++) {
			this.DrawActorIcon(this.Panels[i], mouse);
		}
		// GridCells are drawn only in mode 4, after the panels.
		if (this.CurrentMode == 4) {
			for (int j = 0; j < (this.GridCells).Length; j++) {
				this.DrawActorIcon(this.GridCells[j], mouse);
			}
		}
	}
	/// <summary>
	/// Builds a width x height viewport at (x, y) and shifts it left or up until its far edge fits
	/// within bounds, then clamps X and Y to at least 0. The size is kept, so a box wider than
	/// bounds starts at 0 and still runs past the edge. Only bounds.Width and bounds.Height are
	/// read.
	/// </summary>
	Viewport ClampViewport(Viewport bounds, int x, int y, int width, int height) {
		Viewport result = new Viewport(x, y, width, height);
		if (x + width > bounds.Width) {
			// For example, bounds 800 wide with x = 780 and width 64 gives X = 800 - 64 = 736.
			result.X = bounds.Width - width;
		}
		if (y + height > bounds.Height) {
			result.Y = bounds.Height - height;
		}
		if (result.X < 0) {
			result.X = 0;
		}
		if (result.Y < 0) {
			result.Y = 0;
		}
		return result;
	}
	/// <summary>
	/// Sets the tile origin (parameter 2) and tile scale (parameter 3) from the first entry of Faces
	/// for this block type.
	/// </summary>
	void ApplyTileParameters(Effect effect, int blockType) {
		try {
		// Only Faces[0].Primary of the block type supplies the atlas column and row.
		byte column = (((blockTypes[blockType]).Faces[0]).Primary).OffsetX;
		byte row = (((blockTypes[blockType]).Faces[0]).Primary).OffsetY;
		// Below 64, the origin is in eighths of the atlas: column 3, row 1 gives (0.375, 0.125)
		// with scale 1.
		Vector4 tile = new Vector4((float)column / 8f, (float)row / 8f, 0f, 1f);
		Vector4 scale = new Vector4(1f, 1f, 0f, 0f);
		// Block types 64 and up use scale 0 and an origin at the center of one texel in a 64-wide
		// grid, shifted 56 columns right. Column 2, row 3 gives (58.5/64, 3.5/64), about (0.914,
		// 0.055).
		if (blockType >= 64) {
			scale = new Vector4(0f, 0f, 0f, 0f);
			tile = new Vector4((56 + column + 0.5f) / 64f, (row + 0.5f) / 64f, 0f, 1f);
		}
		(effect.Parameters)[2].SetValue(tile);
		(effect.Parameters)[3].SetValue(scale);
		}
		catch (Exception exception) {
			throw exception;
		}
	}
	/// <summary>
	/// Draws the mesh BlockTypes[blockType] with gridTexture through meshEffect in a 64x64 box at
	/// (x, y). Tile origin is (0, 0), and no drag offset is applied.
	/// </summary>
	void DrawBlockTypeIcon(int x, int y, byte column, byte row, int width, int height, byte blockType, MouseState mouse) {
		int drawX = x;
		int drawY = y;
		Vector4 screenSize = new Vector4((float)this.screenWidth, (float)this.screenHeight, 0f, 1f);
		(this.meshEffect.Parameters)[0].SetValue(screenSize);
		(this.graphics.GraphicsDevice).SetVertexBuffer(null);
		(this.GraphicsDevice).DepthStencilState = DepthStencilState.Default;
		(this.GraphicsDevice).RasterizerState = RenderStates.MultisampledRasterizer;
		(this.GraphicsDevice).BlendState = BlendState.AlphaBlend;
		this.meshEffect.CurrentTechnique = this.meshEffect.Techniques[StringTable.GetUnsigned(328270859u)];
		(this.graphics.GraphicsDevice).SetVertexBuffer(this.actorBuffer);
		((this.GraphicsDevice).Textures)[0] = this.gridTexture;
		((this.GraphicsDevice).SamplerStates)[0] = SamplerState.LinearWrap;
		Vector4 position = new Vector4((float)drawX, (float)drawY, 0f, 1f);
		(this.meshEffect.Parameters)[1].SetValue(position);
		Viewport oldViewport = (this.graphics.GraphicsDevice).Viewport;
		(this.graphics.GraphicsDevice).Viewport = this.ClampViewport(oldViewport, drawX, drawY, 64, 64);
		// The mesh supplies both the vertex buffer and, through Faces.Length / 3, the primitive
		// count.
		ChunkMesh mesh = this.BlockTypes[(int)blockType];
		Vector4 tile = new Vector4(0f, 0f, 0f, 1f);
		(this.meshEffect.Parameters)[2].SetValue(tile);
		this.meshEffect.CurrentTechnique.Passes[0].Apply();
		(this.graphics.GraphicsDevice).SetVertexBuffer(mesh.VertexBuffer);
		(this.graphics.GraphicsDevice).DrawPrimitives(PrimitiveType.TriangleList, 0, (mesh.Faces).Length / 3);
		(this.graphics.GraphicsDevice).Viewport = oldViewport;
	}
	/// <summary>
	/// Draws one atlas tile of glowTexture through meshEffect with actorBuffer, in a width x height
	/// box at (x, y). This method does not set parameter 0.
	/// </summary>
	void DrawAtlasSprite(int x, int y, int column, int row, int width, int height, byte kind, MouseState mouse) {
		int drawX = x;
		int drawY = y;
		(this.GraphicsDevice).DepthStencilState = DepthStencilState.Default;
		(this.GraphicsDevice).RasterizerState = RenderStates.MultisampledRasterizer;
		(this.GraphicsDevice).BlendState = BlendState.AlphaBlend;
		this.meshEffect.CurrentTechnique = this.meshEffect.Techniques[StringTable.GetUnsigned(328270859u)];
		(this.graphics.GraphicsDevice).SetVertexBuffer(this.actorBuffer);
		((this.GraphicsDevice).Textures)[0] = this.glowTexture;
		((this.GraphicsDevice).SamplerStates)[0] = SamplerState.LinearWrap;
		Vector4 position = new Vector4((float)drawX, (float)drawY, 0f, 1f);
		(this.meshEffect.Parameters)[1].SetValue(position);
		Viewport oldViewport = (this.graphics.GraphicsDevice).Viewport;
		(this.graphics.GraphicsDevice).Viewport = this.ClampViewport(oldViewport, drawX, drawY, width, height);
		// The casts to byte wrap values above 255, so a column of 260 becomes 4 before being
		// divided by 8.
		byte tileColumn = (byte)column;
		byte tileRow = (byte)row;
		Vector4 tile = new Vector4((float)tileColumn / 8f, (float)tileRow / 8f, 0f, 1f);
		(this.meshEffect.Parameters)[2].SetValue(tile);
		this.meshEffect.CurrentTechnique.Passes[0].Apply();
		(this.graphics.GraphicsDevice).DrawPrimitives(PrimitiveType.TriangleList, 0, (this.quadVertices).Length / 3);
		(this.graphics.GraphicsDevice).Viewport = oldViewport;
	}
	/// <summary>
	/// Same steps as DrawAtlasSprite, but binds quadBuffer.
	/// </summary>
	void DrawAtlasQuad(int x, int y, int column, int row, int width, int height, byte kind, MouseState mouse) {
		int drawX = x;
		int drawY = y;
		(this.GraphicsDevice).DepthStencilState = DepthStencilState.Default;
		(this.GraphicsDevice).RasterizerState = RenderStates.MultisampledRasterizer;
		(this.GraphicsDevice).BlendState = BlendState.AlphaBlend;
		this.meshEffect.CurrentTechnique = this.meshEffect.Techniques[StringTable.GetUnsigned(328270859u)];
		(this.graphics.GraphicsDevice).SetVertexBuffer(this.quadBuffer);
		((this.GraphicsDevice).Textures)[0] = this.glowTexture;
		((this.GraphicsDevice).SamplerStates)[0] = SamplerState.LinearWrap;
		Vector4 position = new Vector4((float)drawX, (float)drawY, 0f, 1f);
		(this.meshEffect.Parameters)[1].SetValue(position);
		Viewport oldViewport = (this.graphics.GraphicsDevice).Viewport;
		(this.graphics.GraphicsDevice).Viewport = this.ClampViewport(oldViewport, drawX, drawY, width, height);
		byte tileColumn = (byte)column;
		byte tileRow = (byte)row;
		// Column 2, row 5 gives tile origin (0.25, 0.625).
		Vector4 tile = new Vector4((float)tileColumn / 8f, (float)tileRow / 8f, 0f, 1f);
		(this.meshEffect.Parameters)[2].SetValue(tile);
		this.meshEffect.CurrentTechnique.Passes[0].Apply();
		(this.graphics.GraphicsDevice).DrawPrimitives(PrimitiveType.TriangleList, 0, (this.quadVertices).Length / 3);
		(this.graphics.GraphicsDevice).Viewport = oldViewport;
	}
	void DrawExtras() {
	}
}
