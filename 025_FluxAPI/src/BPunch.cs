/*
 * Presents an inner punch tool through the API, reading each property from the wrapped punch on
 * every access.
 */
using System.Diagnostics.CodeAnalysis;

namespace Flux.API;

public class BPunch : BTool {
	internal readonly Flux.BPunch Q2;
	protected internal BPunch(Flux.BPunch q) : base(q) { Q2 = q; }
	[return: NotNullIfNotNull(nameof(q))]
	internal static BPunch Wrap(Flux.BPunch q) => q is not null ? new BPunch(q) : null;

	public override string ToString() => Q2.ToString();
	public override int GetHashCode() => Q2.GetHashCode();
	/// <summary>
	/// Equal whenever both wrappers hold equal inner objects, whichever wrapper instances are
	/// compared.
	/// </summary>
	public override bool Equals(object obj) => obj is BPunch p && p.Q.Equals(Q);

	[Rep(EGTag.BendAngle)] public float Angle => Q2.Angle;
	[Rep(EGTag.BendTooling_Radius)] public float Radius => Q2.Radius;
	public float VWidth => Q2.VWidth;
	public float YShift => Q2.YShift;
}
