/*
 * Wraps inner back-gauge surface definitions for the API. BGSurfDef.Wrap picks the subclass
 * wrapper that matches the inner object's runtime type, so it returns a FlatBGSurfDef or a
 * FingerBGSurfDef and throws for any other inner type. Each subclass keeps the same inner object
 * both in Q and in its typed Q2, so hashing by Q2 and equality by Q agree.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Flux.API;

public class BGSurfDef {
	internal readonly Flux.BGSurfDef Q;
	protected internal BGSurfDef(Flux.BGSurfDef q) { Q = q; }
	[return: NotNullIfNotNull(nameof(q))]
	internal static BGSurfDef Wrap(Flux.BGSurfDef q) => q switch {
		null => null,
		Flux.FlatBGSurfDef qq => FlatBGSurfDef.Wrap(qq),
		Flux.FingerBGSurfDef qq => FingerBGSurfDef.Wrap(qq),
		_ => throw new Exception($"Unmapped type {q.GetType().FullName}")
	};
	public override string ToString() => Q.ToString();
	public override int GetHashCode() => Q.GetHashCode();
	public override bool Equals(object obj) => obj is BGSurfDef p && p.Q.Equals(this.Q);

	public double DZ => Q.DZ;
	public int NCIndex => Q.NCIndex;
	public bool Support => Q.Support;
	public int UIIndex => Q.UIIndex;
	public double SwingPullback => Q.SwingPullback;

	/// <summary>
	/// Compares through the inner objects, and a null argument is passed on as null.
	/// </summary>
	public bool Same(BGSurfDef a) => Q.Same(a?.Q);
}

public class FlatBGSurfDef : BGSurfDef {
	internal readonly Flux.FlatBGSurfDef Q2;
	protected internal FlatBGSurfDef(Flux.FlatBGSurfDef q) : base(q) { Q2 = q; }
	[return: NotNullIfNotNull(nameof(q))]
	internal static FlatBGSurfDef Wrap(Flux.FlatBGSurfDef q) => q is not null ? new FlatBGSurfDef(q) : null;

	public override string ToString() => Q2.ToString();
	public override int GetHashCode() => Q2.GetHashCode();
	public override bool Equals(object obj) => obj is FlatBGSurfDef p && p.Q.Equals(this.Q);

	/// <summary>
	/// Builds a new Point3 from the inner centre on every read.
	/// </summary>
	public Point3 Cen => new(Q2.Cen);
	public double DX => Q2.DX;
}
