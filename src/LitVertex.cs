/*
 * Pairs six floats with red, green and blue bytes. The constructor takes the floats in order as
 * Value1 to Value6 and the colors as red, green, blue.
 */
using Microsoft.Xna.Framework.Graphics;

// Six floats followed by three color bytes and one byte of padding.
public struct LitVertex
{
    public float Value1;
    public float Value2;
    public float Value3;
    public float Value4;
    public float Value5;
    public float Value6;

    public byte Red;
    public byte Green;
    public byte Blue;
    public byte Padding;

    public LitVertex(float value1, float value2, float value3, float value4, float value5, float value6, byte red, byte green, byte blue)
    {
        this.Value1 = value1;
        this.Value2 = value2;
        this.Value3 = value3;
        this.Value4 = value4;
        this.Value5 = value5;
        this.Value6 = value6;

        this.Red = red;
        this.Green = green;
        this.Blue = blue;
        // Padding is not a parameter, so every vertex built here has zero in that byte.
        this.Padding = 0;
    }
}
