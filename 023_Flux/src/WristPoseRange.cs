/*
 * An immutable pair of start and end wrist poses. The ranges can be merged, built from two
 * vectors, shifted by half-turns, or split at a lie. Building from vectors picks the end's
 * descriptor variant nearest the start, and splitting shares the slice pose between both halves.
 */
using System.Linq;

namespace Flux
{
   internal class   WristPoseRange  {
      public WristPoseRange(WristPose start, WristPose end) => (Start, End) = (start, end);

      /// <summary>
      /// Only the first range's start and the last range's end are used. An empty input throws from
      /// First.
      /// </summary>
      public static WristPoseRange Create(System.Collections.Generic.IEnumerable<WristPoseRange> poseRanges) 
        => new WristPoseRange(poseRanges.First().Start, poseRanges.Last().End);

      /// <summary>Returns a PoseRange for the motion required to move the end point from A to B using a given transform. Closest pose descirptor variant is taken.</summary>
      public static WristPoseRange Create(OffsetWristXform wfm, Vector3 a, Vector3 b)
      {
         WristPose startPose = wfm.ComputeWristPose(a);
         // Choosing the end relative to the start keeps the range from being described the long
         // way round.
         return new WristPoseRange(startPose, wfm.ComputeWristPose(b).GetNearestPoseDescVariant(startPose));
      }

      /* -------------------------------------------------------------------------------- */

      public WristPose Start { get; }
      public WristPose End { get; }

      /* -------------------------------------------------------------------------------- */

      public WristPoseRange SpiralShifted180(int n180) 
         => n180 == 0 ? this : new WristPoseRange(Start.SpiralShifted180(n180), End.SpiralShifted180(n180));

      /* -------------------------------------------------------------------------------- */

      public WristPoseRange EndPoseUpdated(WristPose endPose) => new WristPoseRange(Start, endPose);
      public WristPoseRange StartPoseUpdated(WristPose startPose) => new WristPoseRange(startPose, End);

      /// <summary>Slices the a command range at a given lie into two new command ranges.</summary>
      public (WristPoseRange New1, WristPoseRange New2) LieSliced(double sliceLie, OffsetWristXform wfm)
      {
         // The slice pose ends the first half and starts the second, so the halves join exactly.
         var wpi         = new WristPoseIntr(wfm, this);
         WristPose slice = wpi.GetLiePose(sliceLie);
         return (EndPoseUpdated(slice), StartPoseUpdated(slice));
      }

      /* -------------------------------------------------------------------------------- */

      public override string ToString() => $"Start ({Start.Swivel.R2D().ToS(2)}, {Start.Swing.R2D().ToS(2)}) End ({End.Swivel.R2D().ToS(2)}, {End.Swing.R2D().ToS(2)})";

      /* -------------------------------------------------------------------------------- */
   }
}
