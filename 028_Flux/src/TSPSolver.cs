/*
 * Orders the items of an ITSProblem into a visiting sequence with item 0 first, by exhaustive
 * search, greedy nearest-neighbour, band sorting or ant-colony sorters. Sort picks a strategy by
 * item count and checks ant-colony results against a band sort. The strategies implemented here
 * share the problem's visit state: they consult CanGoTo, mark placed items with Visited, and call
 * Unvisit on them before returning, so later calls start from the same state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

#nullable enable
namespace Flux
{
	public class TSPSolver
	{
		private readonly ITSProblem mTSP;

		public TSPSolver(ITSProblem tsm)
		{
			this.mTSP = tsm;
		}
		public IEnumerable<int> AntColonySort(out double fTravel)
		{
			AntColonySort asc = new AntColonySort(this.mTSP.Count, this.mTSP);
			return asc.Sort(out fTravel);
		}
		/// <summary>
		/// Item 0 is left out of the band sort: points for items 1..Count−1 are indexed from 0, so
		/// the distance callback and the sorted indices shift by one, and 0 is prepended. The sort
		/// starts at the bounding-box corner nearest item 0's end point.
		/// </summary>
		public IEnumerable<int> BandSort(bool iCartesianDist, BandSorter.EFlags flags)
		{
			List<Point2f> lstPts = Enumerable.Range(1, this.mTSP.Count - 1).Select(a => this.mTSP.GetMidPoint(a)).ToList();
			BandSorter sorter = iCartesianDist ? new BandSorter(lstPts, null) : new BandSorter(lstPts, (a, b) => this.mTSP.DistBetween(a + 1, b + 1));
			var bsranking = new[] { 0 }.Concat(sorter.Sort(flags, 0, new Bound2(lstPts).GetClosestCorner(this.mTSP.GetEndPoint(0)), 6).Select(a => a + 1));
			List<int> lstResults = new List<int>(lstPts.Count);
			List<int> lstUnresolved = new List<int>();
			// Items that cannot be placed yet are deferred; each placement may unblock some, so
			// deferred items are swept repeatedly until a sweep places none.
			foreach (var pt in bsranking)
			{
				if (this.mTSP.CanGoTo(pt))
				{
					lstResults.Add(pt);
					this.mTSP.Visited(pt);
					// remove all remaining items that can immediate be connected in reverse order (since we're removing them)
					if (lstUnresolved.Count > 0)
					{
						do
						{
							bool bAnySuccess = false;
							for (int i = lstUnresolved.Count - 1; i >= 0; i--)
							{
								if (this.mTSP.CanGoTo(lstUnresolved[i]))
								{
									this.mTSP.Visited(lstUnresolved[i]);
									lstResults.Add(lstUnresolved[i]);
									lstUnresolved.RemoveAt(i);
									bAnySuccess = true;
								}
							}
							if (!bAnySuccess)
							{
								break;
							}
						} while (lstUnresolved.Count != 0);
					}
				}
				else
				{
					lstUnresolved.Add(pt);
				}
			}
			// Items still deferred are appended after the placed ones, in deferral order, and were
			// never marked visited.
			if (lstUnresolved.Count > 0)
			{
				Debug.Warn("Cyclical relationship between atoms detected");
			}
			// Unvisit all items
			for (int i = lstResults.Count - 1; i >= 0; i--)
			{
				this.mTSP.Unvisit(lstResults[i]);
			}
			lstResults.AddRange(lstUnresolved);
			return lstResults;
		}
		public IEnumerable<int> ExhaustiveSort(out double fTravel)
		{
			// For two items the travel is the single hop, with no end distance added.
			if (this.mTSP.Count < 3)
			{
				fTravel = this.mTSP.Count == 2 ? this.mTSP.DistBetween(0, 1) : 0;
				return this.mTSP.Count.Generate();
			}

			double fBestTravel = double.MaxValue;
			List<int>? oBestRoute = null;
			// Permuting from index 1 keeps item 0 first, so Count items give (Count−1)! routes,
			// e.g. 120 for six. Each route is the same list rearranged, hence the copy of a new
			// best.
			foreach (var route in Permutations(this.mTSP.Count.Generate().ToList(), 1))
			{
				double fTmp = 0;
				bool bValidRoute = true;
				this.mTSP.Visited(route[0]);
				for (int i = 1, j = route.Count; i < j; i++)
				{
					if (!this.mTSP.CanGoTo(route[i]))
					{
						// reverse visited and skip
						bValidRoute = false;
						for (int k = i - 1; k >= 0; k--)
						{
							this.mTSP.Unvisit(route[k]);
						}
						break;
					}

					fTmp += this.mTSP.DistBetween(route[i - 1], route[i]);
					this.mTSP.Visited(route[i]);
				}

				if (bValidRoute)
				{
					// add distance to end as well
					fTmp += this.mTSP.EndDistFrom(route[route.Count - 1]);
					if (fTmp < fBestTravel)
					{
						oBestRoute = route.ToList();
						fBestTravel = fTmp;
					}

					// reverse visited
					for (int i = route.Count - 1; i >= 0; i--)
					{
						this.mTSP.Unvisit(route[i]);
					}
				}
			}

			fTravel = fBestTravel;
			return oBestRoute!;

		}

		public IEnumerable<int> GridAntColonySort(out double fTravel)
		{
			SpatialAntColonySort asc = new SpatialAntColonySort(this.mTSP.Count, this.mTSP);
			return asc.Sort(out fTravel);
		}

		public IEnumerable<int> SimpleGreedySort()
		{
			if (this.mTSP.Count < 3)
			{
				return this.mTSP.Count.Generate();
			}

			List<int> seq = this.mTSP.Count.Generate().ToList();
			this.mTSP.Visited(0);
			// For position i, the closest item reachable from seq[i−1] among the unplaced tail is
			// swapped in; if none is reachable, the item already at i is taken.
			for (int i = 1; i < this.mTSP.Count; i++)
			{
				// Select the nearest atom from the current atoms
				int iNext = i;
				double fDist = double.MaxValue;
				for (int j = i; j < this.mTSP.Count; j++)
				{
					if (this.mTSP.CanGoTo(seq[j]))
					{
						double df = this.mTSP.DistBetween(seq[i - 1], seq[j]);
						if (df < fDist)
						{
							fDist = df;
							iNext = j;
						}
					}
				}

				this.mTSP.Visited(seq[iNext]);
				if (i != iNext)
				{
					seq.Swap(i, iNext);
				}
			}

			for (int i = seq.Count - 1; i >= 0; i--)
			{
				this.mTSP.Unvisit(seq[i]);
			}
			return seq;
		}

		/// <summary>
		/// Staggered flags bypass the size rules. Up to 6 items (5 when quick) are solved
		/// exhaustively; above 100 (50) or when preferred, band sort runs, with Cartesian distances
		/// when preferred or above 9000 items; below 50 (25) the plain ant colony runs, otherwise
		/// the spatial variant.
		/// </summary>
		public IEnumerable<int> Sort(bool iPreferBandSort, BandSorter.EFlags bandSortFlags, bool quick = false)
		{
			if (bandSortFlags == BandSorter.EFlags.Staggered)
			{
				return this.BandSort(true, BandSorter.EFlags.Staggered);
			}
			if (this.mTSP.Count <= (quick ? 5 : 6))
			{
				return this.ExhaustiveSort(out double _);
			}
			if (iPreferBandSort || this.mTSP.Count > (quick ? 50 : 100))
			{
				return this.BandSort((iPreferBandSort || this.mTSP.Count > 9000), bandSortFlags);
			}

			IEnumerable<int> antRoute;
			double fAntTravel;
			if (this.mTSP.Count < (quick ? 25 : 50))
			{
				antRoute = this.AntColonySort(out fAntTravel);
			}
			else
			{
				antRoute = this.GridAntColonySort(out fAntTravel);
			}

			// ensure the route wasn't really bad
			var vResult = this.BandSort(false, bandSortFlags).ToList();
			// if the computed one is much worse, discard
			double fT1 = this.ComputeTravel(vResult);
			// E.g. an ant travel of 1000 still keeps a band route of 1009.
			if (fT1 < fAntTravel * 1.01)   // routes within 1% are preferred
			{
				return vResult;
			}
			return antRoute;
		}

		/// <summary>
		/// Sums consecutive hops plus the end distance from the last item; seq must not be empty.
		/// </summary>
		private double ComputeTravel(List<int> seq)
		{
			double fResult = 0;
			for (int i = 1, j = seq.Count; i < j; i++)
			{
				fResult += this.mTSP.DistBetween(seq[i - 1], seq[i]);
			}
			fResult += this.mTSP.EndDistFrom(seq[seq.Count - 1]);
			return fResult;
		}

		/// <summary>
		/// Yields every ordering of items[nStartIdx..] by swapping in place and recursing; each
		/// yield is the same list, valid until the next, and every swap is undone afterwards.
		/// </summary>
		private static IEnumerable<IList<int>> Permutations(IList<int> items, int nStartIdx)
		{
			int cItems = items.Count;
			if (cItems - nStartIdx == 2)
			{
				// the most common case (recursion termination case)
				yield return items;
				yield return items.Swap(cItems - 1, cItems - 2);
				items.Swap(cItems - 1, cItems - 2);
				yield break;
			}
			for (var i = nStartIdx; i < cItems; i++)
			{
				if (i != nStartIdx)
				{
					items.Swap(nStartIdx, i);
				}
				foreach (var combs in Permutations(items, nStartIdx + 1))
				{
					yield return combs;
				}
				if (i != nStartIdx)
				{
					items.Swap(nStartIdx, i);
				}
			}
		}
	}
}
