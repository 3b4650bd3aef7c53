/*
 * API view of a back-gauge definition. It exposes the stroke bounds, the GapToNext value and the
 * surfaces, each read from the inner definition.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Flux.API;

/// <summary>Defines the back gauge's tooling</summary>
public class BackGaugeDef {
	internal readonly Flux.BackGaugeDef Q;
	protected internal BackGaugeDef(Flux.BackGaugeDef q) { Q = q; }
	[return: NotNullIfNotNull(nameof(q))]
	internal static BackGaugeDef Wrap(Flux.BackGaugeDef q) => q is not null ? new BackGaugeDef(q) : null;

	public override string ToString() => Q.ToString();
	public override int GetHashCode() => Q.GetHashCode();
	public override bool Equals(object obj) => obj is BackGaugeDef p && p.Q.Equals(this.Q);
	/// <summary>
	/// Creates a new inner definition with its default constructor.
	/// </summary>
	public BackGaugeDef() => Q = new();

	public double GapToNext => Q.GapToNext;
	public Bound3 Stroke => new(Q.Stroke);
	/// <summary>
	/// Each surface goes through BGSurfDef.Wrap, so an inner surface of an unmapped type throws
	/// here.
	/// </summary>
	public BGSurfDef[] Surfaces => Q.Surfaces.Select(BGSurfDef.Wrap).ToArray();
}
