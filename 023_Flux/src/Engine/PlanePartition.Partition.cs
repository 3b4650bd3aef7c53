using System;
using System.Collections.Generic;

namespace Flux {
	public partial class PlanePartition {
		private partial class Partition {
			/// <summary>
			/// Splits on first use into four quadrants; quadrants no larger than the minimum cell
			/// size are leaves. The item goes into every quadrant it touches.
			/// </summary>
			public override bool AddItem(int itemID, Func<Bound2, bool> fnIntersects) {
				if (!fnIntersects(Bound))
					return false;
				if (mChildren == null) {
					mChildren = new List<IPartition>(4);
					double xm = (Bound.XMin + Bound.XMax) / 2, ym = (Bound.YMin + Bound.YMax) / 2;
					var quads = new[] {
						new Bound2(Bound.XMin, Bound.YMin, xm, ym), new Bound2(xm, Bound.YMin, Bound.XMax, ym),
						new Bound2(Bound.XMin, ym, xm, Bound.YMax), new Bound2(xm, ym, Bound.XMax, Bound.YMax),
					};
					bool leaf = Math.Max(Bound.Width, Bound.Height) / 2 <= mMinCellSize;
					foreach (var q in quads)
						mChildren.Add(leaf ? new TerminalCell(q) : new Partition(q, mMinCellSize));
				}
				bool added = false;
				foreach (var c in mChildren)
					added |= c.AddItem(itemID, fnIntersects);
				return added;
			}
		}
	}
}
