/*
 * Wraps a core profile entity as an Entity2 with no members of its own. Q2 and the base's Q refer
 * to one object, so equality, hashing and text follow it.
 */
using System;

namespace Flux.API;

public class E2Profile : Entity2
{
	internal readonly Flux.E2Profile Q2;

	protected internal E2Profile(Flux.E2Profile q)
		: base(q)
	{
		Q2 = q;
	}

	internal static E2Profile? Wrap(Flux.E2Profile? q)
	{
		if (q != null)
		{
			return new E2Profile(q);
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
		return obj is E2Profile e2Profile && ((object)e2Profile.Q).Equals((object)Q);
	}
}
