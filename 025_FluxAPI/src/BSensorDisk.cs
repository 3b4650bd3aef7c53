/*
 * Read-only API view of an inner sensor disk, giving its name, order number and outline shape.
 */
using System.Diagnostics.CodeAnalysis;

namespace Flux.API;

public class BSensorDisk {
	internal readonly Flux.BSensorDisk Q;
	protected internal BSensorDisk(Flux.BSensorDisk q) { Q = q; }
	[return: NotNullIfNotNull(nameof(q))]
	internal static BSensorDisk Wrap(Flux.BSensorDisk q) => q is not null ? new BSensorDisk(q) : null;

	public override string ToString() => Q.ToString();
	public override int GetHashCode() => Q.GetHashCode();
	public override bool Equals(object obj) => obj is BSensorDisk p && p.Q.Equals(this.Q);

	public string Name => Q.Name;
	public string OrderNo => Q.OrderNo;
	/// <summary>
	/// The shape is read from the inner disk each time the property is accessed.
	/// </summary>
	public Pline Shape => Pline.Wrap(Q.Shape);
}
