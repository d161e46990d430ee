/*
 * Describes a placeable block type as an item definition: each of the three constructors records a
 * mode and passes its arguments into Configure, which sets weight, stock, category, layer,
 * variant, the three face rules and the tint. FaceTexture holds the bytes of one face region.
 * AdjacencyRule pairs a primary and a secondary FaceTexture, filled either identically or from
 * separate groups of arguments.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public sealed class BlockType : ItemDefinition
{
    public byte Variant;
    public byte Layer;
    public byte Category;
    /// <summary>
    /// Always three slots, which Configure overwrites in argument order.
    /// </summary>
    public AdjacencyRule[] Faces = new AdjacencyRule[3];
    public byte Mode;
    public LinkedList<ValuePair> Drops = new LinkedList<ValuePair>();
    // Nothing assigns Surface, so every type keeps Floor and is drawn in the main block pass.
    public SurfaceKind Surface;

    public enum SurfaceKind { Floor, Ceiling }

    /// <summary>
    /// Mode 0 form: Category becomes 0, and type goes to both Layer and Variant. The two size bytes
    /// fill OffsetX and OffsetY of all three face rules, leaving sizes, tint and alpha at zero.
    /// healthRestore goes to the base and sailRestore becomes Stock.
    /// </summary>
    public BlockType(byte type, String contName, string _Icon, Color _color, byte _Xsize, byte _Ysize, int padToFront, int healthRestore, int sailRestore)
        : base(contName, _Icon, healthRestore)
    {
        this.Mode = 0;
        this.Configure(0, type, type, _color, new AdjacencyRule(_Xsize,_Ysize,0,0,0,0), new AdjacencyRule(_Xsize, _Ysize, 0, 0, 0, 0), new AdjacencyRule(_Xsize, _Ysize, 0, 0, 0, 0), padToFront, sailRestore);
    }

    /// <summary>
    /// Mode 0 form with an explicit category: var fills both Layer and Variant, and Stock is always
    /// 0.
    /// </summary>
    public BlockType(byte type, byte var, String _Name, string _Icon, Color _color, byte _Xsize, byte _Ysize, int padToFront, int healthRestore)
        : base(_Name, _Icon, healthRestore)
    {
        this.Mode = 0;
        this.Configure(type, var, var, _color, new AdjacencyRule(_Xsize, _Ysize, 0, 0, 0, 0), new AdjacencyRule(_Xsize, _Ysize, 0, 0, 0, 0), new AdjacencyRule(_Xsize, _Ysize, 0, 0, 0, 0), padToFront, 0);
    }

    /// <summary>
    /// Mode 1 form takes a separate layer and graphic variant and three ready-made face rules.
    /// </summary>
    public BlockType(byte type, byte varSYS, byte varGFX, String _Name, string _Icon, Color _color, AdjacencyRule _xyh, AdjacencyRule _xy, AdjacencyRule _l, int _haste, int healthRestore, int sailRestore)
        : base(_Name, _Icon, healthRestore)
    {
        this.Mode = 1;
        this.Configure(type, varSYS, varGFX, _color, _xyh, _xy, _l, _haste, sailRestore);
    }

    /// <summary>
    /// Derives Effect from the tint by scaling each channel to the range 0 to 1, so R 51 becomes
    /// 0.2. Its last argument sets Stock, not the base health value.
    /// </summary>
    public void Configure(byte type, byte varSYS, byte varGFX, Color _color, AdjacencyRule _xyh, AdjacencyRule _xy, AdjacencyRule _l, int _haste, int healthRestore)
    {
        this.Weight = _haste;
        this.Stock = healthRestore;
        this.Category = type;
        this.Layer = varSYS;
        this.Variant = varGFX;
        this.Faces[0] = _xyh;
        this.Faces[1] = _xy;
        this.Faces[2] = _l;
        this.Tint = _color;
        this.Effect = new SingleVector3(_color.R / 255f, _color.G / 255f, _color.B / 255f);
    }
}

public sealed class FaceTexture
{
    public byte OffsetX;
    public byte OffsetY;
    public byte SizeX;
    public byte SizeY;
    public byte Tint;
    public byte Alpha;

    public FaceTexture()
    {

    }
}

public sealed class AdjacencyRule
{

    public FaceTexture Primary = new FaceTexture();
    public FaceTexture Secondary = new FaceTexture();

    /// <summary>
    /// Copies the same six bytes into Primary and Secondary, so both faces start identical. They
    /// stay separate objects, so a later edit to one does not change the other.
    /// </summary>
    public AdjacencyRule(byte offsetX, byte offsetY, byte sizeX, byte sizeY, byte tint, byte alpha)
    {
        this.Primary.OffsetX = offsetX;
        this.Primary.OffsetY = offsetY;
        this.Secondary.OffsetX = offsetX;
        this.Secondary.OffsetY = offsetY;
        this.Primary.SizeX = sizeX;
        this.Primary.SizeY = sizeY;
        this.Secondary.SizeX = sizeX;
        this.Secondary.SizeY = sizeY;
        this.Primary.Tint = tint;
        this.Primary.Alpha = alpha;
        this.Secondary.Tint = tint;
        this.Secondary.Alpha = alpha;
    }

    /// <summary>
    /// The first six arguments fill Primary and the last six fill Secondary, each in the order
    /// OffsetX, OffsetY, SizeX, SizeY, Tint, Alpha.
    /// </summary>
    public AdjacencyRule(byte _XsizeS, byte _YsizeS, byte _XoffS, byte _YoffS, byte rSX, byte rSY, byte _XsizeE, byte _YsizeE, byte _XoffE, byte _YoffE, byte rEX, byte rEY)
    {
        this.Primary.OffsetX = _XsizeS;
        this.Primary.OffsetY = _YsizeS;
        this.Secondary.OffsetX = _XsizeE;
        this.Secondary.OffsetY = _YsizeE;
        this.Primary.SizeX = _XoffS;
        this.Primary.SizeY = _YoffS;
        this.Secondary.SizeX = _XoffE;
        this.Secondary.SizeY = _YoffE;
        this.Primary.Tint = rSX;
        this.Primary.Alpha = rSY;
        this.Secondary.Tint = rEX;
        this.Secondary.Alpha = rEY;
    }
}
