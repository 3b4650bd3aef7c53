/*
 * Assigns dies, punches, gauges and related settings to the bends of a BendTech by running a fixed
 * chain of passes over its ops and setups. The constructor turns an ordered penalty list into cost
 * weights, and Process runs DoTooling once; if several setups result and part flipping was
 * penalized, it runs DoTooling again without the flip and rotate penalties. DoTooling's finally
 * block always restores the tool-hint setting, marks the tech as tooled, fires a property change
 * and, unless quiet, reports warnings about the resulting ops. AssignDie tries each hinted die
 * under several placement strategies and keeps the first placement that does not crash.
 * AssignHemDie tries to finish a hem in its prebend's setup, adding hem blocks when needed.
 */
using Flux.Internal;
using static System.Math;

namespace Flux;

/// <summary>
/// Computes tooling setups to perform an array of die bends on a given brake.
/// </summary>
/// <remarks>
/// Output: the Ops enumeration is modified to assign dies, punches,
/// gaugings, retractions, and ram clearances. 
/// </remarks>
public partial class BendTooler
{
    #region Construction

    /// <summary>
    /// Ranks penalties by their position in the list: the first gets 256 and each later one half of
    /// the previous, except that the entry after RareTools gets one eighth. With DefaultPenalty
    /// this gives Overbend 256, BGStable 128, TipBack 64, RareTools 32, PartFlip 4, PartRotate 2. A
    /// penalty missing from the list keeps the field default of 0, and a repeated one is
    /// overwritten by its later, smaller cost.
    /// </summary>
    public BendTooler(BendTech tech, Sheaf.EBATPenalty[] penalty)
    {
        mPart = (mTech = tech).Owner;
        // A null list falls back to the default order, so the loop below always has entries to
        // rank.
        penalty ??= DefaultPenalty;
        mRobotic = mTech.BMachine.ECell != Sheaf.EBendCell.None;
        int cost = 256;
        foreach (var t in penalty)
        {
            switch (t)
            {
            case Sheaf.EBATPenalty.BGStable:
                mCostBGStable = cost;
                break;
            case Sheaf.EBATPenalty.Overbend:
                mCostOverbend = cost;
                break;
            case Sheaf.EBATPenalty.PartFlip:
                mCostPartFlip = cost;
                break;
            case Sheaf.EBATPenalty.PartRotate:
                mCostPartRotate = cost;
                break;
            case Sheaf.EBATPenalty.RareTools:
                mCostToolPenalty = cost;
                break;
            case Sheaf.EBATPenalty.TipBack:
                mCostTipBack = cost;
                break;
            }

            // The shift happens after assignment, so it sets the cost of the next entry, not the
            // current one.
            cost = t == Sheaf.EBATPenalty.RareTools ? cost >> 3 : cost >> 1;
        }
    }

    /// <summary>
    /// The expression-bodied property builds a new array on each access, so callers such as Process
    /// can turn it into a list and edit it without changing later defaults.
    /// </summary>
    public static Sheaf.EBATPenalty[] DefaultPenalty => [
        Sheaf.EBATPenalty.Overbend,
        Sheaf.EBATPenalty.BGStable,
        Sheaf.EBATPenalty.TipBack,
        Sheaf.EBATPenalty.RareTools,
        Sheaf.EBATPenalty.PartFlip,
        Sheaf.EBATPenalty.PartRotate];

    /// <summary>
    /// Fixed costs start at 1024, above the largest ranked penalty of 256, so any one of these
    /// outweighs any single configurable penalty; mCostFail at 2^30 dominates all of them.
    /// </summary>
    int mCostIgnoreToolHint = 1 << 10,
        mCostNewSetup = 1 << 11,
        mCostBGErr = 1 << 12,
        mCostBedRamErr = 1 << 13,
        mCostSelfCrash = 1 << 15,
        mCostPunchDieErr = 1 << 14,
        mCostFail = 1 << 30;

    EResult DoTooling(EDoFlags flags, BendSetup[] auxSetups)
    {
        // Saved here and written back in finally, because passes below may change IgnoreBToolHints
        // during this run.
        var oldEars = mTech.Settings.IgnoreBToolHints;
        mTech.Owner.Flags &= ~Part.EFlags.PropertiesMask;

        try
        {
            // More than 60 ops only triggers an informational message; tooling still goes ahead.
            if (mTech.Ops.Count > 60)
                FX.Out(EOut.Info, 8583, 60);

            // Stored before any pass runs, because the finally block reads mFlags to decide
            // whether to stay quiet.
            mFlags = flags;
            mTech.TryRetooling = false;

            //---- analyze autotool parameters and allowed flags
            //
            PrepareForTooling(auxSetups);

            //---- setup front cornerbend passes at the beginning
            //
            SetupBasicSequence();

            //---- allow bump-bending in special configurations 
            //
            TurnOnBumpBending();

            //---- compile original scoring
            //
            DemoteCrashingTools();
            UpdateToolScores();

            //---- solve an optimization problem
            //   open loop / closed loop yield
            //
            DoToolerCore();

            //---- remove wasted prebends unless penalized by customer
            //
            RemoveWastedPrebends(flags);

            //---- try downsizing gauge height, X clearance, Z clearance
            //
            TryUsingTwoGauges();

            //---- fix hem collisions due to a long top die
            //
            FixHemCrashes();

            //---- add punch handles to punches where possible
            //   (replacement tools may change this decision)
            //
            AddEarsToPunches();

            //---- merge setups
            //   reduce part movement 
            //
            MergeSetups();

            //---- get rid of unused adapters
            //
            RemoveUnusedAdapters();

            //---- make setups in a reasonnable sequence only
            //
            OrderBendsBySetup();

            //---- compact wave bends into different setups
            //
            PackSetupsEtc();

            //---- try to add ACBs, but revert to old if any crashing
            //
            if (mTech.Settings.ACBSystems.Length != 0)
            {
                // ACB setup runs only when ACB systems are configured, and its crash fix-up runs
                // right after it.
                SetupACB();
                FixBGACBCrashes();
            }

            //---- expand Rx so no parts hang of the backstop
            //
            FixBGOvertravel();

            //---- optionally, compensate K-factor issues
            //
            if (!mIncremental || !mTech.Robotic)
                DoAdjustKFactors();

            //---- move setups to a straitjacket station if it works
            //
            ShiftToAnotherStation();

            //---- move setups to another frame to avoid a collision
            //
            AvoidFrameCollisions();

            //---- cut-off punches can be flipped forward to clear swans
            //
            FlipGooseneckPunches();

            //---- place BGs at safe distances fwd of quadrant zero
            //
            PlaceQuadrantBGs();

            //---- place BGs at safe distances from RH clamps
            //
            AvoidClampTangentBGs();

            //---- fix hidden collisions BGs with RH clamps
            //   by switching to wide open height
            //
            FixBGDieCrashes();

            //---- Yag setups may need bespoke tweaks
            //
            AdjustForBGXManual();

            //---- make sure no opening clamps hit the BGs
            //
            FixBGTransitionCrashes();

            //---- apply U-profile rules
            //
            ApplyUProfileRules();

            //---- avoid LH open clamp crashing home window
            //
            AvoidClampCrash();

            //---- retract BG system to avoid a crash
            //
            ParkBGIfNeeded();

            //---- add a bendaid back if needed
            //
            if (!mIncremental && !mFlags.Has(EDoFlags.KeepBendAid))
                SetupBendAid();

            //---- recompose setups for the available tool inventory
            //
            if (!mTech.Settings.InfiniteBInventory)
                mTech.Setups.ForEach(static a => a.RecomposeForInventory());

            //---- apply stored preferrences from memo
            //
            ApplySolutionFromMemo();

            //---- optimize for tandem brake
            //  
            AdjustForTandem();

            //---- let the robot cell autotool
            //
            if (mTech.Cell != null)
            {
                // A nonzero result from the cell's own autotooling ends DoTooling early; the
                // finally block still runs, and Process returns this code without retooling.
                var rc = mTech.Cell.Computer.AutoTool(mIncremental, IsJawGripPart);
                if (rc != 0) return rc;
            }

            //---- use LaserACB if possible
            //
            if (mTech.CanUseLaserACB(false))
            {
                // These LaserACB passes run in this order, ending with the error fix-up after
                // modes, retractions, shifts and turn-offs are settled.
                ACBLaserSetModes();
                ACBLaserRetractGauges();
                ACBLaserLateralShift();
                ACBLaserTurnOffOne();
                ACBLaserFixErrors();
            }

            //---- split setups holding more bends than the machine allows
            //
            while (mTech.Setups.Any(s => s.OpsUsing.Count() > mTech.BMachine.MaxBends))
            {
                // Each oversized setup keeps its first half of ops and moves the rest, from index
                // Count/2 on, into a clone, and the while re-checks until no setup is too large.
                // Example: MaxBends 10 and 25 ops gives 12 kept and 13 moved; both still exceed
                // 10, so the next round splits them again into 6+6 and 6+7.
                foreach (var setup in mTech.Setups)
                {
                    // Copied to an array first, since DoAssignSetup changes which ops the setup
                    // uses while the loop moves them.
                    var setupOps = setup.OpsUsing.ToArray();

                    if (setupOps.Count() > mTech.BMachine.MaxBends)
                    {
                        var Setup2 = setup.Clone(mTech);

                        for (int i = setupOps.Count() / 2; i < setupOps.Count(); i++)
                        {
                            setupOps[i].DoAssignSetup(Setup2, -1);
                        }
                        FX.Out(EOut.Warning, 8581, mTech.BMachine.MaxBends);
                    }
                }
            }
            return EResult.OK;
        }
        finally
        {
            // Runs on normal return, on the early return from the robot cell, and on exceptions
            // alike.
            mTech.AlreadyTooled = true;
            mTech.IsAutotooling = false;
            mTech.Settings.IgnoreBToolHints = oldEars;
            mTech.PFire(EProp.AutotoolSolution);

            // Warnings are issued once per kind, not per op, and only for an active part when
            // Quiet is not set.
            if (!mFlags.Has(EDoFlags.Quiet) && mPart.IsActive)
            {
                if (Ops.Any(static a => a.DINDeduction))
                    FX.Out(EOut.Warning, 1095);
                if (Ops.Any(static a => a.CustomDeduction))
                    FX.Out(EOut.Warning, 815);
                if (Ops.Any(static a => a.BGTransition == Sheaf.EBGTransition.DownButton))
                    FX.Out(EOut.Warning, 4231);
                if (Ops.Any(static a => a.DieMounts.Length == 0))
                    FX.Out(EOut.Warning, 4233);
                if (Ops.Any(static a => a.PunchMounts.Length == 0))
                    FX.Out(EOut.Warning, 4234);
            }
            mPart.Flags &= ~Part.EFlags.AutotoolInProgress;
        }
    }

    #endregion
    #region API

    /// <summary>
    /// Runs one tooling pass, with FirstCut added when the tech was never tooled before. A second
    /// pass follows when a pass set TryRetooling, or when more than one setup came out and PartFlip
    /// was ranked; in the latter case PartFlip and PartRotate are dropped, so the second tooler
    /// costs them at 0. The second pass clears op routing and the robot cell, omits FirstCut, and
    /// its result replaces the first.
    /// </summary>
    public static EResult Process(BendTech tech, EDoFlags flags = EDoFlags.Default, Sheaf.EBATPenalty[]? penalty = null, BendSetup[]? auxSetups = null)
    {
        // Resolved here as well as in the constructor, because the list is needed below to build
        // the retooling order.
        penalty ??= DefaultPenalty;

        var thisOne = new BendTooler(tech, penalty);
        if (!tech.AlreadyTooled)
            flags |= EDoFlags.FirstCut;

        // The null-forgiving operator only silences the nullable warning; a null auxSetups is
        // still passed on as null.
        var rc = thisOne.DoTooling(flags, auxSetups!);
        if (rc != EResult.OK)
            return rc;

        var l = penalty.ToList();
        if (tech.Setups.Count > 1 && l.Contains(Sheaf.EBATPenalty.PartFlip))
        {
            l.Remove(Sheaf.EBATPenalty.PartFlip);
            l.Remove(Sheaf.EBATPenalty.PartRotate);
            tech.TryRetooling = true;
        }

        if (tech.TryRetooling)
        {
            foreach (var op in tech.Ops)
                op.Routing = null;
            tech.Cell = null;
            thisOne = new BendTooler(tech, l.ToArray());
            rc = thisOne.DoTooling(flags &~ EDoFlags.FirstCut, auxSetups!);
        }
        return rc;
    }

    /// <summary>
    /// Tries an overlapped merge first, then a plain merge that honours ignoreCrashes, and returns
    /// the first merged setup that MoveToNewSetup accepts. On failure it returns null, and result
    /// carries whatever mMergeResult holds after the attempts.
    /// </summary>
    public BendSetup? TryMergeSetups(BendSetup s1, BendSetup s2, bool ignoreCrashes, out EResult result)
    {
        // mMergeResult is static, so it is reset here before the attempts write to it; every
        // BendTooler instance shares it.
        result = mMergeResult = EResult.OK;

        var merged = OverlappedMerge(s1, s2, out double offset, out double spread, true);
        if (MoveToNewSetup(s1, s2, merged, offset, spread, true, false))
            return merged;

        merged = Merge(s1, s2, out offset, out spread, ignoreCrashes);
        if (MoveToNewSetup(s1, s2, merged, offset, spread, false, ignoreCrashes))
            return merged;

        result = mMergeResult;
        return null;
    }

    #endregion
    #region Implementation

    /// <summary>
    /// Replays a stored solution onto the tech, then lists which kinds of stored data (sequence,
    /// flip state, setup, gauging, partial gauging) were applied in a single warning.
    /// </summary>
    void ApplySolutionFromMemo()
    {
        if (mMemo == null || mMemo.NoSetups)
            return;

        var machine = mTech.BMachine;
        // The XOR skips the memo when exactly one of the machine and the memo is tandem.
        if (machine.IsTandem ^ mMemo.IsMCTandem)
            return;

        // Flips and skips from the memo can leave gauges misplaced, so only those ops are
        // regauged.
        if (mMemo.ApplyFlipAndSkip(mTech))
            FixGauging();

        // ACB is added here only when the memo's setup was applied and the memo itself had no ACB,
        // and only on machines with classic or wireless ACB.
        if (mMemo.ApplySetup(mTech) && !mMemo.HadACB)
        {
            if (machine.HasACBClassic || machine.HasACBWireless)
                SetupACB();
        }

        mMemo.ApplyGauging(mTech);

        var memoFlags = mMemo.Flags;
        var applied = new List<string>();
        if ((memoFlags & BendTechMemo.EFlags.Sequence) != 0)
            applied.Add(956.XL());
        if ((memoFlags & BendTechMemo.EFlags.FlipState) != 0)
            applied.Add(957.XL());
        if ((memoFlags & BendTechMemo.EFlags.Setup) != 0)
            applied.Add(958.XL());
        if ((memoFlags & BendTechMemo.EFlags.Gauging) != 0)
            applied.Add(959.XL());
        if ((memoFlags & BendTechMemo.EFlags.PartialGauging) != 0)
            applied.Add(960.XL());

        // Issued only when at least one memo flag is set; the chosen labels are joined by ToCSV
        // with the given separator and quote.
        if (applied.Count > 0)
            FX.Out(EOut.Warning, "{0}", 955.XL() + " " + applied.ToCSV(", ", "'"));

        void FixGauging()
        {
            foreach (var op in mTech.Ops)
            {
                if (!op.IsBGWellPlaced)
                    op.DoPositionGauges(null);
            }
        }
    }

    /// <summary>
    /// Returns true once a die is mounted and the op's mapping point gives no die or bed crash (or
    /// collisions are allowed). Hem ops go to AssignHemDie, first without collisions and then with
    /// them. Placements that fail are removed from the setup again, and crash results veto tools or
    /// raise a minimum height so later dies are skipped.
    /// </summary>
    bool AssignDie(BendOp op, bool allowCollisions = false, bool forceMultiPiece = false, bool forceNoExtended = false, bool useUnmergedSpans = false, bool ignoreExtruded = false)
    {
        if (op.IsHem && (op.Hint.Dies.Count == 0 || op.Hint.HasAnyHemDie || HemBlockDies.Any()))
            return AssignHemDie(op, false) || AssignHemDie(op, true);

        var mounts = new List<BendMount>();
        double shorterBy = op.Settings.BendToolShorterBy;
        double minHeight = 0;
        var hint = op.Hint;
        hint.ExtendedDie = false;
        hint.MultiPieceDie = false;
        hint.DieCollided = false;

        //---- strategies: bit 0 = flipped, bit 1 = multi-piece, bit 2 = extended
        //
        double maxPrevSpan = 0;
        var strategies = new List<int>();
        var mapXs = new List<double>();
        if (!forceMultiPiece)
        {
            if (op.SeqNo > 0)
            {
                // maxPrevSpan is the longest full span among ops sequenced before this one; an
                // extended die is tried only when that exceeds this op's own span by more than 1.
                maxPrevSpan = Ops.Take(op.SeqNo).Max(static a => a.XFullSpan.Length);
                if (!forceNoExtended && maxPrevSpan > op.XFullSpan.Length + 1f && op.Hint.TryExtendedTooling)
                    strategies.AddM(4, 5);
            }
            // Plain strategies come after any extended ones, so extended dies are tried first when
            // eligible; with forceMultiPiece only multi-piece strategies can remain.
            strategies.AddM(0, 1);
        }

        var spans = useUnmergedSpans ? op.UnmergedXSpans : op.XSpans;
        if (spans.Length > 1)
        {
            // The gap is the full span minus the summed span lengths. Example: spans of 400 and
            // 500 over a full span of 1300 give a gap of 400, so with no extended strategy the
            // order becomes 2, 3, 0, 1 and multi-piece is tried first.
            double gap = op.XFullSpan.Length - spans.Sum(static a => a.Length);
            if (spans.Length == 2 && gap >= 300 && !strategies.Contains(4))
            {
                strategies.Insert(0, 3);
                strategies.Insert(0, 2);
            }
            else
                strategies.AddM(2, 3);
        }

        bool extruded = mTech.Model.IsExtrudedB && !ignoreExtruded;

        foreach (var tuple in hint.Dies)
        {
            // Dies lower than a height that already hit the bed are skipped.
            if (tuple.TotalHeight < minHeight)
                continue;
            if (tuple.Veto && !allowCollisions)
                continue;

            // Code 0 vetoes the tool, 1 forbids the flipped strategies, 2 forbids the unflipped
            // ones; allowCollisions uses 3, which permits both.
            int crashCode = allowCollisions ? 3 : op.CrossSectionCrashCodeDie((BDie)tuple.Tool);
            if (crashCode == 0)
            {
                // Every tuple sharing this tool is vetoed, not just this one.
                hint.Dies.Where(a => a.Tool == tuple.Tool).ForEach(static a => a.Veto = true);
                continue;
            }

            foreach (int strategy in strategies)
            {
                mounts.Clear();
                bool flip = (strategy & 1) != 0;
                bool multiPiece = (strategy & 2) != 0;
                bool extended = (strategy & 4) != 0;

                if (flip && (crashCode == 1 || !tuple.Tool.CanFlip(mTech.BMachine)))
                    continue;
                if (!flip && crashCode == 2)
                    continue;

                var ranges = spans.ToList();
                // A single-piece strategy covers all spans with one range from the first span's
                // start to the last span's end; bumping ops skip this case.
                if (!multiPiece && ranges.Count > 1)
                {
                    var whole = new DRange(ranges[0].Min, ranges.Final().Max);
                    ranges.Clear();
                    ranges.Add(whole);
                    if (op.IsBumping)
                        continue;
                }

                if (extended)
                {
                    // Centres a range as long as the longest earlier span on this op's midpoint.
                    // Example: a span from 100 to 300 with maxPrevSpan 800 gives a range from -200
                    // to 600.
                    double mid = (ranges[0].Min + ranges.Final().Max) / 2f;
                    ranges.Clear();
                    ranges.Add(new DRange(mid - maxPrevSpan / 2, mid + maxPrevSpan / 2));
                }

                hint.ExtendedDie = extended;
                int placed = 0;
                // Indexing by n % Count visits ranges 1, 2, ..., Count-1 and then range 0 last.
                for (int n = 1; n <= ranges.Count; n++)
                {
                    var range = ranges[n % ranges.Count];
                    // Example: a 500 range with shorterBy 2 gives 500 - 4 + 3 = 499; with
                    // shorterBy 0.5 it gives 499 as well, without the +3.
                    int length = (int)(range.Length - 2 * shorterBy + (shorterBy > 1 ? 3 : 0));
                    if (hint.TryShrinkingPunch && ranges.Count == 1)
                        length -= 5;
                    // On extruded models a single-piece die shorter than the table is lengthened
                    // to the range plus 10.
                    if (extruded && !multiPiece && length < mTech.BMachine.TableLength)
                        length = (int)(range.Length + 10f);
                    // A die longer than the table plus 50 ends the whole method with false, not
                    // just this strategy; nothing has been added to the setup yet.
                    if (length > mTech.BMachine.TableLength + 50d)
                        return false;

                    var mount = BendMount.Compose(tuple.Tool, op.Setup, null, length, EMountFlags.NoLeftEar | EMountFlags.NoRightEar | EMountFlags.NoGauging | EMountFlags.Longer);
                    if (mount == null)
                        break;
                    if (flip)
                        mount.IsFlipped = !mount.IsFlipped;

                    // X is the range midpoint plus the op's current mapping X, rounded to 0.1,
                    // with Z at the tuple's adapter height.
                    var pt = Geo.P3(Round(range.Mid + op.MappingPt.X, 1), 0, tuple.AdapterHeight);
                    // When a multi-piece mount came out longer than its range, the first and last
                    // ranges are shifted outward by half the excess minus 1. Example: a 510 mount
                    // for length 499 is shifted by 4.5.
                    if (ranges.Count > 1 && mount.Length > range.Length + shorterBy)
                    {
                        double shift = (mount.Length - length) / 2 - 1;
                        if (n % ranges.Count == 0)
                            pt.X -= shift;
                        if (n % ranges.Count == ranges.Count - 1)
                            pt.X += shift;
                    }
                    mount.MountPt = pt;
                    mounts.Add(mount);
                    placed++;

                    // The adapter is composed at the same length and placed at the die's X with Z
                    // 0, and the die is moved by the adapter's Y shift; if the adapter cannot be
                    // composed, the mounts are cleared so the strategy is abandoned.
                    if (tuple.Adapters != null)
                    {
                        var adapter = BendMount.Compose(tuple.Adapters[0], op.Setup, null, length, EMountFlags.NoLeftEar | EMountFlags.NoRightEar | EMountFlags.NoGauging | EMountFlags.Longer);
                        if (adapter == null)
                        {
                            mounts.Clear();
                            break;
                        }
                        if (tuple.Tool.FlipTogether)
                            adapter.IsFlipped = mount.IsFlipped;
                        adapter.MountPt = Geo.P3(mount.MountPt.X, 0, 0);
                        mounts.Add(adapter);
                        mount.MountPt = mount.MountPt.Move(0, ((BAdapter)adapter.Tool).YShift, 0);
                    }
                }

                if (placed != ranges.Count || mounts.Count == 0)
                    continue;

                // Added before the mapping checks because the crash tests read the setup; they are
                // removed again below if no mapping point works.
                op.Setup.Mounts.AddRange(mounts);
                double center = (ranges[0].Min + ranges.Final().Max) / 2f;
                mapXs.Clear();
                mapXs.Add(-center);
                var first = mounts[0];
                // A short tool (at most 25) longer than the span plus 2 also tries mapping points
                // offset by the slack either way. Example: a 20 tool over a 10 span gives slack 5,
                // so -c, -c-5 and -c+5 are tried.
                if (ranges.Count == 1 && first.Length > op.XFullSpan.Length + 2f && first.Length <= 25)
                {
                    double slack = (first.Length - op.XFullSpan.Length) / 2;
                    mapXs.Add(-center - slack);
                    mapXs.Add(-center + slack);
                }

                foreach (double x in mapXs)
                {
                    op.MappingPt = Geo.P3(x, 0, first.MountPt.Z + first.Tool.Height);
                    if (allowCollisions || !op.ErrDieOrBedCrash)
                    {
                        hint.MultiPieceDie = multiPiece;
                        hint.DieCollided = allowCollisions;
                        hint.DieHeight = tuple.TotalHeight;
                        // mVaryingDies is cleared as soon as one chosen die does not match the
                        // op's suggested die.
                        if (mVaryingDies && !tuple.Tool.NameMatch(op.SuggestedDie))
                            mVaryingDies = false;
                        return true;
                    }
                }

                // A die crash vetoes the tool only after its last strategy failed; a bed crash
                // makes later dies need at least this height plus 1.
                if (op.ErrDieCrash && strategy == strategies[^1])
                    hint.Dies.Where(a => a.Tool == tuple.Tool).ForEach(static a => a.Veto = true);
                if (op.ErrBedCrash)
                    minHeight = Max(minHeight, tuple.TotalHeight + 1);
                op.Setup.Mounts.RemoveOrdered(mounts);
            }
        }
        return false;
    }

    /// <summary>
    /// Returns true when the hem can be done in the prebend's setup: directly on a hem table or
    /// swivel unit, with hem-type dies or a pneumatic holder, or by adding hem blocks in front of
    /// or behind the prebend's dies. Fails when there is no prebend, no prebend die, or a die
    /// without a hem-block mount position.
    /// </summary>
    bool AssignHemDie(BendOp hemOp, bool allowCollisions = false)
    {
        var prebend = hemOp.Prebend;
        if (prebend == null)
            return false;

        if (mTech.BMachine.HasHemTable)
        {
            // The ram safety height is the hem table opening plus 6, and release is set to the
            // pinch target.
            hemOp.Settings.RamZSafety = mTech.BMachine.HemTable.Opening + 6f;
            hemOp.Settings.RamZRelease = (float)hemOp.PinchTarget;
            return true;
        }

        if (mTech.BMachine.HasSwivelHemUnit)
        {
            hemOp.Settings.RamZRelease = 45f;
            return true;
        }

        var dieMounts = prebend.DieMounts;
        if (dieMounts.Length == 0)
            return false;

        if (dieMounts.Any(static a => a.Tool.IsI0HemDie || a.Tool.IsSpringHemDie || a.Tool.IsSelfHemDie)
            || prebend.AllMounts.Any(static a => a.Tool.IsPneumaticHemHolder))
        {
            hemOp.Setup = prebend.Setup;
            return true;
        }

        if (dieMounts.Any(static a => ((BDie)a.Tool).HemBlockMountPos.IsZero()))
            return false;

        var setup = hemOp.Setup = prebend.Setup;
        hemOp.MappingPt = prebend.MappingPt;

        //---- prefer the narrowest hem block wider than the blade
        //
        var blade = prebend.PunchMounts.FirstOrDefault(static a => a.Tool.TopValency.IsBlade());
        if (blade != null)
        {
            // Picks the hem-block die with the smallest SplParams[1] still wider than the blade,
            // and moves it to the front of HemBlockDies so it is tried first. Example: blade width
            // 10 gives a threshold of 9.9; among blocks of 8, 12 and 20, the 12 is chosen.
            double width = blade.Tool.Shape[0].Bound.Width - 0.1;
            var preferred = HemBlockDies
                .Where(static a => a.SplFlavor == BTool.ESplFlavor.HemBlock)
                .OrderBy(static a => Abs(a.SplParams[1]))
                .FirstOrDefault(a => a.SplParams[1] > width);
            if (preferred != null)
            {
                HemBlockDies.Remove(preferred);
                HemBlockDies.Insert(0, preferred);
            }
        }

        bool done = false;
        // Collected before blocks are added: other ops in the same setup whose die mounts overlap
        // the prebend's, which the new blocks could hit.
        var affected = Ops.Where(a => a != hemOp && a.Setup == setup && a.DieMounts.Intersects(dieMounts)).ToList();

        foreach (var block in HemBlockDies)
        {
            // Only blocks matching the die height within 0.01 are considered.
            if (!block.Height.EQ(dieMounts[0].Tool.Height, 0.01))
                continue;

            var blockMounts = new List<BendMount>();
            bool behind = false;
            foreach (var dieMount in dieMounts)
            {
                var downstream = dieMount.Setup.GetDownstreamMounts(dieMount).FirstOrDefault(static a => a.Tool.IsHemBlock);
                // Tries a block 2 longer than the die with the Shorter flag, then 2 shorter with
                // the Longer flag.
                var mount = BendMount.Compose(block, setup, downstream, dieMount.Length + 2, EMountFlags.Shorter)
                    ?? BendMount.Compose(block, setup, downstream, dieMount.Length - 2, EMountFlags.Longer);
                if (mount == null)
                    break;

                var pt = dieMount.MountPt;
                double offset = ((BDie)dieMount.Tool).HemBlockMountPos;
                // A zero SplParams[0] places the block at lower Y by the die's hem-block offset,
                // any other value at higher Y, which counts as behind for regauging below.
                if (block.SplParams[0].IsZero())
                {
                    pt.Y -= offset;
                    behind = false;
                }
                else
                {
                    pt.Y += offset;
                    behind = true;
                }
                mount.MountPt = pt;
                blockMounts.Add(mount);
                mount.CopyPiecesTo(dieMount);
            }

            // A block is used only if it could be composed for every die mount.
            if (blockMounts.Count != dieMounts.Length)
                continue;

            done = true;
            // State is pushed before the blocks are added so it can be popped back if any affected
            // op cannot be fixed, or dropped on success.
            affected.PushState();
            setup.Mounts.AddRange(blockMounts);
            setup.FixOverlappingMounts();

            foreach (var op in affected)
            {
                if (!op.ErrDieCrash || allowCollisions)
                    continue;

                bool flipped = false;
                // A flip that still crashes is flipped back, but the op stays marked as flipped so
                // its gauging is re-checked.
                if (op.DoFlip(false))
                {
                    flipped = true;
                    if (op.ErrDieCrash)
                        op.DoFlip(false);
                }
                if ((behind || flipped) && !op.IsBGWellPlaced)
                    SetupBG(op, false, false);
                // One unresolved op rejects this block; its mounts are removed and the next block
                // is tried.
                if (op.ErrDieCrash || !op.IsBGWellPlaced)
                {
                    done = false;
                    break;
                }
            }

            if (done)
            {
                setup.CheckHemBlockFlip();
                affected.DropPushedState();
                break;
            }

            affected.PopState();
            foreach (var mount in blockMounts)
                setup.Mounts.Remove(mount);
        }
        return done;
    }

    #endregion
    #region Local

    BToolTuple mPreferedPunch;
    int mEarNotchMask;
    /// <summary>
    /// Static, so merge results are shared across all BendTooler instances.
    /// </summary>
    static EResult mMergeResult;
    PoseSheet mFlatPose;
    bool? _isJawGripPart;
    float _minSetupGap;
    List<BDie>? mHemBlockDies;
    bool mIncremental, mKeepSetups, mAnyHem, mAnyZBend, mVaryingDies, mRobotic;
    BGPlacer mBGPlacer;
    BendTech mTech;
    BendTechMemo mMemo;
    int mMinToolPenalty;
    Part mPart;
    EDoFlags mFlags;
    HashSet<BendSetup>? mAuxSetups;
    /// <summary>
    /// These hold the ranked costs from the constructor; penalties left out of the list stay at 0.
    /// </summary>
    int mCostTipBack;
    int mCostBGStable;
    int mCostToolPenalty;
    int mCostOverbend;
    int mCostPartFlip, mCostPartRotate;

    #endregion
}
