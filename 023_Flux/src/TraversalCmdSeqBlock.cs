/*
 * Builds a traversal move between two wrist postures as a chain of fan commands. Start and end
 * postures are turned into stances through the machine's offset-wrist transform and handed to
 * SimpleTraverseComputer for waystances. Each pair of waystances becomes a line intent whose
 * distance range carries on from the running offset. Pose ranges are then assigned according to
 * fromHome, and Length and PoseRange are derived from the finished list.
 */
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
   internal class   TraversalCmdSeqBlock  : OffsetWristCmdSeqBlockBase {
      private readonly List<FanCmd> mFanCmds;

      /* -------------------------------------------------------------------------------- */

      public TraversalCmdSeqBlock(TrimTech tech, WristPosture fromPosture, WristPosture toPosture, bool? fromHome)
      {
         // Tech must be set first, because GetTraversalFanCmds reads it for the waystances and for
         // every FanCmd it yields.
         Tech = tech;
         // The generator body runs only here: ToList enumerates it once. The next line reads
         // FanCmds, which returns mFanCmds, so this assignment must come before it.
         mFanCmds  = GetTraversalFanCmds(fromPosture, toPosture, fromHome).ToList();
         // The whole block's range runs from the first command's start pose to the last command's
         // end pose.
         PoseRange = WristPoseRange.Create(FanCmds.Select(a => a.PoseRange));
         Length    = mFanCmds.Sum(a => a.Length);
      }

      /* -------------------------------------------------------------------------------- */

      public override TrimTech Tech { get; }

      /* -------------------------------------------------------------------------------- */

      public override double Length { get; }

      public override IReadOnlyList<FanCmd> FanCmds => mFanCmds;

      public override WristPoseRange PoseRange { get; }

      /* -------------------------------------------------------------------------------- */

      public IEnumerable<Point3> SimplePathLineStrip() => FanCmd.GetCmdPathLines(mFanCmds);

      /// <summary>
      /// A lazy iterator that yields one command per intent and picks its pose range by the
      /// fromHome case. If fewer intents exist than that case indexes, the indexing throws.
      /// </summary>
      private IEnumerable<FanCmd> GetTraversalFanCmds(WristPosture fromPosture, WristPosture toPosture, bool? fromHome)
      {
         // Generate the required intents
         var intents = new List<FanCmdIntentBase>();
         double offset = 0.0;
         // Offsets accumulate along the path. For example, pair distances 2 and 3 give the ranges
         // [0,2] and [2,5].
         GetTraversalWaystances(Tech, fromPosture, toPosture, fromHome).ForEachPair((a, b) => {
            var dif = a.Position.DistTo(b.Position);
            intents.Add(new FanLineCmdIntent(null, new DRange(offset, offset + dif), a, b));
            offset += dif;
         });

         /* -------------------------------------------------------------------------------- */
         if (fromHome is null) {
            // With fromHome null there are five segments: hold the start pose, drop swing to zero
            // at the start swivel, swivel across while vertical, raise to the target pose, and
            // hold the target.
            Debug.Assert(intents.Count == 5, "Condition fail: TraversalCmdSeqBlock (Count == 5)");
            /* -------------------------------------------------------------------------------- */

            WristPose fpv = fromPosture.Pose;
            WristPose toPV = toPosture.Pose;

            var fPosV = fpv.Verticalized();
            var tPosV = toPV.Verticalized();

            yield return new FanCmd(Tech, intents[0], new WristPoseRange(fpv, fpv));
            yield return new FanCmd(Tech, intents[1], new WristPoseRange(fpv, fPosV));
            yield return new FanCmd(Tech, intents[2], new WristPoseRange(fPosV, tPosV));
            yield return new FanCmd(Tech, intents[3], new WristPoseRange(tPosV, toPV));
            yield return new FanCmd(Tech, intents[4], new WristPoseRange(toPV, toPV));
            yield break;
         }

         /* -------------------------------------------------------------------------------- */
         Debug.Assert(intents.Count == 3, "Condition fail: TraversalCmdSeqBlock (Count == 3)");
         /* -------------------------------------------------------------------------------- */

         var fromVert = fromPosture.Pose;
         var toVert = toPosture.Pose;

         // With fromHome true, the first segment already goes from the start pose to the target's
         // verticalized pose. It is followed by the raise to the target and a hold.
         if (fromHome.Value) {
            var toPV2 = toVert.Verticalized();
            yield return new FanCmd(Tech, intents[0], new WristPoseRange(fromVert, toPV2));
            yield return new FanCmd(Tech, intents[1], new WristPoseRange(toPV2, toVert));
            yield return new FanCmd(Tech, intents[2], new WristPoseRange(toVert, toVert));
            yield break;
         }

         /* -------------------------------------------------------------------------------- */

         var fPos = fromVert.Verticalized();
         // With fromHome false: hold the start, verticalize at the start swivel, then move
         // straight from that vertical pose to the target pose.
         yield return new FanCmd(Tech, intents[0], new WristPoseRange(fromVert, fromVert));
         yield return new FanCmd(Tech, intents[1], new WristPoseRange(fromVert, fPos));
         yield return new FanCmd(Tech, intents[2], new WristPoseRange(fPos, toVert));
      }

      /// <summary>
      /// Converts both postures to stances by rebuilding their attitude from the pose with the
      /// machine's OffsetWristXform.
      /// </summary>
      private static IEnumerable<Stance> GetTraversalWaystances(TrimTech tech, WristPosture fromPosture, WristPosture toPosture, bool? fromHome)
      {
         var wft    = tech.TrimMachine.OffsetWristXform;
         Stance fm  = new Stance(fromPosture.Position, wft.ReconstructAttitude(fromPosture.Pose));
         Stance toS = new Stance(toPosture.Position, wft.ReconstructAttitude(toPosture.Pose));
         return SimpleTraverseComputer.GetTraversalWaystances(tech, fm, toS, fromHome);
      }

      /// <summary>
      /// The fence mesh is swept over the stored commands between startHeight and the given height.
      /// </summary>
      public override Mesh3 CreateFenceMesh(double startHeight, double height) 
         => FanCmd.CreateCmdSweepMesh(mFanCmds, startHeight, height);
   }
}
