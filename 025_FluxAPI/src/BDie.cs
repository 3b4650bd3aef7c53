/*
 * Presents an inner die tool through the API as read-only properties. Each value is read from the
 * wrapped die on every access, so it tracks the inner object live rather than being stored here.
 */
using System.Diagnostics.CodeAnalysis;

namespace Flux.API;

public class BDie : BTool {
	internal readonly Flux.BDie Q2;
	protected internal BDie(Flux.BDie q) : base(q) { Q2 = q; }
	[return: NotNullIfNotNull(nameof(q))]
	internal static BDie Wrap(Flux.BDie q) => q is not null ? new BDie(q) : null;

	public override string ToString() => Q2.ToString();
	public override int GetHashCode() => Q2.GetHashCode();
	public override bool Equals(object obj) => obj is BDie p && p.Q.Equals(this.Q);

	[Rep(EGTag.BendAngle)] public float Angle => Q2.Angle;
	public string CustomHolder => Q2.CustomHolder;
	public float HemBlockMountPos => Q2.HemBlockMountPos;
	[Rep(EGTag.BendTooling_Radius)] public float Radius => Q2.Radius;
	public float TBSAngle => Q2.TBSAngle;
	[Rep(EGTag.BendTooling_VWidth)] public float VWidth => Q2.VWidth;
	/// <summary>
	/// The cast maps by numeric value, so the members of EVWidthType must keep the same order and
	/// values as the inner enum.
	/// </summary>
	public EVWidthType VWidthType => (Flux.API.BDie.EVWidthType)Q2.VWidthType;
	public float YShift => Q2.YShift;

	public double VWidthBase => Q2.VWidthBase;
	public double VWidthSharp => Q2.VWidthSharp;
	public double VWidthTangent => Q2.VWidthTangent;

	public enum EVWidthType { Sharp, Tangent, Base, CDW }
}
