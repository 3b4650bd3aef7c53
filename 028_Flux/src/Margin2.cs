/*
 * Four float margins stored in the order left, bottom, right, top across 16 bytes, so the stream
 * methods copy the struct's raw bytes. The text form is "0" for an all-zero margin or else four
 * comma-separated values, and ToCurl writes exactly what the string constructor reads.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Flux
{
   [StructLayout(LayoutKind.Explicit, Size = 16)]
   [AuPrimitive]
   public struct Margin2
   {
      [FieldOffset( 0)] public float Left;
      [FieldOffset( 4)] public float Bottom;
      [FieldOffset( 8)] public float Right;
      [FieldOffset(12)] public float Top;

      public readonly bool EQ(Margin2 other) => 
         Left.EQ(other.Left) && Right.EQ(other.Right) && 
         Bottom.EQ(other.Bottom) && Top.EQ(other.Top);

      /// <summary>
      /// Parameters go left, bottom, right, top, matching the field order rather than the order of
      /// the assignments.
      /// </summary>
      public Margin2(double l, double b, double r, double t) { Left = (float)l; Right = (float)r; Bottom = (float)b; Top = (float)t; }

      public Margin2(string value) {
         if(value == "0")
            Left = Right = Bottom = Top = 0;
         else {
            // Expects four values in Left,Bottom,Right,Top order; the value "0" was handled above.
            var fs = value.Split(',').Select(a => a.ToFloat(0)).ToArray();

            Left = fs[0];
            Bottom = fs[1];
            Right = fs[2];
            Top = fs[3];
         }
      }

      public override string ToString() => ToS(3);

      public readonly string ToS(int decimals) => $"{Left.ToS(decimals)},{Bottom.ToS(decimals)},{Right.ToS(decimals)},{Top.ToS(decimals)}";

      public bool IsZero => Left.IsZero() && Right.IsZero() && Bottom.IsZero() && Top.IsZero();

      static public Margin2 Zero = new Margin2(0, 0, 0 ,0);

      /// <summary>
      /// Scales every side; a factor of 2 turns 1,2,3,4 into 2,4,6,8.
      /// </summary>
      static public Margin2 operator*(Margin2 margin, double f) => 
         new Margin2(margin.Left * f, margin.Bottom * f, margin.Right * f, margin.Top * f); 

      public string ToCurl() => IsZero ? "0" : $"{Left},{Bottom},{Right},{Top}";
      /// <summary>
      /// Reads the 16 bytes in field order, so the stream must have been written by ToByteStm.
      /// </summary>
      static public unsafe Margin2 FromByteStm(ByteStm stm) { Margin2 m; stm.Read(&m, 16); return m; }
      static public unsafe void ToByteStm(Margin2 m, ByteStm stm) => stm.Write(&m, 16);
   }
}
