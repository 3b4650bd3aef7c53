/*
 * A 2D double vector in 16 bytes, with arithmetic, rotation, angle helpers and a mapping onto
 * eight compass directions. Nil marks a missing vector by giving it NaN components. Equality comes
 * in two kinds: == and EQ measure squared distance against 1e-12, while Equals and GetHashCode
 * compare components rounded to six decimals, so the two kinds can disagree near rounding
 * boundaries.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace Flux
{
   [StructLayout(LayoutKind.Explicit, Size = 16)]
   [AuPrimitive]
   [DebuggerDisplay("{X},{Y}")]
   public struct Vector2 : IEquatable<Vector2>
   {
      [FieldOffset(0)]
      public double X;
      [FieldOffset(8)]
      public double Y;

      public static Vector2 Zero = new Vector2(0,0);
      /// <summary>
      /// NaN components make Nil unequal to every vector under ==, EQ and Equals, Nil itself
      /// included; use IsNil to test for it.
      /// </summary>
      public static Vector2 Nil = new Vector2(double.NaN, double.NaN);
      public static Vector2 XAxis = new Vector2(1, 0);
      public static Vector2 YAxis = new Vector2(0, 1);

      public Vector2(double x, double y) { X = x; Y = y; }
      public Vector2(string value) {
         double[] d = value.Split(',').Select(s => s.ToDouble()).ToArray(); X = d[0]; Y = d[1];
      }

      public static Vector2 UnitVec(double angle) => new Vector2(Math.Cos(angle), Math.Sin(angle));

      public readonly Vector2 WithX(double x) => new Vector2(x, Y);
      public readonly Vector2 WithY(double y) => new Vector2(X, y);

      public readonly double AngleTo(Vector2 v2) => Geo.Acos(CosineTo(v2));

      /// <summary>
      /// Returns 0 when the product of the lengths is near zero, so AngleTo then takes the arc
      /// cosine of 0 rather than dividing by zero.
      /// </summary>
      public readonly double CosineTo(Vector2 v2) {
         double dot = X * v2.X + Y * v2.Y;
         double d = Length * v2.Length;
         if (Math.Abs(d) < 1.0e-12)
            return 0;
         return dot / d;
      }

      public readonly double Dot(Vector2 v) => (X * v.X + Y * v.Y); //Your normal dot product

      /// <summary>
      /// Index k is the direction k × 45 degrees from E, an order GetDir9 relies on.
      /// </summary>
      private static EDir9[] sVecToDir =
         new[] { EDir9.E, EDir9.NE, EDir9.N, EDir9.NW, EDir9.W, EDir9.SW, EDir9.S, EDir9.SE };
      /// <summary>
      /// Rounds the angle to the nearest 45 degrees: (1,1) gives a = π/4, 1 + 0.5 truncates to 1,
      /// so NE. Negative angles are first moved up by 2π, and an angle just under 2π rounds to 8,
      /// which % 8 wraps back to E.
      /// </summary>
      public EDir9 GetDir9() {
         if(IsZero)
            return EDir9.Nil;

         double a = Slope;
         if(a < 0) a += Math.PI * 2;

         int s = (int)(a / (Math.PI / 4) + .5) % 8;
         return sVecToDir[s];
      }

      /// <summary>
      /// f of 0 gives a and 1 gives b; a (0,0), b (4,8) and f 0.25 give (1,2). Values outside 0 to
      /// 1 extrapolate.
      /// </summary>
      public static Vector2 Interp(Vector2 a, Vector2 b, double f) {
         double u = 1 - f;
         return new Vector2(a.X * u + b.X * f, a.Y * u + b.Y * f);
      }

      /// <summary>
      /// Needs a cosine below -1e-6, so perpendicular or zero-length vectors do not count as
      /// opposing.
      /// </summary>
      public readonly bool Opposing(Vector2 v2) => (CosineTo(v2) < -1.0e-6);

      public readonly Vector2 Rotated(double angle) {
         double cos = Math.Cos(angle);
         double sin = Math.Sin(angle);
         return new Vector2(X * cos - Y * sin, X * sin + Y * cos);
      }

      /// <summary>
      /// Takes a sine and cosine already computed, sine first, so no trigonometry is done here.
      /// </summary>
      public readonly Vector2 Rotated(double sin, double cos) => new(X * cos - Y * sin, X * sin + Y * cos);

      /// <summary>
      /// A vector of near-zero length comes back unchanged rather than divided by its length.
      /// </summary>
      public readonly Vector2 Normalized() {
         double length = Length;
         if (Math.Abs(length) < 1.0e-12)
            return this;
         return new Vector2(X / length, Y / length);
      }

      public readonly double Slope => Point2.Zero.AngleTo(Geo.P2(X, Y));

      static public Vector2 operator +(Vector2 v1, Vector2 v2) => new Vector2(v1.X + v2.X, v1.Y + v2.Y);

      static public Vector2 operator *(Vector2 v, double factor) => new Vector2(v.X * factor, v.Y * factor);

      /// <summary>
      /// Multiplies by the reciprocal; a factor of 0 gives infinite or NaN components.
      /// </summary>
      static public Vector2 operator /(Vector2 v, double factor) {
         double f = 1 / factor;
         return new Vector2(v.X * f, v.Y * f);
      }

      static public Vector2 operator -(Vector2 v) => new Vector2(-v.X, -v.Y);

      static public Vector2 operator -(Vector2 v1, Vector2 v2) => new Vector2(v1.X - v2.X, v1.Y - v2.Y);

      /// <summary>
      /// Equal when the squared distance is below 1e-12, that is, within 1e-6; EQ uses &lt;= for
      /// the same bound.
      /// </summary>
      static public bool operator ==(Vector2 v1, Vector2 v2) {
         var dx = v1.X - v2.X;
         var dy = v1.Y - v2.Y;
         return dx * dx + dy * dy < 1.0e-12;
      }

      static public bool operator !=(Vector2 v1, Vector2 v2) => !(v1 == v2);

      public readonly string ToS(int decimals = -1) => $"{X.ToS(decimals)},{Y.ToS(decimals)}";
      public readonly Vector3 ToVector3() => new Vector3(X, Y, 0);
      public override string ToString() => $"{X.ToS()},{Y.ToS()}";

      /// <summary>
      /// Uses ToString's formatting when BA.Testing is set, and default double text otherwise.
      /// </summary>
      public string ToCurl() => BA.Testing ? ToString() : $"{X},{Y}";

      public readonly bool EQ(Vector2 b) {
         var dx =   X - b.X;
         var dy =   Y - b.Y;
         return dx * dx + dy * dy <= 1.0e-12;
      }

      public readonly bool EQ(Vector2 b, double delta) {
         var dx =   X - b.X;
         var dy =   Y - b.Y;
         return dx * dx + dy * dy <= delta * delta;
      }

      public readonly double Length => Math.Sqrt(X * X + Y * Y);
      public readonly double LengthSquared => (X * X + Y * Y);
      public readonly bool IsNil => double.IsNaN(X) || double.IsNaN(Y);
      public readonly bool IsZero => X.IsZero() && Y.IsZero();

      // Note: .NET Framework was rounded when comparing, currently matching that:
      private double XRound => Math.Round(X, 6);
      private double YRound => Math.Round(Y, 6);

      /// <summary>
      /// Uses the same rounded values as Equals, so vectors that Equals treats as equal also get
      /// equal hashes.
      /// </summary>
      public override int GetHashCode() => XRound.GetHashCode() + 31 * YRound.GetHashCode();

      public override bool Equals(object obj) {
         // Only a boxed Vector2 can match; null or any other type gives false.
         if(obj == null || !obj.GetType().Equals(typeof(Vector2)))
            return false;

         return Equals((Vector2)obj);
      }

      /// <summary>
      /// X values of 4e-7 and 6e-7 round to 0 and 0.000001, so Equals is false here even though ==
      /// is true.
      /// </summary>
      public bool Equals(Vector2 other) => XRound == other.XRound && YRound == other.YRound;
      static private unsafe Vector2 FromByteStm(ByteStm stm) { Vector2 v; stm.Read(&v, sizeof(Vector2)); return v; }
      static private unsafe void ToByteStm(Vector2 vec, ByteStm stm) => stm.Write(&vec, sizeof(Vector2));

      static public explicit operator Point2(Vector2 v) => new Point2(v.X, v.Y);
   }  //... struct Vector2
}
