/*
 * Checks Fluid on its own, without a scene: the wall and deflect flags, velocity writes, index
 * bounds, Optimize, Amplifi with its wall precalc, and Update. Optimized builds a 10-cube whose
 * free cells form one box, and Optimize trims the grid down to that box. The trimmed Fluid still
 * takes indices of the full 10-cube. The Update tests check where flow goes, that walls stay at
 * rest, that divergence falls, and that degenerate grids return within a time limit.
 */
using System;
using UnityEngine;
using Xunit;

/// <summary>
/// Job 11: the Fluid API, Optimize and the solver.
/// </summary>
public class FluidTests
{
    [Fact]
    public void WallsAndDeflectFlagsKeepEachOther()
    {
        // A new cell is not a wall but already deflects.
        var fluid = new Fluid(4, 4, 4, 0);
        Assert.False(fluid.GetWall(1, 2, 3));
        Assert.True(fluid.GetWallDeflects(1, 2, 3));

        // The deflect flag is cleared before the wall is set. The wall then reports that cleared
        // flag, so setting a wall does not reset it.
        fluid.SetWallDeflects(1, 2, 3, false);
        fluid.SetWall(1, 2, 3, true);
        Assert.True(fluid.GetWall(1, 2, 3));
        Assert.False(fluid.GetWallDeflects(1, 2, 3));

        // Removing the wall leaves the flag as it was (false). The flag can then be turned on by
        // itself.
        fluid.SetWall(1, 2, 3, false);
        Assert.False(fluid.GetWall(1, 2, 3));
        Assert.False(fluid.GetWallDeflects(1, 2, 3));
        fluid.SetWallDeflects(1, 2, 3, true);
        Assert.True(fluid.GetWallDeflects(1, 2, 3));
    }

    [Fact]
    public void VelocitiesAreAddedAndSetButNotInWalls()
    {
        var fluid = new Fluid(4, 4, 4, 0);
        // Adds accumulate: (1,2,3) + (1,0,0) gives (2,2,3). SetVelocity replaces the value
        // instead.
        fluid.AddVelocity(1, 1, 1, new Vector3(1, 2, 3));
        fluid.AddVelocity(1, 1, 1, new Vector3(1, 0, 0));
        Assert.Equal(new Vector3(2, 2, 3), fluid.GetVelocity(1, 1, 1));
        fluid.SetVelocity(1, 1, 1, new Vector3(0, 5, 0));
        Assert.Equal(new Vector3(0, 5, 0), fluid.GetVelocity(1, 1, 1));

        // In a wall cell, both AddVelocity and SetVelocity are expected to leave zero.
        fluid.SetWall(2, 2, 2, true);
        fluid.AddVelocity(2, 2, 2, Vector3.one);
        fluid.SetVelocity(2, 2, 2, Vector3.one);
        Assert.Equal(Vector3.zero, fluid.GetVelocity(2, 2, 2));

        // Amplifi(2) scales the stored (0,5,0) to (0,10,0). The wall cell stays at zero.
        fluid.Amplifi(2);
        Assert.Equal(new Vector3(0, 10, 0), fluid.GetVelocity(1, 1, 1));
    }

    [Fact]
    public void IndicesOutsideTheCubeThrowOrReadAsWalls()
    {
        var fluid = new Fluid(4, 4, 4, 0);
        // Writes and velocity reads outside 0..3 throw. GetWall and GetWallDeflects instead return
        // true outside the cube, so the border reads as a deflecting wall.
        Assert.Throws<IndexOutOfRangeException>(() => fluid.SetWall(4, 0, 0, true));
        Assert.Throws<IndexOutOfRangeException>(() => fluid.SetWallDeflects(0, -1, 0, true));
        Assert.Throws<IndexOutOfRangeException>(() => fluid.GetVelocity(0, 0, 4));
        Assert.Throws<IndexOutOfRangeException>(() => fluid.AddVelocity(-1, 0, 0, Vector3.one));
        Assert.Throws<IndexOutOfRangeException>(() => fluid.SetVelocity(0, 9, 0, Vector3.one));
        Assert.True(fluid.GetWall(4, 0, 0));
        Assert.True(fluid.GetWallDeflects(0, 0, -1));
    }

    /// <summary>
    /// A 10 cube whose free cells span x 2..6, y 3..5 and z 4..7.
    /// </summary>
    static Fluid Optimized()
    {
        // Every cell outside x 2..6, y 3..5, z 4..7 is walled. The velocity at (3,4,5) lies inside
        // the free box, so it must survive the trim.
        var fluid = new Fluid(10, 10, 10, 0);
        for (int x = 0; x < 10; x++)
            for (int y = 0; y < 10; y++)
                for (int z = 0; z < 10; z++)
                    fluid.SetWall(x, y, z, x < 2 || x > 6 || y < 3 || y > 5 || z < 4 || z > 7);
        fluid.SetVelocity(3, 4, 5, new Vector3(1, 2, 3));
        return fluid.Optimize();
    }

    [Fact]
    public void OptimizeTrimsWallMarginsAndKeepsFullGridIndices()
    {
        var fluid = Optimized();
        // The size is the free box's extent: 6−2+1 = 5, 5−3+1 = 3 and 7−4+1 = 4. The offset is its
        // low corner, (2,3,4).
        Assert.Equal(new Vector3(5, 3, 4), fluid.GetSimulationGridSize());
        Assert.Equal(new Vector3(2, 3, 4), fluid.GetSimulationOffset());
        // Reads still use full-grid indices. Cells outside the kept box read as deflecting walls
        // with zero velocity.
        Assert.Equal(new Vector3(1, 2, 3), fluid.GetVelocity(3, 4, 5));
        Assert.False(fluid.GetWall(2, 3, 4));
        Assert.True(fluid.GetWall(9, 9, 9));
        Assert.True(fluid.GetWallDeflects(0, 0, 0));
        Assert.Equal(Vector3.zero, fluid.GetVelocity(8, 8, 8));

        // Writes outside the kept box that leave the cell a wall are accepted. Freeing such a cell
        // throws Exception, and indices past the original 10 still throw IndexOutOfRangeException.
        fluid.SetWall(1, 1, 1, true);
        fluid.SetWallDeflects(1, 1, 1, true);
        fluid.AddVelocity(1, 1, 1, Vector3.one);
        Assert.Throws<Exception>(() => fluid.SetWall(1, 1, 1, false));
        Assert.Throws<Exception>(() => fluid.SetWallDeflects(1, 1, 1, false));
        Assert.Throws<IndexOutOfRangeException>(() => fluid.SetWall(10, 0, 0, true));
    }

    [Fact]
    public void OptimizingOnlyWallsLeavesOneCell()
    {
        var fluid = new Fluid(3, 3, 3, 0);
        for (int x = 0; x < 3; x++)
            for (int y = 0; y < 3; y++)
                for (int z = 0; z < 3; z++)
                    fluid.SetWall(x, y, z, true);
        // A grid made only of walls trims to a single cell, not to zero.
        Assert.Equal(Vector3.one, fluid.Optimize().GetSimulationGridSize());
    }

    [Fact]
    public void AmplifiSkipsRowsOfWallsOnlyOnceThePrecalcIsUpdated()
    {
        // The whole z row at x 1, y 1 becomes walls after (1,1,1) is given velocity.
        var fluid = new Fluid(4, 4, 4, 0);
        fluid.SetVelocity(1, 1, 1, Vector3.one);
        for (int z = 0; z < 4; z++)
            fluid.SetWall(1, 1, z, true);

        // The precalc is still stale, so the first Amplifi scales the row to 2. After
        // UpdateWallPrecalc, the second call skips the all-wall row and the value stays at 2.
        fluid.Amplifi(2);
        Assert.Equal(Vector3.one * 2, fluid.GetVelocity(1, 1, 1));
        fluid.UpdateWallPrecalc();
        fluid.Amplifi(2);
        Assert.Equal(Vector3.one * 2, fluid.GetVelocity(1, 1, 1));
    }

    [Fact]
    public void UpdateSpreadsTheFlowAndKeepsWallsAtRest()
    {
        // A column at x 4, z 4, y 1..5 is driven at +10 in y, with a wall capping it at y 6.
        var fluid = new Fluid(8, 8, 8, 0.001f);
        fluid.SetWall(4, 6, 4, true);
        for (int y = 1; y < 6; y++)
            fluid.SetVelocity(4, y, 4, new Vector3(0, 10, 0), true);

        fluid.Update(0.02f, 5);

        // After the update, the middle of the column still rises, the neighbour (3,3,4) has picked
        // up motion, and the wall cell stays at zero.
        Assert.True(fluid.GetVelocity(4, 3, 4).y > 0);
        Assert.NotEqual(Vector3.zero, fluid.GetVelocity(3, 3, 4));
        Assert.Equal(Vector3.zero, fluid.GetVelocity(4, 6, 4));
    }

    [Fact]
    public void UpdateRemovesMostOfASmoothFlowsDivergence()
    {
        var fluid = new Fluid(16, 16, 16, 0);
        // A Gaussian bump in x-velocity, centred on (8,8,8), over the interior 1..14. The centre
        // gets 1, and cells 3 away get e^−1 ≈ 0.37. Because the value changes along x, the flow
        // starts with divergence.
        for (int x = 1; x < 15; x++)
            for (int y = 1; y < 15; y++)
                for (int z = 1; z < 15; z++)
                    fluid.SetVelocity(x, y, z, new Vector3((float)Math.Exp(-((x - 8) * (x - 8) + (y - 8) * (y - 8) + (z - 8) * (z - 8)) / 9.0), 0, 0), true);
        var before = Divergence(fluid);

        fluid.Update(0.0001f, 60);

        // After 60 iterations, the summed divergence must fall below 15% of its starting value.
        Assert.True(Divergence(fluid) < 0.15f * before);
    }

    /// <summary>
    /// Sums the absolute central differences over 2..13 on each axis, so the ±1 neighbours stay
    /// within 1..14. The usual factor of ½ is left out, which does not change the ratio tested
    /// above.
    /// </summary>
    static float Divergence(Fluid fluid)
    {
        float sum = 0;
        for (int x = 2; x < 14; x++)
            for (int y = 2; y < 14; y++)
                for (int z = 2; z < 14; z++)
                    sum += Math.Abs(fluid.GetVelocity(x + 1, y, z).x - fluid.GetVelocity(x - 1, y, z).x
                        + fluid.GetVelocity(x, y + 1, z).y - fluid.GetVelocity(x, y - 1, z).y
                        + fluid.GetVelocity(x, y, z + 1).z - fluid.GetVelocity(x, y, z - 1).z);
        return sum;
    }

    [Fact]
    public void UpdateKeepsASliceWalledOffFromTheFlowAtRest()
    {
        // Fills the x 1 slice at y, z 1..2 with walls and updates the precalc before driving
        // (1,3,1). Every cell of the x 2 slice must still be at zero after the update.
        var fluid = new Fluid(4, 4, 4, 1);
        for (int y = 1; y < 3; y++)
            for (int z = 1; z < 3; z++)
                fluid.SetWall(1, y, z, true);
        fluid.UpdateWallPrecalc();
        fluid.SetVelocity(1, 3, 1, Vector3.one, true);

        fluid.Update(0.02f, 5);

        for (int y = 0; y < 4; y++)
            for (int z = 0; z < 4; z++)
                Assert.Equal(Vector3.zero, fluid.GetVelocity(2, y, z));
    }

    [Fact]
    public void UpdateOnGridsTooThinToSolveReturns()
    {
        // A 2×5×5 grid and a 1×1×1 grid must both finish Update within 5000 ms on a task, so a
        // hang fails the test instead of blocking the run.
        var thin = new Fluid(2, 5, 5, 0.001f);
        var cell = new Fluid(1, 1, 1, 0.001f);
        Assert.True(System.Threading.Tasks.Task.Run(() => { thin.Update(0.02f, 5); cell.Update(0.02f, 5); }).Wait(5000));
    }
}
