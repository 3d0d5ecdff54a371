using UnityEngine;

/// <summary>
/// Colour helpers on the HSV value, the largest of r, g and b.
/// </summary>
public static class HSV {

	/// <summary>
	/// Moves the value by a random amount within ±amount, clamped to 0..1; the alpha is kept.
	/// </summary>
	public static Color MutateV(Color color, float amount) {
		float v = Mathf.Max (color.r, Mathf.Max (color.g, color.b));
		return color.setv (Mathf.Clamp01 (v + Random.Range (-amount, amount)));
	}

	public static Color seta(this Color color, float alpha) {
		color.a = alpha;
		return color;
	}

	/// <summary>
	/// Scales r, g and b so that the value becomes v, keeping hue and saturation; black becomes grey.
	/// </summary>
	public static Color setv(this Color color, float v) {
		float old = Mathf.Max (color.r, Mathf.Max (color.g, color.b));
		if (old <= 0)
			return new Color (v, v, v, color.a);
		return new Color (color.r * v / old, color.g * v / old, color.b * v / old, color.a);
	}
}
