using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

/// <summary>
/// A menu panel: its entries, layout and the drag state of its scroll thumb.
/// </summary>
public sealed class ViewState
{
	public List<Entry> Entries = new List<Entry>();

	public int Scroll;

	public int RowOffset;

	public int Selected;

	public MouseState Mouse;

	public bool Pressed;

	public int Frame;

	public int PanelX;

	public int PanelY;

	public int ItemX;

	public bool Enabled;

	public ViewState()
	{
	}

	public ViewState(bool enabled)
	{
		this.Enabled = enabled;
	}

	/// <summary>
	/// The 32 x 128 scroll thumb, moved down the 256 px track by RowOffset (0..128).
	/// </summary>
	public Rectangle ItemBounds()
	{
		return new Rectangle(this.ItemX, this.PanelY + this.RowOffset, 32, 128);
	}

	/// <summary>
	/// The 256 x 256 list area left of the track; entries are clipped to it.
	/// </summary>
	public Rectangle PanelBounds()
	{
		return new Rectangle(this.PanelX, this.PanelY, 256, 256);
	}
}
