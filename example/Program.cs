// Plays the engine's part for the project's scenes: builds a scene in code as the editor would,
// steps frames with the engine stand-in, feeds keys and the mouse from standard input and prints
// what the screen would show.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Random = UnityEngine.Random;

public static class Program
{
    /// <summary>
    /// Set by Build and AddParticles, read by the commands and Print; light and controlsSprite
    /// exist only in the vessel scene, and particleController is the latest AddParticles call's.
    /// </summary>
    public static FluidController fluidController;
    public static FluidParticleController particleController;
    public static VesselBrush brush;
    public static Light light;
    public static SpriteRenderer controlsSprite;

    public static int Main(string[] args)
    {
        // Seeded before Build, so every random draw, at build time or in any frame, follows the
        // seed; a non-integer seed throws.
        if (args.Length > 1)
            Random.InitState(int.Parse(args[1]));
        if (!Build(args.Length > 0 ? args[0] : "vessel"))
        {
            Console.Error.WriteLine("usage: [vessel|test|side|random] [seed]");
            return 1;
        }

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                continue;
            // Arguments are read unchecked: a missing word or an unparsable number throws out of
            // Main.
            switch (words[0])
            {
                case "frames":
                    // "frames 3" steps three frames, then prints one line; a count of zero or less
                    // just prints.
                    for (int i = int.Parse(words[1]); i > 0; i--)
                        Engine.Step();
                    Print();
                    break;
                // Engine.Step clears the input after each frame, so a key or held button counts
                // only in the first frame of the next frames command.
                case "key":
                    Input.PressKey(words[1]);
                    break;
                case "hold":
                    Input.HoldMouseButton(0);
                    break;
                // Needs the vessel scene; brush is null elsewhere.
                case "brush":
                    brush.transform.position = new Vector3(Number(words[1]), Number(words[2]), Number(words[3]));
                    break;
                // Reads brush.Structure, set in VesselBrush.Start, so at least one frame must have
                // run first.
                case "mesh":
                    Console.WriteLine("mesh: " + new VesselMeshConstructor(brush.Structure, int.Parse(words[1])).ConstructVessel().polygons.Count + " polygons");
                    break;
                default:
                    Console.Error.WriteLine("unknown command: " + line);
                    break;
            }
        }
        return 0;
    }

    /// <summary>
    /// Builds the scene in code as the editor would; false for an unknown scene.
    /// </summary>
    public static bool Build(string scene)
    {
        // Outside the vessel scene brush stays null, which Print checks.
        brush = null;
        // Engine.Step runs components in the order they were added, so this FluidController comes
        // first each frame.
        var fluid = new GameObject("Fluid");
        fluidController = fluid.AddComponent<FluidController>();
        switch (scene)
        {
            case "vessel":
                new GameObject("Loom").AddComponent<Loom>();
                brush = new GameObject("Brush").AddComponent<VesselBrush>();
                new GameObject("Interface").AddComponent<InterfaceManager>().brush = brush;
                new GameObject("Controls").AddComponent<Controls>();
                fluid.AddComponent<FluidConstructor>().brush = brush;
                AddParticles(fluid, Vector3.zero);
                // Raised from a Loom action once growth ends and the voxels are built; the emitter
                // then moves from the origin to the root.
                brush.GeneratedVessel += () => particleController.particleSystem.transform.position = brush.Structure.Root.Position;
                var lightObject = new GameObject("Light");
                light = lightObject.AddComponent<Light>();
                lightObject.AddComponent<ModeChecker>();
                var sprite = new GameObject("Controls Sprite");
                controlsSprite = sprite.AddComponent<SpriteRenderer>();
                sprite.AddComponent<ControlsChecker>();
                break;
            case "test":
                new GameObject("Voxel Tree Test").AddComponent<VesselVoxelTreeTest>().fluidController = fluidController;
                AddParticles(fluid, new Vector3(0, -40, 0));
                break;
            case "side":
            case "random":
                fluidController.pushType = scene == "side" ? FluidController.PushType.SidePush : FluidController.PushType.RandomPush;
                AddParticles(fluid, new Vector3(4, 16, 16));
                break;
            default:
                return false;
        }
        return true;
    }

    /// <summary>
    /// Each call adds another FluidParticleController, its ParticleSystem on a separate object at
    /// emitter.
    /// </summary>
    static void AddParticles(GameObject fluid, Vector3 emitter)
    {
        var emitterObject = new GameObject("Particles");
        emitterObject.transform.position = emitter;
        particleController = fluid.AddComponent<FluidParticleController>();
        particleController.fluidController = fluidController;
        particleController.particleSystem = emitterObject.AddComponent<ParticleSystem>();
        // Blue at time 0 to red at 1; halfway gives (0.5, 0, 0.5).
        particleController.speedColors = new Gradient { colorKeys = new[] { new GradientColorKey(new Color(0, 0, 1), 0), new GradientColorKey(Color.red, 1) } };
        particleController.maxSpeedColor = 1;
    }

    static float Number(string word)
    {
        return float.Parse(word, CultureInfo.InvariantCulture);
    }

    static void Print()
    {
        var size = "none";
        if (fluidController.Fluid != null)
        {
            var s = fluidController.Fluid.GetSimulationGridSize();
            size = s.x + "x" + s.y + "x" + s.z;
        }
        // Invariant culture keeps a dot as decimal separator; velocity shows up to four decimals,
        // variance up to six.
        var text = string.Format(CultureInfo.InvariantCulture, "frame {0}: grid {1}, particles {2}, arrived {3}, penetrating {4}, average velocity {5:0.####}, variance {6:0.######}",
            Engine.frameCount, size, particleController.particleSystem.particleCount, particleController.ParticlesArrivedAtDestination,
            particleController.ParticlesPenetratingVesselEdge, particleController.AverageVelocity, particleController.VelocityVariance);
        if (brush != null)
        {
            // Cast<bool> walks every cell of the 3D grid, so this counts marked voxels; cells the
            // brush clears drop out.
            var voxels = brush.VoxelTree == null ? "none" : brush.VoxelTree.GetVoxelGrid().Cast<bool>().Count(v => v).ToString();
            text += string.Format(CultureInfo.InvariantCulture, ", voxels {0}, editing {1}, light {2:0.00}, controls {3:0.00}",
                voxels, brush.IsEditing, light.intensity, controlsSprite.color.a);
        }
        Console.WriteLine(text);
    }
}
