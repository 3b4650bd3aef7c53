/*
 * Models trim cutting along a part's contours. Each TrimContourCAM wraps one surface path and
 * builds an intent contour from it. ContourUpdateTask turns that intent contour into a command
 * contour, updates swing, swivel and overtravel status, and only then publishes the result.
 * TrimCutCAM hangs off a contour and holds approach and entry-offset settings; changing any of
 * them requests a tech update and refreshes its entry marker, and its approach, escape, entry and
 * sampling queries all pass its entry offset to the contour's command contour. Per-pose wrist
 * overrides stored on the contour feed into every recompute, while the other types draw issue
 * fences, play back postures, check the wrist against the job collider and expose the tech as a
 * view-model tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

#nullable enable
namespace Flux
{
  /// <summary>
  /// FLUX trim-cut cammed along a surface-path/contour. Could be a full contour with contour-speed intent to be used by the machine,
  /// or it might contain no intents at all as part of a contour skip. At every moment, there exists a SurfacePath that traverses this
  /// contour, with verall feed, feed ramp and overtravel and wrist pivot locations calculated per-point.
  /// </summary>
  public class TrimContourCAM : INotifyPropChanged
  {
    // -- Ctor --

    #region Ctor
    
    private TrimContourCAM(TrimPartCAM owner, SurfacePath surfacePath)
    {
      // Owner must be set before SurfacePath, because the SurfacePath setter reads
      // Owner.PlacementXfm to build the intent contour.
      Owner = owner;
      SurfacePath = surfacePath;

      mIntentContour = new CmdIntentContour(this, owner.PlacementXfm);

      // The cut list must exist before the update below, because assigning CmdContour walks mCuts
      // to notify and refresh each cut. A new contour starts with exactly one cut.
      mCuts = new List<TrimCutCAM> {
        new TrimCutCAM(this)
      };

      // Call the Update first time to refresh the CmdContour ('Died a virgin' issue)
      ContourUpdateTask(Tech.PartMountXfm, Tech.AttitudeTilt, Tech.ProximityProbe, System.Threading.CancellationToken.None);
    }

    #endregion

    /// <summary>
    /// Builds one contour per surface path that the trim model produces in the part's mount frame.
    /// Select is lazy, so contours and their first command-contour computation are only built as
    /// the sequence is enumerated, and each enumeration builds new ones.
    /// </summary>
    public static IEnumerable<TrimContourCAM> CreateContours(TrimPartCAM subpart, TrimModel tm) =>
      tm.CreateSurfacePaths(subpart.Tech.PartMountXfm).Select(_ => new TrimContourCAM(subpart, _));

    public double Length => SurfacePath.Length;

    // -- Properties --

    #region Properties

    public TrimPartCAM Owner { get; }

    /// <summary>
    /// Exposes the live list, so it reflects skips and un-skips as they happen.
    /// </summary>
    public IEnumerable<TrimCutCAM> Cuts => mCuts;

    public TrimTech Tech => Owner.Tech;

    public SurfacePath SurfacePath
    {
      get => _surfacePath;
      set
      {
        // This is a reference check only. Assigning the same instance keeps the existing intent
        // contour, while any other instance, even an equal one, rebuilds it.
        if (ReferenceEquals(_surfacePath, value))
          return;

        _surfacePath = value;

        // Only the intent contour is rebuilt here; the command contour is recomputed from it on
        // the next ContourUpdateTask.
        mIntentContour = new CmdIntentContour(this, Owner.PlacementXfm);
      }
    }

    internal FanCmdContour CmdContour
    {
      // Built lazily on first read from the current intent contour and pose overrides.
      // ContourUpdateTask reads this before it assigns, so the first update derives from this
      // initial instance.
      get => _cmdContour ?? (_cmdContour = new FanCmdContour(Tech, mIntentContour, Tech.PartMountXfm, Tech.AttitudeTilt, mPoseIntentMap));
      set
      {
        _cmdContour = value;

        // Correction and coplanarity presenters are refreshed synchronously on the assigning
        // thread, while the cut Changed events are posted. The presenter refreshes then move each
        // cut's entry marker to the new contour.
        ContourCorrection.Refresh();
        RefreshCoplanarityInfos();

        mCuts.ForEach(_ => BA.UIPost(() => _.PFire(EProp.Changed))); // Need to trigger these cuticles from the UI thread
        mCuts.ForEach(_ => _.ContourEntryPresenter.Refresh());
      }
    }

    public bool IsSkipped
    {
      get => _isSkipped;
      set
      {
        if (value == _isSkipped)
          return;

        _isSkipped = value;

        // The tech is told about the skip before the cut list changes.
        Tech.ContourSkipped();

        if (_isSkipped)
        {
          // Changed is fired on each cut while it is still listed, and then the list is emptied,
          // so a skipped contour has no cuts. Un-skipping adds one new cut with default approach
          // settings rather than restoring the old ones.
          mCuts.ForEach(_ => _.PFire(EProp.Changed));
          mCuts.Clear();
        }
        else
          mCuts.AddRange(new List<TrimCutCAM> {
            new TrimCutCAM(this)
          });

        PFire(EProp.IsSkipped);
      }
    }

    public bool IsSelected
    {
      get => _isSelected;
      set
      {
        if (value == _isSelected)
          return;

        _isSelected = value;
        PFire(EProp.IsSelected);
      }
    }

    /// <summary>
    /// Created on first use and then kept for the life of the contour.
    /// </summary>
    internal TrimContourCorrection ContourCorrection => _contourCorrection ?? (_contourCorrection = new(this));

    internal IReadOnlyList<CmdCoplanarityInfoPresenter> CoplanarityInfoPresenters
    {
      get
      {
        // Built once from the coplanar ranges of the intent contour at first access. Later
        // command-contour updates reuse these presenters through RefreshCoplanarityInfos instead
        // of rebuilding the list.
        if (_coplanarityInfoPresenters is null)
        {
          _coplanarityInfoPresenters = [];
          foreach (var (range, coplanarity) in mIntentContour.GetCoplanarInfo(Tech.PartMountXfm))
            _coplanarityInfoPresenters.Add(new CmdCoplanarityInfoPresenter(this, new CmdCoplanarityInfo(Tech, this, range, coplanarity)));
        }
        return _coplanarityInfoPresenters;
      }
    }

    #endregion

    /// <summary>
    /// Samples the paired surface path in the part mount frame without replacing the contour's own
    /// SurfacePath.
    /// </summary>
    public IEnumerable<Point3> GetFlashbackAvoidancePathPoints() => SurfacePath.CreatePairedSurfPath().GetPathPoints(Tech.PartMountXfm);

    /// <summary>
    /// Create a copy of the underlying tooling path with tool center plane flipped.
    /// </summary>
    public void InvertCutSurface()
    {
      // The flag toggles on each call. The paired path becomes the SurfacePath, whose setter
      // rebuilds the intent contour; the command contour is not recomputed here.
      mFlipTooledSurface = !mFlipTooledSurface;
      SurfacePath = SurfacePath.CreatePairedSurfPath();
    }

    // -- helpers --

    internal void ContourUpdateTask(Matrix3 mountXfm, double attitudeTilt, StanceProximityProbe proximityProbe, System.Threading.CancellationToken cancel)
    {
      // Compute the command contour and rewire the machine
      var cmdContour = CmdContour.Updated(Tech, mIntentContour, mountXfm, attitudeTilt, mPoseIntentMap);

      // A cancellation between steps throws before CmdContour is assigned, so a cancelled run
      // skips the correction, coplanarity and cut refreshes that the setter performs.
      cancel.ThrowIfCancellationRequested();

      // Update swing flags
      cmdContour.UpdateSwingProximityStatusTask(proximityProbe, cancel);

      // Update swivel flags
      cmdContour.UpdateSwivelProximityStatusTask(Tech.PostureProximityProbe, cancel);

      // Update overtravel ranges
      cmdContour.UpdateOvertravelStatusTask(cancel);

      // Checked again after the status updates, so the setter's refresh work runs only for a
      // complete, uncancelled result.
      cancel.ThrowIfCancellationRequested();

      // Assign CAM results to the contour
      CmdContour = cmdContour;
    }

    // -- api for cut --

    #region api for cut

    internal IEnumerable<FanCmdIntentBase> ComposeApproachIntentSeq(double offset, (double angle, double radius, double length) approachInfo) => CmdContour.ComposeApproachIntentSeq(offset, approachInfo);

    // -- Commission of contour and cuts --

    public Stance GetApproachStartStance(double offset, (double angle, double radius, double length) approachInfo) => CmdContour.GetApproachStartStance(offset, approachInfo);

    /// <summary>
    /// Every cut of this contour shares one command contour, and each cut supplies only its own
    /// entry offset to these queries.
    /// </summary>
    public Stance GetEscapeEndStance(double offset) => CmdContour.GetEscapeEndStance(offset);

    public Point3 GetContourEntryPosition(double offset) => CmdContour.GetContourEntryPosition(offset);

    internal IEnumerable<FanCmd> GetOffsetFanCmds(double offset) => CmdContour.GetOffsetFanCmds(offset);

    public IEnumerable<DRange> GetVerticalPlanarCmdRanges() => CmdContour.GetVerticalPlanarCmdRanges();

    internal IEnumerable<FanCmd> GetRangedFanCmds(DRange range) => CmdContour.GetRangedFanCmds(range);

    #endregion

    // -- Comission of issue mitigation strategies --

    #region Comission of issue mitigation strategies

    public void SetPose(int poseIdx, WristPose pose)
    {
      // Stored poses are always marked user-defined, whatever the flag was on the pose the caller
      // passed.
      pose = pose.MarkedUserDefined(true);

      if (mPoseIntentMap is null)
        mPoseIntentMap = [];

      // Adds or replaces the override for this pose index, so repeated calls keep only the latest
      // pose.
      if (mPoseIntentMap.Has(poseIdx))
        mPoseIntentMap[poseIdx] = pose;
      else
        mPoseIntentMap.Add(poseIdx, pose);

      // The recompute runs synchronously with no cancellation. The tech's offset wrist toolpath is
      // then rebuilt so it reflects the new command contour.
      ContourUpdateTask(Tech.PartMountXfm, Tech.AttitudeTilt, Tech.ProximityProbe, System.Threading.CancellationToken.None);

      Tech.OffsetWristToolpath.Rebuild(System.Threading.CancellationToken.None);
    }

    public void ResetPose(int poseIdx)
    {
      // Removing an index that has no override changes nothing in the map, but the contour is
      // still recomputed and the toolpath rebuilt.
      mPoseIntentMap ??= [];

      mPoseIntentMap.Remove(poseIdx);

      ContourUpdateTask(Tech.PartMountXfm, Tech.AttitudeTilt, Tech.ProximityProbe, System.Threading.CancellationToken.None);

      Tech.OffsetWristToolpath.Rebuild(System.Threading.CancellationToken.None);
    }

    /// <summary>
    /// Returns false when no override was ever set, because the map is only created by SetPose or
    /// ResetPose.
    /// </summary>
    public bool IsPoseOverridden(int poseIdx) => mPoseIntentMap is not null && mPoseIntentMap.ContainsKey(poseIdx);

    #endregion

    // -- Mitigation mesh's --

    public (Mesh3 resolved, Mesh3 pending) CreateIssueMeshes(double startHeight, double height)
    {
      var fenceCAM = new FanCmdSeqPostureIntr(Tech, CmdContour.GetFanCmds());
      var startPosture = fenceCAM.GetOffsetPosture(0.0);

      Mesh3 resolved;
      // Without swing issue ranges, the whole sweep of fan commands is returned in the second,
      // pending slot, with an empty mesh in the first. Callers reading the tuple by name therefore
      // get the full wall as pending.
      if (CmdContour.SwingIssueRanges is null || CmdContour.SwingIssueRanges.None())
      {
        resolved = FanCmd.CreateCmdSweepMesh(CmdContour.GetFanCmds(), startHeight, height);
        return (new Mesh3(), resolved);
      }

      // The resolved mesh
      var resolvedRangeStanceVectors = new List<List<Point3>>();
      // When issues exist, the swing issue ranges become the resolved wall and the non-swing issue
      // ranges become the pending wall. Each range is sampled into stances and turned into one
      // line list using the given start height and height.
      foreach (var stances in CmdSeqStanceAndPostureSampler.GetRangedFenceStances(Tech, CmdContour.GetFanCmds(), CmdContour.SwingIssueRanges!))
      {
        var r = FanCmd.ToLines(stances, startHeight, height).ToList();
        resolvedRangeStanceVectors.Add(r);
      }

      // The pending mesh
      var pendingRangeStanceVector = new List<List<Point3>>();
      foreach (var stances in CmdSeqStanceAndPostureSampler.GetRangedFenceStances(Tech, CmdContour.GetFanCmds(), CmdContour.NonSwingIssueRanges))
      {
        var r = FanCmd.ToLines(stances, startHeight, height).ToList();
        pendingRangeStanceVector.Add(r);
      }

      return (Mesh3.MakeFenceWall(resolvedRangeStanceVectors), Mesh3.MakeFenceWall(pendingRangeStanceVector));
    }

    #region Internals

    private void RefreshCoplanarityInfos()
    {
      // Zip pairs presenters with the current coplanar ranges by position and stops at the shorter
      // sequence. If the number of ranges changes, the extra ranges get no presenter and the extra
      // presenters keep their old info.
      foreach (var (p, (range, coplanarity)) in CoplanarityInfoPresenters.Zip(mIntentContour.GetCoplanarInfo(Tech.PartMountXfm)))
        p.Reset(new CmdCoplanarityInfo(Tech, this, range, coplanarity));
    }

    #endregion
    #region Privates

    private SurfacePath _surfacePath;
    /// <summary>
    /// Rebuilt whenever SurfacePath changes, and used as input to every command contour update.
    /// </summary>
    private CmdIntentContour mIntentContour;
    private List<TrimCutCAM> mCuts;
    private FanCmdContour? _cmdContour;
    /// <summary>
    /// Pose overrides keyed by pose index. The map stays null until SetPose or ResetPose first
    /// runs.
    /// </summary>
    private Dictionary<int, WristPose>? mPoseIntentMap;
    private bool mFlipTooledSurface;
    private bool _isSkipped;
    private bool _isSelected;
    private TrimContourCorrection? _contourCorrection;
    private List<CmdCoplanarityInfoPresenter>? _coplanarityInfoPresenters;

    #endregion

    #region INotifyPropChanged impl

    public void PWatch(PropChangedHandler handler, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) => BA.PWatch(ref mPCHandler, handler, file, line);
    public void PUnwatch(PropChangedHandler handler) => BA.PUnwatch(ref mPCHandler, handler);
    public void PFire(EProp prop) => mPCHandler.Fire(this, prop);

    private PropChangedHandler? mPCHandler;

    #endregion
  }

  /// <summary>
  /// Represents one cut on a trim contour. It holds the approach angle, radius and length and the
  /// entry offset along the contour. It answers approach, escape and sampling queries by handing
  /// those values to the owning contour.
  /// </summary>
  public class TrimCutCAM : INotifyPropChanged
  {
    #region Ctor & Owner list

    // -- Ctor --

    public TrimCutCAM(TrimContourCAM contour)
    {
      mContour = contour;
      // Cuts start at the contour's zero offset; the approach defaults are set in the field
      // initializers.
      mContourEntryOffset = 0.0;
    }

    #endregion

    #region Properies

    public TrimContourCAM Contour => mContour;

    public double ApproachAngle
    {
      get => mApproachAngle;
      set
      {
        // This is an exact double comparison, so any different value, however small, triggers the
        // full tech update in InvalidateThis.
        if (mApproachAngle == value)
          return;

        mApproachAngle = value;

        InvalidateThis();
      }
    }

    public double ApproachRadius
    {
      get => mApproachRadius;
      set
      {
        if (mApproachRadius == value)
          return;

        mApproachRadius = value;

        InvalidateThis();
      }
    }

    public double ApproachLength
    {
      get => mApproachLength;
      set
      {
        if (mApproachLength == value)
          return;

        mApproachLength = value;

        InvalidateThis();
      }
    }

    public double ContourEntryOffset
    {
      get => mContourEntryOffset;
      set
      {
        if (mContourEntryOffset == value)
          return;

        mContourEntryOffset = value;

        InvalidateThis();
      }
    }

    public bool IsSelected
    {
      get => _isSelected;
      set
      {
        if (_isSelected == value)
          return;

        _isSelected = value;
        // Selection only notifies watchers; it does not request a tech update.
        PFire(EProp.IsSelected);
      }
    }

    public TrimTech Tech => Contour.Tech;

    /// <summary>
    /// Lazily created. Its constructor immediately reads the contour entry point, so the first
    /// access queries the contour's command contour.
    /// </summary>
    internal ContourEntryPresenter ContourEntryPresenter => _contourEntryPresenter ?? (_contourEntryPresenter = new(this));

    #endregion

    #region Commission Cut

    public Stance ComputeApproachStartStance() =>
      Contour.GetApproachStartStance(ContourEntryOffset, (ApproachAngle, ApproachRadius, ApproachLength));

    public Stance ComputeEscapeEndStance() => Contour.GetEscapeEndStance(ContourEntryOffset);

    public Point3 GetContourEntryPoint() => Contour.GetContourEntryPosition(ContourEntryOffset);

    internal IEnumerable<FanCmdIntentBase> ComposeApproachIntentSeq() =>
      Contour.ComposeApproachIntentSeq(ContourEntryOffset, (ApproachAngle, ApproachRadius, ApproachLength));

    #endregion

    // -- Generate issues --

    internal IEnumerable<FanCmd> GetCutFanCmds() => Contour.GetOffsetFanCmds(mContourEntryOffset);

    /// <summary>
    /// Generator of contour points
    /// </summary>
    /// <param name="stride">distance between each sample event</param>
    /// <returns>IEnumerator of contour points</returns>
    public IEnumerable<(Point3 pt, double attitude)> GetContourStrideSamples(double stride)
    {
      // Nothing is sampled until the sequence is enumerated. Samples from each fan command of the
      // cut are yielded in order, one command after another.
      foreach (var fc in GetCutFanCmds())
        foreach (var next in fc.GetContourSamples(stride))
          yield return next;
    }

    /// <summary>
    /// Creates an enumerator for swing-unswing issuing intent ranges
    /// </summary>
    /// <returns>enumerator issuing intent ranges</returns>
    public IEnumerable<DRange> GetVerticalPlanarCmdRanges() => Contour.GetVerticalPlanarCmdRanges();

    /// <summary>
    /// Issue meshes belong to the contour, so every cut on a contour gets the same meshes
    /// regardless of its entry offset.
    /// </summary>
    public (Mesh3 resolved, Mesh3 pending) CreateIssueMeshes(double startHeight, double height) =>
      mContour.CreateIssueMeshes(startHeight, height);

    void InvalidateThis()
    {
      // Called by every approach and entry setter after a real change. It requests the tech update
      // first, then moves the entry marker, then tells watchers that the cut changed.
      Tech.InvokeTechUpdateTask();

      ContourEntryPresenter.Refresh();

      PFire(EProp.Changed);
    }

    #region Privates

    private readonly TrimContourCAM mContour;
    private double mApproachRadius;
    private double mContourEntryOffset;
    /// <summary>
    /// The default approach angle is Math.PI / 4 and the default length is 5, while the radius
    /// starts at 0 from default initialization.
    /// </summary>
    private double mApproachAngle = Math.PI / 4.0;
    private double mApproachLength = 5;
    private bool _isSelected;
    private ContourEntryPresenter? _contourEntryPresenter;

    #endregion

    #region INotifyPropChanged impl

    public void PWatch(PropChangedHandler handler, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) => BA.PWatch(ref mPCHandler, handler, file, line);
    public void PUnwatch(PropChangedHandler handler) => BA.PUnwatch(ref mPCHandler, handler);
    public void PFire(EProp prop) => mPCHandler.Fire(this, prop);

    private PropChangedHandler? mPCHandler;

    #endregion
  }

  /// <summary>
  /// An immutable record of one issue over an offset range of a cut, together with the sub-ranges
  /// already resolved. It builds fence-wall meshes for the resolved and pending parts from the
  /// contour's current fan commands.
  /// </summary>
  internal class TrimIssue(TrimCutCAM contour, DRange offsetRange, IEnumerable<DRange> resolvedRanges) : SelectableObjBase
  {
    /// <summary>
    /// Copied into a list at construction, so later changes to the passed sequence do not affect
    /// this issue.
    /// </summary>
    readonly List<DRange> mResolvedRanges = resolvedRanges.ToList();

    public TrimCutCAM Trimcut { get; } = contour;
    public DRange OffsetRange { get; } = offsetRange;
    public double Length => OffsetRange.Length;

    /// <summary>
    /// Returns a new issue instead of changing this one.
    /// </summary>
    public TrimIssue ResolvedRangesUpdated(IEnumerable<DRange> resolvedRanges) => new(Trimcut, OffsetRange, resolvedRanges);

    /// <summary>Fence wall over the resolved ranges; null when none are resolved.</summary>
    public Mesh3? CreateResolvedFenceMesh() => CreateFenceMesh(mResolvedRanges);

    /// <summary>Fence wall over the parts of the offset range not yet resolved; null when none are left.</summary>
    public Mesh3? CreatePendingFenceMesh()
    {
      // Starts with the whole offset range and subtracts each resolved range from it. Per the
      // summary above, an offset range of 0 to 10 with one resolved range of 2 to 4 leaves 0 to 2
      // and 4 to 10 pending.
      var pending = new List<DRange> { OffsetRange };
      foreach (var r in mResolvedRanges)
        DRange.Subtract(pending, r);
      return CreateFenceMesh(pending);
    }

    Mesh3? CreateFenceMesh(List<DRange> ranges)
    {
      // Returns null for no ranges, so callers can skip drawing instead of getting an empty wall.
      if (ranges.Count == 0)
        return null;
      // The height band comes from the ProximityStatus fence layer. Stances come from the
      // contour's command contour at call time, so the meshes follow later contour updates.
      var (startHeight, height) = StackedFenceInfo.GetLayerInfo(StackedFenceInfo.Layers.ProximityStatus);
      var fences = CmdSeqStanceAndPostureSampler.GetRangedFenceStances(Trimcut.Tech, Trimcut.Contour.CmdContour.GetFanCmds(), ranges);
      return Mesh3.MakeFenceWall(fences.Select(s => (IReadOnlyList<Point3>)FanCmd.ToLines(s, startHeight, height).ToList()).ToList());
    }
  }

  /// <summary>
  /// Plays a sequence of fan commands back as wrist postures. Start creates a runner and registers
  /// a per-frame render callback that advances it, publishing each posture through CurrentPosture
  /// until the runner returns null.
  /// </summary>
  public class TrimSim : INotifyPropChanged
  {
    // -- Ctor --

    public TrimSim(TrimTech tech) => Tech = tech;

    // -- Properties --

    public WristPosture? CurrentPosture
    {
      get => _currentPosture;
      set
      {
        // This is a reference comparison, so a new posture object fires SimPose even if it equals
        // the current one. Null is a valid value, and it is the value that ends playback.
        if (ReferenceEquals(value, _currentPosture))
          return;

        _currentPosture = value;

        PFire(EProp.SimPose);
      }
    }

    public bool IsSimulating { get; private set; }

    public bool IsTranslucent
    {
      get => _isTranslucent;
      set
      {
        if (value == _isTranslucent)
          return;

        _isTranslucent = value;

        PFire(EProp.WristTrans);
      }
    }

    public TrimTech Tech { get; }

    internal void Start(IEnumerable<FanCmd> cmds)
    {
      // Stopping first unregisters any earlier callback, so only one runner drives the render
      // loop.
      Stop();

      mSimRunner = new CmdSimRunner(cmds);

      Lux.StartContinuousRender(SimFrameBuilderCB);
      IsSimulating = true;
    }

    public void Stop()
    {
      IsSimulating = false;
      Lux.StopContinuousRender(SimFrameBuilderCB);
    }

    public void SetHome() => CurrentPosture = Tech.TrimMachine.HomePosture;

    // -- Tasks --

    // Task receiving stance playback timings and determining its next move based off its'
    // subsequent pose.
    void SimFrameBuilderCB(double t)
    {
      // The time t from the render loop is handed straight to the runner. The null-forgiving
      // access relies on Start creating the runner before the callback is registered.
      var nextPosture = mSimRunner!.MoveBy(t);

      CurrentPosture = nextPosture;

      // The null posture is published before stopping, so the last value watchers see at the end
      // of playback is null.
      if (nextPosture is null)
        Stop();
    }

    #region INotifyPropChanged impl

    public void PWatch(PropChangedHandler handler, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) => BA.PWatch(ref mPCHandler, handler, file, line);
    public void PUnwatch(PropChangedHandler handler) => BA.PUnwatch(ref mPCHandler, handler);
    public void PFire(EProp prop) => mPCHandler.Fire(this, prop);

    private PropChangedHandler? mPCHandler;

    #endregion

    #region Privates

    private CmdSimRunner? mSimRunner;
    private WristPosture? _currentPosture;
    private bool _isTranslucent;

    #endregion
  }

  /// <summary>
  /// Exposes the tech's NC origin and the machine axis limits for editing and snapping. Setting the
  /// point writes through to the tech and notifies watchers.
  /// </summary>
  internal class NcOriginPresenter(TrimTech tech) : SelectableObjBase
  {
    // -- Properties --

    public TrimTech Tech { get; } = tech;

    public Point3 NcOriginPt
    {
      get => Tech.NcOrigin;
      set
      {
        // Fires even when the value is unchanged, because no comparison is made.
        Tech.SetNcOrigin(value);

        PFire(EProp.NcOriginPresenter);
      }
    }

    public IEnumerable<Point3> GetNcOriginSnaps() => Tech.GetNcOriginSnaps();

    /// <summary>
    /// AxisLimits is read as min/max pairs in X, Y, Z order: indices 0 and 1 for X, 2 and 3 for Y,
    /// and 4 and 5 for Z.
    /// </summary>
    public double XAxisMin => Tech.TrimMachine.AxisLimits[0];
    public double XAxisMax => Tech.TrimMachine.AxisLimits[1];
    public double YAxisMin => Tech.TrimMachine.AxisLimits[2];
    public double YAxisMax => Tech.TrimMachine.AxisLimits[3];
    public double ZAxisMin => Tech.TrimMachine.AxisLimits[4];
    public double ZAxisMax => Tech.TrimMachine.AxisLimits[5];

    // -- api --

    public void Refresh() => PFire(EProp.NcOriginPresenter);
  }

  /// <summary>
  /// Marks a cut's contour entry point. The offset writes through to the cut, and Refresh moves the
  /// marker to the point the contour reports for that offset.
  /// </summary>
  internal class ContourEntryPresenter : SelectableObjBase
  {
    #region Ctor

    public ContourEntryPresenter(TrimCutCAM trimCut)
    {
      TrimCut = trimCut;

      // The marker is placed at construction, so it has a position before any refresh from the
      // contour.
      Refresh();
    }

    #endregion

    public TrimTech Tech => TrimCut.Tech;

    private TrimCutCAM TrimCut { get; }

    public double ContourEntryOffset
    {
      get => TrimCut.ContourEntryOffset;
      // Writing here goes through the cut's setter. On a real change, that setter requests a tech
      // update and refreshes the cut's entry presenter.
      set => TrimCut.ContourEntryOffset = value;
    }

    public Point3 MarkerPosition
    {
      get => _markerPosition;
      set
      {
        _markerPosition = value;
        // Every assignment invalidates the visual, including one that sets an unchanged position.
        InvalidateVisual();
      }
    }

    /// <summary>
    /// Uses a default stride of 1.0 between samples along the cut.
    /// </summary>
    public IEnumerable<(Point3, double)> GetContourPoints(double stride = 1.0) => TrimCut.GetContourStrideSamples(stride);

    // -- api --

    public void Refresh() => MarkerPosition = TrimCut.GetContourEntryPoint();

    #region Privates

    private Point3 _markerPosition;

    #endregion
  }

  /// <summary>
  /// The conceptual stance of a rigid part at a moment in time relative to some origin.
  /// </summary>
  public readonly struct Stance(Point3 pt, Vector3 attitude)
  {
    /// <summary>
    /// Blends two stances by lie, where 0 returns a and 1 returns b exactly, without interpolation.
    /// Otherwise the position is interpolated linearly and the attitude uses Slerp, so lie 0.5 puts
    /// the position midway between the two positions.
    /// </summary>
    public static Stance Along(Stance a, Stance b, double lie)
    {
      if (lie == 0.0) return a;
      if (lie == 1.0) return b;

      return new Stance(Point3.Along(a.Position, b.Position, lie), TrimUtil.Slerp(a.Attitude, b.Attitude, lie));
    }

    public Point3 Position { get; } = pt;

    public Vector3 Attitude { get; } = attitude;

    /// <summary>
    /// Builds a coordinate system from the position and attitude with CreateArbitraryCS and returns
    /// Matrix3.To for it.
    /// </summary>
    public Matrix3 ComputeStanceXfm()
    {
      var cs = TrimUtil.CreateArbitraryCS(Position, Attitude);
      return Matrix3.To(cs);
    }

    public Stance Reoriented(Vector3 newAttitude) => new(Position, newAttitude);

    /// <summary>
    /// Only the attitude is transformed and the position stays put, unlike Transformed and the *
    /// operator, which move both.
    /// </summary>
    public Stance Reoriented(Matrix3 xfm) => Reoriented(Attitude * xfm);

    public Stance Transformed(Matrix3 m) => new(Position * m, Attitude * m);

    /// <summary>
    /// Moves the position along the attitude by dist and keeps the attitude; a negative dist moves
    /// the other way.
    /// </summary>
    public Stance Retracted(double dist) => new(Position + Attitude * dist, Attitude);

    public Stance AttitudeSnapped(PlaneDef plane) => new(Position, plane.Snap(Attitude));

    public static Stance operator *(Stance s, Matrix3 xfm) => new(s.Position * xfm, s.Attitude * xfm);
  }

  /// <summary>
  /// Checks the wrist mechanism against the job collider. A private clone of the sim mechanism is
  /// posed for each query, and the results can be copied back to the displayed mechanism's wrist
  /// parts.
  /// </summary>
  public class TrimCollider(TrimTech tech)
  {
    // -- Properties --

    public TrimTech Tech { get; } = tech;

    // -- Tasks --

    public void RefreshJobCollider() => _jobCollider = null;

    // -- Support --

    [Obsolete("No longer in use due to stance proximity probe [But may come in handy]")]
    public bool SwingCollides(WristPosture p, bool iCapture = false)
    {
      // Both wrapper checks convert the posture to a wrist reference point with the machine's
      // offset wrist transform before posing the mechanism.
      var wristReference = Tech.TrimMachine.OffsetWristXform.ToWrist(p.Position, p.Pose.Swivel, p.Pose.Swing);
      return SwingCollides(wristReference.X, wristReference.Y, wristReference.Z, p.Pose.Swivel, p.Pose.Swing, iCapture);
    }

    [Obsolete("No longer in use due to posture proximity probe [But may come in handy]")]
    public bool SwivelCollides(WristPosture p, bool iCapture = false)
    {
      var wristReference = Tech.TrimMachine.OffsetWristXform.ToWrist(p.Position, p.Pose.Swivel, p.Pose.Swing);
      return SwivelCollides(wristReference.X, wristReference.Y, wristReference.Z, p.Pose.Swivel, p.Pose.Swing, iCapture);
    }

    public void UpdateMechCollisionStatus()
    {
      // Without a current sim posture there is nothing to check, and the displayed collision flags
      // keep their previous values.
      if (Tech.TrimSim.CurrentPosture is null)
        return;

      // Indices 0 to 2 give the wrist position, while index 3 drives the swivel joint and index 4
      // the swing joint.
      var jValues = Tech.TrimSim.CurrentPosture.ToJValues(Tech.TrimMachine.OffsetWristXform);

      DoCheckCollisions(jValues[0], jValues[1], jValues[2], jValues[3], jValues[4]);

      // Results are copied onto the displayed mechanism: WristA carries swivel and WristB carries
      // swing, matching the children that SwivelMech and SwingMech look up in the clone.
      Tech.SimMechanism.FindChild("WristA") !.IsColliding = SwivelMech.IsColliding;
      Tech.SimMechanism.FindChild("WristB") !.IsColliding = SwingMech.IsColliding;
    }

    // -- Helper --

    private void DoCheckCollisions(double wristX, double wristY, double wristZ, double wristA, double wristB, bool iCapture = false)
    {
      // Both joints are checked at the same configured pose, with the shared job collider compared
      // against each joint's collider in turn.
      ConfigureCollisionMech(wristX, wristY, wristZ, wristA, wristB);

      var swingCollider = SwingMech.Collider;
      SwingMech.IsColliding = Collider.Crash(JobCollider, swingCollider);

      var swivelCollider = SwivelMech.Collider;
      SwivelMech.IsColliding = Collider.Crash(JobCollider, swivelCollider);

      if (iCapture) TrimUtil.CaptureColliders([JobCollider, swivelCollider, swingCollider]);
    }

    private bool SwingCollides(double wristX, double wristY, double wristZ, double wristA, double wristB, bool iCapture = false)
    {
      ConfigureCollisionMech(wristX, wristY, wristZ, wristA, wristB);

      var swingCollider = SwingMech.Collider;
      var ans = Collider.Crash(JobCollider, swingCollider);

      if (iCapture) TrimUtil.CaptureColliders([JobCollider, swingCollider]);

      return ans;
    }

    private bool SwivelCollides(double wristX, double wristY, double wristZ, double wristA, double wristB, bool iCapture = false)
    {
      ConfigureCollisionMech(wristX, wristY, wristZ, wristA, wristB);

      var swivelCollider = SwivelMech.Collider;
      var ans = Collider.Crash(JobCollider, swivelCollider);

      if (iCapture) TrimUtil.CaptureColliders([JobCollider, swivelCollider]);

      return ans;
    }

    private void ConfigureCollisionMech(double wristX, double wristY, double wristZ, double wristA, double wristB)
    {
      // The wrist position is applied to the root as a pure translation.
      var p = Matrix3.Translation(wristX, wristY, wristZ);
      WristbaseMech.RootXfm = p;

      // The M5 mech only gets rebuilt once - we have to trigger dependency building by poking its' outputs:
      var v = WristbaseMech.JValue;
      WristbaseMech.JValue = v + 0.001;
      WristbaseMech.JValue = v;

      // Swivel takes wristA and swing takes wristB, each passed through R2D before becoming a
      // joint value.
      SwivelMech.JValue = wristA.R2D();
      SwingMech.JValue = wristB.R2D();
    }

    #region Privates

    /// <summary>
    /// Caches the job collider in the part mount frame. RefreshJobCollider clears it, so the next
    /// JobCollider read rebuilds it with the current mount.
    /// </summary>
    private Collider? _jobCollider;
    private Mechanism? _swingMech;
    private Mechanism? _swivelMech;
    private Mechanism? _wristMech;

    private Collider JobCollider => _jobCollider ?? (_jobCollider = Tech.JobCollider.Xformed(Tech.PartMountXfm));

    private Mechanism SwingMech => _swingMech ?? (_swingMech = WristbaseMech.FindChild("WristB") !);

    private Mechanism SwivelMech => _swivelMech ?? (_swivelMech = WristbaseMech.FindChild("WristA") !);

    /// <summary>
    /// Posing this clone for collision checks never moves the mechanism used for display. It is
    /// created once and reused.
    /// </summary>
    private Mechanism WristbaseMech => _wristMech ?? (_wristMech = Tech.SimMechanism.Clone());

    #endregion
  }

  /// <summary>
  /// View Model of the TrimTech model.
  /// </summary>
  internal class TrimTechVM : VModel
  {
    #region Ctor

    /// <summary>
    /// The simulation is put at the home posture as soon as the view model is created.
    /// </summary>
    public TrimTechVM(TrimTech tech) : base(null)
    {
      Tech = tech;

      tech.TrimSim.SetHome();
    }

    #endregion

    TrimTech Tech { get; }

    public override void Draw()
    {
      Lux.Color = Color32.Gray(128);
      TrimUtil.DrawBoundBox(Tech.WristReachBound);
    }

    public override VModel GetChildVM(int n)
    {
      // Children are gathered once on the first call and cached, so contours or cuts added later
      // do not appear here. An index past the end returns null.
      if (n >= (_childVMs ?? (_childVMs = GatherChildren().ToList())).Count)
        return null;

      return _childVMs[n];
    }

    private IEnumerable<VModel> GatherChildren()
    {
      yield return new JobCmdBlockVM(Tech);
      yield return new TrimJobTechVM(Tech);
      yield return new TrimWristVM(Tech);
      yield return new TrimFixtureVM(Tech);
      yield return new LaserBeamVM(Tech);
      yield return new StanceProximityVM(Tech);
      yield return new SwivelProximityVM(Tech);
      yield return new TrimNcOriginVM(Tech.NcOriginPresenter);

      // The child order fixes the indices: fixed children come first, then coplanarity markers of
      // every active contour unless the debug flag hides them, then a cut view and an entry marker
      // view for each cut.
      if (!DbgHideCoplanarInfo)
        foreach (var trimContour in Tech.QuickActiveContoursAll)
          foreach (var c in trimContour.CoplanarityInfoPresenters)
            yield return new CmdCoplanarityInfoVM(c);

      foreach (var trimcut in Tech.QuickActiveContoursAll.SelectMany(a => a.Cuts))
      {
        yield return new TrimCutTechVM(trimcut);
        yield return new TrimContourEntryVM(trimcut.ContourEntryPresenter);
      }
    }

    private List<VModel>? _childVMs;
    private static bool DbgHideCoplanarInfo = false;
  }

  internal class TrimJobTechVM : VModel
  {
    #region Ctor

    public TrimJobTechVM(TrimTech tech) : base(tech)
    {
    }

    #endregion

    /// <summary>
    /// The tech is the object passed to the base constructor.
    /// </summary>
    private TrimTech Tech => (TrimTech)Obj!;
    private TrimJobCAM JobTech => Tech.TrimJobTech;

    public override void Draw()
    {
      // Meshes are drawn only when a job blank exists, and the shading scope opened by using ends
      // with the block.
      if (Tech.GotJobBlank)
      {
        Lux.Color = Model3.ClrSurfaces;
        using var c = new LuxShading(EShading.Standard);
        Tech.JobBlankMeshes.ForEach(a => Lux.DrawMesh(a));
      }
    }

    public override VModel GetChildVM(int n)
    {
      // Children are cached on the first call like the tech view model's, and an index past the
      // end returns null.
      if (n >= (_childVMs ?? (_childVMs = GatherChildren().ToList())).Count)
        return null;

      return _childVMs[n];
    }

    /// <summary>
    /// Places this subtree in the part mount frame.
    /// </summary>
    public override Matrix3 GetXFM() => JobTech.Tech.PartMountXfm;

    protected override void OnPropChanged(object ent, EProp prop)
    {
      // Transform changes update the placement, item invalidation triggers a redraw, and other
      // properties are ignored.
      if (prop == EProp.XFM)
        XfmChanged();
      else if (prop == EProp.ItemsInvalidated)
        Redraw();
    }

    private IEnumerable<VModel> GatherChildren()
    {
      // Creates one part view per subpart, and this runs only once through the cache in
      // GetChildVM.
      foreach (var f in JobTech.Subparts.Select(a => new TrimPartVM(a)))
        yield return f;
    }

    #region Privates

    List<VModel>? _childVMs;

    #endregion
  }
}
