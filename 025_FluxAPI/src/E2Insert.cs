/*
 * Wraps a core insert entity as an Entity2. Q2 holds the same object as the base's Q, so Equals
 * compares through Q while hashing and text use Q2.
 */
using System;
using Flux.NC;

namespace Flux.API;

public class E2Insert : Entity2
{
	internal readonly Flux.E2Insert Q2;

	protected internal E2Insert(Flux.E2Insert q)
		: base(q)
	{
		Q2 = q;
	}

	internal static E2Insert? Wrap(Flux.E2Insert? q)
	{
		if (q != null)
		{
			return new E2Insert(q);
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
		return obj is E2Insert e2Insert && ((object)e2Insert.Q).Equals((object)Q);
	}
}
