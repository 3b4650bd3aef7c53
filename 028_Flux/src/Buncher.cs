/*
 * Groups item indices into bunches by giving each item a bunch label, starting with every item
 * alone under its own index. Bunch merges two items' bunches by relabelling, BunchCount tracks how
 * many bunches remain, and GetBunches lists members grouped by label.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
	public class Buncher
	{
		private readonly int[]		mBunch;
		private int					mBunchCount;

		public Buncher(int capacity)
		{
			mBunch = new int[capacity];
			for (int i = 0; i < capacity; i++) mBunch[i] = i;
			mBunchCount = capacity;
		}

		public int	BunchCount	=> mBunchCount;

		public void Bunch(int a, int b)
		{
			int p = mBunch[a];
			int q = mBunch[b];
			// Items already in the same bunch leave the count unchanged.
			if (p == q) return;

			mBunchCount--;

			if (p < q) BA.Swap(ref p, ref q);
			for (int i = mBunch.Length-1; i >= p; i--) if (mBunch[i] == p) mBunch[i] = q;
		}

		public IEnumerable<List<T>> GetBunches<T>(Func<int, T> selector)
		{
			var l = new List<T>();
			int n = -1;
			foreach (var i in IntExtensions.Generate(mBunch.Length).OrderBy(a => GetBunch(a)))
			{
				int bunch = GetBunch(i);
				if (bunch != n)
				{
					if (l.Count > 0) yield return l;
					l = new List<T>();
					n = bunch;
				}

				l.Add(selector(i));
			}

			if (l.Count > 0) yield return l;
		}

		public int	GetBunch(int a)	=> mBunch[a];

		public int GetItemsBunchedWith(int nItem)
		{
			int b = mBunch[nItem];
			// Counts every item sharing the label, nItem included, so an unmerged item gives 1.
			return mBunch.Count(q => q == b);
		}
	}
}
