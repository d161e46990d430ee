/// <summary>
/// What an animation channel of a scene node does to its transform.
/// </summary>
public enum TrackKind
{
	Translate,
	Rotate,
	Scale
}
