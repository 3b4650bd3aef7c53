/*
 * Read-write API view of an inner bend-technology object covering bend lie, ram position and the
 * part simulation transform. Each property passes through to the inner object.
 */
using System.Diagnostics.CodeAnalysis;

namespace Flux.API;

public class BendTechVM {
	internal readonly Flux.BendTechVM Q;
	protected internal BendTechVM(Flux.BendTechVM q) { Q = q; }
	[return: NotNullIfNotNull(nameof(q))]
	internal static BendTechVM Wrap(Flux.BendTechVM q) => q is not null ? new BendTechVM(q) : null;

	public override string ToString() => Q.ToString();
	public override int GetHashCode() => Q.GetHashCode();
	public override bool Equals(object obj) => obj is BendTechVM p && p.Q.Equals(this.Q);

	public double BendLie { get => Q.BendLie; set => Q.BendLie = value; }
	/// <summary>
	/// Reads wrap the inner matrix, and assigning null passes null to the inner property.
	/// </summary>
	public Matrix3 PartSimXfm { get => Matrix3.Wrap(Q.PartSimXfm); set => Q.PartSimXfm = value?.Q; }
	public double RamPosition { get => Q.RamPosition; set => Q.RamPosition = value; }
}
