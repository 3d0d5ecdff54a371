/*
 * Runs the fluid and particle controllers inside whole scenes. Each test calls Scenes.Build, which
 * resets the engine and seeds Random, and then reads state back through Program's static
 * controllers. Time moves only through Scenes.Frames or Scenes.StepUntil, so every assertion
 * depends on how many frames came before it. TotalSpeed collapses a whole 32-cube of velocities
 * into one number for checks of "still" against "moving".
 */
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Jobs 3, 4 and 8: the flow and its particles in the example's box and test scenes.
/// </summary>
public class FlowTests
{
    [Fact]
    public void SidePushDrivesTheFlowAndStopHaltsIt()
    {
        Scenes.Build("side", 1);
        Scenes.Frames(5);
        var fluid = Program.fluidController.Fluid;
        // After five frames, the cell at x 2 should be moving in +y and the centre cell should be
        // moving at all.
        Assert.True(fluid.GetVelocity(2, 16, 16).y > 0);
        Assert.True(fluid.GetVelocity(16, 16, 16).magnitude > 0);

        Program.fluidController.Stop();
        // The snapshot is taken right after Stop. It must match exactly one frame later, so the
        // solver itself has to freeze, not just the push.
        var stopped = fluid.GetVelocity(16, 16, 16);
        Scenes.Frames(1);
        Assert.Equal(stopped, fluid.GetVelocity(16, 16, 16));

        // Continue must change the centre cell within a single frame.
        Program.fluidController.Continue();
        Scenes.Frames(1);
        Assert.NotEqual(stopped, fluid.GetVelocity(16, 16, 16));
    }

    [Fact]
    public void RandomPushWaitsASecondThenPushes()
    {
        Scenes.Build("random", 1);
        // For 45 frames the summed speed must still be exactly zero. Ten frames later it must be
        // positive.
        Scenes.Frames(45);
        Assert.Equal(0, TotalSpeed(Program.fluidController.Fluid));
        Scenes.Frames(10);
        Assert.True(TotalSpeed(Program.fluidController.Fluid) > 0);
    }

    [Fact]
    public void GridOverHalfAMillionCellsIsNotSimulated()
    {
        Scenes.Build("side", 1);
        // 80 × 80 × 80 = 512,000 cells, which is over the cap, so no velocity may appear even
        // after two frames.
        Program.fluidController.cubeSizeX = 80;
        Program.fluidController.cubeSizeY = 80;
        Program.fluidController.cubeSizeZ = 80;
        Scenes.Frames(2);
        Assert.Equal(0, TotalSpeed(Program.fluidController.Fluid));
    }

    /// <summary>
    /// Sums speed over indices 0..31 on every axis. The grid must be at least 32 on each side,
    /// because out-of-range velocity reads throw (see FluidTests).
    /// </summary>
    static float TotalSpeed(Fluid fluid)
    {
        float sum = 0;
        for (int x = 0; x < 32; x++)
            for (int y = 0; y < 32; y++)
                for (int z = 0; z < 32; z++)
                    sum += fluid.GetVelocity(x, y, z).magnitude;
        return sum;
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ParticlesFollowTheFlowAndAreCountedWhereTheyLeave(bool openTop)
    {
        Scenes.Build("side", 1);
        var particles = Program.particleController;
        // The emitter sits at y 29, two rows below the grid's top row at y 31. With openTop, that
        // top row stops deflecting after the first frame.
        particles.particleSystem.transform.position = new Vector3(2, 29, 16);
        Scenes.Frames(1);
        if (openTop)
            for (int x = 0; x < 32; x++)
                for (int z = 0; z < 32; z++)
                    Program.fluidController.Fluid.SetWallDeflects(x, 31, z, false);

        // Steps at most 100 frames and stops as soon as either counter records a particle.
        for (int i = 0; i < 100 && particles.ParticlesArrivedAtDestination + particles.ParticlesPenetratingVesselEdge == 0; i++)
            Scenes.Frames(1);

        Assert.True(particles.AverageVelocity > 0);
        Assert.True(particles.VelocityVariance >= 0);
        // Exactly one outcome is expected: particles arrive when the top is open, and they are
        // counted at the vessel edge when it is closed.
        Assert.Equal(openTop, particles.ParticlesArrivedAtDestination > 0);
        Assert.Equal(!openTop, particles.ParticlesPenetratingVesselEdge > 0);
        var buffer = new ParticleSystem.Particle[particles.particleSystem.particleCount];
        particles.particleSystem.GetParticles(buffer);
        // At least one particle must still be rising above its start height of 29.
        Assert.Contains(buffer, p => p.position.y > 29.1f && p.velocity.y > 0);
    }

    [Fact]
    public void TestScenePushesAtItsRootInsideTheGrid()
    {
        Scenes.Build("test", 1);
        var controller = Program.fluidController;
        // Polls the controller, with a sleep between frames, for up to 300 frames until it
        // switches to ConstantPush.
        Scenes.StepUntil(() => controller.pushType == FluidController.PushType.ConstantPush);
        Scenes.Frames(3);

        var push = controller.ConstantPushLocation;
        // ConstantPushLocation is grid-local. Adding the controller offset gives the world point
        // (0, -40, 0).
        Assert.Equal(new Vector3(0, -40, 0), push + controller.offset);
        // Rounds the push point to its nearest cell. The velocity there must have a positive
        // component along the push direction.
        var velocity = controller.Fluid.GetVelocity((int)Mathf.Round(push.x), (int)Mathf.Round(push.y), (int)Mathf.Round(push.z));
        Assert.True(Vector3.Dot(velocity, controller.ConstantPushDirection) > 0);

        var buffer = new ParticleSystem.Particle[Program.particleController.particleSystem.particleCount];
        Program.particleController.particleSystem.GetParticles(buffer);
        Assert.Contains(buffer, p => p.position.y > -40);
    }
}
