/*
 * Presents a read-only window of count items, beginning at start, over an existing IList. It reads
 * through to the list without copying, so later changes to the list show through the window.
 */
using System.Collections;
using System.Collections.Generic;

namespace Flux
{
	public class SubList<T> : IReadOnlyList<T>
	{
		private IList<T>	mData;
		private int			mStart;
		private int			mCount;

		public SubList(IList<T> original, int start, int count)
		{
			mData	= original;
			mStart	= start;
			mCount	= count;

			if (count < 0) Except.Argument(nameof(count));
			Except.NullCheck(original, nameof(original));

			// start may equal the list's length only when count is 0, so an empty window is allowed.
			if (start < 0 || start > mData.Count || start + count > mData.Count) Except.Argument(nameof(start));
		}

		public SubList(IList<T> original) : this(original, 0, original.Count)
		{
		}

		public T	this[int index]	=> mData[index + mStart];
		public int	Count			=> mCount;

		public IEnumerator<T>	GetEnumerator()
		{
			for (int i = 0; i < mCount; i++) yield return mData[i + mStart];
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			for (int i = 0; i < mCount; i++) yield return mData[i + mStart];
		}

		/// <summary>
		/// Shows the window's size alongside the underlying list's current size.
		/// </summary>
		public override string ToString() => $"Count={mCount} (of {mData.Count})";
	}
}
