/*
 * Builds and maintains the cutting traces for one polyline contour. For closed contours it tries
 * each approach type over sorted candidate lies and scores every approach and escape. It then
 * slices the host path, offset for kerf or bevel where needed, between the winning lies and
 * attaches corner treatments. Open contours are sliced whole, with straight leads added where they
 * start or end on the sheet edge. Cutting-condition changes, bevel change points, corner
 * overrides, fixed lies and an attached scrap cut are stored on the cut and read by MakeTrace,
 * RecomputeProfile and Slice, while neighbouring cuts push state in through NextCut, PtNext and
 * PinSupport. Lies are segment index plus fraction, so 2.25 is a quarter of the way along segment
 * 2.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace Flux
{
    /// <summary>
    /// Cut step for a polyline entity. Most setters that change geometry call Dirty, and setters
    /// that only change controller parameters fire EProp.DoSendJobData instead. Bevel and
    /// cutting-condition edits go through RecomputeProfile, which keeps the current approach and
    /// escape lies and rebuilds only the main path.
    /// </summary>
    public class PlineCut : TraceCut
    {
        [PostLoad]
        void Postload(Dictionary<string, object> data)
        {
            // Base data is restored first, so mTraces and the stored version are in place before
            // the upgrade steps below read them.
            OnPostload(data);
            // Objects saved below version 5 that hold a single trace lose their stored corner
            // data, so it is computed again with the current corner rules.
            if (AuType.ObjVersion < 5 && mTraces.Length == 1) {
                mTraces[0] = mTraces[0].DropCornerData();
            }
            // Below version 6 the whole cut is rebuilt rather than trusting the saved traces.
            if (AuType.ObjVersion < 6) {
                Dirty();
            }
            // Version 7 moved corner overrides to an immutable dictionary. Older files carry a
            // mutable Dictionary under the CornerOverrides key, which is converted here and
            // assigned to the field directly, so CornersDirty is not called.
            if (AuType.ObjVersion < 7 && data != null &&
                data.TryGetValue(nameof(CornerOverrides), out object o) &&
                o is Dictionary<int, CornerTreatmentOverride> dict)
            {
                _cornerOverrules = dict.ToIDictionary();
            }
            // Change notifications from a loaded scrap cut are hooked to ScrapCutChanged here, the
            // same hook the Scrap setter installs for cuts assigned at run time.
            mScrapCut?.PWatch(ScrapCutChanged);
        }

        #region Constants and Enums

        /// <summary>
        /// Target length per candidate division when approach points are spread along a segment. A
        /// 100-long segment gives 100 / 25 = 4 divisions, at lies 0.25, 0.5 and 0.75.
        /// </summary>
        private const double cRadialLieStep = 25;
        /// <summary>
        /// ByController leaves the path on the contour and asks the controller for kerf correction
        /// (see KerfCorrection). BySoftware makes GetHostPath offset the path by half the kerf.
        /// None applies neither.
        /// </summary>
        public enum EBeamOffset {
            ByController, BySoftware, None
        }

        /// <summary>
        /// Face of a bevelled edge whose beam path is being built. RecomputeProfile maps a positive
        /// trace cut angle to BottomChamfer, a negative one to TopChamfer and zero to BevelEdge,
        /// matching the angles MakeTrace stores.
        /// </summary>
        private enum EBevelFace
        {
            BottomChamfer, BevelEdge, TopChamfer
        }

        #endregion

        #region Fields
        /// <summary>
        /// Can be switched from BySoftware to ByController inside GetHostPath when the software
        /// offset fails.
        /// </summary>
        private EBeamOffset mBeamOffset;
        /// <summary>
        /// Kept sorted by Lie by AddBevelChangePoint. Null, not empty, when there are no change
        /// points.
        /// </summary>
        private List<BevelChangePoint> mBevelChangePoints;
        /// <summary>
        /// Host lies where bevel joints are placed; toggled by AddOrRemoveBeveljointAt.
        /// </summary>
        private ImmutableArray<float> mBevelJointLies = ImmutableArray.Create<float>();
        private Sheaf.ELevel mAcceleration;
        /// <summary>
        /// A default array means no changes. Each Lie counts segments from the end of the approach
        /// part of the zero-angle trace, which is why WithPt adds the approach segment count before
        /// reading a point.
        /// </summary>
        private ImmutableArray<CCChange> mCCChanges;
        /// <summary>
        /// Keyed by host node index. Null when the cut has never held an override.
        /// </summary>
        private ImmutableDictionary<int, CornerTreatmentOverride> _cornerOverrules;
        /// <summary>
        /// Set by NextCut when the following cut starts with a dimple approach. While set, the
        /// escape is built as a dimple escape and the microjoint counts as hard.
        /// </summary>
        private bool mDimpleAtEnd;
        /// <summary>
        /// Set by NextCut when the following cut is a PlineCut without a hard microjoint.
        /// </summary>
        private bool mAutojointAtStart;

        /// <summary>
        /// NaN means the approach lie is chosen by the search in MakeTrace. Any other value pins
        /// the approach there.
        /// </summary>
        private float mFixedApproachLie = float.NaN;
        /// <summary>
        /// NaN means a full cut. A value makes this a partial cut ending at that host lie, and
        /// FullCut is cleared.
        /// </summary>
        private float mFixedEndLie = float.NaN;
        /// <summary>
        /// Start of the next cut. Used in scoring to prefer approaches near it and to penalise
        /// exits whose line to it crosses the contour. Point2.Nil when unknown.
        /// </summary>
        private Point2 mPtNext = Point2.Nil;
        private Pline mPinSupport;
        /// <summary>
        /// Radius of the last approach segment of the next cut, or NaN. Used by the partial-cut
        /// wirejoint adjustment of the escape lie.
        /// </summary>
        private float mAppRadiusAtEnd = float.NaN;
        private ScrapCut mScrapCut;
        private bool mTryDimpleApp;
        /// <summary>
        /// Microjoint width requested at the start of this cut by the previous cut through NextCut.
        /// NaN until set.
        /// </summary>
        private float mMJWidthAtStart = float.NaN;

        /// <summary>
        /// Scratch list read by CompareAppPt. It must be filled before each sort that uses that
        /// comparer, which GetSortedCornerApproaches and GetSortedSegmentApproaches do.
        /// </summary>
        private List<Point2> _proximPoints;
        /// <summary>
        /// Host node to cutting condition for nodes whose condition differs from the cut's own.
        /// Rebuilt by PrepareCCChangeData at each Slice.
        /// </summary>
        private Dictionary<int, int> _nodeCCIdMap;
        #endregion

        #region Cstor
        /// <summary>
        /// A new cut starts as a full cut. FixedEndLie clears the flag when an end lie is set.
        /// </summary>
        public PlineCut(E2Pline ent, CutConfig config) : base(ent, config)
        {
            Flags |= ESFlags.FullCut;
        }

        protected PlineCut() { }
        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the beam offset for the cut. The cut beam is offset
        /// from the contour profile to accommodate the kerf width. The direction
        /// of the offset depends on whether it is an inner or outer contour.
        /// </summary>
        public EBeamOffset BeamOffset
        {
            get => mBeamOffset;
            set {
                if (value != mBeamOffset) {
                    // Moving to or from None changes whether any offset is applied, so earlier
                    // offset-issue results no longer hold and the flag is cleared.
                    if (mBeamOffset == EBeamOffset.None || value == EBeamOffset.None) {
                        mFlags &= ~ESFlags.OffsetIssues;
                    }
                    // when either is BySoftware, we need to recompute the pline (the TDs)
                    // otherwise, it is a controller parameter and doesn't affect the TDs
                    if (mBeamOffset != EBeamOffset.BySoftware && value != EBeamOffset.BySoftware) {
                        mBeamOffset = value;
                        PFire(EProp.DoSendJobData);
                    } else {
                        mBeamOffset = value;
                        Dirty();
                    }
                }
            }
        }

        /// <summary>
        /// Null when no change points exist, so callers must test for null; HasBevelChangePts does.
        /// </summary>
        public IReadOnlyList<BevelChangePoint> BevelChangePoints => mBevelChangePoints;

        /// <summary>
        /// For each joint lie, the host point is taken and projected onto the neutral trace
        /// profile. Each pair holds that projected point and the index of the profile segment it
        /// lies on. Evaluated lazily on every enumeration.
        /// </summary>
        public IEnumerable<(Point2, int)> BevelJointPts =>
            BevelJointLies.Select(lie => {
                var closestHostPt = TDNeutral.Profile.GetClosestPoint(EntityPline.Pline.GetPointAt(lie), out int isegClosest);
                return (closestHostPt, isegClosest);
            });

        public ImmutableArray<float> BevelJointLies {
            get => mBevelJointLies;
            private set {
                // ImmutableArray equality compares the underlying array reference, so any new
                // array, even with equal content, counts as a change.
                if (mBevelJointLies == value) {
                    return;
                } else {
                    mBevelJointLies = value;
                    PFire(EProp.DevUpdateState);
                    PFire(EProp.DoSendJobData);
                }
            }
        }

        public Sheaf.ELevel Acceleration
        {
            get => mAcceleration;
            set {
                if (value == mAcceleration) {
                    return;
                } else {
                    mAcceleration = value;
                    PFire(EProp.DoSendJobData);
                }
            }
        }

        public Sheaf.ELevel Dynamics
        {
            // No field backs this value. A fresh LaserCAMSettings wrapper is created on every read
            // and write, and the value lives in those settings.
            get => new LaserCAMSettings(this).Dynamics;
            set {
                var ls = new LaserCAMSettings(this);
                if (ls.Dynamics == value) {
                    return;
                } else {
                    ls.Dynamics = value;
                    PFire(EProp.DoSendJobData);
                }
            }
        }

        /// <summary>
        /// Read by the PtNext and PinSupport setters. A fixed approach lie or any cutting-condition
        /// change means those inputs cannot move the approach, so no rebuild is triggered.
        /// </summary>
        public bool CanAutoMoveApp => !IsAppLieFixed && !HasCCChanges;

        /// <summary>
        /// The assigned array is stored as given, without the sorting and pruning CleanCCChanges
        /// does in AddCCChange. RecomputeProfile then re-derives each lie from its stored point.
        /// </summary>
        public ImmutableArray<CCChange> CCChanges
        {
            get => mCCChanges;
            set {
                if (mCCChanges != value) {
                    mCCChanges = value;
                    RecomputeProfile();
                    PFire(EProp.DevUpdateState);
                    PFire(EProp.DoSendJobData);
                }
            }
        }

        /// <summary>
        /// Open contours use the first trace. Closed ones use the first trace with a zero cut
        /// angle, and First throws if none exists.
        /// </summary>
        public CornerData[] Corners
        {
            get {
                return EntityPline.Pline.IsOpen
                        ? TDs.First().CDs
                        : TDs.First(a => a.CutAngle == 0f).CDs;
            }
        }

        /// <summary>
        /// An empty sequence stands in for a null dictionary, so callers can enumerate without a
        /// null check.
        /// </summary>
        public IEnumerable<CornerTreatmentOverride> CornerOverrides
            => CornerOverrules?.Values ?? Enumerable.Empty<CornerTreatmentOverride>();

        public bool IsCornerTreatmentOverriden(
            int node) => CornerOverrules?.ContainsKey(node) ?? false;

        /// <summary>
        /// The change test is by reference. Assigning an equal but distinct dictionary still runs
        /// CornersDirty, which drops the corner data of each trace.
        /// </summary>
        public ImmutableDictionary<int, CornerTreatmentOverride> CornerOverrules
        {
            get => _cornerOverrules;
            set {
                if (!ReferenceEquals(_cornerOverrules, value)) {
                    _cornerOverrules = value;
                    CornersDirty();
                }
            }
        }

        /// <summary>
        /// The getter returns a mutable copy, or null, so edits to it do not reach this cut. The
        /// setter converts and stores the value directly, without calling CornersDirty.
        /// </summary>
        public Dictionary<int, CornerTreatmentOverride> CornerOverrulesX
        {
            get
            {
                if (_cornerOverrules != null) {
                    return new Dictionary<int, CornerTreatmentOverride>(_cornerOverrules);
                } else {
                    return null;
                }
            }
            set {
                _cornerOverrules = value.ToIDictionary();
            }
        }


        public override double CutLength
        {
            get {
                // The scrap cut is part of this step, so its length is added to the contour's.
                double scrapLen = mScrapCut != null ? mScrapCut.CutLength : 0;
                return scrapLen + base.CutLength;
            }
        }

        public float FixedApproachLie
        {
            get => mFixedApproachLie;
            set {
                // EQ compares with a tolerance, so tiny differences do not cause a rebuild.
                if (mFixedApproachLie.EQ(value)) {
                    return;
                }
                mFixedApproachLie = value;
                // A circle is a single segment, so lie 1 and lie 0 are the same point. 1 is stored
                // as 0 so the two compare equal later.
                if (mFixedApproachLie.EQ(1) && EntityPline.Pline.IsCircle) {
                    mFixedApproachLie = 0f;
                }
                Dirty();
            }
        }

        public float FixedEndLie
        {
            get => mFixedEndLie;
            set {
                if (mFixedEndLie.EQ(value)) {
                    return;
                }
                // A NaN value bypasses these checks, because turning back to a full cut is always
                // allowed.
                if (!float.IsNaN(value)) {
                    if (float.IsNaN(mFixedApproachLie)) {
                        throw new System.Exception("EndLie cannot be fixed without fixing ApproachLie");
                    }
                    if (EntityPline.Pline.IsOpen) {
                        throw new System.Exception("Partial PlineCut for open plines is not possible");
                    }
                    // An end lie equal to the approach lie would describe a full loop, so it is
                    // stored as NaN. For example, approach 2 and end 2.0000001 yield a full cut.
                    if (value.EQ(mFixedApproachLie)) {
                        value = float.NaN;
                    }
                }
                mFixedEndLie = value;
                // The FullCut flag follows the end lie, so IsFullCut and FixedEndLie cannot
                // disagree.
                if (float.IsNaN(mFixedEndLie)) {
                    Flags |= ESFlags.FullCut;
                } else {
                    Flags &= ~ESFlags.FullCut;
                }
                Dirty();
            }
        }

        /// <summary>
        /// Receives the cut that follows this one and adapts both cuts' ends to each other. If the
        /// next cut is a PlineCut that tries a dimple approach, this cut tells it which microjoint
        /// width to leave at its start. This cut then learns whether that dimple was used, whether
        /// the next cut's microjoint is soft, and the radius of the next approach's final arc. Each
        /// stored value that changes triggers Dirty, except autojointAtStart, which only fires
        /// DevUpdateState.
        /// </summary>
        internal void NextCut(CutStep cut)
        {
            bool dimpleAtEnd = false;
            bool autojointAtStart = false;
            float radiusAtEnd = float.NaN;
            if (cut is TraceCut tc) {
                var nextTD = tc.TD0;
                if (tc is PlineCut pc) {
                    if (pc.mTryDimpleApp) {
                        // With an end joint, the next cut's dimple must leave room for this cut's
                        // wirejoint width. Without one it leaves none. The next cut is dirtied
                        // only when the width actually changes.
                        if (EndJoint) {
                            if (pc.mMJWidthAtStart != WirejointWidth) {
                                pc.mMJWidthAtStart = WirejointWidth;
                                pc.Dirty();
                            }
                        } else {
                            if (pc.mMJWidthAtStart != 0) {
                                pc.mMJWidthAtStart = 0;
                                pc.Dirty();
                            }
                        }
                        // The dimple is only known to be in use once the next cut's first trace
                        // was built with a Dimple approach.
                        dimpleAtEnd = nextTD.AppType == Sheaf.EAppType.Dimple;
                    }
                    if (!pc.HardMicrojoint) {
                        autojointAtStart = true;
                    }
                }
                var pa = nextTD.AppProfile;
                if (pa != null && pa.Segs.Any()) {
                    // A final approach arc of the next cut matters only when it is not a dimple.
                    // Its radius feeds AdjustEscapeLieForWirejoint on the next rebuild.
                    if (pa[pa.Count - 1].IsCurved && !dimpleAtEnd) {
                        radiusAtEnd = (float)pa[pa.Count - 1].Radius;
                    }
                }
            }
            // NaN never equals NaN, so the second clause stops a rebuild when both the old and new
            // radius are NaN.
            if (mAppRadiusAtEnd != radiusAtEnd && (!float.IsNaN(radiusAtEnd) ||
                !float.IsNaN(mAppRadiusAtEnd)))
            {
                mAppRadiusAtEnd = radiusAtEnd;
                Dirty();
            }
            if (mDimpleAtEnd != dimpleAtEnd) {
                mDimpleAtEnd = dimpleAtEnd;
                Dirty();
            }
            if (mAutojointAtStart != autojointAtStart) {
                mAutojointAtStart = autojointAtStart;
                PFire(EProp.DevUpdateState);
            }
        }

        /// <summary>
        /// A dimple at either end forces a hard microjoint. Otherwise the effective microjoint type
        /// from the cut settings decides.
        /// </summary>
        public bool HardMicrojoint => mDimpleAtEnd ? true : TD0.AppType == Sheaf.EAppType.Dimple ?
            true : new CutCAMSettings(this).EffectiveMicrojointType(
                Config.LaserPage) == Sheaf.EMicrojointType.Hard;

        /// <summary>
        /// Both a default and an empty array mean there are no changes.
        /// </summary>
        public bool HasCCChanges => !mCCChanges.IsDefaultOrEmpty;
        public bool HasBevelChangePts => BevelChangePoints?.Any() == true;
        public bool IsAppLieFixed => !float.IsNaN(mFixedApproachLie);

        /// <summary>
        /// For an end joint with a soft or nano microjoint, the piece runs from EndLie moved back
        /// by WirejointWidth to EndLie itself. The move is positive along the host for clockwise
        /// cuts and negative otherwise. Every other case uses the base piece.
        /// </summary>
        public override (Point2 P1, Point2 P2) MicrojointPiece
        {
            get {
                if (EndJoint && !HardMicrojoint) {
                    var p = EntityPline.Pline;
                    return (p.GetPointAt(p.AdjustLie(EndLie, WirejointWidth * (ClockwiseCut ? 1 : -1))),
                            p.GetPointAt(EndLie));
                } else {
                    return base.MicrojointPiece;
                }
            }
        }

        public override bool ModifiedWhileRouting => true;
        public bool AutojointAtStart => mAutojointAtStart;

        public Point2 PtNext
        {
            get => mPtNext;
            // Two Nil points are matched first so the Equals call below only sees real points.
            set {
                if (mPtNext.IsNil && value.IsNil) {
                    return;
                } else if (mPtNext.Equals(value)) {
                    return;
                }
                mPtNext = value;
                // An approach that is fixed by a lie or by cutting-condition changes cannot follow
                // the new point, so no rebuild is made then.
                if (CanAutoMoveApp) {
                    Dirty();
                }
            }
        }

        public Pline PinSupport
        {
            // Write-only. A null pair, or two polylines that IdenticalTo reports as the same,
            // count as no change.
            set {
                if (mPinSupport == null && value == null) {
                    return;
                } else if (mPinSupport != null && value != null && mPinSupport.IdenticalTo(value, true)) {
                    return;
                }
                mPinSupport = value;
                if (CanAutoMoveApp) {
                    Dirty();
                }
            }
        }

        internal ScrapCut Scrap
        {
            get => mScrapCut;
            set {
                if (value != mScrapCut) {
                    // The old scrap cut is unhooked and loses its owner before the new one is
                    // attached, so it stops sending ScrapCutChanged to this cut.
                    if (mScrapCut != null) {
                        mScrapCut.PUnwatch(ScrapCutChanged);
                        mScrapCut.Owner = null;
                    }
                    // A scrap cut must belong to the same entity as this cut.
                    if (value != null && value.Entity != Entity) {
                        Except.Unexpected();
                    }
                    mScrapCut = value;
                    if (mScrapCut != null) {
                        mScrapCut.Owner = this;
                        mScrapCut.PWatch(ScrapCutChanged);
                    }
                    // Dirty rebuilds the approach, which is trimmed against the scrap tooling, and
                    // CutDeps reports that the cut order dependencies changed.
                    Dirty();
                    PFire(EProp.CutDeps);
                }
            }
        }

        public Sheaf.EMicrojointType MJType
        {
            get {
                // A dimple at either end forces a hard microjoint, as in HardMicrojoint.
                if (mDimpleAtEnd || TD0.AppType == Sheaf.EAppType.Dimple) {
                    return Sheaf.EMicrojointType.Hard;
                }
                var t = new CutCAMSettings(this).EffectiveMicrojointType(Config.LaserPage);
                // Nano is reduced to Soft when the cutting condition is not a standard one, or
                // when the shortest final profile segment over the real traces is under 2.16 with
                // N2 gas or under 3.4 with other gases. For example, a 2.5-long final segment with
                // N2 keeps Nano, while the same segment with another gas becomes Soft.
                if (t == Sheaf.EMicrojointType.Nano) {
                    if (!CC.IsStdCC) {
                        return Sheaf.EMicrojointType.Soft;
                    }
                    double cutLen = TDsReal.Select(a => { var p = a.Profile; return p[p.Count - 1].Length; }).Min();
                    var gasType = CC.Owner.GasType;
                    if (gasType == EGasTypes.N2) {
                        if (cutLen < 2.16) {
                            return Sheaf.EMicrojointType.Soft;
                        }
                    } else {
                        if (cutLen < 3.4) {
                            return Sheaf.EMicrojointType.Soft;
                        }
                    }
                }
                return t;
            }
        }

        /// <summary>
        /// The scrap cut is cut before the contour (AccumulateEst traverses from its end to the
        /// first trace), so its start is the step's start.
        /// </summary>
        public override Point2 Start => mScrapCut?.Start ?? base.Start;

        public bool TryDimpleApp
        {
            get => mTryDimpleApp;
            set {
                if (value != mTryDimpleApp) {
                    mTryDimpleApp = value;
                    // Whether a dimple is tried changes the list of approach types and the next
                    // cut's microjoint width, so both the geometry and the cached data are
                    // refreshed.
                    Dirty();
                    PFire(EProp.UpdateCachedData);
                }
            }
        }
        #endregion

        #region Methods
        public void AddCornerData(CornerTreatmentOverride cd)
        {
            // An empty dictionary is created first, so SetItem has something to extend. Each of
            // the two assignments goes through the setter and so calls CornersDirty.
            if (CornerOverrules == null) {
                CornerOverrules = ImmutableDictionary<int, CornerTreatmentOverride>.Empty;
            }
            // The override is owned by this cut from here on. SetItem replaces any override
            // already stored for the same node.
            cd.Owner = this;
            CornerOverrules = CornerOverrules.SetItem(cd.Node, cd);
        }

        /// <summary>
        /// Keeps the list sorted by Lie and merges points that fall within 1e-6 of each other. With
        /// stored lies 1.0 and 3.0, adding 2.0 inserts at index 1, and adding 3.0000005 replaces
        /// the point at 3.0. A point past every stored lie is appended. The profile is then
        /// recomputed and the new state announced.
        /// </summary>
        public void AddBevelChangePoint(BevelChangePoint bpt)
        {
            if (mBevelChangePoints == null) {
                mBevelChangePoints = new List<BevelChangePoint>();
            }
            bool added = false;
            for (int i = 0; i < mBevelChangePoints.Count; ++i) {
                if (mBevelChangePoints[i].Lie > bpt.Lie + 1e-6) {
                    mBevelChangePoints.Insert(i, bpt);
                    added = true;
                    break;
                } else if (mBevelChangePoints[i].Lie > bpt.Lie - 1e-6) {
                    mBevelChangePoints[i] = bpt;
                    added = true;
                    break;
                }
            }
            if (!added) {
                mBevelChangePoints.Add(bpt);
            }
            RecomputeProfile();
            PFire(EProp.DevUpdateState);
            PFire(EProp.DoSendJobData);
        }

        public void AddOrRemoveBeveljointAt(Point2 pt)
        {
            var host = EntityPline.Pline;
            // The point must lie on the host contour itself. A point off the contour, even close
            // to it, is ignored.
            var hpt = host.GetClosestPoint(pt, out int iseg);
            if (!hpt.EQ(pt)) {
                return;
            }
            // The joint is stored as a host lie, segment index plus fraction. Toggling compares
            // with EQ, and the matching stored lie is the one removed.
            var len = iseg + (float)host[iseg].GetLie(pt);
            // For example, a point 40% of the way along segment 3 toggles lie 3.4. A second call
            // with the same point finds that lie with EQ and removes it.
            BevelJointLies = BevelJointLies.Any(f => len.EQ(f)) ? BevelJointLies.Remove(BevelJointLies.First(f => len.EQ(f))) 
                : BevelJointLies.Add(len);
        }

        public void AddCCChange(CCChange ccc)
        {
            if (mTraces.IsBlank()) {
                // If this is the case, the data is still not ready
                return; 
            }
            // The anchor point is read from the neutral trace at approach segment count + Lie, so
            // AdjustCCChanges can find the lie again by position after the profile is rebuilt.
            ccc = ccc.WithPt(TDNeutral);
            // Add cannot be called on a default ImmutableArray, so an empty one replaces it first.
            if (mCCChanges.IsDefault) {
                mCCChanges = ImmutableArray.Create<CCChange>();
            }
            mCCChanges = mCCChanges.Add(ccc);
            // Sorting and pruning run before the rebuild, so the profile never sees a change that
            // repeats the condition already in force.
            CleanCCChanges();
            RecomputeProfile();
            PFire(EProp.DevUpdateState);
            PFire(EProp.DoSendJobData);
        }

        public void ClearBeveljoints() => BevelJointLies = BevelJointLies.Clear();

        /// <summary>
        /// Condition in force at a node: the last cutting-condition change at or before it, else
        /// the cut's own condition.
        /// </summary>
        /// <summary>Condition in force at a lie: the last change at or before it, else the cut's own condition.</summary>
        public int GetCCAt(double lie)
        {
            // Changes are walked in CompareTo order, and the walk stops at the first one past lie
            // + 1e-6, so a change exactly at the lie already applies. With changes (2, cc 5) and
            // (4, cc 7), lie 3 gives 5, lie 4 gives 7 and lie 1 gives the cut's own CCId.
            int ccId = CCId;
            if (HasCCChanges) {
                foreach (var ccc in mCCChanges.OrderBy(a => a)) {
                    if (ccc.Lie > lie + 1e-6) break;
                    ccId = ccc.CCId;
                }
            }
            return ccId;
        }

        /// <summary>
        /// The same walk as GetCCAt, with a host node index as the position. GetCornerData uses it
        /// to choose the settings for a corner.
        /// </summary>
        private int GetCCAtNode(int node)
        {
            int ccId = CCId;
            if (HasCCChanges) {
                foreach (var ccc in mCCChanges.OrderBy(a => a)) {
                    if (ccc.Lie > node + 1e-6) break;
                    ccId = ccc.CCId;
                }
            }
            return ccId;
        }

        /// <summary>
        /// Corner overrides are copied entry by entry, so the clone can edit them without touching
        /// this cut. The scrap cut is cloned and attached through the Scrap setter, which sets its
        /// owner and its change hook.
        /// </summary>
        public override CutStep Clone(Entity2 ent, CutConfig config)
        {
            var r = (PlineCut)base.Clone(ent, config);
            if (_cornerOverrules != null && _cornerOverrules.Count > 0) {
                r._cornerOverrules = ImmutableDictionary.CreateRange(
                    _cornerOverrules.Select(a => new KeyValuePair<int, CornerTreatmentOverride>(a.Key, new CornerTreatmentOverride(a.Value))));
            }
            if (mScrapCut != null) {
                r.Scrap = mScrapCut.Clone(ent, config) as ScrapCut;
            }
            return r;
        }
        /// <summary>
        /// BeamOffset goes through the target's setter, so the target runs its own offset-flag and
        /// rebuild logic.
        /// </summary>
        public override void CopySettingsTo(CutStep other)
        {
            base.CopySettingsTo(other);
            if (other is PlineCut r) {
                r.BeamOffset = BeamOffset;
            }
        }

        /// <summary>
        /// Membership of a host node in a partial cut is decided by its position between the fixed
        /// approach and end lies in the cutting direction. The end side is included and the
        /// approach side excluded for counter-clockwise cuts, and the reverse for clockwise cuts.
        /// Counter-clockwise with approach 1.5 and end 4 holds nodes 2, 3 and 4. With approach 3.5
        /// and end 1 the range wraps, holding nodes from 4 on and nodes 0 and 1. Clockwise with
        /// approach 4 and end 1.5 holds nodes 2, 3 and 4.
        /// </summary>
        public bool ContainsNode(int nNode)
        {
            if (IsFullCut) {
                return true;
            }
            var a = mFixedApproachLie;
            var e = mFixedEndLie;
            var distFromApp = nNode - a;
            var distFromEsc = nNode - e;
            if (ClockwiseCut) {
                return e <= a ? distFromApp < 1e-6 && distFromEsc > 1e-6 
                    : distFromApp < 1e-6 || distFromEsc > 1e-6;
            }
            return e >= a ? distFromApp > 1e-6 && distFromEsc < 1e-6 
                : distFromApp > 1e-6 || distFromEsc < 1e-6;
        }

        public bool ContainsLie(double lie, bool includeWireJoint)
        {
            // A full cut holds every lie, except for an end joint, where the wirejoint gap is
            // excluded unless includeWireJoint is set.
            if (IsFullCut && (!EndJoint || includeWireJoint)) {
                return true;
            }
            var td = TDNeutral; 
            float start = td.StartLie;
            // EscLie marks where the cut leaves the contour before the wirejoint. EndLie includes
            // the wirejoint gap.
            float end = includeWireJoint ? td.EndLie : td.EscLie;
            if (ClockwiseCut) {
                // The two forms handle ranges that wrap past lie 0. Counter-clockwise with start 3
                // and end 1, lies 3.5 and 0.5 are inside and lie 2 is outside.
                return end > start ? lie < start || lie > end : lie < start && lie > end;
            }
            return end < start ? lie > start || lie < end : lie > start && lie < end;
        }

        /// <summary>
        /// Dropping the corner data makes it be computed again from the current overrides and
        /// settings. profileChanges chooses between the notifications for changed geometry and the
        /// job-data-only notification.
        /// </summary>
        public void CornersDirty(bool profileChanges = true)
        {
            if (mTraces != null) {
                for (int i = 0; i < mTraces.Length; ++i) {
                    mTraces[i] = mTraces[i].DropCornerData();
                }
            }
            if (profileChanges) {
                PFire(EProp.BurningParts);
                PFire(EProp.DevUpdateState);
            } else {
                PFire(EProp.DoSendJobData);
            }
        }

        internal override void DelinkEntity()
        {
            base.DelinkEntity();
            mScrapCut?.DelinkEntity();
        }

        public override void Dirty()
        {
            base.Dirty();
        }

        /// <summary>
        /// With a scrap cut, the nearer of the two outlines gives the distance.
        /// </summary>
        public override double DistTo(Point2 pt)
        {
            if (mScrapCut == null) {
                return base.DistTo(pt);
            }
            return Math.Min(base.DistTo(pt), mScrapCut.DistTo(pt));
        }

        /// <summary>A profile the controller offsets (a closed one) has the part on its left when an outer contour
        /// runs counter-clockwise or a hole clockwise: the beam then goes to the right.</summary>
        protected override ICodeGenerator.EKerfCorrection KerfCorrection =>
            mBeamOffset != EBeamOffset.ByController || EntityPline.Pline.IsOpen ? ICodeGenerator.EKerfCorrection.None :
            EntityPline.Pline.IsOuter != ClockwiseCut ? ICodeGenerator.EKerfCorrection.ToRight : ICodeGenerator.EKerfCorrection.ToLeft;

        /// <summary>
        /// Reverses the cutting direction. When both lies are fixed, approach and end swap. The
        /// cutting-condition list is rebuilt in reverse: each change takes over the condition that
        /// preceded it, a change at lie 0 is dropped, and a new change at the start carries the
        /// last condition. For example, own condition 1 with changes (2, cc 3) and (5, cc 4) on a
        /// closed contour becomes (0, cc 4), (5, cc 3), (2, cc 1). Anchor points are kept, so the
        /// lies can be found again from them later.
        /// </summary>
        public override bool Flip(bool really)
        {
            if (really && !float.IsNaN(mFixedEndLie) && !float.IsNaN(mFixedApproachLie)) {
                BA.Swap(ref mFixedApproachLie, ref mFixedEndLie);
            }
            if (really && !mCCChanges.IsDefaultOrEmpty) {
                ImmutableArray<CCChange>.Builder bldr = ImmutableArray.CreateBuilder<CCChange>();
                for (int i = mCCChanges.Length - 1; i >= 0; --i) {
                    var cur = mCCChanges[i];
                    if (i == 0 && cur.Lie.EQ(0)) {
                        break;
                    }
                    if (i == mCCChanges.Length - 1 && cur.CCId != CCId) {
                        // Open contours put the new start change at the end of the main part
                        // (profile segments minus approach segments). Closed contours put it at 0.
                        int lastCC = EntityPline.Pline.IsOpen ? TDNeutral.Profile.Count - (TDNeutral.AppProfile?.Count ?? 0) : 0;
                        bldr.Add(new CCChange((double)lastCC, cur.CCId).WithPt(TDNeutral));
                    }
                    bldr.Add(cur.WithCCId(i == 0 ? CCId : mCCChanges[i - 1].CCId));
                }
                mCCChanges = bldr.ToImmutable();
            }
            base.Flip(really);
            return true;
        }

        /// <summary>
        /// A cutting-condition switch along the trace. Lie is measured from the end of the approach
        /// segments, and Pt is the matching point on the trace, so the change survives profile
        /// rebuilds through WithPt and WithLie.
        /// </summary>
        public readonly struct CCChange : IComparable<CCChange>
        {
            public readonly double Lie;
            public readonly Point2 Pt;
            public readonly int CCId;
            private CCChange(double lie, int ccId, Point2 pt)
            {
                Lie = lie;
                CCId = ccId;
                Pt = pt;
            }
            public CCChange(double lie, int ccId) : this(lie, ccId, Point2.Nil) { }
            public CCChange WithCCId(int ccId) => new(Lie, ccId, Pt);
            public CCChange WithPt(TraceData td) => new(Lie, CCId, td.Profile.GetPointAt((td.AppProfile?.Count ?? 0) + Lie));
            /// <summary>
            /// Finds the lie of Pt on the main part of the given trace, skipping approach segments.
            /// Null when Pt is Nil or lies on no main segment, which AdjustCCChanges treats as a
            /// reason to drop all changes.
            /// </summary>
            public CCChange? WithLie(TraceData td)
            {
                if (Pt.IsNil) {
                    return null;
                }
                int cApp = td.AppProfile?.Count ?? 0;
                for (int iseg = cApp, cProf = td.Profile.Count; iseg < cProf; ++iseg) {
                    var seg = td.Profile[iseg];
                    if (seg.DistTo(Pt).IsZero()) {
                        return new CCChange(iseg - cApp + seg.GetLie(Pt), CCId, Pt);
                    }
                }
                return null;
            }

            /// <summary>
            /// Lies within EQ tolerance are ordered by CCId, so sorting is deterministic for
            /// coinciding changes.
            /// </summary>
            public int CompareTo(CCChange ot)
            {
                if (Lie.EQ(ot.Lie)) {
                    return CCId - ot.CCId;
                } else if (Lie < ot.Lie) {
                    return -1;
                } else {
                    return 1;
                }
            }

            public bool EQ(CCChange ot) => CCId == ot.CCId && Lie.EQ(ot.Lie);
        }

        /// <summary>
        /// Bevel angle switch at a host lie. ContinuousTransition makes GetHostBevelPath stretch
        /// the previous offset segment to the new one, rather than bridging them with a separate
        /// tagged segment. Ordered by Lie only.
        /// </summary>
        public readonly struct BevelChangePoint : IComparable<BevelChangePoint>
        {
            public readonly double Lie;
            public readonly float BevelAngle;
            public readonly bool ContinuousTransition;

            public BevelChangePoint(double lie, float angle, bool continuous)
            {
                Lie = lie;
                BevelAngle = angle;
                ContinuousTransition = continuous;
            }

            public int CompareTo(BevelChangePoint ot)
            {
                return Lie.CompareTo(ot.Lie);
            }
        }

        /// <summary>
        /// One stretch of a trace cut under a single condition and angle. StartLie and EndLie are
        /// lies on the full trace, approach included, and CCId is narrowed to a short.
        /// </summary>
        public readonly struct CutPiece
        {
            public readonly double StartLie;
            public readonly double EndLie;
            public readonly Pline Path;
            public readonly short CCId;
            public readonly float CutAngle;

            public CutPiece(double startLie, double endLie, int ccid, Pline path, float cutAngle)
            {
                StartLie = startLie;
                EndLie = endLie;
                Path = path;
                CCId = (short)ccid;
                CutAngle = cutAngle;
            }

            public bool HasBevel => CutAngle != 0;
        }

        /// <summary>
        /// Splits each real trace at its cutting-condition changes. Change lies are shifted by the
        /// approach segment count, and the first piece starts at lie 0, so it includes the
        /// approach. With 2 approach segments, one change at 1.5 to cc 7, and a 9-segment trace,
        /// the pieces are [0, 3.5] with the own condition and [3.5, 9] with cc 7. Without changes
        /// there is one piece from the end of the approach to the trace end, whose Path is the
        /// whole profile.
        /// </summary>
        public IEnumerable<CutPiece> GetCutPieces()
        {
            foreach (var td in TDsReal) {
                int cAppSegments = td.AppProfile?.Count ?? 0;
                int ccid = (short)CCId;
                if (HasCCChanges) {
                    var trace = td.Profile;
                    double lastLie = 0;
                    foreach (var ccc in CCChanges) {
                        double nxtLie = ccc.Lie + cAppSegments;
                        yield return new CutPiece(lastLie, nxtLie, ccid, trace.Slice(lastLie, nxtLie, true, false, false), td.CutAngle);
                        lastLie = nxtLie;
                        ccid = ccc.CCId;
                    }
                    // No tail piece is made when the last change already sits at the trace end.
                    if (!lastLie.EQ(trace.Count)) {
                        yield return new CutPiece(lastLie, trace.Count, ccid, trace.Slice(lastLie, trace.Count, true,
                                                      false, false), td.CutAngle);
                    }
                } else {
                    yield return new CutPiece(cAppSegments, td.Profile.Count, CCId, td.Profile, td.CutAngle);
                }
            }
        }

        /// <summary>
        /// For each corner treated by looping, yields a closed outline formed by the host corner
        /// node, the trace's loop segment and that segment's end. The loop segment is found by
        /// adding the approach segment count to the corner's trace node. Yielded lazily, and the
        /// host is fetched only when a loop exists.
        /// </summary>
        private IEnumerable<Pline> GetCornerLoops()
        {
            Pline host = null;
            foreach (var td in TDs) {
                int cAppSegs = td.AppProfile?.Count ?? 0;
                foreach (var l in from d in (IEnumerable<CornerData>)td.CDs
                                where d.Treatment == ECornerTreatment.Looping
                                select d) {
                    if (host == null) {
                        host = EntityPline.Pline;
                    }
                    var cseg = td.Profile[l.TraceNode + cAppSegs];
                    var hpt = host.GetNode(l.Node);
                    var pl = new Pline();
                    pl.Add(hpt).Add(cseg).Add(cseg.B);
                    pl.CloseCCW();
                    yield return pl;
                }
            }
        }

        public override IEnumerable<(Pline, NestContour.EType)> GetNestingPlines()
        {
            foreach (var p in base.GetNestingPlines()) {
                yield return p;
            }
            foreach (var p in GetCornerLoops()) {
                yield return (p, NestContour.EType.Tooling);
            }
            // Each bevelled piece's path is widened by three kerf widths and marked outer, so the
            // nest keeps that strip of the part free for the bevel passes.
            if (Config.Machine.Cut.BevelCutting) {
                var kerfWidth = CC.KerfWidth;
                foreach (var bevelPiece in GetCutPieces()
                                             .Where(a => a.HasBevel)) {
                    // bevel cut pieces may require specific nest tooling to generate
                    // so that the given part area is exclusively reserved for the bevel
                    // inner cuts on the beam path
                    var p = bevelPiece.Path.GetWidenedPline(3 * kerfWidth, 0.1);
                    p.IsOuter = true;
                    yield return (p, NestContour.EType.BevelTooling);
                }
            }
        }

        public override IEnumerable<(Pline, EContourType)> GetToolingPlines()
        {
            foreach (var p in base.GetToolingPlines()) {
                yield return p;
            }
            // The scrap cut's tooling outlines are part of this step's tooling.
            if (mScrapCut != null) {
                foreach (var p in mScrapCut.GetToolingPlines()) {
                    yield return p;
                }
            }
        }

        /// <summary>
        /// Adds this step's times and lengths to the estimate, scrap cut first. The traverse from
        /// the scrap end to the first real trace counts two Z moves: machines that support
        /// ping-pong overlap them with the XY move, so the larger time is taken, and other machines
        /// add them. Lengths are stored as integers in thousandths, so 1.2345 adds 1234. Dwell and
        /// cool corners add their parameter as time. Vaporizing adds the approach, plus a traverse
        /// back to the pierce point, or the whole profile, according to Config.Vaporize. Marking
        /// traces skip this unless VaporizeMarking is set.
        /// </summary>
        public override void AccumulateEst(EstAccumulator eacc)
        {
            if (mScrapCut != null) {
                mScrapCut.AccumulateEst(eacc);
                var prevP = mScrapCut.End;
                var curP = TracesReal.First().P1;
                var time = eacc.Dyn.ComputeTraverseTime(prevP, curP);
                if (eacc.Machine.Cut.SupportsPingPong) {
                    // ping pong machines are capable of up/down and XY at the same
                    // time, so we take the max of the 3 times.
                    time = Math.Max(time, eacc.Machine.Cut.ZChangeTime * 2);
                } else {
                    time += eacc.Machine.Cut.ZChangeTime * 2;
                }
                eacc.Est.AccumulateTime(EST.TraverseTime, time);
                eacc.Est[EST.TraverseLength] += (int)(prevP.DistTo(curP) * 1000);
            }
            base.AccumulateEst(eacc);
            foreach (var td in TDsReal) {
                foreach (var cd in td.CDs) {
                    if (cd.Treatment == ECornerTreatment.Dwell || cd.Treatment == ECornerTreatment.Cool) {
                        eacc.Est.AccumulateTime(EST.DwellTime, cd.Param);
                    }
                }
                if (IsMarking && !Settings.VaporizeMarking) {
                    continue;
                }
                switch (Config.Vaporize) {
                    case Sheaf.EVaporization.PierceAndApproach:
                        if (td.AppProfile != null) {
                            eacc.Est.AccumulateTime(EST.VaporizeTime,
                                eacc.Dyn.ComputeCuttingTime(td.AppProfile, Config.LaserPage.VaporizeCond));
                            eacc.Est.AccumulateTime(EST.TraverseTime, eacc.Dyn.ComputeTraverseTime(td.AppProfile.P2,
                                                                        td.AppProfile.P1, true));
                            eacc.Est[EST.VaporizeLength] += (int)(td.AppProfile.Perimeter * 1000.0);
                            eacc.Est[EST.TraverseLength] += (int)(td.AppProfile.P2.DistTo(td.AppProfile.P1) * 1000.0);
                        }
                        break;
                    case Sheaf.EVaporization.FullPath:
                        eacc.Est[EST.VaporizeLength] += (int)(td.Profile.Perimeter * 1000.0);
                        eacc.Est.AccumulateTime(EST.VaporizeTime,
                            eacc.Dyn.ComputeCuttingTime(td.Profile, Config.LaserPage.VaporizeCond));
                        break;
                }
            }
        }

        /// <summary>
        /// Starts from the absolute value of the uniform bevel angle, then takes the angle of the
        /// last change point at or before the lie. It relies on the list being sorted by Lie.
        /// </summary>
        public double GetBevelChangeAngleAt(double lie)
        {
            double cur = Math.Abs(BD.OneBevelAngle);
            if (mBevelChangePoints != null) {
                foreach (var p in mBevelChangePoints) {
                    if (p.Lie > lie) {
                        break;
                    }
                    cur = p.BevelAngle;
                }
            }
            return cur;
        }

        /// <summary>
        /// Compares every setting that shapes the traces. NaN lies and radii match only NaN, and
        /// other values match within EQ tolerance. With ignoreAutos, the inputs pushed in by
        /// neighbouring cuts and the layout (PtNext, PinSupport, AutoJointOnLayout) are left out.
        /// PinSupport is compared by reference, and cutting-condition changes are compared pairwise
        /// in stored order.
        /// </summary>
        public override bool IsIdentical(CutStep other, bool ignoreAutos = false)
        {
            if (base.IsIdentical(other, ignoreAutos)) {
                if (other is PlineCut pc) {
                    if (EndJoint != pc.EndJoint) {
                        return false;
                    } else if (mFixedApproachLie.IsNaN() != pc.mFixedApproachLie.IsNaN()) {
                        return false;
                    } else if (!mFixedApproachLie.IsNaN() && !mFixedApproachLie.EQ(pc.mFixedApproachLie)) {
                        return false;
                    } else if (mFixedEndLie.IsNaN() != pc.mFixedEndLie.IsNaN()) {
                        return false;
                    } else if (!mFixedEndLie.IsNaN() && !mFixedEndLie.EQ(pc.mFixedEndLie)) {
                        return false;
                    } else if (mAppRadiusAtEnd.IsNaN() != pc.mAppRadiusAtEnd.IsNaN()) {
                        return false;
                    } else if (!mAppRadiusAtEnd.IsNaN() && !mAppRadiusAtEnd.EQ(pc.mAppRadiusAtEnd)) {
                        return false;
                    }
                    if (TryDimpleApp != pc.TryDimpleApp) {
                        return false;
                    }
                    if (mAutojointAtStart != pc.mAutojointAtStart) {
                        return false;
                    }
                    if (mBeamOffset != pc.BeamOffset) {
                        return false;
                    }
                    if (mAcceleration != pc.Acceleration) {
                        return false;
                    }
                    if (Dynamics != pc.Dynamics) {
                        return false;
                    }
                    if (!ignoreAutos) {
                        if (mPtNext.IsNil != pc.mPtNext.IsNil) {
                            return false;
                        }
                        if (!mPtNext.IsNil && !mPtNext.EQ(pc.mPtNext)) {
                            return false;
                        }
                        if (mPinSupport != pc.mPinSupport) {
                            return false;
                        }
                        if (AutoJointOnLayout != pc.AutoJointOnLayout) {
                            return false;
                        }
                    }
                    if (_cornerOverrules.IsBlank() != pc._cornerOverrules.IsBlank()) {
                        return false;
                    }
                    if (_cornerOverrules.IsNotBlank()) {
                        if (_cornerOverrules.Count != pc._cornerOverrules.Count) {
                            return false;
                        }
                        foreach (var kv in _cornerOverrules) {
                            if (!pc._cornerOverrules.TryGetValue(kv.Key, out var ocd) ||
                                !kv.Value.IsIdentical(ocd)) {
                                return false;
                            }
                        }
                    }
                    if (mCCChanges.IsDefaultOrEmpty != pc.mCCChanges.IsDefaultOrEmpty) {
                        return false;
                    }
                    if (!mCCChanges.IsDefaultOrEmpty) {
                        if (mCCChanges.Length != pc.mCCChanges.Length) {
                            return false;
                        }
                        for (int i = 0; i < mCCChanges.Length; ++i) {
                            if (!mCCChanges[i].EQ(pc.mCCChanges[i])) {
                                return false;
                            }
                        }
                    }
                    if ((mScrapCut == null) != (pc.mScrapCut == null)) {
                        return false;
                    }
                    if (mScrapCut != null && !mScrapCut.IsIdentical(pc.mScrapCut, ignoreAutos)) {
                        return false;
                    }
                    if (!BevelData.AreSame(BD, pc.BD)) {
                        return false;
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Open contours are sliced over their whole length. Without sheet-edge ends this gives one
        /// trace, or two with a bevel: the chamfer face with the bevel angle, then the bevel edge
        /// with angle 0. When an end touches the sheet edge, a straight approach of AppLength is
        /// added back along the first segment's start direction, and an escape of SliceOvertravel
        /// continues along the last segment's end direction. Closed contours run the candidate
        /// search and the pie post-processing. Every result goes through AdjustCCChanges.
        /// </summary>
        protected override TraceData[] MakeTrace()
        {
            if (EntityPline.Pline.IsOpen) {
                // An open bevelled contour is cut on a chamfer face, bottom when no top angle is
                // set, and on the bevel edge without a bevel.
                var edgeFace = 
                    HasBevel ? (BD.AngleTop.IsZero() ? EBevelFace.BottomChamfer : EBevelFace.TopChamfer)
                    : EBevelFace.BevelEdge;
                var p = MakeOpenPath(edgeFace, out int cnt, out var cds, out var bn);
                if (!StartsOnSheetEdge && !EndsOnSheetEdge) {
                    var tds = new TraceData[HasBevel ? 2 : 1];
                    tds[0] = new TraceData(p, cds, bn, BD?.OneBevelAngle ?? 0);
                    if (HasBevel) {
                        tds[1] = new TraceData(MakeOpenPath(EBevelFace.BevelEdge, out cnt, out cds, out bn), cds, bn, 0f);
                    }
                    return AdjustCCChanges(tds);
                }

                Pline app = null;
                Pline esc = null;
                // With back cutting the main path runs from its last node to its first, so the
                // approach lie is cnt and the escape lie 0.
                double appLie = Settings.BackCutOpenPlines ? cnt : 0;
                double escLie = Settings.BackCutOpenPlines ? 0 : cnt;
                if (StartsOnSheetEdge && Settings.AppLength > 0.001) {
                    app = Pline.MakeLine(p.P1.RadialMove(Settings.AppLength, p[0].GetSlopeAt(0) + Math.PI), p.P1);                
                }
                if (EndsOnSheetEdge) {
                    esc = Pline.MakeLine(p.P2, p.P2.RadialMove(new SkeletonSettings(this).SliceOvertravel, p[p.Count - 1].GetSlopeAt(1)));
                }
                var prof = app != null ? app.Clone() : null;
                Pline.Concat(ref prof, p);
                Pline.Concat(ref prof, esc);
                return AdjustCCChanges(new TraceData[]{
                    new TraceData(prof,
                    (float)appLie, app, Sheaf.EAppType.Tangent,
                    (float)escLie, (float)escLie, esc, cds, null, false, 0f)
                 });
            } else {
                return AdjustCCChanges(
                        MakeTrace(new AppLieCache(this, ClockwiseCut))
                        .Select(PostProcessTD)
                        .ToArray());
            }
        }

        /// <summary>
        /// Rebuilds each trace's main path from the current host path, keeping its start lie,
        /// escape lie, approach and escape. Each trace's face is derived from its cut angle, so the
        /// angle signs set in MakeTrace must stay consistent with the mapping here. The
        /// cutting-condition lies are re-derived at the end.
        /// </summary>
        protected override void RecomputeProfile()
        {
            for (int i = 0; i < mTraces.Length; ++i) {
                var td = mTraces[i];
                if (!HasBevel) {
                    var profile = MakeMainTrace(GetHostPath(), td.StartLie, td.EscLie, td.AppProfile, td.EscProfile,
                        EBevelFace.BevelEdge, out var cds, out _).mainTrace;
                    mTraces[i] = td.UpdateProfile(profile, cds, null);
                } else {
                    var bf = td.CutAngle == 0f ? EBevelFace.BevelEdge :
                        td.CutAngle > 0f ? EBevelFace.BottomChamfer : EBevelFace.TopChamfer;
                    var profile = MakeMainTrace(GetHostBevelPath(bf, out _), td.StartLie, td.EscLie, td.AppProfile,
                        td.EscProfile, bf, out var cds, out var bns).mainTrace;
                    mTraces[i] = td.UpdateProfile(profile, cds, bns);
                }
            }
            AdjustCCChanges(mTraces);
        }

        /// <summary>
        /// A full inner circle cut without joints, marking, condition changes, scrap or bevel is
        /// replaced by a pie trace when its radius lies within PieStrategyRange, with 1e-6 slack at
        /// both ends.
        /// </summary>
        private TraceData PostProcessTD(TraceData td)
        {
            if (EntityPline.Pline.IsCircle && Settings.UsePieStrategy && !EntityPline.Pline.IsOuter &&
                !EndJoint && IsFullCut && !IsMarking && !HasCCChanges && mScrapCut == null && !HasBevel)
            {
                // Pie strategy can be employed on the circle if the radius is within
                // the threshold
                var seg = EntityPline.Pline[0];
                if (seg.Radius > Settings.PieStrategyRange.Min - 1e-6 &&
                    seg.Radius < Settings.PieStrategyRange.Max + 1e-6)
                {
                    return new TraceData(seg, td.StartLie, Settings.PieLength, ClockwiseCut, CC.KerfWidth);
                }
            }
            return td;
        }

        /// <summary>
        /// Re-derives each change lie from its anchor point on the first zero-angle trace, since
        /// rebuilt profiles can move the segments. If any point no longer lies on that trace, every
        /// change is cleared. The traces themselves are returned unchanged.
        /// </summary>
        private TraceData[] AdjustCCChanges(TraceData[] newTDs)
        {
            if (mCCChanges.IsDefaultOrEmpty || newTDs.IsBlank()) {
                return newTDs;
            }
            var zeroTD = newTDs.FirstOrDefault(a => a.CutAngle == 0);
            if (zeroTD == null) {
                return newTDs;
            }
            var builder = ImmutableArray.CreateBuilder<CCChange>();
            foreach (var cc in mCCChanges) {
                var neCC = cc.WithLie(zeroTD);
                if (neCC == null) {
                    ClearCCChanges();
                    return newTDs;
                }
                builder.Add(neCC.Value);
            }
            mCCChanges = builder.ToImmutable();
            return newTDs;
        }

        public override void OnSheafModified(SH name)
        {
            base.OnSheafModified(name);
            switch (name) {
                // Part gap enters approach scoring, so only an automatically placed approach is
                // rebuilt. A fixed one only affects which parts are burnt.
                case SH.PartGap:
                    if (!IsAppLieFixed) {
                        Dirty();
                    } else {
                        PFire(EProp.BurningParts);
                    }
                    break;
                case SH.CornerDetours:
                case SH.NoCornerProcAngle:
                case SH.CornerDwell:
                case SH.CornerDwellTime:
                case SH.CornerRoundingRadius:
                case SH.CornerLoopingRadius:
                case SH.CornerRoundingTolerance:
                case SH.MaxLoopingExtension:
                    CornersDirty();
                    break;
                case SH.PieStrategyRange:
                case SH.PieLength:
                case SH.UsePieStrategy:
                    // Pie settings only matter for circles, since PostProcessTD applies the
                    // strategy only there.
                    if (EntityPline.Pline.IsCircle) {
                        Dirty();
                    }
                    break;
                case SH.PieWaitTime:
                case SH.PieRampDownLength:
                    PFire(EProp.DoSendJobData);
                    break;
            }
            // The scrap cut receives every settings change too.
            Scrap?.OnSheafModified(name);
        }

        /// <summary>
        /// Moves the escape lie of a partial end-joint cut back by the length the wirejoint takes
        /// up along the contour, forward for clockwise cuts. With an approach arc of radius r at
        /// least half the kerf k, the length is sqrt((r + w + k)^2 - (r - k)^2). For example, r =
        /// 2, w = 1, k = 0.1 gives sqrt(9.61 - 3.61) = 2.449. Otherwise it is w + k. Without the
        /// EndJoint flag the lie is returned unchanged.
        /// </summary>
        private double AdjustEscapeLieForWirejoint(
            Pline host, double escLie, bool clockwise, double wjw, double halfKerfWidth, double appRadius)
        {
            if (Flags.HasFlag(ESFlags.EndJoint)) {
                if (!DoubleExtensions.IsZero(appRadius) && appRadius >= halfKerfWidth) {
                    wjw = Math.Sqrt((appRadius + wjw + halfKerfWidth) * (appRadius + wjw + halfKerfWidth) - (appRadius - halfKerfWidth) * (appRadius - halfKerfWidth));
                } else {
                    wjw += halfKerfWidth;
                }
                return host.AdjustLie(escLie, clockwise ? wjw : -wjw);
            }
            return escLie;
        }

        /// <summary>
        /// Same shift for full cuts, with the wirejoint projection already computed by the caller.
        /// </summary>
        private double AdjustEscapeLieForWirejoint(
            Pline host, double escLie, bool clockwise, double wirejointProjectionOnContour)
        {
            if (Flags.HasFlag(ESFlags.EndJoint)) {
                return host.AdjustLie(escLie, clockwise ? wirejointProjectionOnContour : -wirejointProjectionOnContour);
            }
            return escLie;
        }

        /// <summary>
        /// Order in which MakeTrace tries approach types: Dimple first when requested, then the
        /// settings order, then Corner when a fixed integer approach lie asks for it, and Zero last
        /// when the settings omit it. Because MakeTrace raises a per-type factor after each type,
        /// earlier types win ties.
        /// </summary>
        private IEnumerable<Sheaf.EAppType> AppTypesToTry
        {
            get {
                if (mTryDimpleApp) {
                    yield return Sheaf.EAppType.Dimple;
                }
                var aTypes = Settings.ApproachTypes;
                bool zIncluded = false;
                foreach (var appT in aTypes) {
                    if (appT == Sheaf.EAppType.Zero) {
                        zIncluded = true;
                    }
                    yield return appT;
                }
                aTypes = null;
                if (!float.IsNaN(mFixedApproachLie) && mFixedApproachLie.IsInteger() &&
                    !Settings.ApproachTypes.Contains(Sheaf.EAppType.Corner))
                {
                    // FixedApproachLie can be the source of a Corner approach, even if
                    // the setting for approach types does not include Corner approach
                    yield return Sheaf.EAppType.Corner;
                }
                if (!zIncluded) {
                    yield return Sheaf.EAppType.Zero;
                }
            }
        }

        /// <summary>
        /// Returns the share of the approach length to keep, where 1 means untrimmed. Hits with the
        /// host, and with scrap tooling through TrimForScrapAvoidance, are measured as fractions
        /// along the straight line from the approach base back towards the pierce point. Curved
        /// approaches also test their arcs and then the straight chord from P1. The nearest hit
        /// sets lenRet. With extendOverCenter the search reaches past the full length by
        /// minDistance, and a hit keeps lenRet minus that margin. Otherwise the search reaches
        /// twice the length and a hit keeps half of lenRet. For example, length 10, minDistance 2,
        /// extendOverCenter set and a host hit at 0.8 returns 0.6.
        /// </summary>
        private double CheckIfNeedsTrim(
            Pline ae, Pline host, double aeLength, double aeRadius, double minDistance, bool extendOverCenter)
        {
            // Hits closer than 1e-6 of the length to the base are ignored, since the approach
            // meets the host there by design.
            double loModFactor = 1e-6 / aeLength;
            double modifierFactor = minDistance / aeLength;
            double wlen = 1 + (extendOverCenter ? modifierFactor : 1) - loModFactor;
            double lenRet = wlen;
            Point2 pRef = ae.P1;
            Point2 pcEnd = ae.P2;
            if (ae.HasCurves) {
                pRef = pcEnd.RadialMove(aeLength, ae[0].GetSlopeAt(0) + Math.PI);
                foreach (var aeSeg in ae.Segs.Where(a => a.IsCurved)) {
                    var aeBound = aeSeg.Bound;
                    foreach (var hSeg in host.Segs) {
                        if (aeBound.Intersects(hSeg.Bound)) {
                            var cints = aeSeg.GetIntersections(hSeg, true, false, false);
                            if (cints != null) {
                                foreach (var ptc in cints) {
                                    if (!ptc.EQ(pcEnd)) {
                                        var ptclied = ptc.SnapToLine(pcEnd, pRef);
                                        var cliedlen = ptclied.LieOn(pcEnd, pRef);
                                        if (cliedlen > loModFactor && cliedlen < lenRet) {
                                            lenRet = cliedlen;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // checking radial arc of the same radius
            if (!ae.HasCurves ||
                (ae.Count > 1 && aeLength > aeRadius)) {
                if (ae.HasCurves) {
                    pRef = ae.P1;
                    pcEnd = pRef.RadialMove(aeLength, ae[0].GetSlopeAt(0));
                    // For a curved approach the chord check ignores hits within the approach
                    // radius of the base, where the arc itself meets the contour.
                    loModFactor = (aeRadius / aeLength);
                }
                List<Point2> iPts = new List<Point2>(2);
                for (int i = 0, cSegs = host.Count; i < cSegs; ++i) {
                    host[i].GetIntersections(pcEnd, pRef, iPts, true, false);
                    foreach (var ptc in iPts) {
                        var cliedlen = ptc.LieOn(pcEnd, pRef);
                        if (cliedlen > loModFactor && cliedlen < lenRet) {
                            lenRet = cliedlen;
                        }
                    }
                    iPts.Clear();
                }
            }
            if (lenRet < wlen) {
                return Math.Min(TrimForScrapAvoidance(ae, aeLength),
                    extendOverCenter && lenRet > modifierFactor && modifierFactor < 0.5 ?
                    lenRet - modifierFactor : lenRet / 2);
            } else {
                return Math.Min(TrimForScrapAvoidance(ae, aeLength), 1);
            }
        }

        /// <summary>
        /// For bevels, an issue is reported when offsetting a face changes the segment count. The
        /// bevel edge is checked first, then each chamfer whose angle is positive. Without a bevel,
        /// None never has issues, and the other modes defer to the base check.
        /// </summary>
        protected override bool CheckHasBeamOffsetIssues()
        {
            if (HasBevel) {
                // don't go beyond the top face of the metal with the beam
                GetHostBevelPath(EBevelFace.BevelEdge, out var hasSegCountChanged);
                if (hasSegCountChanged) {
                    return true;
                } else if (BD.AngleBottom > 1e-6) {
                    GetHostBevelPath(EBevelFace.BottomChamfer, out hasSegCountChanged);
                    if (hasSegCountChanged) {
                        return true;
                    }
                }
                if (BD.AngleTop > 1e-6) {
                    GetHostBevelPath(EBevelFace.TopChamfer, out hasSegCountChanged);
                    if (hasSegCountChanged) {
                        return true;
                    }
                }
                return false;
            }
            if (mBeamOffset == EBeamOffset.None) {
                return false;
            }
            return base.CheckHasBeamOffsetIssues();
        }

        /// <summary>
        /// Clears all change points and rebuilds the profile at uniform offset. A list that is
        /// already null is left alone without notifications.
        /// </summary>
        private void ClearBevelChangePoints()
        {
            if (mBevelChangePoints == null) {
                return;
            }
            mBevelChangePoints = null;
            RecomputeProfile();
            PFire(EProp.DevUpdateState);
            PFire(EProp.DoSendJobData);
        }

        /// <summary>
        /// Sorts the changes and removes any change that switches to the condition already in
        /// force. With own condition 1 and changes (2, cc 1), (3, cc 4), (5, cc 4), (6, cc 1), only
        /// (3, cc 4) and (6, cc 1) remain. An empty list becomes default, which HasCCChanges reads
        /// as none.
        /// </summary>
        private void CleanCCChanges()
        {
            if (mCCChanges.IsDefault) {
                return;
            }
            if (mCCChanges.IsEmpty) {
                mCCChanges = default;
                return;
            }
            mCCChanges = mCCChanges.Sort();
            int curCC = CCId;
            for (int i = 0; i < mCCChanges.Length; ++i) {
                var conCC = mCCChanges[i];
                if (conCC.CCId == curCC) {
                    mCCChanges = mCCChanges.RemoveAt(i);
                    --i;
                } else {
                    curCC = conCC.CCId;
                }
            }
        }

        private void ClearCCChanges()
        {
            if (!mCCChanges.IsDefault) {
                mCCChanges = default;
            }
        }

        /// <summary>
        /// Orders approach candidates with straight-segment points before curved ones, then by a
        /// smaller sum of squared distances to _proximPoints, with a 1e-6 tolerance, then by lie.
        /// With no proximity points every sum is 0, so ordering falls to the lie.
        /// </summary>
        private int CompareAppPt(AppPt a, AppPt b)
        {
            if (a.CurvedSeg != b.CurvedSeg) {
                if (!a.CurvedSeg) {
                    return -1;
                }
                return 1;
            }
            double aProxim = _proximPoints.Sum(x => x.DistToSq(a.Pt));
            double bProxim = _proximPoints.Sum(x => x.DistToSq(b.Pt));
            if (aProxim < bProxim - 1e-6) {
                return -1;
            }
            if (aProxim > bProxim + 1e-6) {
                return 1;
            }
            if (a.Lie < b.Lie) {
                return -1;
            }
            if (a.Lie > b.Lie) {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Penalises an approach base close to the corner ahead in the cutting direction: the
        /// segment's end node counter-clockwise, its start node clockwise. The ratio
        /// minDistToCorner / distance goes through SmoothStep(0.5, 3) and is weighted by the turn
        /// angle over 90 degrees, with at least 7.5 degrees counted. For example, a minimum of 2, a
        /// distance of 1 and a 90-degree corner score 0.6^2 * 1 = 0.36. Corners farther than twice
        /// the minimum add nothing.
        /// </summary>
        private double ComputeBaseProximityscore(
            double fLie, Point2 ptBase, bool clockwise, Pline host, double minDistToCorner)
        {
            int i = (int)fLie;
            if (!clockwise) {
                i = (i + 1) % host.Count;
            }
            double score = 0;
            if (minDistToCorner > 1e-6) {
                var dc = host.GetNode(i).DistTo(ptBase);
                if (dc < 2 * minDistToCorner) {
                    double mt = Math.Max(Math.PI / 24d, Math.Abs(host.GetTurnAngle(i)));
                    score += SmoothStep(.5, 3.0, minDistToCorner / dc) * mt / (Math.PI / 2);
                }
            }
            return score;
        }

        /// <summary>
        /// Sums SmoothStep(0.5, 3, noPierceZone / d) over host segments near the pierce point. A
        /// box test with a margin of twice the zone skips far segments first, using the arc's
        /// circle for curved segments. For example, a zone of 3 at distance 2 adds 0.4^2 = 0.16,
        /// and a distance of 0 divides to infinity and adds 1.
        /// </summary>
        private double ComputePierceProximityScore(
            Point2 ptPierce, Pline host, double noPierceZone)
        {
            double score = 0;
            foreach (var h in host.Segs) {
                var hs = h;
                var testDist = noPierceZone * 2;
                if (hs.IsCurved) {
                    if (Math.Max(Math.Abs(ptPierce.X - hs.Center.X), Math.Abs(ptPierce.Y - hs.Center.Y))
                        > hs.Radius + testDist) {
                        continue;
                    }
                } else {
                    var b = hs.Bound;
                    if (ptPierce.X > b.XMax + testDist || ptPierce.X < b.XMin - testDist ||
                        ptPierce.Y > b.YMax + testDist || ptPierce.Y < b.YMin - testDist) {
                        continue;
                    }
                }
                double d = hs.DistTo(ptPierce);
                score += SmoothStep(.5, 3.0, noPierceZone / d);
            }
            return score;
        }

        /// <summary>
        /// Decides the treatment of one corner of the path being sliced, using the settings of the
        /// cutting condition in force at that host node. A user override with a simple treatment
        /// returns at once. Looping and rounding overrides are tried alone, with their own radius.
        /// Without an override, marking, open contours and settings with no detours and no dwell
        /// get nothing. Straight joins and turns below NoCornerProcAngle get nothing. Then each
        /// detour type is tried in sorted order until one yields an arc in detour. A closed contour
        /// with CornerDwell falls back to cooling.
        /// </summary>
        private CornerData GetCornerData(Pline path, int nPathNode, int nHostNode, EBevelFace bf, float bevelAngle,
            out Segment? detour)
        {
            detour = null;
            var host = EntityPline.Pline;
            nPathNode %= path.Count;
            nHostNode %= host.Count;
            var cCCId = GetCCAtNode(nHostNode);
            LaserCAMSettings settings;

            if (cCCId != CCId) {
                var cc = Config.LaserPage.GetCC(cCCId);
                settings = new LaserCAMSettings(new SheafHolder("", cc.SHDict, Config.LaserPage));
            } else {
                settings = Settings;
            }

            // user treatment in corners
            CornerTreatmentOverride cData = null;
            CornerOverrules?.TryGetValue(nHostNode, out cData);

            if (cData != null) {
                switch (cData.Treatment) {
                    case ECornerTreatment.DoNothing:
                        return CornerData.DoNothing(nHostNode);
                    case ECornerTreatment.Stop:
                        return new CornerData(nHostNode, ECornerTreatment.Stop);
                    case ECornerTreatment.Slowdown:
                        return new CornerData(nHostNode, ECornerTreatment.Slowdown);
                    case ECornerTreatment.Dwell:
                    case ECornerTreatment.Cool:
                        return new CornerData(nHostNode, cData.Treatment) { Param = cData.DwellTime };
                    case ECornerTreatment.BevelSharpCorner:
                        return new CornerData(nHostNode, cData.Treatment) { Param = 1 };
                }
            } else {
                if (IsMarking || host.IsOpen) {
                    return CornerData.DoNothing(nHostNode);
                }
                if ((settings.CornerDetours == 0) && !settings.CornerDwell) {
                    return CornerData.DoNothing(nHostNode);
                }
            }
            var tAngle = path.GetTurnAngle(nPathNode);
            if (tAngle.IsZero()) {
                return CornerData.DoNothing(nHostNode);
            }
            // A corner is inner when its turn direction disagrees with the contour's orientation.
            // Looping is not tried on inner corners or open paths (hasFull).
            bool inner = tAngle > 0 ^ host.IsOuter;
            bool hasFull = inner || host.IsOpen;
            if (Math.Abs(tAngle) < settings.NoCornerProcAngle.D2R() + 1e-6) {
                return CornerData.DoNothing(nHostNode);
            }
            // Half of the corner's interior angle. For a 90-degree turn it is 45 degrees, with
            // sine 0.7071 and tangent 1.
            double half = (Math.PI - Math.Abs(tAngle)) / 2;
            double sinea = Math.Sin(half);
            double tana = Math.Tan(half);
            bool hasLooping = false;
            foreach (var c in cData != null ? new[] { cData.Treatment }
                                            : CornerData.GetSortedDetourTypes(settings.CornerDetours)) {
                double len = cData?.Radius ?? 0;
                if (c == ECornerTreatment.Looping) {
                    if (hasFull) {
                        continue;
                    }
                    if (cData == null) {
                        // Without an override, looping needs a turn of at least 60 degrees,
                        // lowered to 30 once a non-looping type has been tried in this loop.
                        if (Math.Abs(tAngle) < (hasLooping ? 30 : 60).D2R() - 1e-6) {
                            continue;
                        }
                    }
                    if (len == 0) {
                        // The loop radius that keeps the detour within MaxLoopingExtension,
                        // clamped to the looping radius range. At 90 degrees with extension 5: 5 *
                        // 0.7071 / 1.7071 = 2.07.
                        len = settings.MaxLoopingExtension * sinea / (1 + sinea);
                        if (len < settings.CornerLoopingRadius.Min - 1e-6) {
                            continue;
                        }
                        if (len > settings.CornerLoopingRadius.Max) {
                            len = settings.CornerLoopingRadius.Max;
                        }
                    }
                    Segment pred = path[(nPathNode - 1 + path.Count) % path.Count];
                    Segment post = path[nPathNode];
                    detour = CornerData.GetCornerArc(pred, post, len, tAngle, sinea, tana, true);
                    if (!detour.HasValue) {
                        continue;
                    }
                    return new CornerData(nHostNode, c) { Param = (float)len };
                } else {
                    hasLooping = true;
                    Segment pred = path[(nPathNode - 1 + path.Count) % path.Count];
                    Segment post = path[nPathNode];
                    if (len == 0) {
                        // The rounding radius is the smaller of the one allowed by the rounding
                        // tolerance and the one fitting half of the shorter adjoining segment. At
                        // 90 degrees with tolerance 0.1 the first is 0.1 * 0.7071 / 0.2929 =
                        // 0.241. The result is then clamped to the rounding radius range.
                        len = Math.Min((settings.CornerRoundingTolerance * sinea) / (1 - sinea),
                            Math.Min(pred.Length, post.Length) * tana / 2);
                        if (len < settings.CornerRoundingRadius.Min - 1e-6) {
                            continue;
                        }
                        if (len > settings.CornerRoundingRadius.Max) {
                            len = settings.CornerRoundingRadius.Max;
                        }
                    }
                    // On bevel faces the arc radius is adapted to the face's offset from the bevel
                    // edge. Param keeps the unadapted radius.
                    double arcLen = GetBevelPathRadius(bf, Math.Abs(bevelAngle), inner, len, c);
                    detour = CornerData.GetCornerArc(pred, post, arcLen, tAngle, sinea, tana, false);
                    if (detour.HasValue) {
                        return new CornerData(nHostNode, c) { Param = (float)len };
                    }
                }
            }

            if (settings.CornerDwell && host.IsClosed) {
                return new CornerData(nHostNode, ECornerTreatment.Cool) { Param = settings.CornerDwellTime };
            }
            return CornerData.DoNothing(nHostNode);
        }

        /// <summary>
        /// Path the beam follows for traces without per-face geometry. A bevel shifts the contour
        /// to the middle cut line, and BySoftware shifts it by half the kerf, outward for outer
        /// contours. Either offset is kept only when it has the same segment count, reports no
        /// loops and does not self-intersect. A failed software offset switches the cut to
        /// ByController by writing the field directly, so the setter's notifications do not run.
        /// </summary>
        private Pline GetHostPath()
        {
            var host = EntityPline.Pline;
            if (HasBevel) {
                var cutOffset = BD.GetMiddleCutOffset(Config.Thickness, CC.KerfWidth);
                if (host.IsOuter) {
                    cutOffset *= -1;
                }
                var iPath = host.OffsetLoopy(cutOffset, out var a);
                if (iPath.Count == host.Count && !a && !iPath.IsSelfIntersecting) {
                    iPath.EnsureCCW();
                    iPath.IsOuter = host.IsOuter;
                    return iPath;
                }
            }
            if (mBeamOffset == EBeamOffset.BySoftware) {
                var iPath = host.OffsetLoopy(CC.KerfWidth * (host.IsOuter ? -.5 : .5), out var a);
                if (iPath.Count == host.Count && !a && !iPath.IsSelfIntersecting) {
                    // The offset path keeps the contour's segment count, so host lies stay valid
                    // on it. IsOuter must be copied because the offset path does not carry it.
                    host = iPath;
                    // not needed, just in case
                    host.EnsureCCW();
                    // this is important, though.
                    host.IsOuter = EntityPline.Pline.IsOuter;
                } else {
                    mBeamOffset = EBeamOffset.ByController;
                }
            }
            return host;
        }

        /// <summary>
        /// Beam path of one bevel face. Without change points, or on the bevel edge, it is the
        /// whole contour offset by the face amount, and hasSegCountChanged reports a change in
        /// segment count. With change points, each host segment is offset piecewise, split at
        /// change points inside it. Gaps at switches are bridged by tagged segments, and
        /// neighbouring untagged segments are then trimmed to their common intersection. Tagged
        /// segments are the ones Slice and its lie mapping treat as extra.
        /// </summary>
        private Pline GetHostBevelPath(EBevelFace bf, out bool hasSegCountChanged)
        {
            // Offsets the whole segment, or only the part between lies bp and lieEnd, keeping arcs
            // as arcs about the same centre.
            Segment getOffsetSeg(Segment original, double bp, double lieEnd, double offset)
            {
                if (bp.EQ(0) && lieEnd.EQ(1)) {
                    return original.Offset(offset);
                } else {
                    Segment sub;
                    if (original.IsCurved) {
                        sub = new Segment(original.GetPointAt(bp), original.Center, original.GetPointAt(lieEnd));
                    } else {
                        sub = new Segment(original.GetPointAt(bp), original.GetPointAt(lieEnd));
                    }
                    return sub.Offset(offset);
                }
            }
            var host = EntityPline.Pline;
            // Offset of the chosen face for an angle, where NaN means the uniform bevel angle.
            // Open contours use the open-contour beam offset for chamfers, and the sign is flipped
            // for outer contours.
            double getOffsetAmount(float angle)
            {
                var b = angle.IsNaN() ? BD : BD.WithAngle(angle);
                double bm;
                switch (bf) {
                    case EBevelFace.BottomChamfer:
                        bm = EntityPline.Pline.IsOpen ?
                            b.GetBeamOffsetForOpenContour(CC.KerfWidth) :
                             b.GetBottomChamferOffset(Config.Thickness, CC.KerfWidth);
                        break;
                    case EBevelFace.TopChamfer:
                        bm = EntityPline.Pline.IsOpen ?
                             b.GetBeamOffsetForOpenContour(CC.KerfWidth) :
                             b.GetTopChamferOffset(Config.Thickness, CC.KerfWidth);
                        break;
                    default:
                        bm = BD.GetMiddleCutOffset(Config.Thickness, CC.KerfWidth);
                        break;
                }
                return host.IsOuter ? -bm : bm;
            }
            Pline bodyOffsetedPath = null;
            if (bf == EBevelFace.BevelEdge || !HasBevelChangePts) {
                bodyOffsetedPath = EntityPline.Pline.OffsetLoopy(getOffsetAmount(float.NaN), out hasSegCountChanged);
                hasSegCountChanged = hasSegCountChanged || bodyOffsetedPath.Count != EntityPline.Pline.Count;
            } else {
                var segs = new List<Segment>();
                var curOffset = getOffsetAmount(float.NaN);
                double kerfWidth = CC.KerfWidth;
                // Bridges the end of the earlier offset segment (altp) to the start of the new one
                // (prev). When they intersect, a bridge is added only for a non-continuous switch
                // at a turn under 15 degrees, and only when the intersection lies on exactly one
                // of the two segments and is more than a kerf width from both ends. When they do
                // not intersect, the bridge is always added.
                void addSegAtTansition(Segment altp, Segment prev, double turnAngle, bool at)
                {
                    var hp = prev.GetIntersections(altp, true, true, true);
                    if (hp != null) {
                        if (!at && turnAngle < 15.D2R()) {
                            var pt = hp.MinBy(x => x.DistToSq(prev.A));
                            var il1 = altp.GetLie(pt);
                            var il0 = prev.GetLie(pt);

                            if ((il1 < 0.999999 ^ il0 > 1e-6) && 
                                pt.DistTo(prev.A) > kerfWidth && 
                                pt.DistTo(altp.B) > kerfWidth) 
                            {
                                segs.Add(new Segment(altp.B, prev.A) { IsTagged = true });
                            }
                        }
                    } else {
                        segs.Add(new Segment(altp.B, prev.A) { IsTagged = true });
                    }                    
                }
                for (int i = 0, j = 0, cSegs = host.Count; i < cSegs; ++i) {
                    bool changeIsAtThisNode = false;
                    bool continuousTransition = false;
                    // A change point at the start node switches the offset before the first piece
                    // of this segment is made.
                    if (j < BevelChangePoints.Count && BevelChangePoints[j].Lie <= i + 1e-6) {
                        continuousTransition = BevelChangePoints[j].ContinuousTransition;
                        curOffset = getOffsetAmount(BevelChangePoints[j++].BevelAngle);
                        changeIsAtThisNode = true;
                    }
                    double lieStart = 0;
                    void addOffsetSeg(double lieEnd)
                    {
                        var offSeg = getOffsetSeg(host[i], lieStart, lieEnd, curOffset);
                        // A piece starting inside the segment follows a mid-segment switch. A
                        // continuous switch first stretches the previous piece to the new start,
                        // and a tagged bridge is then added.
                        if (lieStart > 1e-6) {
                            if (continuousTransition) {
                                var prev = segs[segs.Count - 1];
                                segs[segs.Count - 1] = new Segment(prev.A, offSeg.A);
                            }
                            segs.Add(new Segment(segs[segs.Count - 1].B, offSeg.A) { IsTagged = true });
                        } else if (changeIsAtThisNode && segs.Count > 0) {
                            var prev = segs[segs.Count - 1];
                            if (!prev.B.EQ(offSeg.A)) {
                                addSegAtTansition(segs[segs.Count - 1], offSeg, host.GetTurnAngle(i), continuousTransition);
                            }
                        }
                        segs.Add(offSeg);
                    }
                    // Change points inside this segment close the current piece at their lie and
                    // start a new piece with their angle.
                    while (j < BevelChangePoints.Count && BevelChangePoints[j].Lie < i + 1) {
                        var cp = BevelChangePoints[j++];
                        addOffsetSeg(cp.Lie - i);
                        curOffset = getOffsetAmount(cp.BevelAngle);
                        lieStart = cp.Lie - i;
                        continuousTransition = cp.ContinuousTransition;
                    }
                    // When the last switch falls exactly on the segment end, nothing of this
                    // segment is left to add.
                    if (!lieStart.EQ(1)) {
                        addOffsetSeg(1);
                    }
                }
                // A change point at lie 0 also joins the last piece back to the first, since the
                // wrap-around join did not exist while the segments were being added.
                if (BevelChangePoints[0].Lie < 1e-6) {
                    var prev = segs[segs.Count - 1];
                    if (!prev.B.EQ(segs[0].A)) {
                        addSegAtTansition(segs[segs.Count - 1], segs[0], host.GetTurnAngle(0), BevelChangePoints[0].ContinuousTransition);
                    }
                }
                bool hasTransitionExtendedBeyondEndNode = false;
                for (int i = 0, segCount = segs.Count; i < segCount; ++i) {                    
                    // Open paths skip the pair formed by the last and first segments. Only
                    // untagged neighbours are trimmed, so bridges keep their ends.
                    if (host.IsClosed || i > 0) {
                        int ip = (i + segCount - 1) % segCount;
                        Segment seg = segs[i];
                        Segment sprev = segs[ip];
                        if (!seg.IsTagged && !sprev.IsTagged) {
                            var pints = seg.GetIntersections(sprev, true, true, true);
                            if (pints != null) {
                                var pint = pints[0];
                                // With two intersections, the one nearest the shared end is kept:
                                // along the arc for curves, and by distance to the segment start
                                // for lines.
                                if (pints.Length > 1) {
                                    if(sprev.IsCurved) {
                                        pint = pints.MinBy(a => GetCurveLieDistance(sprev, a, true));
                                    } else if (seg.IsCurved) {
                                        pint = pints.MinBy(a => GetCurveLieDistance(seg, a, false));
                                    } else {
                                        pint = pints.MinBy(a => a.DistToSq(seg.A));
                                    }
                                }
                                segs[ip] = sprev.IsCurved ?
                                    new Segment(sprev.A, sprev.Center, pint, sprev.IsCCW) :
                                    new Segment(sprev.A, pint);
                                // An intersection past the end of the later segment means the
                                // transition eats into the next node, which is reported as a
                                // segment count change.
                                if (seg.GetLie(pint) > 1.000001) {
                                    hasTransitionExtendedBeyondEndNode = true;
                                }
                                segs[i] = seg.IsCurved ?
                                    new Segment(pint, seg.Center, seg.B, seg.IsCCW) :
                                    new Segment(pint, seg.B);
                            }
                        }
                    }
                }

                bodyOffsetedPath = new Pline();
                for (int i = 0; i < segs.Count; ++i) {
                    bodyOffsetedPath.Add(segs[i]);
                    var s = segs[i];
                    if (s.IsTagged) {
                        bodyOffsetedPath.TagLastSegment();
                    }
                }
                if (host.IsClosed) {
                    bodyOffsetedPath.IsClosed = true;                    
                }
                hasSegCountChanged = hasTransitionExtendedBeyondEndNode || bodyOffsetedPath.Count != EntityPline.Pline.Count;
            }
            bodyOffsetedPath.IsOuter = EntityPline.Pline.IsOuter;
            return bodyOffsetedPath;
        }

        /// <summary>
        /// Radius of the detour arc on one bevel face, derived from the standard radius and the
        /// face's beam offset relative to the bevel edge. A straight cut, or cylindrical rounding,
        /// keeps the standard radius. A conical point gives 0 on one side of the face. Other
        /// roundings shift the radius by the face offset and half the kerf. For example, an inner
        /// corner on the top chamfer with standard radius 2, top offset 0.5 and kerf 0.2 gives 2 -
        /// 0.5 + 0.1 = 1.6.
        /// </summary>
        private double GetBevelPathRadius(EBevelFace bf, float bevelAngle, bool innerCorner, double stdRadius, ECornerTreatment ct)
        {
            if (BD == null || BD.IsStraightCut) {
                return stdRadius;
            }
            var b = BD;
            if (bf != EBevelFace.BevelEdge) {
                if (!bevelAngle.EQ(bf == EBevelFace.TopChamfer ? BD.AngleTop : BD.AngleBottom)) {
                    b = BD.WithAngle(bevelAngle);
                }
            }
            if (ct == ECornerTreatment.BevelCylindricalRounding) {
                return stdRadius;
            } else if (ct == ECornerTreatment.BevelConicalPoint) {
                if (innerCorner) {
                    return bf switch {
                        EBevelFace.TopChamfer => stdRadius,
                        EBevelFace.BottomChamfer => -b.GetBottomBeamOffsetFromBevelEdge(Config.Thickness, CC.KerfWidth) + (.5 * CC.KerfWidth),
                        EBevelFace.BevelEdge => 0,
                        _ => stdRadius
                    };
                } else {
                    return bf switch {
                        EBevelFace.TopChamfer => 0,
                        EBevelFace.BottomChamfer => stdRadius + b.GetBottomBeamOffsetFromBevelEdge(Config.Thickness, CC.KerfWidth) - (.5 * CC.KerfWidth),
                        EBevelFace.BevelEdge => stdRadius,
                        _ => 0
                    };
                }
            } else {
                if (innerCorner) {
                    return bf switch {
                        EBevelFace.TopChamfer => stdRadius - b.GetTopBeamOffsetFromBevelEdge(Config.Thickness, CC.KerfWidth) + (.5 * CC.KerfWidth),
                        EBevelFace.BottomChamfer => stdRadius - b.GetBottomBeamOffsetFromBevelEdge(Config.Thickness, CC.KerfWidth) + (.5 * CC.KerfWidth),
                        EBevelFace.BevelEdge => stdRadius,
                        _ => stdRadius
                    };
                } else {
                    return bf switch {
                        EBevelFace.TopChamfer => stdRadius,
                        EBevelFace.BottomChamfer => stdRadius - b.GetTopBeamOffsetFromBevelEdge(Config.Thickness, CC.KerfWidth) + b.GetBottomBeamOffsetFromBevelEdge(Config.Thickness, CC.KerfWidth),
                        EBevelFace.BevelEdge => stdRadius - b.GetTopBeamOffsetFromBevelEdge(Config.Thickness, CC.KerfWidth) + (.5 * CC.KerfWidth),
                        _ => stdRadius
                    };
                }
            }
        }

        /// <summary>
        /// At least 2 divisions, cleared to an even number, so 130 / 25 = 5 becomes 4. A circle
        /// always gets 8.
        /// </summary>
        private int GetNoOfDivisionsForSeg(double segLength, bool iCircle, double step = cRadialLieStep)
        {
            const int cMax = 8;
            int ret = Math.Max(2, (int)(segLength / step));
            if (iCircle) {
                ret = cMax;
            } else {
                ret &= ~1; // unsets the least significant bit to make it even
            }
            return ret;
        }

        /// <summary>
        /// Division points inside a segment, capped at 8 divisions. Non-circles skip lie 0, the
        /// node, which belongs to the corner candidates. A circle starts at 0: 0, 0.125, ...,
        /// 0.875.
        /// </summary>
        private IEnumerable<double> GetPossibleSegAppLies(double segLength, bool iCircle)
        {
            const int cMax = 8;
            int divs = Math.Min(cMax, GetNoOfDivisionsForSeg(segLength, iCircle, cRadialLieStep));
            for (int j = iCircle ? 0 : 1; j < divs; ++j) {
                yield return (double)j / divs;
            }
        }

        /// <summary>
        /// Returns node lies in the order they should be tried for corner approaches. With a pin
        /// support and no end joint, nodes with low tipping leverage come first, then nodes whose
        /// adjoining segment is longer. The segment ending at the node is used for clockwise cuts,
        /// and the one starting there otherwise. Without a next point and no end joint, segment
        /// length alone orders them. Otherwise CompareAppPt orders them by closeness to the
        /// centroid (end joint) and to PtNext.
        /// </summary>
        private IEnumerable<float> GetSortedCornerApproaches(bool clockwise)
        {
            if (mPinSupport != null && !EndJoint) {
                List<AppCornerLie> lst = new List<AppCornerLie>();
                var pl = EntityPline.Pline;
                for (int i = 0, cSegs = pl.Count; i < cSegs; ++i) {
                    lst.Add(new AppCornerLie(i, clockwise ? pl.GetSegLength(i == 0 ? pl.Count - 1 : i - 1) : pl.GetSegLength(i)));
                }
                lst.Sort((a, b) =>
                {
                    var ia = GetTippingLeverage(pl.GetNode(a.SegIndex));
                    var ib = GetTippingLeverage(pl.GetNode(b.SegIndex));
                    if (ia < ib - 1e-6) {
                        return -1;
                    } else if (ib < ia - 1e-6) {
                        return 1;
                    } else {
                        return a.CompareTo(b);
                    }
                });
                return lst.Select(x=>x.Lie);
            } else if (mPtNext.IsNil && !EndJoint) {
                List<AppCornerLie> lst = new List<AppCornerLie>();
                var pl = EntityPline.Pline;
                for (int i = 0, cSegs = pl.Count; i < cSegs; ++i) {
                    lst.Add(new AppCornerLie(i, clockwise ? pl.GetSegLength(i == 0 ? pl.Count - 1 : i - 1) : pl.GetSegLength(i)));
                }
                lst.Sort();
                return lst.Select(x => x.Lie);
               
            }
            List<AppPt> cands = new List<AppPt>();
            var pline = EntityPline.Pline;
            for (int i = 0, cSegs = pline.Count; i < cSegs; ++i) {
                cands.Add(new AppPt((float)i, pline.GetNode(i), false));
            }
            _proximPoints = new List<Point2>(2);
            if (EndJoint) {
                _proximPoints.Add(EntityPline.Pline.Centroid);
            }
            if (!mPtNext.IsNil) {
                _proximPoints.Add(mPtNext);
            }

            cands.Sort(CompareAppPt);
            return cands.Select(x => x.Lie);
        }

        /// <summary>
        /// Returns points inside segments in the order they should be tried for approaches,
        /// skipping high-quality segments. With a pin support or no next point, and no end joint,
        /// each point gets a preference: up to 100 for low tipping leverage, plus 10 for a point of
        /// an outer contour inside the bound shrunk by AppLength when approach plus no-pierce zone
        /// exceeds the part gap. Otherwise the proximity comparer decides. The tangential-routing
        /// branch returns a single point on a circle.
        /// </summary>
        private IEnumerable<float> GetSortedSegmentApproaches(HashSet<int> highQualitySegments)
        {
            if (mPinSupport != null || mPtNext.IsNil) {
                if (!EndJoint) {
                    List<AppSegmentLie> lst = new List<AppSegmentLie>();
                    var pl = EntityPline.Pline;
                    var bigger = pl.Bound.InflatedL(-Settings.AppLength);
                    bool useBigger = pl.IsOuter && !bigger.IsEmpty && Settings.AppLength + Settings.NoPierceZone > Config.Settings.Layout.Nest.PartGap + 1e-6;
                    for (int i = 0, cSegs = pl.Count; i < cSegs; ++i) {
                        if (highQualitySegments?.Contains(i) == true) {
                            continue;
                        }
                        Segment seg = pl[i];
                        var segLength = seg.Length;
                        var divs = GetPossibleSegAppLies(segLength, pl.IsCircle);
                        foreach (var j in divs) {
                            Point2 pt = seg.GetPointAt(j);
                            short pref = 0;
                            if (mPinSupport != null) {
                                pref += (short)Math.Max(0, 100 - GetTippingLeverage(pt));                                
                            }
                            if (useBigger && bigger.Contains(pt)) {
                                pref += 10;
                            }
                            lst.Add(new AppSegmentLie(i, segLength, j, seg.IsCurved, pref));
                        }
                    }
                    lst.Sort();
                    return lst.Select(x => x.Lie);
                }
            }            
            // since best piercing within the segment is done later
            // accommodating them here is limited, but considered important
            // for _only if_ the endPt is dependent on the approach, and
            // not the other way around

            var host = EntityPline.Pline;
            if (Experimental.TangentialRouting && host.IsCircle && !mPtNext.IsNil 
                && !EndJoint && !mTryDimpleApp) 
            {
                var circle = host[0];
                var distPtNext = mPtNext.DistTo(circle.Center);
                if (distPtNext > circle.Radius + (1e-6)) {
                    // The tangent point from PtNext to the circle sits at the angle whose cosine
                    // is radius over distance. For radius 10 and distance 20 that angle is 60
                    // degrees from the bearing, on the side that matches the cutting direction.
                    double angularDeviation = Math.Acos(circle.Radius / distPtNext);
                    var angularBearing = circle.Center.AngleTo(mPtNext);
                    if (ClockwiseCut) {
                        var b = circle.Center.RadialMove(circle.Radius, angularBearing + angularDeviation);
                        return new float[] {(float)circle.GetLie(b)};
                    } else {
                        var b = circle.Center.RadialMove(circle.Radius, angularBearing - angularDeviation);
                        return new float[] { (float)circle.GetLie(b) };
                    }
                }
            }
            List<AppPt> cands = new List<AppPt>();
            for (int i = 0, cSegs = host.Count; i < cSegs; ++i) {
                if (highQualitySegments?.Contains(i) == true) {
                    continue;
                }
                Segment seg = host[i];
                var segLength = seg.Length;
                var divs = GetPossibleSegAppLies(segLength, host.IsCircle);
                foreach (var j in divs) {
                    cands.Add(new AppPt(i + (float)j, seg.GetPointAt(j), seg.IsCurved));
                }
            }
            _proximPoints = new List<Point2>(2);
            if (EndJoint) {
                _proximPoints.Add(EntityPline.Pline.Centroid);
            }
            if (!mPtNext.IsNil) {
                _proximPoints.Add(mPtNext);
            }
            cands.Sort(CompareAppPt);
            return cands.Select(x => x.Lie);
        }

        /// <summary>
        /// For an inner contour with a one-segment pin support, a circle host gives its diameter
        /// minus the distance to the pin, and other hosts give 0 when the point is on the
        /// centroid's side of the pin line and 10 otherwise. All other cases go to CutLib.
        /// </summary>
        private double GetTippingLeverage(Point2 pt)
        {
            E2Pline a = EntityPline;
            if (mPinSupport.Count == 1 && !a.Pline.IsOuter) {
                if (a.Pline.IsCircle) {
                    var hostCircle = a.Pline[0];
                    var pinCircle = mPinSupport[0];
                    return (hostCircle.Radius * 2) - pinCircle.DistTo(pt, true);
                } else {
                    if (pt.Side(mPinSupport.P1, mPinSupport.P2) == a.Pline.Centroid.Side(mPinSupport.P1, mPinSupport.P2)) {
                        return 0;
                    } else {
                        return 10;
                    }
                }
            } 
            return CutLib.GetTippingLeverage(mPinSupport, pt);
        }

        /// <summary>
        /// Builds and scores one approach at lie fLie, where a lower score is better. The approach
        /// is trimmed by CheckIfNeedsTrim. A trimmed approach too short to hold its arc plus two
        /// kerf widths returns null on machines that cannot start with an arc. Trimming adds 1 /
        /// share, so halving adds 2. Pierce proximity is added, plus base-to-corner proximity for
        /// normal types and 2 for a normal approach on a curved segment. A Zero approach scores 10.
        /// </summary>
        private Pline MakeApproach(double fLie, Pline host, Sheaf.EAppType appType, bool clockwise, bool accommodateEscape, out bool hasPierceProximity, out double score)
        {
            if (host.IsCircle && !host.IsOuter && appType == Sheaf.EAppType.NormalRadius) {
                // that approach type only can be done on inner circles
                // the approach is a half of the circle followed by radial arc.
                return MakeApproachOnCircle(fLie, host, clockwise, out hasPierceProximity, out score);
            }
            score = double.NaN;
            var ls = Settings;
            var aeLength = ls.AppLength;
            var aeRadius = ls.AppRadius;
            var aeAngle = ls.AppAngle;
            var npzone = ls.NoPierceZone;
            
            hasPierceProximity = false;
            var trimApp = MakeApproach(fLie, host, appType, clockwise, aeLength, aeRadius, aeAngle, accommodateEscape);
            if (trimApp == null) {
                hasPierceProximity = false;
                return null;
            }
            score = 0;
            if (appType != Sheaf.EAppType.Zero) {
                var ptrim = CheckIfNeedsTrim(trimApp, host, aeLength, aeRadius, npzone, ls.ApproachOverCenter);
                if (ptrim < 1) {
                    if (!Config.Machine.Cut.OKToStartAppWithArc) {
                        if (ptrim * aeLength < (trimApp.HasCurves ? aeRadius : 0) + (2 * CC.KerfWidth)) {
                            return null;
                        }
                    }
                    // Although smaller grade (ptrim) is better, the cost on performance
                    // is considered too high.
                    score += 1 / ptrim; 
                    trimApp = MakeApproach(fLie, host, appType, clockwise, aeLength * ptrim, aeRadius, aeAngle, accommodateEscape);
                }
                score += ComputePierceProximityScore(trimApp.P1, host, npzone);
                if (appType == Sheaf.EAppType.Normal || appType == Sheaf.EAppType.NormalRadius) {
                    score += ComputeBaseProximityscore(fLie, trimApp.P2, clockwise,
                        host, ls.MinDistFromAppBaseToCorner);
                    // Scores above 0.25, which include the trim cost, are reported as pierce
                    // proximity.
                    if (score > 0.25) {
                        hasPierceProximity = true;
                    }
                    if (!host.IsCircle && host.GetIsCurved((int)fLie)) {
                        score += 2;
                    }
                } else {
                    if (score > 0.25) {
                        hasPierceProximity = true;
                    }
                }
                // For a partial end-joint cut at a fractional lie, a centroid within 5 of the line
                // through the approach base along the normal adds 0.1.
                if (EndJoint && !IsFullCut && !DoubleExtensions.IsInteger(fLie)) {
                    // this is to avoid overlap of app base and esc base.
                    var n = host.GetNormalAt(fLie);
                    var d = host.Centroid.DistToLine(trimApp.P2, trimApp.P2 + n);
                    if (d < 5) {
                        score += 0.1;
                    }
                }
            } else {
                score += 10;
            }
            return trimApp;
        }

        /// <summary>
        /// Radial approach inside a circle. A vertical arc of radius lenV (at most half the circle
        /// radius and at most AppRadius) ends tangent at the contour point. A straight lead towards
        /// it adds up to lenH. For radius 10, AppRadius 2 and AppLength 5, the arc starts where a
        /// line from the centre touches it, about 7.75 from the centre, and a 2.75-long line from
        /// distance 5 leads into it.
        /// </summary>
        private Pline MakeApproachOnCircle(double fLie, Pline host, bool clockwise,
            out bool hasPierceProximity, out double score)
        {
            var c = host[0];
            var p = c.Center;
            var r = c.Radius;
            var ls = Settings;
            var lenH = Math.Min(r, ls.AppLength);
            var lenV = Math.Min(r / 2, ls.AppRadius);
            if (lenV.IsZero()) {
                hasPierceProximity = false;
                score = double.NaN;
                return null;
            }
            if (lenV > lenH) {
                lenH = lenV;
            }
            score = 0;
            Point2 pt = c.GetPointAt(fLie);

            // When the arc would fill the half radius exactly, it becomes a half circle from the
            // centre. Machines that cannot start on an arc shrink it to 90% instead.
            if (r.EQ(2 * lenV)) {
                hasPierceProximity = true;
                if (!Config.Machine.Cut.OKToStartAppWithArc) {
                    // it can't produce an arc
                    lenV *= .9;                    
                } else {
                    return Pline.MakeArc(p, p.Midpoint(pt), pt, !clockwise);
                }
            }
            hasPierceProximity = false;

            double bearing = p.AngleTo(pt);
            // Turning angle that places ptArc at the tangent point from the centre to the arc's
            // circle, since its cosine equals lenV / (r - lenV).
            double arca = Math.PI - Math.Acos(lenV / (r - lenV));
            double arcb = bearing + (clockwise ? arca : -arca);
            var ptVert = pt.RadialMove(lenV, bearing + Math.PI);
            var ptArc = ptVert.RadialMove(lenV, arcb);
            if (ptArc.DistTo(p) - 1e-6 > r - lenH) {
                var ptHorz = ptArc + ((p - ptArc).Normalized() * (ptArc.DistTo(p) - r + lenH));
                var pl = new Pline();
                pl.Add(ptHorz).Add(ptArc, ptVert, !clockwise).Add(pt);
                return pl;
            }
            return Pline.MakeArc(ptArc, ptVert, pt, !clockwise);
        }

        /// <summary>
        /// Builds the escape at fLie and its score. An end on the sheet edge at a node turns the
        /// escape towards the nearest bound side (within 1e-3, bound widened by the sheared sheet
        /// margins). The angle to that side is used, dropping to 0 below 45 degrees, and the length
        /// becomes the slice overtravel. The escape is checked from its end backwards like an
        /// approach. A trimmed escape is rebuilt with length and radius scaled by the share and
        /// scores 1 / share.
        /// </summary>
        private Pline MakeEscape(
            double fLie, bool clockwise, out double score)
        {
            var ls = Settings;
            var host = EntityPline.Pline;
            var coLength = ls.EscLength;
            var coRadius = ls.EscRadius;
            var coAngle = ls.EscAngle;
            if (EndsOnSheetEdge && DoubleExtensions.IsInteger(fLie)) {
                // override is needed here because the escape line
                // must intersect the sheet border. So enough distance must 
                // be traveled along the path.
                var bround = host.ExactBound.AddMargin(Config.Settings.ShearedSheetMargins);
                var pt = host.GetPointAt(fLie);
                double catBearing = double.NaN;
                if (pt.X.EQ(bround.XMin, 1e-3)) {
                    catBearing = Math.PI;
                } else if (pt.X.EQ(bround.XMax, 1e-3)) {
                    catBearing = 0;
                } else if (pt.Y.EQ(bround.YMin, 1e-3)) {
                    catBearing = -Math.PI / 2;
                } else if (pt.Y.EQ(bround.YMax, 1e-3)) {
                    catBearing = Math.PI / 2;
                }
                if (!catBearing.IsNaN()) {
                    var geoFix = (int)(fLie + 1e-6);
                    var pathBearing = clockwise ? host[geoFix].GetSlopeAt(0) + Math.PI :
                        host[((geoFix - 1) + host.Count) % host.Count].GetSlopeAt(1);
                    coAngle = (float)Math.Abs(Geo.NormalizeAngle(catBearing - pathBearing).R2D());
                    if (coAngle < 45 + 1e-6) {
                        coAngle = 0;
                    }
                    coLength = new SkeletonSettings(this).SliceOvertravel;
                }
            }
            var leadOut = MakeEscape(host, fLie, clockwise,
                coLength, coRadius, coAngle);
            var trimOut = CheckIfNeedsTrim(leadOut.Reverse(), host, coLength, coRadius, 0.5, true);
            if (trimOut < 1) {
                score = 1 / trimOut;
                return MakeEscape(host, fLie, clockwise, coLength * trimOut, coRadius * trimOut, coAngle);
            } else {
                score = 0;
                return leadOut.Reverse();
            }
        }

        /// <summary>
        /// Slices the path between the two lies and joins approach and escape to it. When the
        /// closed-contour direction setting says clockwise, the slice runs from the escape lie to
        /// the approach lie and is then reversed with its corner and bevel data. Open paths cut
        /// backwards are reversed the same way. Leads more than 1e-3 from the main path ends are
        /// moved onto them, so the three parts join.
        /// </summary>
        private (Pline mainTrace, Pline appProf, Pline escProf) MakeMainTrace(Pline path,
            double appLie, double escLie, Pline app, Pline esc, EBevelFace bf,
            out List<CornerData> cds, out List<BevelNode> bns)
        {
            var settings = Settings;
            bool useReverseLogic = path.IsClosed &&
                !(path.IsOuter ? settings.OuterCCW : settings.InnerCCW);
            var main = useReverseLogic ? Slice(path, escLie, appLie, bf, out cds, out bns) :
                Slice(path, appLie, escLie, bf, out cds, out bns);

            // Rules for flipping the beam direction
            // Open Contours must be traversed in reverse
            // if we have the setting BackCut being true
            //
            // Reverse is also needed in closed plines
            // when proceeding clockwise
            // or if the beamOffset is ByController or None
            // This is because the motion of individual
            // axes depend only on the profile and not on 
            // the hole, if it were, it would have
            // to traverse the opposite way to cut it from inside  
            if ((path.IsOpen && settings.BackCutOpenPlines) || useReverseLogic) {
                main = main.Reverse();
                ReverseCornerData(cds, main);
                ReverseBevelNodes(bns, main);
            }

            if (app != null) {
                if (!app.P2.EQ(main.P1, 1e-3)) {
                    app = app.Clone().Move(main.P1 - app.P2);
                }
            }
            if (esc != null) {
                if (!esc.P1.EQ(main.P2, 1e-3)) {
                    esc = esc.Clone().Move(main.P2 - esc.P1);
                }
            }
            var mainTrace = app?.Clone();
            Pline.Concat(ref mainTrace, main);
            Pline.Concat(ref mainTrace, esc);

            return (mainTrace, app, esc);
        }
        /// <summary>
        /// Searches approach types and candidate lies for the cheapest approach and escape pair.
        /// Each raw score is multiplied by a factor that starts at 100 and rises by 1 per type, so
        /// an earlier type wins ties: 0.5 on the first type costs 50, but 0.49 on the second costs
        /// 49.49 and wins. A zero score stops the search. The winner is sliced into one trace, or
        /// into one trace per bevel face with angles set for RecomputeProfile.
        /// </summary>
        private IEnumerable<TraceData> MakeTrace(AppLieCache appCache)
        {
            var host = GetHostPath();
            var ls = Settings;
            bool clockwise = !(host.IsOuter ? ls.OuterCCW : ls.InnerCCW);
            double coLength = ls.EscapeOn ? ls.EscLength : 0;
            double aeRadius = ls.AppRadius;
            var minEscR = ls.CornerRoundingRadius.Min;
            var halfKerfWidth = CC.KerfWidth * 0.5;
            if (EndsOnSheetEdge) {
                coLength = new SkeletonSettings(this).SliceOvertravel;
            }
            var csettings = new CutCAMSettings(this);
            var wjw = csettings.WirejointWidth;
            // True for soft or nano microjoints without a dimple at the end. Those cuts keep the
            // escape at the approach lie instead of moving it back for a wirejoint.
            var eswj = csettings.EffectiveMicrojointType(Config.LaserPage) != Sheaf.EMicrojointType.Hard && !mDimpleAtEnd;

            Pline resApp = null;
            Pline resEsc = null;
            double fLieBest = 0;
            double lieEscBest = 0;
            double bestLeadScore = float.MaxValue;
            double playScore = 100;
            var appTypeBest = Sheaf.EAppType.Zero;

            bool pierceHasProxim = false;
            foreach (var t in AppTypesToTry) {
                if (t == Sheaf.EAppType.NormalRadius && aeRadius.EQ(0)) {
                    continue;
                }
                // Zero is a last resort and is skipped once any other type produced an approach.
                if (resApp != null && t == Sheaf.EAppType.Zero) {
                    continue;
                }
                // A full bevel cut needs a real approach unless its lie is fixed.
                if (IsFullCut && HasBevel && t == Sheaf.EAppType.Zero && !IsAppLieFixed) {
                    continue;
                }
                var appOffset = (t == Sheaf.EAppType.NormalRadius && aeRadius >= halfKerfWidth) ?
                    TraceCut.GetWirejointProjection(wjw, aeRadius, halfKerfWidth) : wjw + halfKerfWidth;
                foreach (var geoFix in appCache.GetSortedLies(t)) {
                    var trimApp = MakeApproach(geoFix, host, t, clockwise, coLength > 0,
                            out var pierceHasProx, out double appScore);
                    if (trimApp == null) {
                        continue;
                    }
                    // A fixed end lie moves the escape there. Otherwise the escape starts from the
                    // approach lie.
                    double lieEscBasis = float.IsNaN(mFixedEndLie) ? (float)geoFix : mFixedEndLie;
                    if (!eswj || t == Sheaf.EAppType.Dimple) {
                        lieEscBasis = IsFullCut ? AdjustEscapeLieForWirejoint(host, lieEscBasis, clockwise, appOffset)
                            : AdjustEscapeLieForWirejoint(host, lieEscBasis, clockwise, wjw,
                                halfKerfWidth, float.IsNaN(mAppRadiusAtEnd) ? 0 : mAppRadiusAtEnd);
                    }
                    Pline escProf = null;
                    if (coLength > 0) {
                            escProf = MakeEscape(lieEscBasis, clockwise, out var escScore);
                        appScore += escScore;
                    }
                    if (mPinSupport != null) {
                        var tipLeverage = GetTippingLeverage(trimApp.P2);
                        if (tipLeverage > 0.001) {
                            // Tipping leverage adds a tenth of its value, at most 10.
                            appScore += Math.Min(10, tipLeverage / 10);
                        }
                    } else if (!mPtNext.IsNil) {
                        // The exit point is checked against PtNext: a line from it that crosses
                        // the contour adds 1.
                        var ptCheck = escProf?.P2 ?? (float.IsNaN(mFixedEndLie) ? trimApp.P2 :
                            host.GetPointAt(lieEscBasis));
                        if (host.HasIntersections(ptCheck, mPtNext, false)) {
                            ++appScore;
                        }
                    }
                    appScore *= playScore;
                    if (t == Sheaf.EAppType.Dimple) {
                        // The dimple replaces the approach. For full cuts it also makes the
                        // escape, whose start must lie strictly inside the approach's segment;
                        // otherwise this candidate is dropped.
                        var dimpleWirejointProjection = TraceCut.GetDimpleWirejointProjection(
                            IsFullCut || float.IsNaN(mMJWidthAtStart) ? EndJoint ? wjw : 0 : mMJWidthAtStart,
                            minEscR, halfKerfWidth);
                        var dimpleDepth = Math.Max(TraceCut.GetDimpleDepth(Config.Thickness, dimpleWirejointProjection), minEscR);
                        trimApp = TraceCut.MakeDimpleApp(geoFix, host, clockwise, Settings.AppLength,
                            minEscR, dimpleDepth, dimpleWirejointProjection);
                        if (trimApp == null) {
                            continue;
                        }
                        // compute escape
                        if (IsFullCut) {
                            escProf = TraceCut.MakeDimpleEsc(geoFix, host, clockwise, minEscR, dimpleDepth,
                                dimpleWirejointProjection);
                            if (escProf == null) {
                                continue;
                            }
                            var escBaseSeg = host[(int)geoFix];
                            var relLie = escBaseSeg.GetLie(escProf.P1);
                            if (!DoubleExtensions.Between(relLie, 1e-6, 1 - 1e-6)) {
                                // relLie is not within the range, so
                                // the cut is not possible and the next one is tested
                                continue;
                            }
                            lieEscBasis = (int)geoFix + relLie;
                        }
                    }
                    // A dimple at the end replaces the escape at the fixed end lie.
                    if (mDimpleAtEnd) {
                        var dimpleWirejointProjection = TraceCut.GetDimpleWirejointProjection(
                            EndJoint ? wjw : 0, aeRadius,
                            halfKerfWidth);
                        var dimpleDepth = Math.Max(TraceCut.GetDimpleDepth(Config.Thickness, dimpleWirejointProjection), minEscR);
                        escProf = TraceCut.MakeDimpleEsc(mFixedEndLie, host, clockwise,
                            minEscR, dimpleDepth,
                                dimpleWirejointProjection);
                        var baseIseg = (int)mFixedEndLie;
                        var baseSeg = host[(int)mFixedEndLie];
                        lieEscBasis = baseIseg + baseSeg.GetLie(escProf.P1);
                    }
                    if (appScore < bestLeadScore - 1e-6) {
                        bestLeadScore = appScore;
                        resApp = trimApp;
                        appTypeBest = t;
                        resEsc = escProf;
                        fLieBest = geoFix;
                        lieEscBest = lieEscBasis;
                        pierceHasProxim = pierceHasProx;
                        if (appScore == 0) {
                            break;
                        }
                    }
                }
                if (bestLeadScore == 0) {
                    break;
                }
                playScore += 1;
            }
            if (IsMarking) {
                resEsc = null;
                resApp = null;
            }

            if (!HasBevel) {
                var mainTrace = MakeMainTrace(host, fLieBest, lieEscBest, resApp, resEsc, EBevelFace.BevelEdge,
                out var cds, out var bns);
                return new[] { new TraceData(
                   mainTrace.mainTrace, (float)fLieBest, mainTrace.appProf, appTypeBest, (float)(float.IsNaN(mFixedEndLie) ? fLieBest : mFixedEndLie), (float)lieEscBest, mainTrace.escProf, cds, null, pierceHasProxim, 0f) } ;
            } else {
                var faces = new List<EBevelFace>();
                if (BD.AngleBottom > 1e-6 && BD.HBottom > 1e-6) {
                    faces.Add(EBevelFace.BottomChamfer);
                }
                faces.Add(EBevelFace.BevelEdge);
                if (BD.AngleTop > 1e-6 && BD.HTop > 1e-6) {
                    faces.Add(EBevelFace.TopChamfer);
                }
                // Joints are cleared when the chamfer heights sum to 1.
                if (!BevelJointLies.IsDefaultOrEmpty && (BD.HTop + BD.HBottom).EQ(1f)) {
                    ClearBeveljoints();
                }
                var lp = new List<TraceData>();
                {
                    var trimmedLead = resApp;
                    var escLead = resEsc;
                    bool isZeroLength = trimmedLead == null || trimmedLead.P1.EQ(trimmedLead.P2);
                    foreach (var bf in faces) {
                        Pline faceApp = GetHostBevelPath(bf, out var _);
                        Pline app = trimmedLead;
                        if (bf != EBevelFace.BevelEdge && !isZeroLength) {
                            // offset linearly the start of the lead code. beam moves outside for positive beam angles
                            // and so it must be extended to accommodate the geometry
                            var beamOffset = bf == EBevelFace.BottomChamfer ? BD.GetBottomBeamOffsetFromBevelEdge(Config.Thickness, CC.KerfWidth) :
                                BD.GetTopBeamOffsetFromBevelEdge(Config.Thickness, CC.KerfWidth);
                            // A chamfer whose beam lies outside the edge (negative offset) gets
                            // the approach start extended straight back by the offset plus 2 minus
                            // AppLength, when that is positive.
                            var projection = Math.Abs(beamOffset) + 2 - (Settings.AppLength);
                            if (beamOffset < -1e-6 && projection > 1e-6) {
                                app = trimmedLead.Clone();
                                app.TryAppend(Pline.MakeLine(app[0].GetPointAt(-projection / app[0].Length), trimmedLead.P1));
                            }
                        }
                        var mainTrace = MakeMainTrace(faceApp, fLieBest, lieEscBest, app, escLead, bf,
                            out var cds, out var bns);
                        lp.Add(new TraceData(
                            mainTrace.mainTrace, (float)fLieBest, mainTrace.appProf, appTypeBest,
                            (float)(float.IsNaN(mFixedEndLie) ? fLieBest : mFixedEndLie), (float)lieEscBest,
                            mainTrace.escProf, cds, bns, pierceHasProxim,
                            (float)(bf switch
                            {
                                EBevelFace.BottomChamfer => BD.AngleBottom,
                                EBevelFace.TopChamfer => -BD.AngleTop,
                                _ => 0
                            }
                        )));
                    }
                }
                return lp;
            }
        }

        /// <summary>
        /// Fills _nodeCCIdMap from the first zero-angle trace. Its corner data are walked in order,
        /// and changes whose integer lie is before each corner's trace node are applied. Only nodes
        /// whose condition differs from the cut's own are recorded.
        /// </summary>
        private void PrepareCCChangeData()
        {
            if (mCCChanges.IsDefaultOrEmpty) {
                return;
            }
            if (mTraces.IsBlank()) {
                return;
            }
            var zeroTD = mTraces.First(a => a.CutAngle == 0);
            if (zeroTD?.CDs == null) {
                return;
            }
            if (_nodeCCIdMap == null) {
                _nodeCCIdMap = new Dictionary<int, int>();
            } else {
                _nodeCCIdMap.Clear();
            }
            int curCC = CCId;
            int iCCCh = 0;
            foreach (var oCD in zeroTD.CDs) {
                while (iCCCh < mCCChanges.Length && (int)mCCChanges[iCCCh].Lie < oCD.TraceNode) {
                    curCC = mCCChanges[iCCCh++].CCId;
                }
                if (curCC != CCId) {
                    _nodeCCIdMap[oCD.Node] = curCC;
                }
            }
        }

        /// <summary>
        /// Remaps corner trace nodes after the main path was reversed, then reverses the list. Each
        /// entry takes cMain - (next entry's node - 1), and the last takes 1. With 6 segments and
        /// nodes 2 and 4, the entries become 3 and 1, stored as 1 then 3.
        /// </summary>
        private void ReverseCornerData(List<CornerData> cds, Pline mainTrace)
        {
            int cMain = mainTrace.Count;
            for (int i = 0, cCDs = cds.Count; i < cCDs; ++i) {
                CornerData tmp = cds[i];
                if (i == cCDs - 1) {
                    tmp.TraceNode = 1;
                    cds[i] = tmp;
                } else {
                    tmp.TraceNode = (short)(cMain - (cds[i + 1].TraceNode - 1));
                    cds[i] = tmp;
                }
            }
            cds.Reverse();
        }

        /// <summary>
        /// Same remapping for bevel nodes, except that the last entry takes node 0, the start of
        /// the reversed path.
        /// </summary>
        private void ReverseBevelNodes(List<BevelNode> bns, Pline mainTrace)
        {
            if (bns.IsBlank()) {
                return;
            }
            int cMain = mainTrace.Count;
            for (int i = 0, cBNs = bns.Count; i < cBNs; ++i) {
                BevelNode tmp = bns[i];
                if (i == cBNs - 1) {
                    bns[i] = new BevelNode(0, bns[i].NewBevelAngle);
                } else {
                    bns[i] = new BevelNode((short)(cMain - bns[i + 1].TraceNode + 1), bns[i].NewBevelAngle);
                }
            }
            bns.Reverse();
        }

        internal override void RelinkEntity(Dictionary<int, Entity2> entMap)
        {
            base.RelinkEntity(entMap);
            mScrapCut?.RelinkEntity(entMap);
        }

        /// <summary>
        /// Struct equality compares all fields, so only an exact match is removed. The rebuild and
        /// notifications run even when nothing was found.
        /// </summary>
        public void RemoveBevelChangePoint(BevelChangePoint bpt)
        {
            if (mBevelChangePoints == null) {
                return;
            }
            mBevelChangePoints.Remove(bpt);
            RecomputeProfile();
            PFire(EProp.DevUpdateState);
            PFire(EProp.DoSendJobData);
        }

        /// <summary>
        /// Removes every point within 0.001 of the lie, and rebuilds only if one was removed.
        /// </summary>
        public void RemoveBevelChangePoint(float startLie)
        {
            if (mBevelChangePoints == null) {
                return;
            }
            bool removed = false;
            for (int i = mBevelChangePoints.Count - 1; i >= 0; --i) {
                if (mBevelChangePoints[i].Lie.EQ(startLie, .001f)) {
                    mBevelChangePoints.RemoveAt(i);
                    removed = true;
                }
            }
            if (removed) {
                RecomputeProfile();
                PFire(EProp.DevUpdateState);
                PFire(EProp.DoSendJobData);
            }
        }

        /// <summary>
        /// Removes every change within 0.001 of the lie, then prunes and rebuilds only if one was
        /// removed.
        /// </summary>
        public void RemoveCCChange(float startLie)
        {
            if (mCCChanges.IsDefaultOrEmpty) {
                return;
            }
            bool removed = false;
            for (int i = mCCChanges.Length - 1; i >= 0; --i) {
                if (mCCChanges[i].Lie.EQ(startLie, .001)) {
                    mCCChanges = mCCChanges.RemoveAt(i);
                    removed = true;
                }
            }
            if (removed) {
                CleanCCChanges();
                RecomputeProfile();
                PFire(EProp.DevUpdateState);
                PFire(EProp.DoSendJobData);
            }
        }

        /// <summary>
        /// Returns whether an override existed at the node. Removing it goes through the setter, so
        /// corner data are rebuilt.
        /// </summary>
        public bool RemoveCornerOverride(int node)
        {
            if (CornerOverrules == null) {
                return false;
            }
            if (CornerOverrules.ContainsKey(node)) {
                CornerOverrules = CornerOverrules.Remove(node);
                return true;
            }
            return false;
        }

        /// <summary>
        /// When the traces are not built, the cache holds traces computed for the same next point.
        /// A hit reuses them; a miss builds them through TDs and stores them under that point.
        /// </summary>
        internal void SetPtNext(Point2 ptNext, Dictionary<Point2, object> cache)
        {
            PtNext = ptNext;
            if (mTraces.IsBlank()) {
                if (cache.TryGetValue(ptNext, out var v)) {
                    mTraces = v as TraceData[];
                } else {
                    // compute and cache
                    cache.Add(ptNext, TDs.ToArray());
                }
            }
        }

        #region Splitting PlineCut
        /// <summary>
        /// Iterator: nothing runs until the sequence is enumerated, and removeStep runs at the
        /// first step. The first part runs from this cut's start to lie and the second from lie to
        /// this cut's end. Each gets the settings, the overrides of the nodes it contains and the
        /// sheet-edge flag of its end. FixedApproachLie is set before FixedEndLie in each
        /// initializer, because the end setter throws without a fixed approach.
        /// </summary>
        public IEnumerable<PlineCut> Split(float lie, Action<CutStep> addStep, Action<CutStep> removeStep)
        {
            removeStep(this);
            var ucds = CornerOverrules;
            PlineCut s = new PlineCut(EntityPline, Config)
            {
                FixedApproachLie = StartLie,
                FixedEndLie = lie,
                EndJoint = true,
            };
            CopySettingsTo(s);
            AddCornerOverrides(s, ucds);
            if (StartsOnSheetEdge) {
                s.Flags |= ESFlags.StartOnSheetEdge;
            }
            addStep(s);
            yield return s;
            s = new PlineCut(EntityPline, Config)
            {
                FixedApproachLie = lie,
                FixedEndLie = EndLie,
                EndJoint = !EndsOnSheetEdge
            };
            CopySettingsTo(s);
            AddCornerOverrides(s, ucds);
            if (EndsOnSheetEdge) {
                s.Flags |= ESFlags.EndOnSheetEdge;
            }
            addStep(s);
            yield return s;
        }

        /// <summary>
        /// Cuts a full closed contour into nParts end-jointed cuts of equal perimeter. For 300
        /// perimeter and 3 parts, the lies are spaced 100 apart along the host from StartLie, and
        /// the last part closes back to StartLie. Clockwise cuts take the lies in swapped order and
        /// reverse the list. For each pair ForEachPair gives, the second cut's trace is built near
        /// the first cut's end, within a quarter part length, and its start lie becomes both joint
        /// lies. Each override goes to the first part containing its node and is removed from ucds.
        /// With nParts of 1 or less, nothing is split and null is returned.
        /// </summary>
        public List<PlineCut> Split(int nParts, Dictionary<int, CornerTreatmentOverride> ucds,
            Action<CutStep> addStep, Action<CutStep> removeStep)
        {
            if (!IsFullCut) {
                throw new System.Exception("Split function is available only on full cuts");
            }
            var host = EntityPline.Pline;
            if (host.IsOpen) {
                throw new System.Exception("Split function is available only on closed plines");
            }
            if (BD != null) {
                throw new System.Exception("Split function is not available for bevel cuts");
            }
            if (nParts <= 1) {
                if (ucds.IsNotBlank()) {
                    CornerOverrules = ucds.ToIDictionary();
                }
                EndJoint = nParts == 1;
                return null;
            }
            removeStep(this);
            if (!EndJoint) {
                EndJoint = true;
            }
            double lenPerPart = host.Perimeter / nParts;
            double lastLie = StartLie;
            List<PlineCut> ret = new List<PlineCut>();
            PlineCut genCut(double st, double end)
            {
                PlineCut s;
                ret.Add(s = new PlineCut(EntityPline, Config));
                CopySettingsTo(s);
                var cw = s.ClockwiseCut;
                s.FixedApproachLie = cw ? (float)end : (float)st;
                s.FixedEndLie = cw ? (float)st : (float)end;
                s.EndJoint = true;
                addStep(s);
                return s;
            }
            while (ret.Count < nParts) {
                var curLie = host.AdjustLie(lastLie, lenPerPart);
                genCut(lastLie, curLie);
                lastLie = curLie;
                if (ret.Count == nParts - 1) {
                    genCut(lastLie, StartLie);
                }
            }
            if (ClockwiseCut) {
                ret.Reverse();
            }
            ret.ForEachPair((a, b) =>
            {
                b.Dirty();
                var td = b.MakeTrace(new AppLieCache(b, a.EndLie, lenPerPart/4)).First();
                a.FixedEndLie = b.FixedApproachLie = td.StartLie;
            });
            if (ucds.IsNotBlank()) {
                foreach (var pc in ret) {
                    foreach (var cd in ucds.Values.ToArray()) {
                        if (pc.ContainsNode(cd.Node)) {
                            pc.AddCornerData(cd);
                            ucds.Remove(cd.Node);
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Splits a closed full cut at tagged segments. Each run starts at a tagged segment and
        /// continues through the untagged ones after it, and the split lie is the midpoint of the
        /// longest segment in the run, or the tagged one on ties. Fewer than two split lies leave
        /// the cut whole and return an empty list. Otherwise consecutive lies, wrapping round,
        /// bound the new end-jointed cuts, and overrides go to the first cut containing their node.
        /// </summary>
        public List<PlineCut> SplitForTwinlineContour(Action<CutStep> addStep, Action<CutStep> removeStep)
        {
            if (!IsFullCut) {
                throw new System.Exception("Split function is available only on full cuts");
            }
            var host = EntityPline.Pline;
            if (host.IsOpen) {
                throw new System.Exception("Split function is available only on closed plines");
            }
            List<double> tgedLies = new List<double>();
            int istartSegCandidate = Enumerable.Range(0, host.Count)
                .First(a => host[a].IsTagged);
            int istartSeg = -1;
            for (int i = 0, cSegs = host.Count; i < cSegs; ++i) {
                int iseg = (i + istartSegCandidate) % cSegs;
                var segP = host.GetNode(iseg);
                var seg = host[iseg];
                if (istartSeg >= 0) {
                    if (seg.IsTagged) {
                        // close up the previous tagged segment
                        tgedLies.Add(istartSeg + 0.5);
                        istartSeg = iseg;
                    } else if (seg.Length > host.GetSegLength(istartSeg)) {
                        istartSeg = iseg;
                    }
                } else if (seg.IsTagged) {
                    istartSeg = iseg;
                }
            }
            if(istartSeg >= 0) {
                tgedLies.Add(istartSeg + 0.5);
            }
            var ret = new List<PlineCut>();
            if (tgedLies.Count > 1) {
                if (ClockwiseCut) {
                    tgedLies.Reverse();
                }
                var ucds = CornerOverrides.ToDictionary(a => a.Node);
                removeStep(this);
                tgedLies.ForEachPairCircular((st, end) =>
                {
                    PlineCut s;
                    ret.Add(s = new PlineCut(EntityPline, Config));
                    CopySettingsTo(s);
                    s.FixedApproachLie = (float)st;
                    s.FixedEndLie = (float)end;
                    s.EndJoint = true;
                    addStep(s);
                });
                if (ucds.IsNotBlank()) {
                    foreach (var pc in ret) {
                        foreach (var cd in ucds.Values.ToArray()) {
                            if (pc.ContainsNode(cd.Node)) {
                                pc.AddCornerData(cd);
                                ucds.Remove(cd.Node);
                            }
                        }
                    }
                }
                return ret;
            }
            return new();
        }

        /// <summary>
        /// Gives the cut a copy of each override whose node it contains. Overlapping cuts may each
        /// receive the same node.
        /// </summary>
        private static void AddCornerOverrides(PlineCut cut, ImmutableDictionary<int, CornerTreatmentOverride> ucds)
        {
            if (ucds == null) {
                return;
            }
            foreach (var cd in ucds) {
                if (cut.ContainsNode(cd.Key)) {
                    cut.AddCornerData(cd.Value);
                }
            }
        }
        #endregion

        /// <summary>
        /// Builds the trace along path from lie ostart to oend. On chamfer faces the path can hold
        /// extra tagged and split segments, so host lies are first mapped to path lies. For each
        /// node crossed, corner data are recorded and the chosen detour arc is inserted. Chamfers
        /// also record bevel nodes where the angle changes. On closed paths the end wraps past the
        /// start, so start 3.5 and end 1.2 on four segments run to 5.2, and equal lies give a full
        /// loop. Equal lies on an open path give a two-point path.
        /// </summary>
        private Pline Slice(Pline path, double ostart, double oend, EBevelFace bf,
            out List<CornerData> cds, out List<BevelNode> bns)
        {
            cds = new List<CornerData>();
            var host = EntityPline.Pline;
            int cSeg = path.Count;
            // Each tagged path segment before the host lie adds one, and each change point at a
            // fractional lie before it adds one more, since it splits a host segment in two.
            double adjustLie(double ol)
            {
                double adjusted = ol;
                int iHostSeg = 0;
                int iPathSeg = 0;
                int iChangePt = 0;
                while (iHostSeg < ol) {
                    if (path[iPathSeg % cSeg].IsTagged) {
                        ++adjusted;
                    } else if (iChangePt < BevelChangePoints.Count && BevelChangePoints[iChangePt].Lie < Math.Min(ol, iHostSeg + 1)) {
                        ++iChangePt;
                    } else {
                        ++iHostSeg;
                        if (iChangePt < BevelChangePoints.Count && BevelChangePoints[iChangePt].Lie == iHostSeg) {
                            ++iChangePt;
                        }
                    }
                    ++iPathSeg;
                }
                adjusted += BevelChangePoints.TakeWhile(p => p.Lie < ol).Count(p => !DoubleExtensions.IsInteger(p.Lie));
                return adjusted;
            }
            double start = ostart;
            double end = oend;
            float angleSign = 1f;
            if (bf == EBevelFace.BevelEdge) {
                bns = null;
            } else {
                bns = new List<BevelNode>();
                if (bf == EBevelFace.TopChamfer) {
                    angleSign = -1f;
                }
                if (HasBevelChangePts) {
                    start = adjustLie(ostart);
                    if (oend.EQ(ostart)) {
                        end = start;
                    } else {
                        end = adjustLie(oend);
                    }
                }
                // Fractional lies are placed by projecting the host point onto the path segment,
                // because offset segments do not keep the host's fractions.
                if (!DoubleExtensions.IsInteger(start)) {
                    var startSeg = path[(int)start];
                    start = (int)start + startSeg.GetLie(startSeg.GetClosestPoint(host.GetPointAt(ostart)));
                }
                if (!DoubleExtensions.IsInteger(end)) {
                    var endSeg = path[(int)end];
                    end = (int)end + endSeg.GetLie(endSeg.GetClosestPoint(host.GetPointAt(oend)));
                }
            }
            // Lies just below 0, within 0.001, are treated as rounding error and set to 0.
            if (start < 0 || end < 0) {
                if (start > -0.001) {
                    start = 0;
                }
                if (end > -0.001) {
                    end = 0;
                }
                if (start < 0 || end < 0) {
                    throw new CodingError(6);
                }
            }
            if (cSeg == 0) {
                return null;
            }
            if (path.IsClosed) {
                if (start > cSeg + 1e-6 || end > cSeg + 1e-6) {
                    throw new CodingError(7);
                }
                // A full circle is built from two half arcs, because one arc cannot start and end
                // at the same point.
                if (start.EQ(end) && path.IsCircle && start.IsZero()) {
                    var circle = new Pline();
                    circle.Add(path.P1, path[0].Center, true);
                    circle.Add(path[0].Midpoint, path[0].Center, true);
                    circle.Add(path.P1);
                    if (bns != null) {
                        bns.Add(new BevelNode((short)0, bf == EBevelFace.TopChamfer ? -BD.AngleTop : BD.AngleBottom));
                    }
                    return circle;
                }
                while (end <= start) {
                    end += cSeg;
                }
            } else {
                if (start.EQ(end)) {
                    var point = new Pline();
                    var pt = path.GetPointAt(start);
                    point.Add(pt).Add(pt);
                    return point;
                }
                if (start > end) {
                    throw new CodingError(8);
                }
            }
            // The node-to-condition map is refreshed before corner data are computed.
            PrepareCCChangeData();
            int iPath = (int)start;
            int iHost = (int)ostart;
            int iChange = 0;
            float bevelAngle = 0f;
            if (bf != EBevelFace.BevelEdge) {
                bevelAngle = bf == EBevelFace.TopChamfer ? -BD.AngleTop : BD.AngleBottom;
                if (bns != null) {
                    if (HasBevelChangePts) {
                        while (iChange < BevelChangePoints.Count && BevelChangePoints[iChange].Lie < ostart + 1e-6) {
                            bevelAngle = BevelChangePoints[iChange++].BevelAngle * angleSign;
                        }
                    }
                    bns.Add(new BevelNode(0, bevelAngle));
                }
            }
            var trace = new Pline();
            Segment? detour = null;
            start -= iPath;
            // A start at the very end of a segment begins on the next one, so no zero-length piece
            // is added.
            if (start.EQ(1)) {
                ++iPath;
                ++iHost;
                start = 0;
            }
            while (true) {
                var seg = path[iPath % cSeg];
                Point2 ptStart;
                if (detour.HasValue) {
                    trace.Add(detour.Value);
                    ptStart = detour.Value.B;
                } else {
                    ptStart = seg.GetPointAt(start);
                }
                if (seg.Length > 0) {
                    if (seg.IsCurved) {
                        trace.Add(ptStart, seg.Center, seg.IsCCW);
                    } else {
                        trace.Add(ptStart);
                    }
                    if (seg.IsTagged) {
                        trace.TagLastSegment();
                    }
                }
                ++iPath;
                if (iPath >= end) {
                    trace.Add(path.GetPointAt(path.IsClosed ? end % cSeg : end));
                    break;
                }
                if (iPath >= cSeg && path.IsOpen) {
                    trace.Add(path.P2);
                    break;
                }
                // On the bevel edge, or between two untagged segments, a node is a real corner and
                // gets corner data. Otherwise the node is a switch from the change points, which
                // gets DoNothing and a bevel node with the new angle.
                if (bf == EBevelFace.BevelEdge || !seg.IsTagged && !path[iPath % cSeg].IsTagged) {
                    ++iHost;
                    var cd = GetCornerData(path, iPath, iHost, bf, bevelAngle, out detour);
                    cd.TraceNode = (short)(trace.Count + 1);
                    cds.Add(cd);
                    if (bf != EBevelFace.BevelEdge) {
                        int bevelNode = trace.Count + 1 + (detour.HasValue ? 1 : 0);
                        if (HasBevelChangePts && BevelChangePoints[iChange % BevelChangePoints.Count].Lie.EQ((double)(iHost % host.Count))) {
                            bns.Add(new BevelNode((short)bevelNode,
                                bevelAngle = BevelChangePoints[iChange++ % BevelChangePoints.Count].BevelAngle * angleSign));
                        } else if (iHost == host.Count) {
                            float faceAngle = bf == EBevelFace.TopChamfer ? -BD.AngleTop : BD.AngleBottom;
                            if (!bns[bns.Count - 1].NewBevelAngle.EQ(faceAngle)) {
                                bns.Add(new BevelNode((short)bevelNode, bevelAngle = faceAngle));
                            }
                        }
                    }
                } else {
                    detour = null;
                    var cd = CornerData.DoNothing(iHost % host.Count);
                    cd.TraceNode = (short)(trace.Count + 1);
                    cds.Add(cd);
                    if (seg.IsTagged) {
                        var cp = BevelChangePoints[iChange++ % BevelChangePoints.Count];
                        bns.Add(new BevelNode((short)(trace.Count + 1), bevelAngle = cp.BevelAngle * angleSign));
                        if (DoubleExtensions.IsInteger(cp.Lie)) {
                            ++iHost;
                        }
                    }
                }
                start = 0;
            }
            return trace;
        }

        /// <summary>
        /// Open contours with a bevel are offset by the face amount, with the sign flipped when
        /// cutting backwards. The whole path is sliced and then reversed for a back cut.
        /// </summary>
        private Pline MakeOpenPath(EBevelFace face, out int cnt, out List<CornerData> cds, out List<BevelNode> bns)
        {
            var path = HasBevel
                ? EntityPline.Pline.OffsetLoopy((face == EBevelFace.BevelEdge
                        ? BD.GetMiddleCutOffset(Config.Thickness, CC.KerfWidth)
                        : BD.GetBeamOffsetForOpenContour(CC.KerfWidth)) * (Settings.BackCutOpenPlines ? -1 : 1), out _)
                : EntityPline.Pline;
            cnt = path.Count;
            var slice = Slice(path, 0, cnt, face, out cds, out bns);
            if (Settings.BackCutOpenPlines) {
                slice = slice.Reverse();
                ReverseCornerData(cds, slice);
                ReverseBevelNodes(bns, slice);
            }
            return slice;
        }

        /// <summary>
        /// Quadratic ramp that is 0 up to low and 1 from high on. For low 0.5, high 3 and value
        /// 1.75 it gives 0.5^2 = 0.25.
        /// </summary>
        private double SmoothStep(double low, double high, double value)
        {
            if (value <= low) {
                return 0;
            } else if (value >= high) {
                return 1;
            } else {
                double lv = (value - low) / (high - low);
                return lv * lv;
            }
        }

        /// <summary>
        /// Share of the approach kept before it meets the scrap cut's tooling, measured along the
        /// line from the approach base back to the pierce point. For a multi-segment curved
        /// approach, that point is placed one approach length back along the start direction. With
        /// no scrap cut, or no hit, the result is 1.
        /// </summary>
        private double TrimForScrapAvoidance(Pline ae, double aeLength)
        {
            if (mScrapCut == null) {
                return 1;
            }
            var ep1 = ae.P1;
            var ep2 = ae.P2;
            if (ae.HasCurves && ae.Count > 1) {
                ep1 = ep2.RadialMove(aeLength, ae[0].GetSlopeAt(0) + Math.PI);
            }
            double lenRet = 1;
            foreach (var aeSeg in ae.Segs) {
                var aeBound = aeSeg.Bound;
                foreach (var pl in mScrapCut.GetToolingPlines().Select(a=>a.Item1)) {
                    foreach (var subSeg in pl.Segs) {
                        if (aeBound.Intersects(subSeg.Bound)) {
                            var cints = aeSeg.GetIntersections(subSeg, true, false, false);
                            if (cints != null) {
                                foreach (var ptc in cints) {
                                    var ptclied = ptc.SnapToLine(ep2, ep1);
                                    var cliedlen = ptclied.LieOn(ep2, ep1);
                                    if (cliedlen > 1e-6 && cliedlen < lenRet) {
                                        lenRet = cliedlen;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return lenRet;
        }

        /// <summary>
        /// A zero angle gives the vertical axis. Otherwise the axis is tilted by the absolute angle
        /// and turned to the segment slope plus or minus 90 degrees. The side follows the angle
        /// sign for open contours, and the cutting direction and contour kind for closed ones.
        /// </summary>
        internal static Vector3 GetToolDirection(Segment seg, double atLie, bool clockwiseCut, bool outerContour,
            float cutAngle, bool iOpenContour)
        {
            if (cutAngle == 0f) {
                return Vector3.ZAxis;
            }
            double slope = seg.GetSlopeAt(atLie);
            if (iOpenContour) {
                slope += cutAngle < 0f ? Math.PI / 2 : -Math.PI / 2;
            } else if (outerContour) {
                slope += clockwiseCut ^ cutAngle < 0f ? Math.PI / 2 : -Math.PI / 2;
            } else {
                slope += clockwiseCut ^ cutAngle < 0f ? -Math.PI / 2 : Math.PI / 2;
            }
            return Vector3.ZAxis.Rotate(EAxis.Y, Math.Abs(cutAngle)).Rotate(EAxis.Z, slope);
        }

        /// <summary>
        /// Unnormalised tool direction with z = 1 at a corner between two bevel angles. Its x is
        /// tan2 / sin(turn) - tan1 / tan(turn) and its y is -tan1, with the angle signs flipped by
        /// the contour kind and cutting direction. At a 90-degree turn it is close to (tan2, -tan1,
        /// 1).
        /// </summary>
        internal static Vector3 GetCornerToolDirection(double turnAngleAtCorner, bool clockwiseCut, bool outerContour,
            double cutAngle1, double cutAngle2)
        {
            double sign = outerContour ^ clockwiseCut ? 1 : -1;
            double tan1 = Math.Tan(cutAngle1 * sign);
            double tan2 = Math.Tan(cutAngle2 * sign);
            return new Vector3(tan2 / Math.Sin(turnAngleAtCorner) - tan1 / Math.Tan(turnAngleAtCorner), -tan1, 1);
        }

        /// <summary>
        /// Distance in lies from the arc's end, or from its start, to a point's lie. Lies beyond
        /// the arc are wrapped a full turn first. For a quarter arc, a point a quarter turn before
        /// the start has lie -1 and, measured from the end, wraps to 3, giving a distance of 2.
        /// </summary>
        internal static double GetCurveLieDistance(Segment curve, Point2 pt, bool fromEnd)
        {
            double lie = curve.GetLie(pt);
            if (fromEnd) {
                if (lie < 0) {
                    double span = curve.AngularSpan;
                    lie = (2 * Math.PI + lie * span) / span;
                }
                return Math.Abs(lie - 1);
            }
            if (lie > 1) {
                double span = curve.AngularSpan;
                lie = (lie * span - 2 * Math.PI) / span;
            }
            return Math.Abs(lie);
        }

        #region Delegate Methods
        /// <summary>
        /// Changes of burnt parts in the scrap cut affect approach trimming, so the cut rebuilds
        /// unless its approach lie is fixed.
        /// </summary>
        private void ScrapCutChanged(object sender, EProp prop)
        {
            if (prop == EProp.BurningParts) {
                if (mScrapCut != null) {
                    if (!IsAppLieFixed) {
                        Dirty();
                    }
                } else {
                    Debug.Suspicious(45);
                }
            }
        }
        #endregion
        #endregion

        #region Nested Types
        /// <summary>
        /// Candidate point inside a segment. Ordering puts straight segments first, then a higher
        /// preference, then a larger distance from both segment ends, then the segment index. For
        /// example, 0.25 along a 100-long segment (25 from an end) comes before 0.5 along a 40-long
        /// one (20).
        /// </summary>
        private struct AppSegmentLie : IComparable<AppSegmentLie>
        {
            public float SegLength;
            public int SegIndex;
            public float LieInSeg;
            public bool CurvedSeg;
            public short Preferred;

            public AppSegmentLie(int segIndex, double segLength, double segLie, bool curvedSeg, short preferred)
            {
                SegIndex = segIndex;
                SegLength = (float)segLength;
                LieInSeg = (float)segLie;
                CurvedSeg = curvedSeg;
                Preferred = preferred;
            }

            public float Lie => SegIndex + LieInSeg;

            public int CompareTo(AppSegmentLie other)
            {
                if (CurvedSeg != other.CurvedSeg) {
                    return !CurvedSeg ? -1 : 1;
                }
                if (Preferred != other.Preferred) {
                    return other.Preferred - Preferred;
                }
                double distToEnds = Math.Min(LieInSeg, 1f - LieInSeg) * SegLength;
                double otherDistToEnds = Math.Min(other.LieInSeg, 1f - other.LieInSeg) * other.SegLength;
                if (distToEnds > otherDistToEnds + 1e-6) {
                    return -1;
                }
                if (distToEnds < otherDistToEnds - 1e-6) {
                    return 1;
                }
                return SegIndex - other.SegIndex;
            }
        }

        /// <summary>
        /// Candidate node ordered by the length of its adjoining segment, longest first, then by
        /// index.
        /// </summary>
        private struct AppCornerLie : IComparable<AppCornerLie>
        {
            public float SegLength;
            public int SegIndex;

            public AppCornerLie(int segIndex, double segLength)
            {
                SegIndex = segIndex;
                SegLength = (float)segLength;
            }

            public float Lie => SegIndex;

            public int CompareTo(AppCornerLie other)
            {
                if (SegLength > other.SegLength + 1e-6) {
                    return -1;
                }
                if (SegLength < other.SegLength - 1e-6) {
                    return 1;
                }
                return SegIndex - other.SegIndex;
            }
        }

        /// <summary>
        /// Candidate lie with its point and whether its segment is curved, sorted by CompareAppPt.
        /// </summary>
        private struct AppPt
        {
            public float Lie;
            public Point2 Pt;
            public bool CurvedSeg;

            public AppPt(float lie, Point2 pt, bool curvedSeg)
            {
                Lie = lie;
                Pt = pt;
                CurvedSeg = curvedSeg;
            }
        }

        /// <summary>
        /// Lazily computed and cached candidate lies for one trace build. With a negative target
        /// lie it runs the full search, or returns the fixed approach lie when one is set. With a
        /// target lie it walks outward from it to within delta. The second constructor sets neither
        /// the direction nor the high-quality segments, so those are false and null there.
        /// </summary>
        private class AppLieCache
        {
            private PlineCut mPC;
            private readonly bool mClockWise;
            private readonly double mTargetLie;
            private readonly double mDelta;
            private readonly HashSet<int> mHighQualitySegments;
            private float[] _cornerLies;
            private IEnumerable<float> _segmentLies;

            public AppLieCache(PlineCut pc, bool clockwise)
            {
                mPC = pc;
                mClockWise = clockwise;
                mTargetLie = -1;
                if (!pc.EntityPline.HighQualitySegments.IsBlank()) {
                    mHighQualitySegments = pc.EntityPline.HighQualitySegments.ToHashSet();
                }
            }

            public AppLieCache(PlineCut pc, double targetLie, double delta)
            {
                mPC = pc;
                mTargetLie = targetLie;
                mDelta = delta;
            }

            /// <summary>
            /// Zero and Corner try nodes, Normal and NormalRadius try points inside segments, and
            /// every other type tries nodes first, then segment points.
            /// </summary>
            public IEnumerable<float> GetSortedLies(Sheaf.EAppType appT)
            {
                if (appT == Sheaf.EAppType.Zero || appT == Sheaf.EAppType.Corner) {
                    return GetCornerLies();
                }
                if (appT == Sheaf.EAppType.Normal || appT == Sheaf.EAppType.NormalRadius) {
                    return GetSegmentLies();
                }
                return GetCornerLies().Concat(GetSegmentLies());
            }

            /// <summary>
            /// Computed once per cache. A fixed approach at a node is the only corner candidate,
            /// and a fixed approach inside a segment leaves none. Nodes listed in SkipCorners are
            /// removed.
            /// </summary>
            private IEnumerable<float> GetCornerLies()
            {
                if (_cornerLies == null) {
                    if (mTargetLie < 0) {
                        if (float.IsNaN(mPC.mFixedApproachLie)) {
                            _cornerLies = mPC.GetSortedCornerApproaches(mClockWise).Except(SkipCorners).ToArray();
                        } else if (mPC.mFixedApproachLie.IsInteger()) {
                            _cornerLies = new float[] { mPC.mFixedApproachLie };
                        } else {
                            _cornerLies = Array.Empty<float>();
                        }
                    } else {
                        _cornerLies = GetDeltaCornerLies().Except(SkipCorners).ToArray();
                    }
                }
                return _cornerLies;
            }

            /// <summary>
            /// Yields the target node when the target is a node, then nodes outward, nearer side
            /// first, until both sides are at least delta away. For target 2.5 on 40-long segments
            /// and delta 30, both sides are 20 away. It yields node 3, forward wins the tie, then
            /// node 2, then stops with both sides at 60.
            /// </summary>
            private IEnumerable<float> GetDeltaCornerLies()
            {
                if (DoubleExtensions.IsInteger(mTargetLie)) {
                    yield return (int)(mTargetLie + 0.5);
                }
                var pline = mPC.EntityPline.Pline;
                int nF = (int)(mTargetLie + 1);
                int nB = (int)mTargetLie;
                double segLength = pline.GetSegLength(nB);
                double distF = segLength * (nF - mTargetLie);
                double distB = segLength * (mTargetLie - nB);
                while (Math.Min(distF, distB) < mDelta) {
                    if (distB < distF) {
                        yield return nB;
                        --nB;
                        if (nB < 0) {
                            nB += pline.Count;
                        }
                        distB += pline[nB].Length;
                    } else {
                        if (nF >= pline.Count) {
                            nF -= pline.Count;
                        }
                        yield return nF;
                        distF += pline[nF].Length;
                        ++nF;
                    }
                }
            }

            /// <summary>
            /// The delta list is a deferred query. High-quality segments are filtered out only when
            /// some candidate lies outside them, so the filter never empties the list.
            /// </summary>
            private IEnumerable<float> GetSegmentLies()
            {
                if (_segmentLies == null) {
                    if (mTargetLie < 0) {
                        if (float.IsNaN(mPC.mFixedApproachLie)) {
                            _segmentLies = mPC.GetSortedSegmentApproaches(mHighQualitySegments);
                        } else {
                            _segmentLies = new float[] { mPC.mFixedApproachLie };
                        }
                    } else {
                        _segmentLies = GetDeltaSegmentLies();
                        if (mHighQualitySegments != null && _segmentLies.Any(a => !mHighQualitySegments.Contains((int)a))) {
                            _segmentLies = _segmentLies.Where(a => !mHighQualitySegments.Contains((int)a));
                        }
                    }
                }
                return _segmentLies;
            }

            /// <summary>
            /// Yields the target itself when it lies inside a segment, or on any circle. Then it
            /// yields division points outward, nearer side first, while either side is within
            /// delta.
            /// </summary>
            private IEnumerable<float> GetDeltaSegmentLies()
            {
                var pline = mPC.EntityPline.Pline;
                if (!DoubleExtensions.IsInteger(mTargetLie) || pline.IsCircle) {
                    yield return (float)mTargetLie;
                }
                double lieF = NextSegmentLie(pline, mTargetLie, true, out double distF);
                double lieB = NextSegmentLie(pline, mTargetLie, false, out double distB);
                while (Math.Min(distF, distB) < mDelta) {
                    if (distB < distF) {
                        yield return (float)lieB;
                        lieB = NextSegmentLie(pline, lieB, false, out double stepB);
                        distB += stepB;
                    } else {
                        yield return (float)lieF;
                        lieF = NextSegmentLie(pline, lieF, true, out double stepF);
                        distF += stepF;
                    }
                }
            }

            /// <summary>
            /// Steps to the next division point forward or backward, with division length at most
            /// 25 and at most half of delta, and reports the distance covered. Nodes are never
            /// returned: stepping past a segment end moves on to the next segment's first or last
            /// interior division. On a 100-long segment with delta 20 (10 divisions), from 3.35 the
            /// step forward gives 3.4 and backward 3.3, each 5 away.
            /// </summary>
            private double NextSegmentLie(Pline pline, double curLie, bool iForward, out double distTraveled)
            {
                int iseg = (int)curLie;
                double segLie = curLie - iseg;
                distTraveled = 0;
                while (true) {
                    double segLength = pline.GetSegLength(iseg);
                    int divs = mPC.GetNoOfDivisionsForSeg(segLength, pline.IsCircle, Math.Min(cRadialLieStep, mDelta / 2));
                    if (iForward) {
                        int next = (int)Math.Ceiling((segLie + 1e-6) * divs);
                        if (next < divs) {
                            double lie = (double)next / divs;
                            distTraveled += (lie - segLie) * segLength;
                            return lie + iseg;
                        }
                        distTraveled += (1 - segLie) * segLength;
                        segLie = 0;
                        ++iseg;
                        if (iseg >= pline.Count) {
                            iseg -= pline.Count;
                        }
                    } else {
                        int prev = (int)Math.Floor((segLie - 1e-6) * divs);
                        if (prev > 0) {
                            double lie = (double)prev / divs;
                            distTraveled += (segLie - lie) * segLength;
                            return lie + iseg;
                        }
                        distTraveled += segLie * segLength;
                        segLie = 1;
                        --iseg;
                        if (iseg < 0) {
                            iseg += pline.Count;
                        }
                    }
                }
            }

            /// <summary>
            /// Nodes that corner approaches skip: those with overrides, and for each high-quality
            /// segment its node a on clockwise cuts or a + 1 otherwise.
            /// </summary>
            private IEnumerable<float> SkipCorners
            {
                get {
                    if (mHighQualitySegments == null) {
                        return mPC.CornerOverrides.Select(a => (float)a.Node);
                    }
                    if (mPC.ClockwiseCut) {
                        return mPC.CornerOverrides.Select(a => (float)a.Node)
                            .Concat(mHighQualitySegments.Select(a => (float)a));
                    }
                    return mPC.CornerOverrides.Select(a => (float)a.Node)
                        .Concat(mHighQualitySegments.Select(a => (float)(a + 1)));
                }
            }
        }
        #endregion
    }
}
