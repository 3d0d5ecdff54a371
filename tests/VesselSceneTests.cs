/*
 * Builds the vessel scene with seed 1, waits for the voxel tree, and then checks the grown
 * structure, its voxel boxes, the fluid fitted to it, edit mode and two UI fades. Scenes.Cell
 * turns a world position into a voxel index by subtracting the tree offset and rounding. The same
 * index is used for fluid queries, because the fluid is addressed with the voxel grid's indices.
 * Input presses take effect on the following frames.
 */
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Jobs 1, 2, 5, 6 and 7 in the example's vessel scene.
/// </summary>
public class VesselSceneTests
{
    [Fact]
    public void GeneratedVesselIsShownAsOneBoxPerVoxel()
    {
        var brush = Scenes.GenerateVessel();
        var tree = brush.VoxelTree;
        var grid = tree.GetVoxelGrid();
        var boxes = UnityEngine.Object.FindObjectsOfType<VoxelBox>();

        Assert.True(brush.Structure.Branches.Count > 1);
        // There must be one VoxelBox per filled voxel. Each box's Index is x·G² + y·G + z; with G
        // 29, (1,2,3) gives 841 + 58 + 3 = 902.
        Assert.Equal(grid.Cast<bool>().Count(v => v), boxes.Length);
        foreach (var box in boxes)
        {
            var c = Scenes.Cell(box.transform.position, tree.Offset);
            Assert.True(grid[c[0], c[1], c[2]]);
            Assert.Equal(c[0] * tree.GridSize * tree.GridSize + c[1] * tree.GridSize + c[2], box.Index);
        }
        // Every branch position must fall inside a filled voxel.
        foreach (var branch in brush.Structure.Branches)
        {
            var c = Scenes.Cell(branch.Position, tree.Offset);
            Assert.True(grid[c[0], c[1], c[2]]);
        }
    }

    [Fact]
    public void FluidIsFittedToTheVesselWithThePushAtTheRoot()
    {
        var brush = Scenes.GenerateVessel();
        var tree = brush.VoxelTree;
        var grid = tree.GetVoxelGrid();
        var controller = Program.fluidController;
        var fluid = controller.Fluid;
        var size = fluid.GetSimulationGridSize();

        // The simulated grid is capped at 100,000 cells and must be smaller than the full voxel
        // cube, because the wall margins are trimmed.
        Assert.True(size.x * size.y * size.z <= 100000);
        Assert.True(size.x * size.y * size.z < Mathf.Pow(tree.GridSize, 3));
        // Walls are exactly the voxels outside the vessel, checked across the whole cube.
        for (int x = 0; x < tree.GridSize; x++)
            for (int y = 0; y < tree.GridSize; y++)
                for (int z = 0; z < tree.GridSize; z++)
                    Assert.Equal(!grid[x, y, z], fluid.GetWall(x, y, z));

        Assert.Equal(FluidController.PushType.ConstantPush, controller.pushType);
        // The push location is grid-local: the root's world position minus the tree offset. The
        // controller's offset must match the tree's.
        Assert.Equal(brush.Structure.Root.Position - tree.Offset, controller.ConstantPushLocation);
        Assert.Equal(tree.Offset, controller.offset);
        var root = Scenes.Cell(brush.Structure.Root.Position, tree.Offset);
        // The root cell keeps deflecting, while the cell at a leaf's tip does not.
        Assert.True(fluid.GetWallDeflects(root[0], root[1], root[2]));
        var leaf = brush.Structure.Branches.First(b => !b.Children.Any());
        var tip = Scenes.Cell(leaf.Position, tree.Offset);
        Assert.False(fluid.GetWallDeflects(tip[0], tip[1], tip[2]));

        Scenes.Frames(1);
        var velocity = fluid.GetVelocity(root[0], root[1], root[2]);
        // After one frame, the root cell must be moving along the push direction.
        Assert.True(Vector3.Dot(velocity, controller.ConstantPushDirection) > 0);
    }

    [Fact]
    public void VesselOverTheCellCapGetsNoFluid()
    {
        Scenes.Build("vessel", 1);
        // Radius and branch count are raised before the first frame, so growth exceeds the cell
        // cap and no Fluid is created.
        Program.brush.sphereRadius = 40;
        Program.brush.maxBranchCount = 100;
        Scenes.StepUntil(() => Program.brush.VoxelTree != null);
        Scenes.Frames(1);

        Assert.Null(Program.fluidController.Fluid);
    }

    [Fact]
    public void EditModeStopsTheFlowAndBrushedVoxelsBecomeWalls()
    {
        var brush = Scenes.GenerateVessel();
        var tree = brush.VoxelTree;
        var fluid = Program.fluidController.Fluid;
        var root = Scenes.Cell(brush.Structure.Root.Position, tree.Offset);
        // Two frames of flow run first, so the snapshot taken in edit mode is of a running flow.
        Scenes.Frames(2);

        // Pressing "e" enters editing. This must clear all particles and freeze the flow from one
        // frame to the next.
        Input.PressKey("e");
        Scenes.Frames(1);
        Assert.True(brush.IsEditing);
        Assert.Equal(0, Program.particleController.particleSystem.particleCount);
        var stopped = fluid.GetVelocity(root[0], root[1], root[2]);
        Scenes.Frames(1);
        Assert.Equal(stopped, fluid.GetVelocity(root[0], root[1], root[2]));

        // Moves the brush onto the root's first child. Boxes within brushRadius are highlighted
        // (green 0) but not yet disabled.
        brush.transform.position = brush.Structure.Root.Children.First().Position;
        var target = Scenes.Cell(brush.transform.position, tree.Offset);
        var brushed = UnityEngine.Object.FindObjectsOfType<VoxelBox>()
            .Where(b => Vector3.Distance(b.transform.position, brush.transform.position) <= brush.brushRadius).ToArray();
        Scenes.Frames(1);
        Assert.NotEmpty(brushed);
        Assert.All(brushed, b => Assert.Equal(0, b.renderer.material.color.g));
        Assert.All(brushed, b => Assert.False(b.Disabled));

        // Holding mouse button 0 disables them and clears the voxel. The fluid does not turn the
        // cell into a wall while editing lasts.
        Input.HoldMouseButton(0);
        Scenes.Frames(1);
        Assert.All(brushed, b => Assert.True(b.Disabled));
        Assert.False(tree.GetVoxelGrid()[target[0], target[1], target[2]]);
        Assert.False(fluid.GetWall(target[0], target[1], target[2]));

        Input.PressKey("e");
        Scenes.Frames(3);
        Assert.False(brush.IsEditing);
        // Reads through the controller rather than the captured fluid. The brushed cell must be a
        // wall once editing ends, and flow and particles must resume.
        Assert.True(Program.fluidController.Fluid.GetWall(target[0], target[1], target[2]));
        Assert.NotEqual(stopped, fluid.GetVelocity(root[0], root[1], root[2]));
        Assert.True(Program.particleController.particleSystem.particleCount > 0);
    }

    [Fact]
    public void LightFadesInEditModeAndBack()
    {
        Scenes.GenerateVessel();
        // Within 10 frames of "e", the state must be EDIT and the light dimmed below 0.7. A second
        // press leaves EDIT and brightens the light again.
        Input.PressKey("e");
        Scenes.Frames(10);
        Assert.Equal(InterfaceManager.INTERFACE_STATE.EDIT, InterfaceManager.instance.state);
        var dimmed = Program.light.intensity;
        Assert.True(dimmed < 0.7f);

        Input.PressKey("e");
        Scenes.Frames(10);
        Assert.NotEqual(InterfaceManager.INTERFACE_STATE.EDIT, InterfaceManager.instance.state);
        Assert.True(Program.light.intensity > dimmed);
    }

    [Fact]
    public void ControlsKeyFadesTheControlsOutAndIn()
    {
        Scenes.Build("vessel", 1);
        Scenes.Frames(1);
        // "h" toggles showControls. Ten frames are enough for the sprite's alpha to fade below
        // 0.01, and after a second press to return above 0.99.
        Input.PressKey("h");
        Scenes.Frames(10);
        Assert.False(Controls.showControls);
        Assert.True(Program.controlsSprite.color.a < 0.01f);

        Input.PressKey("h");
        Scenes.Frames(10);
        Assert.True(Controls.showControls);
        Assert.True(Program.controlsSprite.color.a > 0.99f);
    }
}
