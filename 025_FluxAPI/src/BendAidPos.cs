/*
 * Read-write API view of an inner bend-aid position. Each setter writes straight through, so a
 * change applies at once to the shared inner object and to every other wrapper of it.
 */
using System.Diagnostics.CodeAnalysis;

namespace Flux.API;

public class BendAidPos {
	internal readonly Flux.BendAidPos Q;
	protected internal BendAidPos(Flux.BendAidPos q) { Q = q; }
	[return: NotNullIfNotNull(nameof(q))]
	internal static BendAidPos Wrap(Flux.BendAidPos q) => q is not null ? new BendAidPos(q) : null;

	public override string ToString() => Q.ToString();
	public override int GetHashCode() => Q.GetHashCode();
	public override bool Equals(object obj) => obj is BendAidPos p && p.Q.Equals(this.Q);

	public bool Enabled { get => Q.Enabled; set => Q.Enabled = value; }
	public float X { get => Q.X; set => Q.X = value; }
	public float Z { get => Q.Z; set => Q.Z = value; }
}
