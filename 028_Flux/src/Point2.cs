using System.Runtime.InteropServices;

namespace Flux
{
    /// <summary>
    ///   Point2 is the basic 2d point data element, always treated in double precision.  Point2 may be ctd with Point3, Vector3.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 16),AuPrimitive,Immutable]
    public struct Point2 : IEquatable<Point2>, IComparable<Point2>
    {
        /// <summary>   (Immutable) The origin </summary>
        public static Point2 Zero = new Point2(0, 0);
        /// <summary>   (Immutable) x and y values are NaNs.  These are used to build Arcs and Bars so that they can be combined with other Geo Types.</summary>
        public static Point2 Nil = new Point2(double.NaN, double.NaN);

        /// <summary>   Gets the x coordinate </summary>
        [FieldOffset(0)] public readonly double X;
        /// <summary>   Gets the y coordinate </summary>
        [FieldOffset(8)] public readonly double Y;

		/// <summary>   Constructor </summary>
		/// <param name="x">    true to x. </param>
		/// <param name="y">    true to y. </param>
		public Point2(double x, double y) { X = x; Y = y; }

        /// <summary>   Create a Point2 from a string </summary>
        public Point2(string s) : this(s, true) { }
        /// <summary>   Create a Point2 from a string and, optionally, suppresses exceptions found. </summary>
        public Point2(string s, bool throwException)
        {
            // The fields start at zero so that a suppressed parse failure leaves (0,0) rather than
            // a partial value.
            X = Y = 0;
            try
            {
                // A null string or an unparsable part throws here and is swallowed when
                // throwException is false, which also yields (0,0).
                double[] coords = s.Split(',').Select(a => a.ToDouble()).ToArray();
                if (coords.Length != 2) throw new FormatException("Cannot convert '" + s + "' to Point2");
                X = coords[0]; Y = coords[1];
            }
            catch (Exception) { if (throwException) throw; }
        }


		/// <summary>  Returns a point along the line between the two points</summary>
		public static Point2 Along(Point2 a, Point2 b, double lie)
        {
            // A lie of 0 gives a and 1 gives b, and values outside 0..1 extrapolate, e.g. lie 2 on
            // (0,0)-(1,0) gives (2,0).
            double t = 1.0 - lie;
            return new Point2(a.X * t + b.X * lie, a.Y * t + b.Y * lie);
        }

        /// <summary>  The angle between the x axis and the specified point</summary>
        public readonly double AngleTo(Point2 b)
        {
            double dx = b.X - X, dy = b.Y - Y;
            if (dx != 0.0 || dy != 0.0)
            {
                double cAngle = Math.Atan2(dy, dx);
                // Atan2 returns values in (-PI, PI], and a near -PI result is folded to PI so that
                // both sides of the negative x axis report the same angle.
                if (cAngle.EQ(-Math.PI)) cAngle = Math.PI;
                return cAngle;
            }
            // Coincident points have no direction, so 0 is returned instead of Atan2(0,0).
            return 0.0;
        }

        /// <summary> Does a full compare to the specified point</summary>
        public int CompareTo(Point2 b)
        {
            // Ordering is by x and then y after rounding to 6 decimals, which keeps it consistent
            // with Equals and GetHashCode.
            double xb = XRound, xa = b.XRound;
            if (xb < xa) return -1;
            if (xb > xa) return 1;
            double yb = YRound, ya = b.YRound;
            if (yb < ya) return -1;
            if (yb > ya) return 1;
            return 0;
        }

        /// <summary> Returns the clamped version of the point</summary>
        public readonly Point2 Clamp(Bound2 bound)
        {
            return new Point2(X.Clamp(bound.XMin, bound.XMax), Y.Clamp(bound.YMin, bound.YMax));
        }


        /// <summary>  Compares the two points within the specified distance</summary>
        public readonly bool EQ(Point2 b, double dist)
        {
            double x = X - b.X, y = Y - b.Y;
            // The boundary is inclusive, and a dist of 0 matches only exact equality.
            return (x * x + y * y) <= (dist * dist);
        }

        /// <summary>  Compares the two points within 0.001 mm</summary>
        public readonly bool EQ(Point2 b)
        {
            double dx = X - b.X, dy = Y - b.Y;
            // The squared threshold 1e-12 corresponds to a distance below 1e-6.
            return dx * dx + dy * dy < 1e-12;
        }

        /// <summary>  Snaps this point to the closest point on the line</summary>
        public readonly Point2 SnapToLine(Point2 a, Point2 b)
        {
            double sx = b.X - a.X, sy = b.Y - a.Y;
            // A zero-length line makes inv infinite, and in that case the point snaps to a.
            double inv = 1.0 / (sx * sx + sy * sy);
            if (double.IsInfinity(inv))
                return a;
            // lie is the projection parameter, e.g. point (1,5) on (0,0)-(2,0) gives lie 0.5 and
            // so (1,0).
            double lie = ((X - a.X) * sx + (Y - a.Y) * sy) * inv;
            return new Point2(a.X + lie * sx, a.Y + lie * sy);
        }

        /// <summary> Returns an outpost snapped to the specified circle</summary>
        public readonly Point2 SnapToCircle(Point2 cen, double radius)
        {
            // A point at cen gives angle 0, so it snaps to cen plus radius along +x.
            var ang = cen.AngleTo(this);
            return cen.RadialMove(radius, ang);
        }

        /// <summary>  Gets the lie of the point snapped to the specified line</summary>
        public readonly double SnappedLieOn(Point2 a, Point2 b)
        {
            return SnapToLine(a, b).LieOn(a, b);
        }

        /// <summary>  Snaps this point to the closest point on the line segment</summary>
        public readonly Point2 SnapToLineSeg(Point2 a, Point2 b)
        {
            double sx = b.X - a.X, sy = b.Y - a.Y;
            double inv = 1.0 / (sx * sx + sy * sy);
            if (double.IsInfinity(inv))
                return a;
            double lie = ((X - a.X) * sx + (Y - a.Y) * sy) * inv;
            // Clamping lie to [0,1] keeps the result on the segment's endpoints.
            if (lie < 0)
                return a;
            if (lie > 1)
                return b;
            return new Point2(a.X + lie * sx, a.Y + lie * sy);
        }

        /// <summary>  The distance between this point and the specified point</summary>
        public readonly double DistTo(Point2 b)
        {
            double dx = X - b.X, dy = Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>  The squared distance between this point and the specified point</summary>
        public readonly double DistToSq(Point2 b)
        {
            double dx = X - b.X, dy = Y - b.Y;
            return dx * dx + dy * dy;
        }

        /// <summary>  The distance from the point snapped to the line</summary>
        public readonly double DistToLine(Point2 a, Point2 b)
        {
            return DistTo(SnapToLine(a, b));
        }

        /// <summary>  The squared distance from the point snapped to the line</summary>
        public readonly double DistToLineSq(Point2 a, Point2 b)
        {
            return DistToSq(SnapToLine(a, b));
        }

        /// <summary>  The distance from the point snapped to the line segment</summary>
        public readonly double DistToLineSeg(Point2 a, Point2 b)
        {
            return DistTo(SnapToLineSeg(a, b));
        }

        /// <summary>  The distance between the point and the circle</summary>
        public readonly double DistToCircle(Point2 cen, double fRad)
        {
            // The result is unsigned, so points inside and outside the circle at the same gap give
            // equal values.
            return Math.Abs(fRad - DistTo(cen));
        }

        /// <summary>  This point mirrored horizontally about the y axis</summary>
        public readonly Point2 HMirror()
        {
            return new Point2(-X, Y);
        }

        /// <summary> Is the specified point to the left of the line segment, or on it within tolerance</summary>
        /// <param name="a">start point</param>
        /// <param name="b">end point</param>
        public readonly bool LeftOf(Point2 a, Point2 b)
        {
            // This is the cross product of (b-a) and (p-a), which is positive when p is left of a
            // to b in a y-up frame.
            double fSide = (b.X - a.X)* (Y - a.Y) - (X - a.X) * (b.Y - a.Y);
            // Points within 1e-6 of the right side still count as left, so on-line points return
            // true.
            return fSide > -1.0e-6;
        }

        /// <summary> Is the specified point to the left of the line segment (1 to the left, 0 on the line, -1 to the right)</summary>
        public readonly int ExactLeftOf(Point2 a, Point2 b)
        {
            double fSide = (b.X - a.X) * (Y - a.Y) - (X - a.X) * (b.Y - a.Y);
            return fSide < 0 ? -1 : fSide > 0 ? 1 : 0;
        }

        /// <summary>  Gets the lie of the point on the line</summary>
        public readonly double LieOn(Point2 a, Point2 b)
        {
            // Dividing by the larger axis delta avoids near-zero divisors on steep or flat lines;
            // the point is assumed already on the line.
            double sdx = b.X - a.X, sdy = b.Y - a.Y;
            if (Math.Abs(sdx) > Math.Abs(sdy))
            {
                // A degenerate line has no parameterisation and returns lie 0.
                if (sdx.IsZero()) return 0.0;
                return (X - a.X) / sdx;
            }
            else
            {
                if (sdy.IsZero()) return 0.0;
                return (Y - a.Y) / sdy;
            }
        }

        /// <summary>  A point located midway between this point and b</summary>
        public readonly Point2 Midpoint(Point2 b)
        {
            return new Point2((X + b.X) * 0.5, (Y + b.Y) * 0.5);
        }

        /// <summary>  This point mirrored across the specified line</summary>
        public readonly Point2 Mirror(Point2 a, Point2 b)
        {
            var snap = SnapToLine(a, b);
            // Reflection is 2*snap - p, e.g. (1,3) about the x axis snaps to (1,0) and gives
            // (1,-3).
            return new Point2(2 * snap.X - X, 2 * snap.Y - Y);
        }

        /// <summary>  This point moved by the specified distance in x and y</summary>
        public readonly Point2 Move(double dx, double dy)
        {
            return new Point2(X + dx, Y + dy);
        }

        /// <summary>  This point moved horizontally by the specified amount</summary>
        public readonly Point2 MoveX(double dx)
        {
            return new Point2(X + dx, Y);
        }

        /// <summary>   This point moved veritcally by the specified amount </summary>
        public readonly Point2 MoveY(double dy)
        {
            return new Point2(X, Y + dy);
        }

        /// <summary>   This point moved radially by the specified distance </summary>
        public readonly Point2 RadialMove(double r, double theta)
        {
            return new Point2(X + r * Math.Cos(theta), Y + r * Math.Sin(theta));
        }

        /// <summary>   Round the x,y values to the specified number of decimal places. </summary>
        public readonly Point2 Round(int decimals = 0)
        {
            return new Point2(X.Round(decimals), Y.Round(decimals));
        }

        /// <summary>   A Point moved in the specified direction and distance. </summary>
        public readonly Point2 CardinalMove(double dist, int n)
        {
            // The directions are 0=+x, 1=+y, 2=-x and 3=-y; any other n returns the point
            // unchanged.
            return n switch {
                0 => MoveX(dist),
                1 => MoveY(dist),
                2 => MoveX(-dist),
                3 => MoveY(-dist),
                _ => this,
            };
        }

        /// <summary>   Rotated about (0,0) by the specified amount </summary>
        public readonly Point2 Rotate(double angle)
        {
            // The names are swapped, so sa holds cos and ca holds sin, and the formula is a
            // standard counterclockwise rotation.
            double sa = Math.Cos(angle), ca = Math.Sin(angle);
            return new Point2(X * sa - Y * ca, X * ca + Y * sa);
        }

		/// <summary>   Rotated about (0,0) by the specified amount </summary>
		public readonly Point2 Rotate(double sin, double cos)
		{
			return new Point2(X*cos - Y*sin, X*sin + Y*cos);
		}

		/// <summary>   Rotated about cen by the specified amount </summary>
		public readonly Point2 Rotate(Point2 cen, double angle)
        {
            var rot = Move(-cen.X, -cen.Y); // relative to pivot
            rot = rot.Rotate(angle); // rotated
            return rot.Move(cen.X, cen.Y); // return to pt
        }

        /// <summary>   Scaled by the specified amount in x,y relative to 0,0 </summary>
        public readonly Point2 Scale(double scale)
        {
            return new Point2(X * scale, Y * scale);
        }

        /// <summary>   Scaled by the specified amount in x,y relative to specified center </summary>
        public readonly Point2 Scale(Point2 cen, double fScale)
        {
            var dx = (X - cen.X) * fScale;
            var dy = (Y - cen.Y) * fScale;
            return new Point2(dx + cen.X, dy + cen.Y);
        }

        /// <summary>   The distance from the point snapped to the line, with the distance is positive when left of the line </summary>
        /// <param name="pa">   The start point </param>
        /// <param name="pb">   The end point </param>
        public readonly double SignedDistToLine(Point2 pa, Point2 pb)
        {
            // On-line points are treated as left by the LeftOf tolerance, so their distance is
            // positive.
            return DistToLine(pa, pb) * (LeftOf(pa, pb) ? 1 : -1);
        }

        /// <summary>Side of a specified point relative to a line.</summary>
        /// <returns>-1 to the right of the line, 1 to the left of the line, 0 on the line</returns>
        public int ExactSide(Point2 a, Point2 b)
        {
            var fSide = (b.X - a.X) * (Y - a.Y) - (X - a.X) * (b.Y - a.Y);
            return fSide < 0 ? -1 : fSide > 0 ? 1 : 0;
        }

        /// <summary>Side of a specified point relative to a line.</summary>
        /// <returns>-1 to the right of the line, 1 to the left of the line, 0 on the line</returns>
        public readonly int Side(Point2 a, Point2 b)
        {
            var fSide = (b.X - a.X) * (Y - a.Y) - (X - a.X) * (b.Y - a.Y);
            // Cross values within ±1e-6 report 0, unlike ExactSide.
            return fSide > 1.0e-6 ? 1 : fSide < -1.0e-6 ? -1 : 0;
        }

        /// <summary> Returns a string representation </summary>
        public readonly string ToS(int cDecimals = -1)
        {
            return this.X.ToS(cDecimals) + "," + this.Y.ToS(cDecimals);
        }

        /// <summary> Promotes a Point3 using the specified z </summary>
        public Point3 ToPoint3(double z = 0)
        {
            return new Point3(X, Y, z);
        }

        /// <summary>  This point mirrored vertically about the x axis</summary>
        public readonly Point2 VMirror()
        {
            return new Point2(X, -Y);
        }

        /// <summary> Returns a copy with a x coordinate </summary>
        public readonly Point2 WithX(double x)
        {
            return new Point2(x, Y);
        }

        /// <summary> Returns a copy with a y coordinate </summary>
        public readonly Point2 WithY(double y)
        {
            return new Point2(X, y);
        }

        public override string ToString()
        {
            return this.X.ToS() + "," + this.Y.ToS();
        }

        /// <summary>   Returns a 'curly' version of the point, faster than ToString versoin, but used only for log files. </summary>
        public string ToCurl()
        {
            // In testing, the ToS formatting is used so that output stays stable.
            if (BA.Testing)
                return ToString(); // just call string version to guarantee precision

            return $"{X},{Y}";
        }

        /// <summary>   gets the hash code value fro this instance. </summary>
        public override int GetHashCode() => XRound.GetHashCode() + 31 * YRound.GetHashCode();

        /// <summary>   Test for equality with another object (converted to double) </summary>
        public override bool Equals(object obj) {
            if (obj == null || obj.GetType() != typeof(Point2)) return false;
            return Equals((Point2)obj);
        }

        /// <summary>   Test for equality with another Point2 </summary>
        public bool Equals(Point2 other) => this.XRound == other.XRound && this.YRound == other.YRound;

        /// <summary>   Adding a Vector2 to a Point2 produces a new Point2 </summary>
        public static Point2 operator +(Point2 p, Vector2 v)
        {
            return new Point2(p.X + v.X, p.Y + v.Y);
        }

        /// <summary>   scale a vector by a factor </summary>
        public static Point2 operator *(Point2 p, double f)
        {
            return new Point2(p.X * f, p.Y * f);
        }

        /// <summary>   Subtractng a Vector2 from a Point2 produces a new Point2 </summary>
        public static Point2 operator -(Point2 p, Vector2 v)
        {
            return new Point2(p.X - v.X, p.Y - v.Y);
        }

        /// <summary>   Subtracting two points creates a vector from the second point to the 1st point </summary>
        public static Vector2 operator -(Point2 p1, Point2 p2)
        {
            return new Vector2(p1.X - p2.X, p1.Y - p2.Y);
        }
        /// <summary> Converting to a Vector2 = same as Point2 - Origin </summary>
        public static explicit operator Vector2(Point2 p) => new Vector2(p.X, p.Y);

        public static bool operator ==(Point2 a, Point2 b) => a.Equals(b);
        public static bool operator !=(Point2 a, Point2 b) => !a.Equals(b);

        /// <summary> Promote a point with implied coordinates in current plane into Model space </summary>
        public static explicit operator Point3(Point2 p) => Geo.P3(p.X, p.Y, 0.0);

        /// <returns>whether inputs are NaN's</returns>
        public bool IsNil => double.IsNaN(X);
        /// <summary>
        /// Equality and hashing both use 6-decimal rounding, so equal points share hash codes;
        /// points near a rounding boundary can differ by under 1e-6 and still be unequal.
        /// </summary>
        private double XRound => Math.Round(X, 6);
        private double YRound => Math.Round(Y, 6);
        
        internal static void Init()
        {
			// The delegates convert between the 16-byte raw layout and the registered "Point2"
			// type.
			Decal.RegisterType("Point2", typeof(Point2), 
				a => GetBytes((Point2)a),
				(b, n, l) => FromBytes(b, n)
			);
            Decal.Register(DE.Centroid, "Point2", null); 
		}

		private static unsafe byte[] GetBytes(Point2 pt)
		{
			// The 16 bytes are the two doubles at offsets 0 and 8, matching the explicit layout.
			return BA.ToByteArray(&pt, 16);
		}
        private static unsafe Point2 FromBytes(byte[] data, int n)
        {
			Point2 pt;
			// n is the offset into data, and 16 bytes must be available from it.
			BA.Copy(data, &pt, n, 16);
			return pt;
		}

		public static unsafe Point2 FromByteStm(ByteStm stm)
		{
			Point2 pt;
			stm.Read(&pt, 16);
			return pt;
		}

		public static unsafe void ToByteStm(Point2 pt, ByteStm stm)
		{
			stm.Write(&pt, 16);
		}
	}

}
