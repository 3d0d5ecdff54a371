/*
 * One node of a vessel branch tree, with a fixed position and parent, a mutable set of children, a
 * width that starts at DefaultWidth, and grow state that Reset restores.
 */
using UnityEngine;
using System.Collections.Generic;

public class VesselBranchNode
{
	public const float DefaultWidth = 2;

	public VesselBranchNode (VesselBranchNode parent, Vector3 position, Vector3 growDirection)
	{
		Children = new HashSet<VesselBranchNode>();
		Parent = parent;
		Position = position;
		GrowDirection = growDirection;
		// Kept so that Reset can restore GrowDirection after it has been changed.
		OriginalGrowDirection = growDirection;
		Width = DefaultWidth;
	}

	public HashSet<VesselBranchNode> Children { get; private set; }

	public VesselBranchNode Parent { get; private set; }

	public Vector3 GrowDirection { get; set; }

	public Vector3 OriginalGrowDirection { get; set; }

	public int GrowCount { get; set; }

	public Vector3 Position { get; private set; }
	public float Width { get; set; }

	public void Reset ()
	{
		GrowCount = 0;
		GrowDirection = OriginalGrowDirection;
	}
}
