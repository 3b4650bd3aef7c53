/*
 * Small integer helpers for counting bits, range tests, clamping and wrapping, degree-to-radian
 * conversion, primality and sequence generation.
 */
namespace  Dradetor;

using System.Collections;

public static class IntExtensions {
	/// <summary>
	/// Shifts through all 32 bits and counts the set ones; e.g. 0b1011 gives 3.
	/// </summary>
	public static int BitCount( this uint mask) { 
		int cnt=0;
		for (int i=0; i<32; i++) {
			if ( (mask&1) != 0) cnt++;
			mask >>=1;
			}
		return cnt;
		}

	public static int BitCount( this ulong mask) { 
		int cnt=0;
		for (int i=0; i<64; i++) {
			if ( (mask&1) != 0) cnt++;
			mask >>=1;
			}
		return cnt;
		}
 
	public static bool Between(this int n, int min,int max) 
		=> n>=min && n<=max;

	public static int Clamp( this int n, int min, int max) 
		=> n<min ? min : n>max ? max : n;
                     
	public static double D2R( this int degrees) 
		=> degrees/57.29577951308232;

	public static IEnumerable<int> Generate( this int n ) 
		=> Enumerable.Range(0, n);

	public static IEnumerable<T> Generate<T>( this int n, Func<int,T> selector ) 
		=> Enumerable.Range(0,n).Select(selector);

	/// <summary>
	/// n &amp; (n-1) clears the lowest set bit, so the result is zero only for a single set bit;
	/// e.g. 8 &amp; 7 = 0, but 6 &amp; 5 = 4.
	/// </summary>
	public static bool IsBit(this ulong n) 
		=> n != 0 && (n & (n - 1)) == 0;

	public static bool IsBit(this long n) 
		=> n != 0 && (n & (n - 1)) == 0;

	public static bool IsOdd(this int n) 
		=> (n&1) == 1;

	public static bool IsPrime( this int n) {
		if (n<2) return false;
		if (n==2) return true;
		// Rounds the square root so that an exact root is still tested; e.g. 49 gives r = 7, and 7
		// divides it.
		int r = (int)(Math.Sqrt(n)+0.5);
		for (int i=2; i<=r; i++) {
			if (n % i == 0) return false;
			}
		return true;
		}

	public static int Sign( this int n ) 
		=> n == 0 ? 0 : (n > 0 ? 1 : -1);


	public static void Times(this int n, Action a) 
		{ for (int i=0; i<n; i++) a(); }

	/// <summary>
	/// Adds max once before the modulo so a step back from 0 stays non-negative; e.g. n=0, max=5,
	/// delta=-1 gives 4. A max of 0 returns n unchanged.
	/// </summary>
	public static int Wrap( this int n, int max, int delta) 
		=> max==0 ? n : (n+max+delta)%max;
	}
