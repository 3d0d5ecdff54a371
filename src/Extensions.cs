/*
 * Holds Unity helpers: random picks, filling and shuffling for lists, small float math, and a
 * serializable RandomRange that maps a 0–1 random input into min..max by a chosen distribution.
 * Generate takes that input from a fresh draw, a per-object value or one shared value, then passes
 * it to Evaluate. The per-object and shared values are static and read as 0 until the
 * Generate...Number methods produce them.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using System;
using Random = UnityEngine.Random;
public static class ListExtension{

	/// <summary>
	/// Unity's integer Random.Range excludes its upper bound, so the list must not be empty.
	/// </summary>
	public static T GetRandom<T> (this List<T> list) {
		return list [Random.Range (0, list.Count)];
	}
	public static int GetRandomIndex<T>(this List<T> list){
		return Random.Range (0, list.Count);
	}
	public static List<int> Fill(this List<int> list, int to){
		for (int i = 0; i < to; i++)
			list.Add (i);
		return list;
	}
	public static void Shuffle<T>(this List<T> list){
		int now;
		T value;
		// Fisher–Yates shuffle: walks from the end, swapping each slot with a random slot at or
		// before it.
		for(int last = list.Count-1;last >=0; last--){
			now = Random.Range (0, last + 1);
			value = list [now];
			list [now] = list [last];
			list [last] = value;
		}
	}
}
public static class Mathg{

	/// <summary>
	/// Maps a point of the square from -1 to 1 onto the unit disc; xt keeps the old x because x is
	/// overwritten first. For example, (1,1) becomes about (0.707,0.707).
	/// </summary>
	public static void Circular (ref float x, ref float y){
		var xt = x;
		x = x * Mathf.Sqrt (1 - 0.5f * y * y);
		y = y * Mathf.Sqrt (1 - 0.5f * xt * xt);
	}
	public static Vector3 CircularDirection(float x, float y){
		Circular (ref x, ref y);
		return new Vector3 (x, y);
	}

	public static void Swap (ref float v1, ref float v2){
		var middle = v2;
		v2 = v1;
		v1 = middle;
	}

	/// <summary>
	/// For example, 5 between 0 and 10 gives 0.5; equal min and max divide by zero.
	/// </summary>
	public static float Normalize(this float value, float min, float max){
		return (value - min) / (max - min);
	}
}

[Serializable]
public class RandomRange{
	public float min,max,center;
	
	public Distribution distribution;
	public enum Distribution{REGULAR, LINEAR, EASED, PING_PONG, SIN, MIN_MAX, MIN_CENTER_MAX, MIN_MAX_SEQUENCED, MIN_CENTER_MAX_SEQUENCED }
	
	public RandomSource source;
	public enum RandomSource{GENERATE, PERSONAL, PUBLIC}
	
	/// <summary>
	/// Static, so these values are shared by every RandomRange and keyed by the caller object.
	/// </summary>
	static Dictionary<object, float> personalRandom = new Dictionary<object, float> ();
	static float publicRandom = 0f;
	
	static float R{get{return Random.Range(0f,1f);}}
	
	public static float GetPersonalRandomNumber(object you){
		if(personalRandom.ContainsKey(you))
			return personalRandom[you];
		return 0f;
	}
	public static void GeneratePersonalRandomNumber(object you){
		float current = R;
		if(!personalRandom.ContainsKey(you))
			personalRandom.Add(you, current);
		else
			personalRandom[you] = current;
	}
	
	public static float GetPublicRandomNumber(){
		return publicRandom;
	}
	public static void GeneratePublicRandomNumber(){
		publicRandom = R;
	}
	
	public int length = 1;
	
	public RandomRange () {
				
	}

	public float Rand {
		get;
		private set;
	}

	/// <summary>
	/// Stores the chosen input in Rand; an object with no stored value yields 0.
	/// </summary>
	private float DetermineRandom(object personal){
		switch(source){
			case RandomSource.GENERATE:
				Rand = R;
				break;
			case RandomSource.PERSONAL:
				if(personal == null){
					Rand = 0;
					Debug.LogWarning("Using personal source, but no reference is set");
				}else
					Rand = GetPersonalRandomNumber(personal);
				break;
			
			case RandomSource.PUBLIC:
				Rand = GetPublicRandomNumber();
				break;
		}
		return Rand;
	}

	public float Value {
		get;
		private set;
	}

	public float Middle{
		get { return (max + min) / 2f;}
	}

	public float Generate(object you){
		return Generate (you, 0);
	}
	
	public float Generate(object you, int sequence){
		
		return Evaluate (DetermineRandom (you), sequence);
	}
	
	public float Evaluate(float random){
		return Evaluate (random, 0);
	}
	

	/// <summary>
	/// A reversed range is swapped and the input mirrored: min 10, max 0 and random 0.2 become 0,
	/// 10 and 0.8, giving a regular result of 8, as lerping from 10 to 0 would. center is never
	/// swapped.
	/// </summary>
	public float Evaluate(float random, int sequence){
		float newMin = min;
		float newMax = max;
		
		if(newMin > newMax){
			Mathg.Swap(ref newMin, ref newMax);
			random = 1 - random;
		}
		
		switch(distribution){
			case Distribution.LINEAR:
				
				// center is reached at random 0.5, each half of the input covering one side.
				if(random < 0.5f)
					Value = Ease.linear(random, newMin, center - newMin, 0.5f);
				else
					Value = Ease.linear(random - 0.5f, center, newMax - center, 0.5f);
				break;
			case Distribution.EASED:
				if(random < 0.5f)
					Value = Ease.oExponential(random, newMin, center - newMin, 0.5f);
				else
					Value = Ease.iExponential(random - 0.5f, center, newMax - center, 0.5f);
				break;
			case Distribution.PING_PONG:
				// Sequence cases ignore random: with length 4, sequence 6 gives PingPong 2, half
				// way between the bounds.
				Value = newMin + Mathf.PingPong(sequence, length) / length * (newMax - newMin);
				break;
			case Distribution.SIN:
				// One sine cycle per length steps, remapped to 0..1; sequence 1 of length 4 gives
				// newMax.
				float sin = Mathf.Sin(sequence * (1f / length) * 2 * Mathf.PI);
				sin = 0.5f * sin + 0.5f;
				Value = newMin + sin * (newMax - newMin);
				break;
			case Distribution.MIN_MAX_SEQUENCED:
				if(sequence % 2 == 0)
					Value = newMin;
				else
					Value = newMax;
				break;
			case Distribution.MIN_CENTER_MAX_SEQUENCED:
				if(sequence % 3 == 0)
					Value = newMin;
				else if(sequence % 3 == 1)
					Value = center;
				else
					Value = newMax;
				break;
			case Distribution.MIN_MAX:
				if(random < 0.5f)
					Value = newMin;
				else
					Value = newMax;
				break;
			case Distribution.MIN_CENTER_MAX:
				if(random < 0.33f)
					Value = newMin;
				else if(random < 0.66f)
					Value = center;
				else
					Value = newMax;
				break;
			default:
				Value = Mathf.Lerp(newMin, newMax, random);
				break;
		}
		return Value;
	}
	
	
}
public static class ScrollWheel{
	public static float Change{ get{ return Input.GetAxis ("Mouse ScrollWheel");} }
}
