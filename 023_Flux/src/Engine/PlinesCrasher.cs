using System.Collections.Generic;
using System.Linq;

namespace Flux;

/// <summary>
/// Overlap test of two sets of closed outlines, each moved by its own offset: they crash when an
/// edge of one crosses an edge of the other, or when one outline lies inside the other. With
/// edgesOnly, only crossing edges count.
/// </summary>
public static class PlinesCrasher
{
	public static bool Crashing(Pline a, Vector2 shiftA, IEnumerable<Pline> others, Vector2 shiftB, bool edgesOnly = false)
		=> Crashing(new[] { a }, shiftA, others, shiftB, edgesOnly);

	public static bool Crashing(IEnumerable<Pline> plines, Vector2 shiftA, IEnumerable<Pline> others, Vector2 shiftB, bool edgesOnly = false)
	{
		var A = plines.Where(p => p != null).Select(p => p.Clone().Move(shiftA)).ToList();
		var B = others.Where(p => p != null).Select(p => p.Clone().Move(shiftB)).ToList();
		foreach (var a in A)
		{
			foreach (var b in B)
			{
				if (!a.Bound.Intersects(b.Bound))
					continue;
				foreach (var sa in a.Segs)
					foreach (var sb in b.Segs)
						if (sa.GetIntersections(sb, true) is { Length: > 0 })
							return true;
				if (edgesOnly)
					continue;
				if (b.IsClosed && b.QContains(a.P1) || a.IsClosed && a.QContains(b.P1))
					return true;
			}
		}
		return false;
	}
}
