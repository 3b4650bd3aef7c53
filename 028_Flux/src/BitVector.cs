/*
 * Packs a growable sequence of bools into bytes, eight per byte, lowest bit first: bit n lives in
 * byte n/8 under mask bit n%8, so bit 10 is byte 1, mask 0x04. Storage starts at four bytes (32
 * bits) and doubles when full.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Flux
{
	public class BitVector : IEnumerable<bool>
	{
		private static readonly byte[]	sMask		= { 0x01, 0x02, 0x04, 0x08, 0x10, 0x20, 0x40, 0x80 };
		private static readonly byte[]	sInvMask	= { 0xFE, 0xFD, 0xFB, 0xF7, 0xEF, 0xDF, 0xBF, 0x7F };

		private byte[]	mData	= new byte[4];
		private int		mCount;

		public BitVector()
		{
		}

		public bool	this[int n]
		{
			get
			{
				if (n < 0 || n >= mCount) throw new IndexOutOfRangeException();
				return (mData[n/8] & sMask[n%8]) != 0;
			}
			set
			{
				if (n < 0 || n >= mCount) throw new IndexOutOfRangeException();
				if (value) mData[n/8] |= sMask[n%8];
				else mData[n/8] &= sInvMask[n%8];
			}
		}

		public int Count => mCount;

		public void Add(bool value)
		{
			if (mCount >= mData.Length*8) Array.Resize(ref mData, mData.Length*2);
			// The post-increment raises mCount before the setter runs, so the setter's range check
			// accepts the new last index.
			this[mCount++] = value;
		}

		public void AddM(params bool[] values)
		{
			foreach (var a in values) Add(a);
		}

		public void AddRange(IEnumerable<bool> values)
		{
			foreach (var a in values) Add(a);
		}

		public bool EQ(BitVector b)
		{
			// Two vectors are equal only when their lengths and every bit match.
			if (mCount != b.mCount) return false;
			for (int i = 0; i < mCount; i++) if (this[i] != b[i]) return false;
			return true;
		}

		public IEnumerator<bool> GetEnumerator()						=> Enum();
		IEnumerator IEnumerable.GetEnumerator()							=> Enum();

		private IEnumerator<bool> Enum()
		{
			for (int i = 0; i < mCount; i++) yield return this[i];
		}
	}
}
