// Plain stand-in for the Unity engine's colour types: only the members that src/, example/ and
// tests/ call, written from their callers. Not the engine.
namespace UnityEngine {
	public struct Color {
		public float r, g, b, a;

		public Color(float r, float g, float b, float a = 1) {
			this.r = r;
			this.g = g;
			this.b = b;
			this.a = a;
		}

		public static Color red { get { return new Color(1, 0, 0); } }
		public static Color cyan { get { return new Color(0, 1, 1); } }
		public static Color white { get { return new Color(1, 1, 1); } }

		public static Color operator +(Color x, Color y) { return new Color(x.r + y.r, x.g + y.g, x.b + y.b, x.a + y.a); }
		public static Color operator *(Color c, float d) { return new Color(c.r * d, c.g * d, c.b * d, c.a * d); }
		public static Color operator *(float d, Color c) { return c * d; }
		public static Color operator /(Color c, float d) { return new Color(c.r / d, c.g / d, c.b / d, c.a / d); }

		public static implicit operator Color32(Color c) {
			return new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
		}

		static byte ToByte(float f) {
			return (byte)Mathf.Round(Mathf.Clamp01(f) * 255);
		}
	}

	public struct Color32 {
		public byte r, g, b, a;

		public Color32(byte r, byte g, byte b, byte a) {
			this.r = r;
			this.g = g;
			this.b = b;
			this.a = a;
		}

		public static implicit operator Color(Color32 c) {
			return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
		}
	}

	public struct GradientColorKey {
		public Color color;
		public float time;

		public GradientColorKey(Color color, float time) {
			this.color = color;
			this.time = time;
		}
	}

	/// <summary>Colours blended linearly between keys sorted by time; white without keys.</summary>
	public class Gradient {
		public GradientColorKey[] colorKeys = new GradientColorKey[0];

		/// <summary>
		/// Unity takes a gradient's alpha from separate alpha keys; this stub has none and blends
		/// the alpha of the colour keys instead.
		/// </summary>
		public Color Evaluate(float time) {
			if (colorKeys.Length == 0)
				return Color.white;
			var previous = colorKeys[0];
			foreach (var key in colorKeys) {
				if (time <= key.time) {
					float t = key.time > previous.time ? (time - previous.time) / (key.time - previous.time) : 1;
					return previous.color * (1 - t) + key.color * t;
				}
				previous = key;
			}
			return previous.color;
		}
	}
}
