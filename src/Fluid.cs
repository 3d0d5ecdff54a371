using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using Debug = UnityEngine.Debug;
/// <summary>
/// This is an implementation of the paper Real-Time Fluid Dynamics for Games - J. Stam, March 2003
/// </summary>
public class Fluid {
  /// <summary>
  /// Size is never assigned in the code shown, so it stays 0.
  /// </summary>
  private int size;
  //The viscosity coefficient
  private float viscosity;

  //the velocity in the x, y and z direction (old and curr)
  private float[] velocityX, velocityY, velocityZ, velocityXOld, velocityYOld, velocityZOld;
  //some help variables
  private float[] p, div;

  //The optimized mapping of the walls
  private byte[] wall;

  //A List of all Y-values per X in the Grid, which have at least one Z-Value which isn't a wall. 
  //Speeds up the calculation by omitting only walls
  private List<int>[] yCoordinatesToCheck; 

  #region Bounds
  // Bounds can also be 0 on each side
  private readonly int sizeX;
  private readonly int sizeY;
  private readonly int sizeZ;
  private readonly int sizeYZ;
  private int gridOffsetX, gridOffsetY, gridOffsetZ; 
  private int gridOffsetXUpper, gridOffsetYUpper, gridOffsetZUpper;
  #endregion

  /// <summary>
  /// Defaults to deflecting. When true, the normal velocity at the outer faces is negated and
  /// scaled by 0.9.
  /// </summary>
  private bool edgesDeflect = true;

	/// <summary>
	/// Creates a new instance of Fluid
	/// </summary>
	/// <param name="sizeX">Grid size in x direction.</param>
	/// <param name="sizeY">Grid size in y direction.</param>
	/// <param name="sizeZ">Grid size in z direction.</param>
	/// <param name="viscosity">The viscosity of the simulated field.</param>
	public Fluid(int sizeX, int sizeY, int sizeZ, float viscosity) {
	  Viscosity = viscosity;
	  this.sizeX = sizeX;
	  this.sizeY = sizeY;
	  this.sizeZ = sizeZ;
    sizeYZ = sizeY * sizeZ;

	  gridOffsetX = gridOffsetY = gridOffsetZ = 0;

	  velocityX = new float[sizeX * sizeY * sizeZ];
	  velocityY = new float[sizeX * sizeY * sizeZ];
	  velocityZ = new float[sizeX * sizeY * sizeZ];
	  velocityXOld = new float[sizeX * sizeY * sizeZ];
	  velocityYOld = new float[sizeX * sizeY * sizeZ];
	  velocityZOld = new float[sizeX * sizeY * sizeZ];
    p = new float[sizeX * sizeY * sizeZ];
	  div = new float[sizeX * sizeY * sizeZ];
	  wall = new byte[sizeX * sizeY * sizeZ];
    for (int i = 0; i < sizeX; i++) {
      for (int j = 0; j < sizeY; j++) {
        for (int k = 0; k < sizeZ; k++) {
          wall[_I(i, j, k, sizeYZ, sizeZ)] = 0;
        }
      }
    }
	  calculateYCoordinatesToCheck();
	}

	public int Size {
		get { return size; }
		private set { size = value; }
	}

	public float Viscosity {
		get { return viscosity; }
		set { viscosity = value; }
	}

  public bool EdgesDeflect {
    get { return edgesDeflect; }
    set { edgesDeflect = value; }
  }

  //Bounds check used by all methods, which accesses data from the outside
  private bool BoundsCheck(int i, int j, int k) {
    // Validates against the full size before optimization, which is the shrunk size plus the lower
    // and upper offsets. Returns true when the index is out of range. Indices that pass may still
    // fall into the trimmed margin, which is why every caller checks again after subtracting the
    // offsets.
    return i < 0 || i > (sizeX + gridOffsetX + gridOffsetXUpper) - 1 ||
      j < 0 || j > (sizeY + gridOffsetY + gridOffsetYUpper) - 1 ||
      k < 0 || k > (sizeZ + gridOffsetZ + gridOffsetZUpper) - 1;
  }

  /// <summary>
  /// Multiply all velocities but the ones enforcing a wall by the desired amplification
  /// </summary>
  /// <param name="amplificationMagnitude">The amplification.</param>
  public void Amplifi(float amplificationMagnitude) {
    for (int i = 0; i < sizeX; i++) {
      foreach (int j in yCoordinatesToCheck[i]) {
        for (int k = 0; k < sizeZ; k++) {
          // 95 is 0x5F, so it tests neither the wall bit 0x80 nor the deflect bit 0x40. The
          // velocity is scaled only when every other flag bit is clear. SetWall and
          // SetWallDeflects never write those bits, so this condition holds for every cell they
          // touch.
          if ((wall[_I(i, j, k, sizeYZ, sizeZ)] & (95)) == 0) {
            velocityX[_I(i, j, k, sizeYZ, sizeZ)] *= amplificationMagnitude;
            velocityY[_I(i, j, k, sizeYZ, sizeZ)] *= amplificationMagnitude;
            velocityZ[_I(i, j, k, sizeYZ, sizeZ)] *= amplificationMagnitude;
          }
        }
      }
    }
  }

  public Vector3 GetSimulationOffset() {
    return new Vector3(gridOffsetX, gridOffsetY, gridOffsetZ);
  }

  /// <summary>
  /// Returns the serial size of the simulated fluid, so this is not the spatial size, but the sizeX*sizeY*sizeZ of the float arrays
  /// </summary>
  public Vector3 GetSimulationGridSize() {
    return new Vector3(sizeX, sizeY, sizeZ);
  }

	/// <summary>
	/// Places or removes a wall at the given location.
	/// </summary>
	/// <param name="i">x pos.</param>
	/// <param name="j">y pos.</param>
  /// <param name="k">z pos.</param>
  /// <param name="wall">True to place a wall.</param>
  public void SetWall(int i, int j, int k, bool wall) {
    if (BoundsCheck(i, j, k)) {
      throw new System.IndexOutOfRangeException("A wall can't be placed here; This index is not part of the fluid cube!");
    }
    i -= gridOffsetX;
    j -= gridOffsetY;
    k -= gridOffsetZ;
    // The index lies in the full cube but in a margin that Optimize trimmed away. Those cells are
    // treated as walls, so clearing a wall there throws, and placing one is a no-op.
    if (i < 0 || i > sizeX - 1 || j < 0 || j > sizeY - 1 || k < 0 || k > sizeZ - 1) {
      if (!wall) {
        throw new System.Exception("This location is inside the cube, but is not actually calculated anymore due to optimization and therefore is assumed to be a wall");
      }
      return;
    }
    byte booleans = wall ? (byte)0x80 : (byte)0;
    // 0x7F clears only the wall bit 0x80 before ORing in the new value, so the deflect bit
    // survives when a wall is toggled. Callers must run UpdateWallPrecalc afterwards, or the
    // solver loops keep using the old set of y rows.
    this.wall[_I(i, j, k, sizeYZ, sizeZ)] = (byte)((this.wall[_I(i, j, k, sizeYZ, sizeZ)] & (0x7F)) | booleans);
  }

  /// <summary>
  /// Gets the state of the specified wall.
  /// </summary>
  /// <param name="i">x pos.</param>
  /// <param name="j">y pos.</param>
  /// <param name="k">z pos.</param>
  /// <returns>True, iff there is a wall</returns>
  public bool GetWall(int i, int j, int k) {
    if (BoundsCheck(i, j, k)) {
      return true;
    }
    i -= gridOffsetX;
    j -= gridOffsetY;
    k -= gridOffsetZ;
    if (i < 0 || i > sizeX - 1 || j < 0 || j > sizeY - 1 || k < 0 || k > sizeZ - 1) {
      return true;
    }
    return (wall[_I(i, j, k, sizeYZ, sizeZ)] & 0x80) == 0x80;
  }

	/// <summary>
	/// Sets the deflection flag of the wall at the given location.
	/// </summary>
	/// <param name="i">x pos.</param>
	/// <param name="j">y pos.</param>
	/// <param name="k">z pos.</param>
	/// <param name="deflects">Wall deflects.</param>
	public void SetWallDeflects(int i, int j, int k, bool deflects) {
		if (BoundsCheck(i, j, k)) {
	    throw new System.IndexOutOfRangeException("A wall can't be placed here; This index (" + i + "," + j + "," + k + ") is not part of the fluid cube!");
	  }

    i -= gridOffsetX;
    j -= gridOffsetY;
    k -= gridOffsetZ;
    if (i < 0 || i > sizeX - 1 || j < 0 || j > sizeY - 1 || k < 0 || k > sizeZ - 1) {
      if (!deflects) {
        throw new System.Exception("This location is inside the cube, but is not actually calculated anymore due to optimization and therefore is assumed to be a deflecting wall");
      }
      return;
    }
    // Bit 0x40 marks a cell that does not deflect, as SetWallBounds and GetWallDeflects read it.
    byte booleans = deflects ? (byte)0 : (byte)0x40;
    // 0xBF clears only bit 0x40 before the new value is ORed in, so the wall bit 0x80 and the
    // other bits are kept.
    this.wall[_I(i, j, k, sizeYZ, sizeZ)] = (byte)((this.wall[_I(i, j, k, sizeYZ, sizeZ)] & (0xBF)) | booleans);
  }

	/// <summary>
	/// Gets the wall state at the given coordinates.
	/// </summary>
	/// <param name="i">x pos.</param>
	/// <param name="j">y pos.</param>
	/// <param name="k">z pos.</param>
	/// <returns><c>true</c>, if a deflecting wall should be here, <c>false</c> otherwise.</returns>
	public bool GetWallDeflects(int i, int j, int k) {
		if (BoundsCheck(i, j, k)) {
		  return true;
		}

    i -= gridOffsetX;
    j -= gridOffsetY;
    k -= gridOffsetZ;
    if (i < 0 || i > sizeX - 1 || j < 0 || j > sizeY - 1 || k < 0 || k > sizeZ - 1) {
      return true;
    }
    // A set 0x40 bit marks a cell that does not deflect, so it returns false. SetWallBounds reads
    // the bit the same way: it reflects only when 0x40 is clear.
    return (wall[_I(i, j, k, sizeYZ, sizeZ)] & 0x40) != 0x40;
  }

	/// <summary>
	/// Gets the velocity at the given position.
	/// </summary>
	/// <param name="i">x position.</param>
	/// <param name="j">y position.</param>
	/// <param name="k">z position.</param>
	/// <returns>Vector3 of the velocity</returns>
	public Vector3 GetVelocity(int i, int j, int k) {
    if (BoundsCheck(i, j, k)) {
      throw new System.IndexOutOfRangeException("Index out of bounds: (" + i + "," + j + "," + k + ") for grid sized: (" + sizeX + "+" + gridOffsetX + "," + sizeY + "+" + gridOffsetY + "," + sizeZ + "+" + gridOffsetZ + ")");
    }
    i -= gridOffsetX;
    j -= gridOffsetY;
    k -= gridOffsetZ;
    if (i < 0 || i > sizeX - 1 || j < 0 || j > sizeY - 1 || k < 0 || k > sizeZ - 1) {
      // Trimmed margin cells count as walls and hold no velocity, so they read as zero instead of
      // throwing.
      return new Vector3(0, 0, 0);
    }
    return new Vector3(velocityX[_I(i, j, k, sizeYZ, sizeZ)], velocityY[_I(i, j, k, sizeYZ, sizeZ)], velocityZ[_I(i, j, k, sizeYZ, sizeZ)]);
	}

	/// <summary>
	/// Adds a velocity at the given position. 
	/// </summary>
	/// <param name="i">x position.</param>
	/// <param name="j">y position.</param>
	/// <param name="k">z position.</param>
	/// <param name="velocity">The velocity to be added.</param>
  /// <param name="updateOld">Should the velocity also be added to the old velocity? </param>
  public void AddVelocity(int i, int j, int k, Vector3 velocity, bool updateOld = false) {
    if (BoundsCheck(i, j, k)) {
      throw new System.IndexOutOfRangeException("Index out of bounds: (" + i + "," + j + "," + k + ") for grid sized: (" + sizeX + "+" + gridOffsetX + "," + sizeY + "+" + gridOffsetY + "," + sizeZ + "+" + gridOffsetZ + ")");
    }
    i -= gridOffsetX;
    j -= gridOffsetY;
    k -= gridOffsetZ;
    if (i < 0 || i > sizeX - 1 || j < 0 || j > sizeY - 1 || k < 0 || k > sizeZ - 1) {
      return;
    }
    // Writes into wall cells are dropped, because SetWallBounds and the solvers would zero them
    // anyway.
    if ((this.wall[_I(i, j, k, sizeYZ, sizeZ)] & 0x80) == 0x80) {
      return;
    }

    velocityX[_I(i, j, k, sizeYZ, sizeZ)] += velocity.x;
    velocityY[_I(i, j, k, sizeYZ, sizeZ)] += velocity.y;
    velocityZ[_I(i, j, k, sizeYZ, sizeZ)] += velocity.z;

    if (updateOld) {
      velocityXOld[_I(i, j, k, sizeYZ, sizeZ)] += velocity.x;
      velocityYOld[_I(i, j, k, sizeYZ, sizeZ)] += velocity.y;
			velocityZOld[_I(i, j, k, sizeYZ, sizeZ)] += velocity.z;
    }
  }


  /// <summary>
  /// Sets a velocity at the given position.
  /// </summary>
  /// <param name="i">x position.</param>
  /// <param name="j">y position.</param>
  /// <param name="k">z position.</param>
  /// <param name="velocity">The velocity to be set.</param>
  /// <param name="updateOld">Should the velocity also be set for the old velocity? </param>
  public void SetVelocity(int i, int j, int k, Vector3 velocity, bool updateOld = false) {
    if (BoundsCheck(i, j, k)) {
      throw new System.IndexOutOfRangeException("Index out of bounds: (" + i + "," + j + "," + k + ") for grid sized: (" + sizeX + "+" + gridOffsetX + "," + sizeY + "+" + gridOffsetY + "," + sizeZ + "+" + gridOffsetZ + ")");
    }
    i -= gridOffsetX;
    j -= gridOffsetY;
    k -= gridOffsetZ;
    if (i < 0 || i > sizeX - 1 || j < 0 || j > sizeY - 1 || k < 0 || k > sizeZ - 1) {
      return;
    }
    if ((this.wall[_I(i, j, k, sizeYZ, sizeZ)] & 0x80) == 0x80) {
      return;
    }

    velocityX[_I(i, j, k, sizeYZ, sizeZ)] = velocity.x;
    velocityY[_I(i, j, k, sizeYZ, sizeZ)] = velocity.y;
    velocityZ[_I(i, j, k, sizeYZ, sizeZ)] = velocity.z;

    if (updateOld) {
      velocityXOld[_I(i, j, k, sizeYZ, sizeZ)] = velocity.x;
      velocityYOld[_I(i, j, k, sizeYZ, sizeZ)] = velocity.y;
      velocityZOld[_I(i, j, k, sizeYZ, sizeZ)] = velocity.z;
    }
	}

  /// <summary>
  /// Optimizes this instance by resizing the cube to a subcube, where no walls exists at the outside edges of the cube.
  /// </summary>
  /// <returns>An optimized instance.</returns>
  public Fluid Optimize() {
    // Starts every min above and every max below any valid index, so if no free cell is found, min
    // ends up greater than max and the empty case below catches it.
    int newMinX = sizeX;
    int newMaxX = 0;
    int newMinY = sizeY;
    int newMaxY = 0;
    // This starts at sizeZ - 1 rather than sizeZ. It behaves the same unless the only free cells
    // lie at z = sizeZ - 1.
    int newMinZ = sizeZ - 1;
    int newMaxZ = 0;
    for (int i = 0; i < sizeX; i++) {
      for (int j = 0; j < sizeY; j++) {
        for (int k = 0; k < sizeZ; k++) {
          if ((wall[_I(i, j, k, sizeYZ, sizeZ)] & 0x80) != 0x80) {
            if (i < newMinX) {
              newMinX = i;
            }
            if (i > newMaxX) {
              newMaxX = i;
            }
            if (j < newMinY) {
              newMinY = j;
            }
            if (j > newMaxY) {
              newMaxY = j;
            }
            if (k < newMinZ) {
              newMinZ = k;
            }
            if (k > newMaxZ) {
              newMaxZ = k;
            }
          }
        }
      }
    }
    // This is logged before the empty-grid reset below, so a grid made entirely of walls logs
    // sizes of zero or less.
    Debug.Log("SizeX=" + (newMaxX - newMinX + 1) + ",SizeY=" + (newMaxY - newMinY + 1) + ",SizeZ=" + (newMaxZ - newMinZ + 1));
    // With no free cell at all, this collapses the result to a 1x1x1 grid at the origin instead of
    // making arrays of negative size.
    if (newMinX > newMaxX || newMinY > newMaxY ||  newMinZ > newMaxZ) {
      newMinX = newMaxX = newMinY = newMaxY = newMaxZ = newMinZ = 0;
    }

    // The new instance keeps only the bounding box of the non-wall cells. The original instance is
    // left unchanged.
    Fluid f = new Fluid((newMaxX - newMinX + 1), (newMaxY - newMinY + 1), (newMaxZ - newMinZ + 1), viscosity);
    f.gridOffsetX = newMinX;
    f.gridOffsetY = newMinY;
    f.gridOffsetZ = newMinZ;
    // The upper offsets hold how many cells were trimmed above. BoundsCheck adds them back so that
    // callers keep using coordinates of the full, unshrunk grid. Example: sizeX=10 with free cells
    // in x 2..6 gives an offset of 2, an upper offset of 3 and a new sizeX of 5.
    f.gridOffsetXUpper = sizeX - newMaxX - 1;
    f.gridOffsetYUpper = sizeY - newMaxY - 1;
    f.gridOffsetZUpper = sizeZ - newMaxZ - 1;
    for (int i = 0; i < f.sizeX; i++) {
      for (int j = 0; j < f.sizeY; j++) {
        for (int k = 0; k < f.sizeZ; k++) {
          f.velocityX[_I(i, j, k, f.sizeYZ, f.sizeZ)] = velocityX[_I(i + f.gridOffsetX, j + f.gridOffsetY, k + f.gridOffsetZ, sizeYZ, sizeZ)];
          f.velocityY[_I(i, j, k, f.sizeYZ, f.sizeZ)] = velocityY[_I(i + f.gridOffsetX, j + f.gridOffsetY, k + f.gridOffsetZ, sizeYZ, sizeZ)];
          f.velocityZ[_I(i, j, k, f.sizeYZ, f.sizeZ)] = velocityZ[_I(i + f.gridOffsetX, j + f.gridOffsetY, k + f.gridOffsetZ, sizeYZ, sizeZ)];
          f.velocityXOld[_I(i, j, k, f.sizeYZ, f.sizeZ)] = velocityXOld[_I(i + f.gridOffsetX, j + f.gridOffsetY, k + f.gridOffsetZ, sizeYZ, sizeZ)];
          f.velocityYOld[_I(i, j, k, f.sizeYZ, f.sizeZ)] = velocityYOld[_I(i + f.gridOffsetX, j + f.gridOffsetY, k + f.gridOffsetZ, sizeYZ, sizeZ)];
          f.velocityZOld[_I(i, j, k, f.sizeYZ, f.sizeZ)] = velocityZOld[_I(i + f.gridOffsetX, j + f.gridOffsetY, k + f.gridOffsetZ, sizeYZ, sizeZ)];
          f.p[_I(i, j, k, f.sizeYZ, f.sizeZ)] = p[_I(i + f.gridOffsetX, j + f.gridOffsetY, k + f.gridOffsetZ, sizeYZ, sizeZ)];
          f.div[_I(i, j, k, f.sizeYZ, f.sizeZ)] = div[_I(i + f.gridOffsetX, j + f.gridOffsetY, k + f.gridOffsetZ, sizeYZ, sizeZ)];
          f.wall[_I(i, j, k, f.sizeYZ, f.sizeZ)] = wall[_I(i + f.gridOffsetX, j + f.gridOffsetY, k + f.gridOffsetZ, sizeYZ, sizeZ)];
        }
      }
    }

    // Must run after the wall bytes are copied, because the constructor built this list from an
    // empty wall array.
    f.calculateYCoordinatesToCheck();
    return f;
  }

  /// <summary>
  /// Should be called whenever a wall was added
  /// </summary>
  public void UpdateWallPrecalc() {
    calculateYCoordinatesToCheck();
  }

  /// <summary>
  /// Precalculates on which X,Y indices not only walls exist, to speed up the calculation later.
  /// </summary>
  private void calculateYCoordinatesToCheck() {
    // For each x, this lists the y rows that have at least one non-wall cell in z. The solve,
    // advect, project and amplify loops visit only these rows, so a stale list skips new free
    // cells or keeps visiting new walls.
    yCoordinatesToCheck = new List<int>[sizeX];
    for (int i = 0; i < sizeX; i++) {
      yCoordinatesToCheck[i] = new List<int>();
      for (int j = 0; j < sizeY; j++) {
        bool atLeastOneVoxelIsNotAWall = false;
        for (int k = 0; k < sizeZ; k++) {
          if ((wall[_I(i, j, k, sizeYZ, sizeZ)] & 0x80) != 0x80) {
            atLeastOneVoxelIsNotAWall = true;
          }
        }
        if (atLeastOneVoxelIsNotAWall) {
          yCoordinatesToCheck[i].Add(j);
        }
      }
    }
  }

	/// <summary>
	/// Updates the velocity field.
	/// </summary>
	/// <param name="dt">The time since the last call.</param>
  /// <param name="iter">Number of solver steps</param>
  public void Update(float dt, int iter) {
    // A grid one cell wide, such as Optimize makes of walls alone, has no cell to solve, and the
    // bounds need two cells per axis.
    if (sizeX < 2 || sizeY < 2 || sizeZ < 2) {
      return;
    }
    // diffuse
    SwapOldNew();

    Diffuse(dt, iter);

    // project
    Project(sizeX, sizeY, sizeZ, EdgesDeflect, velocityX, velocityY, velocityZ, wall, yCoordinatesToCheck, p, div, iter);
	  // advect

	  SwapOldNew();

    // All three components are advected by the same old field. velocityX is written here while
    // velocityXOld is still read, so source and target must stay different arrays.
    Advect(sizeX, sizeY, sizeZ, edgesDeflect, velocityX, velocityXOld, velocityXOld, velocityYOld, velocityZOld, wall, yCoordinatesToCheck, dt);
	  SetBounds(BoundType.X, edgesDeflect, sizeX, sizeY, sizeZ, velocityX, wall);

    Advect(sizeX, sizeY, sizeZ, edgesDeflect, velocityY, velocityYOld, velocityXOld, velocityYOld, velocityZOld, wall, yCoordinatesToCheck, dt);
	  SetBounds(BoundType.Y, edgesDeflect, sizeX, sizeY, sizeZ, velocityY, wall);

    Advect(sizeX, sizeY, sizeZ, edgesDeflect, velocityZ, velocityZOld, velocityXOld, velocityYOld, velocityZOld, wall, yCoordinatesToCheck, dt);
	  SetBounds(BoundType.Z, edgesDeflect, sizeX, sizeY, sizeZ, velocityZ, wall);

  	Project(sizeX, sizeY, sizeZ, EdgesDeflect, velocityX, velocityY, velocityZ, wall, yCoordinatesToCheck, p, div, iter);
  }

	private void SwapOldNew() {
		float[] swap = velocityXOld;
		velocityXOld = velocityX;
		velocityX = swap;

		swap = velocityYOld;
		velocityYOld = velocityY;
		velocityY = swap;

		swap = velocityZOld;
		velocityZOld = velocityZ;
		velocityZ = swap;
	}

	private static void SetBounds(BoundType b, bool edgesDeflect, int sizeX, int sizeY, int sizeZ,float[] v, byte[] wall) {
		SetEdgeBounds(b, sizeX, sizeY, sizeZ, v, edgesDeflect, 0.9f);
		SetCornerBounds(v, sizeX, sizeY, sizeZ, edgesDeflect);
		// Wall bounds run last, so they override edge and corner values on wall cells that lie on
		// the outer faces.
		SetWallBounds(b, sizeX, sizeY, sizeZ, v, wall);
	}

	/// <summary>
	/// Sets the outer faces (except edges and corners) from the first inner layer. Only the
	/// component normal to a face is negated when edgesDeflect is set, and only that component is
	/// scaled by edgeSlowdown. Tangential components and BoundType.Simple are copied unchanged.
	/// </summary>
	private static void SetEdgeBounds(BoundType b, int sizeX, int sizeY, int sizeZ, float[] v, bool edgesDeflect, float edgeSlowdown = 0.9f /*velocity reduction factor at the virtual walls*/) {
    int sizeYZ = sizeY * sizeZ;
    for (int i = 1; i < sizeY - 1; i++) {
			for (int j = 1; j < sizeX - 1; j++) {
        v[_I(j, i, 0, sizeYZ, sizeZ)] = b == BoundType.Z ? (edgesDeflect ? -v[_I(j, i, 1, sizeYZ, sizeZ)] : v[_I(j, i, 1, sizeYZ, sizeZ)]) * edgeSlowdown : v[_I(j, i, 1, sizeYZ, sizeZ)];
        v[_I(j, i, sizeZ - 1, sizeYZ, sizeZ)] = b == BoundType.Z ? (edgesDeflect ? -v[_I(j, i, sizeZ - 2, sizeYZ, sizeZ)] : v[_I(j, i, sizeZ - 2, sizeYZ, sizeZ)]) * edgeSlowdown : v[_I(j, i, sizeZ - 2, sizeYZ, sizeZ)];
			}
		}

    for (int i = 1; i < sizeX - 1; i++) {
      for (int j = 1; j < sizeZ - 1; j++) {
        v[_I(i, 0, j, sizeYZ, sizeZ)] = b == BoundType.Y ? (edgesDeflect ? -v[_I(i, 1, j, sizeYZ, sizeZ)] : v[_I(i, 1, j, sizeYZ, sizeZ)]) * edgeSlowdown : v[_I(i, 1, j, sizeYZ, sizeZ)];
        v[_I(i, sizeY - 1, j, sizeYZ, sizeZ)] = b == BoundType.Y ? (edgesDeflect ? -v[_I(i, sizeY - 2, j, sizeYZ, sizeZ)] : v[_I(i, sizeY - 2, j, sizeYZ, sizeZ)]) * edgeSlowdown : v[_I(i, sizeY - 2, j, sizeYZ, sizeZ)];
      }
    }

    for (int i = 1; i < sizeY - 1; i++) {
      for (int j = 1; j < sizeZ - 1; j++) {
        v[_I(0, i, j, sizeYZ, sizeZ)] = b == BoundType.X ? (edgesDeflect ? -v[_I(1, i, j, sizeYZ, sizeZ)] : v[_I(1, i, j, sizeYZ, sizeZ)]) * edgeSlowdown : v[_I(1, i, j, sizeYZ, sizeZ)];
        v[_I(sizeX - 1, i, j, sizeYZ, sizeZ)] = b == BoundType.X ? (edgesDeflect ? -v[_I(sizeX - 2, i, j, sizeYZ, sizeZ)] : v[_I(sizeX - 2, i, j, sizeYZ, sizeZ)]) * edgeSlowdown : v[_I(sizeX - 2, i, j, sizeYZ, sizeZ)];
      }
    }
  }

  /// <summary>
  /// Zeroes every wall cell. For walls whose 0x40 bit is clear, the free cell next to the wall on
  /// the component's own axis is set to the negated value one cell further out, or to 0 if that
  /// cell would be on the outer face. The scan runs in index order, so a cell set here can be read
  /// again by a later wall in the same pass.
  /// </summary>
  private static void SetWallBounds(BoundType b, int sizeX, int sizeY, int sizeZ, float[] v, byte[] wall) {
    float selfDeflectMultiplier = 1.0f; //with this I could change the multipliers on how hard hitting a wall would break against this wall itself, since often anything "hard" in nature is rather super flexible
    int sizeYZ = sizeY * sizeZ;
    for (int i = 0; i < sizeX; i++) {
      for (int j = 0; j < sizeY; j++) {
        for (int k = 0; k < sizeZ; k++) {
          if ((wall[_I(i, j, k, sizeYZ, sizeZ)] & 0x80) == 0x80) {
            v[_I(i, j, k, sizeYZ, sizeZ)] = 0;
            if ((wall[_I(i, j, k, sizeYZ, sizeZ)] & 0x40) != 0x40) {
              switch (b) {
                case BoundType.X:
                  if (i > 0 && (wall[_I(i - 1, j, k, sizeYZ, sizeZ)] & 0x80) != 0x80) {
                    // Reads i-2, so the i-1 > 0 guard is needed to stay inside the array.
                    v[_I(i - 1, j, k, sizeYZ, sizeZ)] = (i - 1 > 0) ? -selfDeflectMultiplier * v[_I(i - 2, j, k, sizeYZ, sizeZ)] : 0;
                  }
                  if (i < sizeX - 1 && (wall[_I(i + 1, j, k, sizeYZ, sizeZ)] & 0x80) != 0x80) {
                    v[_I(i + 1, j, k, sizeYZ, sizeZ)] = (i + 1 < sizeX - 1) ? -selfDeflectMultiplier * v[_I(i + 2, j, k, sizeYZ, sizeZ)] : 0;
                  }
                  break;
                case BoundType.Y:
                  if (j > 0 && (wall[_I(i, j - 1, k, sizeYZ, sizeZ)] & 0x80) != 0x80) {
                    v[_I(i, j - 1, k, sizeYZ, sizeZ)] = (j - 1 > 0) ? -selfDeflectMultiplier * v[_I(i, j - 2, k, sizeYZ, sizeZ)] : 0;
                  }
                  if (j < sizeY - 1 && (wall[_I(i, j + 1, k, sizeYZ, sizeZ)] & 0x80) != 0x80) {
                    v[_I(i, j + 1, k, sizeYZ, sizeZ)] = (j + 1 < sizeY - 1) ? -selfDeflectMultiplier * v[_I(i, j + 2, k, sizeYZ, sizeZ)] : 0;
                  }
                  break;
                case BoundType.Z:
                  if (k > 0 && (wall[_I(i, j, k - 1, sizeYZ, sizeZ)] & 0x80) != 0x80) {
                    v[_I(i, j, k - 1, sizeYZ, sizeZ)] = (k - 1 > 0) ? -selfDeflectMultiplier * v[_I(i, j, k - 2, sizeYZ, sizeZ)] : 0;
                  }
                  if (k < sizeZ - 1 && (wall[_I(i, j, k + 1, sizeYZ, sizeZ)] & 0x80) != 0x80) {
                    v[_I(i, j, k + 1, sizeYZ, sizeZ)] = (k + 1 < sizeZ - 1) ? -selfDeflectMultiplier * v[_I(i, j, k + 2, sizeYZ, sizeZ)] : 0;
                  }
                  break;
              }
            }
          }

        }
      }
    }
  }



  /// <summary>
  /// Each corner becomes the mean of its three face neighbours. This needs sizes of at least 2 per
  /// axis, or the indices go out of range.
  /// </summary>
  private static void SetCornerBounds(float[] v, int sizeX, int sizeY, int sizeZ, bool edgesDeflect) {
    int sizeYZ = sizeZ * sizeY;

    v[_I(0, 0, 0, sizeYZ, sizeZ)] = (v[_I(1, 0, 0, sizeYZ, sizeZ)] + v[_I(0, 1, 0, sizeYZ, sizeZ)] + v[_I(0, 0, 1, sizeYZ, sizeZ)]) / 3f;
    v[_I(0, sizeY - 1, 0, sizeYZ, sizeZ)] = (v[_I(1, sizeY - 1, 0, sizeYZ, sizeZ)] + v[_I(0, sizeY - 2, 0, sizeYZ, sizeZ)] + v[_I(0, sizeY - 1, 1, sizeYZ, sizeZ)]) / 3f;
    v[_I(0, 0, sizeZ - 1, sizeYZ, sizeZ)] = (v[_I(1, 0, sizeZ - 1, sizeYZ, sizeZ)] + v[_I(0, 1, sizeZ - 1, sizeYZ, sizeZ)] + v[_I(0, 0, sizeZ - 2, sizeYZ, sizeZ)]) / 3f;
    v[_I(0, sizeY - 1, sizeZ - 1, sizeYZ, sizeZ)] = (v[_I(1, sizeY - 1, sizeZ - 1, sizeYZ, sizeZ)] + v[_I(0, sizeY - 2, sizeZ - 1, sizeYZ, sizeZ)] + v[_I(0, sizeY - 1, sizeZ - 2, sizeYZ, sizeZ)]) / 3f;

    v[_I(sizeX - 1, 0, 0, sizeYZ, sizeZ)] = (v[_I(sizeX - 2, 0, 0, sizeYZ, sizeZ)] + v[_I(sizeX - 1, 1, 0, sizeYZ, sizeZ)] + v[_I(sizeX - 1, 0, 1, sizeYZ, sizeZ)]) / 3f;
    v[_I(sizeX - 1, sizeY - 1, 0, sizeYZ, sizeZ)] = (v[_I(sizeX - 2, sizeY - 1, 0, sizeYZ, sizeZ)] + v[_I(sizeX - 1, sizeY - 2, 0, sizeYZ, sizeZ)] + v[_I(sizeX - 1, sizeY - 1, 1, sizeYZ, sizeZ)]) / 3f;
    v[_I(sizeX - 1, 0, sizeZ - 1, sizeYZ, sizeZ)] = (v[_I(sizeX - 2, 0, sizeZ - 1, sizeYZ, sizeZ)] + v[_I(sizeX - 1, 1, sizeZ - 1, sizeYZ, sizeZ)] + v[_I(sizeX - 1, 0, sizeZ - 2, sizeYZ, sizeZ)]) / 3f;
    v[_I(sizeX - 1, sizeY - 1, sizeZ - 1, sizeYZ, sizeZ)] = (v[_I(sizeX - 2, sizeY - 1, sizeZ - 1, sizeYZ, sizeZ)] + v[_I(sizeX - 1, sizeY - 2, sizeZ - 1, sizeYZ, sizeZ)] + v[_I(sizeX - 1, sizeY - 1, sizeZ - 2, sizeYZ, sizeZ)]) / 3f;
  }

  /// <summary>
  /// Jacobi-like relaxation: v = (v0 + a * sum of 6 neighbours) / c, repeated iter times. Each x
  /// plane is a separate work item that reads its neighbour planes while they are also being
  /// written. The result depends on thread timing, but every iteration waits for all planes to
  /// finish before the next one starts.
  /// </summary>
  private static void SolveLinear(int sizeX, int sizeY, int sizeZ, float[] v, float[] v0, byte[] wall, List<int>[] yCoordinatesToCheck, float a, float c, int iter) {
    float cRecip = 1.0f / c;
    int sizeYZ = sizeY * sizeZ;
    for (int k = 0; k < iter; k++) {
      // A new event and countdown are created per iteration, so a late Set from one iteration
      // cannot release the next one.
      ManualResetEvent doneEvent = new ManualResetEvent(false);
      // One work item per inner x plane. If sizeX is 2 or less, no item is queued and there is
      // nothing to wait for.
      int threadCount = sizeX - 2;
      Countdowner taskCountdown = new Countdowner(threadCount);
      for (int i = 1; i < sizeX - 1; i++) {
        ThreadPool.QueueUserWorkItem(SolveLinear2DPlane, new CalculateStepData(sizeX, sizeY, sizeZ, sizeYZ, v, v0, wall, yCoordinatesToCheck, a, cRecip, i, taskCountdown, doneEvent));
      }
      if (threadCount > 0) {
        doneEvent.WaitOne();
      }
      doneEvent.Close();
    }
  }

	private class CalculateStepData {
    public int sizeX;
    public int sizeY;
    public int sizeZ;
    public int sizeYZ;
    public float[] v;
    public float[] v0;
    public byte[] wall;
    public float a;
    public float cRecip;
    public int i;
    public ManualResetEvent doneEvent;
    public Countdowner countdowner;
    public List<int>[] yCoordinatesToCheck;

    public CalculateStepData(int sizeX, int sizeY, int sizeZ, int sizeYZ, float[] v, float[] v0, byte[] wall, List<int>[] yCoordinatesToCheck, float a, float cRecip, int i, Countdowner taskCountdown, ManualResetEvent doneEvent) {
      this.sizeX = sizeX;
      this.sizeY = sizeY;
      this.sizeZ = sizeZ;
      this.sizeYZ = sizeYZ;
      this.v = v;
      this.v0 = v0;
      this.wall = wall;
      this.a = a;
      this.cRecip = cRecip;
      this.i = i;
      this.doneEvent = doneEvent;
      this.countdowner = taskCountdown;
      this.yCoordinatesToCheck = yCoordinatesToCheck;
    }
    public CalculateStepData(int sizeX, int sizeY, int sizeZ, int sizeYZ, float[] v, float[] v0, byte[] wall, List<int>[] yCoordinatesToCheck, float a, float cRecip, int i) {
      this.sizeX = sizeX;
      this.sizeY = sizeY;
      this.sizeZ = sizeZ;
      this.sizeYZ = sizeYZ;
      this.v = v;
      this.v0 = v0;
      this.wall = wall;
      this.yCoordinatesToCheck = yCoordinatesToCheck;
      this.a = a;
      this.cRecip = cRecip;
      this.i = i;
    }
  }

  public static void SolveLinear2DPlane(object obj) {
    CalculateStepData data = (CalculateStepData)obj;
    int i = data.i;
    int sizeZ = data.sizeZ;
    int sizeYZ = data.sizeYZ;
    float a = data.a;
    float cRecip = data.cRecip;
    float[] v = data.v;
    float[] v0 = data.v0;
    byte[] wall = data.wall;

    foreach (int j in data.yCoordinatesToCheck[i]) {
      // The precalculated list can include the boundary rows y = 0 and sizeY - 1, whose j - 1 and
      // j + 1 neighbours would lie in the next x plane; like k, only inner rows are solved.
      if (j == 0 || j == data.sizeY - 1) {
        continue;
      }
      for (int k = 1; k < sizeZ - 1; k++) {
        if ((wall[_I(i, j, k, sizeYZ, sizeZ)] & 0x80) == 0x80) {
          v[_I(i, j, k, sizeYZ, sizeZ)] = 0;
          continue;
        }
        v[_I(i, j, k, sizeYZ, sizeZ)] = (v0[_I(i, j, k, sizeYZ, sizeZ)] + a * (v[_I(i + 1, j, k, sizeYZ, sizeZ)] + v[_I(i - 1, j, k, sizeYZ, sizeZ)] +
                                                                    v[_I(i, j + 1, k, sizeYZ, sizeZ)] + v[_I(i, j - 1, k, sizeYZ, sizeZ)] +
                                                                    v[_I(i, j, k + 1, sizeYZ, sizeZ)] + v[_I(i, j, k - 1, sizeYZ, sizeZ)])) * cRecip;
      }
    }

    //thread signals, if all workers (=for each i value in the loop) are finished.
    if (data.countdowner.Decrement() == 0) {
      data.doneEvent.Set();
    }
	}

	enum BoundType
	{
		Simple,
		X,
		Y,
		Z
	}

	void Diffuse (float dt, int iter) {
    // The diffusion rate scales with the number of inner cells. Example: dt=0.1, viscosity=0.001
    // on a 12^3 grid gives a = 0.1 * 0.001 * 1000 = 0.1 and c = 1.6.
    float a = dt * this.viscosity * (float)((sizeX - 2) * (sizeY - 2) * (sizeZ - 2));
    float c = 1 + 6 * a;
    SolveLinear(sizeX, sizeY, sizeZ, velocityX, velocityXOld, wall, yCoordinatesToCheck, a, c, iter);
    SetBounds(BoundType.X, EdgesDeflect, sizeX, sizeY, sizeZ, velocityX, wall);

    SolveLinear(sizeX, sizeY, sizeZ, velocityY, velocityYOld, wall, yCoordinatesToCheck, a, c, iter);
    SetBounds(BoundType.Y, EdgesDeflect, sizeX, sizeY, sizeZ, velocityY, wall);

    SolveLinear(sizeX, sizeY, sizeZ, velocityZ, velocityZOld, wall, yCoordinatesToCheck, a, c, iter);
    SetBounds(BoundType.Z, EdgesDeflect, sizeX, sizeY, sizeZ, velocityZ, wall);
  }
	static void Project (int sizeX, int sizeY, int sizeZ, bool edgesDeflect, float[] velocityX, float[] velocityY, float[] velocityZ, byte[] wall, List<int>[] yCoordinatesToCheck, float[] p, float[] div, int iter) {
    int sizeYZ = sizeY * sizeZ;
    // The largest side length is used as the single grid scale for all axes, in place of Stam's
    // per-axis N. The divergence is divided by m and the pressure gradient multiplied by m, so
    // that the two scales cancel.
    float m = Mathf.Max(Mathf.Max(sizeX, sizeY), sizeZ);
    
    for (int i = 1; i < sizeX - 1; i++) {
      foreach (int j in yCoordinatesToCheck[i]) {
        for (int k = 1; k < sizeZ - 1; k++) {

          // Stam's -0.5 * h factor of the central difference, matching the 0.5 of the gradient
          // below. The pressure is reset to 0 as the starting guess for the solve.
          div[_I(i, j, k, sizeYZ, sizeZ)] = -0.5f * (velocityX[_I(i + 1, j, k, sizeYZ, sizeZ)] - velocityX[_I(i - 1, j, k, sizeYZ, sizeZ)] +
            velocityY[_I(i, j + 1, k, sizeYZ, sizeZ)] - velocityY[_I(i, j - 1, k, sizeYZ, sizeZ)] +
            velocityZ[_I(i, j, k + 1, sizeYZ, sizeZ)] - velocityZ[_I(i, j, k - 1, sizeYZ, sizeZ)]) / m;
          p[_I(i, j, k, sizeYZ, sizeZ)] = 0;
        }
      }
    }

    // Simple bounds copy neighbours without negation, which gives p and div zero-gradient faces
    // before the Poisson solve.
    SetBounds(BoundType.Simple, edgesDeflect, sizeX, sizeY, sizeZ, p, wall);
    SetBounds(BoundType.Simple, edgesDeflect, sizeX, sizeY, sizeZ, div, wall);
    // a=1 and c=6 turn SolveLinear into the Poisson relaxation for pressure.
    SolveLinear(sizeX, sizeY, sizeZ, p, div, wall, yCoordinatesToCheck, 1, 6, iter);

    // Unlike the divergence loop, this covers every inner y row, including rows made only of
    // walls. SetBounds below zeroes the wall cells again.
    for (int i = 1; i < sizeX - 1; i++) {
      for (int j = 1; j < sizeY - 1; j++) {
        for (int k = 1; k < sizeZ - 1; k++) {
          velocityX[_I(i, j, k, sizeYZ, sizeZ)] -= 0.5f * (p[_I(i + 1, j, k, sizeYZ, sizeZ)] - p[_I(i - 1, j, k, sizeYZ, sizeZ)]) * m;
          velocityY[_I(i, j, k, sizeYZ, sizeZ)] -= 0.5f * (p[_I(i, j + 1, k, sizeYZ, sizeZ)] - p[_I(i, j - 1, k, sizeYZ, sizeZ)]) * m;
          velocityZ[_I(i, j, k, sizeYZ, sizeZ)] -= 0.5f * (p[_I(i, j, k + 1, sizeYZ, sizeZ)] - p[_I(i, j, k - 1, sizeYZ, sizeZ)]) * m;
        }
      }
    }

    SetBounds(BoundType.X, edgesDeflect, sizeX, sizeY, sizeZ, velocityX, wall);
    SetBounds(BoundType.Y, edgesDeflect, sizeX, sizeY, sizeZ, velocityY, wall);
    SetBounds(BoundType.Z, edgesDeflect, sizeX, sizeY, sizeZ, velocityZ, wall);
  }

	static void Advect(int sizeX, int sizeY, int sizeZ, bool edgesDeflect, float[] d, float[] d0, float[] velocityX, float[] velocityY, float[] velocityZ, byte[] wall, List<int>[] yCoordinatesToCheck, float dt) {
    float i0, i1, s0, s1, t0, t1, u0, u1, j, j0, j1, i, k0, k1, x, y, z;
    int i0i, i1i, j0i, j1i, k0i, k1i;

    int sizeYZ = sizeY*sizeZ;
    // The sample point is clamped to [0.5, size - 1.5], so floor+1 stays at most size - 2 and the
    // 8 sample cells never leave the array.
    float sm2 = sizeX - 2;
    float sn2 = sizeY - 2;
    float so2 = sizeZ - 2;
    float dtx = dt;

    float jz, iz, kz;
    for (int iA = 1; iA < sizeX - 1; iA++) {
      iz = iA;
      // The loop variables are named iA, kA and kB, but kA is the y index and kB the z index.
      foreach (int kA in yCoordinatesToCheck[iA]) {
        jz = kA;
        for (int kB = 1; kB < sizeZ - 1; kB++) {
          // Wall cells keep the value left in the target buffer. The SetBounds call that follows
          // zeroes them.
          if ((wall[_I(iA, kA, kB, sizeYZ, sizeZ)] & 0x80) == 0x80) {
            continue;
          }
          kz = kB;
          x = iz - dtx * velocityX[_I(iA, kA, kB, sizeYZ, sizeZ)];
          y = jz - dtx * velocityY[_I(iA, kA, kB, sizeYZ, sizeZ)];
          z = kz - dtx * velocityZ[_I(iA, kA, kB, sizeYZ, sizeZ)];
          if (x < 0.5f) {
            x = 0.5f;
          }
          if (x > sm2 + 0.5f) {
            x = sm2 + 0.5f;
          }
          if (y < 0.5f) {
            y = 0.5f;
          }
          if (y > sn2 + 0.5f) {
            y = sn2 + 0.5f;
          }
          if (z < 0.5f) {
            z = 0.5f;
          }
          if (z > so2 + 0.5f) {
            z = so2 + 0.5f;
          }

          i0 = (Mathf.Floor(x));
          i1 = (i0 + 1.0f);
          j0 = (Mathf.Floor(y));
          j1 = (j0 + 1.0f);
          k0 = (Mathf.Floor(z));
          k1 = (k0 + 1.0f);
          i0i = (int)i0;
          i1i = (int)i1;
          j0i = (int)j0;
          j1i = (int)j1;
          k0i = (int)k0;
          k1i = (int)k1;

          s1 = x - i0;
          s0 = 1 - s1;
          t1 = y - j0;
          t0 = 1 - t1;
          u1 = z - k0;
          u0 = 1 - u1;

          // Here j holds the bilinear blend on the lower z plane k0 and i the blend on the upper
          // plane k1. They are then mixed by u0 and u1 for trilinear interpolation. Example:
          // x=2.25 gives s1=0.25, s0=0.75.
          j = s0 * (t0 * d0[_I(i0i, j0i, k0i, sizeYZ, sizeZ)] + t1 * d0[_I(i0i, j1i, k0i, sizeYZ, sizeZ)])
                + s1 * (t0 * d0[_I(i1i, j0i, k0i, sizeYZ, sizeZ)] + t1 * d0[_I(i1i, j1i, k0i, sizeYZ, sizeZ)]);

          i = s0 * (t0 * d0[_I(i0i, j0i, k1i, sizeYZ, sizeZ)] + t1 * d0[_I(i0i, j1i, k1i, sizeYZ, sizeZ)])
                + s1 * (t0 * d0[_I(i1i, j0i, k1i, sizeYZ, sizeZ)] + t1 * d0[_I(i1i, j1i, k1i, sizeYZ, sizeZ)]);

          d[_I(iA, kA, kB, sizeYZ, sizeZ)] = (u0 * (j)) + (u1 * (i));

        }
      }
    }
	}

  /// <summary>
  /// Flattens (i, j, k) with x outermost and z innermost, so the z neighbour is 1 apart, the y
  /// neighbour sizeZ apart and the x neighbour sizeYZ apart. Example: with sizeY=4 and sizeZ=5,
  /// (2,1,3) maps to 2*20 + 1*5 + 3 = 48.
  /// </summary>
  private static int _I(int i, int j, int k, int sizeYZ, int sizeZ) {
    return i * sizeYZ + j * sizeZ + k;
  }


  public class Countdowner {
    private int curCount;

    public Countdowner(int count) {
      curCount = count;
    }

    public int Decrement() {
      return Interlocked.Decrement(ref curCount);
    }

    public int GetCurrent() {
      // Read without Interlocked, so while workers are running the value may be out of date.
      return curCount;
    }
  }

}
