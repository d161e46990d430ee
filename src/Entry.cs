/// <summary>
/// A menu entry. Height and Width hold its x and y position, as LayoutPanel sets them.
/// </summary>
public sealed class Entry
{
	public static int DefaultWidth = 16;

	public static int DefaultHeight = 16;

	public int Id;

	public string Title;

	public string Notes = string.Empty;

	public string Caption = string.Empty;

	public bool IsLocked;

	public int Height;

	public int Width;

	public int Cost;

	public int Level;

	public Entry(int id, string title)
	{
		this.Id = id;
		this.Title = title;
	}

	public Entry(int id, string title, string caption, string fileName)
	{
		this.Id = id;
		this.Title = title;
		this.Caption = caption;
	}

	public Entry(int id, string title, string notes, string caption, string fileName)
	{
		this.Id = id;
		this.Title = title;
		this.Notes = notes;
		this.Caption = caption;
	}
}
