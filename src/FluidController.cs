/*
 * Owns one Fluid grid and steps it each frame using viscosity, edge deflection, iterations and
 * fixedDeltaTime scaled by speed. Before stepping it injects velocity according to pushType: a
 * slab at the low-x face, a cube at a random spot in timed windows, or a cylinder from a set
 * location. Stepping is skipped while stopped or when the grid exceeds 500000 cells. An
 * amplification set through Amplifi is passed to the fluid once and then cleared. Reset must
 * follow any change to the cube sizes, because only Reset reads them.
 */
using UnityEngine;

public class FluidController : MonoBehaviour {
	public float viscosity = 0.000001f;
	public bool edgesDeflect = true;
	public float pushSpeed = 100;

	public int cubeSizeX = 32;
	public int cubeSizeY = 32;
	public int cubeSizeZ = 32;

	public int pushSize = 5;


	public float speed = 1;
	public PushType pushType;
	public Vector3 SidePushDirection = new Vector3 (0, 1, 0);
	public int iterations  = 5;
	private bool unstable = false;
	Fluid fluid;
	float lastPush;
	bool generateNewPushLoc=true;

	int pushXIndex;
	int pushYIndex;
	int pushZIndex;
	Vector3 pushDirection;
	/// <summary>
	/// Holds the value from Amplifi until the next Update that steps, then goes back to 0, so only
	/// the last call before that step counts.
	/// </summary>
	float amplifiNextPush = 0;
	public Fluid Fluid {
		get {
			return fluid;
		}
		set {
			fluid = value;
		}
	}

	bool stopped;

	public Vector3 offset = new Vector3 ();

	public Vector3 ConstantPushLocation;
	public Vector3 ConstantPushDirection;
	public float ConstantPushWidth;
	Material lineMaterial;

	void Start() {
		Reset ();
		stopped = false;
	}

	public void Reset() {
		fluid = new Fluid (cubeSizeX, cubeSizeY, cubeSizeZ, viscosity);
	}

	public void Stop() {
		stopped = true;
	}

	public void Continue() {
		stopped = false;
	}

	public void Amplifi(float amplification) {
		amplifiNextPush = amplification;
	}

	void Update() {
		if (fluid == null) {
			return;
		}
		var gridSize = fluid.GetSimulationGridSize();
		int elements = (int)(gridSize.x * gridSize.y * gridSize.z);

		// A 100x100x60 grid is 600000 cells and is skipped; the flag is checked again every frame.
		if (elements > 500000)
		{
			Debug.Log("Too many cells! Will not simulate properly!");
			unstable = true;
		} else {
			unstable = false;
		}

		if (unstable || stopped || fluid == null) {
			return;
		}

		fluid.Amplifi (amplifiNextPush);
		amplifiNextPush = 0;

		fluid.EdgesDeflect = edgesDeflect;
		fluid.Viscosity = viscosity;
		switch (pushType) {
		case PushType.SidePush:
			SidePush();
			break;
		case PushType.RandomPush:
			RandomPush();
			break;
		case PushType.ConstantPush:
			ConstantPush();
			break;
		}
		fluid.Update(Time.fixedDeltaTime * speed, iterations);
	}

	public void SetConstantPush (Vector3 constantPushLocation, Vector3 constantPushDirection, float constantPushWidth)
	{
		ConstantPushLocation = constantPushLocation;
		ConstantPushDirection = constantPushDirection;
		ConstantPushWidth = constantPushWidth;
	}

	void SidePush() {
		for (int x = 0; x < pushSize; x++) {
			// Keeps a 3-cell margin on y and z, while x covers the first pushSize layers.
			for (int y = 3; y < cubeSizeY - 3; y++) {
				for (int z = 3; z < cubeSizeZ - 3; z++) {
					fluid.AddVelocity(x, y, z, SidePushDirection * pushSpeed);
				}
			}
		}
	}

	void RandomPush() {
		// With lastPush at 10, every frame between 11 and 13 seconds pushes the same cube in the
		// same direction; after 13, lastPush moves up and the next window picks a new spot.
		if (lastPush + 1 < Time.realtimeSinceStartup) {
			Debug.Log ("Pushing!");
			if (generateNewPushLoc) {
				// The start is at most cubeSize minus pushSize, so the cube stays inside the grid.
				pushXIndex = (int)(Random.value * (cubeSizeX - pushSize));
				pushYIndex = (int)(Random.value * (cubeSizeY - pushSize));
				pushZIndex = (int)(Random.value * (cubeSizeZ - pushSize));
				pushDirection = Random.onUnitSphere;
				generateNewPushLoc = false;
			}
			for (int x = pushXIndex; x < pushXIndex + pushSize; x++) {
				for (int y = pushYIndex; y < pushYIndex+pushSize; y++) {
					for (int z = pushZIndex; z < pushZIndex+pushSize; z++) {
						fluid.AddVelocity(x,y,z, pushDirection*pushSpeed);
					}
				}
			}
		}
		if (lastPush + 3 < Time.realtimeSinceStartup) {
			lastPush = Time.realtimeSinceStartup;
			generateNewPushLoc = true;
		}
	}

	void ConstantPush() {
		// Cells within ConstantPushWidth of a segment pushSize long have their velocity
		// overwritten rather than added to; cells outside the grid are skipped.
		var endPosition = this.ConstantPushLocation + this.ConstantPushDirection * pushSize;
		bool[,,] grid;
		Vector3 offset;
		Helper.GetCylinderGrid (this.ConstantPushLocation, endPosition, this.ConstantPushWidth, out offset, out grid);
		for (int x = 0; x < grid.GetLength(0); x++) {
			for (int y = 0; y < grid.GetLength(1); y++) {
				for (int z = 0; z < grid.GetLength(2); z++) {
					if(grid[x,y ,z]) {
						try {
							fluid.SetVelocity(
								(int)Mathf.Round(x + offset.x),
								(int)Mathf.Round(y + offset.y),
								(int)Mathf.Round(z + offset.z)
								, pushSpeed*this.ConstantPushDirection);
						} catch (System.IndexOutOfRangeException) {}
					}
				}
			}
		}
	}
	public enum PushType {
		SidePush,
		OriginPush,
		RandomPush,
		ConstantPush
	}
}
