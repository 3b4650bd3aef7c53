/*
 * 2D text entity that wraps a Flux.E2Text and exposes its height, anchor point, string and
 * polylines.
 */
using Flux;
using System.Collections.Generic;
using System.Linq;

namespace Flux.API;

public class E2Text : Entity2
{
	internal readonly Flux.E2Text Q2;

	public double Height => Q2.Height;

	/// <summary>
	/// Lazy sequence: each enumeration reads the engine polylines again and wraps them anew.
	/// </summary>
	public IEnumerable<Pline> Plines => Q2.Plines.Select(Pline.Wrap);

	public Point2 Pt => new Point2(Q2.Pt);

	public string Text => Q2.Text;

	/// <summary>
	/// The base class stores the new engine object as Q, and Q2 recovers it with its concrete type.
	/// The final engine argument is always false here.
	/// </summary>
	public E2Text(string text, Point2 pt, double height, string font, double angle)
		: base(new Flux.E2Text(text, pt.Q, height, font, angle, false))
	{
		Q2 = (Flux.E2Text)(object)base.Q;
	}

	protected internal E2Text(Flux.E2Text q)
		: base(q)
	{
		Q2 = q;
	}

	internal static E2Text Wrap(Flux.E2Text q)
	{
		if (q != null)
		{
			return new E2Text(q);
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

	public override bool Equals(object obj)
	{
		return obj is E2Text e2Text && ((object)e2Text.Q).Equals((object)Q);
	}
}
