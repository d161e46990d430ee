/*
 * Maps names to Track objects and looks up entries through a primary key and a fallback key.
 */
using System.Collections.Generic;

public sealed class ResourceRegistry
{
	public Dictionary<string, Track> Entries = new Dictionary<string, Track>();

	public string PrimaryKey = string.Empty;

	public string FallbackKey = string.Empty;

	public string Tag = string.Empty;

	public Track GetPrimary()
	{
		// Returns null instead of throwing when the key has no entry.
		if (Entries.ContainsKey(PrimaryKey))
		{
			return Entries[PrimaryKey];
		}
		return null;
	}

	public Track GetFallback()
	{
		if (Entries.ContainsKey(FallbackKey))
		{
			return Entries[FallbackKey];
		}
		return null;
	}
}
