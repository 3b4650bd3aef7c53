/*
 * Base wrapper for 2D drawing entities, forwarding bound, drawing, layer, ID and hit tests to the
 * wrapped core entity. Wrap picks the matching typed subclass, so callers receive the most
 * specific wrapper available.
 */
using System;
using Flux;
using Flux.Dwg;
using Flux.NC;

namespace Flux.API;

public class Entity2
{
	internal readonly Flux.Entity2 Q;

	protected internal Entity2(Flux.Entity2 q)
	{
		Q = q;
	}

	/// <summary>
	/// Returns null for null; otherwise the first matching type test wins, and a core type with no
	/// branch here throws an Exception naming that type's full name.
	/// </summary>
	internal static Entity2? Wrap(Flux.Entity2? q)
	{
		if (q == null)
		{
			return null;
		}
		if (q is Flux.E2Bendline q2)
		{
			return E2Bendline.Wrap(q2);
		}
		if (q is Flux.E2Insert q3)
		{
			return E2Insert.Wrap(q3);
		}
		if (q is Flux.E2Point q4)
		{
			return E2Point.Wrap(q4);
		}
		if (q is Flux.E2Pline q5)
		{
			return E2Pline.Wrap(q5);
		}
		if (q is Flux.E2Profile q6)
		{
			return E2Profile.Wrap(q6);
		}
		if (q is Flux.E2Solid q7)
		{
			return E2Solid.Wrap(q7);
		}
		if (q is Flux.E2Spline q8)
		{
			return E2Spline.Wrap(q8);
		}
		if (q is Flux.E2Dimension q9)
		{
			return E2Dimension.Wrap(q9);
		}
		if (q is Flux.E2Text q10)
		{
			return E2Text.Wrap(q10);
		}
		throw new Exception("Unmapped type " + q.GetType().FullName);
	}

	public override string ToString()
	{
		return ((object)Q).ToString();
	}

	public override int GetHashCode()
	{
		return ((object)Q).GetHashCode();
	}

	public override bool Equals(object? obj)
	{
		return obj is Entity2 entity && ((object)entity.Q).Equals((object)Q);
	}

	public Bound2 Bound => new Bound2(Q.Bound);

	public Drawing2 Dwg => Drawing2.Wrap(Q.Dwg);

	public Layer2? Layer
	{
		get
		{
			return Layer2.Wrap(Q.Layer);
		}
		set
		{
			// Assigning null clears the entity's layer.
			Q.Layer = value?.Q;
		}
	}

	public int UID => Q.UID;

	/// <summary>
	/// Both Crossing and DistTo unwrap their argument to its core value before the call.
	/// </summary>
	public bool Crossing(Bound2 rect)
	{
		return Q.Crossing(rect.Q);
	}

	public double DistTo(Point2 pt)
	{
		return Q.DistTo(pt.Q);
	}
}
