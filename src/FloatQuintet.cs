/*
 * Plain value types for vertex-style data: one with five floats, one with eight floats, and a
 * tinted vertex made of a position, two extra floats and four color bytes. Apart from
 * constructors, only TintedVertex has methods, which read and write its position as a
 * SingleVector3.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

public struct FloatQuintet
{
    public float Value1;
    public float Value2;
    public float Value3;
    public float Value4;
    public float Value5;
    /// <summary>
    /// The arguments fill Value1 to Value5 in order, so surfaceArea ends up in Value4 and sunvol in
    /// Value5.
    /// </summary>
    public FloatQuintet(float posx, float posy,float posz, float surfaceArea, float sunvol)
    {
        this.Value1 = posx;
        this.Value2 = posy;
        this.Value3 = posz;
        this.Value4 = surfaceArea;
        this.Value5 = sunvol;
    }
}
public struct FloatOctet
{
    public float Value1;
    public float Value2;
    public float Value3;
    public float Value4;
    public float Value5;
    public float Value6;
    public float Value7;
    public float Value8;
    public FloatOctet(float value1, float value2, float value3, float value4, float value5, float value6, float value7, float value8)
    {
        this.Value1 = value1;
        this.Value2 = value2;
        this.Value3 = value3;
        this.Value4 = value4;
        this.Value5 = value5;
        this.Value6 = value6;
        this.Value7 = value7;
        this.Value8 = value8;
    }
}
/// <summary>
/// A float position, two more floats, and red, green, blue and alpha bytes.
/// </summary>
public struct TintedVertex
{
    public float X;
    public float Y;
    public float Z;
    public float Value4;
    public float Value5;
    public byte Red;
    public byte Green;
    public byte Blue;
    public byte Alpha;
        
    /// <summary>
    /// angx and angy go into Value4 and Value5, the same fields the other constructor fills with
    /// longitude and latitude.
    /// </summary>
    public TintedVertex(float x, float y, float z, float angx, float angy, byte cr, byte cg, byte cb, byte ca)
    {
        this.X = x;
        this.Y = y;
        this.Z = z;
        this.Value4 = angx;
        this.Value5 = angy;
        this.Red = cr;
        this.Green = cg;
        this.Blue = cb;
        this.Alpha = ca;
    }
    /// <summary>
    /// The four bytes of the XNA Color are copied one by one into Red, Green, Blue and Alpha.
    /// </summary>
    public TintedVertex(SingleVector3 coords, float longitude, float latitude, Color ccol)
    {
        this.X = coords.X;
        this.Y = coords.Y;
        this.Z = coords.Z;
        this.Value4 = longitude;
        this.Value5 = latitude;
        this.Red = ccol.R;
        this.Green = ccol.G;
        this.Blue = ccol.B;
        this.Alpha = ccol.A;
    }
    /// <summary>
    /// Returns a new SingleVector3, so changing the result leaves this vertex unchanged.
    /// </summary>
    public SingleVector3 GetPosition()
    {
        return new SingleVector3(this.X, this.Y, this.Z);
    }
    /// <summary>
    /// Only X, Y and Z change; the two extra floats and the color stay as they were.
    /// </summary>
    public void SetPosition(SingleVector3 pos)
    {
        this.X = pos.X;
        this.Y = pos.Y;
        this.Z = pos.Z;
    }
}
