/*
 * String and numeric comparison helpers: ordinal case-insensitive equality, and two
 * tolerance-based double comparisons.
 */
using System;

internal static class Extensions
{
	const double Epsilon = 1e-6;
	/// <summary>
	/// Looser tolerance for thickness: 1.0 and 1.0005 pass EqThk but fail Eq.
	/// </summary>
	const double Delta = 1e-3;

	public static bool EqualIC(this string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
	public static bool Eq (this double a, double b) => Math.Abs(a - b) < Epsilon;
    public static bool EqThk (this double a, double b) => Math.Abs (a - b) < Delta;
    /// <summary>
    /// Whitespace-only text is not blank here.
    /// </summary>
    public static bool IsBlank(this string? s) => string.IsNullOrEmpty(s);
}
