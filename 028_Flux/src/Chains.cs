/*
 * Stores many singly linked lists in shared parallel arrays: Data holds values, mLinks holds the
 * next index, and a chain is named by its head's index, with 0 ending it. Slot 0 is never handed
 * out, because the first free list holds 7 down to 1, so 0 can mean an empty chain. Freed slots go
 * onto the mFree stack and are reused before the arrays double.
 */
using System;
using System.Collections.Generic;

namespace Flux
{
	public class Chains<T>
	{
		public T[] Data;
		private int[]	mLinks;
		private int[]	mFree;
		private int		mcFree;

		public void Add(ref int chain, T value)
		{
			if (mcFree == 0)
			{
				if (mFree == null)
				{
					Data   = new T[8];
					mLinks = new int[8];
					for (int i = 7; i >= 1; i--) Arr.Add(ref mFree, ref mcFree, i); 
				}
				else
				{
					var n = Data.Length;					// Previous count
					Array.Resize(ref Data, n*2);
					Array.Resize(ref mLinks, n*2);
					for (int i = n*2-1; i >= n; i--) Arr.Add(ref mFree, ref mcFree, i); 
				}
			}

			// Each new value becomes the head: its slot links to the old head.
			int m = mFree[--mcFree];
			mLinks[m] = chain;
			Data[m] = value;
			chain = m;
		}

		public bool	Contains(int chain, T value)
		{
			while (chain > 0)
			{
				if (Data[chain].Equals(value)) return true;
				chain = mLinks[chain];
			}
			return false;
		}

		public IEnumerable<T>	Enum(int chain)
		{
			while (chain != 0)
			{
				yield return Data[chain];
				chain = mLinks[chain];
			}
		}

		public void GatherRawIndices(int chain, List<int> indices)
		{
			indices.Clear();
			while (chain != 0)
			{
				indices.Add(chain);
				chain = mLinks[chain];
			}
		}

		public void	ReleaseChain(ref int chain)
		{
			while (chain > 0)
			{
				Arr.Add(ref mFree, ref mcFree, chain);
				chain = mLinks[chain];
			}
		}

		public void Remove(ref int chain, T value)
		{
			if (chain == 0) return;
			if (Data[chain].Equals(value))
			{
				Arr.Add(ref mFree, ref mcFree, chain);
				chain = mLinks[chain];
				return;
			}

			// A match after the head is unlinked by pointing its predecessor at its successor.
			int before = 0;
			int i      = chain;
			while (i > 0)
			{
				if (Data[i].Equals(value))
				{
					Arr.Add(ref mFree, ref mcFree, i);
					mLinks[before] = mLinks[i];
					return;
				}

				before = i;
				i = mLinks[i];
			}
		}
	}
}
