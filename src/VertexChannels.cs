#region vertex components
// Four byte color channels of a vertex.
public struct VertexChannels
{
    public ByteColor Red;
    public ByteColor Green;
    public ByteColor Blue;
    public ByteColor Alpha;

    /// <summary>
    /// Passes the full RGB triple to every channel, so all four ByteColor fields, Alpha included,
    /// get the same three values.
    /// </summary>
    public void SetColor(byte red, byte green, byte blue)
    {
        Red.SetRgb(red, green, blue);
        Green.SetRgb(red, green, blue);
        Blue.SetRgb(red, green, blue);
        Alpha.SetRgb(red, green, blue);
    }
    public void SetColor(byte gray)
    {
        // Gives every channel, Alpha included, the same gray value.
        Red.SetGray(gray);
        Green.SetGray(gray);
        Blue.SetGray(gray);
        Alpha.SetGray(gray);
    }
    public void SetFromChannelSet(ref FloatChannelSet source)
    {
        // Pairs each channel with the channel of the same name in the source, passing it by ref.
        Red.SetFromFloatColor(ref source.Red);
        Green.SetFromFloatColor(ref source.Green);
        Blue.SetFromFloatColor(ref source.Blue);
        Alpha.SetFromFloatColor(ref source.Alpha);
    }
    internal void Blend(ref FloatChannelSet a, ref FloatChannelSet b, ref FloatChannelSet c, ref FloatChannelSet d, float weight)
    {
        // Each output channel comes from SetAveraged4 over the matching channel of the four sets,
        // with one shared weight. The six-, three- and two-set overloads below follow the same
        // pattern.
        Red.SetAveraged4(a.Red, b.Red, c.Red, d.Red, weight);
        Green.SetAveraged4(a.Green, b.Green, c.Green, d.Green, weight);
        Blue.SetAveraged4(a.Blue, b.Blue, c.Blue, d.Blue, weight);
        Alpha.SetAveraged4(a.Alpha, b.Alpha, c.Alpha, d.Alpha, weight);
    }
    internal void Blend(ref FloatChannelSet a, ref FloatChannelSet b, ref FloatChannelSet c, ref FloatChannelSet d, ref FloatChannelSet e, ref FloatChannelSet f, float weight)
    {
        Red.SetAveraged6(a.Red, b.Red, c.Red, d.Red, e.Red, f.Red, weight);
        Green.SetAveraged6(a.Green, b.Green, c.Green, d.Green, e.Green, f.Green, weight);
        Blue.SetAveraged6(a.Blue, b.Blue, c.Blue, d.Blue, e.Blue, f.Blue, weight);
        Alpha.SetAveraged6(a.Alpha, b.Alpha, c.Alpha, d.Alpha, e.Alpha, f.Alpha, weight);
    }
    internal void Blend(ref FloatChannelSet a, ref FloatChannelSet b, ref FloatChannelSet c, float weight)
    {
        Red.SetAveraged3(a.Red, b.Red, c.Red, weight);
        Green.SetAveraged3(a.Green, b.Green, c.Green, weight);
        Blue.SetAveraged3(a.Blue, b.Blue, c.Blue, weight);
        Alpha.SetAveraged3(a.Alpha, b.Alpha, c.Alpha, weight);
    }
    internal void Blend(ref FloatChannelSet a, ref FloatChannelSet b, float weight)
    {
        Red.SetAveraged2(a.Red, b.Red, weight);
        Green.SetAveraged2(a.Green, b.Green, weight);
        Blue.SetAveraged2(a.Blue, b.Blue, weight);
        Alpha.SetAveraged2(a.Alpha, b.Alpha, weight);
    }
    internal void CopyFrom(VertexChannels source)
    {
        // Calls Blend on each channel with the source's matching channel. Because source is taken
        // by value, the method works on a copy of the caller's struct.
        Red.Blend(source.Red);
        Green.Blend(source.Green);
        Blue.Blend(source.Blue);
        Alpha.Blend(source.Alpha);
    }
}
#endregion
