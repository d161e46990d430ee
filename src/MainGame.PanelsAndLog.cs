/*
 * Draws the inventory-style panel screen and the message log, positioning everything from
 * screenWidth and screenHeight through the small layout getters. DrawBackdrop paints the frame and
 * slot grids. DrawPanels, DrawCellGroup and DrawGroupCell draw cell contents, and DrawPanelCells
 * and DrawItemLabel add the count and title text. DrawSelectionTarget and DrawSelectionDetails
 * show a 176-pixel preview and text for Selection, and DrawLog stacks up to 32 timed messages
 * upward from the bottom. CurrentMode 4 gates the scrolled cells and the selection views. Dragged
 * entries follow the mouse by this frame's delta against LastMouseState, and the scissor rectangle
 * is saved and restored around the scrolled region.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

public sealed partial class MainGame : Game
{
    /// <summary>
    /// Draws one block as a textured quad into a sub-viewport at (x, y); the last two int arguments
    /// (z, rotation) go on to ClampViewport, and callers pass a width and height of 64 for grid
    /// cells and 176 for the detail panel.
    /// </summary>
    private void DrawTileQuad(int x, int y, int z, int rotation, byte piece, MouseState mouseState)
    {
        // piece indexes blockTypes directly, so it must be a valid index into that table.
        BlockType blockType = blockTypes[(int)piece];
        Effect effect = BaseEffect;
        GraphicsDevice.DepthStencilState = DepthStencilState.Default;
        GraphicsDevice.RasterizerState = RenderStates.MultisampledRasterizer;
        GraphicsDevice.BlendState = BlendState.AlphaBlend;
        // Category 2 blocks switch to premultiplied blending and HighlightEffect; every parameter
        // set below then goes to that effect instead of BaseEffect.
        if (blockType.Category == 2)
        {
            GraphicsDevice.BlendState = RenderStates.PremultipliedBlend;
            effect = HighlightEffect;
        }
        Vector4 vector = blockType.Tint.ToVector4();
        // Parameters are addressed by position, so indices 1 and 4 used here must match the
        // parameter order declared in whichever effect is active.
        effect.Parameters[4].SetValue(vector);
        effect.CurrentTechnique = effect.Techniques[StringTable.Get(328270859)];
        graphics.GraphicsDevice.SetVertexBuffer(QuadVertices2);
        GraphicsDevice.Textures[0] = tileTexture;
        GraphicsDevice.SamplerStates[0] = SamplerState.LinearWrap;
        int left = x;
        int top = y;
        // The quad's screen-space origin is passed as (left, top, 0, 1).
        Vector4 value = new Vector4((float)left, (float)top, 0f, 1f);
        effect.Parameters[1].SetValue(value);
        // The current viewport is saved here and restored after the draw; without the restore,
        // every later draw this frame would be confined to the clamped sub-viewport.
        Viewport viewport = graphics.GraphicsDevice.Viewport;
        graphics.GraphicsDevice.Viewport = ClampViewport(viewport, left, top, z, rotation);
        ApplyTileParameters(effect, (int)piece);
        effect.CurrentTechnique.Passes[0].Apply();
        // The primitive count comes from Triangles while the vertices come from QuadVertices2, so
        // the two must describe the same mesh; for example, 6 entries give 2 triangles.
        graphics.GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleList, 0, Triangles.Length / 3);
        graphics.GraphicsDevice.Viewport = viewport;
    }

    /// <summary>
    /// Only in mode 4; it draws a fixed 32x128 sprite at the position from GetScrollBarBounds, at
    /// 30% opacity, whatever size the returned bounds have.
    /// </summary>
    private void DrawScrollThumb(MouseState mouseState)
    {
        if (CurrentMode == 4)
        {
            Rectangle rectangle = GetScrollBarBounds(mouseState);
            spriteBatch.Draw(SpriteSheet, new Rectangle(rectangle.X, rectangle.Y, 32, 128), new Rectangle(960, 0, 32, 128), Color.White * 0.3f);
        }
    }

    /// <summary>
    /// Only depth-1 grids get labels. The six Faces are drawn unscrolled, then in mode 4 the Cells
    /// are drawn shifted by ScrollOffset and clipped to the scrolled area.
    /// </summary>
    private void DrawPanelCells(MouseState mouseState)
    {
        ChunkSection section = GetActiveGrid();
        if (section != null && section.Depth == 1)
        {
            for (int i = 0; i < 6; i++)
            {
                DrawCellLabel(section.Faces[i], mouseState, 0);
            }
            // Saving the scissor rectangle and putting it back keeps the clip from leaking into
            // later draws.
            Rectangle scissorRectangle = GraphicsDevice.ScissorRectangle;
            GraphicsDevice.ScissorRectangle = GetScissorArea();
            if (CurrentMode == 4)
            {
                for (int j = 0; j < section.Cells.Length; j++)
                {
                    DrawCellLabel(section.Cells[j], mouseState, ScrollOffset);
                }
            }
            GraphicsDevice.ScissorRectangle = scissorRectangle;
        }
    }

    /// <summary>
    /// The label text is laid out like DrawCellLabel, but for an actor entry rather than a cell
    /// stack.
    /// </summary>
    private void DrawItemLabel(Actor x, MouseState mouseState, int offset)
    {
        if (x.Tool != null)
        {
            int left = x.X;
            int top = x.Y;
            // The dragged item is shifted by the mouse movement since the last frame, so its label
            // moves with the cursor.
            if (x == DraggedItem)
            {
                left += mouseState.X - LastMouseState.X;
                top += mouseState.Y - LastMouseState.Y;
            }
            // The scroll offset is added after the drag shift, so a dragged entry in the scrolled
            // list still lines up with its row.
            top += offset;
            // Kind 9 marks a hero entry; Tool.Y looks up Heroes, and any other kind draws
            // no label.
            if (x.Tool.X == 9)
            {
                ChunkData hero = Heroes[x.Tool.Y];
                // The three size components are joined with two separators from StringTable,
                // calling GetSize once per component.
                string text = string.Concat(new object[]
                {
                    hero.GetSize().X,
                    StringTable.Get(328274051),
                    hero.GetSize().Y,
                    StringTable.Get(328274075),
                    hero.GetSize().Z
                });
                // Each character moves the start 4 px left, so the size text ends near the same
                // right edge whatever its length; for example, 3 characters start at left + 42.
                DrawSmallText(left + 54 - 4 * text.Length, top + 53, text, Color.White);
                DrawSmallText(left + 9, top + 5, hero.Name, Color.White);
            }
        }
    }

    /// <summary>
    /// Draws a stack's count in the cell's lower right and its block title in the upper left; the
    /// focused cell follows the mouse by the same per-frame delta as a dragged item.
    /// </summary>
    private void DrawCellLabel(GridCell3 x, MouseState mouseState, int offset)
    {
        if (x.Stack != null)
        {
            int left = x.X;
            int top = x.Y;
            if (x == FocusedCell)
            {
                left += mouseState.X - LastMouseState.X;
                top += mouseState.Y - LastMouseState.Y;
            }
            top += offset;
            // This uses the same right-alignment rule: a count of 12 (2 characters) starts at left
            // + 46.
            string text = x.Stack.Count.ToString();
            DrawSmallText(left + 54 - 4 * text.Length, top + 53, text, Color.White);
            BlockType blockType = blockTypes[(int)x.Stack.Kind];
            DrawSmallText(left + 9, top + 5, blockType.Title, Color.White);
        }
    }

    /// <summary>
    /// The detail panel sits 1048 px into the 1248-px layout; for a 1920-wide screen, GetLayoutX is
    /// 336, so x is 1384.
    /// </summary>
    private int GetDetailX()
    {
        int x = GetLayoutX();
        x += 1048;
        return x;
    }

    private int GetDetailY()
    {
        // GetTopY plus one row is the footer line, so the panel starts 8 px below it; for a
        // 1080-high screen that gives 688 + 96 + 8 from the bottom, which is y = 496.
        int y = GetTopY() + GetRowHeight() + 8;
        return y;
    }

    private int GetDetailSize()
    {
        return 176;
    }

    /// <summary>
    /// Sets BaseEffect's parameter 0 to the screen size and clears the vertex buffer before
    /// DrawTileQuad binds its own. It requires piece.Stack to be non-null, which both callers check
    /// first.
    /// </summary>
    private void DrawCellHighlight(GridCell3 piece, MouseState mouseState)
    {
        Vector4 vector = new Vector4((float)screenWidth, (float)screenHeight, 0f, 1f);
        BaseEffect.Parameters[0].SetValue(vector);
        graphics.GraphicsDevice.SetVertexBuffer(null);
        GraphicsDevice.DepthStencilState = DepthStencilState.Default;
        GraphicsDevice.RasterizerState = RenderStates.MultisampledRasterizer;
        GraphicsDevice.BlendState = BlendState.AlphaBlend;
        DrawTileQuad(GetDetailX(), GetDetailY(), GetDetailSize(), GetDetailSize(), piece.Stack.Kind, mouseState);
    }

    /// <summary>
    /// The text starts 4 px below the 176-px preview square. For cells, the active grid's Depth
    /// chooses the table the stack's Kind is looked up in: blockTypes for depth 1, BlockTextures
    /// for depth 2 and BlockTypes for depth 3.
    /// </summary>
    private void DrawSelectionDetails(MouseState mouseState)
    {
        int y = GetDetailY() + GetDetailSize() + 4;
        int x = GetDetailX();
        if (CurrentMode == 4 && Selection != null)
        {
            if (Selection is GridCell3)
            {
                GridCell3 cell = Selection as GridCell3;
                if (cell.Stack == null)
                {
                    return;
                }
                switch (GetActiveGrid().Depth)
                {
                    case 1:
                        {
                            BlockType blockType = blockTypes[(int)cell.Stack.Kind];
                            if (blockType != null)
                            {
                                DrawMediumText(x, y, blockType.Name, Color.White, 1f);
                                // A gap of 24 px follows the name. With two drops, the header is
                                // at y + 24 and the drop lines are at y + 42 and y + 60.
                                y += 16;
                                y += 8;
                                if (blockType.Drops.Count > 0)
                                {
                                    DrawMediumText(x, y, StringTable.Get(328274067), Color.White, 1f);
                                    y += 18;
                                    foreach (ValuePair ingredient in blockType.Drops)
                                    {
                                        // Each drop line shows its weight, a separator and the
                                        // name of the block that the drop's Index points to.
                                        string text = ingredient.Weight.ToString() + StringTable.Get(328285052) + blockTypes[ingredient.Index].Name;
                                        DrawMediumText(x, y, text, Color.White, 1f);
                                        y += 18;
                                    }
                                }
                                return;
                            }
                            return;
                        }
                    case 2:
                        {
                            TintedItem texture = BlockTextures[(int)cell.Stack.Kind];
                            if (texture != null)
                            {
                                DrawMediumText(x, y, texture.Name, Color.White, 1f);
                                return;
                            }
                            return;
                        }
                    case 3:
                        {
                            ChunkMesh mesh = BlockTypes[(int)cell.Stack.Kind];
                            if (mesh != null)
                            {
                                DrawMediumText(x, y, mesh.Name, Color.White, 1f);
                                return;
                            }
                            return;
                        }
                    default:
                        return;
                }
            }
            else
            {
                // Any selection that is not a GridCell3 is handled as an Actor, and only kind-9
                // actors show details.
                Actor actor = Selection as Actor;
                if (actor.Tool != null)
                {
                    int kind = actor.Tool.X;
                    if (kind != 9)
                    {
                        return;
                    }
                    ChunkData hero = Heroes[actor.Tool.Y];
                    if (hero != null)
                    {
                        IntVector3 position = hero.GetSize();
                        DrawMediumText(x, y, hero.Name, Color.White, 1f);
                        y += 18;
                        // The hero's three size components are joined with the same separator used
                        // for drop lines.
                        DrawMediumText(x, y, position.X.ToString() + StringTable.Get(328285052) + position.Y.ToString() + StringTable.Get(328285052) + position.Z, Color.White, 1f);
                        y += 18;
                        y += 18;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Draws the 176-px preview at the detail position: depth-1 cells go through DrawCellHighlight,
    /// and kind-9 actors through DrawHeroIcon with their Heroes index.
    /// </summary>
    private void DrawSelectionTarget(MouseState mouseState)
    {
        int top = GetDetailY();
        int left = GetDetailX();
        int size = GetDetailSize();
        if (CurrentMode == 4 && Selection != null)
        {
            if (Selection is GridCell3)
            {
                GridCell3 cell = Selection as GridCell3;
                if (cell.Stack != null && GetActiveGrid().Depth == 1)
                {
                    DrawCellHighlight(cell, mouseState);
                    return;
                }
            }
            else
            {
                Actor actor = Selection as Actor;
                if (actor.Tool != null)
                {
                    int kind = actor.Tool.X;
                    if (kind != 9)
                    {
                        return;
                    }
                    DrawHeroIcon(left, top, size, size, actor.Tool.Y, false, mouseState);
                }
            }
        }
    }

    /// <summary>
    /// Actor icons are drawn first, so the active grid's cells are drawn over them.
    /// </summary>
    private void DrawPanels(MouseState mouseState)
    {
        DrawActorIcons(mouseState);
        DrawCellGroup(GetActiveGrid(), mouseState);
    }

    /// <summary>
    /// Faces are drawn unscrolled and never follow the mouse. Cells are drawn scrolled and clipped,
    /// except the focused cell, which is kept back in the loop.
    /// </summary>
    private void DrawCellGroup(ChunkSection x, MouseState mouseState)
    {
        if (x == null)
        {
            return;
        }
        for (int i = 0; i < 6; i++)
        {
            DrawGroupCell(x, x.Faces[i], mouseState, 0, false);
        }
        Rectangle scissorRectangle = GraphicsDevice.ScissorRectangle;
        GraphicsDevice.ScissorRectangle = GetScissorArea();
        GridCell3 focused = null;
        if (CurrentMode == 4)
        {
            for (int j = 0; j < x.Cells.Length; j++)
            {
                if (x.Cells[j] == FocusedCell)
                {
                    focused = x.Cells[j];
                }
                else
                {
                    DrawGroupCell(x, x.Cells[j], mouseState, ScrollOffset, false);
                }
            }
        }
        GraphicsDevice.ScissorRectangle = scissorRectangle;
        // The focused cell is drawn last and after the scissor is restored, so while it is being
        // dragged it stays on top and is not clipped to the list area.
        if (focused != null)
        {
            DrawGroupCell(x, focused, mouseState, ScrollOffset, true);
        }
    }

    /// <summary>
    /// ItemsByKind, keyed by the container's Depth, supplies the definitions that the stack's Kind
    /// indexes; a missing key, an empty stack or a null definition draws nothing.
    /// </summary>
    private void DrawGroupCell(ChunkSection container, GridCell3 x, MouseState mouseState, int offset, bool active)
    {
        ItemDefinition[] definitions = null;
        if (!ItemsByKind.TryGetValue(container.Depth, out definitions))
        {
            return;
        }
        if (x.Stack == null)
        {
            return;
        }
        int left = x.X;
        int top = x.Y;
        if (active)
        {
            left += mouseState.X - LastMouseState.X;
            top += mouseState.Y - LastMouseState.Y;
        }
        top += offset;
        ItemDefinition definition = definitions[(int)x.Stack.Kind];
        if (definition == null)
        {
            return;
        }
        int kind = container.Depth;
        // Depth picks the renderer. Depth 1 uses an atlas sprite when IsFaceVisible allows it and
        // a tile quad otherwise. Depth 2 uses DrawAtlasQuad, depths 5 and 3 use DrawBlockTypeIcon
        // (5 with Level/Limit, 3 with BaseLevel/BaseLimit), and any other depth draws nothing.
        if (kind == 1)
        {
            // For depth 1 the definition is taken as a BlockType, and its first face's primary
            // offsets pick the sprite.
            BlockType blockType = definition as BlockType;
            if (IsFaceVisible(2, x.Stack.Kind))
            {
                DrawAtlasSprite(left, top, blockType.Faces[0].Primary.OffsetX, blockType.Faces[0].Primary.OffsetY, 64, 64, x.Stack.Kind, mouseState);
                return;
            }
            DrawTileQuad(left, top, 64, 64, x.Stack.Kind, mouseState);
            return;
        }
        else if (kind == 2)
        {
            DrawAtlasQuad(left, top, definition.BaseLevel, definition.BaseLimit, 64, 64, x.Stack.Kind, mouseState);
            return;
        }
        else if (kind == 5)
        {
            DrawBlockTypeIcon(left, top, definition.Level, definition.Limit, 64, 64, x.Stack.Kind, mouseState);
            return;
        }
        else
        {
            if (kind != 3)
            {
                return;
            }
            DrawBlockTypeIcon(left, top, definition.BaseLevel, definition.BaseLimit, 64, 64, x.Stack.Kind, mouseState);
        }
    }

    private int GetPanelWidth()
    {
        return 832;
    }

    private int GetLayoutWidth()
    {
        return 1248;
    }

    /// <summary>
    /// This centers the 1248-px layout; for example, (1920 - 1248) / 2 = 336.
    /// </summary>
    private int GetLayoutX()
    {
        return (screenWidth - GetLayoutWidth()) / 2;
    }

    private int GetSidebarX()
    {
        // The sidebar is the centered 832-px panel plus 416; for 1920, (1920 - 832) / 2 + 416 =
        // 960, which is where DrawBackdrop's scrolled slot grid (layout x + 624) begins.
        int x = GetCenteredX();
        x += 32;
        x += 384;
        return x;
    }

    private Rectangle GetScissorArea()
    {
        // This is the 384x512 clip for the scrolled list: six 64-px columns and eight 64-px rows,
        // starting at the footer line.
        return new Rectangle(GetSidebarX(), GetFooterY(), 384, 512);
    }

    private int GetCenteredX()
    {
        return (screenWidth - GetPanelWidth()) / 2;
    }

    private int GetFooterY()
    {
        // For a 1080-high screen this is 488; GetTopY is always one GetRowHeight above it.
        return screenHeight - 80 - 512;
    }

    private int GetRowHeight()
    {
        return 96;
    }

    private int GetTopY()
    {
        return screenHeight - (592 + GetRowHeight());
    }

    private int GetFrameHeight()
    {
        return 96;
    }

    private float GetDimAlpha()
    {
        return 0.3f;
    }

    /// <summary>
    /// Every frame piece is drawn as three stacked layers from the sheet: black at 0.5, black at
    /// 0.7, then white at the dim alpha. Each row uses an 80-px left cap, a 64-px source stretched
    /// to fill the middle and an 80-px right cap.
    /// </summary>
    private void DrawBackdrop()
    {
        float alpha = GetDimAlpha();
        int left = GetLayoutX();
        // This equals GetTopY(), so the 96-px header ends at the footer line, where the slot grids
        // start.
        int top = screenHeight - 80 - 512 - 96;
        int totalWidth = GetLayoutWidth();
        int headerHeight = 96;
        spriteBatch.Draw(SpriteSheet, new Rectangle(left, top, 80, headerHeight), new Rectangle(0, 64, 80, headerHeight), Color.Black * 0.5f);
        spriteBatch.Draw(SpriteSheet, new Rectangle(left, top, 80, headerHeight), new Rectangle(0, 160, 80, headerHeight), Color.Black * 0.7f);
        spriteBatch.Draw(SpriteSheet, new Rectangle(left, top, 80, headerHeight), new Rectangle(0, 256, 80, headerHeight), Color.White * alpha);
        int columnX = left + 80;
        int width = totalWidth - 160;
        spriteBatch.Draw(SpriteSheet, new Rectangle(columnX, top, width, headerHeight), new Rectangle(100, 64, 64, headerHeight), Color.Black * 0.5f);
        spriteBatch.Draw(SpriteSheet, new Rectangle(columnX, top, width, headerHeight), new Rectangle(100, 160, 64, headerHeight), Color.Black * 0.7f);
        spriteBatch.Draw(SpriteSheet, new Rectangle(columnX, top, width, headerHeight), new Rectangle(100, 256, 64, headerHeight), Color.White * alpha);
        columnX = left + totalWidth - 80;
        spriteBatch.Draw(SpriteSheet, new Rectangle(columnX, top, 80, headerHeight), new Rectangle(784, 64, 80, headerHeight), Color.Black * 0.5f);
        spriteBatch.Draw(SpriteSheet, new Rectangle(columnX, top, 80, headerHeight), new Rectangle(784, 160, 80, headerHeight), Color.Black * 0.7f);
        spriteBatch.Draw(SpriteSheet, new Rectangle(columnX, top, 80, headerHeight), new Rectangle(784, 256, 80, headerHeight), Color.White * alpha);
        int rowY = top + headerHeight;
        columnX = left;
        // There are ten 64-px body rows below the header.
        for (int i = 0; i < 10; i++)
        {
            spriteBatch.Draw(SpriteSheet, new Rectangle(left, rowY, 80, 64), new Rectangle(0, 352, 80, 64), Color.Black * 0.5f);
            spriteBatch.Draw(SpriteSheet, new Rectangle(left, rowY, 80, 64), new Rectangle(0, 416, 80, 64), Color.Black * 0.7f);
            spriteBatch.Draw(SpriteSheet, new Rectangle(left, rowY, 80, 64), new Rectangle(0, 480, 80, 64), Color.White * alpha);
            columnX = left + 80;
            width = totalWidth - 160;
            spriteBatch.Draw(SpriteSheet, new Rectangle(columnX, rowY, width, 64), new Rectangle(100, 352, 64, 64), Color.Black * 0.5f);
            spriteBatch.Draw(SpriteSheet, new Rectangle(columnX, rowY, width, 64), new Rectangle(100, 416, 64, 64), Color.Black * 0.7f);
            spriteBatch.Draw(SpriteSheet, new Rectangle(columnX, rowY, width, 64), new Rectangle(100, 480, 64, 64), Color.White * alpha);
            columnX = left + totalWidth - 80;
            spriteBatch.Draw(SpriteSheet, new Rectangle(columnX, rowY, 80, 64), new Rectangle(784, 352, 80, 64), Color.Black * 0.5f);
            spriteBatch.Draw(SpriteSheet, new Rectangle(columnX, rowY, 80, 64), new Rectangle(784, 416, 80, 64), Color.Black * 0.7f);
            spriteBatch.Draw(SpriteSheet, new Rectangle(columnX, rowY, 80, 64), new Rectangle(784, 480, 80, 64), Color.White * alpha);
            rowY += 64;
        }
        rowY = top + headerHeight;
        // The fixed 6x8 slot grid starts at left + 240, and its right edge (left + 624) meets the
        // scrolled grid.
        for (int j = 0; j < 8; j++)
        {
            columnX = left + 48 + 192;
            for (int k = 0; k < 6; k++)
            {
                spriteBatch.Draw(SpriteSheet, new Rectangle(columnX, rowY, 64, 64), new Rectangle(192, 0, 64, 64), Color.White * 0.3f);
                columnX += 64;
            }
            rowY += 64;
        }
        Rectangle scissorRectangle = GraphicsDevice.ScissorRectangle;
        GraphicsDevice.ScissorRectangle = GetScissorArea();
        rowY = top + headerHeight;
        // The scrolled grid has 22 rows (1408 px) but is clipped to the 512-px scissor height, so
        // ScrollOffset slides it under the clip.
        for (int l = 0; l < 22; l++)
        {
            int y = rowY + ScrollOffset;
            columnX = left + 384 + 48 + 192;
            for (int m = 0; m < 6; m++)
            {
                spriteBatch.Draw(SpriteSheet, new Rectangle(columnX, y, 64, 64), new Rectangle(192, 0, 64, 64), Color.White * 0.3f);
                columnX += 64;
            }
            rowY += 64;
        }
        GraphicsDevice.ScissorRectangle = scissorRectangle;
        int destinationX = left + 48 + 192;
        int destinationY = top + 16;
        // The 768-px bar spans both six-column grids.
        spriteBatch.Draw(BarTexture, new Rectangle(destinationX, destinationY, 768, 80), new Rectangle(0, 0, 768, 80), Color.White);
        int destinationX2 = left + 768 + 48 + 192;
        int destinationY2 = top + headerHeight;
        // The 32x512 scroll track sits right after the scrolled grid, at left + 1008.
        spriteBatch.Draw(SpriteSheet, new Rectangle(destinationX2, destinationY2, 32, 512), new Rectangle(992, 0, 32, 512), Color.White * 0.3f);
        columnX = left + 16;
        rowY = top + headerHeight;
        spriteBatch.Draw(SpriteSheet, new Rectangle(columnX, rowY, 192, 32), new Rectangle(192, 544, 192, 32), Color.Black * 0.5f);
        spriteBatch.Draw(SpriteSheet, new Rectangle(columnX, rowY, 192, 32), new Rectangle(384, 544, 192, 32), Color.Black * 0.7f);
        spriteBatch.Draw(SpriteSheet, new Rectangle(columnX, rowY, 192, 32), new Rectangle(576, 544, 192, 32), Color.White * alpha);
        rowY += 32;
        // The side columns are a top cap, 14 middle pieces and a bottom cap: 16 x 32 = 512 px, the
        // same height as the grids.
        for (int n = 0; n < 14; n++)
        {
            spriteBatch.Draw(SpriteSheet, new Rectangle(columnX, rowY, 192, 32), new Rectangle(192, 560, 192, 32), Color.Black * 0.5f);
            spriteBatch.Draw(SpriteSheet, new Rectangle(columnX, rowY, 192, 32), new Rectangle(384, 560, 192, 32), Color.Black * 0.7f);
            spriteBatch.Draw(SpriteSheet, new Rectangle(columnX, rowY, 192, 32), new Rectangle(576, 560, 192, 32), Color.White * alpha);
            rowY += 32;
        }
        spriteBatch.Draw(SpriteSheet, new Rectangle(columnX, rowY, 192, 32), new Rectangle(192, 576, 192, 32), Color.Black * 0.5f);
        spriteBatch.Draw(SpriteSheet, new Rectangle(columnX, rowY, 192, 32), new Rectangle(384, 576, 192, 32), Color.Black * 0.7f);
        spriteBatch.Draw(SpriteSheet, new Rectangle(columnX, rowY, 192, 32), new Rectangle(576, 576, 192, 32), Color.White * alpha);
        // The right column starts at left + 1040, which mirrors the left column's 16-px margin
        // inside the 1248-px layout.
        columnX = ((left + 16 + 192) + 768) + 64;
        rowY = top + headerHeight;
        spriteBatch.Draw(SpriteSheet, new Rectangle(columnX, rowY, 192, 32), new Rectangle(192, 544, 192, 32), Color.Black * 0.5f);
        spriteBatch.Draw(SpriteSheet, new Rectangle(columnX, rowY, 192, 32), new Rectangle(384, 544, 192, 32), Color.Black * 0.7f);
        spriteBatch.Draw(SpriteSheet, new Rectangle(columnX, rowY, 192, 32), new Rectangle(576, 544, 192, 32), Color.White * alpha);
        rowY += 32;
        for (int row = 0; row < 14; row++)
        {
            spriteBatch.Draw(SpriteSheet, new Rectangle(columnX, rowY, 192, 32), new Rectangle(192, 560, 192, 32), Color.Black * 0.5f);
            spriteBatch.Draw(SpriteSheet, new Rectangle(columnX, rowY, 192, 32), new Rectangle(384, 560, 192, 32), Color.Black * 0.7f);
            spriteBatch.Draw(SpriteSheet, new Rectangle(columnX, rowY, 192, 32), new Rectangle(576, 560, 192, 32), Color.White * alpha);
            rowY += 32;
        }
        spriteBatch.Draw(SpriteSheet, new Rectangle(columnX, rowY, 192, 32), new Rectangle(192, 576, 192, 32), Color.Black * 0.5f);
        spriteBatch.Draw(SpriteSheet, new Rectangle(columnX, rowY, 192, 32), new Rectangle(384, 576, 192, 32), Color.Black * 0.7f);
        spriteBatch.Draw(SpriteSheet, new Rectangle(columnX, rowY, 192, 32), new Rectangle(576, 576, 192, 32), Color.White * alpha);
    }

    private void DrawAccentBar()
    {
        // A 64x16 strip is drawn 80 px from the right edge, tinted the same yellow as log text.
        int destinationX = screenWidth - 80;
        int destinationY = 16;
        Color color = new Color(223, 214, 74);
        spriteBatch.Draw(BarTexture, new Rectangle(destinationX, destinationY, 64, 16), new Rectangle(704, 128, 64, 16), color);
    }

    /// <summary>
    /// Source type 0 draws a blue prefix (the ChunkHandles entry's name, or a default string)
    /// followed by the text in yellow; type 1 draws the whole text in grey; any other type draws
    /// nothing.
    /// </summary>
    private void DrawLogLine(GameTime gameTime, string text, byte textSourceType, byte textSourceIndex, int horizontalPosition, int verticalPosition, double textBeginSecond, bool fade)
    {
        Color color = new Color(223, 214, 74);
        Color color2 = new Color(128, 128, 128);
        Color color3 = new Color(142, 208, 255);
        float alpha = 1f;
        if (fade)
        {
            // Fading passes GetEaseProgress the moment ten seconds after the line began, together
            // with the current time.
            alpha = GetEaseProgress(textBeginSecond + 10.0, gameTime.TotalGameTime.TotalSeconds);
        }
        string prefix;
        if (textSourceType != 0)
        {
            if (textSourceType != 1)
            {
                return;
            }
            DrawMediumText(horizontalPosition, verticalPosition, text, color2, alpha);
        }
        else
        {
            prefix = StringTable.Get(328274082);
            // ChunkHandles is read under LogLock.
            lock (LogLock)
            {
                Layer layer = ChunkHandles[(int)textSourceIndex];
                if (layer != null)
                {
                    prefix = layer.Name;
                }
                prefix += StringTable.Get(328279948);
            }
            DrawMediumText(horizontalPosition, verticalPosition, prefix, color3, alpha);
            // The text is placed 8 px per prefix character to the right of the prefix.
            DrawMediumText(horizontalPosition + prefix.Length * 8, verticalPosition, text, color, alpha);
            return;
        }
    }

    /// <summary>
    /// Lines stack upward 16 px at a time from 96 px above the bottom edge. For a 1080-high screen
    /// the first line is at y = 984; in mode 9 the status line takes that slot and the messages
    /// start at 968.
    /// </summary>
    private void DrawLog(GameTime gameTime)
    {
        Color color = new Color(223, 214, 74);
        Color color2 = new Color(128, 128, 128);
        new Color(142, 208, 255);
        bool fade = true;
        int verticalPosition = screenHeight - 80;
        verticalPosition -= 16;
        // In mode 9 a status line is drawn without fading, and fading is also turned off for every
        // timed message below it.
        if (CurrentMode == 9)
        {
            fade = false;
            DrawMediumText(0, verticalPosition, StringTable.Get(328274100), color2, 1f);
            DrawLogLine(gameTime, StatusText, 1, 0, 8, verticalPosition, 0.0, false);
            verticalPosition -= 16;
        }
        // TimedMessages is enumerated under EntriesLock, and at most 32 lines are drawn.
        lock (EntriesLock)
        {
            int count = 0;
            foreach (ItemSlot text in TimedMessages)
            {
                // A negative Timeout marks a message that has not yet been shown; stamping it with
                // the current time starts its fade clock when it first appears rather than when it
                // was queued.
                if (text.Timeout < 0.0)
                {
                    text.Timeout = gameTime.TotalGameTime.TotalSeconds;
                }
                // The message's Level is passed as the source type and its Kind as the
                // ChunkHandles index.
                DrawLogLine(gameTime, text.Label, text.Level, text.Kind, 0, verticalPosition, text.Timeout, fade);
                verticalPosition -= 16;
                count++;
                if (count >= 32)
                {
                    break;
                }
            }
        }
    }
}
