/*
 * Back-gauge surface exposing two centres, two radii, two pairs of start and end angles and the
 * distance between the centres. Cen1 is three-dimensional while Cen2 is two-dimensional.
 */
using System.Diagnostics.CodeAnalysis;

namespace Flux.API;

public class FingerBGSurfDef : BGSurfDef {
	internal readonly Flux.FingerBGSurfDef Q2;
	protected internal FingerBGSurfDef(Flux.FingerBGSurfDef q) : base(q) { Q2 = q; }
	[return: NotNullIfNotNull(nameof(q))]
	internal static FingerBGSurfDef Wrap(Flux.FingerBGSurfDef q) => q is not null ? new FingerBGSurfDef(q) : null;

	public override string ToString() => Q2.ToString();
	public override int GetHashCode() => Q2.GetHashCode();
	/// <summary>
	/// Equality goes through the base-class field Q, which holds the same object as Q2.
	/// </summary>
	public override bool Equals(object obj) => obj is FingerBGSurfDef p && p.Q.Equals(this.Q);

	public Point3 Cen1 => new(Q2.Cen1);
	public Point2 Cen2 => new(Q2.Cen2);
	public double EAng1 => Q2.EAng1;
	public double EAng2 => Q2.EAng2;
	public double Rad1 => Q2.Rad1;
	public double Rad2 => Q2.Rad2;
	public double SAng1 => Q2.SAng1;
	public double SAng2 => Q2.SAng2;
	public double CenToCenDist => Q2.CenToCenDist;
}
