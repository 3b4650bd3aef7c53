/*
 * Turns a loaded XML part program into a readable text report written line by line to a
 * TextWriter. The constructor only keeps the document root. Dump then writes, in a fixed order:
 * the header, an optional rotary block, the ZBW and ergonomic-centering lines, the blank-holder
 * composition, the notes and part stacks, one block per Lato element with its machine variables
 * and FZ records, and finally the unloading data. The field mRotary is set near the start of Dump
 * and read by every later section to pick between the rotary and the non-rotary layout. An
 * unexpected FZ sequence, FZ number or VM number throws NotImplementedException, and anything
 * written before that point stays in the writer.
 */
using System.Xml.Linq;

namespace Flux;

/// <summary>
/// Class to dump FOLD codes for debugging.
/// </summary>
public class FoldCodeDumper
{
    /// <summary>
    /// Root element that every Dump call reads from; the null-forgiving operator in the constructor
    /// does no check, so a document without a root stores null here.
    /// </summary>
    private readonly XElement mRoot;
    /// <summary>
    /// Rotary-layout switch, recomputed at the start of each Dump call before anything reads it, so
    /// this initial false never reaches the output.
    /// </summary>
    private bool mRotary = false;

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="doc">Loaded NX file for decoding.</param>
    public FoldCodeDumper(XDocument doc)
    {
        // Only the root is kept; the XDocument itself is not referenced afterwards.
        mRoot = doc.Root!;
    }

    /// <summary>
    /// Dump FOLD code to the output file.
    /// </summary>
    /// <param name="tw">Output writer.</param>
    /// <param name="tech">Machine technology, null if generic.</param>
    public void Dump(TextWriter tw, FoldTech? tech)
    {
        // Stays empty for a generic dump, so nothing is appended to the version; with a technology
        // present the version prints as, e.g., "Version:3/Ctl" for a control type Ctl.
        string control = "";
        if (tech != null)
        {
            control = "/" + tech.FMachine.ControlType;
        }

        // Placeholder {4} sits directly after {0}, so the control suffix is glued to the version
        // value rather than placed at the end of the line.
        tw.WriteLine("Version:{0}{4}  Author:\"{1}\"  Material:{2}  Thickness:{3}",
            mRoot.ElemValue("Version"),
            mRoot.ElemValue("Autore"),
            mRoot.ElemValue("Materiale"),
            mRoot.ElemValue("Spessore"),
            control);
        // Write rather than WriteLine, so the optional Code field can still join this line before
        // the WriteLine below ends it.
        tw.Write("Size:{0}x{1}  ENW:{2}  ZBW:{3}",
            mRoot.ElemValue("LunghezzaFinito"),
            mRoot.ElemValue("LarghezzaFinito"),
            mRoot.ElemValue("PresenzaPSA"),
            mRoot.ElemValue("PresenzaLameSa"));

        string note = mRoot.ElemValue("Codice");
        if (!string.IsNullOrEmpty(note))
        {
            tw.Write("  Code:\"{0}\"", note);
        }
        tw.WriteLine();

        // Exact, case-sensitive comparison with "true"; the same flag is printed verbatim as ENW
        // on the line above, and here it decides whether the ENW tool list is appended to the
        // blank-holder line.
        bool enw = "true" == mRoot.ElemValue("PresenzaPSA");
        // Any non-blank IndiceLatoCentraggio switches the whole dump to the rotary layout: extra
        // header lines, panel mass, per-side rotation details, and no per-side gauge line.
        mRotary = !mRoot.ElemValue("IndiceLatoCentraggio").IsBlank();

        if (mRotary)
        {
            // The centering side is printed one-based, so a stored 0 prints as CenteringSide:1.
            tw.WriteLine("BG1:{0},{1}  BG2:{2},{3}  Scant:{4}  CenteringSide:{5}",
                mRoot.ElemValue("XSx"), mRoot.ElemValue("YSx"),
                mRoot.ElemValue("XDx"), mRoot.ElemValue("YDx"),
                mRoot.ElemValue("Scant"),
                mRoot.ElemValue("IndiceLatoCentraggio").ToInt() + 1);

            tw.Write("CenterOffset:{0},{1}  ",
                mRoot.ElemValueD("OffsetZ", 3),
                mRoot.ElemValueD("OffsetX", 3));

            // Pickup kind is taken from the literal value: "6" prints Pliers with grip distance (a
            // trailing * when its override flag is set), "5" prints Rotor, and any other value,
            // blank included, prints Vacuum with its DX.
            if (mRoot.ElemValue("TipoPresaInCentraggio") == "6")
            {
                tw.WriteLine("Pickup:Pliers  GripDist:{0}{1}  Disengage:{2}",
                    mRoot.ElemValue("QuotaPresaPinze"),
                    mRoot.ElemValueB("OverrideQuotaPresaPinze") ? "*" : "",
                    mRoot.ElemValue("SvincoloPinze"));
            }
            else if (mRoot.ElemValue("TipoPresaInCentraggio") == "5")
            {
                tw.WriteLine("Pickup:Rotor");
            }
            else
            {
                tw.WriteLine("Pickup:Vacuum  DX:{0}",
                    mRoot.ElemValue("DeltaManipulatorGripUpperSuctionCups"));
            }
        }

        // ZBW and ergonomic-centering lines each end their own line, so they sit between the
        // header and the blank-holder line.
        DumpZBW(tw, mRoot);

        DumpErgoCentering(tw, mRoot);

        // Length sums the nominal size of each blank-holder piece in the order the pieces are
        // listed. Example: es_sx=1, nAddizSx=2, incr1=1, incr4..6=1,0,2, es_dx=1 gives
        // "LH199,2xL160,10,3x40,RH199" and Length 199+320+10+120+199=848.
        int length = 0;
        // Every child read below uses the null-forgiving operator, so a missing Composizione or
        // any missing child element ends in a NullReferenceException at its .Value access.
        XElement comp = mRoot.Element("Composizione")!;
        List<string> bh = new List<string>();
        if (comp.Element("es_sx")!.Value == "1")
        {
            bh.Add("LH199");
            length += 199;
        }
        int ncomp = comp.Element("nAddizSx")!.Value.ToInt();
        if (ncomp > 0)
        {
            bh.Add($"{ncomp}xL160");
            length += ncomp * 160;
        }
        if (comp.Element("incr1")!.Value == "1")
        {
            bh.Add("10");
            length += 10;
        }
        if (comp.Element("incr2")!.Value == "1")
        {
            bh.Add("15");
            length += 15;
        }
        if (comp.Element("incr3")!.Value == "1")
        {
            bh.Add("20");
            length += 20;
        }
        // The three incr4..incr6 counts are merged into one "Nx40" entry; a total of zero adds
        // nothing.
        ncomp = comp.Element("incr4")!.Value.ToInt() + comp.Element("incr5")!.Value.ToInt() + comp.Element("incr6")!.Value.ToInt();
        if (ncomp > 0)
        {
            bh.Add($"{ncomp}x40");
            length += ncomp * 40;
        }
        ncomp = comp.Element("nAddizDx")!.Value.ToInt();
        if (ncomp > 0)
        {
            bh.Add($"{ncomp}xR160");
            length += ncomp * 160;
        }
        if (comp.Element("es_dx")!.Value == "1")
        {
            bh.Add("RH199");
            length += 199;
        }

        // This line is left open so the ENW list and, in rotary mode, the mass can follow on the
        // same line; the single WriteLine after them closes it.
        tw.Write("BlankHolder:{0}  Length:{1}", string.Join(",", bh), length);
        if (enw)
        {
            tw.Write("  ");
            DumpENW(mRoot.Element("ComposizionePsa")!, tw);
        }

        if (mRotary)
        {
            tw.Write("  Mass:{0}", GetOptionalValue(mRoot, "PanelMass", 1));
        }
        tw.WriteLine();

        string notes = mRoot.ElemValue("NoteModello");
        if (!notes.IsBlank())
        {
            // Each line of the notes gets a "| " prefix; only "\n" is replaced, so a "\r\n" break
            // keeps its "\r" just before the new prefix.
            tw.WriteLine("| " + notes.Replace("\n", "\n| "));
        }

        // Descendants searches the whole tree, so PartStack elements at any depth are listed, in
        // document order, under a single "Stacks" heading.
        var stack = mRoot.Descendants("PartStack").ToList();
        if (stack.Count > 0)
        {
            tw.WriteLine("Stacks");
            foreach (XElement xmlStack in stack)
            {
                // Removing "Centering" reduces a value such as BackCentering to Back; only Back
                // and Front produce the indented second line below, and any other mode prints just
                // the first line.
                string mode = xmlStack.ElemValue("CenteringMode").Replace("Centering", "");
                tw.Write("  Rot:{0}", xmlStack.ElemValueD("Rotation", 3));
                if (xmlStack.ElemValueB("IsPartToBeTurned"))
                {
                    tw.Write("/Flip");
                }
                // Pos, like Head and Offset, prints the Z coordinate first and the X coordinate
                // second.
                tw.Write("  Pos:{0},{1}", xmlStack.ElemValueD("FlatBaseCenterZCoordinate", 0), xmlStack.ElemValueD("FlatBaseCenterXCoordinate", 0));
                tw.Write("  Z3Shift:{0}", xmlStack.ElemValueD("Lx1SCenteringOffset", 0));

                var head = xmlStack.Element("HeadPosition")!;
                tw.Write("  Head:{0},{1}", head.ElemValueD("ZAxisPosition", 0), head.ElemValueD("XAxisPosition", 0));
                if (xmlStack.ElemValueB("CenteringFromOperatorToTbc"))
                {
                    tw.Write("  InvertTX1");
                }

                // The flag letters U, L and C are appended in this fixed order with no separator;
                // when no module is enabled, "Flags:" is followed directly by the Offset or by the
                // end of the line.
                tw.Write("  Flags:");
                if (head.ElemValueB("EnableUpperVacuumModule"))
                {
                    tw.Write('U');
                }
                if (head.ElemValueB("EnableLowerVacuumModule"))
                {
                    tw.Write('L');
                }
                if (head.ElemValueB("EnableCentralVacuumModule"))
                {
                    tw.Write('C');
                }

                // The stack offset is shown only when the Z/X pair differs from Point2.Zero
                // according to EQ; the zero case is left off the line entirely.
                Point2 xyOffset = new Point2(xmlStack.ElemValueD("OffsetZ", 3), xmlStack.ElemValueD("OffsetX", 3));
                if (!xyOffset.EQ(Point2.Zero))
                {
                    tw.Write("  Offset:{0},{1}", xyOffset.X.RoundN(), xyOffset.Y.RoundN());
                }
                tw.WriteLine();

                // The Back and Front branches print the same fields and differ only in which
                // centering-data element they read.
                if (mode == "Back")
                {
                    tw.Write("    Mode:Back");
                    var back = xmlStack.Element("BackCenteringData")!;
                    tw.Write("  CRot:{0}", back.ElemValueD("CenteringRotation", 0));
                    var geom = back.Element("GeometricalData")!;
                    tw.Write("  BG1:{0},{1}", geom.ElemValueD("LeftBackGaugeZPosition", 0), geom.ElemValueD("LeftBackGaugeXPosition", 0));
                    tw.Write("  BG2:{0},{1}", geom.ElemValueD("RightBackGaugeZPosition", 0), geom.ElemValueD("RightBackGaugeXPosition", 0));
                    tw.WriteLine("  Type:{0}", geom.ElemValue("CenteringType"));
                }
                else if (mode == "Front")
                {
                    tw.Write("    Mode:Front");
                    var front = xmlStack.Element("FrontCenteringData")!;
                    tw.Write("  CRot:{0}", front.ElemValueD("CenteringRotation", 0));
                    var geom = front.Element("GeometricalData")!;
                    tw.Write("  BG1:{0},{1}", geom.ElemValueD("LeftBackGaugeZPosition", 0), geom.ElemValueD("LeftBackGaugeXPosition", 0));
                    tw.Write("  BG2:{0},{1}", geom.ElemValueD("RightBackGaugeZPosition", 0), geom.ElemValueD("RightBackGaugeXPosition", 0));
                    tw.WriteLine("  Type:{0}", geom.ElemValue("CenteringType"));
                }
            }
        }

        XElement lati = mRoot.Element("Lati")!;
        // Seeded from mRotary outside the loop and only ever set to true, so once one side has a
        // Rotazione, every later side also prints the rotate block, even when its own Rotazione is
        // blank.
        bool rotate = mRotary;
        foreach (XElement lato in lati.Elements("Lato"))
        {
            // Restarted for each side; within one side the FZ records must carry Progressivo 1, 2,
            // 3 and so on in document order.
            int progressivo = 0;
            tw.WriteLine("Side:{0}", lato.ElemValue("NomeLato"));

            if (!lato.ElemValue("Rotazione").IsBlank())
            {
                rotate = true;
            }
            if (rotate)
            {
                tw.Write("  Rotate:{0}", GetOptionalValue(lato, "Rotazione", 4));
                // The rotary details end with their own WriteLine, so in rotary mode
                // CenterEdgeDistance starts a new line; in non-rotary mode it stays on the Rotate
                // line.
                if (mRotary)
                {
                    tw.Write("  Speed:{0}%", lato.ElemValue("RotationSpeedPercentage"));
                    tw.Write("  Center:{0},{1}{2}",
                        lato.ElemValueD("OffsetZ", 3),
                        lato.ElemValueD("OffsetX", 3),
                        lato.ElemValueB("OverrideCentroRotazione") ? "*" : "");
                    if (lato.ElemValueB("OverrideIntermediateRotation"))
                    {
                        tw.Write("  Inter:{0},{1}",
                            lato.ElemValueD("IntermediateRotationCenterZ", 3),
                            lato.ElemValueD("IntermediateRotationCenterX", 3));
                    }
                    double dy = lato.ElemValueD("DY", 3);
                    // DY is printed only when it is not zero according to IsZero, so a zero
                    // correction leaves no DY field.
                    if (!dy.IsZero())
                    {
                        tw.Write("  DY:{0}", dy);
                    }
                    var centering = lato.Element("CenteringData");
                    // A side without a CenteringData element is treated as having no pusher, and
                    // no exception is raised.
                    if (centering != null && centering.ElemValueB("ActivatePusher"))
                    {
                        tw.Write("  Pusher");
                    }
                    tw.WriteLine();
                }
                tw.Write("  CenterEdgeDistance:{0}", GetOptionalValue(lato, "DistanzaBordoDaCentroPannello", 4));
                // GetOptionalValue returns a formatted string, so this is a text comparison: an
                // overridden zero prints as "0*", which is not equal to "0" and is therefore
                // shown.
                string zDist = GetOptionalValue(lato, "ZDistancePanelCenterSideCenter", 4);
                if (zDist != "0")
                {
                    tw.Write(",{0} ", zDist);
                }
                tw.Write("  Width:{0}", GetOptionalValue(lato, "LunghezzaLato", 4));
                double baseX = lato.ElemValueD("FlatBasePositionZAxis", 3);
                if (!baseX.IsZero())
                {
                    tw.Write("  BaseCenterX:{0}", baseX);
                }
                if (lato.ElemValueB("BypassLato"))
                {
                    tw.Write("  Bypass");
                }
                if (lato.ElemValueB("OverrideRotationalInertia"))
                {
                    // The embedded "\r\n" starts an indented continuation line inside the same
                    // side block; the final WriteLine of the side still closes it.
                    tw.Write("\r\n  CG:{0}x{1}  Inertia:{2}",
                        lato.ElemValueD("ZPanelCenterOfMass", 0),
                        lato.ElemValueD("XPanelCenterOfMass", 0),
                        lato.ElemValueD("SheetMetalRotationalInertia", 1));
                }
                // The grip number indexes the six-name table: 0 prints nothing, 5 (Rotor) prints
                // only its name, 1 to 4 add Quota, Height and Disengage, and any value outside 0
                // to 5 throws IndexOutOfRangeException.
                int grip = lato.ElemValueN("OrganoDiPresa");
                if (grip != 0)
                {
                    string[] grips = { "Std", "Front", "Bottom", "HPlier", "VPlier", "Rotor" };
                    tw.Write("\r\n  Grip:{0}", grips[grip]);
                    if (grip != 5)
                    {
                        tw.Write("  Quota:{0}  Height:{1}  Disengage:{2}",
                            lato.ElemValueD("QuotaPresaPezzo", 3),
                            lato.ElemValueD("AltezzaPresaPezzo", 3),
                            lato.ElemValueD("Svincolo", 3));
                    }
                }
            }

            // In non-rotary mode the gauges are printed per side; when a rotate block was written,
            // the WriteLine first closes it so BG1 starts a fresh line.
            if (!mRotary)
            {
                if (rotate)
                {
                    tw.WriteLine();
                }
                tw.Write("  BG1:{0},{1}  BG2:{2},{3}",
                    lato.ElemValue("XSx"), lato.ElemValue("YSx"),
                    lato.ElemValue("XDx"), lato.ElemValue("YDx"));
                tw.Write("  Notch:{0}  BGDY:{1}  BGDRRY:{2}  Hold:{3}",
                    lato.ElemValue("Scant"), lato.ElemValue("DY"),
                    lato.ElemValue("DRRY"), lato.ElemValue("TipoPresa"));
            }
            if (lato.ElemValueB("IsCapovolto"))
            {
                tw.Write("  Flipped");
            }
            // Closes the side line, whichever of the layouts above produced it.
            tw.WriteLine();

            var vm = lato.Element("VariabiliMacchina");
            if (vm != null)
            {
                foreach (var v in vm.Elements("VariabileMacchina"))
                {
                    int n = v.ElemValue("numeroVm").ToInt();
                    // Each machine variable prints its number, its value and the description from
                    // GetMCVar; a number unknown to GetMCVar throws and stops the whole dump.
                    tw.WriteLine("  VM#{0}:{1}  ({2})", n, v.ElemValueD("valAtt", 3), GetMCVar(n));
                }
            }

            var fzList = lato.Elements("Fz");
            // Elements on the Fz sequence flattens the FZ children of every Fz container, so the
            // Progressivo count runs on across containers within one side.
            foreach (var fz in fzList.Elements("FZ"))
            {
                // The pre-increment makes the first record expect 1; any gap, repeat or reordering
                // throws before that record is written, with earlier records already output.
                if (fz.Element("Progressivo")!.Value.ToInt() != ++progressivo)
                {
                    throw new NotImplementedException();
                }
                Dump(tw, fz);
            }
        }

        var unload = mRoot.Element("UnloadingPhaseInformation");
        if (unload != null)
        {
            tw.WriteLine("Unloading");
            tw.Write("  Rotate:{0}", unload.ElemValueD("CustomRotation", 3));
            // This override is tested by exact comparison with "true", while the other flags here
            // go through ElemValueB.
            if ("true" == unload.ElemValue("OverrideRotationCenter"))
            {
                string v1 = unload.ElemValue("RotationCenterZ");
                string v2 = unload.ElemValue("RotationCenterX");
                tw.Write("  Center2:" + v1 + "," + v2);
            }
            if (unload.ElemValueB("ManualMode"))
            {
                double yCenter = unload.ElemValueD("XBaseCenterPosition", 3);
                tw.Write($"  StopYCen:{yCenter}");
            }
            string v = unload.ElemValue("FinalZOffset");
            string w = unload.ElemValue("FinalXOffset");
            // Center and Dimension are printed only when their Z value is non-blank; the matching
            // X value is printed as is, even if blank.
            if (!v.IsBlank())
            {
                tw.Write("  Center:" + v + "," + w);
            }
            v = unload.ElemValue("FinalZDimension");
            w = unload.ElemValue("FinalXDimension");
            if (!v.IsBlank())
            {
                tw.Write("  Dimension:" + v + "x" + w);
            }
            string lane = unload.ElemValue("SelectedUnloadingLane");
            if (!lane.IsBlank())
            {
                // "Lanes" is removed before "Lane", so "Lanes12" becomes "12" rather than "s12"; a
                // disabled unloading unit replaces the lane with "Disable", but only when some
                // lane is selected.
                lane = lane.Replace("Lanes", "").Replace("Lane", "");
                if (unload.ElemValueB("DisableUnloadingUnit"))
                {
                    lane = "Disable";
                }
                tw.Write("  Lane:" + lane);
            }
            if (unload.ElemValueB("DisableBackUnloading"))
            {
                tw.Write("  NoPushBack");
            }
        }
    }

    /// <summary>
    /// A value that parses as a double (using the current culture) is reformatted with the given
    /// number of decimals; anything else, blank included, is kept as text. A trailing * is appended
    /// when the sibling element "Override" + name is true, e.g. Rotazione with OverrideRotazione.
    /// </summary>
    static string GetOptionalValue(XElement node, string name, int decimals = 4)
    {
        string val = node.ElemValue(name);
        if (double.TryParse(val, out double vald))
        {
            val = vald.ToS(decimals);
        }
        if (node.ElemValueB("Override" + name))
        {
            val += '*';
        }
        return val;
    }

    static void DumpErgoCentering(TextWriter tw, XElement root)
    {
        var elem = root.Element("ErgonomicCenteringData");
        // The "?" in the key is replaced by Z and then by X, so "LeftGauge?Position" reads
        // LeftGaugeZPosition and LeftGaugeXPosition; the local function captures elem but is only
        // called after the null check below.
        string GetP(string key)
        {
            double z = elem.ElemValueD(key.Replace('?', 'Z'), 3);
            double x = elem.ElemValueD(key.Replace('?', 'X'), 3);
            return (new Point2(z, x)).ToS(1);
        }
        if (elem == null)
        {
            return;
        }
        string cycle = elem.ElemValue("Cycle");
        // Only cycles ending in "Grip" produce a line; the suffix is then dropped, so "LeftGrip"
        // becomes "Left".
        if (!cycle.EndsWith("Grip"))
        {
            return;
        }
        cycle = cycle.Replace("Grip", "");
        tw.Write("ErgoCenter  PartX:{0}  Cycle:{1}",
            elem.ElemValueD("ZPanelCenter", 3).ToS(1), cycle);
        // A Left cycle prints only GripL, a Right cycle only GripR, and any other cycle prints
        // both.
        if (cycle != "Right")
        {
            tw.Write("  GripL:{0}", GetP("LeftGauge?Position"));
        }
        if (cycle != "Left")
        {
            tw.Write("  GripR:{0}", GetP("RightGauge?Position"));
        }
        // Double-plier regripping is printed on the side opposite the cycle: a Right cycle shows
        // RegripL from the Zbw1 keys, a Left cycle shows RegripR from the Zbw2 keys, and other
        // cycles show neither.
        if (elem.ElemValueB("EnableDoublePliersReGripping"))
        {
            if (cycle == "Right")
            {
                tw.Write("  RegripL:{0}", GetP("Zbw1?ReGrippingPosition"));
            }
            if (cycle == "Left")
            {
                tw.Write("  RegripR:{0}", GetP("Zbw2?ReGrippingPosition"));
            }
        }
        tw.WriteLine();
    }

    static void DumpZBW(TextWriter tw, XElement root)
    {
        // These two arrays are parallel: index i pairs an element-name suffix with the label
        // printed for it.
        string[] zbwVars = { "SinistroInferiore", "DestroInferiore", "SinistroSuperiore", "DestroSuperiore" };
        string[] zbwKeys = { "BotLeft", "BotRight", "TopLeft", "TopRight" };
        for (int i = 0; i < 4; i++)
        {
            XElement lame = root.Element("PiattoLameZbw" + zbwVars[i])!;
            // A group is skipped when its element is missing or when IsEnabled is not exactly
            // "true"; if the group exists but has no IsEnabled child, the .Value access throws.
            if ((lame == null) || (lame.Element("IsEnabled")!.Value != "true"))
            {
                continue;
            }
            XElement stazioni = lame.Element("StazioniZBW")!;
            // The "ZBW:name key" prefix is written once per group, taken from the first station's
            // first tool. Every station then adds its non-zero offset and its "+"-joined tool
            // lengths. Example: stations (offset 0, lengths 100, 50) and (offset 5, length 200)
            // give "ZBW:T BotLeft 100+50 (5) 200".
            bool first = true;
            foreach (XElement stazione in stazioni.Elements("StazioneLameZbw"))
            {
                double offset = stazione.Element("Offset")!.Value.ToDouble();
                // A station with no ToolZbw entries makes tools[0] throw IndexOutOfRangeException.
                XElement[] tools = stazione.Element("Tools")!.Elements("ToolZbw").ToArray();
                string name = tools[0].Element("ToolName")!.Value.ToString();
                int magIndex = tools[0].Element("IdMagazzino")!.Value.ToInt();
                string lengths = string.Join("+", tools.Select(a => a.Element("Lunghezza")!.Value));
                if (first)
                {
                    tw.Write("ZBW:" + name + " " + zbwKeys[i]);
                }
                first = false;
                if (!offset.IsZero())
                {
                    tw.Write($" ({offset})");
                }
                tw.Write(" " + lengths);
            }

            // One line per enabled group; a group with no stations still writes an empty line.
            tw.WriteLine();
        }
    }

    /// <summary>
    /// Prints one FZ record on one line. Par1 to Par11 are loaded into lists whose index 0 is a
    /// placeholder, so v[i] is Par i; a missing Par reads as 0. vi holds the truncated integer and
    /// vn holds the "non-zero" flag. An unknown NumeroFz throws before anything is written for the
    /// record.
    /// </summary>
    static void Dump(TextWriter tw, XElement fz)
    {
        int n = fz.Element("NumeroFz")!.Value.ToInt();
        List<double> v = new List<double>() { 0 };
        List<int> vi = new List<int>() { 0 };
        List<bool> vn = new List<bool>() { false };
        for (int i = 1; i <= 11; i++)
        {
            var e = fz.Element("Par" + i.ToString());
            if (e != null)
            {
                v.Add(e.Value.ToDouble());
            }
            else
            {
                v.Add(0);
            }
            // The cast truncates toward zero, so 2.9 becomes 2 and -1.5 becomes -1.
            vi.Add((int)v[i]);
            vn.Add(!v[i].IsZero());
        }

        switch (n)
        {
            case 1:
                {
                    // Bend
                    double height = v[1];
                    // A stored height of exactly 0.01 is printed as 0; the comparison is exact, so
                    // a value such as 0.0100001 is printed unchanged.
                    if (height == 0.01)
                    {
                        height = 0.0;
                    }
                    tw.Write("    FZ01|Bend  Height:{0}  Angle:{1}", height, v[3]);
                    if (vn[5])
                    {
                        tw.Write("  JawDY:{0}", v[5]);
                    }
                    if (vn[6])
                    {
                        tw.Write("  BladeDY:{0}", v[6]);
                    }
                    if (vn[7])
                    {
                        tw.Write("  GripX:{0}", v[7]);
                    }
                    if (vn[8])
                    {
                        tw.Write("  BendType:{0}", (FZCode.EAcute)vi[8]);
                    }
                    // Coast is printed only when Par9 is zero, and then always as false.
                    if (!vn[9])
                    {
                        tw.Write("  Coast:false");
                    }
                    // Pressure is omitted when the truncated Par10 is 2, printed as No for 0, and
                    // as Yes for any other value.
                    int press = vi[10];
                    if (press != 2)
                    {
                        tw.Write("  Pressure:{0}", press==0?"No":"Yes");
                    }
                    break;
                }
            case 2:
                {
                    // Hem
                    tw.Write("    FZ02|Hem  GripIn:{0}  JawUp:{1}", v[1], v[2]);

                    if (vn[3])
                    {
                        tw.Write("  BladeDYExtra:{0}", v[3]);
                    }
                    if (vn[4])
                    {
                        tw.Write("  GripR:{0}", v[4]);
                    }
                    if (vn[5])
                    {
                        tw.Write("  GripXHeel:{0}", v[5]);
                    }
                    if (vn[6])
                    {
                        tw.Write("  JawZHeel:{0}", v[6]);
                    }
                    tw.Write("  GripXHem:{0}  JawYHem:{1}", v[7], v[8]);
                    if (!vn[9])
                    {
                        tw.Write("  Coast:false");
                    }
                    tw.Write("  Hem:{0}", (FZCode.EHem)vi[10]);
                    break;
                }
            case 3:
                {
                    // RadiusBend
                    tw.Write("    FZ03|RadiusBend  Height:{0}  Angle:{1}  Radius:{2}",
                        v[1], // height
                        v[3], // angle
                        v[4]); // rad
                    if (vn[6])
                    {
                        tw.Write("  Step:{0}", v[6]);
                    }
                    if (vn[5])
                    {
                        tw.Write("  GripCorrection:{0}", v[5]);
                    }
                    if (vn[10])
                    {
                        tw.Write("  JawOpen:true");
                    }
                    break;
                }
            case 4:
            // FZ04 and FZ05 share this layout; n is passed as argument {3} so the label reads FZ04
            // or FZ05.
            case 5:
                {
                    // RadiusBend
                    tw.Write("    FZ0{3}|RadiusBend  Height:{0}  Angle:{1}  Radius:{2}  Table:{4}",
                        v[1], // height
                        v[3], // angle
                        v[4], // rad
                        n,
                        v[7]); // table
                    if (vn[6])
                    {
                        tw.Write("  Step:{0}", v[6]);
                    }
                    if (vn[5])
                    {
                        tw.Write("  JawDY:{0}", v[5]);
                    }
                    if (vn[10])
                    {
                        tw.Write("  AirBend:true");
                    }
                    break;
                }
            case 18:
                {
                    // RadiusBend with ENW
                    tw.Write("    FZ18|BendWithENW  Height:{0}  Angle:{1}  Radius:{2}  XStep:{3}",
                        v[1], // height
                        v[3], // angle
                        v[4], // rad
                        v[5]); // Xstep
                    if (vn[6])
                    {
                        tw.Write("  Corr1:{0}", v[6]);
                    }
                    if (vn[7])
                    {
                        tw.Write("  Corr2:{0}", v[7]);
                    }
                    break;
                }
            case 9:
                {
                    // Zbw
                    tw.Write("    FZ09|ZBWBlade  Use:{0}", (FZCode.EZBW)vi[1]);
                    // A zero Par1 hides the Left/Right pair and the Development/DistToLastBend
                    // part; a non-zero Par7 prints Development in place of the Par8 distance.
                    if (vn[1])
                    {
                        tw.Write("  Left:{0}  Right:{1}", v[2], v[3]);
                    }
                    if (vn[4])
                    {
                        tw.Write("  BladeDY:{0}", v[4]);
                    }
                    if (vn[5])
                    {
                        tw.Write("  JawDY:{0}", v[5]);
                    }
                    if (vn[6])
                    {
                        tw.Write("  GripDX:{0}", v[6]);
                    }
                    if (vn[1])
                    {
                        if (vn[7])
                        {
                            tw.Write("  Development:true");
                        }
                        else
                        {
                            tw.Write("  DistToLastBend:{0}", v[8]);
                        }
                    }
                    break;
                }
            case 10:
                {
                    // SideStart
                    tw.Write("    FZ10|SideStart  JawY:{0}", v[1]);
                    if (vn[2])
                    {
                        tw.Write("  LHorn:In");
                    }
                    if (vn[3])
                    {
                        tw.Write("  RHorn:In");
                    }
                    if (vn[2] || vn[3])
                    {
                        tw.Write("  Contract:{0}", v[4]);
                    }
                    break;
                }
            case 11:
                {
                    // SideEnd
                    tw.Write("    FZ11|SideEnd  GripIn:{0}", v[1]);
                    if (vn[2])
                    {
                        tw.Write("  JawY:{0}", v[2]);
                    }
                    if (vn[3])
                    {
                        // Splitting "|InOut|In" on "|" gives "", "InOut", "In", so 1 prints InOut
                        // and 2 prints In; 0 is already excluded by vn, and any other value throws
                        // IndexOutOfRangeException.
                        tw.Write("  LHorn:{0}", "|InOut|In".Split('|')[vi[3]]);
                    }
                    if (vn[4])
                    {
                        tw.Write("  RHorn:{0}", "|InOut|In".Split('|')[vi[4]]);
                    }
                    // Contract (Par5) is printed only when at least one horn field is set.
                    if (vn[3] || vn[4])
                    {
                        tw.Write("  Contract:{0}", v[5]);
                    }
                    if (vn[6])
                    {
                        tw.Write("  BladeRetract:true");
                    }
                    if (vn[7])
                    {
                        tw.Write("  NoGripperOut:true");
                    }
                    break;
                }
            case 12:
                {
                    // ToolMaster
                    tw.Write("    FZ12|ToolMaster");
                    if (vn[1])
                    {
                        var act = (FZCode.ETMAction)vi[1];
                        tw.Write("  Left:{0}", act);
                        // TotalPack prints only the action, Pack adds the tool from Par3, and
                        // every other action also adds the Par5 number; the Right side mirrors
                        // this with Par4 and Par6.
                        if (act != FZCode.ETMAction.TotalPack)
                        {
                            tw.Write("/{0}", (FZCode.ETMTool)vi[3]);
                        }
                        if ((act != FZCode.ETMAction.TotalPack) && (act != FZCode.ETMAction.Pack))
                        {
                            tw.Write("/{0}", vi[5]);
                        }
                    }
                    if (vn[2])
                    {
                        var act = (FZCode.ETMAction)vi[2];
                        tw.Write("  Right:{0}", act);
                        if (act != FZCode.ETMAction.TotalPack)
                        {
                            tw.Write("/{0}", (FZCode.ETMTool)vi[4]);
                        }
                        if ((act != FZCode.ETMAction.TotalPack) && (act != FZCode.ETMAction.Pack))
                        {
                            tw.Write("/{0}", vi[6]);
                        }
                    }
                    break;
                }
            case 13:
                {
                    // Regrip
                    tw.Write("    FZ13|Regrip  DX:{0}/{3}  UpdateD:{1}  Grip:{2}",
                        v[1], vn[2], (FZCode.EGrip)vi[3],
                        vn[6] ? "Abs" : "Rel");
                    tw.Write("  XDisengage:{0}", v[4]);
                    if (vn[5])
                    {
                        tw.Write("  RAdjust:{0}", v[5]);
                    }
                    break;
                }
            case 14:
                {
                    // JawDown
                    tw.Write("    FZ14|JawDown");
                    tw.Write("  YPos:{0}", v[1].ToS(3));
                    if (vn[2])
                    {
                        tw.Write("  EnableV1V2:true");
                    }
                    if (vn[3])
                    {
                        tw.Write("  HoldTime:{0}", v[3]);
                    }
                    if (vn[9])
                    {
                        tw.Write("  Coast:true");
                    }
                    if (vn[10])
                    {
                        // Pressure is printed only for a non-zero Par10, as Yes when it equals 1
                        // under EQ and as Default for any other value.
                        tw.Write("  Pressure:{0}", v[10].EQ(1)?"Yes":"Default");
                    }
                    break;
                }
            case 15:
                {
                    // Horns
                    tw.Write("    FZ15|Horns  Action:{0}", vn[3]?"Shrink":"Expand");
                    tw.Write("  Left:{0}  Right:{1}", v[1], v[2]);
                    break;
                }
            case 21:
                {
                    // ENW
                    tw.Write("    FZ21|ENW  Action:{0}", vn[1]?"Engage":"Disengage");
                    if (vn[4])
                    {
                        tw.Write("  X3Disengage:{0}", v[3]);
                    }
                    break;
                }
            case 22:
                {
                    // ENW Beam part
                    tw.Write("    FZ22|ENWCantilever  Action:{0}", vn[1]?"Extend":"Retract");
                    break;
                }
            case 23:
                {
                    // NewCore
                    tw.Write("    FZ23|NewCore");
                    // Pieces are listed left to right: the Par5 count of 160s is inserted at the
                    // front and the Par6 count is appended after the 10/15/20/40 entries.
                    var sps = new List<string>();
                    if (vn[1])
                    {
                        sps.Add("10");
                    }
                    if (vn[2])
                    {
                        sps.Add("15");
                    }
                    if (vn[3])
                    {
                        sps.Add("20");
                    }
                    if (vn[4])
                    {
                        sps.Add($"{vi[4]}x40");
                    }
                    if (vn[5])
                    {
                        sps.Insert(0, $"{vi[5]}x160");
                    }
                    if (vn[6])
                    {
                        sps.Add($"{vi[6]}x160");
                    }
                    // Par7 is passed through Clamp(2, 5) and reduced by 2; bit 1 of the result
                    // appends RH, bit 2 inserts LH at the front. Example: Par1=1, Par4=2, Par5=1,
                    // Par7=5 gives hs 3 and "LH|1x160|10|2x40|RH".
                    int hs = ((int)vi[7]).Clamp(2, 5) - 2;
                    if ((hs & 1) != 0)
                    {
                        sps.Add("RH");
                    }
                    if ((hs & 2) != 0)
                    {
                        sps.Insert(0, "LH");
                    }
                    tw.Write("  Comp:{0}", string.Join("|", sps));
                    if (vn[8])
                    {
                        tw.Write("  Split:{0}", v[8]);
                    }
                    if (vn[9])
                    {
                        tw.Write("  Offset:{0}", v[9]);
                    }
                    break;
                }
            case 31:
                {
                    // Move
                    tw.Write("    FZ31|Move  Axis:{0}", (FZCode.EAxis)vi[1]);
                    // The position is rounded to 3 places and followed by the move type taken from
                    // Par4.
                    tw.Write("  Pos:{0}/{1}", v[2].Round(3), (FZCode.EMoveType)vi[4]);
                    if (vn[3])
                    {
                        tw.Write("  Wait:true");
                    }
                    if (vn[5])
                    {
                        tw.Write("  DeleteGrip:true");
                    }
                    if (vn[6])
                    {
                        tw.Write("  Coast:true");
                    }
                    break;
                }
            case 32:
                {
                    // DigitalIO
                    tw.Write("    FZ32|DigitalIO  IO:{0}  Value:{1}", (FZCode.EDigital)vi[1], v[2]);
                    break;
                }
            case 33:
                {
                    // Standby
                    tw.Write("    FZ33|Standby  IO:{0}  Value:{1}", (FZCode.EDigital)vi[1], v[2]);
                    break;
                }
            case 34:
                {
                    // Delay
                    tw.Write("    FZ34|Delay  Time:{0}", v[1]);
                    break;
                }
            case 35:
                {
                    // Set Variable
                    tw.Write("    FZ35|SetVar  #{0}:{1}", v[1], v[2]);
                    // GetMCVar throws for any number it does not list, so a SetVar on an unlisted
                    // variable stops the dump at this record.
                    var mcv = GetMCVar((int)v[1]);
                    if (mcv != "")
                    {
                        tw.Write("  ({0})", mcv);
                    }
                    break;
                }
            case 36:
                {
                    // Blade Gap
                    tw.Write("    FZ36|BladeGap  Gap:{0}", v[1]);
                    if (vn[2])
                    {
                        tw.Write("  Rolling:{0}", v[2]);
                    }
                    break;
                }
            case 37:
                {
                    // ACB Measure
                    tw.Write("    FZ37|ACBMeasure");
                    break;
                }
            case 38:
                {
                    // Recenter
                    tw.Write("    FZ38|Recenter");
                    tw.Write("  Push:{0}", v[1]);
                    tw.Write("  G1:{0},{1}", v[2].ToS(2), v[3].ToS(2));
                    tw.Write("  G2:{0},{1}", v[4].ToS(2), v[5].ToS(2));
                    tw.Write("  Scant:{0}  DeltaZBW:{1}  Slack:{2}", v[6], v[7], v[8]);
                    // These three flags use exact equality with 1, 0 and 1, so any other value of
                    // Par9, Par10 or Par11 prints nothing.
                    if (v[9] == 1) // IgnorePush = false
                    {
                        tw.Write("  KeepRAxisHigh:Yes");
                    }
                    if (v[10] == 0) // RestoreZBWPos = true
                    {
                        tw.Write("  LowerBH:No");
                    }
                    if (v[11] == 1) // EnablePushers = true
                    {
                        tw.Write("  Pusher");
                    }
                    break;
                }
            case 50:
                {
                    // SideGeometry
                    tw.Write("    FZ50|SideGeometry");
                    if (vn[1])
                    {
                        tw.Write("  Development:{0}", v[1]);
                    }
                    if (vn[2])
                    {
                        tw.Write("  -Horz:{0}", v[2]);
                    }
                    if (vn[3])
                    {
                        tw.Write("  +Horz:{0}", v[3]);
                    }
                    if (vn[4])
                    {
                        tw.Write("  +Vert:{0}", v[4]);
                    }
                    if (vn[5])
                    {
                        tw.Write("  -Vert:{0}", v[5]);
                    }
                    break;
                }
            default:
                throw new NotImplementedException($"Unknown FZ {n}");
        }
        // Every recognised record is closed by this single WriteLine after its case has written
        // all of its fields.
        tw.WriteLine();
    }

    static void DumpENW(XElement enw, TextWriter tw)
    {
        // Counts ENW tools by integer length across the left and right lists together, then prints
        // a bare length for a single tool and "countxlength" for repeats, in the dictionary's
        // enumeration order. Example: left 500, 500, 200 and right 500 give "ENW:3x500,200".
        Dictionary<int, int> enws = new Dictionary<int, int>();
        XElement leftENW = enw.Element("UtensiliPsaMontatiASinistra")!;
        foreach (var p in leftENW.Elements("UtensilePsa"))
        {
            int len = p.ElemValue("Lunghezza").ToInt();
            if (enws.ContainsKey(len))
            {
                enws[len]++;
            }
            else
            {
                enws[len] = 1;
            }
        }

        var rightENW = enw.Element("UtensiliPsaMontatiADestra")!;
        foreach (var p in rightENW.Elements("UtensilePsa"))
        {
            int len = p.ElemValue("Lunghezza").ToInt();
            if (enws.ContainsKey(len))
            {
                enws[len]++;
            }
            else
            {
                enws[len] = 1;
            }
        }

        var enwList = new List<string>();
        foreach (var pair in enws)
        {
            if (pair.Value == 1)
            {
                enwList.Add(pair.Key.ToString());
            }
            else
            {
                enwList.Add($"{pair.Value}x{pair.Key}");
            }
        }
        tw.Write("ENW:{0}", string.Join(",", enwList));
    }

    /// <summary>
    /// Maps a machine-variable number to a description. Numbers 79 to 82 and 89 return "UNKNOWN",
    /// and every other unlisted number throws NotImplementedException; both the VM list and FZ35
    /// reach this throw, which ends the whole dump.
    /// </summary>
    static string GetMCVar(int n)
    {
        switch (n)
        {
            case 3: return "Blade-Y adjust for centering";
            case 4: return "Y axis lift between steps in side";
            case 5: return "Y lift between radius-bend steps";
            case 6: return "Blade-Y adjust after positive bend";
            case 7: return "Blade-Y adjust after negative bend";
            case 9: return "2-Stroke bend: 1st bend angle";
            case 10: return "2-Stroke bend: 2nd bend angle";
            case 11: return "2-Stroke bend: X-Axis step correction";
            case 13: return "Y lift after upturned pressing";
            case 17: return "X adjust for unloading";
            case 18: return "V1 for bending";
            case 19: return "V2 for bending";
            case 23: return "Press multiplier switch";
            case 34: return "X-Axis speed percentage";
            case 35: return "Retract BG before FZ9";
            case 36: return "Jaw opening in centering";
            case 38: return "Moving value of Z1/Z2 right-left";
            case 44: return "Radius-bend strokes return adjustment";
            case 49: return "BY axis correction on radius bend strokes";
            case 54: return "Y-Axis wait time on push for FZ2";
            case 58: return "BX air-gap correction for FZ3,FZ5";
            case 59: return "Part retract before BG slide-out";
            case 61: return "Manual piece discharge";
            case 63: return "Grip-Z correction on last negative bend";
            case 67: return "Jaw hold time";
            case 78: return "Angle-Axis speed percentage";
            case 84: return "RotorZ lift";
            case 91: return "R-Axis lift";
            case 79: case 80: case 81: case 82: case 89:
                return "UNKNOWN";
            default: throw new NotImplementedException($"Unknown VM#{n}");
        }
    }
}
