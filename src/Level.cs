/*
 * Wraps one byte value, which limits it to 0 through 255.
 */
using System.Resources;

public struct Level
{
    public byte Value;
}
