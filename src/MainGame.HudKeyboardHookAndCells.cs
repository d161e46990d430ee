using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System.Windows.Forms;

#nullable disable

public sealed partial class MainGame : Game
{
  private void DrawHud()
  {
    float num1 = this.GetDimAlpha();
    Color color1 = new Color(0, 0, 0);
    Color color2 = new Color(0, 0, 0);
    Color color3 = new Color(byte.MaxValue, byte.MaxValue, byte.MaxValue);
    Color color4 = new Color(byte.MaxValue, byte.MaxValue, (byte) 128 /*0x80*/);
    Color color5 = new Color((byte) 119, (byte) 124, (byte) 0);
    int num2 = 64 /*0x40*/;
    this.GetLayoutX();
    // Twelve 64-pixel slots make a 768-pixel row. With screenWidth 1280 the row starts at x 256.
    int num3 = 12 * num2;
    int num4 = (this.screenWidth - num3) / 2;
    int num5 = num4;
    // The row sits 80 pixels above the bottom edge, leaving 16 pixels under the 64-pixel slots.
    int num6 = this.screenHeight - 80 /*0x50*/;
    for (int index = 0; index < 6; ++index)
    {
      // Each slot is drawn as stacked layers: a half-transparent shadow, then either the highlight
      // pair or the frame plus a dimmable face.
      this.spriteBatch.Draw(this.SpriteSheet, new Rectangle(num5, num6, num2, num2), new Rectangle?(new Rectangle(num2 * 1, 0, num2, num2)), color1 * 0.5f);
      if (index == this.selectedIndex)
      {
        this.spriteBatch.Draw(this.SpriteSheet, new Rectangle(num5, num6, num2, num2), new Rectangle?(new Rectangle(num2 * 0, 0, num2, num2)), color4);
        this.spriteBatch.Draw(this.SpriteSheet, new Rectangle(num5, num6, num2, num2), new Rectangle?(new Rectangle(num2 * 2, 0, num2, num2)), color5);
      }
      else
      {
        this.spriteBatch.Draw(this.SpriteSheet, new Rectangle(num5, num6, num2, num2), new Rectangle?(new Rectangle(num2 * 2, 0, num2, num2)), color2 * 0.7f);
        this.spriteBatch.Draw(this.SpriteSheet, new Rectangle(num5, num6, num2, num2), new Rectangle?(new Rectangle(num2 * 3, 0, num2, num2)), color3 * num1);
      }
      num5 += num2;
    }
    for (int index = 0; index < 6; ++index)
    {
      this.spriteBatch.Draw(this.SpriteSheet, new Rectangle(num5, num6, num2, num2), new Rectangle?(new Rectangle(num2 * 1, 0, num2, num2)), color1 * 0.5f);
      ChunkSection activeGrid = this.GetActiveGrid();
      bool flag = false;
      // The second row highlights the slot whose index matches the active grid's Revision. With no
      // active grid, nothing is highlighted.
      if (activeGrid != null && index == activeGrid.Revision)
        flag = true;
      if (flag)
      {
        this.spriteBatch.Draw(this.SpriteSheet, new Rectangle(num5, num6, num2, num2), new Rectangle?(new Rectangle(num2 * 0, 0, num2, num2)), color4);
        this.spriteBatch.Draw(this.SpriteSheet, new Rectangle(num5, num6, num2, num2), new Rectangle?(new Rectangle(num2 * 2, 0, num2, num2)), color5);
      }
      else
      {
        this.spriteBatch.Draw(this.SpriteSheet, new Rectangle(num5, num6, num2, num2), new Rectangle?(new Rectangle(num2 * 2, 0, num2, num2)), color2 * 0.7f);
        this.spriteBatch.Draw(this.SpriteSheet, new Rectangle(num5, num6, num2, num2), new Rectangle?(new Rectangle(num2 * 3, 0, num2, num2)), color3 * num1);
      }
      num5 += num2;
    }
    // The 192-pixel status panel ends 32 pixels left of the slot row: 256 minus 224 gives 32, and
    // 32 plus 192 is 224.
    int num7 = num4 - 224;
    this.spriteBatch.Draw(this.SpriteSheet, new Rectangle(num7, num6, num2 * 3, 64 /*0x40*/), new Rectangle?(new Rectangle(num2 * 3, 544, num2 * 3, 64 /*0x40*/)), color1 * 0.5f);
    this.spriteBatch.Draw(this.SpriteSheet, new Rectangle(num7, num6, num2 * 3, 64 /*0x40*/), new Rectangle?(new Rectangle(num2 * 6, 544, num2 * 3, 64 /*0x40*/)), color2 * 0.7f);
    this.spriteBatch.Draw(this.SpriteSheet, new Rectangle(num7, num6, num2 * 3, 64 /*0x40*/), new Rectangle?(new Rectangle(num2 * 9, 544, num2 * 3, 64 /*0x40*/)), color3 * num1);
    int x = num7 + 8;
    int y1 = num6 + 8;
    this.spriteBatch.Draw(this.SpriteSheet, new Rectangle(x, y1, num2 * 3 - 16 /*0x10*/, 22), new Rectangle?(new Rectangle(0, num2 * 9 + 32 /*0x20*/, num2 * 3 - 16 /*0x10*/, 22)), color1 * 0.5f);
    this.spriteBatch.Draw(this.SpriteSheet, new Rectangle(x, y1, num2 * 3 - 16 /*0x10*/, 22), new Rectangle?(new Rectangle(num2 * 3 - 16 /*0x10*/, num2 * 9 + 32 /*0x20*/, num2 * 3 - 16 /*0x10*/, 22)), color2 * 0.7f);
    this.spriteBatch.Draw(this.SpriteSheet, new Rectangle(x, y1, num2 * 3 - 16 /*0x10*/, 22), new Rectangle?(new Rectangle(num2 * 6 - 32 /*0x20*/, num2 * 9 + 32 /*0x20*/, num2 * 3 - 16 /*0x10*/, 22)), color3 * num1);
    // The bar grows with the ratio: 170 times the fraction, plus 0.5, truncated, so half of 0.5
    // gives 85 pixels.
    double num8 = this.health / this.maxValue;
    // A single 1-by-1 texel is stretched to fill the bar, tinted by the colour passed in.
    this.spriteBatch.Draw(this.SpriteSheet, new Rectangle(x + 3, y1 + 3, (int) (170.0 * num8 + 0.5), 16 /*0x10*/), new Rectangle?(new Rectangle(5, 7 + num2 * 9 + 32 /*0x20*/, 1, 1)), new Color(196, 40, 27));
    // The second bar sits 4 pixels below the first, whose frame is 22 pixels tall.
    int y2 = y1 + 22 + 4;
    this.spriteBatch.Draw(this.SpriteSheet, new Rectangle(x, y2, num2 * 3 - 16 /*0x10*/, 22), new Rectangle?(new Rectangle(0, num2 * 9 + 32 /*0x20*/, num2 * 3 - 16 /*0x10*/, 22)), color1 * 0.5f);
    this.spriteBatch.Draw(this.SpriteSheet, new Rectangle(x, y2, num2 * 3 - 16 /*0x10*/, 22), new Rectangle?(new Rectangle(num2 * 3 - 16 /*0x10*/, num2 * 9 + 32 /*0x20*/, num2 * 3 - 16 /*0x10*/, 22)), color2 * 0.7f);
    this.spriteBatch.Draw(this.SpriteSheet, new Rectangle(x, y2, num2 * 3 - 16 /*0x10*/, 22), new Rectangle?(new Rectangle(num2 * 6 - 32 /*0x20*/, num2 * 9 + 32 /*0x20*/, num2 * 3 - 16 /*0x10*/, 22)), color3 * num1);
    double num9 = this.scaleZ / this.rotationZ;
    this.spriteBatch.Draw(this.SpriteSheet, new Rectangle(x + 3, y2 + 3, (int) (170.0 * num9 + 0.5), 16 /*0x10*/), new Rectangle?(new Rectangle(5, 7 + num2 * 9 + 32 /*0x20*/, 1, 1)), new Color(40, 127 /*0x7F*/, 70));
  }

  private static DateTime GetItemCreationTime(FileSystemInfo a) => a.CreationTime;

  private static DateTime GetFolderCreationTime(FileSystemInfo a) => a.CreationTime;

  private static DateTime GetEntryCreationTime(FileSystemInfo a) => a.CreationTime;
}

public sealed class PlaceholderOne
{
  public PlaceholderOne()
  {
  }
}

public sealed class PlaceholderTwo
{
  public PlaceholderTwo()
  {
  }
}

public sealed class KeyboardHook : IDisposable
{
  public KeyboardHook(IntPtr hWnd)
  {
    // The delegate is stored in a field so the garbage collector cannot reclaim it while native
    // code still holds the hook pointer.
    this.callback = new KeyboardHook.HookProcedure(this.OnKey);
    // WH_GETMESSAGE on the current thread id only sees messages pulled from this thread's own
    // queue.
    this.hKeyboardHook = KeyboardHook.SetWindowsHookExA(KeyboardHook.HookType.WH_GETMESSAGE, this.callback, IntPtr.Zero, KeyboardHook.GetCurrentThreadId());
  }

  [DllImport("user32.dll", EntryPoint = "SetWindowsHookExA")]
  public static extern IntPtr SetWindowsHookExA(
    KeyboardHook.HookType p0,
    KeyboardHook.HookProcedure p1,
    IntPtr p2,
    int p3);

  [DllImport("user32.dll", EntryPoint = "UnhookWindowsHookEx")]
  public static extern int UnhookWindowsHookEx(IntPtr p0);

  [DllImport("user32.dll", EntryPoint = "CallNextHookEx")]
  public static extern int CallNextHookEx(int p0, int p1, int p2, ref Message p3);

  [DllImport("user32.dll", EntryPoint = "TranslateMessage")]
  public static extern bool TranslateMessage(ref Message p0);

  [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
  public static extern int GetCurrentThreadId();

  /// <summary>
  /// Reading the flag clears it, so each press is reported once.
  /// </summary>
  public bool TakeLeftPending()
  {
    bool shiftDown = this.m_shiftDown;
    this.m_shiftDown = false;
    return shiftDown;
  }

  public bool TakeRightPending()
  {
    bool escapeKeyPressed = this.m_escapeKeyPressed;
    this.m_escapeKeyPressed = false;
    return escapeKeyPressed;
  }

  public bool IsCapturing() => this.m_typing;

  /// <summary>
  /// Reading the buffer also clears it, so two calls in a row return the text and then an empty
  /// string.
  /// </summary>
  public string ReadBuffer()
  {
    string typedInput = this.m_typedInput;
    this.m_typedInput = string.Empty;
    return typedInput;
  }

  /// <summary>
  /// If the text contains a backspace character, the whole text is thrown away rather than edited.
  /// </summary>
  public string ReadBufferSanitized()
  {
    string typedInput = this.m_typedInput;
    this.m_typedInput = string.Empty;
    if (typedInput.Contains("\u0008"))
      typedInput = string.Empty;
    return typedInput;
  }

  /// <summary>
  /// Text that int.TryParse rejects, including empty text, comes back empty, and the buffer is
  /// cleared either way.
  /// </summary>
  public string ReadBufferIfNumber()
  {
    string typedInput = this.m_typedInput;
    this.m_typedInput = string.Empty;
    int result;
    return !int.TryParse(typedInput, out result) ? string.Empty : typedInput;
  }

  public void ClearBuffer() => this.m_typedInput = string.Empty;

  public void StartCapture()
  {
    this.m_typing = true;
    this.m_typedInput = string.Empty;
  }

  public void StopCapture()
  {
    this.m_typing = false;
    this.m_typedInput = string.Empty;
  }

  /// <summary>
  /// If the hook was never installed, there is nothing to unhook.
  /// </summary>
  public void Dispose()
  {
    if (!(this.hKeyboardHook != IntPtr.Zero))
      return;
    KeyboardHook.UnhookWindowsHookEx(this.hKeyboardHook);
  }

  private int OnKey(int nCode, int wParam, ref Message msg)
  {
    // A wParam of 1 is a message being removed from the queue, so each keystroke is handled once
    // rather than again on every peek.
    if (nCode == 0 && wParam == 1)
    {
      // TranslateMessage queues the WM_CHAR that OnKeyPress later receives for this key.
      KeyboardHook.TranslateMessage(ref msg);
      switch ((KeyboardHook.WindowMessage) msg.Msg)
      {
        case KeyboardHook.WindowMessage.WM_KEYDOWN:
          this.OnKeyDown(new KeyEventArgs((Keys) (int) msg.WParam));
          break;
        case KeyboardHook.WindowMessage.WM_KEYUP:
          this.OnKeyUp(new KeyEventArgs((Keys) (int) msg.WParam));
          break;
        case KeyboardHook.WindowMessage.WM_CHAR:
          this.OnKeyPress(new KeyPressEventArgs((char) (int) msg.WParam));
          break;
      }
    }
    // The message is always passed on, so the game window still receives every key.
    return KeyboardHook.CallNextHookEx(0, nCode, wParam, ref msg);
  }

  public void AddKeyDownHandler(KeyEventHandler handler) => this.KeyDown += handler;

  public void RemoveKeyDownHandler(KeyEventHandler handler) => this.KeyDown -= handler;

  protected void OnKeyDown(KeyEventArgs e)
  {
    if (this.KeyDown != null)
      this.KeyDown(this, e);
  }

  public void AddKeyUpHandler(KeyEventHandler handler) => this.KeyUp += handler;

  public void RemoveKeyUpHandler(KeyEventHandler handler) => this.KeyUp -= handler;

  protected void OnKeyUp(KeyEventArgs e)
  {
    if (this.KeyUp != null)
      this.KeyUp(this, e);
  }

  public void AddKeyPressHandler(KeyPressEventHandler handler) => this.KeyPress += handler;

  public void RemoveKeyPressHandler(KeyPressEventHandler handler) => this.KeyPress -= handler;

  /// <summary>
  /// Characters are dropped unless StartCapture has been called.
  /// </summary>
  protected void OnKeyPress(KeyPressEventArgs e)
  {
    if (!this.m_typing)
      return;
    if (this.KeyPress != null)
      this.KeyPress(this, e);
    // Two particular characters raise one-shot flags instead of being added to the buffer.
    if (e.KeyChar.GetHashCode().ToString() == StringTable.GetUnsigned(328273996))
    {
      this.m_shiftDown = true;
      return;
    }
    if (e.KeyChar.GetHashCode().ToString() == StringTable.GetUnsigned(328273985))
    {
      this.m_escapeKeyPressed = true;
      return;
    }
    this.m_typedInput = this.m_typedInput + e.KeyChar;
  }

  private event KeyEventHandler KeyDown;

  private event KeyEventHandler KeyUp;

  private event KeyPressEventHandler KeyPress;

  private bool m_shiftDown;

  private bool m_escapeKeyPressed;

  private bool m_typing;

  private string m_typedInput = string.Empty;

  private readonly IntPtr hKeyboardHook;

  private readonly KeyboardHook.HookProcedure callback;

  public delegate int HookProcedure(int nCode, int wParam, ref Message lParam);

  public enum HookType
  {
    WH_GETMESSAGE = 3,
  }

  private enum WindowMessage
  {
    WM_KEYDOWN = 256,
    WM_KEYUP = 257,
    WM_CHAR = 258,
  }
}

public sealed class EntityRecord
{
  public FaceData[] Entries;
  public SByteVector Header;
  public byte Flags;
  public CellInfo Cell;
  public short Code;

  public EntityRecord()
  {
  }

  internal void WriteCompact(BinaryWriter stream) => this.Cell.WriteCompact(stream);

  internal void WriteExtended(BinaryWriter stream) => this.Cell.WriteExtended(stream);

  internal void ReadCompact(BinaryReader stream) => this.Cell.ReadCompact(stream);

  internal void ReadExtended(BinaryReader stream) => this.Cell.ReadExtended(stream);
}

public sealed class TuningParameters
{
  public float baseSpeed;
  public float rainfall;
  public float blend;
  public float shapedHeight;
  public float lowHeight;
  public float humidity;
  public float range;
  public float midHeight;
  public float groundHeight;
  public float highHeight;
  public float health;
  public float riverMask;
  public float temperature;
  public float detail;
  public float[] offsets = new float[3];
  public float[] scales = new float[3];

  public TuningParameters()
  {
  }
}

public struct ActorState
{
  public float current;
  public float previous;
  public byte slot;
  public byte rank;
  public byte packedLevels;
  public static byte HighNibbleMask = 240 /*0xF0*/;
  public static byte LowNibbleMask = 15;
  public static byte Bit8 = 8;
  public static byte Bit4 = 4;
  public static byte Bit2 = 2;
  public static byte Bit1 = 1;

  /// <summary>
  /// The level lives in the high nibble, so packedLevels 0xA3 gives 10.
  /// </summary>
  public byte GetLevel() => (byte) (((int) this.packedLevels & (int) ActorState.HighNibbleMask) >> 4);

  /// <summary>
  /// The low nibble is kept, and the byte cast keeps only the low four bits of flags.
  /// </summary>
  public void SetLevel(byte flags) => this.packedLevels = (byte) ((int) flags << 4 | (int) this.packedLevels & (int) ActorState.LowNibbleMask);

  /// <summary>
  /// Copies the previous value back into current, not the other way round.
  /// </summary>
  internal void SnapshotCurrent() => this.current = this.previous;
}

public struct CellInfo
{
  public byte kindAndFlags;
  public byte levelAndValid;
  public byte subLevelPacked;

  public CellInfo(byte s0, byte s1)
  {
    this.kindAndFlags = s0;
    this.levelAndValid = s1;
    this.subLevelPacked = (byte) 0;
  }

  public static byte TypeMask = 63 /*0x3F*/;
  public static byte FlagBit6 = 64 /*0x40*/;
  public static byte SignBit = 128 /*0x80*/;
  public static byte PresentBit = 128 /*0x80*/;
  public static byte ValueMask = (byte) sbyte.MaxValue;
  public static byte LevelMask = 240 /*0xF0*/;
  public static byte SubLevelMask = 15;
  public static byte SubtypeMask = 14;

  public bool IsFlagged() => ((int) this.kindAndFlags & (int) CellInfo.FlagBit6) > 0;

  /// <summary>
  /// A level from 1 to 5 only counts as active while the sub-level is nonzero.
  /// </summary>
  public bool IsActive()
  {
    byte num = this.GetLevel();
    return (num == 2 || num == 3 || num == 4 || num == 5 || num == 1) && this.GetSubLevel() > 0;
  }

  /// <summary>
  /// Same rule as IsActive, applied to a level and sub-level passed in as loose values.
  /// </summary>
  public static bool IsActiveKind(byte l, byte pb)
  {
    return (l == 2 || l == 3 || l == 4 || l == 5 || l == 1) && pb > 0;
  }

  public void Reset()
  {
    this.levelAndValid = (byte) 0;
    this.kindAndFlags = (byte) 0;
  }

  /// <summary>
  /// The compact form stores two bytes and leaves out subLevelPacked. A reader must use the
  /// matching Read method, or the stream falls out of step.
  /// </summary>
  public void WriteCompact(BinaryWriter stream)
  {
    stream.Write(this.kindAndFlags);
    stream.Write(this.levelAndValid);
  }

  /// <summary>
  /// The extended form stores three bytes in the order kind, level, sub-level, which ReadExtended
  /// reads back in the same order.
  /// </summary>
  public void WriteExtended(BinaryWriter stream)
  {
    stream.Write(this.kindAndFlags);
    stream.Write(this.levelAndValid);
    stream.Write(this.subLevelPacked);
  }

  public void ClearPresent()
  {
    if (this.GetCode() != (short) -1)
      this.levelAndValid &= (byte) 127 /*0x7F*/;
  }

  /// <summary>
  /// Kinds 53 to 58 are also accepted by IsKnownKind.
  /// </summary>
  public static bool IsExtendedKind(byte id)
  {
    return id >= 53 && id <= 58;
  }

  public static bool IsKnownKind(byte id)
  {
    return id >= 2 && id <= 30 || id >= 33 && id <= 40 || id >= 53 && id <= 58 || id == 59;
  }

  public bool IsCurrentKindKnown()
  {
    return this.GetKind() >= 2 && this.GetKind() <= 30 || this.GetKind() >= 33 && this.GetKind() <= 40 || this.GetKind() >= 53 && this.GetKind() <= 58 || this.GetKind() == 59;
  }

  public bool IsPresent() => ((int) this.levelAndValid & (int) CellInfo.PresentBit) > 0;

  /// <summary>
  /// The code is rebuilt from the low nibble of levelAndValid and all of kindAndFlags, so it ranges
  /// from 0 to 4095. For example, levelAndValid 0x85 with kindAndFlags 0x10 gives 0x510.
  /// </summary>
  public short GetCode()
  {
    return (short) ((15 & (int) this.levelAndValid) << 8 | (int) this.kindAndFlags);
  }

  public void SetCode(short id)
  {
    // Sets the present bit and splits the 12-bit code: 0xABC puts 0xA in the low nibble of
    // levelAndValid and 0xBC in kindAndFlags. Bits 4 to 6 of levelAndValid are cleared here.
    this.levelAndValid = (byte) (128U | ((uint) id & 3840U) >> 8);
    this.kindAndFlags = (byte) ((uint) id & (uint) byte.MaxValue);
  }

  /// <summary>
  /// Only the sign bit of the old byte survives, so this replaces the kind and bit 6 together.
  /// </summary>
  public void SetSignBitValue(byte layer)
  {
    this.kindAndFlags = (byte) ((uint) CellInfo.SignBit & (uint) this.kindAndFlags | (uint) layer);
  }

  /// <summary>
  /// Keeps the current kind bits and ORs layer over them, so layer should carry only bits 6 and 7.
  /// </summary>
  public void SetKindValue(byte layer) => this.kindAndFlags = (byte) ((uint) layer | (uint) this.kindAndFlags & (uint) CellInfo.TypeMask);

  /// <summary>
  /// Kind 2 always reports level 0, whatever is stored in the high nibble of subLevelPacked.
  /// </summary>
  public byte GetLevel()
  {
    return this.GetKind() == 2 ? (byte) 0 : (byte) (((int) this.subLevelPacked & (int) CellInfo.LevelMask) >> 4);
  }

  /// <summary>
  /// The layer is shifted into the high nibble and the byte cast drops any bits above it, so only
  /// its low four bits survive.
  /// </summary>
  public void SetLevel(byte layer)
  {
    this.subLevelPacked = (byte) ((uint) this.subLevelPacked & 15U | (uint) layer << 4);
  }

  public byte GetSubLevel()
  {
    return (byte) ((uint) this.subLevelPacked & (uint) CellInfo.SubLevelMask);
  }

  /// <summary>
  /// id is ORed in unmasked, so an id above 15 also changes the stored level.
  /// </summary>
  public void SetSubLevel(byte id)
  {
    this.subLevelPacked = (byte) ((uint) this.subLevelPacked & 240U | (uint) id);
  }

  public byte GetKind() => (byte) ((uint) this.kindAndFlags & (uint) CellInfo.TypeMask);

  /// <summary>
  /// Writing a kind always sets FlagBit6 and keeps the old sign bit, except for the cases below.
  /// </summary>
  public void SetKind(byte id)
  {
    byte num = (byte) ((uint) CellInfo.SignBit & (uint) this.kindAndFlags);
    // Kind 31 drops the sign bit instead of keeping it.
    if (id == 31 /*0x1F*/)
      num = (byte) 0;
    // Kind 0 also wipes levelAndValid, which removes the present bit, the value and the code's
    // high nibble.
    if (id == 0)
      this.levelAndValid = (byte) 0;
    // id is ORed in unmasked, so an id above 63 spills into bit 6 or the sign bit.
    this.kindAndFlags = (byte) ((uint) num | (uint) CellInfo.FlagBit6 | (uint) id);
  }

  public byte GetSignBits() => (byte) ((uint) this.kindAndFlags & (uint) CellInfo.SignBit);

  /// <summary>
  /// Bit 6 is forced on along with flag, and the kind bits are kept.
  /// </summary>
  public void SetFlagBit(byte flag)
  {
    this.kindAndFlags = (byte) ((uint) flag | (uint) CellInfo.FlagBit6 | (uint) this.kindAndFlags & (uint) CellInfo.TypeMask);
  }

  /// <summary>
  /// The mask drops the present bit, so this returns bits 0 to 6 only. SetValue, by contrast,
  /// overwrites the whole byte, present bit included.
  /// </summary>
  public byte GetValue() => (byte) ((uint) this.levelAndValid & (uint) CellInfo.ValueMask);

  public void SetValue(byte v) => this.levelAndValid = v;

  internal void ReadCompact(BinaryReader stream)
  {
    this.kindAndFlags = stream.ReadByte();
    this.levelAndValid = stream.ReadByte();
  }

  internal void ReadExtended(BinaryReader stream)
  {
    this.kindAndFlags = stream.ReadByte();
    this.levelAndValid = stream.ReadByte();
    this.subLevelPacked = stream.ReadByte();
  }

  /// <summary>
  /// This is the level-1 case of IsActive only.
  /// </summary>
  internal bool IsSimpleActive() => this.GetLevel() == 1 && this.GetSubLevel() > 0;
}
