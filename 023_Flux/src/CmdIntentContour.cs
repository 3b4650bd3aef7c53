using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux {
  internal class CmdIntentContour {
    public CmdIntentContour(TrimContourCAM contour, Matrix3 assemblyXfm) {
      Contour       = contour;
      mAssemblyXfm      = assemblyXfm;
      // Order matters because the coplanar runs are found from the raw intents, and
      // GetNormalizedCmdIntents reads mCoplanarIntentSeqs. Both fields must be set before line 16.
      var fanCmdIntents = GetFanCmdIntents(this, contour.SurfacePath).ToList();
      mCoplanarIntentSeqs = CoplanarFanCmdIntentSeq.GetCoplanarFanCmdIntents(fanCmdIntents).ToList();
      mFanCmdIntents      = GetNormalizedCmdIntents(this, fanCmdIntents).ToList();
    }

    public TrimTech Tech => Contour.Tech;
    public TrimContourCAM Contour { get; }

    public IEnumerable<FanCmdIntentBase> RecreateCmdIntents(Matrix3 mountXfm, double attitudeTilt) {
      var xfm = mAssemblyXfm * mountXfm;

      // A tilt at or below 1e-6 counts as zero, and the pre-normalized intents are only
      // transformed.
      if (attitudeTilt > 1e-6) {
        var cmdIntents = PlanarFanSeqCurvature.PlanarCurvatureResolved(mFanCmdIntents, mCoplanarIntentSeqs, attitudeTilt)
                                              .ToList();
        cmdIntents = cmdIntents.Select(a => a.Transformed(xfm)).ToList();

        // One map collects replacements from every coplanar run, and intents outside all runs are
        // looked up in it below. Add throws if two runs both yield the same intent.
        var replacementMap = new Dictionary<FanCmdIntentBase, FanCmdIntentBase>();
        foreach (var seq in mCoplanarIntentSeqs.Select(a => a.Transformed(xfm))) {
          var isFirst = false;
          // isFirst flips after the first intent, so only that intent's start attitude is tested
          // for snapping to +Z.
          foreach (var intent in seq.GetRangedCmdIntents(cmdIntents)) {
            var plane = Verticalized(seq.PathPlane);
            var newIntent = intent.AttitudeFanSnapped(plane);
            if (!isFirst) {
              if (newIntent.GetLieStance(0).Attitude.AngleTo(Vector3.ZAxis).EQ(0, PolarAttitudeSnapAngularThreshold))
                newIntent = newIntent.StartAttitudeUpdated(Vector3.ZAxis);
              isFirst = true;
            }
            replacementMap.Add(intent, newIntent);
          }

          // Last() reads the most recently added entry, which is this run's final intent only
          // while the map keeps insertion order. With no removals, Dictionary preserves that
          // order. An empty run would leave the map empty here and Last() throws.
          if (replacementMap.Last().Value.GetLieStance(1).Attitude.AngleTo(Vector3.ZAxis).EQ(0, PolarAttitudeSnapAngularThreshold)) {
            var endIntent = replacementMap.Last().Value.EndAttitudeUpdated(Vector3.ZAxis);
            replacementMap[replacementMap.Last().Key] = endIntent;
          }
        }

        // Intents outside every coplanar run snap each end to +Z on their own. Run members are
        // left alone here because the map already holds their final form.
        for (var c = 0; c < cmdIntents.Count; ++c) {
          var cmdIntent = cmdIntents[c];
          if (!replacementMap.ContainsKey(cmdIntent)) {
            if (cmdIntent.GetLieStance(0).Attitude.AngleTo(Vector3.ZAxis).EQ(0, PolarAttitudeSnapAngularThreshold))
              cmdIntent = cmdIntent.StartAttitudeUpdated(Vector3.ZAxis);
            if (cmdIntent.GetLieStance(1).Attitude.AngleTo(Vector3.ZAxis).EQ(0, PolarAttitudeSnapAngularThreshold))
              cmdIntent = cmdIntent.EndAttitudeUpdated(Vector3.ZAxis);
            cmdIntents[c] = cmdIntent;
          }
        }

        if (replacementMap.Any()) {
          cmdIntents = cmdIntents.Select(a => replacementMap.ContainsKey(a) ? replacementMap[a] : a).ToList();
          // Replaced intents are passed as exclusions, so at a join between a snapped run and a
          // free neighbour the free side is the one that gets adjusted.
          return FixSegEndAttitudes(cmdIntents, replacementMap.Values.ToList());
        }

        return FixSegEndAttitudes(cmdIntents);
      }

      return FixSegEndAttitudes(mFanCmdIntents.Select(a => a.Transformed(xfm)));

      PlaneDef Verticalized(PlaneDef pd) {
        var pdNormalV = pd.Normal;
        var angle     = pdNormalV.AngleTo(Vector3.ZAxis);

        // A plane normal within 10° of horizontal has its Z dropped, so the plane becomes exactly
        // vertical and its fan attitudes are level. For example, a normal of (0.98, 0, 0.17)
        // becomes (1, 0, 0).
        if (angle.EQ(Math.PI / 2, PolarAttitudePlaneSnapAngularThreshold)) {
          pdNormalV = Geo.V3(pdNormalV.X, pdNormalV.Y, 0).Normalized();
          return new PlaneDef(Point3.Zero, pdNormalV);
        }

        return pd;
      }
    }

    public IEnumerable<(DRange offsets, double angle)> GetCoplanarInfo(Matrix3 mountXfm) {
      var xfm = mAssemblyXfm * mountXfm;
      foreach (var seq in mCoplanarIntentSeqs) {
        // This is the tilt of the path plane away from vertical: 0 means the plane's normal is
        // horizontal. Values within 10° report as exactly 0, matching the snap used when intents
        // are recreated.
        var angle = Math.Abs(Vector3.ZAxis.AngleTo(seq.PathPlane.Normal * xfm) - Math.PI / 2);

        yield return (seq.Offsets, angle.EQ(0, PolarAttitudeSnapAngularThreshold) ? 0 : angle);
      }
    }

    private readonly Matrix3                         mAssemblyXfm;
    private readonly List<FanCmdIntentBase>          mFanCmdIntents;
    private readonly List<CoplanarFanCmdIntentSeq>   mCoplanarIntentSeqs;

    #region Static Methods

    private static IEnumerable<FanCmdIntentBase> GetNormalizedCmdIntents(CmdIntentContour ownerIntentContour,
                                                                         IReadOnlyList<FanCmdIntentBase> rawCmdIntents) {
      var replacementMap = new Dictionary<FanCmdIntentBase, FanCmdIntentBase>();
      foreach (var seq in ownerIntentContour.mCoplanarIntentSeqs) {
        foreach (var intent in seq.GetRangedCmdIntents(rawCmdIntents))
          replacementMap.Add(intent, intent.AttitudeFanSnapped(seq.PathPlane));
      }

      if (replacementMap.Any())
        rawCmdIntents = rawCmdIntents.Select(a => replacementMap.ContainsKey(a) ? replacementMap[a] : a).ToList();

      return FixSegEndAttitudes(rawCmdIntents);
    }

    private static IEnumerable<FanCmdIntentBase> GetFanCmdIntents(CmdIntentContour ownerIntentContour, SurfacePath surfPath) {
      foreach (var (curve, offsets, segIndex) in surfPath.SegInfos) {
        if (curve.IsArc && !curve.IsLine) {
          var arc    = (Arc3)curve.GetSimplified(1e-6);
          var center = arc.Center * surfPath.AssemblyXfm;

          // A closed arc has equal start and end, so it cannot carry one start/end stance pair. It
          // is split at the offset midpoint into two half arcs, each given a through point at a
          // quarter turn.
          if (arc.Start.EQ(arc.End)) {
            var normal  = Vector3.ZAxis * arc.Xfm;
            var stanceA = new Stance(arc.Start, normal);
            var stanceB = new Stance(arc.Midpoint, normal);
            var ptA     = arc.Evaluate(Math.PI / 2);
            var ptB     = arc.Evaluate(3 * Math.PI / 2);

            yield return new FanArcCmdIntent(ownerIntentContour, new DRange(offsets.Min, offsets.Mid), stanceA, stanceB, ptA,
                                             center);
            yield return new FanArcCmdIntent(ownerIntentContour, new DRange(offsets.Mid, offsets.Max), stanceB, stanceA, ptB,
                                             center);
          }
          else {
            var (stanceA, stanceB) = surfPath.GetSegEndStances(segIndex, Matrix3.Identity);
            yield return new FanArcCmdIntent(ownerIntentContour, offsets, stanceA, stanceB, arc.Midpoint, center);
          }
        }
        else if (curve.IsLine) {
          var (stanceA, stanceB) = surfPath.GetSegEndStances(segIndex, Matrix3.Identity);
          yield return new FanLineCmdIntent(ownerIntentContour, offsets, stanceA, stanceB);
        }
        else {
          // A curve that is neither line nor arc becomes a polyline sampled at tolerance 1e-6.
          // Only the first and last sample attitudes are kept, and positions define the path.
          var stances = surfPath.GetSegStanceSamples(segIndex, 1e-6, Matrix3.Identity).Select(a => a.Item1).ToList();
          yield return new FanPwlCmdIntent(ownerIntentContour, offsets, stances.First().Attitude, stances.Last().Attitude,
                                           new SamplablePwl3(stances.Select(a => a.Position)));
        }
      }
    }

    /// <summary>
    /// Makes each command's start attitude equal the previous command's end attitude, wrapping from
    /// last to first, so the contour is treated as closed. A single command is compared with
    /// itself. An empty list returns empty.
    /// </summary>
    private static List<FanCmdIntentBase> FixSegEndAttitudes(IEnumerable<FanCmdIntentBase> cmdIntents,
                                                             IList<FanCmdIntentBase> excludeCmdIntents = null) {
      var cmds = cmdIntents.ToList();

      for (var cx = 0; cx < cmds.Count; ++cx) {
        var fromCmdIntent = cmds[cx];
        var toCmdIntent   = cmds[(cx + 1) % cmds.Count];
        var fromStance    = fromCmdIntent.GetLieStance(1);
        var toStance      = toCmdIntent.GetLieStance(0);
        var fromHasAttExc = false;
        var toHasAttExc   = false;

        if (excludeCmdIntents != null) {
          // A command counts as excluded when its offset midpoint falls inside an excluded
          // command's offsets. This matches by offsets rather than by reference, because the list
          // entries were rebuilt.
          fromHasAttExc = excludeCmdIntents.Any(a => a.Offsets.Contains(fromCmdIntent.Offsets.Mid));
          toHasAttExc   = excludeCmdIntents.Any(a => a.Offsets.Contains(toCmdIntent.Offsets.Mid));
        }

        // Only when the target is excluded and the source is not does the source's end give way.
        // Otherwise the target's start follows the source.
        if ((fromHasAttExc && toHasAttExc) || (!fromHasAttExc && !toHasAttExc)) {
          toCmdIntent = toCmdIntent.StartAttitudeUpdated(fromStance.Attitude);
        }
        else if (fromHasAttExc) {
          toCmdIntent = toCmdIntent.StartAttitudeUpdated(fromStance.Attitude);
        }
        else if (toHasAttExc) {
          fromCmdIntent = fromCmdIntent.EndAttitudeUpdated(toStance.Attitude);
        }

        cmds[cx]                    = fromCmdIntent;
        cmds[(cx + 1) % cmds.Count] = toCmdIntent;
      }

      return cmds;
    }

    #endregion

    private static readonly double PolarAttitudePlaneSnapAngularThreshold = (10).D2R();
    private static readonly double PolarAttitudeSnapAngularThreshold      = (10).D2R();
  }

  /// <summary>
  /// Undispatchable FanCmd definition. Represents a generically defined machine Fan command neural of
  /// any technology or process.
  /// </summary>
  internal class FanCmd {
    public FanCmd(TrimTech tech, FanCmdIntentBase cmdIntent, WristPoseRange poseRangeOverride = null) {
      Tech           = tech;
      mCmdIntent    = cmdIntent;
      mPoseRangeOverride = poseRangeOverride;
      // An override replaces the computed pose range. The Updated methods use it to build a new
      // command that keeps the intent but changes the poses.
      PoseRange      = poseRangeOverride ?? cmdIntent.ComputePoseRange(tech.TrimMachine.OffsetWristXform);
      mPoseIntr      = new WristPoseIntr(tech.TrimMachine.OffsetWristXform, PoseRange);
    }

    public TrimTech          Tech      { get; }
    public WristPoseRange    PoseRange { get; }
    public DRange            Offsets   => mCmdIntent.Offsets;
    public double            Length    => mCmdIntent.Length;

    /// <summary>
    /// Polylines give null: they are neither a single line nor an arc.
    /// </summary>
    public bool? IsPathLinear {
      get {
        switch (mCmdIntent) {
          case FanLineCmdIntent:
            return true;
          case FanArcCmdIntent:
            return false;
          case FanPwlCmdIntent:
            return null;
          default:
            throw new NotSupportedException();
        }
      }
    }

    public IEnumerable<Stance> GetFencePegs() {
      var wfm = Tech.TrimMachine.OffsetWristXform;

      // The stride is adjusted from 1 to fit Length evenly. The loop runs strideCount + 1 times so
      // both ends get a peg.
      var (actualStride, strideCount) = TrimUtil.ComputeActualStride(Length, 1);
      var offset                      = 0.0;
      for (var ix = 0; ix <= strideCount; ++ix) {
        var posture = GetOffsetPosture(offset);
        yield return posture.ReconstuctStance(wfm);
        offset += actualStride;
      }
    }

    public IEnumerable<Stance> GetCmdExtentPegs(bool deepPwl = false) {
      if (deepPwl) {
        if (mCmdIntent is FanPwlCmdIntent pwl) {
          foreach (var peg in pwl.GetFencePegs())
            yield return peg;

          yield break;
        }
      }

      yield return mCmdIntent.GetLieStance(0);
      yield return mCmdIntent.GetLieStance(1);
    }

    internal WristPosture GetOffsetPosture(double offset) {
      // Offset is mapped to the lie fraction 0..1. A zero Length makes this divide by zero.
      var lie = offset / mCmdIntent.Length;
      return new WristPosture(mCmdIntent.GetLieStance(lie).Position, mPoseIntr.GetLiePose(lie));
    }

    internal IEnumerable<WristPosture> GetNcPostures(Vector3 ncAdjVector) {
      switch (mCmdIntent) {
        case FanLineCmdIntent:
          yield return GetOffsetPosture(0).Translated(ncAdjVector);
          yield return GetOffsetPosture(Length).Translated(ncAdjVector);
          break;
        case FanArcCmdIntent:
          foreach (var offset in TrimUtil.ComputeStrideOffsets(Length, 1))
            yield return GetOffsetPosture(offset).Translated(ncAdjVector);
          break;
        default:
          foreach (var offset in TrimUtil.ComputeStrideOffsets(Length, 1))
            yield return GetOffsetPosture(offset).Translated(ncAdjVector);
          break;
      }
    }

    internal (Vector3 pos, Vector3 nrm) GetSurfaceInfo(double lie) => mCmdIntent.GetSurfaceInfo(lie);

    public FanCmd EndPoseUpdated(WristPose endPose) => new(Tech, mCmdIntent, PoseRange.EndPoseUpdated(endPose));

    public FanCmd StartPoseUpdated(WristPose startPose) => new(Tech, mCmdIntent, PoseRange.StartPoseUpdated(startPose));

    public FanCmd PoseRangeUpated(WristPoseRange poseRange) => new(Tech, mCmdIntent, poseRange);

    internal (FanCmd firstCmd, FanCmd secondCmd) Sliced(double sliceOffset, OffsetWristXform wfm) {
      var (c1, c2)    = mCmdIntent.Sliced(sliceOffset);
      // The pose range is split at the same fraction as the intent, so both halves stay continuous
      // at the cut.
      var (pr1,  pr2) = PoseRange.LieSliced(sliceOffset / Length, wfm);
      return (new FanCmd(Tech, c1, pr1), new FanCmd(Tech, c2, pr2));
    }

    public IEnumerable<(Point3 pt, double offset)> GetContourSamples(double stride) => mCmdIntent.GetStridePointSamples(stride);

    public Point3 GetStartPosition() => mCmdIntent.GetLieStance(0).Position;
    public Point3 GetEndPosition()   => mCmdIntent.GetLieStance(1).Position;

    public static IEnumerable<Point3> GetCmdExtentPegLines(IEnumerable<FanCmd> fanCmds, double startHeight, double height) {
      var stances = GetCmdExtentPegs(fanCmds);

      return ToLines(stances, startHeight, height);
    }

    public static (Mesh3 meshLines, Mesh3 meshArcs, Mesh3 meshPwl) CreateCmdSweepMeshes(IEnumerable<FanCmd> fanCmds, double startHeight, double height) {
      var cmdLinePegs = fanCmds
             .Where(a => a.mCmdIntent is FanLineCmdIntent);
      var cmdArcPegs = fanCmds
             .Where(a => a.mCmdIntent is FanArcCmdIntent);
      var cmdPwlPegs = fanCmds
                       .Where(a => a.mCmdIntent is FanPwlCmdIntent);
      // Lines, arcs and polylines go into separate meshes so each kind can be drawn on its own.
      return (Mesh3.MakeFenceWall(cmdLinePegs.Select(a => GetFencePegLines(a, startHeight, height).ToList())),
              Mesh3.MakeFenceWall(cmdArcPegs.Select(a => GetFencePegLines(a, startHeight, height).ToList())),
              Mesh3.MakeFenceWall(cmdPwlPegs.Select(a => GetFencePegLines(a, startHeight, height).ToList())));
    }

    public static Mesh3 CreateCmdSweepMesh(IEnumerable<FanCmd> fanCmds, double startHeight, double height) {
      var points = fanCmds.Select(a => ToLines(a.GetFencePegs(), startHeight, height).ToList());
      return Mesh3.MakeFenceWall(points);
    }

    public static Mesh3 CreateCmdSweepMesh(FanCmd fanCmd, double height)
    {
      var points = ToLines(fanCmd.GetFencePegs(), 0, height).ToList();
      return Mesh3.MakeFenceWall(points);
    }

    public static IEnumerable<Point3> GetCmdPathLines(IEnumerable<FanCmd> fanCmds) {
      var stances = GetFencePegStances(fanCmds);
      return stances.Select(a => a.Position);
    }

    private static IEnumerable<Stance> GetFencePegStances(IEnumerable<FanCmd> _fanCmds) {
      return _fanCmds.SelectMany(a => a.GetFencePegs());
    }

    private static IEnumerable<Stance> GetCmdExtentPegs(IEnumerable<FanCmd> fanCmds, bool deepPwl = false) {
      return fanCmds.SelectMany(a => a.GetCmdExtentPegs(deepPwl));
    }

    public static IEnumerable<Point3> ToLines(IEnumerable<Stance> stances, double startHeight, double height) {
      // After this, height is the absolute top along the attitude, and each stance yields a bottom
      // and top point pair. For example, startHeight 2 with height 5 gives points at 2 and 7.
      height += startHeight;
      foreach (var s in stances) {
        yield return s.Position + s.Attitude * startHeight;
        yield return s.Position + s.Attitude * height;
      }
    }

    private static IEnumerable<Point3> GetFencePegLines(FanCmd fanCmd, double startHeight, double height) {
      var stances = fanCmd.GetFencePegs();
      return ToLines(stances, startHeight, height);
    }

    private readonly FanCmdIntentBase mCmdIntent;
    private readonly WristPoseIntr    mPoseIntr;
    private readonly WristPoseRange   mPoseRangeOverride;
  }
}
