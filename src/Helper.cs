using UnityEngine;

public class Helper {

	/// <summary>
	/// Box around a cylinder, built from 12 rim points every 30 degrees at each end, at radius
	/// width around the axis.
	/// </summary>
	public static Bounds GetCylinderBoundingBounds(Vector3 startPos, Vector3 endPos, float width)
	{
		Bounds b;
		b = new Bounds(startPos, Vector3.zero);
		Vector3 diff = endPos - startPos;
		diff.Normalize();
		Quaternion rotation = Quaternion.FromToRotation(Vector3.up, diff);
		for (int i = 0; i < 12; ++i)
		{
			float angle = (i/12f * Mathf.PI) * 2;
			Vector3 start = new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle));
			var point = rotation * start;
			point.Normalize();
			b.Encapsulate(point * width + startPos);
			b.Encapsulate(point * width + endPos);
		}
		return b;
	}
	/// <summary>
	/// A grid over the box of GetCylinderBoundingBounds, which starts at offset: grid[x, y, z] is
	/// true where offset + (x, y, z) lies within width of the segment from startPos to endPos.
	/// </summary>
	public static void GetCylinderGrid(Vector3 startPos, Vector3 endPos, float width, out Vector3 offset, out bool[,,] grid)
	{
		Bounds b = GetCylinderBoundingBounds(startPos, endPos, width);
		offset = b.min;
		Vector3 size = b.max - b.min;
		grid = new bool[Mathf.CeilToInt(size.x) + 1, Mathf.CeilToInt(size.y) + 1, Mathf.CeilToInt(size.z) + 1];
		for (int x = 0; x < grid.GetLength(0); x++)
			for (int y = 0; y < grid.GetLength(1); y++)
				for (int z = 0; z < grid.GetLength(2); z++)
					grid[x, y, z] = GetDistance(startPos, endPos, offset + new Vector3(x, y, z)) <= width;
	}
	/// <summary>
	/// Calculates the distance between a point and a line (given by
	/// two points)
	/// </summary>
	/// <param name="v">One of the two points the line is defined with</param>
	/// <param name="w">One of the two points the line is defines with</param>
	/// <param name="p">The point to which the distance should be measured</param>
	/// <returns>The distance between the line and the point</returns>
	public static float GetDistance (Vector3 v, Vector3 w, Vector3 p)
	{
		float l2 = Vector3.Distance(v, w);
		l2 *= l2; 
		if (l2 == 0.0)  {
		    return Vector3.Distance(p, v);   // v == w case
		}
		// t is p's projection onto the segment as a fraction of its length, clamped to the
		// endpoints. Example: v (0,0,0), w (4,0,0) and p (6,3,0) give t 1.5, so the result is the
		// distance to w, about 3.61.
		float t = Vector3.Dot(p - v, w - v) / l2;
		if (t < 0.0)  {
		    return Vector3.Distance(p, v);
		}
		else if (t > 1.0) {
		    return Vector3.Distance(p, w);
		}
		var projection = v + t * (w - v);  // Projection falls on the segment
		return Vector3.Distance(p, projection);
	}
}
