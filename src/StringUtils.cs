/*
 * Formats numbers as text, prices dropping decimals when whole.
 */
using UnityEngine;

class StringUtils {
	public static string Decimals2 (float number){
		return string.Format("{0:0.00}", number);
	}
	public static string Price(double number){
		return string.Format(System.Math.Round(number) == number ? "{0:0}" : "{0:0.00}", number);
	}
}
