/*
 * Converts millimetre values to the display unit (dividing by 25.4 for imperial) and back, picks
 * how many decimals to show from the unit and the value's size, and formats thicknesses, angles,
 * durations, weights and sizes as text. Wherever a unit parameter is null, PX.Env.Unit is used
 * instead.
 */
namespace Dradetor; 

using System;

using Aegis.API;

public static partial class UnitExtensions {
	public static int Decimals(this EUnit? unit, double val) {
		if ( ! unit.HasValue) unit = PX.Env.Unit;
		return ((EUnit)unit).Decimals(val);
		}

	/// <summary>
	/// Starts from 3 decimals for imperial and 2 otherwise, then adjusts by size: below 0.1 adds
	/// one, 10 up to 100 gives 2, 100 up to 1000 gives 1, 1000 and above gives 0. Zero or negative
	/// values keep the base; e.g. imperial 0.05 gives 4, metric 250 gives 1.
	/// </summary>
	public static int Decimals(this EUnit unit, double val = 0.0) {
		int rc = unit==EUnit.Imperial ? 3 : 2;
		if (val > 0.0) {
			if (val < 0.1) 
				rc++;
			else if (val >=1000.0)	
				rc = 0;
			else if (val >=100.0)	
				rc = 1;
			else if (val >= 10.0)	
				rc = 2;
			}
		return rc;
		}

	public static float ToUnit(this float a, int decimals=-1) 
		=> a.ToUnit(null, decimals);

	/// <summary>Convert (in place) value from mm to given unit</summary>
	/// <remarks>This means metric/imperial step factor plus rounding to correct number of decimals</remarks>
	public static float ToUnit(this float a, EUnit? unit, int decimals=-1) {
		if ( ! unit.HasValue) unit = PX.Env.Unit;
		if (unit == EUnit.Imperial)  
			a /= 25.4f;  
		// Decimals are picked from the already converted value, so imperial 254 mm becomes 10 in
		// and gets 2 decimals. Any negative decimals other than -1 leaves the value unrounded.
		if (decimals == -1)
			decimals = unit.Decimals(a);
		if (decimals >=0) 
			a = a.Round(decimals);
		return a;
		}

	public static float ToMM(this float a, EUnit? unit) {
		if ( ! unit.HasValue) unit = PX.Env.Unit;
		if (unit == EUnit.Imperial) 
			a *= 25.4f;
		return a;
		}

	public static double ToUnit(this double a, int decimals=-1) 
		=> a.ToUnit(null, decimals);


	public static double ToMM(this double a, EUnit? unit = null) {
		if ( ! unit.HasValue) unit = PX.Env.Unit;
		if (unit == EUnit.Imperial) 
			a *= 25.4;
		return a;
		}

	/// <summary>
	/// Shows the angle in degrees with 2 decimals unless told otherwise.
	/// </summary>
	public static string ToSAngle(this float f, int decimals=-1) {
		if (decimals==-1) decimals=2;
		return f.R2D().ToS(decimals) + "°";
		}

	public static string ToSThk( this float a, string rm = null, bool nosheet = false, int decimals = -1) {  
		string s;
		// An explicit decimals is used as given; otherwise the automatic count applies and the
		// text is left-aligned and padded to 4 characters in metric and 5 otherwise, so
		// thicknesses line up.
		if (decimals >=0) 
			s = $"{a.ToUnit(decimals)}";
		else
			s = PX.Env.Unit == EUnit.Metric ? $"{a.ToUnit(decimals),-4}" : $"{a.ToUnit(decimals),-5}";

		if ( ! rm.IsBlank())
			s = s + " `"+rm+"`"; // monospace when there is RM

		// nosheet removes any backticks added above and wraps the whole text in a single pair.
		if (nosheet) 
			s = "`" + s.Replace("`","") + "`";

		return s;
		}

	public static string ToSDuration(this double value) {
	 	if (PX.Env.ShowDurationInTimeSpan) 
	 		return TimeSpan.FromSeconds( (int)value).ToString() ?? "";
	
	 	// Above an hour, e.g. 4559.4 s is 1.2665 h, so h = 1 and m = round(0.2665 × 60) = 16,
	 	// giving "1h 16m". More than 55 minutes rolls over to the next hour, and 0 or 1 minute is
	 	// left out.
	 	if (value > 3600) {
			double h = value/3600.0;		// 75.99 = 1:15.99
			double hFrac = h - (int)h;		// 0.99
			h -= hFrac;						// trunc(h)
		
			int m = (int)(((hFrac*60.0)+0.5));
			if (m > 55) {
				h++; m=0;
				}
	 		string s = $"{h}h";
	 		if (m > 1) s += $" {m}m";
	 		return s;
	 		}
		// From 100 s up to and including an hour the same split is done in minutes and seconds;
		// e.g. 150 s gives "2m 30s".
		if (value >= 100) {
			double mn = value/60.0;
			double mnFrac = mn - (int)mn;
			mn -= mnFrac;
		
			int s = (int)(((mnFrac*60.0)+0.5));
			if (s > 55) {
				mn++; s=0;
				}
			string mns = $"{mn}m";
			if (s > 1) mns += $" {s}s";
			return mns;
			}
	 	// Below 100 s the raw value is printed with all its digits.
	 	return $"{value}s";
		}
	
	public static double ToWtUnit(this double f, int decimals=-1) {
		// Converts kilograms to pounds for imperial, then rounds to one decimal by default.
		if (PX.Env.Unit == EUnit.Imperial) f *= 2.20462; // get pounds
		if (decimals == -1) decimals=1;
		return Math.Round( f, decimals);
		}

	public static string ToUnitS( this Size2 size, int decimals = -1) 
		=> size.ToUnitS(null, decimals);

	/// <summary>
	/// Each dimension is converted and rounded separately before being joined with " x ".
	/// </summary>
	public static string ToUnitS( this Size2 size, EUnit? unit, int decimals = -1) {
		if (!unit.HasValue) unit = PX.Env.Unit;
		return StringExtensions.Fmt( "{0} x {1}", size.X.ToUnit(unit, decimals), size.Y.ToUnit(unit, decimals));
		}

	public static string ToUnitS( this Size3 size, int decimals = -1) 
		=> size.ToUnitS(null, decimals);

	public static string ToUnitS( this Size3 size, EUnit? unit, int decimals = -1) {
		if (!unit.HasValue) unit = PX.Env.Unit;
		return StringExtensions.Fmt( "{0} x {1} x {2}", size.X.ToUnit(unit, decimals), size.Y.ToUnit(unit, decimals), size.Z.ToUnit(unit, decimals));
		}

	}
