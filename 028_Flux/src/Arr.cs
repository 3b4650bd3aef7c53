/*
 * Provides array-backed growable storage: the static Add helpers append to a caller-owned array
 * and count, and Arr<T> wraps the same scheme in a struct list. Capacity starts at 8 and doubles
 * when full, so appends grow the array 0 → 8 → 16 slots. Because Arr<T> is a struct, a copy shares
 * the array but keeps its own count, so changes made through one copy can leave another copy's
 * count stale.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Flux
{
	public static class Arr
	{
		public static void Add<T>(ref T[] data, ref int cUsed, T value)
		{
			int cAlloc = data?.Length ?? 0;
			if (cUsed >= cAlloc)
			{
				cAlloc = Math.Max(8, cAlloc * 2);
				Array.Resize(ref data, cAlloc);
			}

			data[cUsed++] = value;
		}

		public static void Add<T, U>( // Same thing, but for a pair of arrays
			ref T[] data1, ref U[] data2, ref int cUsed, T value1, U value2)
		{
			// Capacity is read from data1 only and both arrays are resized together, so the pair
			// must stay equal in length.
			int cAlloc = data1?.Length ?? 0;
			if (cUsed >= cAlloc)
			{
				cAlloc = Math.Max(8, cAlloc * 2);
				Array.Resize(ref data1, cAlloc);
				Array.Resize(ref data2, cAlloc);
			}

			data1[cUsed]   = value1;
			data2[cUsed++] = value2;
		}
	}

	public struct Arr<T> : IList<T>
	{
		public T[] _;
		private  int mcUsed;

		public Arr(int capacity)
		{
			_     = new T[capacity];
			mcUsed = 0;
		}

		public void Add(T item)
		{
			int cAlloc = _?.Length ?? 0;
			if (mcUsed >= cAlloc)
			{
				cAlloc = Math.Max(8, cAlloc * 2);
				Array.Resize(ref _, cAlloc);
			}

			_[mcUsed++] = item;
		}

		public override string ToString() => $"Arr<{typeof(T).Name}>, Count={Count}";

		/// <summary>
		/// Indices wrap around the used range: After(Count-1) gives item 0 and Before(0) gives the
		/// last item. On an empty Arr the modulo divides by zero.
		/// </summary>
		public T After(int  n)  => _[(n + 1) % mcUsed];
		public T Before(int n) => _[(n + mcUsed - 1) % mcUsed];

		public void Clear() => mcUsed = 0;

		public Arr<T> Clone()
		{
			// The clone's array is sized to exactly the used count, and an empty source yields a
			// default Arr with no array.
			var oRV = new Arr<T>();

			if (mcUsed > 0)
			{
				oRV._ = new T[mcUsed];
				Array.Copy(_, oRV._, oRV.mcUsed = mcUsed);
			}

			return oRV;
		}

		public bool Contains(T item) => IndexOf(item) >= 0;

		public void CopyTo(T[] array, int arrayIndex)
		{
			if (mcUsed > 0) Array.ConstrainedCopy(_, 0, array, arrayIndex, mcUsed);
		}

		public int Count
		{
			get => mcUsed;
			set
			{
				// Resizes the array to exactly the new count, dropping items past it or adding
				// default-valued slots.
				if (mcUsed != value) Array.Resize(ref _, mcUsed = value);
			}
		}

		public T Final() => _[mcUsed - 1];

		public IEnumerator<T> GetEnumerator()
		{
			for (int i = 0; i < mcUsed; i++) yield return _[i];
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			for (int i = 0; i < mcUsed; i++) yield return _[i];
		}

		public int IndexOf(T item) => _ == null ? -1 : Array.IndexOf(_, item, 0, mcUsed);

		public void Insert(int index, T item)
		{
			if (index < 0 || index > mcUsed) Except.ArgOutOfRange();

			int cAlloc = _?.Length ?? 0;
			if (mcUsed >= cAlloc)
			{
				cAlloc = Math.Max(8, cAlloc * 2);
				Array.Resize(ref _, cAlloc);
			}

			// Shifts the tail right by one to open the slot; when index equals Count nothing moves
			// and the item is appended.
			Array.ConstrainedCopy(_, index, _, index + 1, mcUsed - index);
			_[index] = item;
			mcUsed++;
		}

		public bool IsEmpty => mcUsed == 0;
		public bool IsReadOnly => false;

		public bool Remove(T item)
		{
			int i = IndexOf(item);
			if (i != -1)
			{
				RemoveAt(i);
				return true;
			}

			return false;
		}

		public void RemoveAt(int index)
		{
			if (index < 0 || index >= mcUsed) Except.ArgOutOfRange();

			int n = --mcUsed - index;
			Array.ConstrainedCopy(_, index + 1, _, index, n);
		}

		public void RemoveLast() { RemoveAt(mcUsed - 1); }

		public void Reverse()
		{
			int n1 = 0, n2 = mcUsed / 2;
			while (n1 < n2)
			{
				int i2   = mcUsed - n1 - 1;
				T   tmp  = _[n1];
				_[n1] = _[i2];
				_[i2] = tmp;

				n1++;
			}
		}

		public void Sort(IComparer<T> comparer) => Array.Sort(_, 0, mcUsed, comparer);

		/// <summary>
		/// Returns a reference, so callers can change an element in place.
		/// </summary>
		public ref T this[int index]
		{
			get
			{
				if (index < 0 || index >= mcUsed) Except.ArgOutOfRange();
				return ref _[index];
			}
		}

		T IList<T>.this[int index] { get => this[index]; set => this[index] = value; }
	}
}
