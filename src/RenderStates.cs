using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Shared blend and rasterizer states; chat command 10 switches the scene rasterizer to wireframe.
/// </summary>
public static class RenderStates
{
	public static bool UseAlternateRasterizer = false;

	/// <summary>
	/// Culling counterclockwise faces keeps triangles wound clockwise toward the viewer, which is
	/// the winding MeshCache gives its cube faces.
	/// </summary>
	public static readonly RasterizerState MultisampledRasterizer = new RasterizerState { CullMode = CullMode.CullCounterClockwiseFace, MultiSampleAntiAlias = true };

	public static readonly RasterizerState CullClockwiseRasterizer = new RasterizerState { CullMode = CullMode.CullClockwiseFace, MultiSampleAntiAlias = true };

	public static readonly RasterizerState NoCullRasterizer = new RasterizerState { CullMode = CullMode.None, MultiSampleAntiAlias = true };

	public static readonly RasterizerState ScissorOnlyRasterizer = new RasterizerState { CullMode = CullMode.None, ScissorTestEnable = true };

	private static readonly RasterizerState WireframeRasterizer = new RasterizerState { CullMode = CullMode.CullCounterClockwiseFace, FillMode = FillMode.WireFrame, MultiSampleAntiAlias = true };

	/// <summary>
	/// The result is source + destination * (1 - source alpha), which assumes colours are already
	/// multiplied by their alpha.
	/// </summary>
	public static readonly BlendState PremultipliedBlend = new BlendState { ColorSourceBlend = Blend.One, AlphaSourceBlend = Blend.One, ColorDestinationBlend = Blend.InverseSourceAlpha, AlphaDestinationBlend = Blend.InverseSourceAlpha };

	public static readonly BlendState NoColorWriteBlend = new BlendState { ColorWriteChannels = ColorWriteChannels.None };

	/// <summary>
	/// Source times one plus destination times zero means each draw overwrites what was there.
	/// </summary>
	public static readonly BlendState DisabledBlend = new BlendState { ColorSourceBlend = Blend.One, AlphaSourceBlend = Blend.One, ColorDestinationBlend = Blend.Zero, AlphaDestinationBlend = Blend.Zero };

	public static RasterizerState GetRasterizerState()
	{
		return UseAlternateRasterizer ? WireframeRasterizer : MultisampledRasterizer;
	}
}
