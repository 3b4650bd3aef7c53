namespace Flux {
	/// <summary>Integer 2D point or size (pixels).</summary>
	public struct NPoint2 : IEquatable<NPoint2> {
		public int X;
		public int Y;
		public static readonly NPoint2 Zero = new NPoint2(0, 0);

		public NPoint2(int x, int y) { X = x; Y = y; }
		public override string ToString() => $"{X},{Y}";
		public override int GetHashCode() => X ^ (23 * Y);
		public bool Equals(NPoint2 other) => X == other.X && Y == other.Y;
		public bool EQ(NPoint2 other) => Equals(other);
		public override bool Equals(object obj) => obj is NPoint2 p && Equals(p);
		public static bool operator ==(NPoint2 a, NPoint2 b) => a.Equals(b);
		public static bool operator !=(NPoint2 a, NPoint2 b) => !a.Equals(b);
	}
}
