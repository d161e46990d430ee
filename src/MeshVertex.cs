/*
 * A vertex value holding a float position, four color sets of four bytes each, texture coordinates
 * and a normal. Both constructors copy the same red, green, blue and alpha into all four color
 * sets and set the normal to (0, 0, 1). They differ only in texture coordinates: the first takes
 * them as bytes, and the second sets them to zero.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Windows.Forms;

#region Vector / Rectangles

// Position, four byte colors, texture coordinates and a normal.
public struct MeshVertex
{
    public float PositionX;
    public float PositionY;
    public float PositionZ;
    /// <summary>
    /// Each color set declares its fields as green, blue, alpha, red, so the memory order differs
    /// from the constructors' red, green, blue, alpha argument order.
    /// </summary>
    public byte Color1Green;
    public byte Color1Blue;
    public byte Color1Alpha;
    public byte Color1Red;
    public byte Color2Green;
    public byte Color2Blue;
    public byte Color2Alpha;
    public byte Color2Red;
    public byte Color3Green;
    public byte Color3Blue;
    public byte Color3Alpha;
    public byte Color3Red;
    public byte Color4Green;
    public byte Color4Blue;
    public byte Color4Alpha;
    public byte Color4Red;
    public float TextureU;
    public float TextureV;
    public float NormalX;
    public float NormalY;
    public float NormalZ;

    /// <summary>
    /// u and v are bytes widened to float, so texture coordinates from this constructor are whole
    /// numbers from 0 to 255.
    /// </summary>
    public MeshVertex(float x, float y, float z, byte red, byte green, byte blue, byte alpha, byte u, byte v)
    {
        this.PositionX = x;
        this.PositionY = y;
        this.PositionZ = z;
        this.Color1Red = red;
        this.Color1Green = green;
        this.Color1Blue = blue;
        this.Color1Alpha = alpha;
        this.Color2Red = red;
        this.Color2Green = green;
        this.Color2Blue = blue;
        this.Color2Alpha = alpha;
        this.Color3Red = red;
        this.Color3Green = green;
        this.Color3Blue = blue;
        this.Color3Alpha = alpha;
        this.Color4Red = red;
        this.Color4Green = green;
        this.Color4Blue = blue;
        this.Color4Alpha = alpha;
        this.TextureU = u;
        this.TextureV = v;
        // There is no normal argument, so every vertex built here faces positive Z until its
        // normal fields are changed.
        this.NormalX = 0;
        this.NormalY = 0;
        this.NormalZ = 1;
    }
    public MeshVertex(float x, float y, float z, byte red, byte green, byte blue, byte alpha)
    {
        this.PositionX = x;
        this.PositionY = y;
        this.PositionZ = z;
        this.Color1Red = red;
        this.Color1Green = green;
        this.Color1Blue = blue;
        this.Color1Alpha = alpha;
        this.Color2Red = red;
        this.Color2Green = green;
        this.Color2Blue = blue;
        this.Color2Alpha = alpha;
        this.Color3Red = red;
        this.Color3Green = green;
        this.Color3Blue = blue;
        this.Color3Alpha = alpha;
        this.Color4Red = red;
        this.Color4Green = green;
        this.Color4Blue = blue;
        this.Color4Alpha = alpha;
        this.TextureU = 0;
        this.TextureV = 0;
        this.NormalX = 0;
        this.NormalY = 0;
        this.NormalZ = 1;
    }
}

#endregion
