/// <summary>
/// Mutable integer X/Y pair; the one-argument constructor leaves Y zero.
/// </summary>
public sealed class Coordinate
{
    public int X;
    public int Y;

    public Coordinate(int x)
    {
        this.X = x;
    }

    public Coordinate(int x, int y)
    {
        this.X = x;
        this.Y = y;
    }
}
