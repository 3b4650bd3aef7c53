/*
 * Wraps a SheetSliceAdapter.SliceLine in Q and exposes its geometry as Point2 and Pline wrappers.
 * Its tooling is exposed as SliceCut wrappers, built anew on each enumeration.
 */
using System.Collections.Generic;
using System.Linq;

namespace Flux.API {
	public class SliceLine {
		private SheetSliceAdapter.SliceLine Q;

		public double Angle => Q.Angle;

		public Point2 End => new Point2(Q.End);

		public bool FinalCut => Q.IsFinalCut;

		public Point2 Pt {
			get {
				return new Point2(Q.Pt);
			}
			set {
				Q.Pt = value.Q;
			}
		}

		public IEnumerable<Pline> Segements => Q.Segments.Select((Flux.Pline a) => new Pline(a));

		public Point2 Start => new Point2(Q.Start);

		public IEnumerable<SliceCut> Tooling => Q.SegmentTooling.Select((Flux.SliceCut a) => new SliceCut(a));

		internal SliceLine(SheetSliceAdapter.SliceLine q) {
			Q = q;
		}

		internal static SliceLine Wrap(SheetSliceAdapter.SliceLine q) {
			return new SliceLine(q);
		}

		/// <summary>
		/// Only sets the Supressed flag on Q; the line object is not removed here.
		/// </summary>
		public void Delete() {
			Q.Supressed = true;
		}

		public void FlipDirection() {
			Q.FlipDirection();
		}
	}
}
