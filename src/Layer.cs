/// <summary>
/// Names a layer with a kind byte and exactly two keyframe slots.
/// </summary>
public sealed class Layer
{
    public byte Kind;
    public string Name;
    public Keyframe[] Slots = new Keyframe[2];
}
