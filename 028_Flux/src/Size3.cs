/*
 * A float size in three dimensions packed into 12 bytes for raw copying to and from a ByteStm. Its
 * text form uses "x" between the numbers, as in "1x2x3"; the string constructor reads that form
 * and ToCurl writes it.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Flux
{
   [StructLayout(LayoutKind.Explicit, Size = 12)]
   [AuPrimitive]
   public struct Size3
   {
      public static Size3 Zero = new Size3(0, 0, 0);

      [FieldOffset(0)]
      public float X;

      [FieldOffset(4)]
      public float Y;

      [FieldOffset(8)]
      public float Z;

      public Size3(double x, double y, double z) {
         X = (float)x; Y = (float)y; Z = (float)z;
      }

      public Size3(string value) {
         // Needs at least three x-separated numbers, in X, Y, Z order.
         double[] ds = value.Split('x').Select(v => v.ToDouble()).ToArray();
         X = (float)ds[0];
         Y = (float)ds[1];
         Z = (float)ds[2];
      }

      /// <summary>
      /// Takes the bound's extent on each axis; a bound from (1,2,3) to (4,6,9) gives 3x4x6.
      /// </summary>
      public Size3(Bound3 b) : this(b.XMax - b.XMin, b.YMax - b.YMin, b.ZMax - b.ZMin) { }

      public void Deconstruct(out float x, out float y, out float z) => (x, y, z) = (X, Y, Z);

      static public Size3 operator*(Size3 s, double f) => new Size3(s.X * f, s.Y * f, s.Z * f);
      /// <summary>
      /// Division by zero follows floating-point rules and gives infinities or NaN rather than
      /// throwing.
      /// </summary>
      static public Size3 operator/(Size3 s, double f) => new Size3(s.X / f, s.Y / f, s.Z / f);

      public override string ToString() => ToS(2);
      public Size3 Round(int decimals) => new Size3(X.Round(decimals), Y.Round(decimals), Z.Round(decimals));

      /// <summary>
      /// threshold applies to each axis separately, not to the combined distance.
      /// </summary>
      public readonly bool EQ(Size3 other, double threshold) => X.EQ(other.X, threshold) && Y.EQ(other.Y, threshold) && Z.EQ(other.Z, threshold);
      public readonly string ToS(int decimals) => $"{X.ToS(decimals)}x{Y.ToS(decimals)}x{Z.ToS(decimals)}";

      public string ToCurl() => $"{X}x{Y}x{Z}";
      public readonly bool IsZero => X.EQ(0) && Y.EQ(0) && Z.EQ(0);

      static public unsafe void ToByteStm(Size3 size, ByteStm stm) => stm.Write(&size, 12);
      static public unsafe Size3 FromByteStm(ByteStm stm) { Size3 s; stm.Read(&s, 12); return s; }
   }  //...struct Size3
}
