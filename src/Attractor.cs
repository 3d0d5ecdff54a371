using UnityEngine;

/// <summary>
/// A point that pulls the vessel's growth toward it; ClosestBranch is the branch it pulls in the
/// current growth step.
/// </summary>
public class Attractor
{
    public Attractor(Vector3 position)
    {
        Position = position;
    }

    public Vector3 Position { get; private set; }

    public VesselBranchNode ClosestBranch { get; set; }
}
