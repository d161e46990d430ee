/*
 * Groups four byte fields: type, layer, level and a flag.
 */
using Microsoft.Xna.Framework;

public struct LightCell2
{
    public byte Type;
    public byte Layer;
    public byte Level;
    public byte Flag;
}
