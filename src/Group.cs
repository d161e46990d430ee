using System.Collections.Generic;

/// <summary>
/// A named mesh of a scene: its face sets, its number tracks and the overrides that join them, keyed by id.
/// </summary>
public sealed class Group
{
	public string Name;

	public LinkedList<FaceSet> Entries = new LinkedList<FaceSet>();

	public Dictionary<string, Track> Tracks = new Dictionary<string, Track>();

	public Dictionary<string, PartLink> Overrides = new Dictionary<string, PartLink>();

	public Group(string name)
	{
		Name = name;
	}
}
