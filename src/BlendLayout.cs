using System.Collections.Generic;

/// <summary>
/// Plain data holder. The constructor sets only PartIndex and Face, both to the same value.
/// The lists start empty, the arrays stay null and every other field keeps its default until
/// assigned.
/// </summary>
public sealed class BlendLayout
{
	public int PartIndex;

	public int Face;

	public int OppositeFace;

	public int FullMask;

	public int OverlayColumn;

	public int OverlayRow;

	public int Shape;

	public IntVector3 AxisV;

	public IntVector3 North;

	public IntVector3 AxisU;

	public IntVector3 West;

	public int EastFace;

	public int NorthFace;

	public int SouthFace;

	public int WestFace;

	public bool bgw;

	public bool bgx;

	public IntVector3 Origin;

	public IntVector3 SlopeAxis;

	public List<Edge> Edges = new List<Edge> ();

	public List<Edge> ContactEdges = new List<Edge> ();

	public SingleVector3 Normal;

	public SingleVector3 Binormal;

	public SingleVector3 NegTangent;

	public SingleVector3 NegBinormal;

	public SingleVector3 Tangent;

	public SingleVector3 Center;

	public SingleVector3 LiftedCenter;

	public SingleVector3 OutsidePoint;

	public Placement[] Vertices;

	public Triangle[] Triangles;

	public BlendLayout (int size)
	{
		this.PartIndex = size;
		this.Face = size;
	}
}
