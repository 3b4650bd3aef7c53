/*
 * Holds a fold operation's settings for its ENW and ZBW tools, the X spans of its ZBW jaws,
 * lookups of neighbouring ops, prebend phasing, manual steps and side merge or split. Most setters
 * follow one pattern: update a flag or field, mark the affected status with Dirty, raise a
 * property event with PFire and often set mTech.CodeDirty. Several values are cached and computed
 * on first read, using NaN or null as the "not yet computed" marker. Each write to ZBWLeft or
 * ZBWRight reruns BackDuringZBWEngage on every op of the tech. Merging or splitting sides rebuilds
 * a FoldSeqRequest from the tech and hands it to FTooler.Retool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Flux;
using Flux.Internal;
using static System.Math;
using static Flux.FoldExtensions;

#nullable enable
namespace Flux
{
    /// <summary>
    /// A folding operation to lift the sheet from below the blade, fold it to a bend 
    /// (if there is one at this flex), then lower it before the next folding operation.
    /// </summary>
    public sealed partial class FoldOp : FSimStage, ISheafSite
    {
        /// <summary>
        /// A skipped op reports false whatever the stored flag says.
        /// </summary>
        public bool UsesENWForPreBend {
            get => !IsSkipped && (mFlags & EFlags.UsesENWForPreBend) != 0;
            set {
                // Set returning false means there is no change, so none of the air-gap handling
                // below runs.
                if (!Set(EFlags.UsesENWForPreBend, value)) return;
                _foldedBoundNearMC = Bound3.Empty;
                // The custom gap has to be saved before AirGap is reset to the standard gap two
                // lines below, or the value would be lost.
                if (HasCustomAirGap) // Save ENW gap if set
                    mCustomAirGap = AirGap;
                if (value)
                    BladeAvoidance = Vector3f.Zero;
                AirGap = mTech.StdAirGap;
                UseTwoStrokesForAirGap = false;
                // When ENW prebend is switched off, a custom gap saved earlier (not NaN) is
                // restored together with two-stroke mode; otherwise the standard gap set above
                // stays.
                if (!value && !double.IsNaN(mCustomAirGap)) // Restore custom gap from ENW gap
                {
                    AirGap = mCustomAirGap;
                    UseTwoStrokesForAirGap = true;
                }
                Dirty(EFStatus.ENWPrebend, EFDirty.PhaseList | EFDirty.PoseSheet);
                PFire(EProp.FOUsesENWForPreBend);
            }
        }
        public bool UsesENWForRegrip {
            get => !IsSkipped && (mFlags & EFlags.UsesENWForRegrip) != 0;
            set {
                Set(EFlags.UsesENWForRegrip, value);
                mTech.CodeDirty = true;
            }
        }
        public bool UseTwoStrokesForAirGap {
            // Two-stroke mode only counts while a custom air gap exists, even if the flag is still
            // set.
            get => HasCustomAirGap && (mFlags & EFlags.TwoStrokesAirGap) != 0;
            set {
                Set(EFlags.TwoStrokesAirGap, value);
                Dirty(EFStatus.StepList);
                PFire(EProp.FOUseTwoStrokesForAirGap);
                mTech.CodeDirty = true;
            }
        }

        public bool ENWDownRadius {
            get => Get(EFlags.ENWDownRadius);
            set
            {
                // Only a down fold with a radius bend can use this option; for any other op the
                // write is ignored.
                if (!IsDownFold) return;
                if (!IsRadiusBend) return;
                if (ENWDownRadius == value) return;
                // Looks up the first machine ENW tool for negative bends; when switching on
                // without such a tool, the setter returns before changing anything.
                var tool = mTech.FMachine.ENWTools.FirstOrDefault(a => a.ForNegativeBend);
                if (value)
                {
                    if (tool is null) return;
                    // Setting both jaws to NaN makes ZBWCode report no ZBW, so the ZBW tool is
                    // dropped in favour of the ENW tool.
                    ZBWLeft = ZBWRight = float.NaN;
                    AirGap = Tech.StdAirGapForBumping;
                    BladeAvoidance = Vector3f.Zero;
                }
                // The tech's ENW tool is replaced by the negative-bend tool when no tool is
                // selected or the current one is not for negative bends. This runs on switch-off
                // too, where the name may become null if no such tool exists.
                if (!mTech.ENWTool?.ForNegativeBend ?? true)
                    mTech.ENWToolName = tool?.Name;
                Set(EFlags.ENWDownRadius, value);

                Dirty(EFStatus.UJawCrash | EFStatus.BladeCrash | EFStatus.ENWCrash | EFStatus.AirHemming | EFStatus.StepList);
                PFire(EProp.FOENWDownRadius);
                mTech.PFire(EProp.FTENWDownRadius);
                mTech.CodeDirty = true;
            }
        }

        public bool UsesZBWTool => ZBWCode != FZCode.EZBW.None;

        /// <summary>
        /// Splits the op's flexes into at most two sets. Each flex starts as its own island,
        /// ordered by left X bound, and hard-bound islands are merged. With more than one island
        /// left, the split falls after the pair whose value has the smallest AnDist.
        /// </summary>
        public List<List<E3Flex>> UngroupSets {
            get {
                var xfm = ZeroPoseSheet;
                var result = new List<List<E3Flex>>();
                var islands = Flexes.Select(a => new FGroup(this, a, xfm)).OrderBy(a => a.Bound.XMin).ToList();
                // Pairs are scanned from the right. A later island that is hard-bound to an
                // earlier one is folded into it and removed from the list.
                for (int i = islands.Count - 1; i >= 1; i--)
                    for (int j = 0; j < i; j++)
                        if (islands[j].Flexes[0].IsHardBoundTo(islands[i].Flexes[0]))
                        {
                            islands[j].Bound.Union(islands[i].Bound);
                            islands[j].Flexes.AddRange(islands[i].Flexes);
                            islands.RemoveAt(i);
                            break;
                        }
                // No split is possible with a single island, so all flexes go into one set.
                if (islands.Count <= 1)
                    result.Add(Flexes.ToList());
                else
                {
                    var nextgroup = LinqExtensions.MinIndex(
                        islands.SelectPair((a, b) => Math.Min(a.Start, b.End)).ToList(), a => a.AnDist());
                    // nextgroup is the index of the chosen pair. Islands 0..nextgroup form the
                    // first set and the rest the second; for example nextgroup 1 with four islands
                    // gives islands 0–1 and 2–3.
                    result.Add(islands.Take(nextgroup + 1).SelectMany(a => a.Flexes).ToList());
                    result.Add(islands.Skip(nextgroup + 1).SelectMany(a => a.Flexes).ToList());
                }
                return result;
            }
        }
        /// <summary>
        /// Walks backwards through Tech.Ops, treating SeqNo as this op's index and wrapping at the
        /// start. With 5 ops and SeqNo 0, the first candidate is (0+5-1)%5 = 4. If every op is
        /// skipped, this op is returned.
        /// </summary>
        public FoldOp? ValidPrevOp {
            get {
                if (Tech?.Ops is null) return null;
                var opsCount = Tech.Ops.Count;
                for (int i = 1, n = opsCount; i <= n; i++)
                {
                    var op = Tech.Ops[(SeqNo + n - i) % n];
                    if (!op.IsSkipped)
                        return op;
                }
                return this;
            }
        }
        /// <summary>
        /// Same as ValidPrevOp, but walks forwards; from the last op, (SeqNo+1)%n wraps to index 0.
        /// </summary>
        public FoldOp? ValidNextOp {
            get {
                if (Tech?.Ops is null) return null;
                var opsCount = Tech.Ops.Count;
                for (int i = 1, n = opsCount; i <= n; i++)
                {
                    var op = Tech.Ops[(SeqNo + i) % n];
                    if (!op.IsSkipped)
                        return op;
                }
                return this;
            }
        }
        public DRange[] XSpans {
            get {
                // Both arrays are filled by ComputeXSpans, so a missing unmerged array forces a
                // recompute even when merged spans exist.
                if (mXSpans is null || mUnmergedXSpans is null)
                    ComputeXSpans();
                return mXSpans;
            }
            set {
                mXSpans = value;
            }
        }

        public DRange[] UnmergedXSpans {
            get {
                // XSpans is read only for its side effect of filling mUnmergedXSpans.
                var x = XSpans;
                return mUnmergedXSpans;
            }
            set {
                mUnmergedXSpans = value;
            }
        }/// <summary>
         /// Gets the span int x of ZBW jaws.
         /// </summary>
        public DRange XSpanMC => new DRange(XSpans).Translated(MappingPt.X);

        /// <summary>
        /// Gets a PoseSheet with all poses zero for this op. For simplicity we assume that this FoldOp sits at MachineCoords.
        /// </summary>
        public PoseSheet ZeroPoseSheet => _zeroPoseSheet ??= Tech.CreatePoseSheet(SeqNo, 0);
        // ZBW support.
        public float ZBWLeft {
            // NaN means this side has no ZBW jaw. ZBWCode reads that to choose the tool code.
            get => mZBWLeft;
            set
            {
                mZBWLeft = value;
                // With a jaw removed, the avoidance offsets no longer apply and are reset.
                if (float.IsNaN(value))
                    ZBWAvoidDisengage = ZBWAvoidEngage = Point3.Zero;
                Dirty(EFDirty.ZBW);
                // A jaw change can alter crashes for any op, so avoidance offsets are recomputed
                // across all ops of the tech.
                mTech.Ops?.ForEach(a => a.BackDuringZBWEngage());
            }
        }
        public float ZBWRight {
            get => mZBWRight;
            set
            {
                mZBWRight = value;
                if (float.IsNaN(value))
                    ZBWAvoidDisengage = ZBWAvoidEngage = Point3.Zero;
                Dirty(EFDirty.ZBW);
                mTech.Ops?.ForEach(a => a.BackDuringZBWEngage());
            }
        }

        /// <summary>
        /// Sets ZBW avoidance offsets only when this op uses a ZBW tool, flags a ZBW or frame
        /// crash, and has a folded bound near the machine coordinates with ZMin of at least -0.1.
        /// </summary>
        public void BackDuringZBWEngage()
        {
            if (mTech.Ops is null || Section is null) return;
            var machine = mTech.FMachine;
            if (!UsesZBWTool || !ErrZBWFrameCrash || FoldedBoundNearMC.ZMin < -.1)
                return;
            // Try phases. If none crashes, then try no return
            var phases = GetCrashPhase(ECrashTest.ZBWOrFrame, nullOK: true);
            // A null result means no crash phase was found, so the offsets are left unchanged.
            if (phases is null)
                return;
            if (phases.Item1 == EFPhase.ZBWBladeSlideEngage)
            {
                var xyBoundAtMC = this.FlatBoundNearMC;
                // The offset applies only when the flat part reaches beyond Y 155. Example: YMax
                // 180.4 and ZMax 20 give Y = 150-180 = -30 and Z = 30, clamped between Thickness
                // and OpenHeight-5.
                if (xyBoundAtMC.YMax > 155)
                {
                    // If the previous op in the section already retracted the part on disengage,
                    // that same offset is reused for engage.
                    if (!IsSectionStart && PrevOp.PartRetractZBWDisengage)
                        ZBWAvoidEngage = PrevOp.ZBWAvoidDisengage;
                    else
                    {
                        ZBWAvoidEngage = Geo.P3(0, 150 - xyBoundAtMC.YMax.Round(), (xyBoundAtMC.ZMax.Round() + 10).Clamp(Thickness, machine.OpenHeight - 5));
                        if (FlatBoundAboveBP.YMin < 0)
                            ZBWAvoidEngage = ZBWAvoidEngage.Move(0, 5 + FlatBoundAboveBP.YMin.Round(2), 0);
                    }
                }
                // The crash test is rerun with the new engage offset, so a later disengage crash
                // can still be handled below.
                phases = GetCrashPhase(ECrashTest.ZBWOrFrame, nullOK: true);
            }
            if (phases is not null && phases.Item1 == EFPhase.ZBWBladeSlideDisengage)
            {
                var xyBound = this.FoldedBoundNearMC;
                if (xyBound.YMax > 155)
                    ZBWAvoidDisengage = Geo.P3(0, 150 - xyBound.YMax.Round(), (xyBound.ZMax.Round() + 10).Clamp(Thickness, machine.OpenHeight - 5));
                // This Y shift is applied whether or not the YMax > 155 offset above was set.
                if (FoldedBoundAboveBP.YMin < 0)
                    ZBWAvoidDisengage = ZBWAvoidDisengage.Move(0, 5 + FoldedBoundAboveBP.YMin.Round(2), 0);
            }
        }
        public Point3 ZBWAvoidEngage {
            get => mZBWAvoidEngage;
            set
            {
                mZBWAvoidEngage = value;
                Dirty(EFDirty.ZBW);
            }
        }
        public Point3 ZBWAvoidDisengage {
            get => mZBWAvoidDisengage;
            set
            {
                mZBWAvoidDisengage = value;
                Dirty(EFDirty.ZBW);
            }
        }

        /// <summary>
        /// A Y offset below -0.1 means the part is pulled back in Y before the blade moves.
        /// </summary>
        public bool PartRetractZBWEngage => ZBWAvoidEngage.Y < -.1;
        public bool PartRetractZBWDisengage => ZBWAvoidDisengage.Y < -.1;
        public ZBWBlade? ZBWBlade {
            get {
                if (!UsesZBWTool) return null;
                var mounts = ZBWMounts;
                if (mounts.Length == 0) return null;
                // Uses the blade named by the first active mount. If no machine blade has that
                // name, it falls back to the machine's first blade, which may be null.
                var result = mTech.FMachine.ZBWBlades.FirstOrDefault(a => a.Name == mounts[0].Blade);
                return result ?? mTech.FMachine.ZBWBlades.FirstOrDefault();
            }
        }
        public float ZBWHeight {
            get {
                // NaN marks the height as not yet computed. Without a blade it is cached as 0;
                // otherwise it is blade height plus carrier height.
                if (float.IsNaN(_zbwHeight))
                {
                    _zbwHeight = 0F;
                    var blade = ZBWBlade;
                    if (blade is not null)
                        _zbwHeight = blade.Height + mTech.FMachine.ZBW.CarrierHeight;
                }
                return _zbwHeight;
            }
        }
        /// <summary>
        /// Maps ZBWCode to 0 for left, 1 for right and 2 for both. Codes not listed, including no
        /// ZBW, read as 0.
        /// </summary>
        public int ZBWBladeSide {
            get {
                switch (ZBWCode)
                {
                    case FZCode.EZBW.BotLeft:
                    case FZCode.EZBW.TopLeft:
                    case FZCode.EZBW.ExtBotLeft:
                    case FZCode.EZBW.ExtTopLeft:
                        return 0;
                    case FZCode.EZBW.BotRight:
                    case FZCode.EZBW.TopRight:
                    case FZCode.EZBW.ExtBotRight:
                    case FZCode.EZBW.ExtTopRight:
                        return 1;
                    case FZCode.EZBW.BotBoth:
                    case FZCode.EZBW.TopBoth:
                        return 2;
                    default: return 0;
                }
            }
            set
            {
                // BladeLimitFlags 1 aligns the jaw with the span's inner edge and 2 with its outer
                // edge. Any other value chooses by NeedsJoinedBlades. Value 2 uses the first span
                // for the left jaw and the last span for the right jaw; otherwise both jaws use
                // the whole span.
                var flags = BladeLimitFlags;
                var lSpan = XSpanMC;
                var rSpan = XSpanMC;
                if (value == 2)
                {
                    lSpan = XSpans[0].Translated(MappingPt.X);
                    rSpan = XSpans.Last().Translated(MappingPt.X);
                }
                if (value == 0 || value == 2)
                {
                    var mount = GetOrMakeZBWMount(IsDownFold ? ZBWMount.EKind.BotLeft : ZBWMount.EKind.TopLeft);
                    // A positive start of the mount's first span offsets the jaw position;
                    // otherwise the offset is 0.
                    var zero = mount.Spans.First().Min > 0 ? mount.Spans.First().Min : 0;
                    switch (flags)
                    {
                        case 1:
                            // Example: lSpan.Min 100, zero 0, mount length 50 gives ZBWLeft 151.
                            ZBWLeft = lSpan.Min + zero + mount.Length + 1;
                            break;
                        case 2:
                            ZBWLeft = lSpan.Max + zero - 1;
                            break;
                        default:
                            if (NeedsJoinedBlades)
                                ZBWLeft = lSpan.Min + zero + mount.Length + 1;
                            else
                                ZBWLeft = lSpan.Max + zero - 1;
                            break;
                    }
                    if (value != 2)
                        ZBWRight = float.NaN;
                }
                // Joined blades always need a right jaw, even when only the left side was
                // requested.
                if (value == 1 || value == 2 || NeedsJoinedBlades)
                {
                    var mount = GetOrMakeZBWMount(IsDownFold ? ZBWMount.EKind.BotRight : ZBWMount.EKind.TopRight);
                    var zero = mount.Spans.First().Min > 0 ? mount.Spans.First().Min : 0;
                    switch (flags)
                    {
                        case 1:
                            ZBWRight = rSpan.Min - zero + 1;
                            break;
                        case 2:
                            ZBWRight = rSpan.Max - zero - mount.Length - 1;
                            break;
                        default:
                            if (NeedsJoinedBlades)
                                ZBWRight = rSpan.Max - zero - mount.Length - 1;
                            else
                                ZBWRight = rSpan.Min - zero + 1;
                            break;
                    }
                    // The left jaw is cleared only when the right side alone was requested, so
                    // left-plus-joined keeps both jaws.
                    if (value != 2 && value != 0)
                        ZBWLeft = float.NaN;
                }

                // Keeps the right jaw at least 1 above the left. Example: left 151 and right 140
                // become 151 and 152.
                if (!ZBWLeft.IsNaN() && !ZBWRight.IsNaN())
                    ZBWRight = Math.Max(ZBWLeft + 1, ZBWRight);
            }
        }



        /// <summary>
        /// Lazily computes both insert and extract clearances on the first read while the value is
        /// NaN. Pass 0 gives insert and pass 1 gives extract.
        /// </summary>
        public float ZBWInsertClearance {
            get
            {
                if (mZBWInsertClearance.IsNaN())
                {
                    if (!UsesZBWTool)
                    {
                        mZBWInsertClearance = 0;
                        mZBWExtractClearance = 0;
                    }
                    else
                    {
                        var machine = mTech.FMachine;
                        // These are starting heights, used when no active mount raises them.
                        double maxBladeHeight = 36;
                        double maxBotBladeHeight = 32;
                        double gap = machine.ZBW.CarrierHeight;
                        double h;
                        foreach (var other in mTech.ZBWMounts)
                        {
                            // Only mounts whose side has a jaw position count toward the blade
                            // heights.
                            var v = other.IsLeft ? ZBWLeft : ZBWRight;
                            if (v.IsNaN()) continue;
                            if (other.IsLeft && ZBWLeft.IsNaN()) continue;
                            if (!other.IsLeft && mZBWRight.IsNaN()) continue;
                            var blade = machine.ZBWBlades.FirstOrDefault(a => a.Name == other.Blade);
                            // A blade name not found on the machine is treated as height 20. Each
                            // mount's blade height plus carrier height raises the bottom maximum
                            // for bottom mounts or the top gap for top mounts.
                            maxBladeHeight = (blade is not null ? blade.Height : 20) + machine.ZBW.CarrierHeight;
                            if (other.IsBottom)
                            {
                                maxBotBladeHeight = Math.Max(maxBotBladeHeight, maxBladeHeight);
                            }
                            else
                                gap = Math.Max(gap, maxBladeHeight);
                        }
                        // gap becomes the vertical room left between the blade beams once the
                        // tallest top blade stack is taken away.
                        gap = machine.BladeGapZ - gap;
                        for (int pass = 0; pass < 2; pass++)
                        {
                            var bound = pass == 0 ? MCSideBound0 : MCSideBound1;
                            bound.Union(SidewallBoundAfterPushIn);
                            // Clearance is half of the room left after the bottom blades and the
                            // part's Z extent. Example: gap 160, bottom 32, extent 60 gives
                            // (160-32-60)/2 = 34.
                            var clearance = (float)((gap - maxBotBladeHeight - (bound.ZMax - bound.ZMin)) / 2);
                            if (clearance < 0)
                            {
                                bound = SidewallBoundAfterPushIn;
                                clearance = (float)((gap - maxBotBladeHeight - (bound.ZMax - bound.ZMin)) / 2);
                            }
                            if (clearance < 0)
                            {
                                clearance = (float)(10 - (IsDownFold ? mTech.Thickness : 0));
                            }
                            // The cap depends on maxBladeHeight as last set in the mount loop, or
                            // its default 36 when no mount counted: under 20 above the carrier it
                            // is 30, otherwise 20.
                            var mostClearance = maxBladeHeight - machine.ZBW.CarrierHeight < 20 ? 30 : 20;
                            if (clearance > mostClearance) clearance = (float)(mostClearance - (IsDownFold ? mTech.Thickness : 0));
                            // Down folds measure from the bound's top, up folds from its bottom.
                            // The result is clamped between MinClearance and 200.
                            h = IsDownFold ? bound.ZMax + clearance : -bound.ZMin + clearance;
                            h = h.Clamp(MinClearance(pass), 200);

                            if (pass == 0)
                                mZBWInsertClearance = (float)h;
                            else
                                mZBWExtractClearance = (float)h;
                        }

                        // Returns a minimum only for the extract pass of up folds. Example with
                        // the defaults: MCSideBound1.YMax 170 > 160 and ZBWHeight 40 < 74 gives d
                        // = 34. The T7020 machine kind uses its own thresholds.
                        float MinClearance(int pass)
                        {
                            float d = 0;
                            if (!Op.IsDownFold && pass == 1)
                            {
                                float standardClearanceHeight = 47;
                                var standardClearanceY = 135;
                                float wideClearanceHeight = 160;
                                var wideClearanceY = 74;
                                if (Tech.FMachine.Kind == FoldMachine.EKind.T7020)
                                {
                                    standardClearanceHeight = 28;
                                    standardClearanceY = 300;
                                    wideClearanceHeight = 300;
                                    wideClearanceY = 37;
                                }
                                if (MCSideBound1.YMax > wideClearanceHeight && Op.ZBWHeight < wideClearanceY)
                                    d = wideClearanceY - Op.ZBWHeight;
                                else if (MCSideBound1.YMax > standardClearanceY && Op.ZBWHeight < standardClearanceHeight)
                                    d = standardClearanceHeight - Op.ZBWHeight;
                            }
                            return d;
                        }
                    }
                }
                return mZBWInsertClearance;
            }
            set
            {
                // A value set here stays in place until the field is NaN again, so it overrides
                // the computed one.
                Dirty(EFDirty.ZBW);
                mZBWInsertClearance = value;
            }
        }
        public float ZBWExtractClearance {
            get
            {
                // Extract clearance is only computed by the insert getter, so it is read for that
                // side effect.
                if (mZBWExtractClearance.IsNaN()) _ = ZBWInsertClearance; // Compute as side-effect
                return mZBWExtractClearance;
            }
            set
            {
                Dirty(EFDirty.ZBW);
                mZBWExtractClearance = value;
            }
        }
        /// <summary>
        /// Maps ZBWCode to mount kinds, with two kinds for the Both codes, and looks up the tech's
        /// mount of each kind. Kinds with no mount are dropped, so the array may be shorter or
        /// empty.
        /// </summary>
        public ZBWMount[] ZBWMounts {
            get
            {
                var lst = new List<ZBWMount.EKind>();
                switch (ZBWCode)
                {
                    case FZCode.EZBW.BotLeft:
                    case FZCode.EZBW.ExtBotLeft: lst.Add(ZBWMount.EKind.BotLeft); break;
                    case FZCode.EZBW.BotBoth: lst.AddM(ZBWMount.EKind.BotLeft, ZBWMount.EKind.BotRight); break;
                    case FZCode.EZBW.BotRight:
                    case FZCode.EZBW.ExtBotRight: lst.Add(ZBWMount.EKind.BotRight); break;
                    case FZCode.EZBW.TopLeft:
                    case FZCode.EZBW.ExtTopLeft: lst.Add(ZBWMount.EKind.TopLeft); break;
                    case FZCode.EZBW.TopBoth: lst.AddM(ZBWMount.EKind.TopLeft, ZBWMount.EKind.TopRight); break;
                    case FZCode.EZBW.TopRight:
                    case FZCode.EZBW.ExtTopRight: lst.Add(ZBWMount.EKind.TopRight); break;
                }
                return lst.Select(a => mTech.ZBWMounts.FirstOrDefault(b => b.Kind == a)).NonNull().ToArray();
            }
        }
        public FZCode.EZBW ZBWCode {
            get
            {
                // Bit 1 means a left jaw is set, bit 2 a right jaw, bit 4 a down fold; the sum
                // indexes sCodes. A skipped op always uses index 0.
                int i = 0;
                if (!IsSkipped)
                {
                    if (!float.IsNaN(mZBWLeft)) i |= 1;
                    if (!float.IsNaN(mZBWRight)) i |= 2;
                    if (IsDownFold) i |= 4;
                }
                return sCodes[i];
            }
        }


        /// <summary>
        /// Needs an R-axis lift when the op does not start its section, the section does not grip
        /// with a rotor, a reverse move is warned, and the gripper rises more than the sheet
        /// thickness since the previous op.
        /// </summary>
        public bool NeedsRAxisLift => !IsSectionStart
            && Section.GripType != FZCode.EGrip.Rotor
            && WarnReverseMove
            && GripperPos.Z - PrevOp.GripperPos.Z > mTech.Thickness;
        /// <summary>
        /// Phases[0] of 0 marks the first phase of a split flex and 1 the second phase.
        /// </summary>
        public bool IsPreBend => Flexes[0].PhaseSplits.Count > 0 && Phases[0] == 0;
        public bool IsPostBend => Flexes[0].PhaseSplits.Count > 0 && Phases[0] == 1;
        /// <summary>
        /// Reads the angle reached at the first split. Example: spine angle π/2 and split 0.5 give
        /// π - π/4 = 3π/4; an unsplit flex gives 0.
        /// </summary>
        public double PrebendAngle {
            get
            {
                var flex = Flexes[0];
                if (flex.PhaseCount > 1)
                    return PI - flex.Spine.Angle * flex.PhaseSplits[0];
                return 0;
            }
            set
            {
                var flex = Flexes[0];
                if (PrebendAngle.EQ(value, 0.001)) return;
                // phase = (value - π) / (-spine angle), the inverse of the getter. Example: 3π/4
                // with spine angle π/2 gives 0.5.
                double a0 = PI, duration = PI - flex.Spine.Angle, phase = (value - a0) / (duration - a0);
                var m = Section.Ops;
                HashSet<FoldOp> ops = new HashSet<FoldOp>();
                // Every op sharing any of these flexes gets the same single split on each of its
                // flexes, so the ops stay consistent.
                foreach (var f in Flexes)
                {
                    ops.AddRange(mTech.Ops.Where(op => op.Flexes.Contains(f)));
                }
                ops.ForEach(op =>
                {
                    op.Flexes.ForEach(a => a.PhaseSplits = new double[] { phase });
                });

                PFire(EProp.FOPrebendAngle);
                mTech.CodeDirty = true;
                Section.Ops = m; // push change back to view model
            }
        }
        /// <summary>
        /// Gets the phasing composition of this op.
        /// baring the ENW's modification. It's only modified by the ENW, so we make it immutable for thread safe sake.
        /// </summary>
        public int[] Phases {
            // Defaults to one 0 per flex the first time it is read.
            get => mPhases??= _flexes.Select(a => 0).ToArray();
            init => mPhases = value;
        }

        internal List<ManualStep> ManualSteps => mManualSteps ??= new List<ManualStep>();

        public float CustomJawZHem
        {
            get
            {
                // NaN means no custom value, so the hem data default is cached on first read.
                if (float.IsNaN(mCustomJawZHem)) mCustomJawZHem = HemData.JawZHem;
                return mCustomJawZHem;
            }
            set
            {
                // Stored values are clamped into the hem data range.
                mCustomJawZHem = FloatExtensions.Clamp(value, HemData.JawZHemRange);
                mTech.CodeDirty = true;
            }
        }
        public bool SpecialHeelHem => Section.UseLeftHorn || Section.UseRightHorn || UsesENWTool || HemWithENW300 || HemWithWiderJaw;
        public bool IsJawCompDifferent(FoldOp other)
        {
            // Any difference in jaw composition, gap sizes, gap indices or secondary gaps counts
            // as a different jaw setup.
            return !JawComposition.EQ(other.JawComposition) || !LeftGap.EQ(other.LeftGap) || !RightGap.EQ(other.RightGap) || LeftGapIdx != other.LeftGapIdx || RightGapIdx != other.RightGapIdx
                    || MiscExtensions1.AnDiff(LeftGap1, other.LeftGap1) || MiscExtensions1.AnDiff(RightGap1, other.RightGap1);
        }
        public void AddManualStep(FZCode.EAxis axis, double shift, double foldLie, int index = -1)
        {
            ManualStep step = new ManualStep() { Op = this, Axis = axis, Shift = shift, FoldLie = foldLie };
            // An index that is negative or past the end appends the step instead of inserting it.
            if (index < 0 || index > ManualSteps.Count)
                ManualSteps.Add(step);
            else
                ManualSteps.Insert(index, step);
            Dirty(EFStatus.All);
        }
        public void RemoveManualStep(int index)
        {
            // At least one manual step is always kept; removal is ignored when only one is left.
            if (ManualSteps.Count <= 1) return;
            ManualSteps.RemoveAt(index);
            Dirty(EFStatus.StepList);
        }
        public void ResetManualSteps()
        {
            // Resetting leaves exactly one zero step on this op's X axis.
            ManualSteps.Clear();
            AddManualStep((FZCode.EAxis)this.GetFZ31AxisX(), 0, 0);
        }

        public void ACBDirty()
            => mACB?.Reset();
        internal void AddPreBendFZ(int index, double angle)
        {
            // The stored sign is negative for down folds and flips again on a flipped section of a
            // non-rotary tech. Example: a down fold on a flipped non-rotary section stores +angle.
            double s = IsDownFold ? -1 : 1;
            if (!mTech.Rotary && Section.IsFlipped)
                s = -s;
            // Both lists are created together, which is why _anglePre can be used without a null
            // check.
            if (_fzIndexPre is null)
            {
                _fzIndexPre = new List<int>();
                _anglePre = new List<double>();
            }
            _fzIndexPre.Add(index);
            _anglePre!.Add(angle * s);
        }
        /// <summary>
        /// Merge with previous side. Only available to op 0 in a section, which must exist
        /// </summary>
        public void MergeWithPreviousSide() // The side that it is merged with must exist
        {
            // Only a section's first op can merge, and never in the first section, because the
            // earlier side it joins must exist.
            if (!IsSectionStart) return;
            var request = new FoldSeqRequest(Tech);
            var foldSide = Tech.Sections.ToList().IndexOf(Section);
            if (foldSide <= 0) return;
            var requestSide = request.Sides[foldSide];
            // This side's request is joined onto the previous side's, then its own entry is
            // removed before retooling.
            request.Sides[foldSide - 1].Concat(requestSide);
            request.Sides.RemoveAt(foldSide);
            FTooler.Retool(Tech, request);
        }
        internal void ResetPreBendFZs() { _fzIndexPre = null; _anglePre = null; }
        public void SplitSideHere()
        {
            // Splitting at a section's first op would leave an empty side, so nothing happens
            // there.
            if (IsSectionStart) return;
            var request = new FoldSeqRequest(Tech);
            var foldSide = Tech.Sections.ToList().IndexOf(Section);
            var foldOp = Section.Ops.IndexOf(this);
            var requestSide = request.Sides[foldSide];
            // The ops from this op's index onward become a new side placed right after the current
            // one, and then the tech is retooled.
            var split = requestSide.Split(foldOp);
            request.Sides.Insert(foldSide + 1, split);
            FTooler.Retool(Tech, request);

        }
    }
}
