/*
 * Stores six floats as Value1 to Value6, taken in order from the constructor's x, y, z, a, b and
 * sl.
 */
using Microsoft.Xna.Framework.Graphics;

public struct FloatSextet
{
    public float Value1;
    public float Value2;
    public float Value3;
    public float Value4;
    public float Value5;
    public float Value6;
    public FloatSextet(float x,float y,float z,float a,float b,float sl)
    {
        this.Value1 = x;
        this.Value2 = y;
        this.Value3 = z;
        this.Value4 = a;
        this.Value5 = b;
        this.Value6 = sl;
    }
}
