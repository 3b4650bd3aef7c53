/*
 * API view of a table head configuration with Y and Z strokes, a bound and a lift count. It can
 * wrap an existing inner configuration or be built from new values.
 */
using System.Diagnostics.CodeAnalysis;

namespace Flux.API;

/// <summary>Settings for individual table head configuration</summary>
public class SSTableConfig {
	internal readonly Flux.BendMachine.SSTableConfig Q;
	protected internal SSTableConfig(Flux.BendMachine.SSTableConfig q) { Q = q; }
	[return: NotNullIfNotNull(nameof(q))]
	internal static SSTableConfig Wrap(Flux.BendMachine.SSTableConfig q) => q is not null ? new SSTableConfig(q) : null;

	public override string ToString() => Q.ToString();
	public override int GetHashCode() => Q.GetHashCode();
	public override bool Equals(object obj) => obj is SSTableConfig p && p.Q.Equals(this.Q);
	/// <summary>
	/// Each argument is unwrapped to its inner value and passed in the order the inner constructor
	/// takes them.
	/// </summary>
	public SSTableConfig(DRange dy, DRange dz, Bound2 b, int liftNCCount) => Q = new(dy.Q, dz.Q, b.Q, liftNCCount);

	public int LiftNCCount => Q.LiftNCCount;
	public Bound2 TBound => new(Q.TBound);
	public DRange YStroke => new(Q.YStroke);
	public DRange ZStroke => new(Q.ZStroke);
	/// <summary>
	/// Reads the inner Y stroke directly, and a stroke of zero length gives false.
	/// </summary>
	public bool CanMoveinY => Q.YStroke.Length > 0;
}
