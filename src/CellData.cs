/// <summary>
/// Holds a fixed block of thirty-two byte fields, Value1 through Value32, and has no methods
/// besides its constructor. The constructor stores x, y and z in Value1, Value2 and Value3 and sets
/// the other twenty-nine fields to zero. A struct constructor must assign every field before it
/// returns, which is why each field is written out. CellList keeps values of this type in its
/// growable array.
/// </summary>
public struct CellData
{
    public byte Value1;
    public byte Value2;
    public byte Value3;
    public byte Value4;
    public byte Value5;
    public byte Value6;
    public byte Value7;
    public byte Value8;
    public byte Value9;
    public byte Value10;
    public byte Value11;
    public byte Value12;
    public byte Value13;
    public byte Value14;
    public byte Value15;
    public byte Value16;
    public byte Value17;
    public byte Value18;
    public byte Value19;
    public byte Value20;
    public byte Value21;
    public byte Value22;
    public byte Value23;
    public byte Value24;
    public byte Value25;
    public byte Value26;
    public byte Value27;
    public byte Value28;
    public byte Value29;
    public byte Value30;
    public byte Value31;
    public byte Value32;

    public CellData(byte x, byte y, byte z)
    {
        this.Value1 = x;
        this.Value2 = y;
        this.Value3 = z;
        this.Value4 = 0;
        this.Value5 = 0;
        this.Value6 = 0;
        this.Value7 = 0;
        this.Value8 = 0;
        this.Value9 = 0;
        this.Value10 = 0;
        this.Value11 = 0;
        this.Value12 = 0;
        this.Value13 = 0;
        this.Value14 = 0;
        this.Value15 = 0;
        this.Value16 = 0;
        this.Value17 = 0;
        this.Value18 = 0;
        this.Value19 = 0;
        this.Value20 = 0;
        this.Value21 = 0;
        this.Value22 = 0;
        this.Value23 = 0;
        this.Value24 = 0;
        this.Value25 = 0;
        this.Value26 = 0;
        this.Value27 = 0;
        this.Value28 = 0;
        this.Value29 = 0;
        this.Value30 = 0;
        this.Value31 = 0;
        this.Value32 = 0;
    }
}
