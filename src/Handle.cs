/*
 * Wraps a single integer identifier in its own value type.
 */
using Microsoft.Xna.Framework;

public struct Handle
{
    public int Id;
}
