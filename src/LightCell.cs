using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Security.Cryptography;

/// <summary>
/// DirX and DirZ are bytes, which limits each to the range 0 to 255.
/// </summary>
public struct LightCell
{
    public byte DirX;
    public byte DirZ;
}
