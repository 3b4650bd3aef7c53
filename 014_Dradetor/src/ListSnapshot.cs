/*
 * Records a list's count when created; on dispose it removes items appended since then from the
 * end, so a using block can add temporary entries.
 */
using System;
using System.Collections;

namespace Dradetor
{
	internal class ListSnapshot: IDisposable
	{
		private IList mList;
		private int mCount;
		
		public ListSnapshot(IList list)
		{
			mList = list;
			mCount = list.Count;
		}

		public void Dispose()
		{
			for (int i = mList.Count - mCount, k = 0; k < i; k++)
				if (mList.Count > 0) mList.RemoveAt(mList.Count - 1);
		}

		public static IDisposable Here(IList list)
		{
			return new ListSnapshot(list);
		}
	}
}
