using System.Collections.Generic;
using Microsoft.Xna.Framework;

/// <summary>
/// A node of a scene's tree: name, transform, animation channels, the tag of its group and its children.
/// </summary>
public sealed class SceneNode
{
	public string Name = string.Empty;

	public Matrix Transform = Matrix.Identity;

	public LinkedList<Channel> Channels = new LinkedList<Channel>();

	public string Tag = string.Empty;

	public LinkedList<SceneNode> Children = new LinkedList<SceneNode>();
}
