using Flux.API;
using System;

namespace Dradetor.LST
{
   internal partial class LSTContour
   {
      /// <summary>
      /// Where a length along the contour falls: the segment index plus the fraction of that
      /// segment; a length at or beyond the total gives the segment count.
      /// </summary>
      private double GetLieFromLength(double length)
      {
         for (int i = 0; i < Segs.Count; i++)
         {
            var segLen = Segs[i].Length;
            if (length >= segLen)
               length -= segLen;
            else
               return i + length / segLen;
         }
         return Segs.Count;
      }
   }

   internal partial class LSTSegment
   {
      /// <summary>Radius of an arc (distance from the centre to the start).</summary>
      public double Radius => Math.Sqrt((A.X - Cen.X) * (A.X - Cen.X) + (A.Y - Cen.Y) * (A.Y - Cen.Y));

      /// <summary>Length of the segment: the chord of a line, the arc length of an arc.</summary>
      public double Length => IsCurved
         ? Radius * AngularSpan
         : Math.Sqrt((B.X - A.X) * (B.X - A.X) + (B.Y - A.Y) * (B.Y - A.Y));

      /// <summary>
      /// The angles of the start and end points about the centre, with the end on the side the
      /// arc travels to (above the start for CCW, below it for CW).
      /// </summary>
      public void GetStartAndEndAngles(out double aStart, out double aEnd)
      {
         aStart = Math.Atan2(A.Y - Cen.Y, A.X - Cen.X);
         aEnd = Math.Atan2(B.Y - Cen.Y, B.X - Cen.X);
         if (IsCircle)
            aEnd = aStart + (IsCCW ? 2 : -2) * Math.PI;
         else if (IsCCW && aEnd < aStart)
            aEnd += 2 * Math.PI;
         else if (!IsCCW && aEnd > aStart)
            aEnd -= 2 * Math.PI;
      }

      /// <summary>The point at a fraction (0 to 1) of the way along the segment.</summary>
      public Point2 GetPointAt(double t)
      {
         if (!IsCurved)
            return new Point2(A.X + (B.X - A.X) * t, A.Y + (B.Y - A.Y) * t);
         GetStartAndEndAngles(out var aStart, out var aEnd);
         var a = aStart + (aEnd - aStart) * t;
         var r = Radius;
         return new Point2(Cen.X + r * Math.Cos(a), Cen.Y + r * Math.Sin(a));
      }
   }
}
