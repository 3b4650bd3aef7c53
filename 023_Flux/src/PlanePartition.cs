/*
 * Stores integer item ids in cells of a bounded plane and returns the ids whose cells pass a
 * caller's test. The caller supplies that test as a predicate on a cell's Bound2, both when adding
 * an item and when querying.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Flux {
	public partial class PlanePartition {
		private abstract class IPartition {
			protected readonly Bound2 Bound;

			public IPartition(Bound2 b) => Bound = b;
			public abstract bool						AddItem(int itemID, Func<Bound2, bool> fnIntersects);
			public abstract IEnumerable<int>			GetProximates(Func<Bound2, bool> fnIntersects);
		}

		/// <summary>
		/// Leaf cell: records an id only when the predicate accepts its bound; its list is created
		/// on first use, so an unused cell returns an empty sequence.
		/// </summary>
		private class TerminalCell : IPartition {
			private List<int> mItems;
			public TerminalCell(Bound2 b) : base(b) { }
			public override bool AddItem(int itemID, Func<Bound2, bool> fnIntersects) {
				if (fnIntersects(Bound)) {
					mItems ??= [];
					mItems.Add(itemID);
					return true;
				}
				return false;
			}
			public override IEnumerable<int> GetProximates(Func<Bound2, bool> fnIntersects) =>
				mItems == null || !fnIntersects(Bound) ? [] : mItems;
		}

		private partial class Partition : IPartition {
			private readonly float				mMinCellSize;
			private List<IPartition>			mChildren;
			public Partition(Bound2 b, float minCellSize) : base(b) => mMinCellSize = minCellSize;
			/// <summary>
			/// Descends only into a partition whose bound passes the predicate; one without
			/// children yields nothing.
			/// </summary>
			public override IEnumerable<int> GetProximates(Func<Bound2, bool> fnIntersects) {
				if (mChildren != null && fnIntersects(Bound))
					foreach (var c in mChildren)
						foreach (int cc in c.GetProximates(fnIntersects))
							yield return cc;
			}
		}

		private Partition mTop;

		//.....................................................
		public PlanePartition(Bound2 workArea, float minCellSize) => mTop = new Partition(workArea, minCellSize);
		public bool					AddItem(int itemID, Func<Bound2, bool> fnIntersects) => mTop.AddItem(itemID, fnIntersects);
		/// <summary>
		/// Distinct is applied because one item can be stored in several cells.
		/// </summary>
		public IEnumerable<int>		GetProximates(Func<Bound2, bool> fnIntersects) => mTop.GetProximates(fnIntersects).Distinct();
	}
}
