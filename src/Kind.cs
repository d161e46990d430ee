/*
 * Wraps a single byte tier in its own value type.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;

public struct Kind
{
    public byte Tier;
}
