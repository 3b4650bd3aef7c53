/*
 * Internal wrapper that lets API code read and set the bend choice of an inner routing object.
 */
using System.Diagnostics.CodeAnalysis;

namespace Flux.API;

internal class BRouting {
	internal readonly Flux.BRouting Q;
	protected internal BRouting(Flux.BRouting q) { Q = q; }
	[return: NotNullIfNotNull(nameof(q))]
	internal static BRouting Wrap(Flux.BRouting q) => q is not null ? new BRouting(q) : null;

	public override string ToString() => Q.ToString();
	public override int GetHashCode() => Q.GetHashCode();
	public override bool Equals(object obj) => obj is BRouting p && p.Q.Equals(this.Q);

	/// <summary>
	/// Both directions cast by numeric value, so the two EBend enums must keep matching member
	/// values.
	/// </summary>
	public EBend Bend { get => (Flux.API.EBend)Q.Bend; set => Q.Bend = (Flux.BRouting.EBend)value; }
}
