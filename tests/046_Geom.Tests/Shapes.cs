using System.Collections.Generic;
using System.Linq;

namespace Geom.Tests
{
	static class Shapes
	{
		public static Pline Rect(double x, double y, double w, double h)
		{
			var p = new Pline();
			p.AddLine(x, y);
			p.AddLine(x + w, y);
			p.AddLine(x + w, y + h);
			p.AddLine(x, y + h);
			p.Open = false;
			return p;
		}

		public static PlineSet Set(params Pline[] plines)
		{
			var set = new PlineSet();
			foreach (var p in plines)
				set.AddPline(p);
			return set;
		}

		// The points a path runs through, rounded, as "x,y".
		public static string[] Points(IPline p)
		{
			var pts = new List<string>();
			for (int i = 0; i < p.Count; i++)
			{
				var s = p.GetSeg(i);
				if (i == 0)
					pts.Add($"{s.X1:0.###},{s.Y1:0.###}");
				pts.Add($"{s.X2:0.###},{s.Y2:0.###}");
			}
			return pts.ToArray();
		}

		public static IEnumerable<IPline> All(IPlineSet set) => Enumerable.Range(0, set.Count).Select(set.GetPline);
	}
}
