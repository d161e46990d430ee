/*
 * Pairs an index, a group and a slot with a bone and a double weight. The five-argument
 * constructor leaves Flag and Mode at zero, and the seven-argument constructor sets both.
 */
using System;

public sealed class BoneWeight
{
    public int Index;
    public byte Group;
    public byte Slot;
    public byte Flag;
    public byte Mode;
    public SByteVector Bone;
    public double Weight;

    public BoneWeight(int index, byte group, byte slot, SByteVector bone, double weight)
    {
        Flag = 0;
        Mode = 0;
        Index = index;
        Group = group;
        Slot = slot;
        Bone = bone;
        Weight = weight;
    }

    public BoneWeight(int index, byte group, byte slot, byte flag, byte mode, SByteVector bone, double weight)
    {
        Flag = flag;
        Mode = mode;
        Index = index;
        Group = group;
        Slot = slot;
        Bone = bone;
        Weight = weight;
    }
}
