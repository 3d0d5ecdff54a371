using UnityEngine;

/// <summary>
/// Easing equations of (t, begin, change, duration): they start at begin when t is 0 and reach
/// begin + change when t is duration.
/// </summary>
public static class Ease{

	public static float linear (float t, float b, float c, float d){
		return c * t / d + b;
	}
	public static float iExponential (float t, float b, float c, float d){
		return t == 0 ? b : c * Mathf.Pow (2, 10 * (t / d - 1)) + b;
	}
	public static float oExponential (float t, float b, float c, float d){
		return t == d ? b + c : c * (1 - Mathf.Pow (2, -10 * t / d)) + b;
	}
}
