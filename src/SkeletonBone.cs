/*
 * A named bone node with a transform, a skin buffer, pose matrices and a list of child bones.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

public sealed class SkeletonBone
{
    public string Name;
    public Matrix Transform;
    public MeshBuffer Skin;
    public Matrix[] Poses;
    public LinkedList<SkeletonBone> Children = new LinkedList<SkeletonBone>();
}
