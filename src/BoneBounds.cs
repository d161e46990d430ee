/// <summary>
/// Records a bone's id, parent and vector identity along with its minimum, maximum, center and
/// extent; the short constructor sets only the id and bone, leaving the rest at their defaults.
/// </summary>
public sealed class BoneBounds
{
    public IntVector3 Minimum;
    public IntVector3 Maximum;
    public IntVector3 Center;
    public IntVector3 Extent;
    public SByteVector Bone;
    public int Parent;
    public int Id;

    public BoneBounds(int id, int parent, SByteVector bone, IntVector3 minimum, IntVector3 maximum, IntVector3 center, IntVector3 extent)
    {
        Parent = parent;
        Id = id;
        Minimum = minimum;
        Maximum = maximum;
        Center = center;
        Bone = bone;
        Extent = extent;
    }

    public BoneBounds(int id, SByteVector bone)
    {
        Id = id;
        Bone = bone;
    }
}
