/*
 * An item definition with a colour tint. The constructor passes its name twice to the base and
 * stores the tint's channels scaled to 0..1 as the effect; e.g. R 255 becomes 1.
 */
using Microsoft.Xna.Framework;

public sealed class TintedItem : ItemDefinition
{
    private int id;

    public TintedItem(int id, string name, byte baseLevel, byte baseLimit, Color tint, int value, int stock) : base(name, name, value)
    {
        this.id = id;
        BaseLevel = baseLevel;
        BaseLimit = baseLimit;
        Stock = stock;
        Tint = tint;
        Effect = new SingleVector3(tint.R / 255f, tint.G / 255f, tint.B / 255f);
    }
}
