using System.Collections.Generic;

/// <summary>
/// A loaded model file: mesh groups, the node tree, the animation markers and the unit scale.
/// </summary>
public sealed class Scene
{
	public LinkedList<Group> Groups = new LinkedList<Group>();

	public LinkedList<SceneNode> Nodes = new LinkedList<SceneNode>();

	public LinkedList<ResourceRegistry> Markers = new LinkedList<ResourceRegistry>();

	public double Scale = 1.0;
}
