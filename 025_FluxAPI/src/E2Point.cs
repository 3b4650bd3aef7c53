/*
 * Wraps a core point entity as an Entity2. Q2 keeps the typed reference that Pt reads, and
 * equality goes through the base's Q, which refers to the same object.
 */
using System;

namespace Flux.API;

public class E2Point : Entity2
{
	internal readonly Flux.E2Point Q2;

	protected internal E2Point(Flux.E2Point q)
		: base(q)
	{
		Q2 = q;
	}

	internal static E2Point? Wrap(Flux.E2Point? q)
	{
		if (q != null)
		{
			return new E2Point(q);
		}
		return null;
	}

	public override string ToString()
	{
		return ((object)Q2).ToString();
	}

	public override int GetHashCode()
	{
		return ((object)Q2).GetHashCode();
	}

	public override bool Equals(object? obj)
	{
		return obj is E2Point e2Point && ((object)e2Point.Q).Equals((object)Q);
	}

	public Point2 Pt => new Point2(Q2.Pt);
}
