/*
 * Integer 2D point with value equality, usable as a dictionary key.
 */
using System;

namespace Dradetor
{
	public struct NPoint2 : IEquatable<NPoint2>
	{
		public int X;
		public int Y;
		public static readonly NPoint2 Zero = new NPoint2(0, 0);

		public NPoint2(int x, int y) { X = x; Y = y; }
		public override string ToString()
		{
			return "{0},{1}".Fmt(X, Y);
		}

		public override int GetHashCode()
		{
			// Scaling Y by 23 keeps swapped coordinates apart, e.g. (1,0) hashes to 1 and (0,1) to
			// 23.
			return X ^ (23 * Y);
		}

		public bool Equals(NPoint2 other)
		{
			return X == other.X && Y == other.Y;
		}

		public override bool Equals(object obj)
		{
			if (!(obj is NPoint2))
				return false;
			return base.Equals((NPoint2)obj);
		}
		public static bool operator ==(NPoint2 a, NPoint2 b) { return a.Equals(b); }
		public static bool operator !=(NPoint2 a, NPoint2 b) { return !a.Equals(b); }
	}
}
