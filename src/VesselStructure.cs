using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;

public class VesselStructure
{
    public bool DoneGrowing { get; private set; }

    public VesselBranchNode Root { get; private set; }

    public HashSet<VesselBranchNode> Branches { get; private set; }

    private List<Attractor> totalAttractors;
    private List<Attractor> activeAttractors;

    public float minDistance = 10f;
    public float maxDistance = 30f;

    public float branchLength = 10f;

    private int maxBranchCount = int.MaxValue;

    private readonly object syncLock = new object();

    public VesselStructure()
    {
        Branches = new HashSet<VesselBranchNode>();
        activeAttractors = new List<Attractor>();
        totalAttractors = new List<Attractor>();
    }

    /// <summary>
    /// The root is placed at the bottom of the sphere so growth proceeds upward into the
    /// attractors.
    /// </summary>
    public static VesselStructure GenerateRandomSphere(float radius, int attractorCount, int maxBranchCount)
    {
        var attractors = new List<Vector3>();

        for (int i = 0; i < attractorCount; i++)
            attractors.Add(UnityEngine.Random.insideUnitSphere*radius);

        return new VesselStructure()
            .SetRoot(Vector3.down*radius)
            .SetAttractorPositions(attractors)
            .SetMaximumBranchCount(maxBranchCount);
    }

    public static VesselStructure GeneratePlaneTree(Plane plane, float radiusOnPlane, int attractorCount, int maxBranchCount)
    {
        var result = new List<Vector3>();
        // Projects the origin onto the plane to get the centre of the attractor disc.
        var center = Vector3.zero - plane.normal*plane.GetDistanceToPoint(Vector3.zero);

        for (int i = 0; i < attractorCount; i++)
        {
            // Crossing with the normal gives a random direction lying in the plane; its length
            // varies with the angle to the normal.
            var point = Vector3.Cross(plane.normal, Vector3.Normalize(UnityEngine.Random.insideUnitSphere));
            point *= UnityEngine.Random.Range(0f, radiusOnPlane);
            point += center;
            result.Add(point);

            // Each sample is also added again shifted half the centre offset further, doubling the
            // attractor count.
            point += center * 0.5f;
            result.Add(point);
        }

        var distance = plane.GetDistanceToPoint(Vector3.zero);

        var structure = new VesselStructure()
            .SetRoot(Vector3.zero)
            .SetAttractorPositions(result)
            .SetMaximumBranchCount(maxBranchCount)
            .SetMaximalAttractorDistance(Mathf.Sqrt(distance * distance + radiusOnPlane * radiusOnPlane));

        var childDistance = distance/5f;
        var childPosition = Vector3.zero - childDistance*plane.normal;

        // Seeds a first child a fifth of the way toward the plane so growth starts heading at the
        // disc.
        var child = new VesselBranchNode(structure.Root, childPosition, childDistance < 0f ? plane.normal : -plane.normal);
        structure.Root.Children.Add(child);
        structure.Branches.Add(child);

        return structure;
    }
    
    public VesselStructure SetRoot(Vector3 position)
    {
        Branches.Clear();
        Root = new VesselBranchNode(null, position, Vector3.zero);
        Branches.Add(Root);
        return this;
    }

    public VesselStructure SetAttractorPositions(ICollection<Vector3> attractorPositions)
    {
        totalAttractors.Clear();
        activeAttractors.Clear();

        foreach (var pos in attractorPositions)
            totalAttractors.Add(new Attractor(pos));

        return this;
    }

    public VesselStructure SetMaximumBranchCount(int maxBranchCount)
    {
        this.maxBranchCount = maxBranchCount;
        return this;
    }

    public VesselStructure SetMaximalAttractorDistance(float distance)
    {
        maxDistance = distance;
        return this;
    }

    public VesselStructure SetMinimalAttractorRemovalDistance(float distance)
    {
        minDistance = distance;
        return this;
    }

    public VesselStructure SetBranchLength(float branchLength)
    {
        this.branchLength = branchLength;
        return this;
    }

    public void Reset()
    {
        Branches.Clear();
        // Restores every attractor; Root is not re-added here, GrowAsync does that.
        activeAttractors = new List<Attractor>(totalAttractors);
    }
    
    public void GrowAsync(Action onGrowthComplete)
    {
        Reset();
        Branches.Add(Root);
        // A first child seeded by GeneratePlaneTree grows on from there.
        Branches.UnionWith(Root.Children);

        lock (syncLock)
        {
            // Growth runs on a worker thread; the callback fires on that thread, not Unity's main
            // thread.
            var thread = new Thread(() =>
            {
                while (!DoneGrowing)
                    GrowStep();

                if (onGrowthComplete != null)
                    onGrowthComplete();
            });
            thread.Start();
        }
    }

    private void GrowStep()
    {
        //Ensure we are not done yet.
        if (DoneGrowing)
            return;

        //If we have no active attractors remaining, or we have reached our maximal branch count, we are done.
        if (activeAttractors.Count == 0 || Branches.Count >= maxBranchCount)
        {
            DoneGrowing = true;
            return;
        }

        //Let each active attractor affect it's closest branch.
        ProcessBranchGrowth();

        //Search for new branches for the next iteration.
        var newBranches = GetNewBranches();

        //If no new branches can be created, we are done.
        if (newBranches.Count == 0)
        {
            DoneGrowing = true;
            return;
        }

        var branchCount = Branches.Count;
        AddBranches(newBranches);

        //If every new branch was refused at the full root, nothing grows any more.
        if (Branches.Count == branchCount)
            DoneGrowing = true;
    }

    private void ProcessBranchGrowth()
    {
        for (int i = 0; i < activeAttractors.Count; i++)
        {
            bool removedAttractor = false;
            
            //Search for closest branch for this attractor.
            activeAttractors[i].ClosestBranch = null;

            foreach(var branch in Branches)
            {
                //Calculate distance between attractor and branch.
                var difference = activeAttractors[i].Position - branch.Position;
                // Distance is rounded to whole units before comparing with minDistance and
                // maxDistance.
                var distance = (float)Math.Round(difference.magnitude);

                //If too close, we remove the attractor from further processing.
                if (distance <= minDistance)
                {
                    // Removing shifts later attractors down, so i is stepped back to avoid
                    // skipping one.
                    activeAttractors.Remove(activeAttractors[i]);
                    i--;
                    removedAttractor = true;
                    break;
                }

                //Otherwise, we check if it is even in range for us to affect a branch.
                //And if it is closer to ourself, than any branch before we are relevant for it.
                if (distance <= maxDistance)
                {
                    if (activeAttractors[i].ClosestBranch == null)
                        activeAttractors[i].ClosestBranch = branch;
                    else if ((activeAttractors[i].Position - activeAttractors[i].ClosestBranch.Position).magnitude > distance)
                        activeAttractors[i].ClosestBranch = branch;
                }
            }

            //If no fitting branch was found, we can't help this branch.
            if (removedAttractor || activeAttractors[i].ClosestBranch == null)
                continue;

            //Normalize vector arrow between attractor and branch.
            var difference2 = activeAttractors[i].Position - activeAttractors[i].ClosestBranch.Position;
            difference2.Normalize();

            //Save attractor influence for this branch.
            activeAttractors[i].ClosestBranch.GrowDirection += difference2;
            activeAttractors[i].ClosestBranch.GrowCount++;
        }
    }

    private HashSet<VesselBranchNode> GetNewBranches()
    {
        var newBranches = new HashSet<VesselBranchNode>();

        foreach (var branch in Branches)
        {
            //If no attractor has influenced us, there are no new branches to be created.
            if (branch.GrowCount <= 0)
                continue;

            //Normalize vector result of attractor affects.
            var avgDir = branch.GrowDirection/branch.GrowCount;
            avgDir.Normalize();

            //Create new branch node.
            var newBranch = new VesselBranchNode(branch, branch.Position + avgDir*branchLength, avgDir);

            //Save newly create branch in list for adding to the branches, in case after having
            //no more influenced branches, the system is marked as finished.
            newBranches.Add(newBranch);
            // Clears the accumulated direction so the parent only grows again if attractors still
            // pull on it next step.
            branch.Reset();
        }
        return newBranches;
    }

    private void AddBranches(ICollection<VesselBranchNode> newBranchNodes)
    {
        foreach (var node in newBranchNodes)
        {
            //We have reached our maximal branch count.
            if (Branches.Count >= maxBranchCount)
                break;

            var parent = node.Parent;

            //Ensure we have no more than 2 branches at the root.
            if (parent == Root && Root.Children.Count > 1) 
                continue;

            Branches.Add(node);
            parent.Children.Add(node);

            // Every ancestor up to the root becomes 0.2 wider than its child on this path, so
            // nodes nearer the root are thicker.
            var child = parent;
            while (child != null)
            {
                if (child.Parent != null)
                    child.Parent.Width = child.Width + 0.2f;
                child = child.Parent;
            }
        }
    }
}
