// Plain stand-in for the Unity engine's maths types: only the members that src/, example/ and
// tests/ call, written from their callers. Not the engine.
using System;
using System.Globalization;

namespace UnityEngine {
	public struct Vector3 {
		public float x, y, z;

		public Vector3(float x, float y, float z) {
			this.x = x;
			this.y = y;
			this.z = z;
		}

		public Vector3(float x, float y) : this(x, y, 0) {}

		public static Vector3 zero { get { return new Vector3(0, 0, 0); } }
		public static Vector3 one { get { return new Vector3(1, 1, 1); } }
		public static Vector3 up { get { return new Vector3(0, 1, 0); } }
		public static Vector3 down { get { return new Vector3(0, -1, 0); } }

		public float magnitude { get { return Mathf.Sqrt(x * x + y * y + z * z); } }

		public void Normalize() {
			this = Normalize(this);
		}

		public static Vector3 Normalize(Vector3 v) {
			float m = v.magnitude;
			return m > 1e-5f ? v / m : zero;
		}

		public static float Distance(Vector3 a, Vector3 b) { return (a - b).magnitude; }
		public static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
		public static Vector3 Cross(Vector3 a, Vector3 b) {
			return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
		}
		public static Vector3 Min(Vector3 a, Vector3 b) { return new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z)); }
		public static Vector3 Max(Vector3 a, Vector3 b) { return new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z)); }

		public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
		public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
		public static Vector3 operator -(Vector3 a) { return new Vector3(-a.x, -a.y, -a.z); }
		public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
		public static Vector3 operator *(float d, Vector3 a) { return a * d; }
		public static Vector3 operator /(Vector3 a, float d) { return new Vector3(a.x / d, a.y / d, a.z / d); }

		public override string ToString() {
			return string.Format(CultureInfo.InvariantCulture, "({0:F1}, {1:F1}, {2:F1})", x, y, z);
		}
	}

	public struct Quaternion {
		public float x, y, z, w;

		public Quaternion(float x, float y, float z, float w) {
			this.x = x;
			this.y = y;
			this.z = z;
			this.w = w;
		}

		/// <summary>The shortest rotation that turns the direction from into the direction to.</summary>
		public static Quaternion FromToRotation(Vector3 from, Vector3 to) {
			from.Normalize();
			to.Normalize();
			var axis = Vector3.Cross(from, to);
			float w = 1 + Vector3.Dot(from, to);
			if (w < 1e-6f) {
				// Opposite directions: half a turn about any axis normal to from.
				axis = Vector3.Cross(from, Math.Abs(from.x) < 0.9f ? new Vector3(1, 0, 0) : new Vector3(0, 0, 1));
				axis.Normalize();
				return new Quaternion(axis.x, axis.y, axis.z, 0);
			}
			float m = Mathf.Sqrt(axis.x * axis.x + axis.y * axis.y + axis.z * axis.z + w * w);
			return new Quaternion(axis.x / m, axis.y / m, axis.z / m, w / m);
		}

		public static Vector3 operator *(Quaternion q, Vector3 v) {
			var u = new Vector3(q.x, q.y, q.z);
			var t = 2 * Vector3.Cross(u, v);
			return v + q.w * t + Vector3.Cross(u, t);
		}
	}

	/// <summary>An axis-aligned box. A default Bounds is a zero box at the origin.</summary>
	public struct Bounds {
		Vector3 lower, upper;

		public Bounds(Vector3 center, Vector3 size) {
			lower = center - size / 2;
			upper = center + size / 2;
		}

		public Vector3 min { get { return lower; } }
		public Vector3 max { get { return upper; } }

		public void Encapsulate(Vector3 point) {
			lower = Vector3.Min(lower, point);
			upper = Vector3.Max(upper, point);
		}
	}

	public struct Plane {
		public Vector3 normal;
		public float distance;

		public Plane(Vector3 inNormal, float d) {
			normal = Vector3.Normalize(inNormal);
			distance = d;
		}

		public float GetDistanceToPoint(Vector3 point) {
			return Vector3.Dot(normal, point) + distance;
		}
	}

	public static class Mathf {
		public const float PI = (float)Math.PI;

		public static float Max(float a, float b) { return Math.Max(a, b); }
		public static float Min(float a, float b) { return Math.Min(a, b); }
		public static float Sqrt(float f) { return (float)Math.Sqrt(f); }
		public static float Sin(float f) { return (float)Math.Sin(f); }
		public static float Cos(float f) { return (float)Math.Cos(f); }
		public static float Pow(float f, float p) { return (float)Math.Pow(f, p); }
		public static float Floor(float f) { return (float)Math.Floor(f); }
		public static float Ceil(float f) { return (float)Math.Ceiling(f); }
		public static float Round(float f) { return (float)Math.Round(f); }
		public static int FloorToInt(float f) { return (int)Math.Floor(f); }
		public static int CeilToInt(float f) { return (int)Math.Ceiling(f); }
		public static float Clamp01(float f) { return Math.Max(0f, Math.Min(1f, f)); }
		public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }

		/// <summary>Runs from 0 up to length and back down to 0 as t goes from 0 to 2 * length.</summary>
		public static float PingPong(float t, float length) {
			t -= Floor(t / (length * 2)) * length * 2;
			return length - Math.Abs(t - length);
		}
	}

	/// <summary>One seedable generator for the whole program, as the engine's.</summary>
	public static class Random {
		static System.Random generator = new System.Random();

		/// <summary>
		/// The stub reseeds System.Random, so a given seed gives other numbers than Unity's
		/// generator does.
		/// </summary>
		public static void InitState(int seed) {
			generator = new System.Random(seed);
		}

		public static float value { get { return (float)generator.NextDouble(); } }

		/// <summary>
		/// value never reaches 1, so max is excluded here; Unity's float Range can return max.
		/// </summary>
		public static float Range(float min, float max) {
			return min + value * (max - min);
		}

		/// <summary>The max is excluded; an empty range gives min.</summary>
		public static int Range(int min, int max) {
			return max <= min ? min : generator.Next(min, max);
		}

		public static Vector3 insideUnitSphere {
			get {
				while (true) {
					var v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
					if (v.magnitude <= 1)
						return v;
				}
			}
		}

		public static Vector3 onUnitSphere {
			get {
				while (true) {
					var v = insideUnitSphere;
					if (v.magnitude > 1e-3f)
						return Vector3.Normalize(v);
				}
			}
		}
	}
}
