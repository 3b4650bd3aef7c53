using Flux.API;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dradetor.LST
{
   /// <summary>
   /// Processes single contours with the knowledge of different types of block tables.
   /// </summary>
   internal partial class LSTContour
   {
      /// <summary>
      /// The cut info id entity.
      /// </summary>
      public readonly int Id = 0;

      /// <summary>
      /// Pass through temp storage for segments - to and from the LSTFile.
      /// </summary>
      private readonly List<LSTSegment> mSegs;

      // Will be needed to calc time
      private readonly double mTotalContourLength;
      private readonly double mFinalCutTriggerPoint;
      private readonly double mSledGapStart;
      private readonly double mSledGapEndMin;
      private readonly double mSledGapEndMax;
      private readonly int mValidParamFlags;
      private double mVelocity;
      private double mAcceleration;

      private int mSledGapClosingDAD;
      private int mFinalCutDAD;
      private double mTotalTime;

      /// <summary>
      /// Initialises for a given ID.
      /// </summary>
      /// <param name="owner">The file holding the LASER_CUT_INFO table.</param>
      /// <param name="velocity">Set processing cut speed.</param>
      /// <param name="acceleration">Set processing cut acceleration.</param>
      /// <param name="id">Id to find in LASER_CUT_INFO columns.</param>
      public LSTContour(LSTFile owner, double velocity, double acceleration, int id)
      {
         Id = id;

         mVelocity = velocity;
         mAcceleration = acceleration;

         mSegs = new List<LSTSegment>();

         // Id 0 means no LASER_CUT_INFO row is looked up, so every cut-info field keeps its
         // default of 0; any other id that has no row in column 10 throws.
         if (id != 0)
         {
            var ci = owner.Tables["LASER_CUT_INFO"];
            int iRow = ci.FindRow(10, id);
            if (iRow is -1)
               throw new InvalidOperationException($@"Id {id} not found in LASER_CUT_INFO");

            var row = ci.Rows[iRow];

            mTotalContourLength = row.GetD(20);
            mFinalCutTriggerPoint = row.GetD(30);
            mSledGapEndMin = row.GetD(40);
            mSledGapEndMax = row.GetD(50);
            mValidParamFlags = row.GetN(80);
            mSledGapStart = row.GetD(90);

            // When the STD_OPENING bit is clear, the stored column 90 value is ignored and the
            // file's standard sled opening is used in its place.
            if ((mValidParamFlags & (int)LSTRow.EValidMask.STD_OPENING) is 0)
            {
               mSledGapStart = owner.StdSledOpening;
            }

            // Only the two shut bits are compared: BIT1 alone pins the end gap to the minimum,
            // BIT2 alone pins it to the maximum, and with both or neither set the min..max range
            // is kept as read.
            if ((mValidParamFlags & ((int)LSTRow.EValidMask.SLED_GAP_SHUT_BIT1 | (int)LSTRow.EValidMask.SLED_GAP_SHUT_BIT2)) is (int)LSTRow.EValidMask.SLED_GAP_SHUT_BIT1)
            {
               // Fix end distance
               mSledGapEndMax = mSledGapEndMin;
            }
            else if ((mValidParamFlags & ((int)LSTRow.EValidMask.SLED_GAP_SHUT_BIT1 | (int)LSTRow.EValidMask.SLED_GAP_SHUT_BIT2)) is (int)LSTRow.EValidMask.SLED_GAP_SHUT_BIT2)
            {
               // Use max end dist
               mSledGapEndMin = mSledGapEndMax;
            }
         }
      }

      /// <summary>
      /// Make copy with a new list of segments.
      /// </summary>
      /// <param name="segs">Segs to override the old list.</param>
      private LSTContour(LSTContour old, List<LSTSegment> segs)
      {
         // The copy takes the cut-info values and both DAD values from the source, but mTotalTime
         // starts again at 0 on every copy.
         mVelocity = old.mVelocity;
         mAcceleration = old.mAcceleration;
         Id = old.Id;
         mSegs = segs;
         mTotalContourLength = old.mTotalContourLength;
         mFinalCutTriggerPoint = old.mFinalCutTriggerPoint;
         mSledGapEndMin = old.mSledGapEndMin;
         mSledGapEndMax = old.mSledGapEndMax;
         mValidParamFlags = old.mValidParamFlags;
         mSledGapStart = old.mSledGapStart;
         mFinalCutDAD = old.mFinalCutDAD;
         mSledGapClosingDAD = old.mSledGapClosingDAD;
      }

      /// <summary>
      /// Used to load segments as loading.
      /// </summary>
      public List<LSTSegment> Segs => mSegs;

      /// <summary>
      /// Merges pre and post contours either side of where we know we want to place the LTP lift.
      /// </summary>
      /// <param name="pre">The pre contour</param>
      /// <param name="post">The post contour</param>
      public void ConcatAndSet(LSTContour pre, LSTContour post)
      {
         // Segs is cleared first, so pre or post must not be this same contour, or its segments
         // are lost before they are copied in.
         Segs.Clear();
         Segs.AddRange(pre.Segs);
         Segs.AddRange(post.Segs);

         // The time is summed, never recalculated from the joined segments.
         mTotalTime = pre.mTotalTime + post.mTotalTime;
      }

      /// <summary>
      /// Gets the point a given distance along the length of the contour.
      /// </summary>
      /// <remarks>This is the code for sweeping along a path.</remarks>
      /// <param name="len">The distance to traverse.</param>
      /// <returns>The pt after traversing <paramref name="len"/></returns>
      private Point2 GetPointAtLength(double len)
      {
         // This walks the segments subtracting each length; e.g. lengths 3 and 5 with len 4 give
         // the point at 1/5 of the second segment.
         foreach (var seg in Segs)
         {
            var segLen = seg.Length;
            // A segment of zero length is always skipped by the >= test, so GetPointAt never
            // divides by zero here.
            if (len >= segLen)
               len -= segLen;
            else
               return seg.GetPointAt(len / segLen);
         }
         // A length at or beyond the total gives the last end point; an empty segment list throws
         // here.
         return Segs[Segs.Count - 1].B;
      }

      /// <summary>
      /// Splits the contour at a given length.
      /// </summary>
      /// <param name="length">The length.</param>
      /// <param name="pre">The pre contour - up to the given length.</param>
      /// <param name="post">The post - the rest.</param>
      private void Split(double length, out LSTContour pre, out LSTContour post)
      {
         // The lie is a segment index plus a fraction; e.g. 2.25 means a quarter of the way along
         // segment 2.
         double lie = GetLieFromLength(length);
         var preSegs = new List<LSTSegment>();
         var postSegs = new List<LSTSegment>();
         int iSeg = (int)lie;
         double miss = lie - iSeg;
         // Fractions within 1e-5 of either end snap to a boundary so no near-zero slice is made;
         // e.g. 1.999995 becomes index 2 with no split.
         if (miss < 0.00001)
            miss = 0.0;
         else if (miss > 0.99999)
         {
            miss = 0.0;
            iSeg++;
         }
         // A fraction that is not zero cuts one segment in two: pre ends with its head slice and
         // post starts with its tail slice.
         if (miss != 0.0)
         {
            // Split iSeg into pre and post.
            var segToSplit = Segs[iSeg];
            for (int i = 0; i < iSeg; i++)
            {
               preSegs.Add(Segs[i]);
            }
            preSegs.Add(segToSplit.GetSlice(0.0, miss));
            pre = new LSTContour(this, preSegs);

            postSegs.Add(segToSplit.GetSlice(miss, 1.0));
            for (int i = iSeg + 1; i < Segs.Count; i++)
            {
               postSegs.Add(Segs[i]);
            }
            post = new LSTContour(this, postSegs);
         }
         else
         {
            // On a boundary the segments are shared out whole; an index at Segs.Count leaves post
            // empty, and index 0 leaves pre empty.
            for (int i = 0; i < iSeg; i++)
            {
               preSegs.Add(Segs[i]);
            }
            for (int i = iSeg; i < Segs.Count; i++)
            {
               postSegs.Add(Segs[i]);
            }
            pre = new LSTContour(this, preSegs);
            post = new LSTContour(this, postSegs);
         }
      }

      /// <summary>
      /// We have changed the contour, so we need to update
      /// the LASER_CUT_INFO values in the <see cref="LSTFile"/>.
      /// </summary>
      /// <param name="file">The file.</param>
      private void UpdateLaserCutInfo(LSTFile file)
      {
         var ci = file.Tables["LASER_CUT_INFO"];
         int iRow = ci.FindRow(10, Id);
         // If this Id has no row, nothing is written.
         if (iRow != -1)
         {
            // The data line is edited as raw text, so any other field on that line stays as it was
            // read.
            int daLine = ci.DALines[iRow];
            var fields = file.Text[daLine].Split(',').ToList();
            // The list is padded to one more than the column count because column values start at
            // field 1, after the leading DA tag.
            while (fields.Count <= ci.Cols.Count)
               fields.Add("");
            int iFld = ci.FindColumn(100);
            // FindColumn gives a column index, and the +1 moves past the DA field; a missing
            // column would make this index wrong.
            fields[iFld + 1] = mSledGapClosingDAD.ToString();
            iFld = ci.FindColumn(110);
            fields[iFld + 1] = mFinalCutDAD.ToString();
            // Only the first data line of the row is rewritten; if the row went on over several
            // lines, the later lines are left as they are.
            file.Text[daLine] = string.Join(",", fields);
         }
      }
   }

   internal partial class LSTSegment
   {
      /// <summary>
      /// Start point
      /// </summary>
      public readonly Point2 A;

      /// <summary>
      /// End point.
      /// </summary>
      public readonly Point2 B;

      /// <summary>
      /// Arc center point.
      /// </summary>
      public readonly Point2 Cen;

      /// <summary>
      /// Is arc segment.
      /// </summary>
      public readonly bool IsCurved;

      /// <summary>
      /// The direction of travel of an arc.
      /// </summary>
      public readonly bool IsCCW;

      /// <summary>
      /// Arc is a full circle
      /// </summary>
      public readonly bool IsCircle;

      /// <summary>
      /// Construct a straight segment.
      /// </summary>
      /// <param name="a">The starting point</param>
      /// <param name="b">The ending point</param>
      public LSTSegment(Point2 a, Point2 b)
      {
         A = a;
         B = b;
      }

      /// <summary>
      /// Construct a curved segment.
      /// </summary>
      /// <param name="a">The starting point</param>
      /// <param name="b">The ending point</param>
      /// <param name="cen">The center of the arc.</param>
      /// <param name="ccw">Direction (positive angle change)</param>
      /// <param name="fullCircle">It is a full circle.</param>
      public LSTSegment(Point2 a, Point2 b, Point2 cen, bool ccw, bool fullCircle = false)
      {
         A = a;
         B = b;
         Cen = cen;
         IsCurved = true;
         IsCCW = ccw;
         IsCircle = fullCircle;
      }

      /// <summary>
      /// Gets the angular span (always positive).
      /// </summary>
      public double AngularSpan
      {
         get
         {
            // A full circle has equal start and end points, so the angle difference would be 0; it
            // is given as 2π instead.
            if (IsCircle)
               return 2 * Math.PI;

            GetStartAndEndAngles(out var aStart, out var aEnd);
            return Math.Abs(aEnd - aStart);
         }
      }

      /// <summary>
      /// Merges two segments into one - for remerging after splitting where needed.
      /// </summary>
      /// <param name="next">The other segment.</param>
      /// <returns>A segment joining our beginning point to 'Next's end.</returns>
      public LSTSegment Concat(LSTSegment next)
      {
         // The arc centre and direction come from this segment only and the full-circle flag is
         // dropped, so this only holds when next lies on the same line or arc.
         return IsCurved
            ? new LSTSegment(A, next.B, Cen, IsCCW)
            : new LSTSegment(A, next.B);
      }

      /// <summary>
      /// Gets a slice of this segment between 2 normalised lengths.
      /// </summary>
      /// <param name="start">Start</param>
      /// <param name="end">End</param>
      /// <returns>The slice.</returns>
      public LSTSegment GetSlice(double start, double end)
      {
         // The slice bounds are fractions of this segment from 0 to 1, not lengths.
         var a = GetPointAt(start);
         var b = GetPointAt(end);
         // A slice is never marked as a full circle, even when sliced from 0 to 1 of a circle.
         return IsCurved
            ? new LSTSegment(a, b, Cen, IsCCW)
            : new LSTSegment(a, b);
      }
   }
}
