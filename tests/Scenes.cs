using System;
using System.Threading;
using UnityEngine;
using Xunit;
using Random = UnityEngine.Random;

// The engine stand-in's state is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Builds the example's scenes afresh, seeded, and steps them with the stand-in's frames.
/// </summary>
static class Scenes
{
    public static void Build(string scene, int seed)
    {
        Engine.Reset();
        Random.InitState(seed);
        Assert.True(Program.Build(scene));
    }

    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++)
            Engine.Step();
    }

    /// <summary>
    /// Steps until done, giving the growth thread time between frames.
    /// </summary>
    public static void StepUntil(Func<bool> done)
    {
        for (int i = 0; i < 300 && !done(); i++)
        {
            Thread.Sleep(5);
            Engine.Step();
        }
        Assert.True(done());
    }

    public static VesselBrush GenerateVessel()
    {
        Build("vessel", 1);
        StepUntil(() => Program.brush.VoxelTree != null);
        return Program.brush;
    }

    /// <summary>
    /// The voxel, and fluid cell, at a world position.
    /// </summary>
    public static int[] Cell(Vector3 world, Vector3 offset)
    {
        var p = world - offset;
        return new[] { (int)Mathf.Round(p.x), (int)Mathf.Round(p.y), (int)Mathf.Round(p.z) };
    }
}
