/*
 * TrimCmdInspection wraps one FanCmd for display. It exposes the command's end poses,
 * interpolation type, length, linearity, sweep mesh and a one-command simulation interpolator.
 * TrimCmdSeqPresenter holds a TrimCmdSeqBlock, lazily builds one inspection per command, and on
 * each SetCmdSeq refreshes those inspections and recomputes the issue meshes at the
 * ProximityStatus layer.
 */
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
   internal   class   TrimCmdInspection  : SelectableObjBase {
      private FanCmd mCmd;

      public TrimCmdInspection(FanCmd cmd) => mCmd = cmd;

      /* -------------------------------------------------------------------------------- */

      public TrimTech Tech => mCmd.Tech;

      /* -------------------------------------------------------------------------------- */

      public WristPose PoseA => mCmd.PoseRange.Start;
      public WristPose PoseB => mCmd.PoseRange.End;

      /// <summary>
      /// A new WristPoseIntr is built on every read, from the machine's offset-wrist transform and
      /// the command's pose range.
      /// </summary>
      public WristPoseIntr.IntrTypes PoseIntrType =>
         new WristPoseIntr(mCmd.Tech.TrimMachine.OffsetWristXform, mCmd.PoseRange).IntrType;

      /* -------------------------------------------------------------------------------- */
      public double CmdLength => mCmd.Length;

      public bool? IsPathLinear => mCmd.IsPathLinear;

      /* WRITE CMD DISPLAY CODE -------------------------------------------------------------------------------- */

      public Mesh3 CreateDisplayMesh(double height) => FanCmd.CreateCmdSweepMesh(mCmd, height);

      /* -------------------------------------------------------------------------------- */

      public void SetContent(FanCmd cmd)
      {
         mCmd = cmd;
         InvalidateVisual();
      }

      /* -------------------------------------------------------------------------------- */

      public FanCmdSeqPostureIntr GetSimPostureIntr() => new FanCmdSeqPostureIntr(Tech, 
         new[] { mCmd });

      /// <summary>
      /// True maps to linear, false to arc, and null to piecewise-linear.
      /// </summary>
      public string GetNcCmdName() => mCmd.IsPathLinear == true ? "Linear cmd" :
         mCmd.IsPathLinear == false ? "Arc cmd" : "Pwl cmd";
   }

   internal class   TrimCmdSeqPresenter  : SelectableObjBase {
      private TrimCmdSeqBlock _cmdSeq;
      private List<TrimCmdInspection> _cmdInfos;

      /// <summary>
      /// Routing through SetCmdSeq means IssueMeshes is filled from construction onward.
      /// </summary>
      public TrimCmdSeqPresenter(TrimCmdSeqBlock cmdSeq) => SetCmdSeq(cmdSeq);

      /* -------------------------------------------------------------------------------- */

      public TrimCmdSeqBlock CmdSeq {
         get => _cmdSeq;
         // Clearing the cache makes the next CmdInfos read rebuild the inspections from the new
         // block.
         private set {
            _cmdSeq = value;
            _cmdInfos = null;
            InvalidateVisual();
         }
      }

      /// <summary>
      /// Built on first read and then cached until CmdSeq is set again.
      /// </summary>
      public IReadOnlyList<TrimCmdInspection> CmdInfos =>
         _cmdInfos ?? (_cmdInfos = CmdSeq.FanCmds.Select(a => new TrimCmdInspection(a)).ToList());

      public (Mesh3 seperationIssueMesh, Mesh3 clusterMesh) IssueMeshes { get; private set; }

      /* -------------------------------------------------------------------------------- */

      public void SetCmdSeq(TrimCmdSeqBlock cmdSeq)
      {
         CmdSeq = cmdSeq;
         InvalidateVisual();

         // The setter has just cleared the cache, so CmdInfos is rebuilt from these same commands
         // and the counts match. Each inspection then gets its own command again through
         // SetContent, which also invalidates its visual.
         Debug.Assert(CmdSeq.FanCmds.Count == CmdInfos.Count, "Dev check: SetCmdSeq");
         foreach ((var cmd, TrimCmdInspection ci) in CmdSeq.FanCmds.Zip(CmdInfos)) {
            ci.SetContent(cmd);
         }

         IssueMeshes = GetIssueMeshes();

      }

      private (Mesh3 seperationIssueMesh, Mesh3 clusterMesh) GetIssueMeshes()
      {
         // The layer's height and thickness become the mesh's start height and height.
         var (height, layerThickness) = StackedFenceInfo.GetLayerInfo(StackedFenceInfo.Layers.ProximityStatus);
         return CmdSeq.CreateIssueMeshes(height, layerThickness);
      }
   }
}
