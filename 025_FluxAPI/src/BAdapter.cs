/*
 * Exposes an inner adapter tool read-only through the API, forwarding each member to the wrapped
 * object and adding checks of whether it can hold a wrapped die or punch.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Flux.API;

public class BAdapter : BTool {
	internal readonly Flux.BAdapter Q2;
	protected internal BAdapter(Flux.BAdapter q) : base(q) { Q2 = q; }
	[return: NotNullIfNotNull(nameof(q))]
	internal static BAdapter Wrap(Flux.BAdapter q) => q is not null ? new BAdapter(q) : null;

	public override string ToString() => Q2.ToString();
	public override int GetHashCode() => Q2.GetHashCode();
	/// <summary>
	/// Equality follows the wrapped object, so two separate wrapper instances around one adapter
	/// compare equal.
	/// </summary>
	public override bool Equals(object obj) => obj is BAdapter p && p.Q.Equals(this.Q);

	public bool IsUpperAdapter => Q2.IsUpperAdapter;
	public float YShift => Q2.YShift;

	/// <summary>
	/// A null die or punch reaches the inner check as null.
	/// </summary>
	public bool CanHold(BDie die) => Q2.CanHold(die?.Q2);
	public bool CanHold(BPunch punch) => Q2.CanHold(punch?.Q2);
}
