/*
 * Renders one cell of the simulator browser, a pairing of a simulated stage with a row, and
 * derives the cell's icon, severity, tooltip and click action. All four start from the row's entry
 * in sAIssues, an ordered list that mixes EBStatus and EBCStatus flags, and test it against the
 * stage's State and CState. For the icon, the severity and the click, the first listed issue that
 * is set decides the result, while the tooltip lists every set issue in list order. When no
 * visible issue is set, the tooltip falls back to the RawState and CRawState flags and marks those
 * lines as masked. Static tables map flags to icon names and to English text IDs that are resolved
 * through XL.
 */
namespace Flux;

/// <summary>
/// Handles the rendering of a cell in the simulator browser.
/// </summary>
public class BSimCell(IBSimStage stage, ESRow key) : DorlaNiaCell
{
    /// <summary>
    /// The stage whose flags are read; it also gives access to Tech, its Cell, the current frame
    /// and the stage list.
    /// </summary>
    private IBSimStage mStage = stage;
    /// <summary>
    /// Selects which issue list, icon rules and tooltip details apply; it is exposed as Name.
    /// </summary>
    private readonly ESRow mRow = key;

    /// <summary>
    /// Icon name for the cell, chosen in a fixed order: a set visible issue first, then
    /// row-specific overrides, then a set raw (suppressed) issue, then per-row defaults, and
    /// finally "correct".
    /// </summary>
    public string Icon
    {
        get
        {
            // Returns the icon of the first row issue set in the given flags, or null when none is
            // set, so the order in sAIssues is the priority order; for the Punch row, BendTooLong
            // is listed first and wins over a PunchCrash set at the same time.
            string? sGetIcon1(EBStatus state, EBCStatus cstate)
            {
                foreach (Object issue in sAIssues[mRow])
                {
                    if (issue is EBStatus p1 && state.Has(p1)) return GetIcon(p1);
                    if (issue is EBCStatus p2 && cstate.Has(p2)) return GetIcon(p2);
                }
                return null;
            }

            // Visible issues are checked first so that a set issue shows its icon instead of a row
            // override.
            string? r = sGetIcon1(mStage.State, mStage.CState);
            if (r != null) return r;
            // Part always returns here, even with an empty string, so the Part row never reaches
            // the raw issues or the defaults below; Gripper and Gauge return only when their
            // patterns match and otherwise continue.
            switch (mRow)
            {
                case ESRow.Gripper when 
                    mStage is BCRegrip { OtherSide: true }:
                    return "rotate_flip";
                case ESRow.Gauge when 
                    mStage is BendOp { BGTransition: Sheaf.EBGTransition.DownButton }:
                    return "footswitch";
                case ESRow.Part:
                {
                    // A skipped bend takes precedence over the flip icon; a flip with no entry in
                    // sPFIcons leaves the cell with an empty icon name.
                    if (mStage is BendOp { IsSkipped: true }) return "skipped-bend";
                    if (mStage is BendOp { PartFlip: var flip } && 
                        sPFIcons.TryGetValue(flip, out var ret)) return ret;
                    return "";
                }
            }
            // Suppressed issues still get their icon, but only when no visible issue and no row
            // override applied.
            r = sGetIcon1(mStage.RawState, mStage.CRawState);
            if (r != null) return r;
            // For a BendOp, the ACB, BendAid and SSTable rows show whether the feature is in use;
            // the remaining rows of a BendOp end at "correct", Punch and Die included.
            if (mStage is BendOp op)
            {
                // The ACB's own default icon is used only when an ACB mode is set.
                if (mRow == ESRow.ACB) return op.ACBMode == EACBMode.None ? "blank" : op.ACB.DefaultIcon;
                if (mRow == ESRow.BendAid) return op.IsBAEnabled ? "correct" : "missing";
                if (mRow == ESRow.SSTable) return op.IsSheetSupported ? "correct" : "missing";
            }
            else if (mRow is ESRow.Punch or ESRow.Die or ESRow.ACB) return "blank";
            // A stage that is not a BendOp has already returned "blank" for Punch, Die and ACB;
            // every other row without an issue ends here.
            return "correct";
        }
    }

    public ESRow Name => mRow;

    /// <summary>
    /// Moves the simulation to where the row's first visible issue occurs and selects an object to
    /// edit; the issue is picked by the same sAIssues order that Icon and Severity use.
    /// </summary>
    public void OnClick()
    {
        // OK means no issue was found, and EBPhase.Last means no specific phase, which later makes
        // the frame go to the stage itself instead of a point inside it.
        var stat = EBStatus.OK;
        var cstat = EBCStatus.OK;
        var state = mStage.State;
        var cstate = mStage.CState;
        var phase = EBPhase.Last;
        var percent = 0.0;
        // The scan stops at the first set issue, so at most one of stat and cstat leaves OK.
        foreach (Object issue in sAIssues[mRow])
        {
            if (issue is EBStatus p1 && state.Has(p1))
            {
                stat = p1;
                break;
            }
            if (issue is EBCStatus p2 && cstate.Has(p2))
            {
                cstat = p2;
                break;
            }
        }
        Object? target = null;
        var tech = mStage.Tech;
        // Known cases map straight to the end of a phase (percent 1.0); regrip-station problems
        // also select the first regrip station, and that target survives because the row switch
        // below has no case for the Cell row that lists them.
        if (cstat is EBCStatus.RGStnLeaking or EBCStatus.RGStnFlimsy)
        {
            phase = EBPhase.RegripLowerToStn;
            percent = 1.0;
            target = tech.Cell.RegripStns.FirstOrDefault();
        }
        else if (stat is EBStatus.PunchSpan or EBStatus.DieSpan)
        {
            phase = EBPhase.DownPinch;
            percent = 1.0;
        }
        else if (stat == EBStatus.PunchDieCrash)
        {
            phase = EBPhase.Bending;
            percent = 1.0;
        }
        else if (stat == EBStatus.OverbendCrash)
        {
            phase = EBPhase.OverBending;
            percent = 1.0;
        }
        else if (stat.HasAny(EBStatus.AllCrashes) && mStage is BendOp bop)
        {
            // Other crashes ask the bend operation where the crash happens; a Last result lets the
            // search continue below.
            var pw = bop.GetCrashPhase(stat);
            if (pw.Phase != EBPhase.Last)
            {
                phase = pw.Phase;
                percent = pw.Percent;
            }
        }
        // Anything still unresolved, including a stage with no issue at all, goes to the crash
        // finder, which may itself return Last.
        if (phase == EBPhase.Last)
        {
            var xw = tech.Crasher.GetCrashPhase(mStage, stat, cstat);
            phase = xw.Phase;
            percent = xw.Percent;
        }
        var sindex = tech.Stages.IndexOf(mStage);
        // With no phase, the frame is set by stage index; otherwise it goes to the stage at that
        // phase and fraction, so for example a PunchDieCrash lands at the end of Bending.
        tech.Frame = phase == EBPhase.Last ? new(sindex) : new(mStage, phase, percent);
        // Tools are taken from tech.SimStage rather than mStage, and only when it is a BendOp;
        // SafeGet(0) picks the first mount.
        var bop2 = tech.SimStage as BendOp;
        switch (mRow)
        {
            case ESRow.ACB:
                // No ACB selection is made when the robot hits the ACB laser; any other click on
                // the ACB row selects the front ACB proxy.
                target = cstat.Has(EBCStatus.RobotACBLaser) ? null : new ACBSelectProxy(tech, ELCBWhich.Front);
                break;
            case ESRow.BendAid:
                target = new BendAidProxy(tech, 0);
                break;
            case ESRow.SSTable:
                target = new SSTableProxy(tech);
                break;
            case ESRow.Punch:
                target = bop2?.PunchMounts.SafeGet(0);
                break;
            case ESRow.Die:
                target = bop2?.DieMounts.SafeGet(0);
                break;
            case ESRow.Gauge:
                target = new BGSelectProxy(tech, 0);
                break;
            case ESRow.Robot:
                // Robot and Gripper become the selection only when no phase was found, so jumping
                // to a crash keeps the current selection.
                if (phase == EBPhase.Last) target = new BRobotStrategyProxy(tech.Cell);
                break;
            case ESRow.Gripper:
                if (phase == EBPhase.Last) target = new BGripperProxy(tech.Cell);
                break;
        }
        // A null target leaves the current selection unchanged.
        if (target != null) BHub.Selection = target;
    }

    /// <summary>
    /// 2 for an error, 1 for a warning, 0 otherwise.
    /// </summary>
    public int Severity
    {
        get
        {
            var state = mStage.State;
            var cstate = mStage.CState;
            // A set issue that is neither an error nor a warning does not stop the scan, so a
            // later issue in the list can still give 2 or 1.
            foreach (Object issue in sAIssues[mRow])
            {
                if (issue is EBStatus p1 && state.Has(p1))
                {
                    if (p1.HasAny(EBStatus.AllErrors)) return 2;
                    if (p1.HasAny(EBStatus.AllWarnings)) return 1;
                }
                if (issue is EBCStatus p2 && cstate.Has(p2))
                {
                    if (p2.HasAny(EBCStatus.AllErrors)) return 2;
                    if (p2.HasAny(EBCStatus.AllWarnings)) return 1;
                }
            }
            // The DownButton back-gauge transition counts as a warning even without an issue,
            // matching the "footswitch" icon in Icon.
            if (mRow == ESRow.Gauge && mStage is BendOp { BGTransition: Sheaf.EBGTransition.DownButton }) return 1;
            return 0;
        }
    }

    /// <summary>
    /// Built on each read from the stage's current flags.
    /// </summary>
    public Object? Tooltip => GetTooltip(mStage);

    // --
    private static string GetIcon(EBStatus issue)
    {
        // Entries are scanned in enumeration order and the first key that Has the issue wins, so a
        // combined key such as FrameCrash | BendGuardCrash serves either crash; with no match the
        // result is "correct".
        foreach ((EBStatus flag, string icon) in sIcons)
        {
            if (flag.Has(issue)) return icon;
        }
        return "correct";
    }

    /// <summary>
    /// Same lookup for cell statuses; the AllCrashes key covers crash flags that no earlier entry
    /// matched.
    /// </summary>
    private static string GetIcon(EBCStatus issue)
    {
        foreach ((EBCStatus flag, string icon) in sCIcons)
        {
            if (flag.Has(issue)) return icon;
        }
        return "correct";
    }

    /// <summary>
    /// Builds the status text of the issues shown in a row.
    /// </summary>
    private string GetStatus(IBSimStage stage, ESRow key, bool suppressed)
    {
        // Text accumulates in s; the local helpers append either raw text or a translated ID.
        var s = "";
        void Add(string txt) => s += txt;
        void AddXL(int id) => s += id.XL();

        var op = stage as BendOp;
        var state = stage.State;
        var cstate = stage.CState;
        // Suppressed mode reads RawState and CRawState instead, and marks each line with the mask
        // icon and a trailing 4957 text.
        if (suppressed)
        {
            state = stage.RawState;
            cstate = stage.CRawState;
        }
        // Each set issue becomes one line ending in a newline, in sAIssues order; an issue with no
        // text ID gets only its icon marker.
        foreach (Object issue in sAIssues[key])
        {
            if (issue is EBStatus p1 && state.Has(p1))
            {
                // The marker comes before the message; when not suppressed, an issue that is
                // neither an error nor a warning gets no marker.
                if (suppressed) Add("{icon:mask}");
                else if (p1.HasAny(EBStatus.AllErrors)) Add("{icon:err}");
                else if (p1.HasAny(EBStatus.AllWarnings)) Add("{icon:warn}");
                switch (p1)
                {
                    case EBStatus.PunchMissing:
                        AddXL(511);
                        // For a missing punch, the note about an over-long bend is added when that
                        // flag is set; otherwise the suggested punch is added in asterisks when
                        // one is given.
                        if (op.ErrBendTooLong) Add(". " + 485.XL());
                        else if (!op.SuggestedPunch.IsBlank()) Add(". " + 4008.XL("*" + op.SuggestedPunch + "*"));
                        break;
                    case EBStatus.MCOverload:
                    {
                        // MCLoadFactor is a fraction, so 1.234 becomes 123.4 after ToS(1) and
                        // fills message 615.
                        double pct = 100.0 * op.MCLoadFactor;
                        Add(615.XL(pct.ToS(1)));
                        break;
                    }
                    case EBStatus.PunchOverload:
                    {
                        // Force as a share of the punch rating: LinearForce 150 and PunchMaxLoad
                        // 120 give 125.0.
                        double pct = 100f * op.LinearForce / op.PunchMaxLoad;
                        Add(613.XL(pct.ToS(1)));
                        break;
                    }
                    case EBStatus.DieOverload:
                    {
                        double pct = 100f * op.LinearForce / op.DieMaxLoad;
                        Add(614.XL(pct.ToS(1)));
                        break;
                    }
                    case EBStatus.DieMissing:
                        AddXL(489);
                        if (op.ErrBendTooLong) Add(". " + 490.XL());
                        else if (!op.SuggestedDie.IsBlank()) Add(". " + 4008.XL("*" + op.SuggestedDie + "*"));
                        break;
                    case EBStatus.BGCrash:
                        // The same back-gauge crash reads 577 when it happens during Bending, and
                        // 494 otherwise or when the stage is not a BendOp.
                        AddXL(op != null && op.GetCrashPhase(p1).Phase == EBPhase.Bending ? 577 : 494);
                        break;
                    // Remaining statuses use ErrId; wide-tool notes and an overbending note are
                    // appended after the main text.
                    default:
                        if (ErrId.TryGetValue(p1, out var id))
                        {
                            AddXL(id);
                            if (p1 == EBStatus.PunchCrash && op?.ErrWidePunch == true) Add(" " + 3045.XL());
                            if (p1 == EBStatus.DieCrash && op?.ErrWideDie == true) Add(" " + 3046.XL());
                            if (p1.HasAny(EBStatus.AllCrashes) && op != null && op.GetCrashPhase(p1).Phase == EBPhase.OverBending)
                                s += " " + 4383.XL();
                        }
                        break;
                }
                // Placed after the message so that it ends the line just before the newline.
                if (suppressed) Add(" " + 4957.XL());
                Add("\n");
            }
            if (issue is EBCStatus p2 && cstate.Has(p2))
            {
                // The cell comes from mStage, not from the stage argument.
                var cell = mStage.Tech.Cell;
                if (suppressed) Add("{icon:mask}");
                else if (p2.HasAny(EBCStatus.AllErrors)) Add("{icon:err}");
                else if (p2.HasAny(EBCStatus.AllWarnings)) Add("{icon:warn}");
                // The message ID is swapped for jaw grippers and for deposit stages; the jaw check
                // runs first, so with a jaw gripper 5059 becomes 4502 and the deposit swap no
                // longer matches it.
                if (CErrId.TryGetValue(p2, out var cid))
                {
                    if (cell?.UsingJawGripper == true)
                        cid = cid switch { 4384 => 4503, 5059 => 4502, _ => cid };
                    if (stage is BCDeposit)
                        cid = cid == 5059 ? 4943 : cid;
                    AddXL(cid);
                }
                switch (p2)
                {
                    case EBCStatus.GripperWeak:
                    {
                        // The payload depends on the grip configuration read at EBPhase.Nil.
                        var config = stage.GetGripSource(EBPhase.Nil).GripConfig;
                        double payload = cell.Gripper.GetPayload(mStage.Tech.Cell.Settings, config);
                        if (stage is BCDeposit deposit)
                        {
                            // For example, a separator of 6 kg on a payload of 40 kg gives "15".
                            var pct = (100.0 * deposit.SeparatorWeight / payload).ToS(0);
                            // For a deposit the current line is replaced by the separator text;
                            // earlier lines of this tooltip are kept.
                            s = s[..(s.LastIndexOf('\n') + 1)] + (suppressed ? "{icon:mask}" : "{icon:err}") + 4941.XL() + " (" + pct + "%)";
                        }
                        else
                        {
                            // For example, a part of 12 kg on a payload of 40 kg appends " (30%)"
                            // to the message.
                            double load = 100f * cell.PartWeight / payload;
                            s += " (" + load.ToS(0) + "%)";
                        }
                        break;
                    }
                    case EBCStatus.RobotOverload:
                    {
                        // Part plus gripper weight over the robot payload, so (10 + 5) / 50 gives
                        // 30; the result replaces every "{0}" in the text built so far, earlier
                        // lines included.
                        double load = 100f * (cell.PartWeight + cell.Gripper.Weight) / cell.Payload;
                        s = s.Replace("{0}", load.ToS(0));
                        break;
                    }
                    case EBCStatus.JawGripOverload:
                    {
                        var sizeX = cell.Computer.FlatSize.X.ToS(1);
                        var sizeY = cell.Computer.FlatSize.Y.ToS(1);
                        var weight = cell.Tech.Owner.Info.Weight.ToS(1);
                        var thickness = cell.Tech.Thickness.ToS(2);
                        // Adds a second line formatted with the flat size in X and Y, the part
                        // weight and the thickness.
                        s += "\n" + string.Format(10005.XL(), sizeX, sizeY, weight, thickness);
                        break;
                    }
                }
                if (suppressed) Add(" " + 4957.XL());
                Add("\n");
            }
        }
        return s;
    }

    /// <summary>
    /// Builds the tooltip for this cell.
    /// </summary>
    private Object? GetTooltip(IBSimStage stage)
    {
        // Reads the English name of an EGTag member by name, for use as a label.
        static string TagXL(string name) => ("EGTag." + name).EnglishName();

        var op = stage as BendOp;
        var cell = stage.Tech.Cell;
        // Visible issues take priority, and suppressed issues are shown only when none are
        // visible; a separator line follows any status text, and the row details follow as
        // label|value lines.
        var tip = GetStatus(stage, mRow, false).Trim();
        if (tip.IsBlank()) tip = GetStatus(stage, mRow, true).Trim();
        if (!tip.IsBlank()) tip += "\n---\n";
        switch (mRow)
        {
            case ESRow.Punch:
                if (op != null && op.PunchMounts.Length != 0)
                {
                    var mount = op.PunchMounts[0];
                    // Only the first punch mount is shown; its length goes through WithUnit.
                    tip += $"{TagXL("BPunch")}|{mount.Tool.Name}\n{TagXL("Length")}|{WithUnit(op, mount.Length)}";
                }
                break;
            case ESRow.Die:
                if (op != null && op.DieMounts.Length != 0)
                {
                    var mount = op.DieMounts[0];
                    // The die name comes from UsedDie, while the length comes from the first die
                    // mount.
                    var die = op.UsedDie;
                    tip += $"{TagXL("BDie")}|{die.Name}\n{TagXL("Length")}|{WithUnit(op, mount.Length)}";
                }
                break;
            case ESRow.Gauge:
                if (op != null)
                {
                    // The span runs from the first to the last engaged gauge along X, so gauges at
                    // 120 and 480 give 360; with one engaged gauge or none, the count is written
                    // as 1 and no span is shown.
                    var gauges = op.Gauges.Where(g => g.IsEngaged).ToArray();
                    if (gauges.Length > 1)
                    {
                        double span = gauges.Final().Vec.X - gauges[0].Vec.X;
                        tip += $"{505.XL()}|{gauges.Length}\n{506.XL()}|{WithUnit(op, span)}";
                    }
                    else tip += 505.XL() + "|1";
                    // The TDC transition is not listed; any other transition is.
                    if (op.BGTransition != Sheaf.EBGTransition.TDC)
                        tip += "\n" + 4225.XL() + "|" + op.BGTransition.XL();
                }
                break;
            case ESRow.Part:
                if (op == null) break;
                // A skipped bend shows 1202 when fold tooled and 504 otherwise; an unskipped bend
                // shows its handling flip from sHandlingTip, if one is listed.
                if (op.IsSkipped) tip += (op.IsFoldTooled ? 1202 : 504).XL();
                else if (sHandlingTip.TryGetValue(op.PartFlip, out var flipId)) tip += flipId.XL();
                break;
            case ESRow.Gripper:
            {
                var gripper = cell.Gripper;
                var config = stage.GetGripSource(EBPhase.Nil).GripConfig;
                float payload = cell.Gripper.GetPayload(mStage.Tech.Cell.Settings, config);
                tip += $"{5005.XL()}|{gripper.Name}\n{TagXL("Payload")}|{payload} kg";
                // Shows the weight behind a weak-gripper status: the separator weight for a
                // deposit, otherwise the part weight.
                if (stage.CState.Has(EBCStatus.GripperWeak))
                {
                    if (stage is BCDeposit deposit)
                        tip += $"\n{4942.XL()}|{deposit.SeparatorWeight.ToS(1)} kg";
                    else
                        tip += $"\n{TagXL("PartWeight")}|{cell.PartWeight.ToS(1)} kg";
                }
                break;
            }
            case ESRow.ACB:
                if (op == null) break;
                // The ACB row returns the ACB's own tooltip and drops the status text.
                return Hub.MakeTooltip(op.ACB);
            case ESRow.BendAid:
                // Here and for SSTable the whole tip is replaced, status text included.
                if (op?.IsBAEnabled == false) tip = 2014.XL();
                break;
            case ESRow.SSTable:
                if (op != null) tip = (op.IsSheetSupported ? 4561 : 4560).XL();
                break;
        }
        // TryGetValue leaves 0 for rows without an entry, so 0 means there is no default text.
        if (tip.IsBlank())
        {
            sDefaultTip.TryGetValue(mRow, out var defaultId);
            if (defaultId != 0) tip = defaultId.XL();
        }
        // Removes the trailing separator left when status text had no details after it; 5 is the
        // length of "\n---\n".
        if (tip.EndsWith("\n---\n")) tip = tip[..^5];
        return Markdown.Render(tip, double.NaN, Theme.EFont.Small);
    }

    /// <summary>
    /// Formats a length in the unit of the part.
    /// </summary>
    private static string WithUnit(BendOp op, double f)
    {
        // Lengths are taken as millimetres, so for inch parts 50.8 becomes "2.000\"" with three
        // decimals; otherwise the value gets two decimals and "mm".
        if (op.Owner.Owner.Info.Unit == EUnit.Inch) return (f / 25.4).ToS(3) + "\"";
        return f.ToS(2) + "mm";
    }

    /// <summary>
    /// Default tooltips by row.
    /// </summary>
    private static readonly Dictionary<ESRow, int> sDefaultTip = new()
    {
        { ESRow.Machine, 5010 },
        { ESRow.Clamp, 2006 },
        { ESRow.Part, 734 },
        { ESRow.BendAid, 2003 },
        { ESRow.SSTable, 2019 },
        { ESRow.Robot, 5011 },
        { ESRow.Gripper, 5012 },
        { ESRow.Cell, 5013 },
    };

    /// <summary>
    /// ECrash flags to error status English IDs.
    /// </summary>
    public static readonly Dictionary<EBStatus, int> ErrId = new()
    {
        { EBStatus.PunchDieCrash, 495 },
        { EBStatus.PunchCrash, 486 },
        { EBStatus.PunchSpan, 487 },
        { EBStatus.ToolTooShort, 488 },
        { EBStatus.SensorOnEdge, 596 },
        { EBStatus.SensorsTooClose, 601 },
        { EBStatus.DieCrash, 491 },
        { EBStatus.DieSpan, 492 },
        { EBStatus.BGMissing, 493 },
        { EBStatus.BGStroke, 606 },
        { EBStatus.PunchProcess, 496 },
        { EBStatus.DieProcess, 497 },
        { EBStatus.FloorCrash, 773 },
        { EBStatus.BGSingle, 498 },
        { EBStatus.BGPoor, 702 },
        { EBStatus.BGVeryPoor, 703 },
        { EBStatus.BGDieCrash, 499 },
        { EBStatus.BGPunchCrash, 500 },
        { EBStatus.RamCrash, 501 },
        { EBStatus.BendGuardCrash, 620 },
        { EBStatus.FrameCrash, 777 },
        { EBStatus.BedCrash, 502 },
        { EBStatus.OverbendCrash, 699 },
        { EBStatus.SelfCrash, 749 },
        { EBStatus.TippingBack, 705 },
        { EBStatus.FlangeTooNarrow, 503 },
        { EBStatus.Skipped, 504 },
        { EBStatus.Fractured, 733 },
        { EBStatus.BACrash, 2000 },
        { EBStatus.BAPoor, 2001 },
        { EBStatus.BAMissing, 2002 },
        { EBStatus.ClampCrash, 2004 },
        { EBStatus.ToolNotClamped, 2005 },
        { EBStatus.HoleNearFlex, 1200 },
        { EBStatus.BendTooLong, 485 },
        { EBStatus.AdapterGap, 1201 },
        { EBStatus.BGDieWingCrash, 499 },
        { EBStatus.BGCrashTransition, 4023 },
        { EBStatus.NoHemmingBar, 4240 },
        { EBStatus.ACBLaserCrash, 4290 },
        { EBStatus.ACBFlange, 593 },
        { EBStatus.ACBOffRange, 588 },
        { EBStatus.PunchMissing, 511 },
        { EBStatus.DieMissing, 489 },
        { EBStatus.ACBHole, 594 },
        { EBStatus.BendTooAcute, 4478 },
        { EBStatus.BGCrash, 494 },
        { EBStatus.PunchOverload, 613 },
        { EBStatus.DieOverload, 614 },
        { EBStatus.MCOverload, 615 },
        { EBStatus.ACBReference, 592 },
        { EBStatus.ACBLengthLow, 4010 },
        { EBStatus.ACBLengthVeryLow, 4011 },
        { EBStatus.ACBCrash, 885 },
        { EBStatus.BGACBCrash, 875 },
        { EBStatus.ACBOneLaserUsed, 4012 },
        { EBStatus.PunchExcess, 4497 },
        { EBStatus.DieExcess, 4498 },
        { EBStatus.SSCrash, 4556 },
        { EBStatus.SSBGCrash, 4557 },
        { EBStatus.PunchOverhang, 4576 },
        { EBStatus.DieOverhang, 4577 },
    };

    /// <summary>
    /// ECrash flags to error status English IDs.
    /// </summary>
    public static readonly Dictionary<EBCStatus, int> CErrId = new()
    {
        { EBCStatus.RobotPart, 5014 },
        { EBCStatus.RobotFrame, 5015 },
        { EBCStatus.RobotPunch, 5016 },
        { EBCStatus.RobotDie, 5017 },
        { EBCStatus.RobotCell, 5018 },
        { EBCStatus.GripperPart, 5019 },
        { EBCStatus.GripperFrame, 5020 },
        { EBCStatus.GripperPunch, 5021 },
        { EBCStatus.GripperDie, 5022 },
        { EBCStatus.GripperCell, 5023 },
        { EBCStatus.GripperWeak, 5024 },
        { EBCStatus.CellCell, 5025 },
        { EBCStatus.RobotStroke, 5050 },
        { EBCStatus.CupLeaking, 5059 },
        { EBCStatus.CellFrame, 5062 },
        { EBCStatus.CellRail, 5061 },
        { EBCStatus.CellTable, 5065 },
        { EBCStatus.GripperFloor, 5067 },
        { EBCStatus.RobotTable, 1177 },
        { EBCStatus.RobotRam, 1178 },
        { EBCStatus.GripperTable, 1179 },
        { EBCStatus.GripperRam, 1180 },
        { EBCStatus.GripperRobot, 1181 },
        { EBCStatus.GripperRegrip, 1183 },
        { EBCStatus.DepositUnstable, 4249 },
        { EBCStatus.PartRegrip, 4251 },
        { EBCStatus.RobotRegrip, 4262 },
        { EBCStatus.RegripRegrip, 4279 },
        { EBCStatus.GripperNearDie, 4378 },
        { EBCStatus.CupNearHole, 4384 },
        { EBCStatus.DepositNearRail, 4402 },
        { EBCStatus.ImpossibleIK, 4406 },
        { EBCStatus.RGStnLeaking, 4410 },
        { EBCStatus.RGStnFlimsy, 4411 },
        { EBCStatus.RobotDispenser, 4455 },
        { EBCStatus.GripperDispenser, 4454 },
        { EBCStatus.RobotACBLaser, 4499 },
        { EBCStatus.GripperACBLaser, 4500 },
        { EBCStatus.HoleUnderJaw, 4504 },
        { EBCStatus.RobotOverload, 4509 },
        { EBCStatus.WidePunchOB, 4580 },
        { EBCStatus.WideDieOB, 4581 },
        { EBCStatus.BGSwivelUnit, 4590 },
        { EBCStatus.D180Rotate, 4755 },
        { EBCStatus.ACBDiskOverload, 4768 },
        { EBCStatus.SensorMissed, 4874 },
        { EBCStatus.CellDeposit, 4878 },
        { EBCStatus.CellPart, 4879 },
        { EBCStatus.GripperSelf, 4935 },
        { EBCStatus.RobotNearTable, 3048 },
        { EBCStatus.GripperDepositSim, 10003 },
        { EBCStatus.JawGripOverload, 10004 },
        { EBCStatus.ACBLaserShadowed, 10006 },
        { EBCStatus.ACBLaserUnstable, 10007 },
    };

    /// <summary>
    /// Transient handling flip modes to their English ID.
    /// </summary>
    public static readonly Dictionary<EHandlingFlip, int> sHandlingTip = new()
    {
        { EHandlingFlip.RotateL, 729 },
        { EHandlingFlip.RotateR, 730 },
        { EHandlingFlip.Flip, 732 },
        { EHandlingFlip.Rotate180, 731 },
    };

    /// <summary>
    /// EStatus flags to icon names.
    /// </summary>
    private static readonly Dictionary<EBStatus, string> sIcons = new()
    {
        { EBStatus.IconMissing, "missing" },
        { EBStatus.IconExplosion, "explosion" },
        { EBStatus.IconOverload, "overload" },
        { EBStatus.IconExclaim, "exclaim" },
        { EBStatus.OverbendCrash, "explosion2" },
        { EBStatus.IconExplosion3, "explosion3" },
        { EBStatus.FrameCrash | EBStatus.BendGuardCrash, "explosion4" },
        { EBStatus.ACBFlange, "acb-flange" },
        { EBStatus.ToolSpan, "span-short" },
        { EBStatus.ToolTooShort, "tool-short" },
        { EBStatus.ACBReference, "acb-reference" },
        { EBStatus.ACBOffRange, "acb-range" },
        { EBStatus.ACBHole, "acb-hole" },
        { EBStatus.BGStroke, "overtravel" },
        { EBStatus.BGSingle, "one-finger" },
        { EBStatus.BGVeryPoor, "so-so2" },
        { EBStatus.IconSoSo, "so-so" },
        { EBStatus.FlangeTooNarrow, "flange-narrow" },
        { EBStatus.Skipped, "skipped-bend" },
        { EBStatus.SensorOnEdge, "sensor-edge" },
        { EBStatus.Fractured, "incorrect" },
        { EBStatus.SensorsTooClose, "sensor-close" },
        { EBStatus.TippingBack, "less-than" },
        { EBStatus.HoleNearFlex, "hole-near-bend" },
        { EBStatus.BendTooLong, "overtravel" },
        { EBStatus.ACBLengthLow, "lcb-flange" },
        { EBStatus.ACBLengthVeryLow, "lcb-flange" },
        { EBStatus.ACBOneLaserUsed, "lcb-single" },
        { EBStatus.NoHemmingBar, "no-hemming-bar" },
        { EBStatus.PunchOverhang, "overtravel" },
        { EBStatus.DieOverhang, "overtravel" },
    };

    /// <summary>
    /// Cell-status flags to icon names, scanned in order by GetIcon, so entries placed before the
    /// AllCrashes key take priority over it.
    /// </summary>
    private static readonly Dictionary<EBCStatus, string> sCIcons = new()
    {
        { EBCStatus.GripperWeak, "overload" },
        { EBCStatus.AllCrashes, "explosion" },
        { EBCStatus.RobotStroke, "overtravel" },
        { EBCStatus.CupLeaking, "cupleaking" },
        { EBCStatus.DepositUnstable, "deposit-unstable" },
        { EBCStatus.GripperNearDie, "gripper-near-die" },
        { EBCStatus.CupNearHole, "cupnearhole" },
        { EBCStatus.DepositNearRail, "explosion4" },
        { EBCStatus.ImpossibleIK, "incorrect" },
        { EBCStatus.RGStnLeaking, "cupleaking" },
        { EBCStatus.RGStnFlimsy, "cupleaking2" },
        { EBCStatus.HoleUnderJaw, "cupleaking3" },
        { EBCStatus.RobotOverload, "overload" },
        { EBCStatus.WidePunchOB, "angle-dot" },
        { EBCStatus.WideDieOB, "angle-dot" },
        { EBCStatus.D180Rotate, "d180rotate" },
        { EBCStatus.ACBDiskOverload, "acb-misused" },
        { EBCStatus.SensorMissed, "sensormissed" },
        { EBCStatus.GripperSelf, "explosion4" },
        { EBCStatus.RobotNearTable, "explosion4" },
        { EBCStatus.JawGripOverload, "overload" },
        { EBCStatus.ACBLaserShadowed, "lcb-flange" },
        { EBCStatus.ACBLaserUnstable, "lcb-flange" },
    };

    /// <summary>
    /// The significant issues for each row.
    /// </summary>
    private static readonly Dictionary<ESRow, Object[]> sAIssues = new()
    {
        // All issues that could affect the punch, whether it's clamped, handed off
        // or gripped... or where it's not there.
        {
            ESRow.Punch, new Object[]
            {
                EBStatus.BendTooLong,
                EBStatus.PunchMissing, EBStatus.PunchDieCrash, EBStatus.BGPunchCrash,
                EBCStatus.RobotPunch, EBCStatus.GripperPunch, EBStatus.PunchProcess,
                EBStatus.PunchCrash, EBStatus.ToolTooShort, EBStatus.PunchOverload,
                EBStatus.PunchSpan, EBStatus.SensorOnEdge, EBStatus.SensorsTooClose,
                EBCStatus.WidePunchOB, EBStatus.AdapterGap, EBStatus.PunchOverhang,
            }
        },
        // Same.
        {
            ESRow.Die, new Object[]
            {
                EBStatus.BendTooLong,
                EBStatus.DieMissing, EBStatus.PunchDieCrash, EBStatus.BGDieCrash, EBStatus.BGDieWingCrash,
                EBCStatus.RobotDie, EBCStatus.GripperDie, EBStatus.DieProcess,
                EBStatus.DieCrash, EBStatus.FlangeTooNarrow, EBStatus.DieOverload,
                EBStatus.DieSpan, EBStatus.NoHemmingBar, EBStatus.HoleNearFlex,
                EBCStatus.WideDieOB, EBStatus.DieOverhang,
            }
        },
        {
            ESRow.Gauge, new Object[]
            {
                EBStatus.BGMissing, EBStatus.BGCrash, EBCStatus.BGSwivelUnit, EBStatus.BGCrashTransition,
                EBStatus.BGStroke, EBStatus.BGVeryPoor, EBStatus.BGSingle,
                EBStatus.BGPoor, 
            }
        },
        {
            ESRow.Machine, new Object[]
            {
                EBCStatus.RobotFrame, EBCStatus.GripperFrame, EBCStatus.RobotTable, EBCStatus.GripperTable,
                EBCStatus.RobotRam, EBCStatus.GripperRam, EBStatus.RamCrash, EBCStatus.BGSwivelUnit,
                EBStatus.BedCrash, EBStatus.BendGuardCrash, EBStatus.FloorCrash, EBStatus.FrameCrash,
                EBStatus.MCOverload,
            }
        },
        {
            ESRow.ACB,
            new Object[]
            {
                EBCStatus.RobotACBLaser, EBCStatus.GripperACBLaser, EBStatus.ACBCrash, EBStatus.ACBLaserCrash,
                EBStatus.BGACBCrash, EBStatus.NoACB, EBCStatus.ACBDiskOverload,
                EBStatus.ACBOffRange, EBStatus.ACBReference, EBStatus.ACBHole, EBStatus.ACBFlange,
                EBStatus.ACBLengthVeryLow, EBStatus.ACBLengthLow, EBStatus.ACBOneLaserUsed,
                EBCStatus.ACBLaserShadowed,
            }
        },
        {
            ESRow.Part, new Object[]
            {
                EBStatus.Fractured,
                EBCStatus.RobotPart, EBCStatus.GripperPart, EBCStatus.PartRegrip, EBCStatus.CellPart,
                EBStatus.SelfCrash, EBStatus.OverbendCrash, EBStatus.TippingBack,
            }
        },
        {
            ESRow.BendAid, new Object[]
            {
                EBStatus.BACrash,
                EBStatus.BAMissing, EBStatus.BAPoor,
            }
        },
        {
            ESRow.SSTable, new Object[]
            {
                EBStatus.SSBGCrash,
                EBStatus.SSCrash,
            }
        },
        {
            ESRow.Clamp, new Object[]
            {
                EBStatus.ClampCrash, EBStatus.ToolNotClamped,
            }
        },
        {
            ESRow.Robot,
            new Object[]
            {
                EBCStatus.ImpossibleIK,
                EBCStatus.D180Rotate,
                EBCStatus.RobotFrame,
                EBCStatus.RobotTable, EBCStatus.RobotRam, EBCStatus.RobotCell, EBCStatus.GripperRobot,
                EBCStatus.RobotDispenser,
                EBCStatus.RobotPunch, EBCStatus.RobotDie, EBCStatus.RobotACBLaser,
                EBCStatus.RobotRegrip, EBCStatus.RobotPart,
                EBCStatus.RobotStroke,
                EBCStatus.RobotOverload,
                EBCStatus.RobotNearTable,
                EBCStatus.ACBLaserUnstable,
            }
        },
        {
            ESRow.Gripper,
            new Object[]
            {
                EBCStatus.GripperFrame,
                EBCStatus.GripperTable,
                EBCStatus.GripperRam,
                EBCStatus.GripperCell,
                EBCStatus.GripperRobot,
                EBCStatus.GripperDispenser,
                EBCStatus.GripperFloor,EBCStatus.GripperPunch, EBCStatus.GripperACBLaser, EBCStatus.GripperDie,
                EBCStatus.GripperPart, EBCStatus.GripperRegrip, EBCStatus.GripperSelf,
                EBCStatus.CupLeaking,
                EBCStatus.SensorMissed,
                EBCStatus.GripperWeak, EBCStatus.CupNearHole,
                EBCStatus.HoleUnderJaw, EBCStatus.GripperNearDie,
                EBCStatus.JawGripOverload,
                EBCStatus.GripperDepositSim,
            }
        },
        {
            ESRow.Cell,
            new Object[]
            {
                EBCStatus.RobotCell, EBCStatus.GripperCell, EBCStatus.CellPart, EBCStatus.PartRegrip,
                EBCStatus.GripperFloor,
                EBCStatus.GripperRegrip,
                EBCStatus.RobotDispenser, EBCStatus.GripperDispenser,
                EBCStatus.CellDeposit, EBCStatus.CellCell, EBCStatus.CellRail, EBCStatus.CellTable,
                EBCStatus.CellFrame, 
                EBCStatus.RobotRegrip, EBCStatus.RegripRegrip,
                EBCStatus.RGStnLeaking, EBCStatus.RGStnFlimsy,
                EBCStatus.DepositUnstable, EBCStatus.DepositNearRail, EBCStatus.GripperDepositSim,
            }
        },
    };

    /// <summary>
    /// PartFlip values to the icon names.
    /// </summary>
    private static readonly Dictionary<EHandlingFlip, string> sPFIcons = new()
    {
        { EHandlingFlip.RotateL, "rotate-l" },
        { EHandlingFlip.RotateR, "rotate-r" },
        { EHandlingFlip.Flip, "rotate-flip" },
        { EHandlingFlip.Rotate180, "rotate-180" },
    };
}
