/*
 * Handles mouse and keyboard input for the free-look camera, the menu panels and a drag-and-drop
 * slot screen, and writes and reads save files. UpdateCurrentScreen picks a handler from
 * CurrentMode. A click on a panel entry goes to HandleMenuAction, which switches CurrentMode,
 * starts a level transition or queues a load. Every frame's press and release checks compare the
 * new state with PreviousMouse, so that field must hold the previous frame's mouse state. A save
 * is a series of tagged records. LoadGame and ReadSaveName peek at the first tag to get the
 * version, rewind, then hand off to a version-4 reader or a legacy reader, and loaded columns are
 * queued on pendingColumns.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;

using Microsoft.Xna.Framework.Input;

public sealed partial class MainGame : Game
{
    /// <summary>
    /// Returns the seconds between repeated actions while a mouse button is held. It depends on the
    /// Tool.X of the selected panel: 8 gives 0.05, 11 gives 0.1, and any other value, or no tool,
    /// gives 0.25. Panels[selectedIndex] must exist, or the indexer throws before the null check.
    /// </summary>
    private float GetRepeatDelay()
    {
        if (Panels[selectedIndex].Tool != null)
        {
            if (Panels[selectedIndex].Tool.X == 8)
            {
                return 0.05f;
            }
            if (Panels[selectedIndex].Tool.X == 11)
            {
                return 0.1f;
            }
        }
        return 0.25f;
    }

    /// <summary>
    /// Steps Brightness up through 1, 2 and 4. At 4, or at any value outside the switch, it leaves
    /// the field unchanged.
    /// </summary>
    private void ZoomIn()
    {
        switch (Brightness)
        {
            case 1:
                Brightness = 2;
                return;
            case 2:
                Brightness = 4;
                return;
        }
    }

    /// <summary>
    /// Mirror of ZoomIn, stepping Brightness down through 4, 2 and 1. At 1, or at any other value,
    /// nothing changes.
    /// </summary>
    private void ZoomOut()
    {
        switch (Brightness)
        {
            case 4:
                Brightness = 2;
                return;
            case 2:
                Brightness = 1;
                return;
        }
    }

    /// <summary>
    /// Runs mouse look for gameplay. It applies wheel zoom, fires click actions on press and
    /// repeats them while held, turns the cursor offset from screen centre into rotation, and then
    /// recentres the cursor so the next frame measures only new motion.
    /// </summary>
    private void UpdateCameraFromMouse(MouseState state, GameTime time)
    {
        try
        {
            // Any wheel change gives exactly one zoom step per frame, whatever the size of the
            // scroll.
            if (state.ScrollWheelValue > PreviousMouse.ScrollWheelValue)
            {
                ZoomIn();
            }
            if (state.ScrollWheelValue < PreviousMouse.ScrollWheelValue)
            {
                ZoomOut();
            }

            // Releasing a button ends its repeat mode. This runs before the press checks, so a
            // release and a new press in the same frame start cleanly.
            if (state.RightButton == ButtonState.Released)
            {
                isPaused = false;
            }
            if (state.LeftButton == ButtonState.Released)
            {
                isLoading = false;
            }

            // Only the frame on which the button goes from released to pressed fires at once. That
            // shot also stamps elapsedSeconds, so the first repeat waits a full delay.
            if (state.RightButton == ButtonState.Pressed && PreviousMouse.RightButton == ButtonState.Released)
            {
                isPaused = true;
                elapsedSeconds = time.TotalGameTime.TotalSeconds;
                ProcessSecondaryInput();
            }
            if (state.LeftButton == ButtonState.Pressed && PreviousMouse.LeftButton == ButtonState.Released)
            {
                isLoading = true;
                elapsedSeconds = time.TotalGameTime.TotalSeconds;
                ProcessActionInput();
            }
            // Both repeat branches use the same elapsedSeconds stamp. When either one fires, it
            // resets the timer for the other.
            float delay = GetRepeatDelay();
            if (isPaused)
            {
                if (time.TotalGameTime.TotalSeconds - elapsedSeconds > delay)
                {
                    elapsedSeconds = time.TotalGameTime.TotalSeconds;
                    ProcessSecondaryInput();
                }
            }
            if (isLoading)
            {
                if (time.TotalGameTime.TotalSeconds - elapsedSeconds > delay)
                {
                    elapsedSeconds = time.TotalGameTime.TotalSeconds;
                    ProcessActionInput();
                }
            }

            // The cursor's offset from centre is scaled so that a full screen height or width
            // equals 1.5π radians. For example, with screenHeight 600 and the cursor at y 400
            // against a centre of 300, the change is 100/600·1.5π ≈ 0.785.
            int centerX = screenWidth / 2;
            int centerY = screenHeight / 2;
            float deltaY = (float)((float)(state.Y - centerY) / (float)screenHeight * Math.PI * 1.5);
            if (invertVertical)
            {
                deltaY = -deltaY;
            }
            // Vertical cursor motion feeds yaw. Horizontal motion feeds pitch further down.
            yaw = yaw + deltaY;

            // Yaw is clamped to ±1.5393804 radians. Pitch is left to grow without a clamp.
            if (yaw < -1.5393804f)
            {
                yaw = -1.5393804f;
            }

            if (yaw > 1.5393804f)
            {
                yaw = 1.5393804f;
            }

            float deltaX = (float)((float)(state.X - centerX) / (float)screenWidth * Math.PI * 1.5);

            pitch = pitch + deltaX;

            // The rotation cache must be rebuilt after yaw and pitch change, before anything reads
            // it this frame.
            UpdateRotationCache();

            // Moving the cursor back to centre makes the next frame's offset the new movement
            // alone. Without it the same offset would be added again every frame.
            Mouse.SetPosition(screenWidth / 2, screenHeight / 2);

            // Integer halving means this is exactly 0.5 only for even sizes. For a width of 801 it
            // gives 400/801.
            camera2.X = (float)centerX / (float)screenWidth;
            camera2.Y = (float)centerY / (float)screenHeight;
        }
        catch (Exception ee)
        {
            // Any exception is written to the log and shown as a label instead of being thrown out
            // of the update.
            AppLog.AppendLine(StringTable.GetUnsigned(328271133) + ee.ToString());
            SharedState.SetLabel(StringTable.GetUnsigned(328271133) + ee.ToString());
        }
    }

    /// <summary>
    /// Passes level as the mode for BeginTransition, with level index 2 and 4 players on every
    /// call.
    /// </summary>
    private void EnterLevel(int level, GameTime time)
    {
        BeginTransition(level, 2, 4, time);
    }

    /// <summary>
    /// Stops audio, stores the new mode, level and player count, and sets the display flags. It
    /// then marks GameState 3 with FillRatioB reset and drops back to gameplay view.
    /// </summary>
    private void BeginTransition(int newMode, int levelIndex, int players, GameTime time)
    {
        StopAudio();
        mode = newMode;
        CurrentLevel = levelIndex;

        ShowSpriteStats = true;
        ShowFps = false;

        maxPlayers = players;
        StateStartTime = (float)time.TotalGameTime.TotalSeconds;
        // GameState and FillRatioB are written together inside stateLock, so any code that takes
        // the same lock sees both changes at once.
        lock (stateLock)
        {
            GameState = 3;
            FillRatioB = 0f;
        }
        ReturnToGameplay();
    }

    /// <summary>
    /// Builds an array indexed by each item's Stack.Kind, holding the face or cell that carries it.
    /// Slots with no Stack are skipped, and indexes with no matching item stay null. Cells are
    /// written after faces, so a cell wins over a face with the same Kind. Every Kind must be below
    /// count, or the store throws.
    /// </summary>
    private GridCell3[] BuildSlotArray(ChunkSection section, int count)
    {

        GridCell3[] g = new GridCell3[count];

        for (int i = 0; i < section.Faces.Length; i++)
        {
            if (section.Faces[i].Stack != null)
            {
                g[section.Faces[i].Stack.Kind] = section.Faces[i];
            }
        }
        for (int i = 0; i < section.Cells.Length; i++)
        {
            if (section.Cells[i].Stack != null)
            {
                g[section.Cells[i].Stack.Kind] = section.Cells[i];
            }
        }
        return g;
    }

    /// <summary>
    /// Runs the action for a clicked panel entry by its Id, usually by setting CurrentMode. It
    /// returns false only for Id 3, which exits. Ids not listed do nothing and return true.
    /// </summary>
    private bool HandleMenuAction(Entry entry, GameTime time)
    {
        switch (entry.Id)
        {

            case 0:
                CurrentMode = 7;
                break;
            case 1:
                LoadSaveSlots();
                LayoutPanel(levelPanel, screenWidth, screenHeight, font);
                CurrentMode = 2;
                break;
            case 2:
                // In debug mode this entry, like Id 13, only plays the click sound and does not
                // open its screen.
                if (IsDebugMode)
                {
                    this.clickSound.Play();
                }
                else
                {
                    LoadSaveSlots();
                    LayoutPanel(frontPanel, screenWidth, screenHeight, font);
                    CurrentMode = 3;
                }
                break;
            case 3:
                // StateStartTime and GameState 4 are set inside stateLock before Exit is
                // requested. The false return lets UpdatePanel report the exit to its caller.
                lock (stateLock)
                {
                    StateStartTime = (float)time.TotalGameTime.TotalSeconds;
                    GameState = 4;
                    this.Exit();
                }
                ReturnToGameplay();
                return false;
            case 12:
                this.EnterLevel(0, time);
                break;
            case 13:
                if (IsDebugMode)
                {
                    this.clickSound.Play();
                }
                else
                {
                    CurrentMode = 10;
                }
                break;
            case 14:
                CurrentMode = 8;
                break;
            case 35:
                this.BeginTransition(1, 0, 32, time);
                break;
            case 36:
                this.BeginTransition(1, 2, 32, time);
                break;
            // Title and Caption are copied into statusText and errorText. SaveProgress later uses
            // errorText as the file path. Text capture starts so that UpdateKeyboard can collect
            // typed input.
            case 100:

                statusText = entry.Title;
                errorText = entry.Caption;

                sceneController.StartCapture();

                CurrentMode = 6;

                break;
            // Audio stops first, then the entry's Caption is handed to RequestLoadLevel as the map
            // name.
            case 101:

                StopAudio();
                this.RequestLoadLevel(entry.Caption);
                ReturnToGameplay();
                break;
            case 150:
                CurrentMode = 11;
                break;
        }
        return true;
    }
    /// <summary>
    /// Hit-tests a 64×64 toolbar slot and handles drag-and-drop. A press over the slot marks it as
    /// the drag source. A release over a different slot swaps the two Tool values. A release over
    /// the source slot swaps nothing.
    /// </summary>
    private void UpdateToolbarSlot(Actor slot, MouseState state)
    {
        slot.IsHovered = false;
        if (state.X >= slot.X && state.Y >= slot.Y && state.X < slot.X + 64 && state.Y < slot.Y + 64)
        {
            slot.IsHovered = true;
            Selection = slot;
            if (state.LeftButton == ButtonState.Pressed && PreviousMouse.LeftButton == ButtonState.Released)
            {
                DraggedItem = slot;
                LastMouseState = state;
            }
            if (state.LeftButton == ButtonState.Released && PreviousMouse.LeftButton == ButtonState.Pressed)
            {

                if (DraggedItem != null && DraggedItem != slot)
                {
                    Coordinate u = slot.Tool;
                    slot.Tool = DraggedItem.Tool;
                    DraggedItem.Tool = u;
                }
                // This only clears the drag when the release lands over this slot.
                // UpdateGridScreen clears it on a release anywhere.
                DraggedItem = null;

            }
        }
    }

    /// <summary>
    /// Works like UpdateToolbarSlot but swaps Stack between grid cells. The offset is added to Y so
    /// a scrolled cell is hit-tested where it is drawn.
    /// </summary>
    private void UpdateGridSlot(GridCell3 cell, MouseState state, int offset)
    {
        cell.IsHovered = false;
        Microsoft.Xna.Framework.Rectangle st = new Microsoft.Xna.Framework.Rectangle(cell.X, cell.Y + offset, 64, 64);
        if (st.Contains(new Point(state.X, state.Y)))
        {
            cell.IsHovered = true;
            Selection = cell;
            if (state.LeftButton == ButtonState.Pressed && PreviousMouse.LeftButton == ButtonState.Released)
            {
                FocusedCell = cell;
                LastMouseState = state;
            }
            if (state.LeftButton == ButtonState.Released && PreviousMouse.LeftButton == ButtonState.Pressed)
            {

                if (FocusedCell != null && FocusedCell != cell)
                {
                    Occupancy e = cell.Stack;
                    cell.Stack = FocusedCell.Stack;
                    FocusedCell.Stack = e;
                }
                FocusedCell = null;

            }
        }
    }

    /// <summary>
    /// Gives the scroll thumb as a 32×128 box. It sits 800 pixels right of the centred grid origin,
    /// and its top is the footer Y plus the current scrollOffset.
    /// </summary>
    private Microsoft.Xna.Framework.Rectangle GetScrollBarBounds(MouseState state)
    {
        int startX = GetCenteredX();
        int startY = GetFooterY();
        int y = startY + scrollOffset;

        Microsoft.Xna.Framework.Rectangle ret = new Microsoft.Xna.Framework.Rectangle(startX + 768 + 32, y, 32, 128);

        return ret;
    }

    /// <summary>
    /// Chooses the layout that matches the selected tool's X: 8, 10 and 11 each map to their own
    /// layout, and any other value maps to TopLeftLayout. It returns null when nothing is selected,
    /// and the grid screen then handles only toolbars and scrolling.
    /// </summary>
    private ChunkSection GetActiveGrid()
    {
        Coordinate s = Panels[selectedIndex].Tool;
        if (s != null)
        {
            switch (s.X)
            {
                case 8:
                    return TopRightLayout;

                case 10:
                    return BottomLeftLayout;

                case 11:
                    return BottomRightLayout;

                default:
                    return TopLeftLayout;
            }
        }
        return null;
    }
    /// <summary>
    /// Update for the slot screen. Selection is cleared first so that only the slot under the
    /// cursor this frame sets it again.
    /// </summary>
    private void UpdateGridScreen(MouseState state, GameTime time)
    {

        Selection = null; ChunkSection md = GetActiveGrid();

        if (md != null)
        {
            // The loop assumes at least six faces in the active layout.
            for (int i = 0; i < 6; i++)
            {
                this.UpdateGridSlot(md.Faces[i], state, 0);
            }

            // Scrolled cells are only hit-tested while the cursor is inside the scissor area.
            // Cells scrolled out of view can't be hovered or dropped onto through the area around
            // it.
            Rectangle mhr = GetScissorArea();
            if (mhr.Contains(new Point(state.X, state.Y)))
            {
                for (int i = 0; i < md.Cells.Length; i++)
                {
                    this.UpdateGridSlot(md.Cells[i], state, ScrollOffset);
                }
            }



        }

        // The first six Panels are always processed, so Panels must hold at least six entries.
        for (int i = 0; i < 6; i++)
        {
            this.UpdateToolbarSlot(Panels[i], state);
        }
        for (int i = 0; i < GridCells.Length; i++)
        {
            this.UpdateToolbarSlot(GridCells[i], state);
        }
        // A press on the thumb starts a scroll drag. It saves the current scrollOffset in
        // flashTicks and the press position in LastMouseState.
        if (state.LeftButton == ButtonState.Pressed && PreviousMouse.LeftButton == ButtonState.Released)
        {
            if (this.GetScrollBarBounds(state).Contains(new Point(state.X, state.Y)))
            {
                flashTicks = scrollOffset;
                LastMouseState = state;
                isShaking = true;
            }

        }

        // While dragging, the offset is the start value plus vertical mouse travel, clamped to
        // 0..384, and the cell offset is −2 times that. Starting at 100 and dragging down 50 gives
        // 150, and ScrollOffset becomes −300.
        if (isShaking)
        {
            int dy = state.Y - LastMouseState.Y;
            scrollOffset = flashTicks + dy;
            if (scrollOffset < 0)
            {
                scrollOffset = 0;
            }
            if (scrollOffset > 384)
            {
                scrollOffset = 384;
            }
            ScrollOffset = -scrollOffset * 2;
        }


        // A release anywhere ends the scroll drag and both slot drags, including one dropped
        // outside every slot.
        if (state.LeftButton == ButtonState.Released && (PreviousMouse.LeftButton == ButtonState.Pressed))
        {
            isShaking = false;
            FocusedCell = null;
            DraggedItem = null;
        }

    }
    /// <summary>
    /// Hit-tests each entry of a panel, runs its action on a fresh click and sets IsLocked on the
    /// hovered entry. It also handles dragging the panel's scroll bar. It returns false if any
    /// clicked action returned false, and keeps processing the rest of the entries.
    /// </summary>
    private bool UpdatePanel(ViewState chr, MouseState state, GameTime time)
    {
        bool ret = true;

        for (int i = 0; i < chr.Entries.Count; i++)
        {

            Entry d = chr.Entries[i];

            // The entry's box uses Height as X and Width plus the panel Scroll as Y. Its width is
            // 16 pixels per title character and its height is Entry.DefaultWidth.
            Microsoft.Xna.Framework.Rectangle tr = new Microsoft.Xna.Framework.Rectangle(d.Height, d.Width + chr.Scroll, d.Title.Length * 16, Entry.DefaultWidth);
            d.IsLocked = false;
            if (tr.Contains(new Point(state.X, state.Y)))
            {

                if (state.LeftButton == ButtonState.Pressed && PreviousMouse.LeftButton == ButtonState.Released)
                {

                    if (!HandleMenuAction(d, time))
                        ret = false;

                }


                d.IsLocked = true;
            }


        }

        // A press inside ItemBounds starts a scroll drag. The current RowOffset is saved in
        // Selected and the mouse state in Mouse.
        if (state.LeftButton == ButtonState.Pressed && PreviousMouse.LeftButton == ButtonState.Released)
        {
            if (chr.ItemBounds().Contains(new Point(state.X, state.Y)))
            {
                chr.Selected = chr.RowOffset;
                chr.Mouse = state;
                chr.Pressed = true;

            }

        }

        // RowOffset is the start value plus vertical travel, clamped to 0..128. Content is
        // scrolled by that fraction of however much Frame exceeds 256. With Frame 512 and
        // RowOffset 64, lk is 256 and the ratio 0.5, so Scroll is −128. When Frame is 256 or less,
        // Scroll is 0.
        if (chr.Pressed)
        {
            int dy = state.Y - chr.Mouse.Y;
            chr.RowOffset = chr.Selected + dy;
            if (chr.RowOffset < 0)
            {
                chr.RowOffset = 0;
            }
            if (chr.RowOffset > 128)
            {
                chr.RowOffset = 128;
            }
            double lk = chr.Frame - 256;
            int xd = 0;
            if (lk > 0)
            {
                double ratio = (double)chr.RowOffset / 128;
                xd = -(int)Math.Ceiling(ratio * lk);
            }
            chr.Scroll = xd;
        }

        if (state.LeftButton == ButtonState.Released && (PreviousMouse.LeftButton == ButtonState.Pressed))
        {
            chr.Pressed = false;
        }


        return ret;
    }
    /// <summary>
    /// Sends the frame to the handler for CurrentMode and returns the panel result. Modes with no
    /// case, and the camera and grid modes, return true.
    /// </summary>
    private bool UpdateCurrentScreen(MouseState mouseState, GameTime t)
    {
        bool flipPage = true;
        try
        {
            // Panel modes each pair with one ViewState. Mode 4 is the slot screen opened by
            // ShowEditor.
            switch (CurrentMode)
            {
                case 0:
                    this.UpdateCameraFromMouse(mouseState, t);
                    break;
                case 5:
                    flipPage = this.UpdatePanel(inputQueueA, mouseState, t);
                    break;
                case 1:
                    flipPage = this.UpdatePanel(bottomPanel, mouseState, t);
                    break;
                case 2:
                    flipPage = this.UpdatePanel(levelPanel, mouseState, t);
                    break;
                case 3:
                    flipPage = this.UpdatePanel(frontPanel, mouseState, t);
                    break;
                case 7:
                    flipPage = this.UpdatePanel(backPanel, mouseState, t);
                    break;
                case 10:
                    flipPage = this.UpdatePanel(eventQueueB, mouseState, t);
                    break;
                case 8:
                    flipPage = this.UpdatePanel(eventQueueC, mouseState, t);
                    break;
                case 4:
                    this.UpdateGridScreen(mouseState, t);
                    break;
                default:
                    break;
            }
        }
        catch (Exception ee)
        {
            // On an exception, the error is logged and shown, and flipPage keeps whatever value it
            // held.
            AppLog.AppendLine("Client Error: " + ee.ToString());
            SharedState.SetLabel("Client Error: " + ee.ToString());
        }
        return flipPage;
    }

    private void ReadRecordPayload(BinaryReader reader, Blueprint blueprint)
    {
    }

    /// <summary>
    /// Writes one column as a tag 2 record: the tag, an Int32 byte count, then the bytes. The
    /// contents go into a MemoryStream first because the count has to come before them. ReadRecords
    /// uses that count to know where the block ends.
    /// </summary>
    private void WriteRecord(BinaryWriter writer, ChunkColumn column)
    {
        writer.Write((ushort)2);
        MemoryStream outdata = new MemoryStream();

        BinaryWriter recordWriter = new BinaryWriter(outdata);

        this.WriteRecordContents(recordWriter, column);
        writer.Write((Int32)outdata.Length);
        outdata.WriteTo(writer.BaseStream);
    }

    /// <summary>
    /// Writes the column's inner records. First comes tag 12 with its three Int32 key parts (length
    /// 12). Then a tag 22 record for each present chunk, holding a one-byte index followed by the
    /// wall data. Then a tag 14 record for each Blueprint in Observers.
    /// </summary>
    private void WriteRecordContents(BinaryWriter writer, ChunkColumn column)
    {

        writer.Write((ushort)12);
        writer.Write(12);
        writer.Write(column.ChunkKey.X);
        writer.Write(column.ChunkKey.Y);
        writer.Write(column.ChunkKey.Z);


        // There are 32 chunk slots. Empty slots write nothing, and the loader rebuilds only the
        // indexes it finds.
        for (int j = 0; j < 32; j++)
        {
            TileChunk chunk = column.GetChunk(j);
            if(chunk!=null)
            {
              
                MemoryStream chunkData = new MemoryStream();
                BinaryWriter chunkWriter = new BinaryWriter(chunkData);
                // The tag goes straight to the outer writer. The index and wall data are buffered
                // so their length can be written first.
                writer.Write((ushort)22);

                chunkWriter.Write((byte)j);
                chunk.SaveTileWalls(chunkWriter);

                writer.Write((Int32)chunkData.Length);
                chunkData.WriteTo(writer.BaseStream);

            }


        }
        foreach (Blueprint r in column.Observers)
        {
            writer.Write((ushort)14);


            MemoryStream chunkData = new MemoryStream();

            BinaryWriter blueprintWriter = new BinaryWriter(chunkData);

            r.Save(blueprintWriter);

            writer.Write((Int32)chunkData.Length);
            chunkData.WriteTo(writer.BaseStream);

        }
        
    }


    /// <summary>
    /// Writes a full save. It starts with a tag 0 header carrying the version and no length field.
    /// Fixed-size records follow for mode, base block id, level, elapsed seconds, name and camera.
    /// Then come occupied face and cell slots of TopLeftLayout, and a tag 2 record for each column.
    /// </summary>
    private void SaveGame(Stream fs)
    {
        BinaryWriter rd = new BinaryWriter(fs);
        Int32 version = 5;

        // Tag 0 carries the version directly, not a length. LoadGame and ReadSaveName read it as
        // the version, and the V4 readers skip nothing for it.
        rd.Write((ushort)0);
        rd.Write(version);


        // Each of the following records is a ushort tag, an Int32 length, then a value of that
        // many bytes: 1 for the mode byte, 4 for each Int32, 8 for the double.
        rd.Write((ushort)7);
        rd.Write(1);
        rd.Write((byte)mode);

        rd.Write((ushort)8);
        rd.Write(4);
        rd.Write(BaseBlockId);

        rd.Write((ushort)9);
        rd.Write(4);
        rd.Write((int)CurrentLevel);

        rd.Write((ushort)10);
        rd.Write(8);
        rd.Write(ElapsedSeconds);

        rd.Write((ushort)3);
        rd.Write(16);

        // PadRight makes the name at least 16 characters, and ToCharArray(0, 16) cuts longer
        // names, so exactly 16 chars are always written. ReadSaveNameV4 reads them back with
        // ReadChars(16).
        string header = statusText.PadRight(16);
        rd.Write(header.ToCharArray(0, 16));


        // Length 24 matches the three ReadDouble calls the V4 loader makes when the version is
        // above 1.
        rd.Write((ushort)1);
        rd.Write(24);
        rd.Write(cameraPosition.X);
        rd.Write(cameraPosition.Y);
        rd.Write(cameraPosition.Z);


        // Length 9 is the Int32 slot index, the one-byte Kind and the Int32 Count, as the loader
        // reads them. Empty slots are not written and stay empty on load.
        for (int j = 0; j < TopLeftLayout.Faces.Length; j++)
        {
            if (TopLeftLayout.Faces[j].Stack != null)
            {
                rd.Write((ushort)4);
                rd.Write(9);
                rd.Write(j);
                rd.Write(TopLeftLayout.Faces[j].Stack.Kind);
                rd.Write(TopLeftLayout.Faces[j].Stack.Count);

            }
        }
        for (int j = 0; j < TopLeftLayout.Cells.Length; j++)
        {
            if (TopLeftLayout.Cells[j].Stack != null)
            {
                rd.Write((ushort)5);
                rd.Write(9);
                rd.Write(j);
                rd.Write(TopLeftLayout.Cells[j].Stack.Kind);
                rd.Write(TopLeftLayout.Cells[j].Stack.Count);

            }
        }

        // activeItems are written before pendingColumns. On load, every column read back is appended to pendingColumns.
        foreach (ChunkColumn c in activeItems)
            this.WriteRecord(rd, c);


        foreach (ChunkColumn p in pendingColumns)
        {

            this.WriteRecord(rd, p);
        }

    }

    /// <summary>
    /// Returns the save's display name without loading it. If the first tag isn't 0, version stays
    /// 1 and the legacy reader is used. Both paths rewind, so the stream must be seekable.
    /// </summary>
    private string ReadSaveName(Stream fs)
    {
        int version = 1;

        BinaryReader reader = new BinaryReader(fs);

        ushort tag = reader.ReadUInt16();
        if (tag == 0)
        {
            version = reader.ReadInt32();

        }

        if (version >= 4)
        {
            fs.Seek(0, SeekOrigin.Begin);
            return this.ReadSaveNameV4(fs);
        }
        else
        {
            fs.Seek(0, SeekOrigin.Begin);
            return this.ReadSaveNameV1(fs);
        }

    }

    /// <summary>
    /// Walks tagged records from the start of the file, skipping each by its length, until tag 3
    /// gives the 16-character name. Running past the end or any read error gives "unnamed".
    /// </summary>
    private string ReadSaveNameV4(Stream fs)
    {

        string nm;

        try
        {
            BinaryReader reader = new BinaryReader(fs);

            while (true)
            {
                ushort tag = reader.ReadUInt16();
                // The Int32 after tag 0 is the version, not a length, so nothing is skipped.
                if (tag == 0)
                {
                    Int32 length = reader.ReadInt32();

                }
                else if (tag == 3)
                {
                    Int32 length = reader.ReadInt32();
                    nm = new string(reader.ReadChars(16));
                    break;
                }
                else
                {
                    Int32 length = reader.ReadInt32();
                    reader.BaseStream.Seek(length, SeekOrigin.Current);
                }

            }


        }
        catch (EndOfStreamException)
        {
            nm = "unnamed";
        }
        catch (Exception)
        {
            nm = "unnamed";
        }

        return nm;
    }

    /// <summary>
    /// Legacy records carry no lengths, so the payload size of each known tag is fixed here. Tag 3
    /// returns the name, and any unknown tag before it returns a table string. Reaching the end of
    /// the stream gives an empty string, and other errors give "unnamed".
    /// </summary>
    private string ReadSaveNameV1(Stream fs)
    {

        string nm;

        try
        {
            BinaryReader reader = new BinaryReader(fs);

            while (true)
            {
                ushort tag = reader.ReadUInt16();

                switch (tag)
                {
                    case 0:
                        reader.ReadInt32();
                        break;

                    case 7:
                        reader.ReadByte();
                        break;

                    case 8:
                        reader.ReadInt32();
                        break;
                    case 10:
                        reader.ReadDouble();
                        break;
                    case 9:
                        reader.ReadInt32();
                        break;

                    case 3:
                        return new string(reader.ReadChars(16));

                    default:
                        return StringTable.GetUnsigned(328271160);
                }

            }
        }
        catch (EndOfStreamException)
        {
            nm = string.Empty;
        }
        catch (Exception)
        {
            nm = "unnamed";
        }

        return nm;
    }

    /// <summary>
    /// Resets HalfUnit, BaseBlockId, mode, CurrentLevel and ElapsedSeconds to defaults before
    /// reading, so a file without a given record keeps the default. It then routes by version like
    /// ReadSaveName. Any failure is logged and reported through SendMessage with code 2.
    /// </summary>
    private void LoadGame(Stream fs)
    {
        try
        {
            int version = 1;
            TileTable.HalfUnit = 0.5f;
            BaseBlockId = 87;
            mode = 0;
            CurrentLevel = 1;
            ElapsedSeconds = 45d;

            BinaryReader reader = new BinaryReader(fs);

            ushort tag = reader.ReadUInt16();
            if (tag == 0)
            {
                version = reader.ReadInt32();
            }

            if (version >= 4)
            {
                fs.Seek(0, SeekOrigin.Begin);
                LoadGameV4(fs);
            }
            else
            {
                fs.Seek(0, SeekOrigin.Begin);
                LoadGameLegacy(fs);
            }
        }
        catch (Exception ex)
        {
            AppLog.AppendLine(ex.ToString());
            this.SendMessage(StringTable.GetUnsigned(328271052), (byte)2);
        }
    }

    /// <summary>
    /// Reads tagged records until the block's byte count is used up or the stream ends. Each record
    /// is a ushort tag and an Int32 length. A tag 12 record starts a new column, and tags 13, 22
    /// and 14 add to the current column. If a 13, 22 or 14 record comes before any 12, c is still
    /// null. Only the last column started in the block is appended to pendingColumns, so a block is expected
    /// to hold one column.
    /// </summary>
    private void ReadRecords(Stream fs, int size)
    {
        BinaryReader reader = new BinaryReader(fs);
        ChunkColumn c = null;
        // The block's size is counted from this position, and the loop stops once that many bytes
        // have been used. A record that crosses the limit is still read in full.
        int start = (int)fs.Position;

        try
        {
            while (fs.Position < fs.Length && fs.Position - start < size)
            {
                ushort tag = reader.ReadUInt16();
                int length = 0;

                switch (tag)
                {
                    case 12:
                        {
                            length = reader.ReadInt32();

                            ChunkCoord key = new ChunkCoord();
                            key.X = reader.ReadInt32();
                            key.Y = reader.ReadInt32();
                            key.Z = reader.ReadInt32();

                            c = new ChunkColumn(key);
                        }
                        break;

                    case 13:
                        {
                            length = reader.ReadInt32();

                            // The chunk index is stored in one byte, as WriteRecordContents writes
                            // it.
                            int id = reader.ReadByte();

                            TileChunk chunk = c.GetOrLoadChunk(id);
                            chunk.LoadTileData(reader);

                            ClearInvalidCells(chunk);
                        }
                        break;

                    case 22:
                        {
                            length = reader.ReadInt32();

                            int index = reader.ReadByte();

                            TileChunk chunk = c.GetOrLoadChunk(index);
                            chunk.LoadTileWalls(reader);

                            ClearInvalidCells(chunk);
                        }
                        break;

                    case 14:
                        {
                            length = reader.ReadInt32();

                            Blueprint blueprint = new Blueprint();
                            // LoadParts reads from the raw stream with the record length, so the
                            // blueprint decides how far it reads.
                            blueprint.LoadParts(fs, length);
                            c.Observers.AddLast(blueprint);
                        }
                        break;

                    // Unknown tags are skipped by their length, so newer record types don't break
                    // the read.
                    default:
                        length = reader.ReadInt32();
                        reader.BaseStream.Seek(length, SeekOrigin.Current);
                        break;
                }
            }
        }
        catch (EndOfStreamException)
        {
        }

        if (c != null)
        {
            pendingColumns.AddLast(c);
        }
    }

    /// <summary>
    /// Checks every tile of a 32×32 chunk. A tile is kept when its first layer is 0 or when
    /// IsCellFilled accepts the channel and second layer. Otherwise both layers are set to 0, so
    /// tiles whose item definition is missing or active are wiped on load.
    /// </summary>
    void ClearInvalidCells(TileChunk c)
    {
        for (int y = 0; y < 32; y++)
        {
            for (int x = 0; x < 32; x++)
            {

                byte n;
                byte tl;
                byte light;
                byte shadow;

                c.ReadTileAttributes(x, y, out n, out tl, out light, out shadow);

                bool valid = false;

                if (n == 0)
                {
                    valid = true;
                }
                else if (IsCellFilled(GetChannelIndex(n), (int)tl))
                {
                    valid = true;
                }

                if (!valid)
                {
                    c.SetTileLayers(x, y, (byte)0, (byte)0);
                }


            }

        }



    }

    /// <summary>
    /// Reads version-4-and-later saves as tag, length and value records until the end of the
    /// stream. Known tags read their fields directly, and unknown tags are skipped by length.
    /// LoadGame only sends a stream here when its first tag is 0 with version 4 or more, so tag 0
    /// sets version first and the camera is read as doubles.
    /// </summary>
    private void LoadGameV4(Stream fs)
    {

        int version = 1;

        try
        {
            BinaryReader reader = new BinaryReader(fs);

            while (fs.Position < fs.Length)
            {
                ushort tag = reader.ReadUInt16();
                Int32 length;

                switch (tag)
                {
                    case 0:
                        version = reader.ReadInt32();
                        break;


                    case 7:
                        length = reader.ReadInt32();
                        mode = reader.ReadByte();
                        break;

                    case 8:
                        length = reader.ReadInt32();
                        BaseBlockId = reader.ReadInt32();
                        break;
                    case 10:
                        length = reader.ReadInt32();
                        ElapsedSeconds = reader.ReadDouble();
                        break;
                    case 9:
                        length = reader.ReadInt32();
                        CurrentLevel = reader.ReadInt32();

                        break;

                    case 3:
                        length = reader.ReadInt32();

                        reader.ReadChars(16);
                        break;

                    case 1:
                        length = reader.ReadInt32();

                        if (version > 1)
                        {


                            cameraPosition.X = reader.ReadDouble();
                            cameraPosition.Y = reader.ReadDouble();
                            cameraPosition.Z = reader.ReadDouble();

                        }
                        else

                        {
                            cameraPosition.X = reader.ReadSingle();
                            cameraPosition.Y = reader.ReadSingle();
                            cameraPosition.Z = reader.ReadSingle();



                        }
                        break;

                    // A face slot is restored only when IsCellReady(1, kind) holds. Otherwise the
                    // slot keeps whatever it held before.
                    case 4:
                        {
                            length = reader.ReadInt32();
                            Int32 id = reader.ReadInt32();

                            byte method = reader.ReadByte();

                            Int32 cid = reader.ReadInt32();

                            if (IsCellReady(1, method))
                            {
                                TopLeftLayout.Faces[id].Stack = new Occupancy();
                                TopLeftLayout.Faces[id].Stack.Kind = method;
                                TopLeftLayout.Faces[id].Stack.Count = cid;
                            }


                        }
                        break;

                    case 5:

                        {

                            length = reader.ReadInt32();

                            Int32 index = reader.ReadInt32();

                            byte method = reader.ReadByte();

                            Int32 cid = reader.ReadInt32();


                            // Unlike faces, the cell index is checked against the array length,
                            // and out-of-range records are dropped.
                            if (index < TopLeftLayout.Cells.Length && IsCellReady(1, method))
                            {
                                TopLeftLayout.Cells[index].Stack = new Occupancy();
                                TopLeftLayout.Cells[index].Stack.Kind = method;
                                TopLeftLayout.Cells[index].Stack.Count = cid;
                            }
                        }
                        break;

                    // The column block's length tells ReadRecords how many bytes belong to it.
                    case 2:

                        length = reader.ReadInt32();

                        this.ReadRecords(fs, length);
                        break;

                    default:
                        length = reader.ReadInt32();
                        reader.BaseStream.Seek(length, SeekOrigin.Current);
                        break;
                }

            }
        }
        catch (EndOfStreamException)
        {
        }

    }

    /// <summary>
    /// Returns true when ItemsByKind has group n and its entry at tl exists and is not IsActive. A
    /// missing group or null entry gives false. tl must be inside the group's array, or the index
    /// throws.
    /// </summary>
    private bool IsCellFilled(int n, int tl)
    {

        if (ItemsByKind.ContainsKey(n))
        {
            ItemDefinition[] s = ItemsByKind[n];

            if (s[tl] != null)
            {
                if (!s[tl].IsActive)
                {
                    return true;
                }
            }

        }

        return false;

    }

    /// <summary>
    /// The same test as IsCellFilled with the extra rule that the definition must be IsVisible.
    /// </summary>
    private bool IsCellReady(int n, int tl)
    {

        if (ItemsByKind.ContainsKey(n))
        {
            ItemDefinition[] s = ItemsByKind[n];

            if (s[tl] != null)
            {
                if (!s[tl].IsActive && s[tl].IsVisible)
                {
                    return true;
                }
            }

        }

        return false;

    }
    
    /// <summary>
    /// Reads pre-version-4 saves, where records have no length field and each payload size is known
    /// from its tag. The loop runs until the stream ends. An unknown tag reads no payload, and the
    /// next two bytes are taken as a new tag.
    /// </summary>
    private void LoadGameLegacy(Stream fs)
    {

        int version = 1;

        try
        {
            BinaryReader reader = new BinaryReader(fs);

            while (true)
            {
                ushort tag = reader.ReadUInt16();

                switch (tag)
                {
                    case 0:
                        version = reader.ReadInt32();
                        break;

                    case 7:
                        mode = reader.ReadByte();
                        break;

                    case 8:

                        BaseBlockId = reader.ReadInt32();
                        break;
                    case 10:

                        ElapsedSeconds = reader.ReadDouble();
                        break;
                    case 9:
                        CurrentLevel = reader.ReadInt32();

                        break;

                    case 3:

                        reader.ReadChars(16);
                        break;

                    case 1:

                        // version stays 1 unless a tag 0 came first, and in that case the camera
                        // is read as three singles.
                        if (version > 1)
                        {


                            cameraPosition.X = reader.ReadDouble();
                            cameraPosition.Y = reader.ReadDouble();
                            cameraPosition.Z = reader.ReadDouble();

                        }
                        else

                        {
                            cameraPosition.X = reader.ReadSingle();
                            cameraPosition.Y = reader.ReadSingle();
                            cameraPosition.Z = reader.ReadSingle();



                        }
                        break;

                    case 4:
                        {
                            Int32 id = reader.ReadInt32();

                            byte method = reader.ReadByte();

                            Int32 cid = reader.ReadInt32();

                            if (IsCellReady(1, method))
                            {
                                TopLeftLayout.Faces[id].Stack = new Occupancy();
                                TopLeftLayout.Faces[id].Stack.Kind = method;
                                TopLeftLayout.Faces[id].Stack.Count = cid;
                            }


                        }
                        break;

                    case 5:

                        {

                            Int32 index = reader.ReadInt32();

                            byte method = reader.ReadByte();

                            Int32 cid = reader.ReadInt32();


                            if (index < TopLeftLayout.Cells.Length)
                            {


                                if (IsCellReady(1, method))
                                {
                                    TopLeftLayout.Cells[index].Stack = new Occupancy();
                                    TopLeftLayout.Cells[index].Stack.Kind = method;
                                    TopLeftLayout.Cells[index].Stack.Count = cid;
                                }


                            }
                        }
                        break;

                    // A legacy column is the three Int32 key parts, then a one-byte chunk count,
                    // then for each chunk an id byte and its tile data. From version 3 on, an
                    // Int32 blueprint count and the blueprints follow.
                    case 2:
                        {
                            ChunkCoord key = new ChunkCoord();
                            key.X = reader.ReadInt32();
                            key.Y = reader.ReadInt32();
                            key.Z = reader.ReadInt32();

                            ChunkColumn c = new ChunkColumn(key);

                            byte chr = reader.ReadByte();

                            for (int chi = 0; chi < chr; chi++)
                            {

                                byte id = reader.ReadByte();
                                TileChunk chunk = c.GetOrLoadChunk(id);
                                chunk.LoadTileData(reader);
                                ClearInvalidCells(chunk);
                            }

                            if (version > 2)
                            {
                                Int32 mch = reader.ReadInt32();
                                for (int ichi = 0; ichi < mch; ichi++)
                                {

                                    Blueprint blueprint = new Blueprint();
                                    blueprint.Load(reader);
                                    c.Observers.AddLast(blueprint);

                                }


                            }

                            pendingColumns.AddLast(c);
                        }
                        break;

                    default:
                        break;
                }

            }
        }
        catch (EndOfStreamException)
        {
        }

    }


    /// <summary>
    /// Marks a level load as pending: GameState 5, FillRatioC reset and the map name, all set
    /// together under stateLock.
    /// </summary>
    private void RequestLoadLevel(string df)
    {
        lock (stateLock)
        {
            GameState = 5;
            FillRatioC = 0f;

            mapName = df;
        }

    }

    /// <summary>
    /// Makes sure the "sdbl resource pack" folder exists under the roaming ApplicationData folder.
    /// CreateDirectory also creates any missing parent folders.
    /// </summary>
    private void EnsureAppDataFolder()
    {
        String pstpa = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        pstpa += @"\sdbl resource pack\";
        if (!Directory.Exists(pstpa))
        {
            Directory.CreateDirectory(pstpa);
        }

    }
    /// <summary>
    /// Saves to the path held in errorText, which menu entry 100 sets from the entry's Caption. It
    /// then sends a message with code 1.
    /// </summary>
    public void SaveProgress()
    {
        this.SaveToFile(errorText);
        this.SendMessage(StringTable.GetUnsigned(328271063), (byte)1);
    }

    /// <summary>
    /// FileMode.Create replaces any existing file, and the using block closes the stream after
    /// SaveGame returns.
    /// </summary>
    private void SaveToFile(string risd)
    {
        using (FileStream fs = new FileStream(risd, FileMode.Create))
        {
            this.SaveGame(fs);
        }
    }

    /// <summary>
    /// Saves to a numbered file in the resource pack folder. For n = 3 the name is re[3].SDLBL. The
    /// folder must already exist, or FileStream throws DirectoryNotFoundException.
    /// </summary>
    private void SaveToSlot(int n)
    {
        String pstpa = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        pstpa += @"\sdbl resource pack\";

        pstpa = pstpa + @"re[" + n.ToString() + @"].SDLBL";

        using (FileStream fs = new FileStream(pstpa, FileMode.Create))
        {
            this.SaveGame(fs);
        }
    }

    /// <summary>
    /// Lays out the HUD for the current screen size and opens mode 4, the slot screen, with the
    /// cursor shown.
    /// </summary>
    private void ShowEditor()
    {
        LayoutHud(screenWidth, screenHeight);
        CurrentMode = 4;
        base.IsMouseVisible = true;

    }
    /// <summary>
    /// Stores the current mouse state as PreviousMouse. The first gameplay frame then sees no press
    /// or release edge left over from the menu.
    /// </summary>
    private void EnterGameplay()
    {
        CurrentMode = 0;
        base.IsMouseVisible = false;
        PreviousMouse = Mouse.GetState();
    }

    /// <summary>
    /// ApplyViewport runs before switching so the options panel (mode 5) is laid out for the
    /// current view.
    /// </summary>
    private void ShowOptions()
    {
        ApplyViewport();
        CurrentMode = 5;
        base.IsMouseVisible = true;
    }

    private void ShowMainMenu()
    {
        ApplyViewport();
        CurrentMode = 1;
        base.IsMouseVisible = true;
    }

    /// <summary>
    /// Recentres the cursor so the first mouse-look frame sees no offset and the view doesn't jump.
    /// </summary>
    private void ReturnToGameplay()
    {

        CurrentMode = 0;
        base.IsMouseVisible = false;
        Mouse.SetPosition(screenWidth / 2, screenHeight / 2);
    }

    /// <summary>
    /// Appends the text captured since the last call. When the string is not empty and
    /// TakeLeftPending returns true, the last character is removed. The result is then cut to
    /// maxLength.
    /// </summary>
    private void UpdateTextInput(KeyboardState state, ref string h, int maxLength, GameTime t)
    {

        h = h + sceneController.ReadBuffer();

        // TakeLeftPending is only asked when there is text, so on empty text it is not called at
        // all.
        if (h.Length > 0)
            if (sceneController.TakeLeftPending())
                h = h.Remove(h.Length - 1);

        if (h.Length > maxLength)
        {
            h = h.Substring(0, maxLength);
        }


    }
    /// <summary>
    /// Edits StatusText from captured input, up to 128 characters. On a fresh Enter press it stops
    /// capture, queues any non-empty text with EnqueueLog, clears the text and returns to mode 0
    /// with the cursor centred.
    /// </summary>
    private void UpdateKeyboard(KeyboardState state, GameTime time)
    {

        UpdateTextInput(state, ref StatusText, 128, time);




        if (state.IsKeyDown(Keys.Enter) && !PreviousKeyboard.IsKeyDown(Keys.Enter))
        {
            sceneController.StopCapture();

            if (StatusText.Length > 0)
            {
                EnqueueLog(StatusText);
            }
            StatusText = string.Empty;
            CurrentMode = 0;
            Mouse.SetPosition(screenWidth / 2, screenHeight / 2);
        }



    }

}
