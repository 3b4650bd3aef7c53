/*
 * Groups a run of fold ops that share one grip plane and direction into a section, derives the
 * section's geometry (fold span, sidewall and waist limits, push-in depth, end-pose slices),
 * judges whether it can be gripped, extracted and folded without part-part or table crashes, and
 * bakes the result into a FoldSection. Sections chain backwards through Prev and belong to one
 * FTSolution, whose Sections list AddPenalty indexes into. Most derived values are lazy caches
 * (null nullable bools, NaN doubles, empty ranges or bounds) filled on first read. Grip type, grip
 * point and extraction route are set only while ErrGripping and ErrExtraction are evaluated, and
 * AddPenalty triggers both before BakeSection reads them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Flux.Internal {
    internal class FTSection {
        /// <summary>
        /// Set to 0, 1, 2 or 3 when the direction, after removing ZeroAngle, lies along +X, +Y, -X
        /// or -Y, and to -1 otherwise; opposite directions therefore differ by exactly 2, which
        /// Opposing relies on.
        /// </summary>
        public int CardinalDir = -1;
        public readonly Vector2 Dir;
        /// <summary>
        /// Signed jaw widths: JawSpan sums the negative entries into the low side and the positive
        /// entries into the high side.
        /// </summary>
        int[] mJawComposition;
        bool mMagnetGrip;
        public readonly E3Plane Grip;
        public double Heading;
        public readonly bool IsFlipped;
        /// <summary>
        /// Null until IsNarrowing is first read; the answer is then kept for the life of the
        /// section.
        /// </summary>
        bool? mIsNarrowing;
        bool mNeedsENWForGrip;
        public int NENW;
        public readonly FTOp[] Ops;
        FTSolution mOwner;
        public readonly FTSection Prev;
        DRange mWaist;
        /// <summary>
        /// An empty bound means not yet computed; MovingBoundAt1 fills it on read and any
        /// assignment to that property empties it again.
        /// </summary>
        Bound3 mMovingBoundAt1 = Bound3.Empty;
        bool mSkippedSomeOps;
        /// <summary>
        /// Empty until Sidewall runs; that same pass also fills mWaist, which is why Waist reads
        /// Sidewall first.
        /// </summary>
        DRange mSidewall = DRange.Empty;
        FoldCSSet mSliceAt1;
        bool mUseENW;
        public readonly double ZeroAngle;
        /// <summary>
        /// Lazy error flags: null means the matching check has not run yet, and each check may set
        /// grip or extraction state as a side effect.
        /// </summary>
        bool? mErrExtraction;
        bool? mErrGripping;
        bool? mErrPartPartCrash;
        public bool ManualExtraction;
        /// <summary>
        /// NaN marks both push-in values as not computed; the PushInAtEnd getter always fills the
        /// two together.
        /// </summary>
        double mFullPushInAtEnd = double.NaN;
        double mPushInAtEnd = double.NaN;

        readonly FoldTech mTech;
        readonly FTooler mTooler;
        /// <summary>
        /// Extraction moves found by IsExtractionOK; each step moves along one axis only, with X
        /// steps carrying push-in distance and Y steps carrying lift height.
        /// </summary>
        Vector2[] mExtractRoute;
        /// <summary>
        /// Starts at 40 and is replaced when a front or backwall grip is found, never dropping
        /// below 40 there.
        /// </summary>
        float mGripRetractBeforeLift = 40f;
        bool mNoPushinAtEnd;
        /// <summary>
        /// Length of floor flange the gripper can hold, set in IsGrippingOK and compared against
        /// the fixed thresholds in GripWithTopFace.
        /// </summary>
        double mGripLengthAvailable;
        FZCode.EGrip mGripType;
        bool mWeakGrip;
        /// <summary>
        /// X is the grip depth compared against the gripper stroke, Y is the grip height;
        /// BakeSection copies them into the Y and Z of the baked grip position.
        /// </summary>
        Point2 mGripPt;


        /// <summary>
        /// Besides storing its inputs, the constructor derives CardinalDir and Heading, links every
        /// op back to this section and to its predecessor op, and gives each op an XShift that
        /// centres the section's combined fold span on X = 0.
        /// </summary>
        public FTSection(FTooler tooler, E3Plane pbase, Vector2 dir, double zeroAngle, FTOp[] ops, bool flipped, FTSection prevSection, FTSolution soln = null) {
            Grip = pbase; Dir = dir; ZeroAngle = zeroAngle; Ops = ops; mTech = tooler.Tech; mTooler = tooler;
            IsFlipped = flipped; Prev = prevSection; mOwner = soln;
            // Cosine tolerance for snapping to an axis: a direction within about 0.8 degrees of an
            // axis counts as cardinal.
            var thresh = 0.9999;
            // Only the local copy is rotated; the Dir field keeps the unrotated direction.
            dir = dir.Rotated(-ZeroAngle).Normalized();
            if (dir.X > thresh) CardinalDir = 0; else if (dir.X < -thresh) CardinalDir = 2;
            else if (dir.Y > thresh) CardinalDir = 1; else if (dir.Y < -thresh) CardinalDir = 3;
            else CardinalDir = -1;
            // Heading is mapped into [0, 2π): for a direction (0, -1), Atan2 gives -π/2 and the
            // correction makes it 3π/2; values down to -1E-6 are left as they are to avoid
            // wrapping near-zero headings to 2π.
            Heading = Math.Atan2(dir.Y, dir.X);
            if (Heading < -1E-6)
                Heading += Geo.TwoPI;
            var pos = pbase.CenterPoint;
            var span = DRange.Empty;
            // Each op gets this section as owner and the previous op as Prev, and its XShift
            // starts as the negated X of the grip plane centre in that op's start-pose machine
            // frame, while the fold spans are accumulated.
            for (int i = 0; i < ops.Length; i++) {
                var op = ops[i];
                op.Owner = this;
                op.Prev = ops.AtOrDefault(i - 1);
                op.XShift = -(pos * op.Pose0[pbase].XfmToMC).X;
                span += op.FoldSpan;
            }
            // Second pass, after the whole span is known: for a combined span of -100..300 the mid
            // is 100, so every XShift drops by 100 and the span becomes -200..200.
            ops.ForEach(a => a.XShift -= span.Mid);
        }
        /// <summary>
        /// First flex of the last non-skipped op.
        /// </summary>
        public E3Flex FinalFlex => LastOp.Flexes[0];
        public DRange FoldSpan {
            get {
                // Union of the fold spans of the non-skipped ops only, so skipping an op can
                // shrink it.
                return new DRange(ValidOps.Select(a => a.FoldSpan));
            }
        }
        public DRange FlexSpan => new DRange(ValidOps.Select(a => a.FlexSpan));
        /// <summary>
        /// Bit 1 is set when the waist's low edge sits 3 to 55 inside the fold span's low edge
        /// while the sidewall reaches within 7 of it; bit 2 is the same test on the high side.
        /// Example: span -200..200, waist.Min -180 and sidewall.Min -198 give bit 1.
        /// </summary>
        public int HornCode {
            get {
                var res = 0;
                var span = FoldSpan;
                var waist = Waist;
                var sidewall = Sidewall;
                if (waist.Min.Between(span.Min + 3, span.Min + 55) && sidewall.Min < span.Min + 7) res |= 1;
                if (waist.Max.Between(span.Max - 55, span.Max - 3) && sidewall.Max > span.Max - 7) res |= 2;
                return res;
            }
        }
        public int[] JawComposition {
            get => mJawComposition;
            // The value is pushed only to ops that are not skipped at the time of assignment.
            set {
                mJawComposition = value;
                ValidOps.ForEach(a => a.JawComposition = value);
            }
        }
        /// <summary>
        /// Sums the chosen composition into a signed range, e.g. {-100, 50, 50} gives -100..100,
        /// then shifts it by TableShift or, for a centred-jaw machine not using ENW, by
        /// UpperJawShift, minus 82.5 in both cases.
        /// </summary>
        public DRange JawSpan {
            get {
                double minX = 0, maxX = 0;
                var seq = UseENW ? mTech.ENWComposition : JawComposition;
                foreach (int value in seq) {
                    if (value < 0)
                        minX += value;
                    else
                        maxX += value;
                }
                // With ENW the table shift is used regardless of the machine's CenteredJaw
                // setting.
                if (UseENW) {
                    var span = new DRange(minX, maxX);
                    return span.Translated(mTech.TableShift - 82.5);
                }
                var span2 = new DRange(minX, maxX);
                if (mTech.FMachine.CenteredJaw)
                    return span2.Translated(mTech.UpperJawShift - 82.5);
                else
                    return span2.Translated(mTech.TableShift - 82.5);
            }
        }
        /// <summary>
        /// Null when every op is skipped; several members below check for that before use.
        /// </summary>
        public FTOp LastOp => Ops.LastOrDefault(a => !a.IsSkipped);
        public bool MagnetGrip => mMagnetGrip;
        /// <summary>
        /// Compares the last op's flex bound with each earlier op's flex bound, all in the last
        /// op's end transform. The section counts as narrowing when the last bound has one edge
        /// more than 5 inside an earlier bound while its other edge is no more than 5 outside it.
        /// Ops.Last is used here, so skipped ops take part.
        /// </summary>
        public bool IsNarrowing {
            get {
                if (mIsNarrowing == null) {
                    mIsNarrowing = false;
                    var lastOp = Ops.Last();
                    var movingSpan = lastOp.GetFlexBound(lastOp.XfmAt1);
                    for (int i = 0; i < (Ops.Length - 1); i++) {
                        var span1 = Ops[i].GetFlexBound(lastOp.XfmAt1);
                        if (movingSpan.XMin > span1.XMin + 5 && movingSpan.XMax < span1.XMax + 5) {
                            mIsNarrowing = true;
                            break;
                        }
                        if (movingSpan.XMax < span1.XMax - 5 && movingSpan.XMin > span1.XMin - 5) {
                            mIsNarrowing = true;
                            break;
                        }
                    }
                }
                return mIsNarrowing.Value;
            }
        }
        /// <summary>
        /// True if any op, skipped or not, is a tight squeeze.
        /// </summary>
        public bool IsSideTightSqueeze => Ops.Any(a => a.IsTightSqueeze);
        /// <summary>
        /// True as soon as a single op is skipped, not only when all are.
        /// </summary>
        public bool IsSkipped => Ops.Any(a => a.IsSkipped);
        /// <summary>
        /// Union, at the last valid op's end pose, of the bounds of every non-flex entity that any
        /// valid op moves; a unit box is stored when no op is valid.
        /// </summary>
        public Bound3 MovingBoundAt1 {
            get {
                if (mMovingBoundAt1.IsEmpty) { 
                    var lop = LastOp;
                    if (lop == null) {
                        mMovingBoundAt1 = new Bound3(0, 0, 0, 1, 1, 1);
                    } else {
                        var mat1 = lop.Pose1;
                        var list = ValidOps.ToList();
                        for (int i0 = 0; i0 < mTech.Ents.Length; i0++) {
                            var ent = mTech.Ents[i0];
                            if (ent is not E3Flex) {
                                // IsMoving is queried by entity index, matching the index into
                                // Ents and into Pose1.Entries.
                                var isCE = list.Any(a => a.IsMoving(i0));
                                if (isCE)
                                    mMovingBoundAt1.Union(mat1.Entries[i0].Bound);
                            }
                        }
                    }
                }
                return mMovingBoundAt1;
            }
            // The assigned value is ignored; assigning only clears the cache so the next read
            // recomputes it.
            set => mMovingBoundAt1 = Bound3.Empty;
        }
        public bool NeedsENWForGrip => mNeedsENWForGrip;
        /// <summary>
        /// True unless some earlier section in the Prev chain faces the opposite cardinal
        /// direction.
        /// </summary>
        public bool NoBackwall {
            get {
                for (FTSection ft = Prev; ft != null; ft = ft.Prev) {
                    if (ft.Opposing(this))
                        return false;
                }
                return true;
            }
        }
        /// <summary>
        /// False as soon as any flex of any earlier section is classified with code 4 by this
        /// section's last op.
        /// </summary>
        public bool StartingFlat {
            get {
                var lop = LastOp;
                for (FTSection sec = Prev; sec != null; sec = sec.Prev) {
                    var flexes = sec.Ops.SelectMany(a => a.Flexes);
                    var anyHigher = flexes.Any(a => lop.ClassifyEnt(a, false) == 4);
                    if (anyHigher)
                        return false;
                }
                return true;
            }
        }
        /// <summary>
        /// May be assigned only once: a second assignment calls Except.Unexpected before storing
        /// the value.
        /// </summary>
        public FTSolution Owner { 
            get=>mOwner; 
            set {
                if (mOwner != null)
                    Except.Unexpected();
                mOwner = value;
            }
        }
        /// <summary>
        /// In the flat pose, the point is the tail frame origin of the final flex when the grip
        /// plane lies on that flex's windward side, and otherwise the flex socket origin in its
        /// leeward entity's frame, dropped to 2D.
        /// </summary>
        public Point2 RootPtInFlat {
            get {
                var fp = mTech.FlatPose;
                var flex = FinalFlex;
                if (flex.WindwardDescendants.Contains(Grip)) {
                    return (Point2)(flex.GetTailCS(0) .Org * fp[flex].XfmToMC);
                }
                return (Point2)(flex.Socket.Org * fp[flex.Leeward].XfmToMC);
            }
        }
        /// <summary>
        /// Scans entity bounds at the first valid op's start pose and the last valid op's end pose,
        /// pulling mSidewall and mWaist in from ±4999 towards X = 0. Entities whose bottom lies
        /// above zMin narrow the waist and lower ones narrow the sidewall. If nothing qualifies,
        /// both stay at ±4999.
        /// </summary>
        public DRange Sidewall {
            get {
                const double zMin = 12;
                if (mSidewall.IsEmpty) {
                    // Both ranges start wide open; an early return when there is no valid op
                    // leaves this wide range cached.
                    mSidewall = mWaist = new DRange(-4999, 4999);
                    for (int i = 0; i < 2; i++) {
                        FTOp valOp;
                        PoseSheet ps;
                        if (i == 0) {
                            valOp = ValidOps.FirstOrDefault();
                            if (valOp == null)
                                return mSidewall;
                            ps = valOp.Pose0;
                        } else {
                            valOp = ValidOps.LastOrDefault();
                            if (valOp == null)
                                return mSidewall;
                            ps = valOp.Pose1;
                        }
                        // An entity must reach below Y = -150 to count, or below -50 when any op
                        // uses ENW.
                        var fMin = -150d;
                        if (Ops.Any(a => a.UseENW))
                            fMin = -50d;
                        foreach (var ve in ps.Entries) {
                            var ve1 = ve.Ent;
                            var n = Vector3.ZAxis;
                            // Flexes are considered only when their FlexLie is 1; n stays the Z
                            // axis for entities that are not planes.
                            if (ve1 is not E3Flex || ve.FlexLie.EQ(1)) {
                                if (ve1 is E3Plane p1)
                                    n = (p1.ThickVector * ve.XfmToMC).Normalized();
                                // Moving entities are ignored, except planes whose thickness
                                // direction has an X component and whose X span stays clear of the
                                // fold span after InflatedL(-1).
                                if (valOp.IsMoving(ve1)) {
                                    if (ve1 is not E3Plane || n.X.IsZero(0.001))
                                        continue;
                                    var foldSpan = FoldSpan.InflatedL(-1);
                                    if (foldSpan.Overlaps(ve.Bound.XSpan))
                                        continue;
                                }
                                var bound = ve.Bound;
                                // Skips entities no higher than the sheet thickness plus 0.1,
                                // lying wholly behind fMin in Y, starting in front of Y = -5, or
                                // straddling X = 0.
                                if (bound.ZMax < mTech.Thickness + 0.1 || bound.YMax < fMin || bound.YMin > -5 || (bound.XMin < 0f && bound.XMax > 0f))
                                    continue;
                                // Axis-aligned planes and non-planes are handled by their X span
                                // directly; only slanted planes fall through to the intersection
                                // branch.
                                if (n.Z.IsZero(0.01) || System.Math.Abs(n.Z).EQ(1, 0.01) || n.X.IsZero(0.01)) {
                                    //wall or floor
                                    if (bound.ZMin > zMin)
                                        UpdateWaist(bound.XSpan);
                                    else
                                        UpdateSidewall(bound.XSpan);
                                } else if (ve.Ent is E3Plane sp) {
                                    {
                                        // For a slanted plane, the mid-plane is cut with
                                        // X-parallel lines at the bound's Y extremes, at the
                                        // bottom Z to give span1 and at the top Z to give span2,
                                        // each widened by half the plate thickness.
                                        var plane = sp.GetMidPlaneDef(ve.XfmToMC);
                                        var pMin = plane.Intersect(Geo.P3(0, bound.YMin, bound.ZMin), Geo.P3(100, bound.YMin, bound.ZMin));
                                        var pMax = plane.Intersect(Geo.P3(0, bound.YMax, bound.ZMin), Geo.P3(100, bound.YMax, bound.ZMin));
                                        var span = new DRange(pMin.X, pMax.X);

                                        var span1 = span.InflatedL(sp.Thickness / 2);

                                        var pMax1 = plane.Intersect(Geo.P3(0, bound.YMin, bound.ZMax), Geo.P3(100, bound.YMin, bound.ZMax));
                                        var pMax2 = plane.Intersect(Geo.P3(0, bound.YMax, bound.ZMax), Geo.P3(100, bound.YMax, bound.ZMax));
                                        span = new DRange(pMax1.X, pMax2.X);

                                        var span2 = span.InflatedL(sp.Thickness / 2);

                                        // Bottom and top mids within 5 of each other: the plane is
                                        // treated as vertical.
                                        if (span2.Mid.EQ(span1.Mid, 5)) {
                                            //mostly vertical - can rely on the XSpan
                                            if (bound.ZMin > zMin)
                                                UpdateWaist(bound.XSpan);
                                            else
                                                UpdateSidewall(bound.XSpan);
                                            continue;
                                        }
                                        // A slanted plane whose bottom lies below zMin narrows the
                                        // sidewall with its bottom span.
                                        if (bound.ZMin < zMin)
                                            UpdateSidewall(span1);
                                        // On the +X side a top span leaning towards X = 0 by more
                                        // than 1 narrows the waist; the -X side is the mirror
                                        // test.
                                        if (bound.XMax > 0) {
                                            if (span2.Mid < span1.Mid - 1)
                                                UpdateWaist(span2);
                                        } else {
                                            if (span2.Mid > span1.Mid + 1)
                                                UpdateWaist(span2);
                                        }
                                    }
                                    continue;
                                }
                            }
                        }
                    }
                    // A wholly negative span raises the low limit to the span's high end, any
                    // other span lowers the high limit to the span's low end. Example from ±4999:
                    // span -120..-80 gives Min -80, then span 90..130 gives Max 90.
                    void UpdateWaist(DRange span) {
                        if (span.Max < 0)
                            mWaist.Min = Math.Max(mWaist.Min, span.Max);
                        else
                            mWaist.Max = Math.Min(mWaist.Max, span.Min);
                    }

                    // Same one-sided rule as UpdateWaist, applied to mSidewall.
                    void UpdateSidewall(DRange span) {
                        if (span.Max < 0)
                            mSidewall.Min = Math.Max(mSidewall.Min, span.Max);
                        else
                            mSidewall.Max = Math.Min(mSidewall.Max, span.Min);
                    }
                }
                return mSidewall;
            }
        }
        public bool SkippedSomeOps => mSkippedSomeOps;
        /// <summary>
        /// Builds, once, the cross-sections at the end of the final op for every entity parallel to
        /// its first flex, in the plane normal to the flex socket's X axis, with points mapped to
        /// (Y, Z) in the machine frame.
        /// </summary>
        public FoldCSSet SliceAt1 {
            get {
                if (mSliceAt1 == null) {
                    var op = Ops.Final();
                    var m = op.XfmAt1;
                    var normal = op.Flexes[0].Socket.VecX;
                    var slices = new List<Pline>();
                    var codes = new List<int>();
                    foreach (var ent in op.Flexes[0].ParallelEnts) {
                        var data = mTooler.EntData[ent];
                        // Entities without a cross-section fall back to the floor-plane slice and
                        // get code 8; the others get their ClassifyEnt code.
                        var profile = data.GetCrossSection(normal, 1);
                        if (profile == null) {
                            var slice = op.GetFloorPlaneSlice(ent, op.Pose1);
                            if (slice != null) {
                                slices.Add(slice);
                                codes.Add(8);
                            }
                        } else {
                            var pline = new Pline();
                            foreach (var pt0 in profile) {
                                var pt = pt0 * m;
                                pline.Add(Geo.P2(pt.Y, pt.Z));
                            }
                            // Closed and oriented counter-clockwise so that every slice in the set
                            // has the same winding.
                            slices.Add(pline.CloseCCW());
                            codes.Add(op.ClassifyEnt(ent, false));
                        }
                    }
                    mSliceAt1 = new FoldCSSet(slices, codes);
                }
                return mSliceAt1;
            }
        }
        /// <summary>
        /// True when any flex of the last valid op has the model's baseplane as its leeward entity;
        /// false when no op is valid.
        /// </summary>
        public bool TouchingBasePlane {
            get {
                var baseplane = mTech.Model.Baseplane;
                var last = LastOp;
                if (last == null)
                    return false;
                return last.Flexes.Any(a => a.Leeward == mTech.Model.Baseplane);
            }
        }
        /// <summary>
        /// Propagates to the non-skipped ops and clears both horn flags on each of them.
        /// </summary>
        public bool UseENW {
            get => mUseENW;
            set {
                mUseENW = value;
                foreach (var op in ValidOps) {
                    op.UseENW = value;
                    op.UseLeftHorn = op.UseRightHorn = false;
                }
            }
        }
        public IEnumerable<FTOp> ValidOps => Ops.Where(a => !a.IsSkipped);
        /// <summary>
        /// Reading Sidewall fills mWaist as a side effect, so this always returns the waist from
        /// the same scan.
        /// </summary>
        public DRange Waist {
            get {
                _ = Sidewall;
                return mWaist;
            }
        }
        public double Width => FoldSpan.Length;
        /// <summary>
        /// Collects this section's penalties in a fixed order and decides which ops are skipped. It
        /// needs Owner to be set, because it looks up the section's index there.
        /// </summary>
        public void AddPenalty(FTPenalty penalty) {
            NENW = 0;
            var ind = mOwner.Sections.IndexOf(this);
            // Section-level penalties use a negative index so they differ from op indices: section
            // 0 maps to -1, section 1 to -2.
            var wsIndex = -(ind + 1);
            if (ErrPartPartCrash) {
                penalty.Add(FTPenalty.EIssue.PartPart, wsIndex);
            }
            // Computed before the op loop; a bottom grip found later in IsGrippingOK can still set
            // this flag to true.
            mNeedsENWForGrip = CheckENWForGrip();
            // An op that reports failure marks the section as having skipped ops. A sequence
            // request then replaces that verdict and manual sequencing forces the op to stay, so
            // only the final verdict skips it.
            for (int i = 0; i < Ops.Length; i++) {
                var b = Ops[i].AddPenalty(penalty);
                if (!b)
                    mSkippedSomeOps = true;
                if (mTooler.SeqReq != null)
                    b = !mTooler.SeqReq.IsSkipped(Ops[i].Flexes, out var reason);
                if (mOwner.ManualSeq)
                    b = true;
                if (!b)
                    Ops[i].IsSkipped = true;
            }
            // Runs after the skip decisions so that the grip check sees the final last op; one
            // penalty is added per op still valid.
            if (ErrGripping) {
                foreach (var op in Ops) {
                    if (!op.IsSkipped)
                        penalty.Add(FTPenalty.EIssue.InvalidGrip, op.Index);
                }
            }
            // mGripType was set while ErrGripping was evaluated just above.
            if (mGripType.NonStd()) {
                penalty.Add(FTPenalty.EIssue.NonStdGrip, wsIndex);
            }
            if (mWeakGrip) {
                penalty.Add(FTPenalty.EIssue.WeakGrip, wsIndex);
            }
            var fm = mTech.FMachine;
            var op1 = Ops.LastOrDefault(a => !a.IsSkipped);
            if (op1 == null)
                return;
            // The last section, and on non-rotary machines also the first, is exempt from the
            // table-crash check below.
            var isLast = ind == mOwner.Sections.Count - 1;
            if (!fm.Rotary) {
                isLast |= ind == 0;
            }
            // On non-rotary machines, when section 1 opposes section 0, section 1's backwall slice
            // decides: a backwall ending more than 50 behind the table front makes it count as
            // last, while with more than two sections a backwall and side slice reaching opposite
            // sides beyond ±5 in Y make it not last.
            if (!fm.Rotary && ind == 1 && mOwner.Sections[0].Opposing(mOwner.Sections[1])) {
                var bws = mOwner.Sections[1].LastOp.BackwallSlice;
                if (bws.Length > 0) {
                    var sls = mOwner.Sections[1].LastOp.MCSideSliceAt1;
                    var bnd1 = new Bound2(bws);
                    var bnd2 = new Bound2(sls);
                    if (bnd1.XMax < fm.TableFrontY - 50) {
                        isLast = true;
                    }
                    if (mOwner.Sections.Count > 2) {
                        if (bnd1.YMax > 5 && bnd2.YMin < -5)
                            isLast = false;
                        if (bnd1.YMin < -5 && bnd2.YMax > 5)
                            isLast = false;
                    }
                }
            }
            // A section that is not last and whose side slice dips below Y = -1 gets a table crash
            // penalty on each valid op.
            if (!isLast && new Bound2(op1.MCSideSliceAt1).YMin < -1) {
                foreach (var op in Ops) {
                    if (!op.IsSkipped)
                        penalty.Add(FTPenalty.EIssue.TableCrash, op.Index);
                }
            }
            // A grip point beyond the stroke maximum plus 201 (with 0.1 tolerance) skips the last
            // op, unless a sequence request is present. The grip caches are then reset and
            // ErrGripping is read again so that the new last op is gripped afresh.
            if (mGripPt.X > fm.Grip.YStroke.Max + 201 - 0.1 && mTooler.SeqReq == null) {
                op1.AddGripperOverrun(penalty);
                op1.IsSkipped = mSkippedSomeOps = true;
                op1.SkipReason = FoldOp.ESkipReason.CantManipulate;
                if ((op1 = LastOp) == null)
                    return;
                mErrGripping = null;
                mGripType = FZCode.EGrip.Std;
                mMagnetGrip = false;
                var x1 = ErrGripping;
            }
            // Penalised when the moving part's slice at the end pose reaches below Y = -1.
            if (new Bound2(op1.MovingSliceAt1).YMin < -1) {
                penalty.Add(FTPenalty.EIssue.ExtractLift, wsIndex);
            }
            // Evaluated last because the extraction check uses the grip type and grip point set by
            // the grip check.
            if (ErrExtraction) {
                penalty.Add(FTPenalty.EIssue.ManualOut, wsIndex);
            }
        }
        /// <summary>
        /// Returns null when no op is valid; otherwise copies the grip, extraction and horn results
        /// into a new FoldSection.
        /// </summary>
        public FoldSection BakeSection(FoldSeqRequest seqRequest) {
            // Settles one ENW tool count for the whole section before the ops are baked.
            if (NENW > 0 || UseENW)
                AgreeOnCommonENW();
            var ops = ValidOps.Select(a => a.BakeOp()).ToList();
            if (ops.Count == 0)
                return null;
            // A standard grip becomes a rotor grip on machines that report HasCTypeRotor.
            if (mTech.FMachine.HasCTypeRotor && mGripType == FZCode.EGrip.Std) {
                mGripType = FZCode.EGrip.Rotor;
            }
            // Overturn is needed when the flip state differs from the previous section's; manual
            // extraction is passed on only for non-rotary machines or when there is no sequence
            // request.
            var result = new FoldSection(mTech, ops, Grip, IsFlipped) {
                UseLeftHorn = Ops.Any(a => a.UseLeftHorn),
                UseRightHorn = Ops.Any(a => a.UseRightHorn),
                ExtractRoute = mExtractRoute,
                CardinalDir = CardinalDir,
                Heading = Heading,
                GripType = mGripType,
                NeedsMagneticGripper = mMagnetGrip,
                WarnWeakGrip = mWeakGrip,
                ErrNoGrip = ErrGripping,
                GripRetractBeforeLift = mGripRetractBeforeLift,
                IsGripperSpaceLimited = mNoPushinAtEnd,
                NeedsOverturn = Prev != null && Prev.IsFlipped != IsFlipped,
                NeedsManualExtract = ManualExtraction && (!mTech.Rotary || seqRequest == null),
                Overhanging = Ops.Any(a => a.Overhanging),
                PushInAtEnd = (float)PushInAtEnd
            };
            // The grip-plane centre is moved into the machine frame of the last op's end pose, its
            // Y and Z are replaced by the grip point, and the result is mapped back through the
            // inverse transform.
            var last = ValidOps.Last();
            var m = last.Pose1[Grip].XfmToMC;
            var pt = Grip.CenterPoint * m;
            pt.Y = mGripPt.X;
            pt.Z = mGripPt.Y;
            result.GripPosition = pt * m.GetInverse();
            // A route of a single pure push-in step stores its excess over PushInAtEnd, rounded to
            // 0.1. The two later assignments override it in order, so a hem always ends at 0.
            if (mExtractRoute != null && mExtractRoute.Length == 1 && mExtractRoute[0].Y.IsZero()) {
                result.ExtraPushInAtEnd = (float)(mExtractRoute[0].X - PushInAtEnd).Round(1);
            }
            if (mNoPushinAtEnd) {
                result.ExtraPushInAtEnd = 1;
            }
            if (last.IsHem)
                result.ExtraPushInAtEnd = 0;
            return result;
        }
        /// <summary>
        /// Clones every op with the same flip and toggles the section's flip state when flip is
        /// true.
        /// </summary>
        public FTSection Clone(bool flip, FTSection prev, FTSolution solution = null) {
            var ops = Ops.Select(a => a.Clone(flip)).ToArray();
            return new FTSection(mTooler, Grip, Dir, ZeroAngle, ops, IsFlipped ^ flip, prev, solution);
        }

        /// <summary>
        /// True when some flex of the other section has this section's flexes on both sides of it,
        /// some among its windward descendants and some not. Example: other flex with descendants
        /// {a} and this section's flexes {a, b} give 1 then 0, so true.
        /// </summary>
        public bool CannotBeDoneAfter(FTSection other, bool gripperIsBase) {
            if (this == other)
                return false;
            if (IsSkipped || other.IsSkipped)
                return false;

            var flexes = Ops.SelectMany(a => a.Flexes).ToList();
            var flexes2 = other.Ops.SelectMany(a => a.Flexes).ToList();

            foreach (var f2 in flexes2) {
                int value = -1;
                foreach (var f1 in flexes) {
                    var b = f2.WindwardDescendants.Contains(f1) ? 1 : 0;
                    if (value == -1) {
                        value = b;
                        continue;
                    }
                    if (value != b) {
                        return true;
                    }
                }
            }
            // With the gripper on the base, any of this section's flexes lying windward of any
            // flex of the other section also blocks the order.
            if (gripperIsBase) {
                //no flex can be within the windward descendants of another
                foreach (var f1 in flexes) {
                    foreach (var f2 in flexes2) {
                        if (f2.WindwardDescendants.Contains(f1))
                            return true;
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// Requires equal op counts and equal numbers of moving slices, and every slice of this
        /// section must match the shape of at least one slice of the other; matching is not
        /// one-to-one.
        /// </summary>
        public bool IsSimilarTo(FTSection other) {
            if (this.Ops.Length != other.Ops.Length)
                return false;
            var l1 = this.SliceAt1.AllMoving.ToList();
            var l2 = other.SliceAt1.AllMoving.ToList();
            if (l1.Count != l2.Count)
                return false;
            for (int i = 0; i < l1.Count; i++) {
                var test = l2.All(a => !SameShape(a, l1[i]));
                if (test)
                    return false;
            }
            return true;

            // Aligns p2 at the node closest to p1's first point and walks both polylines with
            // wrap-around, so every node pair must be within 0.1. Example: with 4 nodes and offset
            // 2, p1 node 3 is compared with p2 node 1.
            static bool SameShape(Pline p1, Pline p2) {
                if (p1.Count != p2.Count)
                    return false;
                var npf = 0.1;
                var cnt = p2.Count;
                var off = p2.GetClosestNode(p1.P1);
                for (int i = 0; i < cnt; i++) {
                    if (p1.GetNode(i).DistTo(p2.GetNode((i + off) % cnt)) > npf)
                        return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Only two cardinal sections can oppose: 0 with 2, or 1 with 3.
        /// </summary>
        public bool Opposing(FTSection other) {
            if (CardinalDir == -1 || other.CardinalDir == -1)
                return false;
            return Math.Abs(CardinalDir - other.CardinalDir) == 2;
        }

        /// <summary>
        /// For multi-op sections, splits each op's flexes into those off the baseplane, which go to
        /// a first new section, and those on it, which go to a second section chained after the
        /// first. The pair is returned only when both halves have ops and the first half's trim
        /// range sticks out more than 10 beyond the second's at either end; otherwise null.
        /// </summary>
        public FTSection[] SplitLastBendOut(FTSection prev) {
            if (Ops.Length > 1) {
                var bp = mTech.Model.Baseplane;
                var lists = 2.Generate(_ => new List<FTOp>()).ToArray();
                foreach (var op in Ops) {
                    // Each op may feed both lists, so one op can yield two new ops.
                    var inter = op.Flexes.Where(a => a.Leeward != bp).ToArray();
                    var inter2 = op.Flexes.Where(a => a.Leeward == bp).ToArray();

                    if (inter.Length > 0)
                        lists[0].Add(new FTOp(mTech, mTooler, Grip, inter, IsFlipped));
                    if (inter2.Length > 0)
                        lists[1].Add(new FTOp(mTech, mTooler, Grip, inter2, IsFlipped));
                }
                if (lists[0].Count == 0 || lists[1].Count == 0)
                    return null;
                var d = new FTSection[2];
                d[0] = new FTSection(mTooler, Grip, Dir, ZeroAngle, lists[0].ToArray(), IsFlipped, prev);
                d[1] = new FTSection(mTooler, Grip, Dir, ZeroAngle, lists[1].ToArray(), IsFlipped, d[0]);
                var xs1 = TrimRange(d[0]);
                var xs2 = TrimRange(d[1]);
                if (xs1.Min < (xs2.Min - 10) || xs1.Max > (xs2.Max + 10))
                    return d;
                return null;
            }
            return null;

            // Collects the trim ends of each flex along its socket X axis in the model pose,
            // rotates all points so the first pair lies along X, and returns their X range; at
            // least two points are needed.
            DRange TrimRange(FTSection sec) {
                var points = new List<Point2>();
                var ps = new PoseSheet(mTech.Model, PoseSheet.ETech.Model, true);
                foreach (var flex in sec.Ops.SelectMany(a => a.Flexes)) {
                    var cs = flex.Socket * ps[flex.Leeward].XfmToMC;
                    foreach (var trim in flex.Trims.Select(a => a.Bound)) {
                        var pt0 = cs.Org + cs.VecX * trim.XMin;
                        var pt1 = cs.Org + cs.VecX * trim.XMax;
                        points.Add((Point2)pt0);
                        points.Add((Point2)pt1);
                    }
                }
                var angle = points[0].AngleTo(points[1]);
                for (int i = 0; i < points.Count; i++) {
                    points[i] = points[i].Rotate(-angle);
                }
                var result = DRange.Empty;
                foreach (var pt in points)
                    result += pt.X;
                return result;
            }
        }

        /// <summary>
        /// Reading PushInAtEnd computes both values, so mFullPushInAtEnd is valid afterwards.
        /// </summary>
        public double FullPushInAtEnd {
            get {
                var f = PushInAtEnd;
                return mFullPushInAtEnd;
            }
        }
        /// <summary>
        /// Over entities classified 2, 4 or 32 at the last valid op's end pose, each entity's depth
        /// is its negated YMin, so YMin -12 gives 12. The full value is the largest depth among
        /// entities overlapping the fold span shrunk by 5; the push-in value is the largest among
        /// frame entities and code-32 entities. Both are 0 without a valid op.
        /// </summary>
        public double PushInAtEnd {
            get {
                if (mPushInAtEnd.IsNaN()) {
                    mFullPushInAtEnd = mPushInAtEnd = 0;
                    var op = LastOp;
                    if (op != null) {
                        var maximalSpan = FoldSpan.InflatedL(-5);
                        var topSpan = Bound3.Empty;
                        // topSpan gathers the entities whose top lies at the sheet thickness;
                        // entities lying wholly behind its YMin are skipped below.
                        foreach (var ent in op.Pose1.Entries.Where(a => ((double)a.Bound.ZMax).EQ(mTech.Thickness)).Select(a => a.Ent)) {
                            topSpan.Union(op.Pose1[ent].Bound);
                        }
                        foreach (var ent in mTech.Ents) {
                            var code = op.ClassifyEnt(ent, false);
                            if (code != 2 && code != 4 && code != 32)
                                continue;
                            var bound = op.Pose1[ent].Bound;
                            var iny1 = -bound.YMin;
                            if (!topSpan.IsEmpty && bound.YMin <= topSpan.YMin && bound.YMax <= topSpan.YMin)
                                continue;
                            if (((double)bound.ZMax).EQ(mTech.Thickness))
                                continue;
                            // Overlap test with 1 of tolerance on each side of the shrunk fold
                            // span.
                            if (!(bound.XMin > maximalSpan.Max + 1 || bound.XMax < maximalSpan.Min - 1))
                                mFullPushInAtEnd = Math.Max(iny1, mFullPushInAtEnd);
                            if (op.EntsForCS.Contains(ent) || code == 32)
                                mPushInAtEnd = Math.Max(iny1, mPushInAtEnd);
                        }
                    }
                }
                return mPushInAtEnd;
            }
            // The assigned value is ignored; assigning resets the cache so that both push-in
            // values are recomputed on the next read.
            set => mPushInAtEnd = double.NaN;
        }

        /// <summary>
        /// The direction letter is taken from "ENWS" by CardinalDir, or the number itself when not
        /// cardinal, followed by the op count: CardinalDir 0 with 2 ops gives "E2", -1 with 3 ops
        /// gives "-13".
        /// </summary>
        public override string ToString() {
            object s = CardinalDir;
            if (CardinalDir >= 0)
                s = "ENWS"[CardinalDir];
            return $"{s}{Ops.Length}";
        }
        public FoldTech Tech => mTech;
        public FTooler Tooler => mTooler;
        /// <summary>
        /// Bit 1 when the sidewall's low edge lies from 200 outside to 4 inside the fold span's low
        /// edge, bit 2 the mirror test; sidewall limits left at ±4999 set neither bit.
        /// </summary>
        public int WallCode {
            get {
                var res = 0;
                var span = FoldSpan;
                var sidewall = Sidewall;
                if (sidewall.Min.Between(span.Min - 200, span.Min + 4)) res |= 1;
                if (sidewall.Max.Between(span.Max - 4, span.Max + 200)) res |= 2;
                return res;
            }
        }

        /// <summary>
        /// Same one-sided narrowing rule as the local helper inside Sidewall.
        /// </summary>
        void UpdateWaist(DRange span) {
            if (span.Max < 0)
                mWaist.Min = Math.Max(mWaist.Min, span.Max);
            else
                mWaist.Max = Math.Min(mWaist.Max, span.Min);
        }

        void UpdateSidewall(DRange span) {
            if (span.Max < 0)
                mSidewall.Min = Math.Max(mSidewall.Min, span.Max);
            else
                mSidewall.Max = Math.Min(mSidewall.Max, span.Min);
        }
        /// <summary>
        /// Tries ENW tool counts from the current NENW up to the number of ENW tools and keeps the
        /// count for which most valid ops pass IsJawOK. Ties keep the smaller count, the search
        /// stops once every valid op passes, and 1 is used when none pass.
        /// </summary>
        void AgreeOnCommonENW() {
            var toolIndicies = mTech.FMachine.ENWTools;
            var bestOption = 1;
            var maxCount = 0;
            var validOps = ValidOps.ToList();
            for (int i = NENW; i <= toolIndicies.Count; i++) {
                var n = validOps.Count(a => a.IsJawOK(i, false));
                if (n > maxCount) {
                    maxCount = n;
                    bestOption = i;
                    if (maxCount == validOps.Count)
                        break;
                }
            }
            NENW = bestOption;
            // Sets the op flag on every op, skipped ones included, and does not go through the
            // UseENW property, so horn flags stay as they are.
            Ops.ForEach(a => a.UseENW = true);
        }
        /// <summary>
        /// False when opposing the previous section or without a valid op. Otherwise the room is
        /// the gripper's no-lift reach minus the floor start minus how far the moving part sticks
        /// out past X = 0. Example: reach 100, floor XMin 80, moving XMin -3 give 17, so false.
        /// </summary>
        bool CheckENWForGrip() {
            if (Prev != null && Prev.Opposing(this))
                return false;
            var lop = LastOp;
            if (lop == null)
                return false;
            var fm = mTech.FMachine;
            var floorSpan = new Bound2(lop.FloorSlice);
            var xt = Math.Max(0, -new Bound2(lop.MovingSliceAt1).XMin);
            var z0 = fm.Grip.YMaxNoLift - floorSpan.XMin - xt;
            return z0 <= 15;
        }




        /// <summary>
        /// Caches the negation of IsExtractionOK, which also sets ManualExtraction and
        /// mExtractRoute; hidden from the debugger so that inspecting it does not run the check.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        bool ErrExtraction {
            get {
                if (mErrExtraction == null) {
                    var x = !IsExtractionOK();
                    mErrExtraction = x;
                }
                return mErrExtraction.Value;
            }
        }

        /// <summary>
        /// Caches the negation of IsGrippingOK, which sets grip type, grip point, magnet and weak
        /// flags.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        bool ErrGripping {
            get {
                if (mErrGripping == null) {
                    mErrGripping = !IsGrippingOK();
                    if (mWeakGrip) {
                        if (mGripType == FZCode.EGrip.Bottom || mGripType == FZCode.EGrip.Std) //avoid feet out of the jig
                            mNoPushinAtEnd = true;
                    }
                }
                return mErrGripping.Value;
            }
        }

        /// <summary>
        /// Cached on first read, like the other error flags.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        bool ErrPartPartCrash {
            get {
                if (mErrPartPartCrash == null) {
                    var b = !IsPartPartOK();
                    mErrPartPartCrash = b;
                    return b;
                }
                return mErrPartPartCrash.Value;
            }
        }

        /// <summary>
        /// Clears the weak and no-push-in flags, then tries a top vacuum grip (above 35 normal,
        /// above 32 weak) and, if allowed, a top magnet grip on magnetic material (above 20 normal,
        /// above 15 weak). Fallback grips move the grip point 5 along X. Example: 33 available
        /// gives a weak vacuum grip.
        /// </summary>
        bool GripWithTopFace(bool useMagnet) {
            mWeakGrip = mNoPushinAtEnd = false;
            if (mTech.FMachine.Grippers.Any(a => a.IsVacuum && a.HasTop)) {
                if (mGripLengthAvailable > 35) {
                    return true;
                }
                if (mGripLengthAvailable > 32) {
                    mNoPushinAtEnd = mWeakGrip = true;
                    mGripPt = mGripPt.MoveX(5);
                    return true;
                }
            }
            if (useMagnet) {
                if (mTech.FMachine.Grippers.Any(a => a.IsMagnet && a.HasTop) && mTech.Material.Magnetic) {
                    if (mGripLengthAvailable > 20) {
                        mMagnetGrip = mNoPushinAtEnd = true;
                        mGripPt = mGripPt.MoveX(5);
                        return true;
                    }
                    if (mGripLengthAvailable > 15) {
                        mMagnetGrip = mNoPushinAtEnd = mWeakGrip = true;
                        mGripPt = mGripPt.MoveX(5);
                        return true;
                    }
                }
            }
            return false;
        }

        #region Error Inspection Func
        /// <summary>
        /// Decides whether the part can be pulled out and, if so, stores the route. The last side
        /// slice is checked against gripper depth, blade gap and ENW height, and then a route is
        /// chosen by the backwall situation. Every failure sets ManualExtraction.
        /// </summary>
        bool IsExtractionOK() {
            var fm = mTech.FMachine;
            var op = LastOp;
            if (op == null || op.IsHeelHem)
                return true;
            var mss0 = new Bound2(LastOp.MCSideSliceAt1);

            // A side slice reaching deeper than the gripper's ZMax can only be lifted out by hand.
            if (mss0.YMin < -fm.Grip.ZMax) {
                ManualExtraction = true;//must manually lift them out
                return false;
            }
            {
                // A side slice taller than the blade gap plus 1 cannot pass through the opening.
                if (mss0.YMax - mss0.YMin > fm.BladeGapZ + 1) {
                    ManualExtraction = true;//must manually lift them out
                    return false;
                }


                // Uses the full push-in, rounded to 0.1, as the baseline for every route below.
                var pushin = FullPushInAtEnd.Round(1);
                var jawYDepth = mTech.FMachine.JawYDepth;
                var thickness = mTech.Thickness;
                // NENW counts from 1, so tool NENW - 1 is used; its height limits the slice top,
                // and its footprint replaces the jaw depth.
                if (op.UseENW && NENW > 0) {
                    var e = fm.ENWTools[NENW - 1];
                    if (mss0.YMax > fm.OpenHeight - e.Height - fm.ENWPlateHeight) {
                        ManualExtraction = true;
                        return false;
                    }
                    jawYDepth = e.YFootprint;
                }
                var res = new List<Vector2>();
                // Without backwall and starting flat, a standard grip needs no route. Other grips
                // push in by the first margin of 5, 1 or 0.1 that fits: with push-in 10 and depth
                // 13, only 1 fits, giving a step of 11.
                if (NoBackwall && StartingFlat) {
                    if (mGripType != FZCode.EGrip.Std) {
                        var ydepth = -mGripPt.X - jawYDepth;
                        foreach (var ms in new double[] { 5, 1, 0.1 }) {
                            if (ydepth > (pushin + ms)) {
                                res.Add(Geo.V2(pushin + ms, 0));
                                break;
                            }
                        }
                    } else {
                        return true;//manual gripping, not my problem
                    }
                } else {
                    // The clearance behind the backwall decides which of the following routes is
                    // used.
                    var bwsmc0 = new Bound2(op.BackwallSlice);
                    var ydepth = -bwsmc0.XMax - jawYDepth;
                    if (ydepth > pushin + 5) {
                        // Adds half the spare clearance, capped at 5, or only 1 when no push-in is
                        // allowed: depth 20 with push-in 8 gives min(6, 5) = 5, so a step of 13.
                        var delta = mNoPushinAtEnd ? 1 : Math.Min((ydepth - pushin) / 2, 5).Round(1);
                        res.Add(Geo.V2(pushin + delta, 0));
                    } else if (ydepth > pushin - (PushInAtEnd > 1 ? 00 : 2)) {
                        res.Add(Geo.V2(ydepth > pushin + 1 ? pushin + 1 : pushin, 0));
                    } else if (bwsmc0.YMax < mss0.YMax - 20) {
                        var y0 = bwsmc0.YMax + 5f - thickness;
                        var y1 = mss0.YMax + 10 - thickness;
                        {
                            res.Add(Geo.V2(0, y0.Round(1)));
                            res.Add(Geo.V2(pushin + 5, 0));
                            res.Add(Geo.V2(0, (y1 - y0).Round(1)));
                        }
                    } else if (mss0.YMax < (thickness + 0.1)) {
                        var yShift = bwsmc0.YMax - mss0.YMin + 30;
                        res.Add(Geo.V2(0, yShift.Round(1)));
                        res.Add(Geo.V2(pushin + 5, 0));
                    }
                    else {
                        var slices = LastOp.MCSideSliceAt1;
                        var nplate = new[] { mTooler.GetENWToolSet(NENW)[0] };//ENW plate
                        var sl = new PlineSlider(slices, nplate, Geo.V2(-1, thickness + 1), Geo.V2(0, 1));
                        var d0 = sl.MinDist() - 5;
                        if (d0 < mTech.FMachine.OpenHeight) {
                            sl = new PlineSlider(slices, nplate, Geo.V2(-1, thickness + 1 + d0), Geo.V2(-1, 0));
                            var dm = sl.MinDist();
                            if (dm > pushin) {
                                if (dm > pushin + 5)
                                    dm = pushin + 5;
                                else if (dm > pushin + 1)
                                    dm = pushin + 1;
                                sl = new PlineSlider(slices, nplate, Geo.V2(-1 - dm, thickness + 1 + d0), Geo.V2(0, 1));
                                if (sl.MinDist() > 1000) {
                                    res.Add(Geo.V2(0, d0.Round(1)));
                                    res.Add(Geo.V2(dm.Round(1), 0));
                                    res.Add(Geo.V2(0, (mss0.YMax + 10 - d0).Round(1)));
                                }
                            }
                        }
                    }
                }
                // For non-standard grips, the deepest push step plus the grip point must stay
                // short of the jaw depth.
                if (res.Count > 0) {
                    if (mGripType != FZCode.EGrip.Std) {
                        var rMax = res.MaxOrDefault(a => a.X);
                        if (mGripPt.X + rMax > -jawYDepth) {
                            ManualExtraction = true;
                            return false;
                        }
                    }
                    mExtractRoute = res.ToArray();
                    return true;
                }
                // No route was found, so the part is marked for manual extraction.
                ManualExtraction = true;
                return false;
            }
        }
        /// <summary>
        /// Tries grips in a fixed order: top face, top face with magnet for a first section, bottom
        /// grip on a flange, then backwall rectangles in a vacuum pass and a magnet pass, with a
        /// magnetic top grip after the vacuum pass. Returns true when no op is valid.
        /// </summary>
        bool IsGrippingOK() {
            var op = LastOp;
            if (op == null)
                return true;
            var fm = mTech.FMachine;
            var grip = fm.Grip;
            var span = LastOp.Pose1[Grip].Bound;
            // Centering flags are reset each run; parts narrower than the machine minimum need
            // centering, which a split jaw rules out.
            foreach (var sec1 in Ops)
                sec1.NeedsXShiftForCentering = false;
            if (span.XMax - span.XMin < fm.MinWidthForGrip) {
                //small part -> center again
                if (Ops.Any(a => a.NeedsSplitJaw))
                    return false;
                foreach (var sec1 in Ops)
                    sec1.NeedsXShiftForCentering = true;
            }

            // Default grip point: 6 short of the gripper's no-lift reach minus the push-in, at
            // height 0.
            mGripPt = Geo.P2(grip.YMaxNoLift - PushInAtEnd - 6, 0);
            var s = new Bound2(op.FloorSlice);
            mGripLengthAvailable = grip.YMaxNoLift - s.XMin - PushInAtEnd;
            if (GripWithTopFace(false))
                return true;
            if (Prev == null && GripWithTopFace(true))
                return true;
            // Limit on grip depth: starts at the negated jaw or ENW depth and, after the first
            // section, is lowered by any still, non-flex entity standing higher than twice the
            // thickness.
            var ci = -fm.JawYDepth;
            if (NENW > 0)
                ci = -fm.ENWTools[NENW - 1].YFootprint;
            if (Prev != null) {
                var ps = LastOp.Pose1;
                for (int i = 0; i < mTech.Ents.Length; i++) {
                    var ent = mTech.Ents[i];
                    if (LastOp.IsMoving(i))
                        continue;
                    if (ent is not E3Flex) {
                        var bd = ps.Entries[i].Bound;
                        if (bd.ZMax < 2 * mTech.Thickness)
                            continue;
                        ci = Math.Min(ci, bd.YMin);
                    }
                }
            }
            // Flange length available for a bottom grip between that limit and the floor start,
            // less the push-in.
            var xspan = ci - s.XMin - PushInAtEnd;

            var grippers = mTech.FMachine.Grippers;
            if (grippers.Any(a => a.HasBottom)) {
                // Needs more than 15 on magnetic material, otherwise more than 32. A vacuum bottom
                // grip over 32 is weak below 35; otherwise a magnet grip is weak below 20. The
                // grip point sits 2 short of min(xspan, 35) from the floor start.
                var mh = mTech.Material.Magnetic ? 15 : 32;
                if (xspan > mh) {
                    if (Prev == null || !Prev.Opposing(this)) {
                        mGripType = FZCode.EGrip.Bottom;//bottom grip onto a flange
                        mNeedsENWForGrip = true;
                        if (xspan > 32 && grippers.Any(a => a.IsVacuum && a.HasBottom))
                            mWeakGrip = xspan < 35;
                        else {
                            mMagnetGrip = true;
                            mWeakGrip = xspan < 20;
                        }
                        var xlim = Math.Min(xspan, 35);
                        mGripPt = Geo.P2(s.XMin + xlim - 2, grip.Height + mTech.Thickness);
                        mNoPushinAtEnd = true;
                        return true;
                    }
                }
            }
            if (Prev != null) {
                if (grippers.Any(a => a.HasFront)) {
                    // Only backwall rectangles at least 15 wide and aligned with an axis are
                    // candidates, tried widest first.
                    var pl0 = LastOp.BackwallSlice;

                    var bnd0 = new Bound2(pl0);
                    var list = new List<StdShapeDesc>();
                    foreach (var item in pl0) {
                        var ssd = item.ShapeDesc;
                        if (ssd.Id == ShapeId.Rectangle) {
                            if (ssd.Args[0] < 15)
                                continue;
                            if (Math.Cos(ssd.Angle).IsZero(0.0001)) {
                                list.Add(ssd);
                            } else if (Math.Sin(ssd.Angle).IsZero(0.0001)) {
                                list.Add(ssd);
                            }
                        }
                    }
                    list.Sort((a, b) => b.Args[0].CompareTo(a.Args[0]));
                    var h0 = grip.Height / 2f;
                    var thick = mTech.Thickness / 2d;
                    // Gripper footprint: a rectangle from X -300 to -0.1, half the grip height
                    // above and below Y = 0, placed at each candidate point for collision tests.
                    var rct = Pline.MakeRectangle(-300, -h0, -0.1, h0);
                    // Pass 1 needs a front vacuum gripper and rectangles of at least 25; pass 2
                    // needs a front magnet gripper, magnetic material and rectangles of at least
                    // 15.
                    for (int pass = 1; pass <= 2; pass++) {

                        var minWidth = pass == 1 ? 25 : 15;


                        if (pass == 1) {
                            if (!grippers.Any(a => a.HasFront && a.IsVacuum))
                                continue;
                        }
                        if (pass == 2) {
                            if (!grippers.Any(a => a.HasFront && a.IsMagnet))
                                continue;
                        }
                        if (pass == 2 && !mTech.Material.Magnetic)
                            break;
                        {
                            foreach (var ssd in list) {
                                var ssd1 = ssd;
                                var actW = ssd1.Args[0];
                                if (ssd1.Args[0] >= minWidth) {
                                    var isF = Math.Cos(ssd1.Angle).IsZero(0.0001);
                                    // Grips on rectangles narrower than this second width, 30 or
                                    // 20, are flagged as weak.
                                    var minWidth1 = pass == 1 ? 30 : 20;
                                    if (isF) {
                                        // Tries the rectangle's centre, then points inset by half
                                        // the grip height plus 1 from its low and high ends.
                                        for (int i = -1; i <= 1; i++) {
                                            var pt1 = ssd1.Cen.MoveX(-thick);
                                            if (i == -1)
                                                pt1 = pt1.MoveY(-actW / 2 + h0 + 1);
                                            else if (i == 1)
                                                pt1 = pt1.MoveY(actW / 2 - h0 - 1);
                                            // A point just below the half height is lifted to half
                                            // height plus 0.5.
                                            if (pt1.Y < h0 + 0.5 && pt1.Y > h0 - 3)
                                                pt1 = pt1.WithY(h0 + 0.5);
                                            // The first candidate whose footprint clears the
                                            // backwall becomes a front grip.
                                            var cans = PlinesCrasher.Crashing(rct, (Vector2)pt1, pl0, Vector2.Zero);
                                            if (!cans) {
                                                mGripPt = pt1.MoveY(h0);
                                                mGripType = FZCode.EGrip.Front;
                                                mWeakGrip = actW < minWidth1;
                                                mMagnetGrip = pass == 2;
                                                // Retract distance is the grip X minus the
                                                // backwall's X start plus 10, rounded, with a floor
                                                // of 40: grip X 20 and backwall XMin -50 give 80.
                                                mGripRetractBeforeLift = (float)Math.Max((mGripPt.X - bnd0.XMin + 10).Round(0), 40d);
                                                return true;
                                            }
                                        }
                                    } else {
                                        // A horizontal rectangle is gripped at its far end from
                                        // above; the footprint must clear the backwall and, when
                                        // ENW tools are used, the ENW tool set.
                                        var pt0 = ssd1.Cen.Move(actW / 2.0, thick + h0);
                                        var cans = PlinesCrasher.Crashing(rct, (Vector2)pt0, pl0, Vector2.Zero);
                                        if (!cans) {
                                            var cans2 = NENW != 0 && PlinesCrasher.Crashing(rct, (Vector2)pt0, mTooler.GetENWToolSet(NENW), Vector2.Zero);
                                            if (!cans2) {
                                                mGripPt = pt0.MoveY(h0);
                                                mGripType = FZCode.EGrip.Bottom;
                                                mWeakGrip = actW < minWidth1;
                                                mMagnetGrip = pass == 2;
                                                mGripRetractBeforeLift = (float)Math.Max((mGripPt.X - bnd0.XMin + 10).Round(0), 40d);
                                                return true;
                                            }
                                        }
                                    }
                                }
                            }
                            // After the vacuum pass fails on all rectangles, a magnetic top-face
                            // grip is tried before the magnet pass.
                            if (pass == 1) {
                                if (GripWithTopFace(true))
                                    return true;
                            }
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Passes for a first section and for the second section of a bend-back pair. Otherwise the
        /// last op's motion is sampled at fractions from 0.9 down to about 0.1 in steps of 0.1, and
        /// each moving plane's collider is tested against every plane that is neither moving nor
        /// used for the frame.
        /// </summary>
        bool IsPartPartOK() {
            if (Prev == null)
                return true;
            if (Prev.Opposing(this) && Prev.Prev == null) //bend back part sequence
                return true;

            var op = LastOp;
            if (op == null)
                return true;
            var movingPlanes = op.MovingEnts.OfType<E3Plane>().ToList();

            var csEnts = op.EntsForCS.Concat(movingPlanes).ToList();
            var otherPlanes = mTech.Ents.OfType<E3Plane>().Except(csEnts).ToList();

            for (double p = 0.9; p >= 0.09; p -= 0.1) {
                var ps = op.MakePoseSheet(p);
                foreach (var plane in movingPlanes) {
                    var col = ps[plane].GetCollider(Matrix3.Identity);
                    foreach (var ent in otherPlanes) {
                        var col0 = ps[ent].GetCollider(Matrix3.Identity);
                        if (Collider.Crash(col, col0, false))
                            return false;
                    }
                }
            }
            return true;
        }
        #endregion
    }
}
