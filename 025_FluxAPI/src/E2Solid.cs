/*
 * Typed Entity2 wrapper for a core solid entity. It adds only the typed Q2 reference, and
 * equality, hashing and text defer to the single wrapped object.
 */
using System;

namespace Flux.API;

public class E2Solid : Entity2
{
	internal readonly Flux.E2Solid Q2;

	protected internal E2Solid(Flux.E2Solid q)
		: base(q)
	{
		Q2 = q;
	}

	internal static E2Solid? Wrap(Flux.E2Solid? q)
	{
		if (q != null)
		{
			return new E2Solid(q);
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
		return obj is E2Solid e2Solid && ((object)e2Solid.Q).Equals((object)Q);
	}
}
