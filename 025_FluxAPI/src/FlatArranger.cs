/*
 * Wraps a Flux.FlatArranger in Fa and exposes its placements as LayInsert wrappers. The queries
 * are lazy, so new wrappers are created on every enumeration.
 */
using System.Collections.Generic;
using System.Linq;

namespace Flux.API {
	public class FlatArranger : IStepCollection {
		internal readonly Flux.FlatArranger Fa;

		public IEnumerable<LayInsert> Inserts => Fa.Children.Select((Flux.FlatArranger.Placement a) => new LayInsert(a));

		[Rep((EGTag)931)]
		public double PartArea => Fa.PartArea;

		[Rep(6193)]
		public int PartCount => Fa.PartCount;

		protected internal FlatArranger(Flux.FlatArranger q)
			: base(q) {
			Fa = q;
		}

		/// <summary>
		/// Returns a Layout wrapper when the object is a Flux.Layout, so callers get the more
		/// specific type.
		/// </summary>
		internal static FlatArranger Wrap(Flux.FlatArranger fa) {
			if (fa is Flux.Layout q) {
				return Layout.Wrap(q);
			}
			return new FlatArranger(fa);
		}

		public override string ToString() {
			return Fa.ToString();
		}

		public override int GetHashCode() {
			return Fa.GetHashCode();
		}

		public override bool Equals(object obj) {
			FlatArranger flatArranger = obj as FlatArranger;
			if (flatArranger != null) {
				return flatArranger.Fa.Equals(Fa);
			}
			return false;
		}

		/// <summary>
		/// With contained false, a placement is kept if any of its outlines crosses bound; with
		/// true, every outline must. Because All is true on an empty sequence, a placement with no
		/// outlines is kept only when contained is true.
		/// </summary>
		public IEnumerable<LayInsert> GetInsertsUnderBound(Bound2 bound, bool contained) {
			if (!contained) {
				return from a in Fa.Children
					where a.PartOutlines.Any((Flux.Pline x) => x.Crossing(bound.Q))
					select new LayInsert(a);
			}
			return from a in Fa.Children
				where a.PartOutlines.All((Flux.Pline x) => x.Crossing(bound.Q))
				select new LayInsert(a);
		}
	}
}
