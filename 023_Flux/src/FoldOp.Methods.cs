/*
 * Holds the FoldOp methods that edit jaw composition and ZBW blade choice, split a multi-flex op
 * into single-flex ops, and derive geometry: the process frame, flange height and merged X spans.
 * They work mostly through the shared tech object (mTech), which holds the ops, ZBW mounts,
 * carriers and machine blades. Changes are reported through Dirty flags, and cached pose sheets
 * and JMs are cleared so they are rebuilt later. Ungroup needs this op to sit in Section.Ops.
 * ComputeFlangeHeight needs an earlier op in the section that is not a side branch.
 */
#nullable disable

using System.Collections.Generic;
using System.Linq;

namespace Flux;

public sealed partial class FoldOp : FSimStage, ISheafSite {
    #region Methods

    /// <summary>
    /// If the old array or the current field is null, the new array is taken as is. Otherwise
    /// entries are split into three parts: below 0, 0..159, and above 159. When the old and new
    /// outer parts match, the current outer parts are kept and only the middle comes from the new
    /// array. Example: old {-2,5,170}, new {-2,7,8,170}, current {-3,5,180} gives {-3,7,8,180}.
    /// </summary>
    public void ChangeJawComposition(int[] oJaw, int[] nJaw) {
        if (oJaw == null || mJawComposition == null) {
            JawComposition = nJaw;
            return;
        }
        var oneg = oJaw.Where(a => a < 0).ToList();
        var noneg = nJaw.Where(a => a < 0).ToList();
        var opos = oJaw.Where(a => a > 159).ToList();
        var npos = nJaw.Where(a => a > 159).ToList();
        if (oneg.EQ(noneg) && opos.EQ(npos)) {
            // Entries equal to 0 or 159 belong to the middle part.
            var nmiddle = nJaw.Where(a => a >= 0 && a <= 159).ToList();
            var rneg = mJawComposition.Where(a => a < 0).ToList();
            var rpos = mJawComposition.Where(a => a > 159).ToList();
            JawComposition = rneg.Concat(nmiddle).Concat(rpos).ToArray();
        } else {
            JawComposition = nJaw;
        }
    }

    /// <summary>
    /// Returns false and leaves ZBWBladeSide alone on any early exit. Otherwise it picks a side
    /// index: 2 for joined blades, 1 when BladeLimitFlags is 2, else 0. forceSide overrides that
    /// choice. Carrier installation then decides the final value.
    /// </summary>
    public bool TryUseZBWBlade(int forceSide = -1) {
        // Can't change ZBW.
        if (UsesZBWTool)
            return false;

        // No ZBW blades defined.
        if (mTech.FMachine.ZBWBlades.Length == 0)
            return false;

        if (TooLongForZBW)
            return false;

        mTech.PurgeUnusedZBW();

        // Need joined-up ZBW blades (two ZBWMounts on a side)?  Then we need to compensate for the
        // opposite tool.
        int i = NeedsJoinedBlades ? 2 :
                BladeLimitFlags == 2 ? 1 :
                0;

        // Force a side.
        if (forceSide != -1)
            i = forceSide;

        // Consider which sides are installed.
        var zb = mTech.ZBWCarriers;
        // Down folds use carriers 2 and 3, other folds use carriers 0 and 1. The pair is read as a
        // side-0 carrier and a side-1 carrier.
        int o = IsDownFold ? 2 : 0;
        // Joined blades need both carriers of the pair, and a forced side of 2 is held to the same
        // test.
        if (i == 2 && (!zb[o].Installed || !zb[o + 1].Installed))
            return false;
        if (!zb[+o].Installed && !zb[+o+1].Installed)
            return false;
        // With exactly one carrier installed, the side becomes that carrier's index, even over a
        // forced side. Example: an up fold with only zb[1] installed and i = 0 ends with side 1.
        if (zb[+o].Installed != zb[+o+1].Installed)
            i = zb[+o].Installed
                ? 0
                : 1;
        ZBWBladeSide = i;

        return true;
    }

    /// <summary>
    /// Ungroup a multi-flex op back into constituent single-flex ops.
    /// </summary>
    /// <param name="groups">"Groups" must have the same number of elements, in the same order,
    /// as this op's "Flexes" member.</param>
    public List<FoldOp> Ungroup(List<List<E3Flex>> groups) {
        // Bounds come from the one-pose sheet before this op is replaced. Each group is looked up
        // by its first flex, so that flex must be in Flexes or the dictionary indexer throws.
        var sheet = OnePoseSheet;
        var bounds = new Dictionary<E3Flex, Bound3>();
        foreach (var flex in Flexes)
            bounds[flex] = sheet[flex].Bound;

        // Create the new ops.
        bool first = true;
        var baseplane = mTech.Model.Baseplane;
        var ops2 = new List<FoldOp>();
        // Machine X of the baseplane center under this op's zero pose. It is the target the new
        // ops are realigned to below.
        var centerX = (baseplane.CenterPoint * ZeroPoseSheet[baseplane].XfmToMC).X;
        var zbwconfig = mTech.Settings.ZBWConfig;
        // Split ZBW means both the left and right carriers are installed on the fold's side: top
        // for down folds, bottom otherwise.
        var hasSplitZBW = IsDownFold
            ? zbwconfig.ZbwTLInstalled && zbwconfig.ZbwTRInstalled
            : zbwconfig.ZbwBLInstalled && zbwconfig.ZbwBRInstalled;
        foreach (var group in groups.ToList()) {
            var op2 = new FoldOp(mTech, group);
            var bound = bounds[group[0]];
            var pt = op2.MappingPt;
            // Each new op's mapping point is moved in X to the middle of its first flex's bound,
            // keeping Y and Z.
            op2.MappingPt = Geo.P3(bound.XSpan.Mid, pt.Y, pt.Z);
            op2.UsesENWTool = UsesENWTool;
            // Only the first new op inherits the regrip and disengage flags.
            if (first) {
                op2.UsesENWForRegrip = UsesENWForRegrip;
                op2.ErrBGDisengaged = ErrBGDisengaged;
                first = false;
            }
            op2.IsRadiusBend = IsRadiusBend;
            op2.IsSmallZBend2 = IsSmallZBend2;
            // Sides are split only for exactly two groups, with both ZBW offsets set and a split
            // carrier pair installed.
            if (groups.Count == 2 && !FloatExtensions.IsNaN(ZBWLeft) && !FloatExtensions.IsNaN(ZBWRight) && hasSplitZBW) { // Split ZBW can handle either order.
                // Split ZBW: Assign specific sides.
                var fla1 = groups[0][0];
                var fla2 = groups[1][0];
                var pt1 = fla1.Socket.Org * sheet[fla1].XfmToMC;
                var pt2 = fla2.Socket.Org * sheet[fla2].XfmToMC;
                // This reads as (group is groups[0]) == (pt1.X < pt2.X). The group whose first
                // socket origin has the smaller machine X gets side 0 and ZBWLeft, and ties go to
                // groups[1]. The other group gets side 1 and ZBWRight.
                var first2 = group == groups[0] == pt1.X < pt2.X;
                if (first2) {
                    op2.ZBWBladeSide = 0;
                    op2.ZBWLeft = ZBWLeft;
                } else {
                    op2.ZBWBladeSide = 1;
                    op2.ZBWRight = ZBWRight;
                }
            } else {
                // Single ZBW.
                op2.ZBWLeft = ZBWLeft;
                op2.ZBWRight = ZBWRight;
                op2.ZBWBladeSide = ZBWBladeSide;
            }
            op2.ZBWInsertClearance = ZBWInsertClearance;
            op2.ZBWExtractClearance = ZBWExtractClearance;
            op2.AirGap = AirGap;
            op2.BladeAvoidance = BladeAvoidance;
            op2.BladeLiftAfterBend = BladeLiftAfterBend;
            op2.BladeLimitFlags = BladeLimitFlags;
            op2.ENWPrebendAngle = ENWPrebendAngle;
            op2.HeelHemPath = HeelHemPath;
            op2.IsDownFold = IsDownFold;
            op2.NeedsSplitJaw = NeedsSplitJaw;
            op2.PressureMultiplier = PressureMultiplier;
            op2.DYBeforeENWInsert = DYBeforeENWInsert;
            op2.UsesENWForPreBend = UsesENWForPreBend;
            op2.UseTwoStrokesForAirGap = UseTwoStrokesForAirGap;
            op2.ZBWAvoidDisengage = ZBWAvoidDisengage;
            op2.ZBWAvoidEngage = ZBWAvoidEngage;
            op2.IsProcessCSFlipped = IsProcessCSFlipped;
            op2.JawComposition = JawComposition;
            ops2.Add(op2);
        }

        // Replace us with the new ops.
        var ops = Section.Ops.ToList();
        var i = ops.IndexOf(this);
        ops.RemoveAt(i);
        ops.InsertRange(i, ops2);
        Section.Ops = ops;
        // Before solving, we need to ensure MappingPts are reasonable,
        // like with the unfolder engine.
        foreach (var op2 in ops2) {
            // This runs after the new ops are in the section, so their zero pose sheets reflect
            // the new sequence. Example: centerX 100 and centerX2 80 shift the mapping point by
            // +20 in X.
            var centerX2 = (baseplane.CenterPoint * op2.ZeroPoseSheet[baseplane].XfmToMC).X;
            op2.MappingPt = op2.MappingPt.Move(centerX - centerX2, 0d,0d);
        }

        return ops2;
    }

    public void ZBWBladeChanged() {
        Dirty(EFDirty.ZBW);
        // Both clearances become NaN, which marks them as unset.
        mZBWInsertClearance = mZBWExtractClearance = float.NaN;
    }

    /// <summary>
    /// Drops the cached frame colliders and clears any ZBW offset that has no mount of the matching
    /// kind. Left uses kind 0 and right uses kind 1 for up folds, or 2 and 3 for down folds.
    /// </summary>
    public void ZBWCarrierDirty() {
        _zbwFrameColliders = null;
        if (!FloatExtensions.IsNaN(mZBWLeft)) {
            var eKind = (ZBWMount.EKind)(IsDownFold ? 2 : 0);
            if (!mTech.ZBWMounts.Any(a => a.Kind == eKind))
                ZBWLeft = float.NaN;
        }
        if (!FloatExtensions.IsNaN(mZBWRight)) {
            var eKind = (ZBWMount.EKind)(IsDownFold ? 3 : 1);
            if (!mTech.ZBWMounts.Any(a => a.Kind == eKind))
                ZBWRight = float.NaN;
        }
        Dirty(EFDirty.ZBW);
    }

    /// <summary>
    /// A skipped op copies the last valid op's frame. A post-bend then overwrites it with the
    /// previous op's frame. Otherwise the frame comes from the first flex: the tail CS at this lie
    /// when the base moves, else the socket.
    /// </summary>
    public void ApplyProcessCSAndMapping(PoseSheet sheet, double lie) {
        // A skipped op takes the frame of the last valid op unless it is also a post-bend.
        if (IsSkipped) {
            var valid = mTech.LastValidOp;
            sheet.ProcessCS = valid.OnePoseSheet.ProcessCS;
            sheet.MappingPt = valid.OnePoseSheet.MappingPt;
            if (!IsPostBend)
                return;
        }
        if (IsPostBend) {
            sheet.ProcessCS = PrevOp.OnePoseSheet.ProcessCS;
            sheet.MappingPt = PrevOp.OnePoseSheet.MappingPt;
            return;
        }

        var flex = Flexes[0];
        CoordSystem cs;
        if (IsBaseMoving) {
            cs = flex.GetTailCS(lie) * sheet[flex].Xfm;
            // Flip the CS so the outside normally faces up.
            cs.VecX = -cs.VecX;
            cs.VecY = -cs.VecY;
        } else {
            cs = flex.Socket * sheet[flex].Xfm;
        }
        // When the base moves and the flip flag is set, X is negated twice, so only Y stays
        // reversed.
        if (IsProcessCSFlipped)
            cs.VecX = -cs.VecX;
        sheet.ProcessCS = cs;
        sheet.MappingPt = MappingPt;
    }

    // Used for flanges, hems, tubing -- anything where bend line is (usually) at root curve
    double ComputeFlangeHeight() {
        // At section start, three sources are tried in order. Rotary machines with an earlier
        // section of equal centering theta use the first flex's FlangeHeights[1] above .01. Radius
        // bends with no windward entities use the tangent formula. Otherwise the height is
        // measured from the gauge reference.
        var flex = Flexes[0];

        if (IsSectionStart) { // Height of op when flange is first formed
            // Rotary bends don't use Y-offset from groove, but use flange heights from first period
            if (mTech.Rotary) {
                var sec1 = mTech.Sections.Before(mSection).FirstOrDefault(a => BA.AngleEQ(a.Centering.Theta, mSection.Centering.Theta));
                if (sec1 != null) {
                    foreach (var flex1 in Flexes) {
                        double h = flex1.FlangeHeights[1];
                        if (h > .01)
                            return h;
                    }
                }
            }

            if (IsRadiusBend && Flexes.All(a => !a.Windward.Any()) && Angle < 1.5708063267948966) {
                // Example: radius 2, thickness 1 and Angle 1.0 give 3 * tan(0.5) ≈ 1.64.
                return (flex.Radius + flex.Thickness) * System.Math.Tan(Angle / 2);
            }

            var sheet = ZeroPoseSheet;
            var ptTail = (flex.Socket.Org + flex.Socket.VecY * flex.FlatLength / 2) * sheet[flex].XfmToMC;
            var ptGrip = Section.GripPlane.CenterPoint * sheet[Section.GripPlane].XfmToMC;
            var yGaugeRef = ptGrip.Y + Section.DYCenterToGaugeRef;
            // The tail point is the middle of the flat length along the socket Y axis. Example:
            // grip Y 50, DYCenterToGaugeRef 10, tail Y 20 and Deduction 2 give 50 + 10 - 20 + 1 =
            // 41.
            return yGaugeRef - ptTail.Y + Deduction / 2;
        } else { // Height of op at its own assigned location, regardless
                 // of whether physically where it should be.
            var sheet = OnePoseSheet;
            var xfm = sheet[flex].XfmToMC;
            var pt = flex.GetOuterCornerPoint(!IsBaseMoving) * xfm;
            var vec = IsBaseMoving
                ? -(flex.Socket.VecY * xfm)
                : flex.GetTailCS(1).VecY * xfm;
            // A line in the YZ plane through the outer corner along the flange direction. pt1 and
            // pt2 are one unit apart on it.
            var angle = Geo.V2(vec.Y, vec.Z).Normalized();
            var pt1 = Geo.P2(pt.Y, pt.Z);
            var pt2 = pt1 + angle;
            var index = mSection.Ops.IndexOf(this);
            // Only the nearest earlier op that is not a side branch is examined. Reaching the
            // start without one, including when this op is not in the section, throws.
            for (int i = index - 1; i >= 0; i--) {
                var op1 = mSection.Ops[i];
                if (op1.IsSideBranch)
                    continue;
                // There are some bends where the workpiece doesn't move at all.
                var ptGrip0 = mSection.GripPlane.CenterPoint * ZeroPoseSheet[mSection.GripPlane].XfmToMC;
                var ptGrip1 = mSection.GripPlane.CenterPoint * op1.ZeroPoseSheet[mSection.GripPlane].XfmToMC;
                // If the grip-plane center sits at the same point under both ops' zero poses,
                // within 0.001, the height is 0.
                if (ptGrip0.DistTo(ptGrip1) < 0.001)
                    return 0;
                var flex1 = op1.Flexes[0];
                var pt3 = flex1.GetOuterCornerPoint(IsBaseMoving) * sheet[flex1].XfmToMC;
                // The earlier op's outer corner is taken from the opposite side flag and placed on
                // the line with SnappedLieOn.
                return Geo.P2(pt3.Y, pt3.Z).SnappedLieOn(pt1, pt2);
            }
            throw new System.NotImplementedException();
        }
    }

    /// <summary>
    /// Gathers every flex's XMinorSpans into the first flex's socket X coordinates. Other flexes
    /// map their span ends along their own socket X axis and snap them onto the first flex's axis.
    /// </summary>
    void ComputeXSpans() {
        var zeroSheet = ZeroPoseSheet;
        var flex0 = _flexes[0];
        var cs0 = flex0.Socket * zeroSheet[flex0.Leeward].XfmToMC;
        var pt1 = cs0.Org;
        var pt2 = cs0.Org + cs0.VecX;
        var xspans = new List<DRange>();
        foreach (var flex in _flexes) {
            var xs = flex.XMinorSpans;
            if (flex != flex0) {
                var cs = flex.Socket * zeroSheet[flex.Leeward].XfmToMC;
                var pt3 = cs.Org;
                var pt4 = cs.Org + cs.VecX;
                for (int i = 0; i < xs.Count; i++) {
                    var span = xs[i];
                    var pt5 = MiscExtensions1.Along(span.Min, pt3, pt4);
                    var pt6 = MiscExtensions1.Along(span.Max, pt3, pt4);
                    xspans.Add(new DRange(pt5.SnappedLieOn(pt1, pt2), pt6.SnappedLieOn(pt1, pt2)));
                }
            } else {
                xspans.AddRange(xs);
            }
        }
        xspans.Sort();
        mUnmergedXSpans = xspans.ToArray();
        // When the first socket's X axis points toward machine -X, spans are negated and reversed
        // so they still ascend. Example: [2,5] becomes [-5,-2].
        if (cs0.VecX.X < 0) {
            var list = new List<DRange>();
            for (int i = xspans.Count - 1; i >= 0; i--)
                list.Add(new DRange(-xspans[i].Max, -xspans[i].Min));
            mUnmergedXSpans = list.ToArray();
        }
        var merged = new List<DRange>();
        merged.AddRange(mUnmergedXSpans);
        // Walks from the end and merges neighbours whose gap is under 15. Example:
        // [0,10],[20,30],[50,60] becomes [0,30],[50,60]. mUnmergedXSpans keeps the unmerged list.
        for (int i = merged.Count - 1; i >= 1; i--) {
            var cur = merged[i];
            var prev = merged[i - 1];
            if (cur.Min < prev.Max + 15f) {
                prev.Max = System.Math.Max(prev.Max, cur.Max);
                merged[i - 1] = prev;
                merged.RemoveAt(i);
            }
        }
        mXSpans = merged.ToArray();
    }

    /// <summary>
    /// True when any bit of the mask is set in mFlags.
    /// </summary>
    bool Get(EFlags mask) => (mFlags & mask) != 0;

    /// <summary>
    /// Lies of 0 and 1 return the cached sheets. Any other lie builds a new sheet on each call.
    /// </summary>
    public PoseSheet GetPoseSheet(double lie) {
        if (lie.IsZero())
            return ZeroPoseSheet;
        else if (lie.EQ(1d))
            return OnePoseSheet;
        else
            return Tech.CreatePoseSheet(SeqNo, lie);
    }

    /// <summary>
    /// Returns the existing mount of this kind, or creates one and stores a new mounts array on
    /// mTech. The blade name comes from the current ZBW blade, then the first mount's blade, then
    /// the first machine blade with Tonnage at least LinearForce, then the first machine blade.
    /// </summary>
    ZBWMount GetOrMakeZBWMount(ZBWMount.EKind kind) {
        var list = mTech.ZBWMounts.ToList();
        var zbw = list.FirstOrDefault(a => a.Kind == kind);
        if (zbw is null) {
            var str = ZBWBlade?.Name;
            if (str is null && list.Count > 0)
                str = list[0].Blade;
            if (str is null) {
                var bl = mTech.FMachine.ZBWBlades.FirstOrDefault(a => a.Tonnage >= LinearForce)
                    ?? mTech.FMachine.ZBWBlades[0];
                str = bl.Name;
            }
            double length = XSpanMC.Length;
            // Joined blades split the span with the mount of the kind paired by XOR with BotRight.
            // Example: span 400 with an opposite mount of 150 gives 249, and with no opposite
            // mount it gives 199.
            if (NeedsJoinedBlades) {
                var jKind = kind ^ ZBWMount.EKind.BotRight;
                var opp = list.FirstOrDefault(a => a.Kind == jKind);
                if (opp is not null)
                    length -= opp.Length + 1f;
                else
                    length = length / 2d - 1d; // Center gap for setup
            }
            list.Add(zbw = new ZBWMount(mTech, str, kind, length));
            mTech.ZBWMounts = list.ToArray();
        }
        return zbw;
    }

    public bool IsDeforming(int i) => (EntFlags[i] & EntFlag.Deforming) != 0;

    public bool IsLeeward(E3Thick ent) => (EntFlags[Tech.Ents.IndexOf(ent)] & EntFlag.Leeward) != 0;

    /// <summary>
    /// Windward means neither leeward nor deforming.
    /// </summary>
    public bool IsWindward(E3Thick ent) => (EntFlags[Tech.Ents.IndexOf(ent)] & (EntFlag.Leeward | EntFlag.Deforming)) == 0;

    /// <summary>
    /// This differs from IsMoving(int) when the base is fixed: here deforming entities do not count
    /// as moving.
    /// </summary>
    public bool IsMoving2(E3Thick ent) => IsBaseMoving ? IsLeeward(ent) : IsWindward(ent);

    public bool IsMoving(int i) => IsBaseMoving == ((EntFlags[i] & EntFlag.Leeward) != 0);

    public bool IsAdjMoving(int i) => IsMoving(i) && (EntFlags[i] & EntFlag.Adjacent) != 0;

    /// <summary>
    /// Only these two settings mark the crash statuses dirty and force a redraw.
    /// </summary>
    void OnSettingChanged(object src, EProp prop) {
        if (prop == EProp.AllowUnstableSpans || prop == EProp.AutoDetectCrashes) {
            Dirty(EFStatus.BGCrash | EFStatus.FGCrash);
            mTech.Redraw(false);
        }
    }

    /// <summary>
    /// All four gap fields become NaN together.
    /// </summary>
    internal void ResetAllGaps() => mLeftGap = mLeftGap1 = mRightGap = mRightGap1 = float.NaN;

    /// <summary>
    /// Does nothing unless this op is in mTech.Ops. Otherwise it marks this op's crash and span
    /// statuses dirty along with the next valid op's step list. It also resets _offCenter to -1 and
    /// drops every later op's cached JMs so they are rebuilt.
    /// </summary>
    void ResetJM() {
        if (mTech.Ops is not null && mTech.Ops.Contains(this)) {
            Dirty(EFStatus.UJawCrash | EFStatus.UJawCrashOverbend | EFStatus.StepList | EFStatus.SpanShort | EFStatus.SpanTooShort);
            ValidNextOp.Dirty(EFStatus.StepList);
            _crashJM?.Dirty();
            _simJM?.Dirty();
            _offCenter = -1;
            foreach (var op in mTech.Ops.After(this))
                op._crashJM = op._simJM = null;
        }
    }

    #endregion
}
