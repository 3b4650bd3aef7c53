/*
 * Builds a press-brake DLD program as XML text from a part's bend technology. The constructor
 * gathers the machine, the tandem partner, the workpiece name and a per-machine template. Generate
 * then opens an XSL stylesheet root holding a syrerel data element and fills it with PDF
 * attachments, the workpiece, the bend sequence and, for tandem machines with NC pictures, photo
 * notes. Every writer appends to the shared XDoc D, whose nesting follows the open XBlock or
 * Push/Pop scopes, so each element lands inside whatever block is open when it is written. The
 * one-line writers near the end encode each value as an element carrying unit and value
 * attributes.
 */
using Flux.Hex;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

#pragma warning disable IDE1006
namespace Flux.API {
    class ValdanoDLD {
        readonly BendTech mTech;
        readonly PartInfo mInfo;
        readonly BendMachine mMC;
        readonly DLDWriter mDLDW;
        readonly string mWPName;
        /// <summary>
        /// Mounts already written into the current ToolConfiguration; GenBendSetup clears it, and
        /// GenToolNode checks it so that overlapping mounts reached through several parents are
        /// written once.
        /// </summary>
        readonly HashSet<BendMount> mDone = new HashSet<BendMount>();
        /// <summary>
        /// Output document shared by every Gen method; it is created once per instance and the
        /// shown code never clears it.
        /// </summary>
        readonly XDoc D = XDoc.Make();
        /// <summary>
        /// Per-machine DLD template whose gauge, correction and preference sections are copied into
        /// the bend sequence.
        /// </summary>
        readonly XDoc mTemplate;

        readonly Part mPart;
        /// <summary>
        /// True when the machine's Extra data names a tandem partner through "TandemID".
        /// </summary>
        readonly bool mIsTandem;
        readonly BendMachine mTandemMC;
        /// <summary>
        /// Stays true on non-tandem machines; on the right-hand tandem machine it shifts bend-aid
        /// lookups from indices 0/1 to 2/3.
        /// </summary>
        readonly bool mLeftMC = true;

        // The legacy naming scheme for Gauge axis parameters:
        static readonly Dictionary<string, string> sGaugeName = new Dictionary<string, string>() {
            ["X1"] = "Z1", ["X2"] = "Z2", ["Y1"] = "X1", ["Y2"] = "X2", ["Z1"] = "R1", ["Z2"] = "R2"
        };

        // Map gauge transition mode to DLD file's.
        static readonly Dictionary<EBGTransition, string> sBGTransition = new Dictionary<EBGTransition, string>() {
            [EBGTransition.Decompression] = "EndOfRelax",
            [EBGTransition.MutePoint] = "Mute",
            [EBGTransition.TDCStop] = "UpperDeadPointStop",
            [EBGTransition.DownButton] = "UpperDeadPointExternal",
            [EBGTransition.TDC] = "UpperDeadPoint"
        };

        // Reserved characters acc to TVBM_XFD.pdf1
        static readonly string sReserved = @"\|""'?/<>*&";

        public ValdanoDLD(Part part) {
            mTech = part.BendTech;
            mInfo = part.Info;
            mMC = mTech.Machine;
            // The partner is looked up by the TandemID value plus this machine's InstanceSuffix,
            // and this machine is the left one when its Id equals the partner's LeftID.
            mIsTandem = mMC.Extra.ContainsKey("TandemID");
            if (mIsTandem) {
                mTandemMC = BendMachine.Get(mMC.Extra["TandemID"] + mMC.InstanceSuffix);
                mLeftMC = mMC.Id.ToInt() == mTandemMC.Extra["LeftID"].ToInt();
            }
            mDLDW = mTech.GetDLDWriter();
            mPart = part;
            // Strips the folder, a leading "prd." and a trailing ".dld", e.g.
            // "C:\jobs\prd.ABC.dld" gives "prd.ABC.dld", then "ABC.dld", then "ABC"; the ".dld"
            // check ignores case, the "prd." check does not.
            mWPName = Path.GetFileName(mInfo.CodeFileName);
            if (mWPName.StartsWith("prd.")) mWPName = mWPName[4..];
            if (mWPName.EndsWithIC(".dld")) mWPName = mWPName[..^4];
            mTemplate = new XDoc(mMC.GetMCDataText("template.dld"));
            // When BGName is set and the template has exactly two OrthogonalGauge elements, they
            // are renamed "<BGName> 0" and "<BGName> 1"; any other count leaves the template
            // unchanged, and each gauge must hold GaugeName and GaugeFingerReference or First
            // throws.
            string bgName = mMC.Extra.SafeGet("BGName");
            if (!bgName.IsBlank()) {
                var gauges = mTemplate.Root.Descendants("OrthogonalGauge").ToList();
                if (gauges.Count == 2) {
                    for (int i = 0; i < 2; i++) {
                        gauges[i].Descendants("GaugeName").First().SetAttributeValue("value", $"{bgName} {i}");
                        gauges[i].Descendants("GaugeFingerReference").First().SetAttributeValue("value", $"{bgName} {i}");
                    }
                }
            }
        }

        /// <summary>
        /// Sections are written in a fixed order, attachments, workpiece, bend sequence and photo
        /// notes, so the output lists them in that order.
        /// </summary>
        public string Generate() {
            string defNS = "http://www.w3.org/1999/xsl/transform", indNS = "http://www.syrerel.com/syrerel";
            using (new XBlock(D, defNS, "stylesheet")) {
                D.Set("version", "1.0").SetNamespace("xsl", defNS).SetNamespace("syrerel", indNS);
                using (new XBlock(D, indNS, "data")) {
                    GenAttachments();
                    GenWorkpiece();
                    GenBendSequence();
                    if (mIsTandem && mTech.NCPictures) GenPhotoNote();
                }
            }
            // Wraps D's text in an XML declaration with CRLF line ends.
            return $"<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n{D}\r\n";
        }

        /// <summary>
        /// Writes one WorkpiecePDFNote per attachment that is flagged for NC export and ends in
        /// ".pdf" (any case).
        /// </summary>
        void GenAttachments() {
            foreach (var att in mInfo.Attachments) {
                if (!att.ExportNC) continue;
                if (!att.File.EndsWithIC(".pdf")) continue;
                // Per 6083: only export PDF if filename is the same as part
                if (mInfo.Attachments.Length > 1 && !mWPName.EqualsIC(Path.GetFileNameWithoutExtension(att.File))) continue;
                using (new XBlock(D, "WorkpiecePDFNote")) {
                    Text("Version", "1.0",
                         "WorkpieceName", mWPName);
                    // The attachment bytes are embedded as Base64 text.
                    Attr("PDFNote", "BinaryData", Convert.ToBase64String(att.Data.ToArrayFast()));
                }
            }
        }

        void GenBendOp(BendOp op) {
            using (new XBlock(D, "BendStep")) {
                Int("RepeatCount", 1);
                // A hem opening is twice the op radius, e.g. radius 0.5 gives 1; non-hem ops write
                // 0.
                MM("BendHemOpening", op.IsHem ? 2 * op.Radius : 0);
                Enum("CorrespondWithDrawing", "Yes",
                     "ConfirmationBendAccuracyLevel", "Medium");
                // The deformation data comes from the technology's DLDWriter, which also supplies
                // the static component name and position below.
                mDLDW.AddDeformation(D, op);

                // "bend{Index}" must match the PhotoID written by GenPhotoNote so the step links
                // to its picture.
                if (mIsTandem && mTech.NCPictures)
                    Text("PhotoNoteID", $"bend{op.Index}");
                // Per 11604, we should export whatever is entered in bend comments field.
                if (!op.Comments.IsBlank())
                    Text("Note", op.Comments);

                using (new XBlock(D, "WorkpiecePosition")) {
                    Text("StaticComponentName", mDLDW.GetLeewardName(op));
                    MM("ZPosition", mDLDW.GetLeftPosition(op));
                }
                // With a single setup the tooling was written once in GenBendSequence, so a step
                // repeats it only when setups differ or the swivel hem unit swaps the upper
                // tooling.
                if (mTech.Setups.Length > 1 || op.UsingSwivelHem) {
                    GenBendSetup(op.Setup.Index, op.UsingSwivelHem);
                }

                BendOpSettings strat = op.Settings;
                using (new XBlock(D, "Safety")) {
                    // The prefix tests run in order and later matches win: "BoxGauge..." first
                    // matches "Box" (1) and then "BoxGauge" (8), "Gauge..." gives 7, "None..."
                    // gives 2, anything else stays 0.
                    string mode = strat.BendSafetyMethod.ToString();
                    int val = 0;
                    if (mode.StartsWith("None")) val = 2;
                    if (mode.StartsWith("Box")) val = 1;
                    if (mode.StartsWith("BoxGauge")) val = 8;
                    if (mode.StartsWith("Gauge")) val = 7;
                    Int("LazerSafeMode", val);
                    Real("LazerSafeTrayHeight", op.BoxHeight);
                    int station = (int)op.Settings.FootSwitch;
                    // Foot-switch value 3 is written unchanged and other values drop by one, e.g.
                    // 1 gives 0 and 2 gives 1.
                    Int("LazerSafeStations", station == 3 ? 3 : station - 1);
                    Int("LazerSafeFootSwitches", 0);
                    // Safety modes whose names end in "Stop" stop at mute; all others never stop.
                    Enum("LazerSafeStop", mode.EndsWith("Stop") ? "AtMute" : "Never");
                }

                using (new XBlock(D, "DeformableSystemState")) {
                    double angle = op.IntAngle;
                    // Mountain bends are written with a negative angle.
                    if (op.IsMountain) angle = -angle;
                    Deg("BendAngle", angle);
                    // The same depth fills the base, mean and right depth fields.
                    double dpth = op.SyrerelBendDepth;
                    MM("BendDepth", dpth);
                    MM("BendDepthMean", dpth);
                    MM("BendDepthRight", dpth);
                    MM("BendLength", op.BendLength);
                    // Hems always give Flattening because the written value re-checks hemop;
                    // otherwise coining gives Bottoming and an "LCB" method gives SensorBend,
                    // which overrides Bottoming.
                    bool hemop = op.Method == "ClosedHem" || op.Method == "OpenHem";
                    string method = hemop ? "Flattening" : "AirBend";
                    if ((op.IsZBendCoining || op.IsCoining))
                        method = "Bottoming";
                    if ((op.Method.StartsWith("LCB")))
                        method = "SensorBend";
                    Enum("BendMethod", hemop ? "Flattening" : method);
                    Attr("DeformingForce", "KiloNewton",
                         (Math.Min(op.BendingForce, mMC.Tonnage)).Round(1));
                    Attr("HoldTime", "Seconds", strat.RamBendDelay);
                    using (new XBlock(D, "YAxis")) {
                        Text("AxisName", "Y");
                        MM("LinearAxisPosition", 0);
                        MM("AxisRetract", 0);
                        Speed("AxisSpeed", 100);
                        MM("DecompressionDistance", strat.RamZDecompress);
                        Speed("DecompressionSpeed", strat.RamVDecompress);
                        MM("Mute", strat.RamZSafety + op.SpringHemDZ);
                        // Mute position is open height + 10 minus die, punch, sheet thickness and
                        // mute distance, e.g. 500 + 10 - 100 - 200 - 2 - 10 = 198.
                        MM("MutePosition", (op.Owner.Machine.OpenHeight + 10)
                            - op.DieHeight - op.PunchHeight - mInfo.Thickness - (strat.RamZSafety + op.SpringHemDZ));
                        MM("YOpening", op.OpenStrokeTr - op.SpringHemDZ);
                        MM("Parallelism", 0);
                        Speed("PressingSpeed", op.BendSpeed);
                        Speed("ApproachSpeed", strat.RamVPinch);
                        Deg("YAxisCorrectionLeft", 0);
                        Deg("YAxisCorrectionRight", 0);
                    }
                }
                using (new XBlock(D, "GaugeSystemState")) {
                    Attr("DelayTime", "Seconds", strat.BGTransitionDelay);
                    // Transitions missing from sBGTransition fall back to "UpperDeadPoint".
                    if (!sBGTransition.TryGetValue(strat.BGTransition, out string trans))
                        trans = "UpperDeadPoint";
                    Enum("GaugeCode", trans,
                         "WaitForRetract", strat.BGParallelRetract ? "No" : "Yes");
                    // BGData[0] is the first finger and BGData[1] the last; both must exist.
                    var f = op.BGData[0]; Point3 pt1 = f.Position;
                    var l = op.BGData[1]; Point3 pt2 = l.Position;
                    // Factory default speeds turn the op's gauge speeds into fractions for
                    // AddAxis.
                    var factryStrat = mMC.Settings.OpDefault;
                    // Writes one gauge axis under its mapped name; a blank mapped name skips the
                    // axis, and the element name is the mapped name's first letter plus "Axis",
                    // e.g. "R1" gives RAxis.
                    void AddAxis(string axisname, double value, double retract, double relative, double speed)
                    {
                        var name = MapName(axisname);
                        if (name.IsBlank()) return;
                        using (new XBlock(D, name[0] + "Axis")) {
                            Text("AxisName", name);
                            // The last Y axis is written as Relative when Y1 sits near Y2,
                            // because its value is then the offset from Y1.
                            if (axisname[0] == 'Y')
                                Enum("Positioning", mMC.BGY1NearY2 && axisname == (mMC.Extra.SafeGet("BGAxis") == "9" ? "Y3" : "Y2")
                                    ? "Relative" : "Absolute");
                            MM("LinearAxisPosition", value);
                            if (!relative.IsNaN()) MM("RelativeAxisPosition", relative);
                            MM("AxisCorrection", 0);
                            MM("AxisRetract", retract);
                            // The speed ratio is capped at 1 and truncated to a percentage, so 0.5
                            // gives 50 and 1.3 gives 100.
                            Speed("AxisSpeed", (int)(Math.Min(1, speed) * 100));
                        }
                    }
                    // Machine Extra entries override the legacy sGaugeName map, and unknown names
                    // pass through unchanged, e.g. "X1" with no override becomes "Z1".
                    string MapName(string name) {
                        if (mMC.Extra.TryGetValue(name, out var axis)) return axis;
                        if (sGaugeName.TryGetValue(name, out var alt)) return alt;
                        return name;
                    }

                    // A 9-axis gauge adds middle X2, Y2 and Z2 axes at the midpoint of both
                    // fingers and moves the last finger's axes to index 3; otherwise the last
                    // finger uses index 2.
                    bool mc9 = mMC.Extra.SafeGet("BGAxis") == "9";
                    int index = mc9 ? 3 : 2;
                    // always F-BG style for Prime dual-BG backgauges (as seen on C4)
                    AddAxis("X1", pt1.X, f.Retraction.X, double.NaN, strat.BGXSpeed / factryStrat.BGXSpeed);
                    if (mc9)
                        AddAxis("X2", (pt1.X + pt2.X) / 2, 0, double.NaN, strat.BGXSpeed / factryStrat.BGXSpeed);
                    AddAxis("X" + index.ToS(), pt2.X, l.Retraction.X, double.NaN, strat.BGXSpeed / factryStrat.BGXSpeed);
                    AddAxis("Y1", pt1.Y, f.Retraction.Y, double.NaN, strat.BGY1Speed / factryStrat.BGY1Speed);
                    if (mc9) AddAxis("Y2", (pt1.Y + pt2.Y) / 2, 0, double.NaN, strat.BGY1Speed / factryStrat.BGY1Speed);
                    double rely = pt2.Y, relyr = l.Retraction.Y; // Prime-Rel
                    // When Y1 sits near Y2 the last Y is the offset from the first finger, e.g. Y
                    // 100 and 130 give 30, and its retract is offset the same way.
                    if (mMC.BGY1NearY2) { rely = pt2.Y - pt1.Y; relyr = l.Retraction.Y - f.Retraction.Y; }
                    AddAxis("Y" + index.ToS(), rely, relyr, double.NaN, strat.BGY2Speed / factryStrat.BGY2Speed);
                    // Relative Z is the finger height above the die, i.e. Z minus die height.
                    AddAxis("Z1", pt1.Z, f.Retraction.Z, pt1.Z - op.DieHeight, strat.BGZ1Speed / factryStrat.BGZ1Speed);
                    if (mc9) AddAxis("Z2", (pt1.Z + pt2.Z) / 2, 0, pt1.Z - op.DieHeight, strat.BGZ1Speed / factryStrat.BGZ1Speed);
                    AddAxis("Z" + index.ToS(), pt2.Z, l.Retraction.Z, pt2.Z - op.DieHeight, strat.BGZ2Speed / factryStrat.BGZ2Speed);
                }
                if (!op.IAxisPosition.IsZero())
                    using (new XBlock(D, "ToolSetupState")) using (new XBlock(D, "IAxis")) {
                        Text("AxisName", "I");
                        MM("LinearAxisPosition", op.IAxisPosition);
                        MM("AxisCorrection", 0);
                        MM("AxisRetract", 0);
                        Speed("AxisSpeed", 100);
                    }
                if (op.ACB != null) GenACBLaserData(op);
                GenOtherAxes(op);
                if (op.BAPos.Any(a => a.Enabled)) GenBendAids(op);
                if (mMC.HasSwivelHemUnit || mMC.HasSwivelToolUnit) GenSwivel(op);
            }
        }

        /// <summary>
        /// Writes the LcbNano OEM parameter group, only for laser systems and never for plain air
        /// bends.
        /// </summary>
        void GenACBLaserData(BendOp op) {
            ACBSettings cs = op.ACB;
            if (cs.System != "Laser" || op.Method == "AirBend") return;
            double ncxcenter = mMC.NCXCenter;
            // Doubles are rounded to two decimals and all values are written as text.
            void Output(string key, object value) {
                if (value is double dv) value = dv.Round(2);
                using (new XBlock(D, "OEMParameter")) {
                    Text("OEMParameterName", key,
                         "OEMParameterValue", value.ToString());
                }
            }
            using (new XBlock(D, "OEMParameters")) {
                using (new XBlock(D, "OEMParameterGroup")) {
                    Text("OEMGroupName", "LcbNano");
                    string mode = "0"; // Mode 0 "Autom. corr."
                    // Method names map to sensor modes ignoring case: IDENTIFY 0, LEARNED 3,
                    // CORRECTED 1; unknown methods keep 0.
                    switch (op.Method.ToUpper()) {
                    case "LCBIDENTIFY": mode = "0"; break;
                    case "LCBLEARNED": mode = "3"; break; // Mode 3 "Constant. corr."
                    case "LCBCORRECTED": mode = "1"; break;
                    }
                    Output("Meth_ModeSensor", mode);
                    // Mode 3 "Constant. corr."
                    //       (mode 2 not presently supported (8168))
                    if (mode == "3") Output("Meth_NumRefBnd", cs.RefBend + 1);
                    if (mode == "1") Output("Meth_AngleSprBack", -cs.SpringbackD);
                    // Active points are measurements minus one, clamped to 0..2, so 1 gives 0 and
                    // 3 gives 2.
                    Output("Meas_NumActvPts", (cs.Measurements - 1).Clamp(0, 2));
                    bool ls2 = true, rs2 = true;
                    // On a half-tandem machine an even IdN selects the second-sensor positions for
                    // both sides and an odd one selects the first; other machines always use the
                    // second.
                    if (op.Tech.IsHalfTandem) {
                        if ((op.Tech.Machine.Q.IdN & 1) == 0) ls2 = rs2 = true;
                        else ls2 = rs2 = false;
                    }
                    int prepStrat = cs.PrepStrategy;
                    if (prepStrat == 3) prepStrat = 0; // "light-trough" renamed to "Cutting line"
                    Output("PreBnd_StratLcbSt1", prepStrat);
                    if (prepStrat == 1) {
                        // Positions returned by GetPosition are offset by the machine's NC X
                        // center; index 5 is the pre-bend position.
                        double ly = cs.GetPosition(5, ls2) + ncxcenter, ry = cs.GetPosition(5, rs2) + ncxcenter;
                        Output("PreBnd_PosW1", ly);
                        Output("PreBnd_PosW2", ry);
                    }
                    // Labels follow the measurement count: 1 gives "m"; 2 gives "1","2"; 3 gives
                    // "1","m","2".
                    for (int rep = 1; rep <= cs.Measurements; rep++) {
                        string s1 = $"{rep}", s2 = s1;
                        if (cs.Measurements == 3 && rep == 2 || cs.Measurements == 1) s1 = s2 = "m";
                        if (rep == 3) { s1 = s2 = "2"; }
                        Output($"Meas_Y{s1}PosW1", cs.GetPosition(rep, ls2) + ncxcenter);
                        Output($"Meas_Y{s2}PosW2", cs.GetPosition(rep, rs2) + ncxcenter);
                        Output($"Meas_Y{s1}Corr", 0); // We do our own corr
                    }
                    Output("AftBnd_StratLcbSt1", cs.RmvStrategy);
                    // The removal position uses index 4 and is written only for strategy 1.
                    if (cs.RmvStrategy == 1) {
                        Output("AftBnd_PosW1", cs.GetPosition(4, ls2) + ncxcenter);
                        Output("AftBnd_PosW2", cs.GetPosition(4, rs2) + ncxcenter);
                    }
                }
            }
        }
        /// <summary>
        /// Writes the BendSequence header, copies template sections, then writes the shared setup
        /// when there is one and a BendStep per op.
        /// </summary>
        void GenBendSequence() {
            using (new XBlock(D, "BendSequence")) {
                // Machines without an NCId in Extra are named "1".
                string nc = mMC.Extra.SafeGet("NCId") ?? "1";
                // Need Version 1.1 to support Ortho2, 12.10.17
                Text("Version", "1.1",
                     "Originator", "1",
                     "MachineName", nc,
                     "WorkpieceName", mWPName);
                Enum("BendSequenceType", "Unbend",
                     "BendSequenceOriginator", "Workpiece");
                // Reading BlankLength may unfold the part to 2D.
                MM("BlankLength", BlankLength);
                Text("ConnectedProgram", "");
                Enum("ProgrammingStyle", "Angle",
                     "BendStepVisibility", "All",
                     "ViewDimension", "3D",
                     "StepMode", "Disabled");
                // Template sections are copied in this order, BendingPreferences after its punch
                // length tolerance is set.
                D.Add(mTemplate.Find("GeneralCorrection"));
                D.Add(mTemplate.Find("BendSequenceSensorData"));
                var bendingprefs = mTemplate.Find("BendingPreferences");
                XElem assignments = bendingprefs.GetXElem("Assignments");
                XElem pltol = assignments.GetXElem("PunchLengthTolerance");
                // The tolerance is minus twice the shortening, e.g. 5 gives -10; templates without
                // the element are left as they are.
                pltol?.SetValue("value", -2 * mTech.BendToolShorterBy); // For shortered punch, 15.04.08
                D.Add(bendingprefs);
                D.Add(mTemplate.Find("GaugeConfiguration"));
                // A single setup is written once here, before the steps; multi-setup parts write
                // it per step in GenBendOp.
                if (mTech.Setups.Length == 1) GenBendSetup(0);
                foreach (var op in mTech.Ops) GenBendOp(op);
            }
        }
        /// <summary>
        /// Writes one ToolConfiguration with a lower (top 0) and an upper (top 1) ToolGroup for the
        /// given setup.
        /// </summary>
        void GenBendSetup(int index, bool usingSwivelHemUnit = false) {
            // Each configuration starts with an empty done set, so mounts reused in a later setup
            // are written again.
            mDone.Clear();
            BendSetup s = mTech.Setups[index];
            List<BendMount> list = s.Mounts.Prioritized(a => a.Tool.SplFlavor != BTool.ESplFlavor.HemBlock).ToList();
            using (new XBlock(D, "ToolConfiguration")) {
                for (int top = 0; top <= 1; top++) {
                    bool isUpper = top == 1;
                    using (new XBlock(D, "ToolGroup")) {
                        using (new XBlock(D, "ToolConnectionRailReference")) {
                            Text("ToolConnectionRailName", isUpper ? "upper" : "lower");
                        }
                        // if using swivel hemming unit, overwrite entire upper setup
                        if (isUpper && usingSwivelHemUnit) {
                            D.Push("ToolTree");
                            // The swivel hem unit replaces the whole upper group with one fixed
                            // 5000 mm punch centered on the table, e.g. table 6000 gives position
                            // 500.
                            MM("ToolPosition", (mMC.TableLength - 5000) / 2);
                            Enum("ToolSwapped", "Disabled");
                            D.Push("ToolHolderReference");
                            Text("ToolHolderName", "upper");
                            D.Pop();
                            D.Push("ToolReference");
                            Text("ToolName", "2626688");
                            Enum("ToolType", "Punch");
                            MM("ToolWidth", 5000);
                            Enum("ToolHeelType", "None");
                            D.Pop().Pop();
                        } else {
                            // First gen the outermost nodes whose datumy is 0
                            var outers = list.Where(a => a.IsUpper == isUpper && a.MountPt.Z.EQ(0));
                            foreach (var m in outers) {
                                GenToolNode(s, m, null);
                            }
                        }
                    }
                }
            }
        }
        // For outermost punch or die, parent == null
        void GenToolNode(BendSetup s, BendMount m, BendMount parent, string altName = "", double xOrigin = 0.0, int level = 0) {
            // Returns at once when the mount was already written, which also stops repeats when a
            // child overlaps several parents.
            if (!mDone.Add(m)) return;
            var children = GetChildren(s, m).ToList();
            if (children.Count >= 1) {
                // Using a combined tool e.g. "2801338, 2516979"?
                var combo = BendMount.CombinedToolName(children.SConcat(m).ToList(), mMC.ToolMap);
                // With a combined tool name the punch or die child is written in place of m under
                // that name, keeping m as parent and the same origin, and the other children are
                // marked done.
                if (!combo.IsBlank()) {
                    BendMount same = null;
                    foreach (var intermed in children) {
                        if (intermed.Tool is BPunch || intermed.Tool is BDie) same = intermed;
                        else mDone.Add(intermed);
                    }
                    GenToolNode(s, same, m, combo, xOrigin, level);
                    return;
                }
            }
            // Left edge of the mount, e.g. center 1000 and length 400 give 800.
            double pos = m.XPosition - m.Length / 2;
            string type = m.Tool.GetType().Name;
            // Drops the type name's first character, e.g. BPunch gives "Punch".
            type = type[1..];
            // A container, one with children or a combined name, is written as a single ToolTree
            // spanning its full length.
            bool isContainer = (children.Count > 0) || !altName.IsBlank();
            foreach (BMPiece piece in m.Pieces) {
                // Position relative to the parent's left edge passed in as xOrigin.
                double pos0 = pos - xOrigin;
                double len0 = isContainer ? m.Length : piece.Length;
                // For R3 non-tandem tooling,
                //   clip off pieces that extend beyond table midpt.
                double end = pos0 + len0;
                // Half-tandem pieces are clipped to 0..table length, e.g. pos0 -50 and length 200
                // give end 150, pos0 0 and width 150; pieces left with no width are skipped but
                // still advance pos.
                if (mTech.Q.IsHalfTandem) {
                    if (pos0 < 0) pos0 = 0;
                    double tablen = mTech.Machine.TableLength;
                    if (end > tablen) end = tablen;
                    len0 = end - pos0;
                    if (len0 <= 1e-6) { pos += piece.Length; continue; }
                }
                using (new XBlock(D, "ToolTree")) {
                    MM("ToolPosition", pos0);
                    bool flip = m.IsFlipped;
                    // Ignore IsFlipped for hem dyes, 15.05.21
                    if (parent != null) {
                        if (m.Tool.SplFlavor == BTool.ESplFlavor.HemBlock) {
                            flip = parent.Tool.CanFlip ? parent.IsFlipped : m.IsFlipped;
                        } else {
                            flip = parent.IsFlipped != m.IsFlipped;
                        }
                    }
                    Enum("ToolSwapped", flip ? "Enabled" : "Disabled");
                    using (new XBlock(D, "ToolHolderReference")) {
                        // Root tools sit in holder "default" and nested ones in holder "0".
                        Text("ToolHolderName", level == 0 ? "default" : "0");
                    }
                    using (new XBlock(D, "ToolReference")) {
                        string tname;
                        switch (m.CodeToolName) {
                        case "EV Adapter Valdano":
                            tname = "Valdano EV";
                            break;
                        case "EV Adapter Amada H40":
                            tname = "Amada ohne Klemmung";
                            break;
                        case "EV Adapter Amada Clamping H40":
                            tname = "Amada mit Klemmung";
                            break;
                        case "EV Adapter EHT H40":
                            tname = "UW Valdano-EHT";
                            break;
                        case "Adapter OW/S Amada TypA H80":
                            tname = "Amada Typ A";
                            break;
                        case "Adapter OW/S Amada TypB H80":
                            tname = "Amada Typ B";
                            break;
                        case "Adapter OW/S RALLERIX H80":
                            tname = "RALLERIX 80";
                            break;
                        case "MF/EHT H40":
                            tname = "Valdano-EHT";
                            break;
                        default:
                            tname = m.CodeToolName;
                            break;
                        }
                        
                        // Reserved characters become spaces; a combined altName replaces the name
                        // afterwards and is not changed.
                        foreach (char c in sReserved) tname = tname.Replace(c, ' '); // 09.02.21
                        if (!altName.IsBlank()) tname = altName;
                        Text("ToolName", tname);
                        Enum("ToolType", type);
                        MM("ToolWidth", len0);
                        string ear = "None";
                        if (piece.Kind == BTool.EPiece.RightEar) ear = "Right";
                        // A left-ear container whose last piece is a right ear spans both ends, so
                        // it is written as "Both".
                        if (piece.Kind == BTool.EPiece.LeftEar) {
                            ear = "Left";
                            // For S (270) and U (280) adapter-holders - m.Pieces[1] is the end-to-end.
                            if (isContainer && m.Pieces.Last().Kind == BTool.EPiece.RightEar)
                                ear = "Both";
                        }
                        Enum("ToolHeelType", ear);
                    }
                    // Children are positioned relative to this piece's unclipped left edge and one
                    // level deeper.
                    foreach (var c in children) GenToolNode(s, c, m, "", pos, level + 1);
                }
                pos += piece.Length;
                // Export can have pieces that exceed tool units, clip by one
                if (isContainer) break;
            }
        }
        /// <summary>
        /// Writes the Workpiece section: names, thickness, drawing type, dates, material, NC
        /// graphics and any bump nodes.
        /// </summary>
        void GenWorkpiece() {
            using (new XBlock(D, "Workpiece")) {
                Text("Version", "1.1");
                Text("WorkpieceName", mWPName,
                     "Note", mInfo.Comments);
                MM("WorkpieceThickness", mInfo.Thickness);
                if (mMC.IsValdano) // 01.08.18 bugzilla 14600
                    Attr("WriteProtected", "Boolean", mTech.Q.Settings.Outputs.BendNCLocked);
                Enum("WorkpieceDimensions", "Outside");
                // Drawings are exported only for non-tandem machines with NC pictures on;
                // otherwise "NoDrawing".
                if (mTech.NCPictures && !mIsTandem) { // 15.09.16
                    Enum("DrawingType", mDLDW.Is2DDrawing ? "2D" : "3D");
                    if (!mDLDW.Is2DDrawing && mDLDW.IsExtruded) {
                        Enum("DrawingSubType", "2Dplus"); // 09.11.20
                    }
                } else {
                    Enum("DrawingType", "NoDrawing");
                }
                Text("VersionCreated", $"Flux {Sys.FluxBuild}");
                // Under testing a fixed timestamp keeps the output identical between runs.
                string dt = BA.Testing ? "2000-01-01 00:00:00" : DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                Date("CreationDate", dt);
                Date("ModificationDate", dt);
                Enum("RadiusProgrammingStyle", "UseProgrammed",
                     "BendAllowanceProgrammingStyle", "UseProgrammed");
                using (new XBlock(D, "WorkpieceMaterial")) {
                    // Materials missing from the machine's map get number "1".
                    string n = mMC.MaterialMap.SafeGet(mTech.Material) ?? "1";
                    Text("MaterialNumber", n,
                         "MaterialName", mTech.Material);
                }
                // Pushing and popping at once inserts the ready-made graphics element as a child
                // of Workpiece.
                D.PushElement(mDLDW.GetNCGraphics()).Pop();
                if (mDLDW.HasBumpNodes) {
                    foreach (XElement node in mDLDW.GetBumpNodes()) {
                        D.PushElement(node).Pop();
                    }
                }
            }
        }
        /// <summary>
        /// Sets digital port FD5 to 1 when the op uses the swivel hem or swivel tool unit, else 0.
        /// </summary>
        void GenSwivel(BendOp op) {
            D.Push("ModuleIO").Push("DigitalPort");
            Text("PortName", "FD5");
            Real("PortValue", op.UsingSwivelHem || op.UsingSwivelTool ? 1 : 0);
            D.Pop().Pop();
        }
        // Write out "StaticAngle", "ProductTiltAngle" instead of "BendAid"
        void GenBendAids(BendOp op) {
            // Speeds become a truncated percentage of the factory down speed with a minimum of 1,
            // e.g. half the default gives 50.
            int GetSpeedPercent(double speed) => Math.Max(1, (int)(speed / mMC.Settings.OpDefault.BADownSpeed * 100));
            // The block stays open until the method ends, including the early return for non-NT
            // bend aids.
            using var pss = new XBlock(D, "PartSupportState");
            BendOpSettings strat = op.Settings;
            Percent("PartSupportRetourSpeedPercentage", GetSpeedPercent(strat.BADownSpeed));
            Int("PSTMethod", (int)strat.BAMethod); // formerly "BendAidUsage"            
            Deg("PSTSafetyAngle", strat.SafetyStopAngle);
            Deg("PSTProductTiltAngle", strat.BATiltAngle);
            Percent("PSTProductTiltSpeed", GetSpeedPercent(strat.BATiltSpeed));
            // 15.10.16 AR 14016
            MM("PSTProductTiltDecompression", strat.BADecompression);
            BendAidDef b = mMC.BendAids[0];
            double sang = strat.BAStaticAngle;
            // Export the static angle for synchronized bending
            if (op.IsBumping && strat.BAMethod == EBAMethod.StaticAngle) {
                // For bumped static-angle bends the angle grows per bump, e.g. bump 2 of 4 at 90°
                // with static 10° gives 2*(90-10)/4 = 40; above the first bend aid's MaxAngle it
                // falls back to the static angle.
                sang = (op.BumpIndex * (op.Q.IntAngle.R2D() - strat.BAStaticAngle) / op.ActualBumpSteps);
                if (sang > b.MaxAngle) {
                    sang = strat.BAStaticAngle;
                }
            }
            Deg("PSTStaticAngle", Math.Round(sang, 3));
            Percent("PSTStaticAngleSpeed", GetSpeedPercent(strat.BAStaticSpeed));
            if (IsNTBAKind && HasAnyBendAidEnabled(op)) // VB 18.01.15
                MM("PSTRPositionFront", LBALiftPos(op));
            // j counts non-NIL bend-aid defs, so the first enabled support is "PST", then "PST1"
            // and so on; the right tandem machine reads indices shifted by 2.
            int j = -1;
            for (int i = 0; i < mMC.BendAids.Length; i++) {
                int idx = mLeftMC ? i : (i + 2);
                if (BendAidsDef[idx].Kind != BendAidDef.EKind.NIL) j++;
                // 16.06.16: "auto configure attached tool"
                var bap = op.BAPos[idx];
                if (bap.Enabled) { // VB 18.01.15
                    AddPartSupportAxis(j == 0 ? "PST" : $"PST{j}");
                }
            }
            if (!IsNTBAKind) return;
            // NT bend aids get a second set of axes numbered from PST5, positioned at the aid's Z
            // plus die height.
            int j2 = 4;
            for (int i = 0; i < mMC.BendAids.Length; i++) {
                int k = mLeftMC ? i : i + 2;
                if (BendAidsDef[k].Kind != BendAidDef.EKind.NIL) j2++;
                BendAidPos bap = op.BAPos[k];
                var name = "PST" + j2;
                if (bap.Enabled) { // VB 18.01.15
                    AddPartSupportAxis(name, bap.Z + op.DieHeight);
                }
            }
            AddGenericAxis("R", "RDummyPST-F", op.DieHeight);
        }
        /// <summary>
        /// Writes R axes for bend-aid lifts and the sheet-support table lifts inside
        /// GeneralPurposeState.
        /// </summary>
        void GenOtherAxes(BendOp op) {
            // Without plain bend aids (none present or NT kind) the section is written only when a
            // sheet-support table exists.
            if (!HasBendAidLeft && !HasBendAidRight || IsNTBAKind)
                // 2020.12.01 Valdano rejects all P axes without SST
                if (!mMC.HasSSTable) return;
            using (new XBlock(D, "GeneralPurposeState"))
            {
                if (!IsNTBAKind) {
                    if (HasBendAidLeft) AddGenericAxis("R", "H1", LBALiftPos(op) + op.DieHeight, LBALiftPos(op));
                    // The right aid takes H1 when there is no left aid, otherwise H2.
                    if (HasBendAidRight) AddGenericAxis("R", HasBendAidLeft ? "H2" : "H1", RBALiftPos(op) + op.DieHeight, RBALiftPos(op));
                }
                if (mMC.HasSSTable) {
                    AddGenericAxis("R", "H3", op.SSTablePos.Z, op.SSTablePos.Z - op.DieHeight);
                    // A second lift NC gives H4 with the same positions as H3.
                    if (mMC.SSConfig.LiftNCCount > 1)
                        AddGenericAxis("R", "H4", op.SSTablePos.Z, op.SSTablePos.Z - op.DieHeight);
                }
            }
        }

        /// <summary>
        /// Generic axis at the given absolute and relative positions, with zero correction and
        /// retract and full speed.
        /// </summary>
        void AddGenericAxis(string axisType, string name, double pos, double relativePos = 0) {
            using (new XBlock(D, axisType + "Axis")) {
                Text("AxisName", name);
                MM("RelativeAxisPosition", relativePos);
                MM("LinearAxisPosition", pos);
                MM("AxisCorrection", 0);
                MM("AxisRetract", 0);
                Speed("AxisSpeed", 100);
            }
        }
        /// <summary>
        /// Enabled part-support axis at the given position.
        /// </summary>
        void AddPartSupportAxis(string name, double pos = 0) {
            using (new XBlock(D, "PartSupportAxis")) {
                Text("AxisName", name);
                MM("LinearAxisPosition", pos);
                MM("AxisCorrection", 0);
                MM("AxisRetract", 0);
                Speed("AxisSpeed", 100);
                Enum("AxisEnabled", "Yes");
            }
        }
        /// <summary>
        /// One PhotoNote per op, each a 816x528 PNG rendered from the same fixed view, with IDs
        /// matching the steps' PhotoNoteID.
        /// </summary>
        void GenPhotoNote() {
            using (new XBlock(D, "PhotoNotes")) {
                Text("Version", "1.0");
                foreach (BendOp op in mTech.Ops) {
                    using (new XBlock(D, "PhotoNote")) {
                        Text("PhotoID", $"bend{op.Index}");
                        Attr("Image", "BinaryData", Convert.ToBase64String(op.GetImage(816, 528, 0, Color32.White, -60, -45, BendTech.EView.Default).Bitmap.ToPNG()));
                    }
                }
            }
        }
        /// <summary>
        /// Blank length across the bend lines, taken from the unfolded outline using the first bend
        /// line's direction; non-extruded parts give 0.
        /// </summary>
        double BlankLength {
            get {
                if (!mPart.Model.Q.IsExtrudedF) return 0;
                mPart.UnfoldTo2D(false);
                Flux.Point2[] pts = mPart.Dwg.Q.Bendlines.First().Pts;
                double x = pts.First().AngleTo(pts.Last());
                Flux.Pline ol = mPart.Dwg.Q.OuterPline;
                // A vertical bend line gives the outline width, a horizontal one its height; any
                // other angle rotates a copy so the bend line is horizontal and takes that height.
                if (x.EQ(0.5 * Math.PI) || x.EQ(-0.5 * Math.PI)) return ol.Bound.Width;
                if (x.EQ(0) || x.EQ(Math.PI)) return ol.Bound.Height;
                return ol.Clone().Rotate(-x).Bound.Height;
            }
        }
        /// <summary>
        /// Children are mounts on the same side whose X span overlaps m0's; an upper parent skips
        /// mounts mounted above it.
        /// </summary>
        IEnumerable<BendMount> GetChildren(BendSetup s, BendMount m0) {
            foreach (BendMount m in s.Mounts) {
                if (m == m0 || m.IsUpper != m0.IsUpper) continue;
                if (!m.XSpan.Overlaps(m0.XSpan)) continue;
                if (m0.IsUpper && m0.MountPt.Z < m.MountPt.Z) continue;
                // Adapters reign supreme
                if (m0.Tool is BAdapter) yield return m;
                if (m0.Tool is BDie && m.Tool is BDie && m.Tool.SplFlavor == BTool.ESplFlavor.HemBlock) yield return m;
            }
        }
        /// <summary>
        /// Each value becomes an element named key with unit and value attributes; the helpers
        /// below only choose the unit.
        /// </summary>
        void Attr(string key, string unit, object value) {
            D.Push(key).Set("unit", unit).Set("value", value).Pop();
        }
        void Date(string key, string value) { Attr(key, "DateTime", value); }
        void Deg(string key, double angle) { Attr(key, "Degrees", angle); }
        void Enum(string key, string value) { Attr(key, "Enumeration", value); }
        /// <summary>
        /// Arguments are key/value pairs; an odd count throws IndexOutOfRangeException.
        /// </summary>
        void Enum(params string[] data) { for (int i = 0; i < data.Length; i += 2) Enum(data[i], data[i + 1]); }
        void Int(string key, int n) { Attr(key, "NaturalNumber", n); }
        /// <summary>
        /// Millimetre values are rounded to three decimals.
        /// </summary>
        void MM(string key, double value) { Attr(key, "MilliMeter", value.Round(3)); }
        void Real(string key, double value) { Attr(key, "RealNumber", value); }
        void Speed(string key, double value) { Attr(key, "MilliMeterPerSecond", value); }
        /// <summary>
        /// Null text is written as an empty string.
        /// </summary>
        void Text(string key, string value) { Attr(key, "Text", value ?? ""); }
        void Text(params string[] data) { for (int i = 0; i < data.Length; i += 2) Text(data[i], data[i + 1]); }
        void Percent(string key, int n) { Attr(key, "Percentage", n); }
        #region Bend Aid props
        /// <summary>
        /// The left machine uses bend-aid defs 0 and 1, the right tandem machine 2 and 3.
        /// </summary>
        int IndexL => mLeftMC ? 0 : 2;
        int IndexR => mLeftMC ? 1 : 3;
        bool HasBendAidLeft => BendAidsDef[IndexL].Kind != BendAidDef.EKind.NIL;
        bool HasBendAidRight => BendAidsDef[IndexR].Kind != BendAidDef.EKind.NIL;
        double LBALiftPos(BendOp op) => op.BAPos[IndexL].Z;
        double RBALiftPos(BendOp op) => op.BAPos[IndexR].Z;
        /// <summary>
        /// Tandem machines read bend-aid defs from the partner, so both machines share one
        /// four-entry list.
        /// </summary>
        BendAidDef[] BendAidsDef => (mTandemMC ?? mMC).BendAids;
        bool IsNTBAKind => BendAidsDef.Any(a => a.Kind == BendAidDef.EKind.TB8000_3000NT);
        static bool HasAnyBendAidEnabled(BendOp op) => op.BAPos.Any(a => a.Enabled);
        #endregion
    }
}
