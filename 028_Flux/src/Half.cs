using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Globalization;

namespace Flux
{
	[Serializable]
	[StructLayout(LayoutKind.Explicit, Size=2)]
	public struct Half : ISerializable, IComparable<Half>, IEquatable<Half>
	{
		[FieldOffset(0)]
		private readonly UInt16	mBits;

		/// <summary>
		/// Reinterprets the float's bits, then rounds them to IEEE half precision.
		/// </summary>
		unsafe
		private Half(Single f)
		{
			mBits = SingleToHalf(*(int*)&f);
		}

		public static explicit operator Half(Single f)	=> new Half(f);
		public static explicit operator Half(Double d)	=> new Half((Single)d);

		unsafe
		public static implicit operator Single(Half h)
		{
			var l = HalfToFloat(h.mBits);
			return *(Single*)&l;
		}

		private static UInt16 SingleToHalf(int si32)
		{
			// The float sign bit 31 moves to half bit 15.
			int sign = (si32 >> 16) & 0x00008000;									// sign only
			// Rebiases from 127 to 15, so an exponent of 1.0 (127) becomes 15.
			int exp = ((si32 >> 23) & 0x000000ff) - (127 - 15);						// exponent
			int n32 = si32 & 0x007fffff;

			if (exp <= 0)
			{
				if (exp < -10) return (ushort) sign;								// machine zero
				n32 = (n32 | 0x00800000);											// add implicit leading 1
				int shift = 14 - exp;												// shift for subnormal
				int add = (1 << (shift - 1)) - 1;									// add bias for round-to-even
				int lsb = (n32 >> shift) & 1;										// least significant bit
				n32 = (n32 + add + lsb) >> shift;									// round and shift n32
				return (ushort) (sign | n32);										// add sign and return
			}
 			if (exp == 0xFF - (127 - 15))											// NaN or both infinites
			{                           
				if (n32 == 0) return (ushort) (sign | 0x7C00);						// return both infinites
				n32 = n32 >> 13;													// 10 bit significand
				return (ushort) (sign | 0x7C00 | n32 | ((n32 == 0) ? 1 : 0));		// add sign and return
			}  
			// 4095 plus the lowest kept bit rounds to nearest, ties to even, before dropping 13
			// mantissa bits.
			n32 = n32 + 4095 + ((n32 >> 13) & 1);
			if ((n32 & 0x00800000) > 0)												// carry-out into exponent
			{
				n32 = 0;															// remove carry
				exp++;																// increment exponent 
			}
			// Overflow is clamped to the largest finite value, not made infinity.
			if (exp > 30) { exp = 30; n32 = 0x007FE000; }							// clamp overflow
			return (ushort) (sign | exp << 10 | n32 >> 13);							// return value
		}

		private static Int32 HalfToFloat(UInt16 ui16)
		{
			int sign = (ui16 >> 15) & 1;
			int exp  = (ui16 >> 10) & 31;
			int n16  = (ui16 & 1023);

			if (exp == 0)
			{
				if (n16 == 0)	// machine zero
				{
					return (sign << 31);
				}
				do				// sub-normal
				{
					n16 <<= 1;
					exp--;
				} while ((n16 & 1024) == 0);
				exp++;
				n16 &= ~1024;
			}
			else 
			if (exp == 31)
			{
				return (n16 == 0) ? (sign << 31) | 0x7F800000 : (sign << 31) | 0x7F800000 | (n16 << 13);
			}
			// normalized
			exp += 112;
			n16 <<= 13;
			return (sign << 31) | (exp << 23) | n16;
		}
		private Half(SerializationInfo info, StreamingContext context)
		{
			mBits = (UInt16) info.GetValue("bits", typeof(UInt16))!;
		}
		public override string ToString()
		{
			return ((Single)this).ToString(CultureInfo.InvariantCulture);
		}

		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("bits", mBits);
		}
		/// <summary>
		/// Equal when the sign-magnitude bit patterns are at most one step apart, so values one
		/// unit in the last place apart compare equal.
		/// </summary>
		public bool Equals(Half other)
		{
			short alb = (short) other.mBits;
			short blb = (short) this.mBits;
			if (alb < 0) alb = (short)(0x8000 - alb);
			if (blb < 0) blb = (short)(0x8000 - blb);
			var  sDist = Math.Abs(alb - blb);
			return sDist <= 1;
		}

		public int CompareTo(Half other)
			=> ((Single)this).CompareTo((Single)other);
	}
}
