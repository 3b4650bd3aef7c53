/*
 * Keeps items in a heap-ordered list by CompareTo, with the smallest at index 0 for Peek and Next.
 * Index 0's only child is 1, and each index i ≥ 1 has children 2i and 2i+1. Add sifts the new item
 * up through index i/2, and Next moves the last item to the front and sifts it down.
 */
using System;
using System.Collections.Generic;

namespace Flux;

public class PriorityQueue<T> where T : IComparable<T>
{
	private readonly List<T> mA;

	public PriorityQueue(int capacity = 0)
	{
		mA = capacity == 0 ? new List<T>() : new List<T>(capacity);
	}

	public int Count => mA.Count;

	public bool IsEmpty => mA.Count == 0;

	public void Add(T item)
	{
		int i = mA.Count;
		mA.Add(item);

		while (i != 0)
		{
			int j = i / 2;
			if (mA[i].CompareTo(mA[j]) >= 0) break;

			T t = mA[i];
			mA[i] = mA[j];
			mA[j] = t;

			i = j;
		}
	}

	public void AddRange(IEnumerable<T> items)
	{
		foreach (var a in items) Add(a);
	}

	public void Clear() => mA.Clear();

	public T Peek() => mA[0];

	public T Next()
	{
		// Throws on an empty queue, because List's indexer rejects index 0.
		T rv = mA[0];
		int last = mA.Count-1;
		mA[0] = mA[last];
		mA.RemoveAt(last);

		int n = 0;
		while (true)
		{
			int m = n*2;
			if (m >= last) break;
			if (m+1 < last)
			{
				if (mA[m+1].CompareTo(mA[m]) < 0) m++;
			}

			if (mA[n].CompareTo(mA[m]) <= 0) break;

			var t  = mA[n];
			mA[n] = mA[m];
			mA[m] = t;
			n = m;
		}

		return rv;
	}
}
