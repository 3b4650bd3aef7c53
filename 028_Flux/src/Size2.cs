/*
 * A float width and height packed into 8 bytes, written to and read from a ByteStm as raw bytes.
 * Its text form uses an "x" between the two numbers, as in "3x4", both in the string constructor
 * and in ToCurl and ToS.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Flux
{
   [StructLayout(LayoutKind.Explicit, Size = 8)]
   [AuPrimitive]
   public struct Size2 {
      public static Size2 Zero = new Size2(0,0);
      /// <summary>Another name of Zero.</summary>
      public static Size2 Empty => Zero;

      [FieldOffset(0)]
      public float X;

      [FieldOffset(4)]
      public float Y;

      public Size2(double x, double y) { X = (float)x; Y = (float)y; }

      public void Deconstruct(out double x, out double y) { x = X; y = Y; }

      public float Area => X * Y;
      /// <summary>
      /// Length of the diagonal; for 3x4 it is 5.
      /// </summary>
      public double Diag => Math.Sqrt(X * X + Y * Y);

      public bool IsZero => X.IsZero() && Y.IsZero();

      /// <summary>
      /// Treats (X, Y) as a vector, rotates it by angle in radians and keeps absolute values; 2x1
      /// turned by π/2 gives -1 and 2, returned as 1x2.
      /// </summary>
      public Size2 Rotate(double angle) {
         double cos = Math.Cos(angle);
         double sin = Math.Sin(angle);

         double rx = X * cos - Y * sin;
         double ry = X * sin + Y * cos;
         return new Size2(Math.Abs(rx), Math.Abs(ry));
      }

      public Size2(string value) {
         // Needs at least two x-separated numbers; any further parts are ignored.
         double[] ds = value.Split('x').Select(v => v.ToDouble()).ToArray();
         X = (float) ds[0];
         Y = (float) ds[1];
      }

      /// <summary>
      /// Each side is checked against threshold on its own.
      /// </summary>
      public readonly bool EQ(Size2 other, double threshold) => X.EQ(other.X, threshold) && Y.EQ(other.Y, threshold);

      public override string ToString() => ToS(2);
      public readonly string ToS(int decimals) => X.ToS(decimals) + "x" + Y.ToS(decimals);

      static public Size2 operator*(Size2 size, double f) => new Size2(size.X * f, size.Y * f);

      public string ToCurl() => $"{X}x{Y}";

      static public unsafe void ToByteStm(Size2 size, ByteStm stm) => stm.Write(&size, 8);
      static public unsafe Size2 FromByteStm(ByteStm stm) { Size2 s; stm.Read(&s, 8); return s; }
   }  //... struct Size2
}
