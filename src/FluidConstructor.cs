/*
 * Builds and drives the fluid simulation for a vessel drawn with the brush. When the brush reports
 * a generated vessel, the grid takes the voxel grid's size and the controller's Fluid is
 * recreated. Cells with no voxel become walls, and then defaults follow: non-deflecting caps past
 * leaf branches, a size check on the optimized grid, a small push along every branch, and a
 * constant push at the root. Leaving edit mode rewrites the walls and their precalculation before
 * both controllers resume.
 */
using UnityEngine;
using System.Linq;
using System;

[RequireComponent(typeof(FluidController))]
public class FluidConstructor : MonoBehaviour {
	FluidController fluidController;
	/// <summary>
	/// Must be assigned before Start, which throws otherwise, because every step reads its
	/// structure and voxel tree.
	/// </summary>
	public VesselBrush brush;

	void Start() {
		fluidController = GetComponent<FluidController> ();
		if (brush != null) {
			brush.GeneratedVessel += GenerateFluidGrid;
			brush.ModeSwitch += brush_ModeSwitch;
		} else {
			throw new ArgumentException("VesselBrush object should be set!");
		}
	}

	void brush_ModeSwitch ()
	{
		if (brush.IsEditing) {
			GetComponent<FluidController>().Stop();
			GetComponent<FluidParticleController>().Stop();
		} else {
			SetFluidWalls();
			// Runs after SetFluidWalls so it works on the walls just written.
			fluidController.Fluid.UpdateWallPrecalc();
			GetComponent<FluidController>().Continue ();
			GetComponent<FluidParticleController>().Start ();
		}
	}

	void SetFluidDefaults ()
	{
		var childless = from b in brush.Structure.Branches where !b.Children.Any() select b;
		foreach (var child in childless) {
			if (child.Parent == null) {
				continue;
			}
			var middle = child.Position;
			var direction = -(child.Parent.Position - child.Position);
			direction.Normalize();
			// For a leaf at (10,0,0) whose parent is at (0,0,0), direction is (1,0,0), so the cap
			// runs from 0.5 behind the leaf to 3.5 past it, in grid coordinates.
			var start = middle - brush.VoxelTree.Offset - direction * 0.5f;
			var end = middle - brush.VoxelTree.Offset + direction * 3.5f;
			SetNonDeflection(child.Width, start, end);
		}
		//Reduce the volume that is simulated, this is not vital for correctness
		//but the user should know that the grid size might change
		fluidController.Fluid = fluidController.Fluid.Optimize ();

		var gridSize = fluidController.Fluid.GetSimulationGridSize();
		// The limit is 100000 cells, so a 50x50x40 grid passes and a 50x50x41 grid throws; Fluid
		// is cleared first so the controller's Update returns early instead of stepping it.
		if (gridSize.x * gridSize.y * gridSize.z > 100 * 1000) {
			fluidController.Fluid = null;
			throw new Exception("This vessel is too big and will crash unity if we try to simulate the fluid");
		}

		AddInitialPush ();

		var trueStart = brush.Structure.Root.Position - brush.VoxelTree.Offset;
		var trueEnd = brush.Structure.Root.Children.FirstOrDefault();
		if (trueEnd == null) {
			throw new Exception("The parent has no child so the vessel can't exist");
		}
		Vector3 direction2 = trueEnd.Position - brush.VoxelTree.Offset - trueStart;
		direction2.Normalize (); 
		float width2 = brush.Structure.Root.Width;
		fluidController.SetConstantPush (trueStart, direction2, width2);
		// The root-to-child distance is capped at 3 and rounded up, so 1.2 gives 2 and 7 gives 3.
		fluidController.pushSize = (int)Mathf.Ceil (Mathf.Min((trueEnd.Position - brush.VoxelTree.Offset - trueStart).magnitude, 3));
		fluidController.pushType = FluidController.PushType.ConstantPush;
		fluidController.edgesDeflect = false;
		fluidController.offset = brush.VoxelTree.Offset;
	}

	void AddInitialPush ()
	{
		var branchesWithParent = brush.Structure.Branches.Where(b => b.Parent != null);
		foreach (var branch in branchesWithParent) {
			Bounds b = Helper.GetCylinderBoundingBounds(branch.Position, branch.Parent.Position, branch.Width);
			var direction = branch.Position-branch.Parent.Position;
			direction.Normalize();
			var vector = direction * 0.05f;
			var p1 = b.min - brush.VoxelTree.Offset;
			var p2 = b.max - brush.VoxelTree.Offset;
			// Box corners are clamped to [0, GridSize], floored at the start and ceiled at the
			// end, so -1.3 becomes 0 and 7.2 becomes an exclusive bound of 8.
			var startX = Mathf.FloorToInt(Mathf.Max(Mathf.Min(p1.x, p2.x), 0));
			var startY = Mathf.FloorToInt(Mathf.Max(Mathf.Min(p1.y, p2.y), 0));
			var startZ = Mathf.FloorToInt(Mathf.Max(Mathf.Min(p1.z, p2.z), 0));
			var endX = Mathf.CeilToInt(Mathf.Min (Mathf.Max(p1.x, p2.x), brush.VoxelTree.GridSize));
			var endY = Mathf.CeilToInt(Mathf.Min (Mathf.Max(p1.y, p2.y), brush.VoxelTree.GridSize));
			var endZ = Mathf.CeilToInt(Mathf.Min (Mathf.Max(p1.z, p2.z), brush.VoxelTree.GridSize));
			for (int x = startX; x < endX; x++) {
				for (int y = startY; y < endY; y++) {
					for (int z = startZ; z < endZ;z++) {
						var pos = new Vector3(x, y, z) + brush.VoxelTree.Offset;
						//Now we are in world coordinates
						var distance = Helper.GetDistance(branch.Parent.Position, branch.Position, pos);
						// Cells within the parent's width of the branch segment get a 0.05 nudge
						// from parent toward child; indices the fluid rejects are skipped.
						if (distance <= branch.Parent.Width) {
							try {
								fluidController.Fluid.AddVelocity(x, y, z, vector);
							} catch (IndexOutOfRangeException) {}
						}
					}
				}				
			}
		}
	}

	void GenerateFluidGrid() {
		var voxelGrid = brush.VoxelTree.GetVoxelGrid();
		// Sizes must be set before Reset allocates the Fluid, and walls must exist before the
		// defaults mark caps and add pushes.
		fluidController.cubeSizeX = voxelGrid.GetLength(0);
		fluidController.cubeSizeY = voxelGrid.GetLength(1);
		fluidController.cubeSizeZ = voxelGrid.GetLength(2);

		fluidController.Reset();
		SetFluidWalls();
		SetFluidDefaults ();
	}

	void SetNonDeflection (float vesselWidth, Vector3 nonDeflectionStart, Vector3 nonDeflectionEnd)
	{
		Debug.Log ("Setting non deflection for vessel at: " + nonDeflectionStart + "->" + nonDeflectionEnd);
		bool[,,] grid;
		Vector3 offset;
		// The radius is 0.2 below the vessel width, and each grid cell maps to the fluid index
		// offset plus (x, y, z), rounded; out-of-range indices are only logged.
		Helper.GetCylinderGrid (nonDeflectionStart, nonDeflectionEnd, vesselWidth - 0.2f, out offset, out grid);
		for (int x = 0; x < grid.GetLength(0); x++) {
			for (int y = 0; y < grid.GetLength(1); y++) {
				for (int z = 0; z < grid.GetLength(2); z++) {
					if(grid[x,y ,z]) {
						try {
							fluidController.Fluid.SetWallDeflects(
								(int)Mathf.Round(x + offset.x),
								(int)Mathf.Round(y + offset.y),
								(int)Mathf.Round(z + offset.z)
								, false);
						} catch (IndexOutOfRangeException e) {
							Debug.Log(e);
						}
					}
				}
			}
		}
	}

	void SetFluidWalls() {
		var voxelGird = brush.VoxelTree.GetVoxelGrid();
		for (int x = 0; x < fluidController.cubeSizeX; x++) {
			for (int y = 0; y < fluidController.cubeSizeY; y++) {
				for (int z = 0; z < fluidController.cubeSizeZ; z++) {
					try {
						// A missing voxel makes a wall, and any per-cell failure, including
						// indices past the voxel grid, is logged while the loop goes on.
						fluidController.Fluid.SetWall(x, y, z, !voxelGird[x, y, z]);
					} catch {
						Debug.Log("Couldn't update the tree at: " + x + "," + y + "," + z + ".");
					}
				}
			}
		}
	}
}
