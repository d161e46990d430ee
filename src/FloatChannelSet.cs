/*
 * Holds four FloatColor values, one for each channel of a VertexChannels, as a floating-point
 * working copy of its colors. Every method applies the same FloatColor operation, with the same
 * argument, to all four channels. VertexChannels reads these sets back through SetFromChannelSet
 * and its Blend overloads.
 */
using Microsoft.Xna.Framework.Graphics;

#region vertex components
// Floating point counterpart of the four vertex color channels.
public struct FloatChannelSet
{
    public FloatColor Red;
    public FloatColor Green;
    public FloatColor Blue;
    public FloatColor Alpha;

    /// <summary>
    /// The ref parameter passes the source struct without copying it; the constructor only reads
    /// its four channels.
    /// </summary>
    public FloatChannelSet(ref VertexChannels channels)
    {
        Red = new FloatColor(channels.Red);
        Green = new FloatColor(channels.Green);
        Blue = new FloatColor(channels.Blue);
        Alpha = new FloatColor(channels.Alpha);
    }
    public void Assign(ref VertexChannels channels)
    {
        Red.SetFromByteColor(channels.Red);
        Green.SetFromByteColor(channels.Green);
        Blue.SetFromByteColor(channels.Blue);
        Alpha.SetFromByteColor(channels.Alpha);
    }
    public void Add(ref VertexChannels channels)
    {
        Red.AddByteColor(channels.Red);
        Green.AddByteColor(channels.Green);
        Blue.AddByteColor(channels.Blue);
        Alpha.AddByteColor(channels.Alpha);
    }
    /// <summary>
    /// Unlike the other Assign overload, which calls SetFromByteColor, this one calls
    /// AddScaledByteColor on each channel with the same scale.
    /// </summary>
    public void Assign(ref VertexChannels channels, float scale)
    {
        Red.AddScaledByteColor(channels.Red, scale);
        Green.AddScaledByteColor(channels.Green, scale);
        Blue.AddScaledByteColor(channels.Blue, scale);
        Alpha.AddScaledByteColor(channels.Alpha, scale);
    }
    /// <summary>
    /// This overload takes only a float and passes it to Multiply on each channel.
    /// </summary>
    public void Assign(float factor)
    {
        Red.Multiply(factor);
        Green.Multiply(factor);
        Blue.Multiply(factor);
        Alpha.Multiply(factor);
    }
    /// <summary>
    /// This overload takes only a float and passes it to Divide on each channel. A divisor of zero
    /// reaches Divide unchanged.
    /// </summary>
    public void Add(float divisor)
    {
        Red.Divide(divisor);
        Green.Divide(divisor);
        Blue.Divide(divisor);
        Alpha.Divide(divisor);
    }
}
#endregion
