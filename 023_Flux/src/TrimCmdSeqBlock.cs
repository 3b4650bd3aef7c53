/*
 * Defines the abstract base for offset-wrist command blocks and the trim-cut block. The base
 * supplies a posture interpolator built from Tech and FanCmds. TrimCmdSeqBlock takes at most one
 * approach command plus the owner's cut commands. It chains their poses so that each pose is the
 * descriptor variant nearest the previous one. It then normalizes the sequence, shifts it toward a
 * reference swivel, and reports an error if the first swivel is still off by more than 90°. Length
 * and PoseRange are computed last.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
   internal abstract class OffsetWristCmdSeqBlockBase {
      public abstract double Length { get; }
      public abstract WristPoseRange PoseRange { get; }
      public abstract IReadOnlyList<FanCmd> FanCmds { get; }

      public abstract TrimTech Tech { get; }

      public abstract Mesh3 CreateFenceMesh(double startHeight, double height);

      /* -------------------------------------------------------------------------------- */

      public FanCmdSeqPostureIntr GetSimPostureIntr() => new FanCmdSeqPostureIntr(Tech, FanCmds);

      /* -------------------------------------------------------------------------------- */
   }

   internal class   TrimCmdSeqBlock  : OffsetWristCmdSeqBlockBase {
      private List<FanCmd> mFanCmds;

      private TrimCmdSeqBlock(TrimCutCAM trimCut, double refSwivel)
      {
         Owner = trimCut;
         // Owner must be assigned first, because CreateTrimcutFanCmds and Tech both read it.
         mFanCmds = CreateTrimcutFanCmds().ToList();
         
         // Gives Count+1 poses: every start pose plus the final end pose. For example, 3 commands
         // yield 4 poses.
         var poseSeq1 = mFanCmds.Select(a => a.PoseRange.Start).ToList();
         poseSeq1.Add(mFanCmds.Last().PoseRange.End);
         // Each pose is replaced by its descriptor variant nearest the previously chosen one, so
         // equivalent swivel/swing descriptions do not jump between commands.
         var poseSeq2 = new List<WristPose> { poseSeq1.First() };
         foreach (var pose in poseSeq1.Skip(1))
            poseSeq2.Add(pose.GetNearestPoseDescVariant(poseSeq2.Last()));

         // Command i takes chained poses i and i+1, so each command's end equals the next
         // command's start.
         for (int i = 0; i < mFanCmds.Count; i++) {
            var startpose = poseSeq2[i + 0]; // POSE is STARTPOSE
            var endpose   = poseSeq2[i + 1];
            mFanCmds[i]   = mFanCmds[i].EndPoseUpdated(endpose).StartPoseUpdated(startpose);
         }

         // Normalization works over the owner's vertical-planar command ranges. The shift then
         // moves the whole sequence by half-turns when the first swivel is more than 90° from
         // refSwivel.
         mFanCmds = SubPoseRun.PoseNormalized(mFanCmds, Owner.GetVerticalPlanarCmdRanges().ToList()).ToList();
         mFanCmds = WristPose.GetShifted(mFanCmds, refSwivel).ToList();

         var fPose = mFanCmds.First().GetOffsetPosture(0.0).Pose;
         // Uses the same 90° tolerance as GetShifted. It only writes an error message and does not
         // throw.
         if (Math.Abs(fPose.Swivel - refSwivel) > Math.PI / 2.0 + 1e-6)
            FX.Out(EOut.Error, $"Condition fail: Trimcut pose spirals out by {Math.Abs(fPose.Swivel - refSwivel).R2D().ToS(2)}");

         /* -------------------------------------------------------------------------------- */

         Length    = FanCmds.Sum(a => a.Length);
         PoseRange = WristPoseRange.Create(FanCmds.Select(a => a.PoseRange));
      }

      /// <summary>
      /// Only the reference pose's swivel is used.
      /// </summary>
      public TrimCmdSeqBlock(TrimCutCAM trimCut, WristPose refPose) : this(trimCut, refPose.Swivel) { }

      /* -------------------------------------------------------------------------------- */

      public override TrimTech Tech => Owner.Tech;

      public TrimCutCAM Owner { get; }

      public override double Length { get; }

      public override IReadOnlyList<FanCmd> FanCmds => mFanCmds;

      public override WristPoseRange PoseRange { get; }

      /// <summary>
      /// The first posture is at offset 0; the last is at the last command's full length.
      /// </summary>
      public WristPosture GetFirstPosture() => mFanCmds.First().GetOffsetPosture(0);
      public WristPosture GetLastPosture() => mFanCmds.Last().GetOffsetPosture(mFanCmds.Last().Length);

      /* -------------------------------------------------------------------------------- */

      public IEnumerable<Point3> GetCmdExtentPegLines(double height)
         => FanCmd.GetCmdExtentPegLines(Owner.Contour.CmdContour.GetFanCmds(), 0.0, height);

      public (Mesh3 LowMesh, Mesh3 SlbMesh, Mesh3 MidMesh) CreateFenceMeshes(double startHeight, double height)
         => FanCmd.CreateCmdSweepMeshes(FanCmds, startHeight, height);

      public (Mesh3 seperationIssueMesh, Mesh3 clusterMesh) CreateIssueMeshes(double startHeight, double height)
         => Owner.CreateIssueMeshes(startHeight, height);

      /* -------------------------------------------------------------------------------- */

      private IEnumerable<FanCmd> CreateTrimcutFanCmds()
      {
         var firstCmdPose = Owner.GetCutFanCmds().First().PoseRange.Start;
         return CreateApproachFanCmds(firstCmdPose).Concat(Owner.GetCutFanCmds());
      }

      private IEnumerable<FanCmd> CreateApproachFanCmds(WristPose entryPose)
      {
         var stanceC = Owner.ComposeApproachIntentSeq().ToList();
         // No approach items leaves only the cut commands. More than one throws
         // NotSupportedException.
         if (stanceC.None())
            yield break;
         if (stanceC.Count != 1) throw new NotSupportedException();

         foreach (var stance in stanceC)
            yield return new FanCmd(Tech, stance, null);
      }

      public override Mesh3 CreateFenceMesh(double startHeight, double height)
         => FanCmd.CreateCmdSweepMesh(FanCmds, startHeight, height);

   }
}
