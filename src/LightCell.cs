using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Security.Cryptography;

/// <summary>
/// Row and Column are bytes, which limits each to the range 0 to 255.
/// </summary>
public struct LightCell
{
    public byte Row;
    public byte Column;
}
