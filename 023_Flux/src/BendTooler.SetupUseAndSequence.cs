/*
 * Decides whether a bend operation can use a tool setup by trying candidate mapping X positions
 * until the crash flags clear. It also merges setups, works out ear-notch needs, and builds bend
 * sequences, either by grouping operations into twigs along the flex tree or from user sequence
 * numbers and memos. Several repair passes follow: bump bending, crashing punches, backgauge
 * transitions and overtravel. Most methods write op.Setup, op.MappingPt or the sequence and then
 * read op's Err* flags, so the flags must be read only after those writes. CanUseMergedSetup and
 * DoY0ShadowSequence save state first so that a failed attempt can be undone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using Flux.Internal;

namespace Flux;

public partial class BendTooler
{
    #region Private methods

    /// <summary>
    /// Builds lists of the acceptable punches and dies in the setup, then tries each candidate
    /// mapping X in turn. It returns true at the first X with no tooling crash. With
    /// allowCollisions it still returns true, placing the op at the first X where only
    /// non-punch/non-die parts crash, if there was one.
    /// </summary>
    bool CanUseSetup(BendOp op, BendSetup setup, bool allowCollisions, int level)
    {
        List<BendMount> punches = new List<BendMount>(), dies = new List<BendMount>() ;
        foreach (BendMount mount in setup.Mounts)
        {
            // IsPunchAcceptable reports acceptance with 0, as IsDieAcceptable does below.
            if (mount.Tool is BPunch punch && op.IsPunchAcceptable(punch) == 0)
            {
                if (op.IsHemPrebend)
                {
                    // hasFD is true when the post-bend has no flat die or flat punch mount. In
                    // that case a non-hem punch is kept only if the setup holds a spring-hem or
                    // pneumatic hem holder tool.
                    var hasFD = op.PostBend.AllMounts.None(a => a.Tool.IsFlatDie || a.Tool.IsFlatPunch) ;
                    if (!punch.IsHemPunch && hasFD)
                    {
                        var noSH = setup.Mounts.None(a => a.Tool.SplFlavor is BTool.ESplFlavor.SpringHem or BTool.ESplFlavor.PneumaticHemHolder) ;
                        if (noSH)
                            continue ;
                    }
                }
                // For hem and hem-prebend ops, a hem punch mounted flipped is rejected, and so is
                // any mount marked DontUseForHem.
                if (!((op.IsHem || op.IsHemPrebend) && punch.IsHemPunch && mount.IsFlipped) && !(mount.DontUseForHem && (op.IsHem || op.IsHemPrebend)))
                    punches.Add(mount) ;
            }
            else
            if (mount.Tool is BDie die && op.IsDieAcceptable(die) == 0)
            {
                // With mVaryingDies set, only dies whose name matches the op's suggested die are
                // accepted.
                if (!mVaryingDies || die.NameMatch(op.SuggestedDie))
                    dies.Add(mount) ;
            }
        }
        // With mKeepSetups, an empty list is refilled with every punch and die in the setup,
        // acceptable or not, so the setup is still tried. Without it the setup is refused.
        if (punches.Count == 0 || dies.Count == 0)
        {
            if (mKeepSetups)
            {
                punches.AddRange(setup.Mounts.Where(a => a.Tool is BPunch)) ;
                dies   .AddRange(setup.Mounts.Where(a => a.Tool is BDie  )) ;
            }
            else
                return false ;
        }
        // 99999 is a sentinel meaning that no fallback X has been recorded yet. The tests against
        // 99998 check for it.
        var spacing = 99999.0 ;
        var values = op.GetPossibleMappingXValues(punches, dies) ;
        // Without mKeepSetups and with no usable X, an op with more than one span gets a hint to
        // try flipping it.
        if (values.Count == 0)
        {
            if (mKeepSetups)
                values = op.GetPossibleMappingXValues(punches, dies, true) ;
            else
            {
                if (op.XSpans.Length > 1)
                    op.Hint.TryFlippingOp = true ;
                return false ;
            }
        }
        if (!mTech.Model.IsExtrudedB)
        {
            // dL and dR are the margins from the op's bound to the ends of the bend span at the
            // current mapping X. For example, dL=250 and dR=100 differ by more than 100. If every
            // selected tool is shorter than the bound, the candidates are then tried from the
            // largest X down. The reverse imbalance tries them from the smallest X up.
            var dL = (op.XFullSpan.Min + op.MappingPt.X) - op.Bound.XMin ;
            var dR = op.Bound.XMax - (op.XFullSpan.Max + op.MappingPt.X) ;
            if (dL > dR + 100 || dR > dL + 100)
            {
                var xspan = op.Bound.XSpan.Length ;
                if (punches.All(a => a.XSpan.Length < xspan) && dies.All(a => a.XSpan.Length < xspan))
                {
                    if (dL > dR + 100)
                        values = values.OrderByDescending(a => a).ToList() ;
                    else
                        values = values.Sorted().ToList() ;
                }
            }
        }
        // The flip hint is set whatever this loop finds.
        op.Hint.TryFlippingOp = true ;
        foreach (var x in values)
        {
            var pt  = op.MappingPt ;
            // The setup and the mapping point, with Z set to the die height, are assigned before
            // the crash flags are read, because those flags depend on both.
            op.Setup = setup ;
            pt.X = x ;
            pt.Z = op.DieHeight ;
            op. MappingPt = pt ;
            if (!op.ErrToolingCrash)
            {
                // A crash against only the backgauge die is handled by repositioning the
                // backgauge, and the X is still accepted.
                if (op.ErrBGDieCrash)
                    SetupBG(op, false, false) ;
                return true ;
            }
            // Only the first X whose crash is neither punch nor die (e.g. ram or bed only) is
            // remembered, and the search goes on for a crash-free X.
            if (allowCollisions && !op.ErrPunchCrash && !op.ErrDieCrash)
            {
                if (spacing > 99998)
                {
                    spacing = x ;
                    continue ;
                }
            }
        }
        // The setup is kept even though every X collided. If no fallback X was recorded, the op
        // stays at the last X tried.
        if (allowCollisions)
        {
            op.Setup = setup ;
            if (spacing < 99998)
                op.SetMappingX(spacing) ;
            return true ;
        }
        return false ;
    }
    /// <summary>
    /// Returns true when ram, punch and die all crash. Otherwise the mapping Z is raised to 200,
    /// the bed-crash flag is read there, and the original mapping point is restored. A crash counts
    /// as unavoidable when the bed is still clear at that height.
    /// </summary>
    bool UnavoidableToolingCrash(BendOp op)
    {
        if (!op.ErrToolingCrash)
            return false ;
        if (op.ErrRamCrash && op.ErrPunchCrash && op.ErrDieCrash)
            return true ;
        var save = op.MappingPt ;
        op.   MappingPt = Geo.P3(save.X, save.Y, 200) ;
        var rslt = !op.ErrBedCrash ;
        op.   MappingPt = save ;
        return rslt ;
    }
    bool CanUseMergedSetup(BendOp op, BendSetup s1, BendSetup s2, bool allowCollisions)
    {
        if (op.XSpans.Length != 2)
            return false ;
        // minGap is the gap between the two spans plus 1.5 times BendToolShorterBy. For example,
        // spans [0,100] and [130,250] with a shorter-by of 2 give 30+3=33. Overlapping spans give
        // a negative value and are refused.
        var minGap = op.XSpans[1].Min - op.XSpans[0].Max + 1.5 * op.Settings.BendToolShorterBy ;
        if (minGap < 0) return false ;
        var s = Merge(s1, s2, minGap, out var dWX, out var dWZ) ;
        if (s == null)
            return false ;
        // The pushed state lets a failed attempt be rolled back with PopState. On success the
        // saved copy is simply dropped.
        op.PushState() ;
        if (CanUseSetup(op, s, allowCollisions, 3) && MoveToNewSetup(s1, s2, s, dWX, dWZ, true, false))
        {
            op.DropPushedState() ;
            return true ;
        }
        op.PopState() ;
        return false ;
    }
    bool CheckIfNeedsEar(BendOp op)
    {
        var hint = op.Hint ;
        // NaN marks an answer not yet computed. Once a value is stored, the method returns false
        // without recomputing.
        if (!float.IsNaN(hint.NeedsEarNotch))
            return false ;
        var span = op.XFullSpan ;
        var stb  = op.Settings.BendToolShorterBy ;
        mEarNotchMask = 0 ;
        double need = 0, reqd = hint.MaxEarNotch ;
        // The interior of the span, leaving stb+reqd at each end, with 0.25 of slack. For example,
        // span [0,500] with stb=1 and reqd=20 gives [20.75,479.25]. A shadow reaching into it
        // cannot be cleared by an ear notch, so the need is recorded as 0.
        var shadowedSpans = new DRange(span.Min + stb + reqd - 0.25, span.Max - stb - reqd + 0.25) ;
        foreach (var shadow in op.Y0Shadow)
        {
            if (shadow.XMax < span.Min + 1 || shadow.XMin > span.Max - 1) continue ;
            var shadowRange = new DRange((double)shadow.XMin, (double)shadow.XMax) ;
            if (shadowRange.Overlaps(shadowedSpans))
            {
                hint.NeedsEarNotch = 0 ;
                return false ;
            }

            // A shadow inside the left end zone needs a notch as deep as its reach beyond
            // span.Min+stb. Bit 1 of mEarNotchMask marks the left end and bit 2 the right end.
            if (shadow.XMax < span.Min + stb + reqd)
            {
                need = Math.Max(need, shadow.XMax - span.Min - stb) ;
                mEarNotchMask |= 1 ;
            }
            if (shadow.XMin > span.Max - stb - reqd)
            {
                need = Math.Max(need, span.Max - stb - shadow.XMin) ;
                mEarNotchMask |= 2 ;
            }
        }
        // Spans longer than 200 are also checked against sheet entries (flexes excluded). The
        // check covers a box around the bend line, within 40 in Y and 5 to 200 in Z.
        if (span.Length > 200)
        {
            for (int i = 0 ; i < op.OnePoseSheet.Entries.Count ; i++)
            {
                var entry = op.OnePoseSheet.Entries[i] ;
                if (entry.Ent is E3Flex) continue ;
                // Shifts the entry bound by the mapping point so that it is compared in the same
                // frame as the span.
                var bound = entry.Bound + -(Vector3)op.MappingPt ;
                if (bound.XMax < span.Min + 1 || bound.XMin > span.Max - 1 || bound.YMax < -40 || bound.YMin > 40 || bound.ZMax < 5 || bound.ZMin > 200)
                    continue ;
                if (bound.XMax < span.Min + stb + reqd)
                {
                    need = Math.Max(need, bound.XMax - span.Min - stb) ;
                    mEarNotchMask |= 1 ;
                }
                if (bound.XMin > span.Max - stb - reqd)
                {
                    need = Math.Max(need, span.Max - stb - bound.XMin) ;
                    mEarNotchMask |= 2 ;
                }
            }
        }
        hint.NeedsEarNotch = (float)need ;
        // Reports whether a nonzero notch depth was found. The depth itself stays cached in the
        // hint.
        return !need.IsZero() ;
    }

    /// <summary>
    /// Builds a sequence by dead reckoning. Each pass walks the flexes below the baseplane. When a
    /// flex's op can be done now, it gathers the ops of that flex and its windward descendants into
    /// one twig. The outer loop allows up to one pass per op and stops once every op is placed.
    /// </summary>
    IEnumerable<BendOp> DeadReckoning()
    {
        var model  = mTech.Model ;
        var pose   = FlatPose ;
        var bp     = model.Baseplane ;
        HashSet<BendOp> done = new(), todo = mTech.Ops.ToHashSet() ;
        // home is the midpoint of the baseplane's first shape, in machine coordinates of the flat
        // pose. Each twig's heading is the angle from home to its flex socket.
        var home   = (Point2)bp.TrueShape[0].Bound.Midpoint ;
            home   = (Point2)(home * bp.Xfm * pose[bp].XfmToMC) ;
        var twigs  = new List<TwigData>() ;
        var flexes = bp.WindwardDescendants.OfType<E3Flex>().ToList() ;
        var rosrpd = new PoseSheet(model, PoseSheet.ETech.Bend, false) { ProcessCS = pose.ProcessCS, MappingPt = new(0,0,0) } ;
        var lies   = BA.MakeArray<double>(0, rosrpd.Flexes.Length) ;
        for (int fi = 0 ; fi < mTech.Ops.Count ; fi++)
        {
            foreach (var flex in flexes)
            {
                var flexOp = todo.FirstOrDefault(a => a.Flexes.Contains(flex)) ;
                if (flexOp == null || done.Contains(flexOp))  continue ;
                // The flex is deferred to a later pass while any remaining op cannot be done after
                // it.
                if (todo.Any(a => a.CannotBeDoneAfter(flexOp)))  continue ;
                // done.Add inside Where both marks an op as taken and filters out ops already
                // claimed by an earlier twig.
                var list = new[]{flex}.Concat(flex.WindwardDescendants).SelectMany(flex2 => todo.Where(op2 => op2.Flexes.Contains(flex2))).Where(a => done.Add(a)).ValidOrder().ToList() ;
                var twig = new TwigData(list) ;
                list.ForEach(a => todo.Remove(a)) ;
                var pt  = (Point2)(flex.Socket.Org * pose[flex.Leeward].XfmToMC) ;
                twig.Heading = home.AngleTo(pt) ;
                // lies gets 1 for each flex in the twig and 0 elsewhere. The scratch pose's bound
                // then gives the twig's elevation as its largest reach above or below Z=0.
                lies.Clear() ;
                foreach (var f in twig.Ops.SelectMany(a => a.Flexes))
                    lies[rosrpd.Flexes.IndexOf(f)] = 1 ;
                rosrpd.Lies = lies.ToArray() ;
                var bound = rosrpd.Bound ;
                twig.Elevation = Math.Max(-bound.ZMin, bound.ZMax) ;
                twigs.Add(twig) ;
            }
            if (todo.Count == 0) break ;
        }
        twigs.ForEach(a => a.Finished(pose)) ;
        // Orders the twigs by TwigData's own comparison.
        twigs.Sort() ;
        // For four twigs forming a rectangle, exactly two narrowing twigs are moved to the front.
        // Otherwise, with four ops and widestFirst, the second and third twigs are swapped.
        if (twigs.Count == 4 && TwigData.Rectangular(twigs, out var widestFirst))
        {
            if (twigs.Count(a => a.IsNarrowing) == 2)
                twigs = twigs.Prioritized(a => a.IsNarrowing).ToList() ;
            else
            if (Ops.Count == 4 & widestFirst)
                twigs.Swap(1, 2) ;
        }
        for (int n = 0 ; n < twigs.Count ; n++)
            twigs[n].TwigId = n + 1 ;
        foreach (var twig in twigs)
            for (int n = 0 ; n < twig.Ops.Count ; n++)
                twig.Ops[n].TwigLeaf = (twig.TwigId << 8) + (n + 1) ;
        var op2 = Ops.OrderBy(a => a.TwigLeaf).ToList() ;
        if (!mRobotic && mTech.Owner.FoldTech != null)
        {
            var fts = op2.Where(a => a.IsFoldTooled).ToList() ;
            // Applies only when some, but not all, of the non-skipped ops are fold-tooled. Those
            // are then marked skipped and moved to the front.
            if (fts.Count.Between(1, op2.Count(a => !a.IsSkipped) - 1))
            {
                fts.ForEach(a => a.IsSkipped = true) ;
                op2 = op2.Prioritized(a => a.IsFoldTooled).ToList() ;
            }
        }
        return op2.ValidOrder() ;
    }

    List<BendOp> KeepSequenceFromMemo()
    {
        var memo = mTech.Owner.BendTechMemo ;
        if (memo == null) return null ;
        // mMemo is set only when the memo actually yields a sequence. A null result leaves it
        // unchanged.
        var seq = memo.TrySetSequence(mTech) ;
        if (seq != null)
            mMemo = memo ;
        return seq ;
    }
    List<BendOp> MakeUserDefinedSequence()
    {
        if (mFlags.Has(EDoFlags.Ignore2DSeq)) return null ;
        
        var flexes = mTech.Owner.Model.Flexes.OrderBy(a => a.SeqNo).ToList() ;
        // A user sequence needs every flex to carry a nonzero SeqNo, and the model must be marked
        // as sequenced.
        if (flexes.Any(a => a.SeqNo == 0)) return null ;
        if (!mTech.Owner.Model.AreBendsSequenced) return null ;
        var ops = mTech.Ops.ToList() ;
        var seq = new List<BendOp>() ;
        var hs  = new HashSet<BendOp>() ;
        // Walks every sequence number from lowest to highest and skips numbers that no flex uses.
        // The ops for each number are taken in TwigLeaf order.
        for (var i = flexes[0].SeqNo ; i <= flexes.Last().SeqNo ; i++)
        {
            var forThisSeq = flexes.Where(a => a.SeqNo == i).ToList() ;
            if (forThisSeq.Count == 0)
                continue ;
            var opsThisSeq = Ops.Where(a => a.Flexes.Any(forThisSeq.Contains)).OrderBy(a => a.TwigLeaf).ToList() ;
            for (var j = 0 ; j < opsThisSeq.Count ; j++)
            {
                var op = opsThisSeq[j] ;
                if (op.Flexes.Any(forThisSeq.Contains))
                    op = mTech.Ungroup(op).Where(a => a.Flexes.Any(forThisSeq.Contains)).FirstOrDefault() ;
                if (op == null) continue ;
                if (hs.Add(op))
                    seq.Add(op) ;
            }
        }
        mTech.SetSequence(seq) ;
        // If the user order makes any op crash, the previous order is restored, error 372 is
        // reported unless Quiet is set, and null is returned.
        if (mTech.Ops.Any(a => a.ErrToolingCrash))
        {
            mTech.SetSequence(ops) ;
            if (!mFlags.Has(EDoFlags.Quiet))
                FX.Out(EOut.Error, 372) ;
            return null ;
        }
        return seq ;
    }
    void TurnOnBumpBending()
    {
        // Nothing is changed while a boost command is set.
        if (!BA.BoostCmd.IsBlank())
            return ;

        foreach (var op in Ops)
        {
            // Considers only large-radius ops that are not already bumping, not locked, and turn
            // under 181 degrees. Such an op bumps if it has no punch or die hints, or if its
            // suggested V width is nonzero and at most 1.1 times the radius. For example, radius
            // 50 with width 54 bumps, since 54 ≤ 55.
            if (op.IsLargeR && !op.IsBumping && !op.IsBumpingLocked && op.EndTurnAngle.R2D() < 181)
            {
                if (op.Hint.Punches.Count == 0 || op.Hint.Dies.Count == 0)
                    op.IsBumping = true ;
                if (!op.IsBumping)
                {
                    float width = op.SuggestedVWidth ;
                    if (width != 0 && width <= op.Radius * 1.1)
                        op.IsBumping = true ;
                }
                if (op.IsBumping)
                {
                    // Hint tool lists are cleared for bumping ops so that tools are chosen again.
                    op.Hint.Punches = null ;
                    op.Hint.Dies    = null ;
                }
            }
        }
    }
    void DemoteCrashingTools()
    {
        // Compares each consecutive pair of ops. Both must be non-hem, single-span, at least 75
        // long and turning at least 1.31 rad (about 75 degrees).
        for (int i = 1 ; i < Ops.Count ; i++)
        {
            BendOp opA = Ops[i - 1] ;
            BendOp opB = Ops[i] ;

            if (opA.IsHem || opB.IsHem)
                continue ;
            if (opA.XSpans.Length > 1 || opB.XSpans.Length > 1)
                continue ;
            var lengthA = opA.XSpans.Min(a => a.Length) ;
            var lengthB = opB.XSpans.Min(a => a.Length) ;
            if (lengthA < 75 || lengthB < 75)
                continue ;
            var aBendTurn = opA.EndTurnAngle ;
            var bBendTurn = opB.EndTurnAngle ;
            if (Math.Abs(aBendTurn) < 1.31 || Math.Abs(bBendTurn) < 1.31)
                continue ;
            opA.GetProjectionInFlat(out var aPrecedeBase, out var aPrecedeBend, out var aFrontIsWindward) ;
            opB.GetProjectionInFlat(out var bPrecedeBase, out var bPrecedeBend, out var bFrontIsWindward) ;
            if (aFrontIsWindward != bFrontIsWindward)
                continue ;
            // The pair must lie within about 8 degrees of parallel (cos ≥ 0.99) and face the same
            // windward side.
            double cos = Math.Abs(Math.Cos(aPrecedeBase.AngleTo(aPrecedeBend) - bPrecedeBase.AngleTo(bPrecedeBend))) ;
            if (cos < 0.99)
                continue ;
            // a01 and b01 locate each bend's midpoint along the other bend's line. Both must fall
            // within 0..1, and the lines within 25 of each other.
            var a01 = aPrecedeBase.Midpoint(aPrecedeBend).SnappedLieOn(bPrecedeBase, bPrecedeBend) ;
            var b01 = bPrecedeBase.Midpoint(bPrecedeBend).SnappedLieOn(aPrecedeBase, aPrecedeBend) ;
            if (a01.Between(0, 1) && b01.Between(0, 1)
              && aPrecedeBase.DistToLine(bPrecedeBase, bPrecedeBend) <= 25)
            {
                // The dictionary caches the crash code per punch, so a punch appearing in several
                // hint entries is evaluated once. Entries whose punch yields code 0 get
                // CrossSectionCrashing set.
                var dict = new Dictionary<BPunch, bool>() ;
                foreach (var tup in opB.Hint.Punches)
                {
                    var punch = (BPunch) tup.Tool ;
                    if (!dict.TryGetValue(punch, out var ok))
                        dict[punch] = ok = opB.CrossSectionCrashCodePunch(punch) == 0 ;
                    if (ok)
                        tup.CrossSectionCrashing = true ;
                }
            }
        }
    }
    void DoAdjustKFactors()
    {
        // K-factor adjustment runs only when sequencing is automatic.
        if (!mTech.IsManualSequencing)
            new BendGAPAdjust(mPart, mFlags).Process() ;
    }
    bool DoY0ShadowSequence()
    {
        var save = mTech.Ops.ToList() ;
        // Fills positions from last to first. If any pick fails, the saved order is restored and
        // false is returned.
        for (var n = mTech.Ops.Count - 1 ; n >= 0 ; --n)
        {
            if (!PickY0ShadowBasedBend(n))
            {
                mTech.SetSequence(save) ;
                return false ;
            }
        }
        return true ;
    }
    void FixBGTransitionCrashes()
    {
        if (mRobotic)
            return ;
        // TDC transitions that crash are switched to DownButton. If the crash remains, each gauge
        // with zero pullback gets a pullback of 10 in Y.
        foreach (var op in mTech.Ops.Where(a => a.BGTransition == Sheaf.EBGTransition.TDC && a.ErrBGCrashTransition))
        {
            op.BGTransition = Sheaf.EBGTransition.DownButton ;
            if (op.ErrBGCrashTransition)
                foreach (var gauge in op.Gauges)
                    if (gauge.Pullback.IsZero)
                        gauge.SetPullback(new Vector3f(0, 10, 0)) ;
        }
    }
    void FixBGOvertravel()
    {
        if (mTech.BMachine.BGXManual)
            return ;
        // The placer is created once, at the first op with a stroke error. Ops it cannot place
        // have their gauges rested.
        BGPlacer placer = null ;
        foreach (var op in Ops)
        {
            if (op.IsSkipped || !op.ErrBGStroke)
                continue ;
            if (placer == null)
                placer = new(mTech, false) ;
            if (!placer.AutoPlace(op))
                op.RestGauges() ;
        }
    }
    static bool IsY0ShadowCrashing(BendOp op)
    {
        DRange[] spans  = op.XSpans.ToArray() ;
        DRange   span   = op.XFullSpan ;
        double   shtr   = op.Settings.BendToolShorterBy / 2 ;
        double   thick  = op.Owner.Thickness + 0.1 ;
        float    EarMax = op.Hint.MaxEarNotch ;
        foreach (var b2 in op.Y0Shadow)
        {
            bool ok = false ;
            // A shadow counts only if it reaches beyond ±(thickness+0.1) in X, and crashes if it
            // overlaps a span inset by half the shorter-by at each end.
            if (b2.XMin <= -thick || b2.XMax >= thick)
            {
                foreach (var drange in spans)
                {
                    if (b2.XMax < drange.Min + shtr || b2.XMin > drange.Max - shtr) continue ;
                    ok = true ;
                    break ;
                }
                // On spans longer than 200, a shadow with YMin above 10 inside the ear-notch zone
                // at either end is excused.
                if (ok && span.Length > 200 && b2.YMin > 10)
                {
                    if (b2.XMax < span.Min + EarMax + shtr || b2.XMin > span.Max - EarMax - shtr)
                        ok = false ;
                }
                if (ok)
                    return true ;
            }
        }
        return false ;
    }
    /// <summary>
    /// First collapses identical setups onto the later one and runs straddle merging. Two passes
    /// follow: overlapped merges across all ordered pairs, then plain merges across pairs with sj
    /// &gt; si. A merged setup is appended and its sources nulled, so it can merge again later in
    /// the same pass.
    /// </summary>
    void MergeSetups()
    {
        if (mKeepSetups || mFlags.Has(EDoFlags.DontMergeSetups) || Debug.GetBool(EDbg.DontMergeSetups))
            return ;
        var setups = mTech.Setups.ToList() ;
        if (mIncremental)
            setups.ForEach(a => a.StepsBefore = new()) ;
        foreach (var br in Ops)
            if (br.Setup is { Mounts.Count : 0 })
                br.Setup = null ;
        for (var i = setups.Count - 1 ; i >= 1 ; i--)
        {
            for (var j = 0 ; j < i ; j++)
            {
                if (setups[j].IdenticalTo(setups[i]))
                    setups[j].OpsUsing.ForEach(a => a.Setup = setups[i]) ;
            }
        }
        // merge setups
        StraddleMergeSetups() ;
        setups = mTech.Setups.ToList() ;
        for (int k = 0 ; k < 2 ; k++)
        {
            for (int si = 0 ; si < setups.Count ; si++)
            {
                for (int sj = 0 ; sj < setups.Count ; sj++)
                {
                    if (si == sj || k == 1 && sj < si)
                        continue ;
                    var sA = setups[si] ;
                    var sB = setups[sj] ;
                    if (sA == null || sB == null)
                        continue ;
                    var serverOps  = mTech.Ops.Where(a => a.Setup == sA).ToList() ;
                    var clientOps  = mTech.Ops.Where(a => a.Setup == sB).ToList() ;
                    // HeightAdjust takes the setups by reference, so the op lists are captured
                    // before it runs. The else branch uses them to return the ops to their
                    // original setups.
                    var heightadj  = HeightAdjust(ref sA, ref sB) ;
                    var merged     = k == 0 ? OverlappedMerge(sA, sB, out var dWX, out var dWY, heightadj)
                                            : Merge(sA, sB, out dWX, out dWY) ;
                    if (MoveToNewSetup(sA, sB, merged, dWX, dWY, k == 0, false))
                    {
                        var w = merged.BMachine.TableLength / 2 ;
                        var tr = new DRange(-w, w) ;
                        // A merged setup whose mount span falls outside the half-table range
                        // ±TableLength/2 is recentered.
                        if (!tr.Contains(merged.MountSpan))
                            merged.DoCenter(true) ;
                        setups[si] = setups[sj] = null ;
                        setups.Add(merged) ;
                    }
                    else
                    {
                        serverOps.ForEach(a => a.Setup = setups[si]) ;
                        clientOps.ForEach(a => a.Setup = setups[sj]) ;
                    }
                }
            }
        }
    }
    #endregion
}
