/*
 * Holds a named skeleton with an id and a duration, its bones both as a list and by name, and skin
 * buffers keyed by string.
 */
using System.Collections.Generic;

public sealed class Skeleton
{
    public int Id;
    public string Name;
    public double Duration;
    public Dictionary<string, MeshBuffer> Skins = new Dictionary<string, MeshBuffer>();
    public LinkedList<SkeletonBone> Bones = new LinkedList<SkeletonBone>();
    public Dictionary<string, SkeletonBone> BoneMap = new Dictionary<string, SkeletonBone>();

    public Skeleton(int id, string name)
    {
        Id = id;
        Name = name;
    }
}
