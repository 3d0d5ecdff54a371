/*
 * Grows a small random vessel on a background thread, then on the main thread voxelises it and
 * sets up the fluid simulation from the voxel grid. Cells outside the vessel become walls, the
 * area around each leaf tip is made non-deflecting, and a constant push is placed at the root,
 * aimed at its first child. The simulation is dropped with an exception when the optimised grid is
 * too large.
 */
using System;
using System.Linq;
using UnityEngine;

public class VesselVoxelTreeTest : MonoBehaviour 
{
    public int CubeSize = 50;
    private VoxelVesselTree tree;

    public FluidController fluidController;

    //// Use this for initialization
    void Start()
    {
        tree = new VoxelVesselTree(CubeSize, Vector3.zero);

        Loom.Current.name = "Bla";

        var structure = VesselStructure.GenerateRandomSphere(40f, 20, 10)
            .SetMaximalAttractorDistance(20f);
        
        // The callback runs on the growth thread, so the scene and fluid work is queued onto the
        // main thread through Loom.
        structure.GrowAsync(() =>
        {
            Debug.Log("Branches: " + structure.Branches.Count);
            Loom.QueueOnMainThread(() =>
            {
                foreach (var voxelBranchNode in structure.Branches)
                    tree.InsertBranch(voxelBranchNode);

                tree.BuildGrid();

                var result = tree.ConstructObject(null,null);

                var voxelGrid = tree.GetVoxelGrid();

                fluidController.cubeSizeX = voxelGrid.GetLength(0);
                fluidController.cubeSizeY = voxelGrid.GetLength(1);
                fluidController.cubeSizeZ = voxelGrid.GetLength(2);

                fluidController.Reset();

                // Cells the voxel grid does not mark as vessel become walls.
                for (int x = 0; x < fluidController.cubeSizeX; x++)
                    for (int y = 0; y < fluidController.cubeSizeY; y++)
                        for (int z = 0; z < fluidController.cubeSizeZ; z++)
                            fluidController.Fluid.SetWall(x, y, z, !voxelGrid[x, y, z]);

                var leaves = structure.Branches.Where(b => !b.Children.Any());

                foreach (var leaf in leaves)
                {
                    if (leaf.Parent == null)
                        continue;

                    var pos = leaf.Position - tree.Offset;

                    // Points from parent to leaf, so the non-deflecting cylinder starts half a
                    // unit inside the tip and reaches 1.5 units past it.
                    var direction = -(leaf.Parent.Position - leaf.Position);
                    direction.Normalize();

                    var leaveStart = pos - direction*0.5f;
                    var leaveEnd = pos + direction*1.5f;
                    
                    SetNonDeflection(leaf.Width, leaveStart, leaveEnd);
                }

                fluidController.Fluid = fluidController.Fluid.Optimize();
                var optimizeTest = fluidController.Fluid.GetSimulationGridSize();

                // For example, a 50 by 50 by 50 grid holds 125000 cells and is rejected.
                if (optimizeTest.x*optimizeTest.y*optimizeTest.z > 100000f)
                {
                    fluidController.Fluid = null;

                    throw new Exception("This vessel is too big and will crash unity if we try to simulate the fluid");
                }

                // The root is the only node built without a parent, so start is the root position.
                var start = structure.Branches.FirstOrDefault(b => b.Parent == null).Position;
                var child = structure.Root.Children.FirstOrDefault();

                if (child == null)
                    throw new Exception("The parent has no child so the vessel can't exist");

                var direction1 = child.Position - start;
                direction1.Normalize();
                var pushForce = structure.Root.Width;

                fluidController.SetConstantPush(start - tree.Offset, direction1, pushForce);
                // Push size is the root-to-child distance rounded up and capped at 3; a distance
                // of 1.2 gives 2, anything beyond 3 gives 3.
                fluidController.pushSize = (int)Mathf.Ceil(Mathf.Min((child.Position - start).magnitude, 3));
                fluidController.pushType = FluidController.PushType.ConstantPush;

                fluidController.edgesDeflect = false;
                fluidController.offset = tree.Offset;
            });
        });
    }

    private void SetNonDeflection(float vesselWidth, Vector3 nonDeflectionStart, Vector3 nonDeflectionEnd)
    {
        Debug.Log("Setting non deflection for vessel at: " + nonDeflectionStart + "->" + nonDeflectionEnd);
        bool[,,] grid;
        Vector3 origin;
        // The radius is half a unit less than the vessel width; origin places the cylinder grid in
        // fluid coordinates.
        Helper.GetCylinderGrid(nonDeflectionStart, nonDeflectionEnd, vesselWidth - 0.5f, out origin, out grid);

        for (int x = 0; x < grid.GetLength(0); x++)
            for (int y = 0; y < grid.GetLength(1); y++)
                for (int z = 0; z < grid.GetLength(2); z++)
                {
                    if (grid[x, y, z])
                    {
                        try
                        {
                            // Cells outside the fluid grid raise IndexOutOfRangeException and are
                            // skipped, so a cylinder crossing the boundary only marks its inside
                            // part.
                            fluidController.Fluid.SetWallDeflects(
                            (int)Mathf.Round(x + origin.x),
                            (int)Mathf.Round(y + origin.y),
                            (int)Mathf.Round(z + origin.z),
                            false);
                        }
                        catch (IndexOutOfRangeException)
                        { }
                    }
                }
    }

    // Update is called once per frame
    void Update () 
    {
	
	}
}
