using System.Collections.Generic;

/// <summary>
/// Plain data holder. The constructor sets only bgh and bgi, both to the same value.
/// The lists start empty, the arrays stay null and every other field keeps its default until
/// assigned.
/// </summary>
public sealed class BlendLayout
{
	public int bgh;

	public int bgi;

	public int bgj;

	public int FullMask;

	public int bgl;

	public int bgm;

	public int bgn;

	public IntVector3 AxisV;

	public IntVector3 bgp;

	public IntVector3 AxisU;

	public IntVector3 West;

	public int bgs;

	public int bgt;

	public int bgu;

	public int bgv;

	public bool bgw;

	public bool bgx;

	public IntVector3 bgy;

	public IntVector3 SlopeAxis;

	public List<Edge> bgf = new List<Edge> ();

	public List<Edge> bgg = new List<Edge> ();

	public SingleVector3 Normal;

	public SingleVector3 bhb;

	public SingleVector3 bhc;

	public SingleVector3 bhd;

	public SingleVector3 bhe;

	public SingleVector3 bhf;

	public SingleVector3 bhg;

	public SingleVector3 bhh;

	public Placement[] Vertices;

	public Triangle[] bhj;

	public BlendLayout (int size)
	{
		this.bgh = size;
		this.bgi = size;
	}
}
