/*
 * Stores a 32×32 tile grid as 1024 pooled cell slots in row-major order, where slot index = y * 32
 * + x. When a slot reports IsPresent, it holds only a code, and its real tile data lives in the
 * Cell of the EntityRecord that the code selects in Entries. Nearly every getter and setter
 * resolves that redirect first, so reads and writes land on the entry's cell. Saving and loading
 * stream all 1024 cells in index order. DisposeCells hands the cells, the entries and their nested
 * arrays back to the Registry pools.
 */
using System.IO;

public sealed class TileChunk
{
    public int ChunkId;
    /// <summary>
    /// This pooled 1024-slot array is rented in Initialize and returned in DisposeCells. A slot
    /// either holds tile data or, when present, a code into Entries.
    /// </summary>
    private CellInfo[] cells;
    /// <summary>
    /// Entries are indexed by the 12-bit code stored in redirecting slots. ResolveEntries skips
    /// null elements.
    /// </summary>
    public EntityRecord[] Entries;

    /// <summary>
    /// This constructor leaves cells null, so Initialize must run before any method that indexes
    /// cells.
    /// </summary>
    public TileChunk()
    {
    }

    public TileChunk(int chunkId)
    {
        this.Initialize(chunkId);
        this.cells = Registry.Exporters.RentArray(1024);
    }

    /// <summary>
    /// Writes all 1024 cells in index order in compact form, and a redirected slot writes its entry
    /// instead. LoadTileData reads this back correctly only when the same slots are redirected and
    /// Entries is in place at load time.
    /// </summary>
    public void SaveTileData(BinaryWriter writer)
    {
        for (int i = 0; i < 1024; i++)
        {
            if (this.cells[i].IsPresent())
            {
                this.Entries[this.cells[i].GetCode()].WriteCompact(writer);
            }
            else
            {
                this.cells[i].WriteCompact(writer);
            }
        }
    }

    /// <summary>
    /// Uses the same walk as SaveTileData with the extended form, and LoadTileWalls is its reader.
    /// </summary>
    public void SaveTileWalls(BinaryWriter writer)
    {
        for (int i = 0; i < 1024; i++)
        {
            if (this.cells[i].IsPresent())
            {
                this.Entries[this.cells[i].GetCode()].WriteExtended(writer);
            }
            else
            {
                this.cells[i].WriteExtended(writer);
            }
        }
    }

    public byte GetTileId(int x, int y)
    {
        // The column and row become a slot index; for example, x = 3 and y = 2 give 67. x and y
        // are meant to be 0..31: x = 35 with y = 0 lands on row 1, column 3, and a row past 31
        // throws.
        return this.GetCellState(y * 32 + x).GetKind();
    }

    public byte GetTileVariant(int x, int y)
    {
        return this.GetCellState(y * 32 + x).GetSignBits();
    }

    public void ReadTileIds(int x, int y, out byte kind, out byte value)
    {
        CellInfo cell = this.GetCellState(y * 32 + x);
        kind = cell.GetKind();
        value = cell.GetValue();
    }

    public void ReadTileFlags(int x, int y, out byte kind, out byte value, out bool flagged)
    {
        CellInfo cell = this.GetCellState(y * 32 + x);
        kind = cell.GetKind();
        value = cell.GetValue();
        flagged = cell.IsFlagged();
    }

    public void ReadTileAttributes(int x, int y, out byte kind, out byte value, out byte level, out byte subLevel)
    {
        CellInfo cell = this.cells[y * 32 + x];
        if ((cell.levelAndValid & CellInfo.PresentBit) > 0)
        {
            // Redirection is resolved by hand here. The present bit in levelAndValid marks a
            // redirect, and the entry index is the low four bits of levelAndValid placed above
            // kindAndFlags. For example, a low nibble of 3 and kindAndFlags 0x25 give 3 * 256 + 37
            // = 805, so codes reach up to 4095.
            int index = ((15 & cell.levelAndValid) << 8) | cell.kindAndFlags;
            cell = this.Entries[index].Cell;
        }
        // subLevelPacked keeps the level in its high nibble and the subLevel in its low nibble;
        // for example, 0x5A gives level 5 and subLevel 10.
        level = (byte)((cell.subLevelPacked & CellInfo.LevelMask) >> 4);
        subLevel = (byte)(cell.subLevelPacked & CellInfo.SubLevelMask);
        kind = (byte)(cell.kindAndFlags & CellInfo.TypeMask);
        value = (byte)(cell.levelAndValid & CellInfo.ValueMask);
    }

    public void ReadTileAttributesWithEntry(int x, int y, out byte kind, out byte value, out byte level, out byte subLevel, out EntityRecord entry)
    {
        // entry stays null for a slot that is not redirected, which lets callers tell plain tiles
        // from tiles with an entry.
        entry = null;
        CellInfo cell = this.cells[y * 32 + x];
        if ((cell.levelAndValid & CellInfo.PresentBit) > 0)
        {
            int index = ((15 & cell.levelAndValid) << 8) | cell.kindAndFlags;
            entry = this.Entries[index];
            cell = this.Entries[index].Cell;
        }
        level = (byte)((cell.subLevelPacked & CellInfo.LevelMask) >> 4);
        subLevel = (byte)(cell.subLevelPacked & CellInfo.SubLevelMask);
        kind = (byte)(cell.kindAndFlags & CellInfo.TypeMask);
        value = (byte)(cell.levelAndValid & CellInfo.ValueMask);
    }

    public bool TryReadTileType(int x, int y, out byte subLevel)
    {
        subLevel = 0;
        CellInfo cell = this.cells[y * 32 + x];
        if ((cell.levelAndValid & CellInfo.PresentBit) > 0)
        {
            int index = ((15 & cell.levelAndValid) << 8) | cell.kindAndFlags;
            cell = this.Entries[index].Cell;
        }
        // Kind 2 is the only case that returns false. For any other kind the method returns true,
        // and subLevel is filled in only when the cell is active, otherwise it stays 0.
        if (cell.GetKind() != 2)
        {
            if (cell.IsActive())
            {
                subLevel = cell.GetSubLevel();
            }
            return true;
        }
        return false;
    }

    public bool TryReadTileInfo(int x, int y, out byte level, out byte subLevel)
    {
        subLevel = 0;
        level = 0;
        CellInfo cell = this.cells[y * 32 + x];
        if ((cell.levelAndValid & CellInfo.PresentBit) > 0)
        {
            int index = ((15 & cell.levelAndValid) << 8) | cell.kindAndFlags;
            cell = this.Entries[index].Cell;
        }
        // This follows the same rule as TryReadTileType, and an inactive cell of another kind
        // still returns true with both outputs 0.
        if (cell.GetKind() != 2)
        {
            if (cell.IsActive())
            {
                level = cell.GetLevel();
                subLevel = cell.GetSubLevel();
            }
            return true;
        }
        return false;
    }

    public byte GetTileCategory(int x, int y)
    {
        CellInfo cell = this.cells[y * 32 + x];
        if ((cell.levelAndValid & CellInfo.PresentBit) > 0)
        {
            int index = ((15 & cell.levelAndValid) << 8) | cell.kindAndFlags;
            cell = this.Entries[index].Cell;
        }
        // This follows the same rule as TryReadTileInfo, but 0 stands both for kind 2 and for an
        // inactive cell, so a caller cannot tell the two apart.
        if (cell.GetKind() != 2 && cell.IsActive())
        {
            return cell.GetSubLevel();
        }
        return 0;
    }

    public byte GetTileBrightness(int x, int y)
    {
        // The kind test resolves the slot through GetCellState, and the slot is then resolved
        // again by hand to read the high nibble of subLevelPacked.
        if (this.GetTileId(x, y) != 2)
        {
            CellInfo cell = this.cells[y * 32 + x];
            if ((cell.levelAndValid & CellInfo.PresentBit) > 0)
            {
                int index = ((15 & cell.levelAndValid) << 8) | cell.kindAndFlags;
                cell = this.Entries[index].Cell;
            }
            return (byte)((cell.subLevelPacked & CellInfo.LevelMask) >> 4);
        }
        return 0;
    }

    public void ReadTileDetails(int x, int y, out byte signBits, out byte kind, out byte value, out byte level, out byte subLevel)
    {
        CellInfo cell = this.cells[y * 32 + x];
        if ((cell.levelAndValid & CellInfo.PresentBit) > 0)
        {
            int index = ((15 & cell.levelAndValid) << 8) | cell.kindAndFlags;
            cell = this.Entries[index].Cell;
        }
        level = (byte)((cell.subLevelPacked & CellInfo.LevelMask) >> 4);
        subLevel = (byte)(cell.subLevelPacked & CellInfo.SubLevelMask);
        // signBits is masked but not shifted, so a set sign bit comes out as the mask's own value
        // rather than 1.
        signBits = (byte)(cell.kindAndFlags & CellInfo.SignBit);
        kind = (byte)(cell.kindAndFlags & CellInfo.TypeMask);
        value = (byte)(cell.levelAndValid & CellInfo.ValueMask);
    }

    public void ReadTileWithEntry(int x, int y, out byte kind, out EntityRecord entry)
    {
        CellInfo cell = this.GetCellAt(x, y);
        kind = cell.GetKind();
        // entry is null when the slot holds its own data.
        entry = this.GetEntryAt(x, y);
    }

    public void ReadTileWithEntryInfo(int x, int y, out byte kind, out byte value, out EntityRecord entry)
    {
        CellInfo cell = this.GetCellAt(x, y);
        kind = cell.GetKind();
        value = cell.GetValue();
        entry = this.GetEntryAt(x, y);
    }

    /// <summary>
    /// This takes a raw slot index (0..1023) instead of coordinates, and still resolves redirects.
    /// </summary>
    public void ReadTopTile(int index, out byte kind, out byte value)
    {
        CellInfo cell = this.GetCell(index);
        kind = cell.GetKind();
        value = cell.GetValue();
    }

    public void ExchangeTile(sbyte x, sbyte y, byte kind, byte value, out byte oldKind, out byte oldValue, out byte oldLevel, out byte oldSubLevel)
    {
        CellInfo current = this.GetCellAt(x, y);
        oldValue = current.GetValue();
        oldKind = current.GetKind();
        // The old level and subLevel are reported only when the new kind is 2; for any other kind
        // both come back 0 whatever the cell held.
        if (kind == 2)
        {
            oldLevel = current.GetLevel();
            oldSubLevel = current.GetSubLevel();
        }
        else
        {
            oldLevel = 0;
            oldSubLevel = 0;
        }
        // The old values come from GetCellAt. The write then goes through the array element or the
        // Entries element by index, and the local cell is used only to test IsPresent and fetch
        // the code.
        CellInfo cell = this.cells[y * 32 + x];
        if (cell.IsPresent())
        {
            this.Entries[cell.GetCode()].Cell.SetKind(kind);
            this.Entries[cell.GetCode()].Cell.SetValue(value);
        }
        else
        {
            this.cells[y * 32 + x].SetKind(kind);
            this.cells[y * 32 + x].SetValue(value);
        }
    }

    public void SwapTileLayers(int x, int y, byte flag, byte kind, byte value, out byte oldKind, out byte oldValue)
    {
        // The old kind and value are captured before anything is written. The flag bit, kind and
        // value are then set in that order on the resolved cell.
        oldKind = this.GetCellAt(x, y).GetKind();
        oldValue = this.GetCellAt(x, y).GetValue();
        CellInfo cell = this.cells[y * 32 + x];
        if (cell.IsPresent())
        {
            this.Entries[cell.GetCode()].Cell.SetFlagBit(flag);
            this.Entries[cell.GetCode()].Cell.SetKind(kind);
            this.Entries[cell.GetCode()].Cell.SetValue(value);
        }
        else
        {
            this.cells[y * 32 + x].SetFlagBit(flag);
            this.cells[y * 32 + x].SetKind(kind);
            this.cells[y * 32 + x].SetValue(value);
        }
    }

    public void SetTileLayers(int x, int y, byte kind, byte value)
    {
        CellInfo cell = this.cells[y * 32 + x];
        if (cell.IsPresent())
        {
            this.Entries[cell.GetCode()].Cell.SetKind(kind);
            this.Entries[cell.GetCode()].Cell.SetValue(value);
        }
        else
        {
            this.cells[y * 32 + x].SetKind(kind);
            this.cells[y * 32 + x].SetValue(value);
        }
    }

    public void SetTileIndexed(uint index, byte flag, byte kind, byte value)
    {
        // The index is unsigned, so it cannot be negative, but any value of 1024 or more throws.
        CellInfo cell = this.cells[index];
        if (cell.IsPresent())
        {
            this.Entries[cell.GetCode()].Cell.SetFlagBit(flag);
            this.Entries[cell.GetCode()].Cell.SetKind(kind);
            this.Entries[cell.GetCode()].Cell.SetValue(value);
        }
        else
        {
            this.cells[index].SetFlagBit(flag);
            this.cells[index].SetKind(kind);
            this.cells[index].SetValue(value);
        }
    }

    public void SetTile(int x, int y, byte flag, byte kind, byte value)
    {
        int index = y * 32 + x;
        CellInfo cell = this.cells[index];
        if (cell.IsPresent())
        {
            this.Entries[cell.GetCode()].Cell.SetFlagBit(flag);
            this.Entries[cell.GetCode()].Cell.SetKind(kind);
            this.Entries[cell.GetCode()].Cell.SetValue(value);
        }
        else
        {
            this.cells[index].SetFlagBit(flag);
            this.cells[index].SetKind(kind);
            this.cells[index].SetValue(value);
        }
    }

    /// <summary>
    /// Returns the ValueMask bits of levelAndValid from the resolved cell, which is the same field
    /// the value accessors read.
    /// </summary>
    public byte GetTileFlags(int x, int y)
    {
        CellInfo cell = this.cells[y * 32 + x];
        if ((cell.levelAndValid & CellInfo.PresentBit) > 0)
        {
            int index = ((15 & cell.levelAndValid) << 8) | cell.kindAndFlags;
            EntityRecord entry = this.Entries[index];
            return (byte)(entry.Cell.levelAndValid & CellInfo.ValueMask);
        }
        return (byte)(cell.levelAndValid & CellInfo.ValueMask);
    }

    internal bool IsTileSolid(int index)
    {
        // Both this method and HasTileAt report IsFlagged on the resolved cell, one by slot index
        // and the other by coordinates.
        return this.GetCell(index).IsFlagged();
    }

    internal bool HasTileAt(int x, int y)
    {
        return this.GetCellAt(x, y).IsFlagged();
    }

    internal void AttachEntry(sbyte x, sbyte y, EntityRecord entry, byte value)
    {
        // The entry's cell is seeded from the slot's current cell, and its value is then
        // overwritten. The slot itself is left as it was.
        int index = y * 32 + x;
        entry.Cell = this.cells[index];
        entry.Cell.SetValue(value);
    }

    internal void ResolveEntries()
    {
        if (this.Entries != null)
        {
            for (int i = 0; i < this.Entries.Length; i++)
            {
                EntityRecord entry = this.Entries[i];
                if (entry != null)
                {
                    // Each non-null entry's cell is written back into the slot at row Header.Z,
                    // column Header.X, replacing whatever that slot held, including a redirect
                    // code.
                    int index = entry.Header.Z * 32 + entry.Header.X;
                    ref CellInfo slot = ref this.cells[index];
                    slot = entry.Cell;
                }
            }
        }
    }

    /// <summary>
    /// This is the resolver shared by most accessors: a present slot yields Entries[code].Cell, and
    /// any other slot yields itself.
    /// </summary>
    internal CellInfo GetCellAt(int x, int y)
    {
        int index = y * 32 + x;
        if (this.cells[index].IsPresent())
        {
            return this.Entries[this.cells[index].GetCode()].Cell;
        }
        return this.cells[index];
    }

    internal CellInfo GetCell(int index)
    {
        if (this.cells[index].IsPresent())
        {
            return this.Entries[this.cells[index].GetCode()].Cell;
        }
        return this.cells[index];
    }

    /// <summary>
    /// Returns the entry behind a redirected slot, or null for a slot that holds its own data.
    /// </summary>
    internal EntityRecord GetEntryAt(int x, int y)
    {
        int index = y * 32 + x;
        CellInfo cell = this.cells[index];
        if (cell.IsPresent())
        {
            return this.Entries[cell.GetCode()];
        }
        return null;
    }

    /// <summary>
    /// Sets the kind, sign bit and value through the Value-suffixed setters on whichever cell the
    /// slot resolves to.
    /// </summary>
    internal void SetCellAt(int x, int y, byte kind, byte signBit, byte value)
    {
        int index = y * 32 + x;
        CellInfo cell = this.cells[index];
        if (cell.IsPresent())
        {
            this.Entries[cell.GetCode()].Cell.SetKindValue(kind);
            this.Entries[cell.GetCode()].Cell.SetSignBitValue(signBit);
            this.Entries[cell.GetCode()].Cell.SetValue(value);
        }
        else
        {
            this.cells[index].SetKindValue(kind);
            this.cells[index].SetSignBitValue(signBit);
            this.cells[index].SetValue(value);
        }
    }

    /// <summary>
    /// Sets the id and rents the 1024-slot array that DisposeCells later returns, and it must run
    /// before any cell access.
    /// </summary>
    internal void Initialize(int chunkId)
    {
        this.ChunkId = chunkId;
        this.cells = Registry.Exporters.RentArray(1024);
    }

    internal void SetCellLayer(sbyte x, sbyte y, byte signBit, byte value)
    {
        int index = y * 32 + x;
        CellInfo cell = this.cells[index];
        if (cell.IsPresent())
        {
            this.Entries[cell.GetCode()].Cell.SetSignBitValue(signBit);
            this.Entries[cell.GetCode()].Cell.SetValue(value);
        }
        else
        {
            this.cells[index].SetSignBitValue(signBit);
            this.cells[index].SetValue(value);
        }
    }

    /// <summary>
    /// Writes the sign bit, value, level and subLevel, in that order, on the resolved cell.
    /// </summary>
    internal void SetCellLayers(sbyte x, sbyte y, byte signBit, byte value, byte level, byte subLevel)
    {
        int index = y * 32 + x;
        CellInfo cell = this.cells[index];
        if (cell.IsPresent())
        {
            this.Entries[cell.GetCode()].Cell.SetSignBitValue(signBit);
            this.Entries[cell.GetCode()].Cell.SetValue(value);
            this.Entries[cell.GetCode()].Cell.SetLevel(level);
            this.Entries[cell.GetCode()].Cell.SetSubLevel(subLevel);
        }
        else
        {
            this.cells[index].SetSignBitValue(signBit);
            this.cells[index].SetValue(value);
            this.cells[index].SetLevel(level);
            this.cells[index].SetSubLevel(subLevel);
        }
    }

    /// <summary>
    /// Writes the code straight into the raw slot without resolving, which changes the Entries
    /// element that later lookups pick when the slot is present.
    /// </summary>
    internal void SetCellBits(sbyte x, sbyte y, short code)
    {
        int index = y * 32 + x;
        this.cells[index].SetCode(code);
    }

    /// <summary>
    /// The value is returned through the ref parameter, and the sign bits are the return value,
    /// both taken from the resolved cell.
    /// </summary>
    internal byte GetCellVariant(int x, int y, ref byte value)
    {
        CellInfo cell = this.GetCellAt(x, y);
        value = cell.GetValue();
        return cell.GetSignBits();
    }

    /// <summary>
    /// The entries are disposed first and the cell array is returned afterwards, and each step
    /// checks for null.
    /// </summary>
    internal void DisposeCells()
    {
        this.DisposeEntries();
        if (this.cells != null)
        {
            Registry.Exporters.ReturnArray(ref this.cells);
        }
    }

    internal void SetCellPrimary(sbyte x, sbyte y, byte flag)
    {
        int index = y * 32 + x;
        CellInfo cell = this.cells[index];
        if (cell.IsPresent())
        {
            this.Entries[cell.GetCode()].Cell.SetFlagBit(flag);
        }
        else
        {
            this.cells[index].SetFlagBit(flag);
        }
    }

    internal void SetCellSecondary(sbyte x, sbyte y, byte kind)
    {
        int index = y * 32 + x;
        CellInfo cell = this.cells[index];
        if (cell.IsPresent())
        {
            this.Entries[cell.GetCode()].Cell.SetKind(kind);
        }
        else
        {
            this.cells[index].SetKind(kind);
        }
    }

    internal void SetCellPair(sbyte x, sbyte y, byte kind, byte value)
    {
        int index = y * 32 + x;
        CellInfo cell = this.cells[index];
        if (cell.IsPresent())
        {
            this.Entries[cell.GetCode()].Cell.SetKindValue(kind);
            this.Entries[cell.GetCode()].Cell.SetValue(value);
        }
        else
        {
            this.cells[index].SetKindValue(kind);
            this.cells[index].SetValue(value);
        }
    }

    /// <summary>
    /// The value is written only when the resolved kind is 0, and any other kind leaves the cell
    /// unchanged.
    /// </summary>
    internal void SetCellIfEmpty(sbyte x, sbyte y, byte value)
    {
        int index = y * 32 + x;
        if (this.GetCellAt(x, y).GetKind() == 0)
        {
            if (this.cells[index].IsPresent())
            {
                this.Entries[this.cells[index].GetCode()].Cell.SetValue(value);
            }
            else
            {
                this.cells[index].SetValue(value);
            }
        }
    }

    internal void SetCellAndRead(sbyte x, sbyte y, byte kind, out byte oldKind, out byte oldValue)
    {
        // The old value and kind are read before the write, and only the kind changes here while
        // the value is kept.
        oldValue = this.GetCellAt(x, y).GetValue();
        oldKind = this.GetCellAt(x, y).GetKind();
        CellInfo cell = this.cells[y * 32 + x];
        if (cell.IsPresent())
        {
            this.Entries[cell.GetCode()].Cell.SetKind(kind);
        }
        else
        {
            this.cells[y * 32 + x].SetKind(kind);
        }
    }

    /// <summary>
    /// Pooled objects are returned from the inside out. Each entry's nested records go to Importers
    /// and their array to Validators, the entry goes to Parsers, and the Entries array goes to
    /// Items last. Parsers.Return is called for null elements too.
    /// </summary>
    internal void DisposeEntries()
    {
        if (this.Entries != null)
        {
            for (int i = 0; i < this.Entries.Length; i++)
            {
                EntityRecord entry = this.Entries[i];
                if (entry != null && entry.Entries != null)
                {
                    for (int j = 0; j < entry.Entries.Length; j++)
                    {
                        Registry.Importers.Return(ref entry.Entries[j]);
                    }
                    Registry.Validators.ReturnArray(ref entry.Entries);
                }
                Registry.Parsers.Return(ref this.Entries[i]);
            }
            Registry.Items.ReturnArray(ref this.Entries);
        }
    }

    /// <summary>
    /// Calls SetCellPairAndRead and discards the old level and subLevel it reports.
    /// </summary>
    internal void SetCellLayerPair(sbyte x, sbyte y, byte level, byte subLevel)
    {
        byte oldLevel;
        byte oldSubLevel;
        this.SetCellPairAndRead(x, y, level, subLevel, out oldLevel, out oldSubLevel);
    }

    internal void SetCellPairAndRead(sbyte x, sbyte y, byte level, byte subLevel, out byte oldLevel, out byte oldSubLevel)
    {
        int index = y * 32 + x;
        CellInfo current = this.GetCellAt(x, y);
        oldLevel = current.GetLevel();
        oldSubLevel = current.GetSubLevel();
        CellInfo cell = this.cells[index];
        if (cell.IsPresent())
        {
            // level is shifted into the high nibble without masking, so only its low four bits
            // survive the byte cast, and level 17 is stored as 1. subLevel is masked to 0..15.
            this.Entries[cell.GetCode()].Cell.subLevelPacked = (byte)((level << 4) | (subLevel & 15));
            // FlagBit6 is ORed into kindAndFlags on every layer write here and is never cleared by
            // this method.
            this.Entries[cell.GetCode()].Cell.kindAndFlags = (byte)(this.Entries[cell.GetCode()].Cell.kindAndFlags | CellInfo.FlagBit6);
        }
        else
        {
            this.cells[index].subLevelPacked = (byte)((level << 4) | (subLevel & 15));
            this.cells[index].kindAndFlags = (byte)(this.cells[index].kindAndFlags | CellInfo.FlagBit6);
        }
    }

    public CellInfo GetCellState(int index)
    {
        if (this.cells[index].IsPresent())
        {
            return this.Entries[this.cells[index].GetCode()].Cell;
        }
        return this.cells[index];
    }

    /// <summary>
    /// This is a raw write that bypasses redirection, so writing over a present slot replaces its
    /// redirect code. AssignCell does the same.
    /// </summary>
    public void SetCellState(int index, CellInfo cell)
    {
        this.cells[index] = cell;
    }

    internal SingleVector3 CreateUnitScale(sbyte x, sbyte y)
    {
        // x and y are not used, and the method returns X = 1, Y = 0, Z = 1.
        SingleVector3 scale = SingleVector3.Zero;
        scale.X = 1f;
        scale.Z = 1f;
        return scale;
    }

    private bool IsCellUnknownKind(sbyte x, sbyte y)
    {
        return !this.GetCellAt(x, y).IsCurrentKindKnown();
    }

    /// <summary>
    /// Reads 1024 cells in index order and routes present slots into their entries. Redirect codes
    /// and Entries must therefore be set up before this runs, and the stream must come from
    /// SaveTileData.
    /// </summary>
    internal void LoadTileData(BinaryReader reader)
    {
        for (int i = 0; i < 1024; i++)
        {
            if (this.cells[i].IsPresent())
            {
                this.Entries[this.cells[i].GetCode()].ReadCompact(reader);
            }
            else
            {
                this.cells[i].ReadCompact(reader);
            }
        }
    }

    /// <summary>
    /// Reads the extended form in the same order, and the data must come from SaveTileWalls.
    /// </summary>
    internal void LoadTileWalls(BinaryReader reader)
    {
        for (int i = 0; i < 1024; i++)
        {
            if (this.cells[i].IsPresent())
            {
                this.Entries[this.cells[i].GetCode()].ReadExtended(reader);
            }
            else
            {
                this.cells[i].ReadExtended(reader);
            }
        }
    }

    internal void AssignCell(int index, CellInfo cell)
    {
        this.cells[index] = cell;
    }

    internal bool HasActiveFlag(int x, int y)
    {
        // Returns true only when the resolved kind is not 2, the level is exactly 1 and the
        // subLevel is above 0.
        if (this.GetTileId(x, y) != 2)
        {
            CellInfo cell = this.cells[y * 32 + x];
            if ((cell.levelAndValid & CellInfo.PresentBit) > 0)
            {
                int index = ((15 & cell.levelAndValid) << 8) | cell.kindAndFlags;
                cell = this.Entries[index].Cell;
            }
            if (cell.GetLevel() == 1 && cell.GetSubLevel() > 0)
            {
                return true;
            }
        }
        return false;
    }
}
