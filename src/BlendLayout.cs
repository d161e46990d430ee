using System.Collections.Generic;

/// <summary>
/// Plain data holder. The constructor sets only BaseSize and CurrentSize, both to the same value.
/// The lists start empty, the arrays stay null and every other field keeps its default until
/// assigned.
/// </summary>
public sealed class BlendLayout
{
	public int BaseSize;

	public int CurrentSize;

	public int MinWidth;

	public int MinHeight;

	public int MaxWidth;

	public int MaxHeight;

	public int Spacing;

	public IntVector3 SourceSize;

	public IntVector3 TargetSize;

	public IntVector3 PivotSize;

	public IntVector3 ExtentSize;

	public int ColumnCount;

	public int RowCount;

	public int Stride;

	public int Offset;

	public bool IsMirrored;

	public bool IsLocked;

	public IntVector3 MinCorner;

	public IntVector3 MaxCorner;

	public List<Edge> Points = new List<Edge> ();

	public List<Edge> Edges = new List<Edge> ();

	public SingleVector3 Origin;

	public SingleVector3 Axis;

	public SingleVector3 Normal;

	public SingleVector3 Tangent;

	public SingleVector3 Center;

	public SingleVector3 Shift;

	public SingleVector3 Scale;

	public SingleVector3 Rotation;

	public Placement[] Segments;

	public Triangle[] Joints;

	public BlendLayout (int size)
	{
		this.BaseSize = size;
		this.CurrentSize = size;
	}
}
