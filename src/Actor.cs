/// <summary>
/// Plain field holder for a toolbar or grid slot.
/// </summary>
public sealed class Actor
{
    public int X;

    public int Y;

    /// <summary>
    /// Starts not hovered until set.
    /// </summary>
    public bool IsHovered = false;

    public Coordinate Tool;
}
