using Microsoft.Xna.Framework;

/// <summary>
/// A labelled list of numbers from a model file, read as key times, as points (3 each) or as matrices (16 each).
/// </summary>
public sealed class Track
{
	public string Label;

	public double[] Times;

	private DoubleVector3[] points;

	private Matrix[] matrices;

	public Track(string label)
	{
		Label = label;
	}

	public DoubleVector3[] GetPoints()
	{
		if (points == null)
		{
			points = new DoubleVector3[Times.Length / 3];
			for (int i = 0; i < points.Length; i++)
			{
				points[i] = new DoubleVector3(Times[i * 3], Times[i * 3 + 1], Times[i * 3 + 2]);
			}
		}
		return points;
	}

	/// <summary>
	/// The 16 values of a matrix are read row by row into column positions, as ModelLoader reads a node's matrix.
	/// </summary>
	public Matrix[] GetMatrices()
	{
		if (matrices == null)
		{
			matrices = new Matrix[Times.Length / 16];
			for (int i = 0; i < matrices.Length; i++)
			{
				int n = i * 16;
				matrices[i] = new Matrix(
					(float)Times[n], (float)Times[n + 4], (float)Times[n + 8], (float)Times[n + 12],
					(float)Times[n + 1], (float)Times[n + 5], (float)Times[n + 9], (float)Times[n + 13],
					(float)Times[n + 2], (float)Times[n + 6], (float)Times[n + 10], (float)Times[n + 14],
					(float)Times[n + 3], (float)Times[n + 7], (float)Times[n + 11], (float)Times[n + 15]);
			}
		}
		return matrices;
	}
}
