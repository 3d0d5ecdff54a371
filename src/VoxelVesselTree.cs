using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// The vessel tree as a cube of voxels one world unit wide; voxel (x, y, z) is centred at
/// Offset + (x, y, z).
/// </summary>
public class VoxelVesselTree
{
    private readonly List<VesselBranchNode> nodes = new List<VesselBranchNode>();
    private bool[,,] grid;

    public VoxelVesselTree(int cubeSize, Vector3 centre)
    {
        GridSize = cubeSize;
        Offset = centre - Vector3.one * (cubeSize / 2);
        grid = new bool[cubeSize, cubeSize, cubeSize];
    }

    public Vector3 Offset { get; private set; }

    public int GridSize { get; private set; }

    public void InsertBranch(VesselBranchNode node)
    {
        nodes.Add(node);
    }

    /// <summary>
    /// Widens the cube just enough to hold every node with its width and one voxel to spare, then
    /// marks the voxels within a node's width of the segment from its parent to it.
    /// </summary>
    public void BuildGrid()
    {
        var low = Vector3.zero;
        var high = Vector3.one * (GridSize - 1);
        foreach (var node in nodes)
        {
            var reach = Vector3.one * (node.Width + 1);
            low = Vector3.Min(low, node.Position - Offset - reach);
            high = Vector3.Max(high, node.Position - Offset + reach);
        }

        // Widened by whole voxels, so the voxels keep their places in the world.
        var widen = new Vector3(Mathf.Ceil(-low.x), Mathf.Ceil(-low.y), Mathf.Ceil(-low.z));
        Offset -= widen;
        high += widen;
        GridSize = Mathf.CeilToInt(Mathf.Max(high.x, Mathf.Max(high.y, high.z))) + 1;

        grid = new bool[GridSize, GridSize, GridSize];
        for (int x = 0; x < GridSize; x++)
            for (int y = 0; y < GridSize; y++)
                for (int z = 0; z < GridSize; z++)
                {
                    var centre = Offset + new Vector3(x, y, z);
                    // A node without a parent is a segment from its own position to itself.
                    grid[x, y, z] = nodes.Any(n => Helper.GetDistance((n.Parent ?? n).Position, n.Position, centre) <= n.Width);
                }
    }

    public bool[,,] GetVoxelGrid()
    {
        return grid;
    }

    /// <summary>
    /// A new object holding a cube with a VoxelBox for every marked voxel.
    /// </summary>
    public GameObject ConstructObject(Transform parent, Material material)
    {
        var result = new GameObject("Vessel");
        result.transform.parent = parent;

        for (int x = 0; x < GridSize; x++)
            for (int y = 0; y < GridSize; y++)
                for (int z = 0; z < GridSize; z++)
                {
                    if (!grid[x, y, z])
                        continue;

                    var cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    cube.transform.parent = result.transform;
                    cube.transform.position = Offset + new Vector3(x, y, z);
                    if (material != null)
                        cube.GetComponent<Renderer>().material = new Material(material);
                    cube.AddComponent<VoxelBox>().Index = x * GridSize * GridSize + y * GridSize + z;
                }

        return result;
    }
}
