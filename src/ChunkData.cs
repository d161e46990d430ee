/*
 * Reads a model description from an XML file into a tree of ChunkData objects. Load hands the
 * model element to ReadModel, which fills name, label and modes, collects boxes through ReadBox,
 * files variants into the two Variants slots by side and places display children into Children by
 * index. GetSize merges the box extents of a chunk and its variants, while GetChild and
 * GetPrimaryVariant pick a sub-chunk with fallbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Microsoft.Xna.Framework.Graphics;

public sealed class ChunkData
{
	public int RotationMode;

	public int PlacementMode;

	public ChunkData[] Children;

	/// <summary>
	/// Slots 0 and 1 receive the variants whose side is 0 and 1; HasVariant only checks slot 0.
	/// </summary>
	public ChunkData[] Variants = new ChunkData[2];

	public int Side;

	public int ChildIndex;

	public string Name = string.Empty;

	public string Label = string.Empty;

	public string SourcePath = string.Empty;

	public LinkedList<BlockEntry2> Boxes = new LinkedList<BlockEntry2> ();

	public VertexBuffer BaseBuffer;

	public VertexBuffer VariantBuffer;

	public bool HasVariant ()
	{
		return this.Variants [0] != null;
	}

	/// <summary>
	/// Extents are inclusive cell indices, so each axis grows to index plus one: a box at (3,0,7)
	/// makes bounds at least (4,1,8).
	/// </summary>
	void ExpandBounds (ref IntVector3 bounds)
	{
		foreach (BlockEntry2 current in this.Boxes) {
			if (current.Extent.X + 1 > bounds.X) {
				bounds.X = current.Extent.X + 1;
			}
			if (current.Extent.Y + 1 > bounds.Y) {
				bounds.Y = current.Extent.Y + 1;
			}
			if (current.Extent.Z + 1 > bounds.Z) {
				bounds.Z = current.Extent.Z + 1;
			}
		}
	}

	/// <summary>
	/// Starts from zero, so a chunk with no boxes and no variants reports (0,0,0).
	/// </summary>
	public IntVector3 GetSize ()
	{
		IntVector3 bounds = new IntVector3 (0, 0, 0);
		this.ExpandBounds (ref bounds);
		if (this.Variants [0] != null) {
			this.Variants [0].ExpandBounds (ref bounds);
		}
		if (this.Variants [1] != null) {
			this.Variants [1].ExpandBounds (ref bounds);
		}
		return bounds;
	}

	public ChunkData GetPrimaryVariant ()
	{
		if (this.Variants [0] != null) {
			return this.Variants [0];
		}
		// With slot 0 empty, falls back to display child 4, or to whatever GetChild returns when
		// that slot is missing.
		return this.GetChild (4);
	}

	/// <summary>
	/// Returns this chunk when there are no children or the chosen slot is null; an index past the
	/// end falls back to child 0 when that exists.
	/// </summary>
	public ChunkData GetChild (int index)
	{
		ChunkData result;
		try {
			ChunkData chunk = this;
			if (chunk.Children != null) {
				if (index < chunk.Children.Length) {
					if (chunk.Children [index] != null) {
						chunk = chunk.Children [index];
					}
				} else if (chunk.Children.Length > 0 && chunk.Children [0] != null) {
					chunk = chunk.Children [0];
				}
			}
			result = chunk;
		} catch (Exception ex) {
			throw ex;
		}
		return result;
	}

	static void ReadBox (XmlReader reader, BlockEntry2 box)
	{
		box.Layer = Convert.ToByte (reader [StringTable.DecodeString (328279296)]);
		if (reader [StringTable.DecodeString (328279323)] != null) {
			box.Group = Convert.ToByte (reader [StringTable.DecodeString (328279323)]);
		}
		// The first optional attribute fills the high four bits of Mask and the second is ORed
		// into the low bits only when the first is present, so values 2 and 5 give 0x25.
		if (reader [StringTable.DecodeString (328279338)] != null) {
			box.Mask = (byte)((int)Convert.ToByte (reader [StringTable.DecodeString (328279338)]) << 4);
			if (reader [StringTable.DecodeString (328279355)] != null) {
				box.Mask |= Convert.ToByte (reader [StringTable.DecodeString (328279355)]);
			}
		}
		string text = reader [StringTable.DecodeString (328279237)];
		// Expects three comma-separated numbers; fewer throw on the array index, and values
		// outside the sbyte range throw during conversion.
		string[] array = text.Split (new char[]{ ',' });
		box.Extent.X = Convert.ToSByte (array [0]);
		box.Extent.Y = Convert.ToSByte (array [1]);
		box.Extent.Z = Convert.ToSByte (array [2]);
		// Each axis is clamped to 0..31, so GetSize never exceeds 32 on any axis.
		if (box.Extent.X < 0) {
			box.Extent.X = 0;
		}
		if (box.Extent.Y < 0) {
			box.Extent.Y = 0;
		}
		if (box.Extent.Z < 0) {
			box.Extent.Z = 0;
		}
		if (box.Extent.X >= 32) {
			box.Extent.X = 31;
		}
		if (box.Extent.Y >= 32) {
			box.Extent.Y = 31;
		}
		if (box.Extent.Z >= 32) {
			box.Extent.Z = 31;
		}
		// Skips any child elements so the reader stops on the box's end tag, leaving the caller's
		// next Read on the following sibling.
		if (!reader.IsEmptyElement) {
			while (reader.Read () && reader.IsStartElement ()) {
				reader.Skip ();
			}
		}
	}

	static void ReadVariant (XmlReader reader, ChunkData chunk)
	{
		// The attribute is read before the first Read moves the reader off the variant element.
		if (reader [StringTable.DecodeString (328279966)] != null) {
			chunk.Side = Convert.ToInt32 (reader [StringTable.DecodeString (328279966)]);
		}
		// The loop ends at the first node that is not a start element, which is this element's end
		// tag.
		while (reader.Read ()) {
			if (!reader.IsStartElement ()) {
				break;
			}
			if (reader.Name == StringTable.DecodeString (328279252)) {
				BlockEntry2 box = new BlockEntry2 ();
				ChunkData.ReadBox (reader, box);
				chunk.Boxes.AddLast (box);
			} else {
				reader.Skip ();
			}
		}
	}

	static void ReadDisplay (XmlReader reader, ChunkData chunk)
	{
		// ChildIndex stays 0 when the attribute is absent, so such displays all land in the first
		// child slot.
		if (reader [StringTable.DecodeString (328279272)] != null) {
			chunk.ChildIndex = Convert.ToInt32 (reader [StringTable.DecodeString (328279272)]);
		}
		while (reader.Read ()) {
			if (!reader.IsStartElement ()) {
				break;
			}
			if (reader.Name == StringTable.DecodeString (328279252)) {
				BlockEntry2 box = new BlockEntry2 ();
				ChunkData.ReadBox (reader, box);
				chunk.Boxes.AddLast (box);
			} else {
				reader.Skip ();
			}
		}
	}

	static void ReadModel (XmlReader reader, ChunkData chunk)
	{
		LinkedList<ChunkData> displays = new LinkedList<ChunkData> ();
		int maxIndex = 0;
		while (reader.Read () && reader.IsStartElement ()) {
			string name = reader.Name;
			if (name == StringTable.DecodeString (328279267)) {
				chunk.Name = reader.ReadInnerXml ();
			} else if (name == StringTable.DecodeString (328279286)) {
				chunk.Label = reader.ReadInnerXml ();
			} else if (name == StringTable.DecodeString (328279168)) {
				chunk.RotationMode = Convert.ToInt32 (reader.ReadInnerXml ());
			} else if (name == StringTable.DecodeString (328279208)) {
				chunk.PlacementMode = Convert.ToInt32 (reader.ReadInnerXml ());
			} else if (name == StringTable.DecodeString (328279230)) {
				ChunkData display = new ChunkData ();
				ChunkData.ReadDisplay (reader, display);
				displays.AddLast (display);
				if (display.ChildIndex > maxIndex) {
					maxIndex = display.ChildIndex;
				}
			} else if (name == StringTable.DecodeString (328279217)) {
				ChunkData variant = new ChunkData ();
				ChunkData.ReadVariant (reader, variant);
				// Variants with any side other than 0 or 1 are read and then dropped.
				if (variant.Side == 0) {
					chunk.Variants [0] = variant;
				} else if (variant.Side == 1) {
					chunk.Variants [1] = variant;
				}
			} else if (name == StringTable.DecodeString (328279252)) {
				BlockEntry2 box = new BlockEntry2 ();
				ChunkData.ReadBox (reader, box);
				chunk.Boxes.AddLast (box);
			} else {
				reader.Skip ();
			}
		}
		// One slot per index up to the largest seen; a later display with the same index replaces
		// an earlier one, and with no displays the single slot stays null.
		chunk.Children = new ChunkData[maxIndex + 1];
		foreach (ChunkData current in displays) {
			chunk.Children [current.ChildIndex] = current;
		}
	}

	public static ChunkData Load (GraphicsDevice device, string path)
	{
		FileInfo fileInfo = new FileInfo (path);
		ChunkData chunk = new ChunkData ();
		// Drops the last four characters of the file name, so tree.xml becomes tree; a name
		// element read later overwrites it.
		chunk.Name = fileInfo.Name.Substring (0, fileInfo.Name.Length - 4);
		chunk.SourcePath = fileInfo.FullName;
		using (XmlReader xmlReader = XmlReader.Create (path)) {
			while (xmlReader.Read () && xmlReader.IsStartElement ()) {
				if (xmlReader.Name == StringTable.DecodeString (328279109)) {
					ChunkData.ReadModel (xmlReader, chunk);
				} else {
					xmlReader.Skip ();
				}
			}
		}
		return chunk;
	}
}
