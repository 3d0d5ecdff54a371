using System;
using UnityEngine;

/// <summary>
/// Grows a random vessel and shows it as voxel boxes. In edit mode the boxes within the brush are
/// highlighted and, while the mouse button is held, disabled and taken out of the voxel grid.
/// </summary>
public class VesselBrush : MonoBehaviour
{
    public float sphereRadius = 20f;
    public int attractorCount = 40;
    public int maxBranchCount = 30;
    public int cubeSize = 10;
    public float brushRadius = 3f;
    public Material voxelMaterial;

    public event Action GeneratedVessel;
    public event Action ModeSwitch;

    public bool IsEditing { get; private set; }

    public VesselStructure Structure { get; private set; }

    public VoxelVesselTree VoxelTree { get; private set; }

    private GameObject vessel;

    void Start()
    {
        Structure = VesselStructure.GenerateRandomSphere(sphereRadius, attractorCount, maxBranchCount);

        // Growth ends off the main thread, so the voxels are built in a queued action.
        Structure.GrowAsync(() => Loom.QueueOnMainThread(() =>
        {
            VoxelTree = new VoxelVesselTree(cubeSize, Vector3.zero);
            foreach (var branch in Structure.Branches)
                VoxelTree.InsertBranch(branch);

            VoxelTree.BuildGrid();
            vessel = VoxelTree.ConstructObject(null, voxelMaterial);

            if (GeneratedVessel != null) GeneratedVessel();
        }));
    }

    void Update()
    {
        if (vessel == null)
            return;

        if (Input.GetKeyDown("e"))
        {
            IsEditing = !IsEditing;
            if (ModeSwitch != null) ModeSwitch();
        }

        if (!IsEditing)
            return;

        var size = VoxelTree.GridSize;
        foreach (var box in vessel.GetComponentsInChildren<VoxelBox>())
        {
            if (box.Disabled || Vector3.Distance(box.transform.position, transform.position) > brushRadius)
                continue;

            if (Input.GetMouseButton(0))
            {
                box.Disable();
                VoxelTree.GetVoxelGrid()[box.Index / (size * size), box.Index / size % size, box.Index % size] = false;
            }
            else
            {
                box.ShowHighlight();
            }
        }
    }
}
