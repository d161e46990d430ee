/*
 * Holds three integer corner points of a face and its normal.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public struct CellFace
{
    public IntVector3 CornerA;
    public IntVector3 CornerB;
    public IntVector3 CornerC;
    public SingleVector3 Normal;
}
