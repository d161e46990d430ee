/*
 * Holds one light's position, range, direction and diffuse, specular and ambient colours. The
 * constructor sets only the id; the ambient colour starts at SingleVector3.Up and the world matrix
 * at identity.
 */
using System;
using Microsoft.Xna.Framework;

public sealed class LightSource
{
    public int Id;
    public DoubleVector3 Position;
    public double Range;
    public bool IsEnabled;
    public DoubleVector3 Direction;
    public SingleVector3 DiffuseColor;
    public SingleVector3 SpecularColor;
    public BlockPosition Mesh;
    public byte Layer;
    public SingleVector3 AmbientColor = SingleVector3.Up;
    public Matrix World = Matrix.Identity;

    public LightSource(int id)
    {
        Id = id;
    }
}
