/*
 * A tolerance band given as a negative and a positive offset from a reference value, read from and
 * written as text in the form "neg:pos".
 */
using System;
using System.Linq;

namespace Flux
{
   //Meant to be both +/-
   [AuPrimitive]
   public struct FTolerance
   {
      public float Neg;
      public float Pos;

      /// <summary>
      /// Text with fewer than two colon-separated parts gives a zero band.
      /// </summary>
      public FTolerance(string s) {
         float[] fs = s.Split(':').Select(a => a.ToFloat(0)).ToArray();
         if(fs.Length >= 2) {
            Neg = fs[0]; Pos = fs[1];
         } else {
            Neg = Pos = 0;
         }
      }

      public FTolerance(double neg, double pos) {
         // Neg must be zero or below and Pos zero or above.
         if(neg > 0 || pos < 0)
            throw new ArgumentException("Invalid FTolerance");

         Neg = (float)neg; Pos = (float)pos;
      }

      public override string ToString() => $"{Neg}:{Pos}";

      /// <summary>
      /// Both bounds are inclusive: with Neg -0.5 and Pos 0.25 around 5, values from 4.5 to 5.25
      /// pass.
      /// </summary>
      public bool Valid(double refValue, double checkValue) => 
         (checkValue >= refValue + Neg && checkValue <= refValue + Pos);
   }
}
