using System;

namespace Flux;

/// <summary>Range arithmetic the engine uses on DRange.</summary>
public static class DRangeExtensions
{
	/// <summary>The range grown by dist at both ends (shrunk for a negative dist), like Bound2.InflatedL.</summary>
	public static DRange InflatedL(this DRange r, double dist) => new DRange(r.Min - dist, r.Max + dist);

	/// <summary>The smallest range holding both.</summary>
	public static DRange Unioned(this DRange r, DRange other)
	{
		var u = r;
		u.Union(other);
		return u;
	}

	/// <summary>Length of the common part of two ranges; 0 when they do not overlap.</summary>
	public static double OverlapDist(this DRange r, DRange other) => Math.Max(0, Math.Min(r.Max, other.Max) - Math.Max(r.Min, other.Min));

	/// <summary>The common length, negative by the gap when the ranges are apart.</summary>
	public static double MaxOverlap(this DRange r, DRange other) => Math.Min(r.Max, other.Max) - Math.Max(r.Min, other.Min);
}

/// <summary>Conversions of a coordinate system to its transform.</summary>
public static class CoordSystemExtensions
{
	/// <summary>The transform that maps the unit axes onto this coordinate system.</summary>
	public static Matrix3 ToM3(this CoordSystem cs) => Matrix3.From(cs);

	public static Matrix3 ToMatrix(this CoordSystem cs) => Matrix3.From(cs);
}
