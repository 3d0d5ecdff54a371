/*
 * Tests vessel growth, voxelisation and meshing without a scene. Grow runs GrowAsync and blocks on
 * its completion callback, and Add wires hand-made nodes into a structure. The growth checks cover
 * branch length, width and stopping rules. The voxel checks cover grid sizing, segment marking and
 * box construction. The mesh checks count the CSG polygons that VesselMeshConstructor produces.
 */
using System.Linq;
using System.Threading;
using CSG;
using UnityEngine;
using Xunit;
using Random = UnityEngine.Random;

/// <summary>
/// Jobs 9 and 10 and the voxel tree's rules: the vessel as a structure, voxels and a mesh.
/// </summary>
public class VesselTests
{
    /// <summary>
    /// Blocks for up to 10 s on an event that the completion callback sets. It returns the same
    /// structure so calls can be chained.
    /// </summary>
    static VesselStructure Grow(VesselStructure structure)
    {
        var done = new ManualResetEvent(false);
        structure.GrowAsync(() => done.Set());
        Assert.True(done.WaitOne(10000));
        return structure;
    }

    /// <summary>
    /// Adds the node both to its parent's Children and to Branches. The tests read the tree shape
    /// from Children and the full set of nodes from Branches.
    /// </summary>
    static VesselBranchNode Add(VesselStructure structure, VesselBranchNode parent, Vector3 position)
    {
        var node = new VesselBranchNode(parent, position, Vector3.zero);
        parent.Children.Add(node);
        structure.Branches.Add(node);
        return node;
    }

    [Fact]
    public void SphereVesselGrowsBranchesOfOneLengthWiderToTheRoot()
    {
        Random.InitState(1);
        // A sphere of radius 20 with branch length 5. The root is expected at (0, −20, 0) with at
        // most two children. Every other branch must lie 5 from its parent, every leaf keeps
        // DefaultWidth, and the root is wider.
        var structure = Grow(VesselStructure.GenerateRandomSphere(20, 40, 25).SetBranchLength(5));

        Assert.True(structure.Branches.Count > 2 && structure.Branches.Count <= 25);
        Assert.Equal(new Vector3(0, -20, 0), structure.Root.Position);
        Assert.True(structure.Root.Children.Count <= 2);
        foreach (var branch in structure.Branches.Where(b => b.Parent != null))
            Assert.Equal(5, Vector3.Distance(branch.Position, branch.Parent.Position), 3);
        Assert.All(structure.Branches.Where(b => !b.Children.Any()), b => Assert.Equal(VesselBranchNode.DefaultWidth, b.Width));
        Assert.True(structure.Root.Width > VesselBranchNode.DefaultWidth);
    }

    [Fact]
    public void AttractorsTooNearOrTooFarGrowNothing()
    {
        Random.InitState(1);
        // With the same seed, a removal distance of 100 or a reach of 0.5 leaves the root as the
        // only branch.
        Assert.Single(Grow(VesselStructure.GenerateRandomSphere(20, 40, 25).SetMinimalAttractorRemovalDistance(100)).Branches);
        Random.InitState(1);
        Assert.Single(Grow(VesselStructure.GenerateRandomSphere(20, 40, 25).SetMaximalAttractorDistance(0.5f)).Branches);
    }

    [Fact]
    public void PlaneTreeStartsTowardThePlane()
    {
        Random.InitState(1);
        // Plane(up, −20) is the plane y = 20. The root starts with one child at (0,4,0) growing
        // straight up, and that child must get children of its own.
        var structure = VesselStructure.GeneratePlaneTree(new Plane(Vector3.up, -20), 10, 5, 20);
        var child = structure.Root.Children.Single();

        Assert.Equal(new Vector3(0, 4, 0), child.Position);
        Assert.Equal(Vector3.up, child.GrowDirection);

        Grow(structure);
        Assert.Contains(child, structure.Branches);
        Assert.NotEmpty(child.Children);
    }

    [Fact]
    public void GrowthEndsWhenOnlyTheFullRootIsPulled()
    {
        // The only attractor is nearest the root, which already holds two children, so growth ends
        // with three branches.
        var structure = new VesselStructure().SetRoot(Vector3.zero).SetAttractorPositions(new[] { new Vector3(15, 0, 0) });
        Add(structure, structure.Root, new Vector3(0, 0, 100));
        Add(structure, structure.Root, new Vector3(0, 0, -100));

        Assert.Equal(3, Grow(structure).Branches.Count);
        Assert.Equal(2, structure.Root.Children.Count);
    }

    [Fact]
    public void VoxelTreeWidensToHoldEveryNodeAndMarksTheSegments()
    {
        // A root at (20,0,0) and a child at (20,0,6) in a tree sized 10. The tree widens to offset
        // −5 and size 29, so the root maps to voxel (25,5,5) and the child to (25,5,11).
        var structure = new VesselStructure().SetRoot(new Vector3(20, 0, 0));
        Add(structure, structure.Root, new Vector3(20, 0, 6));
        var tree = new VoxelVesselTree(10, Vector3.zero);
        foreach (var branch in structure.Branches)
            tree.InsertBranch(branch);
        tree.BuildGrid();

        Assert.Equal(new Vector3(-5, -5, -5), tree.Offset);
        Assert.Equal(29, tree.GridSize);
        var grid = tree.GetVoxelGrid();
        Assert.Equal(29, grid.GetLength(2));
        // [25,5,8] is the segment's middle and [27,5,11] is two voxels from the child. [28,5,11]
        // is three away and [25,5,14] is past the child's end, so both are empty.
        Assert.True(grid[25, 5, 8]);
        Assert.True(grid[27, 5, 11]);
        Assert.False(grid[28, 5, 11]);
        Assert.False(grid[25, 5, 14]);

        // Clearing a voxel in the returned array removes its box from ConstructObject. The box
        // count follows the edited grid, and boxes take the red material (green 0).
        grid[25, 5, 8] = false;
        var vessel = tree.ConstructObject(null, new Material { color = Color.red });
        var boxes = vessel.GetComponentsInChildren<VoxelBox>();
        Assert.Equal(grid.Cast<bool>().Count(v => v), boxes.Length);
        Assert.DoesNotContain(boxes, b => b.Index == 25 * 29 * 29 + 5 * 29 + 8);
        Assert.All(boxes, b => Assert.Equal(0, b.renderer.material.color.g));
    }

    [Fact]
    public void LoneRootGivesVoxelsButNoMesh()
    {
        var structure = new VesselStructure().SetRoot(Vector3.zero);
        var tree = new VoxelVesselTree(4, Vector3.zero);
        tree.InsertBranch(structure.Root);
        tree.BuildGrid();

        // The lone root fills its own voxel at −Offset. With no branches, the mesh has no
        // polygons.
        Assert.True(tree.GetVoxelGrid()[(int)-tree.Offset.x, (int)-tree.Offset.y, (int)-tree.Offset.z]);
        Assert.Empty(new VesselMeshConstructor(structure, 8).ConstructVessel().polygons);
    }

    [Fact]
    public void MeshHasACappedTubePerBranchChain()
    {
        var structure = new VesselStructure().SetRoot(Vector3.zero);
        var middle = Add(structure, structure.Root, new Vector3(0, 10, 0));
        Add(structure, middle, new Vector3(0, 20, 0));
        Add(structure, middle, new Vector3(10, 10, 0));

        var polygons = new VesselMeshConstructor(structure, 8).ConstructVessel().polygons;

        // Root, middle and tip: 2 x 8 x 2 sides and 2 x 8 caps; the side chain: 2 x 8 and 2 x 8.
        Assert.Equal(80, polygons.Count);
        // The first vertex lies DefaultWidth from the root in the y = 0 plane, so the ring of 8
        // vertices circles the root at the branch's width.
        var rim = (Vertex)polygons[0].vertices[0];
        Assert.Equal(VesselBranchNode.DefaultWidth, rim.position.magnitude, 3);
        Assert.Equal(0, rim.position.y, 3);
    }
}
