/*
 * Grows a branching skeleton toward scattered target points. The constructor sets how many targets
 * to place and shifts Root sideways by noise; BuildChains places targets in Samples in a pattern
 * chosen by the style, then repeatedly extends unit-length TreeLeaf segments in Nodes from the
 * origin toward their nearest targets until every kept target is reached. Reached targets add mass
 * to the segment that reached them, and a final pass adds each segment's mass to the Tension of it
 * and all its ancestors.
 */
using System.Collections.Generic;

public sealed class TreeShape
{
	public sealed class TreeBranch
	{
		public SingleVector3 Position;

		public float Radius;
	}

	public sealed class TreeLeaf
	{
		public TreeShape.TreeLeaf Parent;

		public SingleVector3 Start;

		public SingleVector3 Direction;

		public SingleVector3 End;

		public SingleVector3 PreviousDirection;

		public SingleVector3 Force;

		public int ForceCount;

		public int Iterations;

		public float Tension;

		public float Mass;

		public int Depth;

		public TreeLeaf (TreeShape.TreeLeaf parent, SingleVector3 start, SingleVector3 direction)
		{
			this.Parent = parent;
			this.Start = start;
			this.Direction = direction;
			this.End = start + direction;
			if (this.Parent == null) {
				this.Depth = 0;
				return;
			}
			this.Depth = this.Parent.Depth + 1;
		}
	}

	int count;

	readonly NoiseTable noise;

	readonly float size;

	readonly float center;

	public SingleVector3 Root;

	readonly SingleVector3 seed;

	readonly int style;

	readonly float percent;

	readonly SingleVector3 rootDirection;

	readonly float rootLength;

	public LinkedList<TreeShape.TreeLeaf> Nodes = new LinkedList<TreeShape.TreeLeaf> ();

	public LinkedList<TreeShape.TreeBranch> Samples = new LinkedList<TreeShape.TreeBranch> ();

	public TreeShape (NoiseTable noise, float size, float center, int numAngles, SingleVector3 direction, int startStyle, float percent)
	{
		this.percent = percent;
		this.style = startStyle;
		this.center = center;
		this.size = size;
		this.Root = new SingleVector3 (0f, this.center, 0f);
		this.seed = direction;
		this.noise = noise;
		float radius = this.size * 0.5f;
		// Target count is the surface area of a sphere of half size divided by a fixed spacing:
		// size 20 gives radius 10, area about 1256.6 and 44 targets, halved to 22 for style 4.
		float surface = (float)(12.566370614359172 * (double)radius * (double)radius);
		float spacing = 28.274334f;
		this.count = (int)(surface / spacing);
		if (startStyle == 4) {
			this.count /= 2;
		}
		ref SingleVector3 ptr = ref this.Root;
		ptr.X += this.noise.Sample1D (direction.X) * 4f;
		ref SingleVector3 ptr2 = ref this.Root;
		ptr2.Z += this.noise.Sample1D (direction.Z) * 4f;
		// Direction and length of the jittered Root, used by styles 3 and 5 to lay targets on the
		// line from the origin toward it.
		this.rootDirection = this.Root;
		this.rootDirection.Normalize ();
		this.rootLength = this.Root.Length ();
	}

	public void BuildChains ()
	{
		this.Nodes.Clear ();
		LinkedList<TreeShape.TreeLeaf> newLeaves = new LinkedList<TreeShape.TreeLeaf> ();
		LinkedList<TreeShape.TreeBranch> attractors = new LinkedList<TreeShape.TreeBranch> ();
		LinkedList<TreeShape.TreeBranch> reached = new LinkedList<TreeShape.TreeBranch> ();
		for (int i = 0; i < this.count; i++) {
			TreeShape.TreeBranch branch = new TreeShape.TreeBranch ();
			SingleVector3 offset = new SingleVector3 (1f, 0f, 0f);
			float radius = this.noise.Sample3DLinear (this.seed.X, (float)i, this.seed.Z) * 0.5f + 0.5f;
			radius = radius * 4f + 4f;
			// Percent minus 0.75, times four, clamped to 0..1: percent 0.75 or less gives 0, 0.875
			// gives 0.5 and 1 gives 1.
			float weight = this.percent - 0.75f;
			if ((double)weight < 0.0) {
				weight = 0f;
			}
			weight *= 4f;
			if ((double)weight > 1.0) {
				weight = 1f;
			}
			switch (this.style) {
			case 0: {
				offset.RotateDegrees (0f, 180f + 180f * this.noise.Sample2DLinear (this.seed.Y, (float)i), 90f + 100f * this.noise.Sample2DLinear (this.seed.Z, (float)i));
				float height = offset.Y;
				if ((double)height < 0.0) {
					height = 0f;
				}
				// Blends the scale from 1 at weight 0 to the clamped upward component at weight 1,
				// so with full weight, targets below Root's height shrink to radius 0 and are
				// dropped.
				weight = height * weight + (1f - weight);
				offset = offset * this.size * 0.5f;
				branch.Position = this.Root + offset;
				branch.Radius = radius * weight;
				break;
			}
			case 2: {
				offset.RotateDegrees (0f, 180f + 180f * this.noise.Sample2DLinear (this.seed.Y, (float)i), 90f + 100f * this.noise.Sample2DLinear (this.seed.Z, (float)i));
				float height = offset.Y;
				if ((double)height < 0.0) {
					height = 0f;
				}
				weight = height * weight + (1f - weight);
				// A quarter of size across and the full size vertically, stretching the sphere of
				// style 0 into a tall shape.
				offset.X = offset.X * (this.size * 0.25f);
				offset.Y = offset.Y * this.size;
				offset.Z = offset.Z * (this.size * 0.25f);
				branch.Position = this.Root + offset;
				branch.Radius = radius * weight;
				break;
			}
			case 3: {
				// The first 80% of indices spread evenly from the origin to halfway toward Root
				// and later ones sit on Root; with 10 targets, index 8 lands at halfway and index
				// 9 on Root.
				float t = (float)i / ((float)this.count * 0.8f);
				if ((double)t > 1.0) {
					branch.Position = this.Root;
				} else {
					offset = this.rootDirection * t * this.rootLength * 0.5f;
					branch.Position = offset;
				}
				branch.Radius = 8f;
				break;
			}
			case 4: {
				// Noise 0 gives 0.5, squared 0.25, so spread 0.75 and rise 0.25; higher targets
				// sit closer to the vertical axis.
				float spread = this.noise.Sample2DLinear (this.seed.X, (float)i) * 0.5f + 0.5f;
				spread *= spread;
				spread = 1f - spread;
				float rise = 1f - spread;
				weight = rise * rise * weight + (1f - weight);
				offset.RotateDegrees (0f, 180f + 180f * this.noise.Sample2DLinear (this.seed.Y, (float)i), 0f);
				offset = offset * spread * this.size * 0.2f;
				offset += SingleVector3.Up * rise * this.size * 0.5f;
				branch.Position = this.Root + offset;
				branch.Radius = radius * weight;
				break;
			}
			case 5: {
				// Indices spread evenly from the origin toward, but never reaching, halfway to
				// Root.
				float t = (float)i / (float)this.count;
				offset = this.rootDirection * t * this.rootLength * 0.5f;
				branch.Position = offset;
				branch.Radius = 8f;
				break;
			}
			}
			// Only radius above 3 is kept; a style with no case keeps radius 0 and adds no
			// targets, leaving just the root segment.
			if ((double)branch.Radius > 3.0) {
				attractors.AddLast (branch);
			}
		}
		foreach (TreeShape.TreeBranch item in attractors) {
			this.Samples.AddLast (item);
		}
		TreeShape.TreeLeaf root = new TreeShape.TreeLeaf (null, default(SingleVector3), new SingleVector3 (0f, 1f, 0f));
		this.Nodes.AddLast (root);
		while (attractors.Count > 0) {
			foreach (TreeShape.TreeLeaf leaf in this.Nodes) {
				leaf.Force = default(SingleVector3);
				leaf.ForceCount = 0;
			}
			reached.Clear ();
			foreach (TreeShape.TreeBranch attractor in attractors) {
				TreeShape.TreeLeaf nearest = null;
				float nearestDistance = 0f;
				foreach (TreeShape.TreeLeaf leaf in this.Nodes) {
					SingleVector3 delta = attractor.Position - leaf.End;
					float distance = delta.Length ();
					if (nearest == null || (double)distance < (double)nearestDistance) {
						nearestDistance = distance;
						nearest = leaf;
					}
				}
				if (nearest != null) {
					// Within 1.5 units the target is reached and adds a sphere volume of half its
					// radius over 1500: radius 6 adds about 113.1 / 1500, roughly 0.075.
					if ((double)nearestDistance < 1.5) {
						reached.AddLast (attractor);
						float half = attractor.Radius * 0.5f;
						float cube = half * half * half;
						nearest.Mass += (float)(4.1887902047863905 * (double)(cube) / 1500.0);
					} else {
						// Farther targets pull less, since the offset is divided by its squared
						// length plus one.
						nearest.Force += (attractor.Position - nearest.End) / (nearestDistance * nearestDistance + 1f);
						nearest.ForceCount++;
					}
				}
			}
			newLeaves.Clear ();
			foreach (TreeShape.TreeLeaf leaf in this.Nodes) {
				if (leaf.ForceCount > 0) {
					leaf.Force /= (float)leaf.ForceCount;
					leaf.Force.Normalize ();
					SingleVector3 change = leaf.Force - leaf.PreviousDirection;
					// When the new direction equals the last one grown from this segment, aim
					// straight at the closest remaining target instead; attractors is non-empty
					// inside the loop, so closest is set.
					if (change.IsZero ()) {
						TreeShape.TreeBranch closest = null;
						float closestDistance = 0f;
						foreach (TreeShape.TreeBranch attractor in attractors) {
							float distance = (attractor.Position - leaf.End).Length ();
							if (closest == null || (double)distance < (double)closestDistance) {
								closest = attractor;
								closestDistance = distance;
							}
						}
						leaf.Force = closest.Position - leaf.End;
						leaf.Force.Normalize ();
					}
					leaf.Iterations++;
					TreeShape.TreeLeaf value = new TreeShape.TreeLeaf (leaf, leaf.End, leaf.Force);
					newLeaves.AddLast (value);
					leaf.PreviousDirection = leaf.Force;
				}
			}
			// New segments and reached targets are applied after the passes, since a LinkedList
			// cannot be changed while it is being enumerated.
			foreach (TreeShape.TreeLeaf leaf in newLeaves) {
				this.Nodes.AddLast (leaf);
			}
			foreach (TreeShape.TreeBranch attractor in reached) {
				attractors.Remove (attractor);
			}
		}
		// Each mass is added to its own segment's Tension and every ancestor's, so the root ends
		// up with the total mass of all reached targets.
		foreach (TreeShape.TreeLeaf leaf in this.Nodes) {
			if (leaf.Mass > 0f) {
				float mass = leaf.Mass;
				for (TreeShape.TreeLeaf node = leaf; node != null; node = node.Parent) {
					node.Tension += mass;
				}
			}
		}
	}
}
