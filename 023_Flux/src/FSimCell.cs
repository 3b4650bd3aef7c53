/*
 * Backs one cell of a simulation status grid, tied to one stage and one row (flange, gauge, blank
 * holder, blade, part handling, ACB). Three static tables drive it: the row's list of status
 * flags, an icon name per flag and a text id per flag. Icon and Severity pick the first set flag
 * in the row's list, and Tooltip builds a Markdown list from every set flag plus row-specific
 * detail lines. OnClick moves the simulation frame to the relevant step and sets BHub.Selection to
 * a proxy for that row's tool. In developer mode the static constructor checks that the three
 * tables agree with each other.
 */
namespace Flux;

using Flux.Internal;

/// <summary>
/// A cell shows a stage's state for one row. Stages that are FoldOp get skip handling, tool icons,
/// detail lines and crash navigation, while other stages mostly forward clicks back to themselves.
/// </summary>
internal class FSimCell(FSimStage stage, ESRow row)
    : DorlaNiaCell
{
    private readonly FSimStage mStage = stage;
    private ESRow mRow = row;

    /// <summary>
    /// Maps a status flag to an icon name. Several flags share a name, for example NoPlier and
    /// NoErgoPlier both give "no-plier". GetBitIcon tests keys with a bitwise AND rather than an
    /// exact lookup.
    /// </summary>
    private static readonly Dictionary<EFStatus, string> sCIcons = new()
    {
        { EFStatus.IconExplosion, "explosion" },
        { EFStatus.IconOverload, "overload" },
        { EFStatus.ErrOffCenter, "offcenter2" },
        { EFStatus.WarnOffCenter, "offcenter" },
        { EFStatus.NoPlier, "no-plier" },
        { EFStatus.NoErgoPlier, "no-plier" },
        { EFStatus.IconHand, "hand" },
        { EFStatus.BGMissing, "exclaim" },
        { EFStatus.IconOvertravel, "overtravel" },
        { EFStatus.KB40Load, "asterisk" },
        { EFStatus.KB40OtherSide, "asterisk2" },
        { EFStatus.WeakPlier, "weak-plier" },
        { EFStatus.WeakErgoPlier, "weak-plier" },
        { EFStatus.BGUnnecessary, "missing" },
        { EFStatus.IconSpanTooShort, "span-too-short" },
        { EFStatus.AirHemming, "airhem" },
        { EFStatus.IconExplosion2, "explosion2" },
        { EFStatus.IconSpanShort, "span-short" },
        { EFStatus.ZBWExcess, "trefoil" },
        { EFStatus.CustomAirGap, "airgap" },
        { EFStatus.FrontGrip, "front-grip" },
        { EFStatus.BottomGrip, "bottom-grip" },
        { EFStatus.Use2Rotations, "two-rotations" },
        { EFStatus.Use3Rotations, "three-rotations" },
        { EFStatus.WeakGripper, "weak-grip" },
        { EFStatus.RotorWeak, "rotor-slip-warn" },
        { EFStatus.GripperOverrun, "overtravel" },
        { EFStatus.NoGripper, "invalid-grip" },
        { EFStatus.RotorSlip, "rotor-slip-err" },
        { EFStatus.RotateOverflow, "rotor-overflow" },
        { EFStatus.PartOverturn, "flip-vertical" },
        { EFStatus.ReverseMove, "reverse" },
        { EFStatus.RotorGrip, "rotor-grip" },
    };

    /// <summary>
    /// Maps a status flag to a text id for the tooltip. An id of 0 means the flag gets no tooltip
    /// line, as for KB40Load, KB40OtherSide and CustomAirGap. Some flags share an id: BGDisengaged
    /// and FGDisengaged both use 306, and GripENWCrash and GripENWCrash2 both use 332.
    /// </summary>
    private static readonly Dictionary<EFStatus, int> sErrId = new()
    {
        { EFStatus.CFrameCrash, 301 },
        { EFStatus.PartPartCrash, 189 },
        { EFStatus.MCOverload, 312 },
        { EFStatus.ErrOffCenter, 1185 },
        { EFStatus.WarnOffCenter, 1186 },
        { EFStatus.BGCrash, 193 },
        { EFStatus.FGCrash, 1069 },
        { EFStatus.ZBWGaugingCrash, 913 },
        { EFStatus.BGDisengaged, 306 },
        { EFStatus.FGDisengaged, 306 },
        { EFStatus.BGMissing, 233 },
        { EFStatus.BGStroke, 4397 },
        { EFStatus.WeakPlier, 908 },
        { EFStatus.NoPlier, 909 },
        { EFStatus.WeakErgoPlier, 8001 },
        { EFStatus.NoErgoPlier, 8000 },
        { EFStatus.BGUnnecessary, 1070 },
        { EFStatus.UJawCrash, 201 },
        { EFStatus.HornCrash, 920 },
        { EFStatus.LJawCrash, 202 },
        { EFStatus.ENWCrash, 204 },
        { EFStatus.ENWPlateCrash, 205 },
        { EFStatus.UJawCrashOverbend, 228 },
        { EFStatus.LJawCrashOverbend, 229 },
        { EFStatus.ENWCrashOverbend, 230 },
        { EFStatus.ENWPlateCrashOverbend, 231 },
        { EFStatus.SpanTooShort, 209 },
        { EFStatus.AirHemming, 1188 },
        { EFStatus.SpanShort, 210 },
        { EFStatus.BladeCrash, 216 },
        { EFStatus.ZBWBladeCrash, 217 },
        { EFStatus.ZBWFrameCrash, 324 },
        { EFStatus.ZBWOverrun, 1059 },
        { EFStatus.BladeOverload, 311 },
        { EFStatus.ZBWTooShort, 295 },
        { EFStatus.ZBWExcess, 1190 },
        { EFStatus.ZBWShort, 296 },
        { EFStatus.TableCrash, 266 },
        { EFStatus.RotorCrash, 874 },
        { EFStatus.RFrameCrash, 1090 },
        { EFStatus.RotorSlip, 923 },
        { EFStatus.RotateOverflow, 1062 },
        { EFStatus.RotorWeak, 924 },
        { EFStatus.GripperOverrun, 302 },
        { EFStatus.GripperCrash, 329 },
        { EFStatus.GripLJCrash, 330 },
        { EFStatus.GripUJCrash, 331 },
        { EFStatus.GripENWCrash, 332 },
        { EFStatus.GripENWCrash2, 332 },
        { EFStatus.FrontGrip, 235 },
        { EFStatus.BottomGrip, 236 },
        { EFStatus.WeakGripper, 237 },
        { EFStatus.ReverseMove, 1091 },
        { EFStatus.ManualExtract, 238 },
        { EFStatus.PartOverturn, 265 },
        { EFStatus.Use3Rotations, 1022 },
        { EFStatus.Use2Rotations, 941 },
        { EFStatus.RotorGrip, 4718 },
        { EFStatus.NoGripper, 4232 },
        { EFStatus.JawOverload, 313 },
        { EFStatus.KB40OtherSide, 0 },
        { EFStatus.CustomAirGap, 0 },
        { EFStatus.KB40Load, 0 },
    };

    /// <summary>
    /// Lists the flags each row reports, in priority order. Icon and Severity return at the first
    /// set flag, so moving an entry changes what the cell shows. FACB has an empty list, so its
    /// icon and severity never come from state flags.
    /// </summary>
    private static readonly Dictionary<ESRow, EFStatus[]> sAIssues = new()
    {
        {
            ESRow.Flange, new[]
            {
                EFStatus.CFrameCrash,
                EFStatus.PartPartCrash,
                EFStatus.MCOverload,
                EFStatus.ErrOffCenter,
                EFStatus.WarnOffCenter,
            }
        },
        {
            ESRow.FGauge, new[]
            {
                EFStatus.BGCrash,
                EFStatus.FGCrash,
                EFStatus.ZBWGaugingCrash,
                EFStatus.NoPlier,
                EFStatus.NoErgoPlier,
                EFStatus.BGDisengaged,
                EFStatus.FGDisengaged,
                EFStatus.BGMissing,
                EFStatus.BGStroke,
                EFStatus.KB40Load,
                EFStatus.WeakPlier,
                EFStatus.WeakErgoPlier,
                EFStatus.KB40OtherSide,
                EFStatus.BGUnnecessary,
            }
        },
        {
            ESRow.BlankHolder, new[]
            {
                EFStatus.UJawCrash,
                EFStatus.HornCrash,
                EFStatus.LJawCrash,
                EFStatus.ENWCrash,
                EFStatus.ENWPlateCrash,
                EFStatus.JawOverload,
                EFStatus.SpanTooShort,
                EFStatus.AirHemming,
                EFStatus.UJawCrashOverbend,
                EFStatus.LJawCrashOverbend,
                EFStatus.ENWCrashOverbend,
                EFStatus.ENWPlateCrashOverbend,
                EFStatus.SpanShort,
            }
        },
        {
            ESRow.Blade, new[]
            {
                EFStatus.BladeCrash,
                EFStatus.ZBWBladeCrash,
                EFStatus.ZBWFrameCrash,
                EFStatus.ZBWOverrun,
                EFStatus.BladeOverload,
                EFStatus.ZBWTooShort,
                EFStatus.ZBWExcess,
                EFStatus.ZBWShort,
                EFStatus.CustomAirGap,
            }
        },
        {
            ESRow.PartHandling, new[]
            {
                EFStatus.GripperOverrun,
                EFStatus.NoGripper,
                EFStatus.GripperCrash,
                EFStatus.GripLJCrash,
                EFStatus.GripUJCrash,
                EFStatus.GripENWCrash,
                EFStatus.GripENWCrash2,
                EFStatus.RotorCrash,
                EFStatus.RFrameCrash,
                EFStatus.TableCrash,
                EFStatus.RotorSlip,
                EFStatus.RotateOverflow,
                EFStatus.ManualExtract,
                EFStatus.WeakGripper,
                EFStatus.RotorWeak,
                EFStatus.RotorGrip,
                EFStatus.PartOverturn,
                EFStatus.ReverseMove,
                EFStatus.Use3Rotations,
                EFStatus.Use2Rotations,
                EFStatus.FrontGrip,
                EFStatus.BottomGrip,
            }
        },
        {
            ESRow.FACB, Array.Empty<EFStatus>()
        },
    };

    /// <summary>
    /// Runs only when BA.DeveloperMC is set. It walks all 64 single-bit values and throws
    /// CodingError(38) when a bit in the anyErr mask breaks one of the three table rules.
    /// </summary>
    static FSimCell()
    {
        if (BA.DeveloperMC)
        {
            for (var b = 0; b < 64; ++b)
            {
                var x = (EFStatus)(1L << b);
                // Gathers every flag that must be fully wired into the tables. Adding a new flag
                // here without adding its icon, id and row entries makes the developer-mode check
                // throw.
                var anyErr = 0L
                    | EFStatus.PartPartCrash
                    | EFStatus.UJawCrash
                    | EFStatus.LJawCrash
                    | EFStatus.BladeCrash
                    | EFStatus.BGCrash
                    | EFStatus.FGCrash
                    | EFStatus.ENWCrash
                    | EFStatus.ENWPlateCrash
                    | EFStatus.ZBWBladeCrash
                    | EFStatus.TableCrash
                    | EFStatus.CFrameCrash
                    | EFStatus.ZBWFrameCrash
                    | EFStatus.ZBWGaugingCrash
                    | EFStatus.HornCrash
                    | EFStatus.RotorSlip
                    | EFStatus.RotateOverflow
                    | EFStatus.ReverseMove
                    | EFStatus.ZBWOverrun
                    | EFStatus.ENWCrashOverbend
                    | EFStatus.ENWPlateCrashOverbend
                    | EFStatus.UJawCrashOverbend
                    | EFStatus.LJawCrashOverbend
                    | EFStatus.GripperCrash
                    | EFStatus.GripLJCrash
                    | EFStatus.GripUJCrash
                    | EFStatus.GripENWCrash
                    | EFStatus.RotorCrash
                    | EFStatus.RFrameCrash
                    | EFStatus.WeakPlier
                    | EFStatus.NoPlier
                    | EFStatus.WeakErgoPlier
                    | EFStatus.NoErgoPlier
                    | EFStatus.NoGripper
                    | EFStatus.WeakGripper
                    | EFStatus.ManualExtract
                    | EFStatus.BGMissing
                    | EFStatus.GripperOverrun
                    | EFStatus.BGDisengaged
                    | EFStatus.FGDisengaged
                    | EFStatus.MCOverload
                    | EFStatus.BladeOverload
                    | EFStatus.JawOverload
                    | EFStatus.WarnOffCenter
                    | EFStatus.ErrOffCenter
                    | EFStatus.BGStroke
                    | EFStatus.KB40Load
                    | EFStatus.KB40OtherSide
                    | EFStatus.CustomAirGap
                    | EFStatus.SpanShort
                    | EFStatus.SpanTooShort
                    | EFStatus.ZBWShort
                    | EFStatus.ZBWTooShort
                    ;
                if ((anyErr & x) != 0)
                {
                    // An icon counts when any icon key shares the bit, which matches the bitwise
                    // lookup in GetBitIcon.
                    if (sCIcons.Keys.All(a => ((a & x) == 0)))
                    {
                        throw new CodingError(38);
                    }
                    // The id table needs the exact single-bit key, unlike the icon check above.
                    if (!sErrId.ContainsKey(x))
                    {
                        throw new CodingError(38);
                    }
                    // The bit must appear in at least one row's list, or no cell would ever report
                    // it.
                    if (sAIssues.Values.All(a => !a.Contains(x)))
                    {
                        throw new CodingError(38);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Gives outside code a read-only view of the flag-to-id table.
    /// </summary>
    public static IReadOnlyDictionary<EFStatus, int> ErrId =>
        sErrId
    ;

    /// <summary>
    /// Returns the icon name for the cell and never returns null, because it falls back to
    /// "correct". FoldOp checks come first: an FACB row whose op does not use ACB shows "missing",
    /// and a skipped op shows "skipped-bend" on every row.
    /// </summary>
    public string? Icon
    {
        get
        {
            if (mStage is FoldOp op)
            {
                if (mRow == ESRow.FACB)
                {
                    if (!op.UsesACB)
                    {
                        return "missing";
                    }
                }
                if (op.IsSkipped)
                {
                    return "skipped-bend";
                }
            }
            // Reads the flags in the row's priority order. The first flag that is set decides the
            // result: if it has no icon entry the result is null, and later set flags are not
            // tried.
            string? GetStateIcon(EFStatus state)
            {
                foreach (EFStatus f in sAIssues[mRow])
                {
                    if ((state & f) != 0)
                    {
                        return GetBitIcon(f);
                    }
                }
                return null;
            }
            // Returns the first icon whose key overlaps the bit.
            string? GetBitIcon(EFStatus bit)
            {
                foreach (var (f, t) in sCIcons)
                {
                    if ((f & bit) != 0)
                    {
                        return t;
                    }
                }
                return null;
            }
            // Uses RawState, while Severity uses State, so a flag present only in the raw state
            // can still set the icon.
            var s = GetStateIcon(mStage.RawState);
            // When no flag produced an icon, a FoldOp that uses a special tool shows that tool
            // instead. Blade rows show the ZBW tool and blank-holder rows show the ENW tool.
            if ((mStage is FoldOp op2) && (s == null))
            {
                if ((mRow == ESRow.Blade) && (op2.UsesZBWTool))
                {
                    s = "zbw-tool";
                }
                if ((mRow == ESRow.BlankHolder) && op2.UsesENWTool)
                {
                    s = "enw-tool";
                }
            }
            s ??= "correct";
            return s;
        }
    }

    public ESRow Name =>
        mRow
    ;

    /// <summary>
    /// Returns 2 for an error, 1 for a warning and 0 otherwise. It is decided by the first flag in
    /// the row's list that is set in State and belongs to AllErrors or AllWarnings. A set flag in
    /// neither mask is passed over, and an earlier warning wins over a later error.
    /// </summary>
    public int Severity
    {
        get
        {
            var state = mStage.State;
            // A skipped FoldOp counts as a warning only on the part-handling row. On other rows
            // the loop still runs.
            if (mRow == ESRow.PartHandling)
            {
                if ((mStage is FoldOp a) && a.IsSkipped)
                {
                    return 1;
                }
            }
            foreach (var f in sAIssues[mRow])
            {
                if ((state & f) != 0)
                {
                    if ((f & EFStatus.AllErrors) != 0)
                    {
                        return 2;
                    }
                    if ((f & EFStatus.AllWarnings) != 0)
                    {
                        return 1;
                    }
                }
            }
            return 0;
        }
    }

    /// <summary>
    /// Builds Markdown lines for a tooltip. First come the issue lines, then a "---" separator,
    /// then the detail lines for the row, and a trailing separator is removed. A skipped FoldOp
    /// shows only text 200.
    /// </summary>
    public object? Tooltip
    {
        get
        {
            var sl = new List<string>();
            if (mStage is FoldOp a1)
            {
                if (a1.IsSkipped)
                {
                    return Markdown.Render(MiscExtensions.XL(200), double.NaN, Theme.EFont.Regular);
                }
            }
            var state = mStage.State;
            // Adds one line for each listed flag that is set in RawState and has a nonzero id.
            // Flags whose id is 0 are left out.
            foreach (var f in sAIssues[mRow])
            {
                var raw = mStage.RawState;
                if (((raw & f) != 0) && sErrId.TryGetValue(f, out var id) && (id != 0))
                {
                    // Jaw overload text 313 becomes 314 when the op uses the ENW tool.
                    if ((id == 313) && ((mStage as FoldOp)?.UsesENWTool == true))
                    {
                        id = 314;
                    }
                    if ((f & EFStatus.AllErrors) != 0)
                    {
                        // An error flag that is set in RawState but missing from State is shown
                        // with the note icon and text 4957 after it. Only errors present in State
                        // get the error icon.
                        if ((state & f) == 0)
                        {
                            sl.Add($"{NoteS(id)} {MiscExtensions.XL(4957)}");
                        }
                        else
                        {
                            sl.Add(ErrS(id));
                        }
                    }
                    else if ((f & EFStatus.AllWarnings) != 0)
                    {
                        sl.Add(WarnS(id));
                    }
                    else
                    {
                        sl.Add(NoteS(id));
                    }
                }
            }
            // The separator is added only when issue lines exist. Because the helpers below test
            // sl.Count == 0, their default note appears only when there are no issue lines and no
            // detail lines.
            if (sl.Count > 0)
            {
                sl.Add("---");
            }
            if (mStage is FoldOp op)
            {
                if (mRow == ESRow.Flange)
                {
                    AddFlangeRows(op);
                }
                if (mRow == ESRow.BlankHolder)
                {
                    AddBlankholderRows(op);
                }
                if (mRow == ESRow.Blade)
                {
                    AddBladeRows(op);
                }
                if (mRow == ESRow.PartHandling)
                {
                    AddHandlingRows(op);
                }
                if (mRow == ESRow.FACB)
                {
                    AddACBRows(op);
                }
            }
            if ((mStage is FLoadStage load) && (mRow == ESRow.FGauge))
            {
                AddGaugeRows(load);
            }
            // Drops a trailing separator so the tooltip does not end with a rule. This happens
            // when issue lines exist but the row added no detail lines.
            if (sl.Count > 0)
            {
                if (sl[^1] == "---")
                {
                    sl.RemoveLast();
                }
            }
            // The order of the two replacements matters. First every ':' becomes '|', then '~'
            // becomes ':', so markers such as "{icon~err}" reach Markdown as "{icon:err}". If the
            // order were reversed, those colons would also become '|'.
            return
                Markdown.Render(
                    string.Join("\n", sl.Select(a => a.Replace(':', '|').Replace('~', ':')))
                ,  double.NaN, Theme.EFont.Regular)
            ;
            // Shows the custom air gap, then the force and its share of the machine maximum. For
            // example, a Force of 150000 with MaxForce 300000 shows 150 and 50. Note 188 appears
            // when nothing else is in the list.
            void AddFlangeRows(FoldOp op)
            {
                if (op.HasCustomAirGap)
                {
                    sl.Add(MiscExtensions.XL(220, op.AirGap.Round(2)));
                }
                if (op.HasCustomAirGap || op.ErrMCOverload)
                {
                    var newton = op.Force;
                    var percent = 100.0 * (newton / op.Tech.FMachine.MaxForce);
                    sl.Add(MiscExtensions.XL(241, (newton / 1000).Round(0), percent.Round(0)));
                }
                if (sl.Count == 0)
                {
                    sl.Add(NoteS(188));
                }
            }
            // An active KB40 load error adds its string directly. Otherwise a non-blank string is
            // still shown as information, after its own separator when lines already exist.
            void AddGaugeRows(FLoadStage load)
            {
                if (load.ErrKB40Load)
                {
                    sl.Add(load.ErrKB40LoadString);
                }
                else if (!load.ErrKB40LoadString.IsBlank())
                {
                    if (sl.Count > 0)
                    {
                        sl.Add("---");
                    }
                    sl.Add(load.ErrKB40LoadString);
                }
                if (sl.Count == 0)
                {
                    sl.Add(NoteS(194));
                }
            }
            // Shows overbend springback converted with R2D and rounded to one decimal, the custom
            // air gap, and the linear force against jaw tonnage. When the ENW tool does the
            // pre-bend and the jaw is overloaded, the tool's negative-bend tonnage becomes the
            // divisor. For example, 40000 against 80000 shows 40 and 50.
            void AddBlankholderRows(FoldOp op)
            {
                if (op.WarnJawCrashOverbend)
                {
                    sl.Add(MiscExtensions.XL(282, op.Tech.Springback.R2D().Round(1), '°'));
                }
                if (op.HasCustomAirGap)
                {
                    sl.Add(MiscExtensions.XL(220, op.AirGap.Round(2)));
                }
                if (op.HasCustomAirGap || op.ErrJawOverload)
                {
                    var newton = op.LinearForce;
                    var tonnage = op.JawTonnage;
                    if (op.UsesENWForPreBend && op.ErrJawOverload)
                    {
                        tonnage = op.Tech.ENWTool.TonnageNegativeBend;
                    }
                    var percent = 100.0 * (newton / tonnage);
                    sl.Add(MiscExtensions.XL(310, (newton / 1000).Round(0), percent.Round(0)));
                }
                if (op.UsesENWTool)
                {
                    sl.Add(MiscExtensions.XL(211, op.Tech.ENWToolName));
                }
                if (sl.Count == 0)
                {
                    sl.Add(NoteS(203));
                }
            }
            // For ZBW tooling, shows the blade name and the span length of the first mount to one
            // decimal, or note 222 when there are no mounts. The force is compared with
            // BladeTonnage as in the other rows.
            void AddBladeRows(FoldOp op)
            {
                if (op.UseTwoStrokesForAirGap)
                {
                    sl.Add(NoteS(285));
                }
                if (op.UsesZBWTool)
                {
                    var tool = op.ZBWBlade;
                    var mounts = op.ZBWMounts;
                    if (mounts.Length > 0)
                    {
                        sl.Add(MiscExtensions.XL(218, tool.Name, new DRange(mounts[0].Spans).Length.ToS(1)));
                    }
                    else
                    {
                        sl.Add(NoteS(222));
                    }
                }
                if (op.HasCustomAirGap)
                {
                    sl.Add(MiscExtensions.XL(220, op.AirGap.Round(2)));
                }
                if (op.HasCustomAirGap || op.ErrBladeOverload)
                {
                    var newton = op.LinearForce;
                    var percent = 100.0 * (newton / op.BladeTonnage);
                    sl.Add(MiscExtensions.XL(310, (newton / 1000).Round(0), percent.Round(0)));
                }
                if (sl.Count == 0)
                {
                    sl.Add(NoteS(219));
                }
            }
            // The no-grip error appears only on the op that starts its section, even though every
            // op reads the same section. A magnet gripper adds text 234.
            void AddHandlingRows(FoldOp op)
            {
                var section = op.Section;
                if (op.IsSectionStart && section.ErrNoGrip)
                {
                    sl.Add(ErrS(4232));
                }
                if (section.Gripper.IsMagnet)
                {
                    sl.Add(MiscExtensions.XL(234));
                }
                if (sl.Count == 0)
                {
                    sl.Add(NoteS(239));
                }
            }
            // Shows either an enabled status with the trace length or a disabled status with the
            // problem text. The ':' between label and value is turned into '|' by the final
            // replacement.
            void AddACBRows(FoldOp op)
            {
                var acb = op.ACB;
                if (acb.IsEnabled)
                {
                    sl.Add(MiscExtensions.XL(944));
                    sl.Add("---");
                    sl.Add($"{MiscExtensions.XL(947)}:{acb.Trace.Length.ToS(1)}");
                }
                else
                {
                    sl.Add(MiscExtensions.XL(945));
                    sl.Add("---");
                    sl.Add($"{MiscExtensions.XL(946)}:{acb.Problem.XL()}");
                }
            }
            // These prefixes use '~' so that the final replacement turns it into ':' after the
            // text colons have already been changed.
            string ErrS(int n) => "{icon~err}" + n.XL();
            string NoteS(int n) => "{icon~mask}" + n.XL();
            string WarnS(int n) => "{icon~warn}" + n.XL();
        }
    }

    /// <summary>
    /// For a stage that is not a FoldOp, the click goes to the stage's own OnClick. A skipped
    /// FoldOp ignores clicks. Otherwise the row chooses a crash-test mask, and the cell then moves
    /// the simulation frame and selects the matching tool proxy.
    /// </summary>
    public void OnClick()
    {
        if (mStage is not FoldOp op)
        {
            mStage.OnClick(mRow);
        }
        else
        {
            if (op.IsSkipped)
            {
                return;
            }
            var crash = FoldOp.ECrashTest.None;
            var tech = op.Tech;
            switch (mRow)
            {
                case ESRow.Flange:
                    crash = FoldOp.ECrashTest.PartPart | FoldOp.ECrashTest.CFramePart;
                    break;
                case ESRow.FGauge:
                    crash = FoldOp.ECrashTest.BGPart | FoldOp.ECrashTest.FGPart;
                    break;
                case ESRow.BlankHolder:
                    crash = FoldOp.ECrashTest.UJawPart | FoldOp.ECrashTest.LJawPart | FoldOp.ECrashTest.HornPart | FoldOp.ECrashTest.ENWPart;
                    break;
                case ESRow.Blade:
                    crash = FoldOp.ECrashTest.BladePart | FoldOp.ECrashTest.ZBWPart | FoldOp.ECrashTest.ZBWFramePart;
                    break;
                // Part handling checks the rotor crash first, then the rotary-frame crash. With
                // neither, and if the op is not post-bend, it jumps to the start of the Fold step,
                // which the code expects to exist.
                case ESRow.PartHandling:
                    if (op.ErrRotorCrash)
                    {
                        crash = FoldOp.ECrashTest.RotorPart;
                    }
                    else if (op.ErrRFrameCrash)
                    {
                        crash = FoldOp.ECrashTest.RFramePart;
                    }
                    else if (!op.IsPostBend)
                    {
                        tech.SimFrame = new FSimFrame(op[EFPhase.Fold]!, 0);
                    }
                    break;
                case ESRow.FACB:
                    // Prefers the ACB scan step and falls back to the Fold step. If both are
                    // missing, nothing moves.
                    var step = op[EFPhase.ScanACB] ?? op[EFPhase.Fold];
                    if (step != null)
                    {
                        tech.SimFrame = new FSimFrame(step, 0);
                    }
                    break;
            }
            // With no crash test to show, the gripper proxy is selected only when the section's
            // handling can be switched. Nothing else happens.
            if (crash == FoldOp.ECrashTest.None)
            {
                if (op.Section.HandlingSwitchable)
                {
                    BHub.Selection = new FoldGripperSelectProxy(null, tech);
                }
                return;
            }
            var uses2Rotations = op.Tech.Rotary;
            // GetCrashPhase returns a phase and a frame index. First throws if the op has no step
            // with that phase.
            var cp = op.GetCrashPhase(crash);
            var frame = new FSimFrame(op.Steps.First(a => (a.Phase == cp.Item1)), cp.Item2);
            var mech = tech.SimMechanism;
            switch (mRow)
            {
                case ESRow.BlankHolder:
                    BHub.Selection = new UpperJawSelectProxy(null, tech, frame);
                    break;
                case ESRow.Blade:
                    BHub.Selection = new FoldBladeSelectProxy(null, tech, frame);
                    break;
                case ESRow.FGauge:
                    // nr0 is true only for the first op of the technology when Tech.Rotary is set.
                    var nr0 = op.Tech.Ops[0] == op && uses2Rotations;
                    var fGaugeClickInfo = new FoldBGSelectProxy(null, tech, nr0, 0);
                    // The gauge view goes to the Recenter step, or else the Insert step, at frame
                    // 1. It does not use the crash frame. If neither step exists, the whole op is
                    // shown.
                    var fGaugeEndFrame = op[EFPhase.Recenter] ?? op[EFPhase.Insert];
                    if (fGaugeEndFrame == null)
                    {
                        tech.SimFrame = new FSimFrame(op);
                    }
                    else
                    {
                        fGaugeClickInfo.SimFrame = tech.SimFrame = new FSimFrame(fGaugeEndFrame, 1);
                    }
                    BHub.Selection = fGaugeClickInfo;
                    break;
                // Sets the frame before selecting the proxy. A rotor crash selects the rotor
                // proxy, and otherwise a switchable section selects the gripper proxy.
                case ESRow.PartHandling:
                    tech.SimFrame = frame;
                    if (op.ErrRotorCrash)
                    {
                        BHub.Selection = new FoldRotorSelectProxy(null, tech);
                    }
                    else if (op.Section.HandlingSwitchable)
                    {
                        BHub.Selection = new FoldGripperSelectProxy(null, tech);
                    }
                    break;
                // The flange row has no tool proxy, so it only moves to the crash frame.
                default:
                    tech.SimFrame = frame;
                    break;
            }
        }
    }
}
