/*
 * Builds an XML bend program for one part and returns it as a string. The constructor derives the
 * workpiece name and loads a machine template. Generate opens a stylesheet root and a data block,
 * then writes attachments, workpiece data and the bend sequence, in that order. Every element is
 * written into the shared document D inside XBlock using scopes and through the Attr-based helpers
 * at the end, so the XML nesting follows the using blocks. The bend sequence copies template
 * sections, emits tool setups through the recursive GenToolNode walk, then writes one BendStep per
 * operation, adding laser sensor parameters for LCB methods.
 */
using System; using System.IO; using System.Xml.Linq; using System.Text; using System.Linq; using System.Collections.Generic;
using Flux.Hex; using static Flux.MiscExtensions;

namespace Flux.API
{
    /** Syrerel DLD generator */
    internal class NonValdanoDLD
    {
        /// <summary>
        /// Captures the part's bend data, machine and writer once, because every generator below
        /// reads these fields instead of taking parameters.
        /// </summary>
        public NonValdanoDLD(Part part)
        {
            mTech = part.BendTech; mInfo = part.Info; mMC = mTech.Machine; mDLDW = mTech.GetDLDWriter(); mPart = part;
            // The workpiece name is the code file name with a leading "prd." and a trailing ".dld"
            // removed. For example, "prd.bracket.dld" becomes "bracket". This name is repeated in
            // the attachment, workpiece and bend sequence blocks.
            mWPName = Path.GetFileName(mInfo.CodeFileName);
            if (mWPName.StartsWith("prd.")) mWPName = mWPName[4..];
            if (mWPName.EndsWithIC(".dld")) mWPName = mWPName[0..(mWPName.Length - 4)];
            // The template holds the machine-specific sections that GenBendSequence copies into
            // the output by name.
            mTemplate      = new XDoc(mMC.GetMCDataText("template.dld"));
        }
        public string Generate()
        {
            // The first namespace is bound to the xsl prefix and the second to the machine prefix
            // on the root, and all content goes under the second namespace's data element.
            var xsl = "http://www.w3.org/1999/xsl/transform";
            var del = "http://www.syrerel.com/syrerel";
            using (new XBlock(D, xsl, "stylesheet"))
            {
                D.Set("version", "1.0").SetNamespace("xsl", xsl).SetNamespace("syrerel", del);
                using (new XBlock(D, del, "data"))
                {
                    // This order fixes the element order in the output: PDF notes, then Workpiece,
                    // then BendSequence.
                    GenAttachments(); GenWorkpiece(); GenBendSequence();
                }
            }
            // The XML declaration is prepended by hand, and lines end with CRLF.
            return $"<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n{D}\r\n";
        }
        /** Explicit mapping of BMachine axis names */
        static readonly Dictionary<string, string> sGaugeName = new Dictionary<string, string>()
        {
            ["X1"]  = "Z1", ["X2"] = "Z2", ["Y1"] = "X1", ["Y2"] = "X2", ["Z1"] = "R1", ["Z2"] = "R2"        
        };

        /** BBD transition code */
        static readonly Dictionary<EBGTransition, string> sBGTransition = new Dictionary<EBGTransition, string>()
        {
            [EBGTransition.Decompression] = "EndOfRelax",
            [EBGTransition.MutePoint    ] = "Mute",
            [EBGTransition.TDCStop      ] = "UpperDeadPointStop",
            [EBGTransition.DownButton   ] = "UpperDeadPointExternal",
            [EBGTransition.TDC          ] = "UpperDeadPoint"
        };

#region Generators
        void GenAttachments()
        {
            foreach(var att in mInfo.Attachments)
            {
                // Only attachments marked for NC export with a .pdf ending are written. Each one
                // gets its own WorkpiecePDFNote holding the whole file as Base64 in the BinaryData
                // attribute.
                if (att.ExportNC && att.File.EndsWithIC(".pdf"))
                using (new XBlock(D, "WorkpiecePDFNote"))
                {
                    Text       ("Version", "1.0", "WorkpieceName", mWPName);
                    Attr("PDFNote", "BinaryData", Convert.ToBase64String(att.Data.ToArrayFast()));
                }
            }
        }

        /** Bend ops are a fat non-layered pile of sensor and bend machine data */
        void GenBendOp(BendOp op)
        {
            // Generate axis within gauge transition
            void addAxis(string axisname, double value, double retract, double relative, double speed)
            {
                // A blank mapped name drops the axis entirely, which lets a machine suppress an
                // axis through its Extra table. The element name comes from the mapped name's
                // first letter: Y1 maps to X1 and is written as XAxis.
                var axis = MapName(axisname);
                if (axis.IsBlank()) return;
                using (new XBlock(D, axis[0] + "Axis"))
                {
                    Text("AxisName",   axis);
                    // Positioning is decided by the unmapped name. It is Relative only for Y2 on
                    // machines where Y1 sits near Y2, matching the subtraction done before the Y2
                    // call.
                    if (axisname[0] == 'Y')
                    {
                        Enum("Positioning", mMC.BGY1NearY2 && axisname.EndsWith("2") ?  
                                    "Relative" : "Absolute");
                    }
                    MM  ("LinearAxisPosition", value);
                    if (!relative.IsNaN())
                        MM ("RelativeAxisPosition", relative);
                    MM  ("AxisCorrection",      0);
                    MM  ("AxisRetract",         retract);
                    // The speed ratio is capped at 1 and written as a percentage. For example,
                    // 150/300 gives 50, and 400/300 gives 100.
                    Speed  ("AxisSpeed",        (int) (Math.Min(1, speed) * 100));
                }
            }
            // Lookup order is the machine Extra table, then sGaugeName, then the name unchanged.
            string MapName(string name) 
            {
                if (mMC.Extra.TryGetValue(name, out var gaugename)) return gaugename; // Special case per machine
                if (sGaugeName.TryGetValue(name, out gaugename)) return gaugename;
                return name;
            }
            // Main gen fragment
            var s = op.Settings;
            using (new XBlock(D, "BendStep"))
            {
                Int("RepeatCount", 1);
                MM ("BendHemOpening", 0);

                // Pictures
                Enum("CorrespondWithDrawing", "Yes", "ConfirmationBendAccuracyLevel", "Medium");

                // Tooling, including both die-side and punch-side detail with widths
                mDLDW.AddDeformation(D, op);

                // Comments
                if (!op.Comments.IsBlank()) Text("Note", op.Comments);

                // Left-Right is orientation of part from operator perspective
                using (new XBlock(D, "WorkpiecePosition"))
                {
                    Text("StaticComponentName", mDLDW.GetLeewardName(op));
                    MM  ("ZPosition",           mDLDW.GetLeftPosition(op));
                }

                // Only supports switching setup once
                if (mTech.Setups.Length > 1)
                    GenBendSetup(op.Setup.Index);

                // Safety options
                using (new XBlock(D, "Safety"))
                {
                    // The checks run in sequence and later matches override earlier ones. A method
                    // starting with "BoxGauge" first sets 1 from the "Box" test, then 8. A method
                    // starting with "None" gives 2. A method matching none of the prefixes stays
                    // 0.
                    var method = s.BendSafetyMethod.ToString();
                    var i = 0; if (method.StartsWith("None"))      i = 2;
                               if (method.StartsWith("Box"))       i = 1;
                               if (method.StartsWith("BoxGauge"))  i = 8;
                               if (method.StartsWith("Gauge"))     i = 7;
                    Int ("LazerSafeMode",          i);
                    Real("LazerSafeTrayHeight",    op.BoxHeight);
                    // The foot switch value is shifted down by one except for 3, which stays 3. So
                    // 1 gives 0, 2 gives 1, and 3 gives 3.
                    i = (int) op.Settings.FootSwitch; Int("LazerSafeStations", i == 3 ? 3 : i-1);
                    Int ("LazerSafeFootSwitches",  0);
                    // The stop mode follows only the method name's ending, independently of the
                    // mode number above.
                    Enum("LazerSafeStop",          method.EndsWith("Stop") ? "AtMute" : "Never");
                }

                using (new XBlock(D, "DeformableSystemState"))
                {
                    var angle = op.IntAngle;
                    if (op.IsMountain) angle = -angle; // Sign-swapped for syrerel since it considers angle int and out rather than L and R
                    Deg("BendAngle", angle);
                    var depth = op.SyrerelBendDepth;
                    MM("BendDepth",      depth);
                    MM("BendDepthMean",  depth);
                    MM("BendDepthRight", depth);
                    MM("BendLength",     op.BendLength);
                    var isHem = op.Method == "ClosedHem" || op.Method == "OpenHem";
                    var method = isHem ? "Flattening" : "AirBend";
                    if (op.IsZBendCoining || op.IsCoining) method = "Bottoming";
                    if (op.Method.StartsWith("LCB"))       method = "SensorBend";
                    Enum("BendMethod",      isHem ? "Flattening" : method);
                    // Force is rounded to one decimal, while hold time is written unrounded.
                    Attr("DeformingForce",  "KiloNewton",            op.BendingForce.Round(1));
                    Attr("HoldTime",        "Seconds",               s.RamBendDelay);
                    using (new XBlock(D, "YAxis"))
                    {
                        Text("AxisName",         "Y");
                        MM  ("LinearAxisPosition",      0);
                        MM  ("AxisRetract",             0);
                        Speed("AxisSpeed",              100);
                        MM  ("DecompressionDistance",   s.RamZDecompress);
                        Speed("DecompressionSpeed",     s.RamVDecompress);
                        MM  ("Mute",                    s.RamZSafety);
                        // Example: open height 500, die 100, punch 200, thickness 2 and safety 5
                        // give 500 + 10 - 100 - 200 - 2 - 5 = 203.
                        MM  ("MutePosition",            op.Owner.Machine.OpenHeight + 10 - op.DieHeight - op.PunchHeight - mInfo.Thickness - s.RamZSafety);
                        MM  ("YOpening",                op.OpenStrokeTr);
                        MM  ("Parallelism",             0);
                        Speed("PressingSpeed",          op.BendSpeed);
                        Speed("ApproachSpeed",          s.RamVPinch);
                        Deg  ("YAxisCorrectionLeft",    0);
                        Deg  ("YAxisCorrectionRight",   0);
                    }
                }

                // Gauge transition
                using (new XBlock(D, "GaugeSystemState"))
                {
                    Attr("DelayTime", "Seconds", s.BGTransitionDelay);
                    // Any transition not in sBGTransition is written as UpperDeadPoint.
                    if (!sBGTransition.TryGetValue(s.BGTransition, out var transition))
                         transition = "UpperDeadPoint";
                    // Check if machine is capable of external BG transition
                    if (op.ACB != null && (op.ACB.GetPosition(4, true) + mMC.NCXCenter).IsZero() 
                        && op.Method.ToUpper() != "LCBLEARNED")
                        {
                        transition = s.BGTransition == EBGTransition.DownButton ? "External" : "UpperDeadPointExternal";
                    }
                    Enum("GaugeCode",        transition);
                    Enum("WaitForRetract",   s.BGParallelRetract ? "Yes" : "No");

                    // Generate the nice gauge axes that don't have to deal with internal quirks like expressions
                    var x = op.BGData[0];
                    var p1 = x.Position;
                    var y = op.BGData[1];
                    var p2 = y.Position;
                    var machineSettings = mMC.Settings.OpDefault; // Use bscontrol limits
                    addAxis("X1", p1.X, 0, double.NaN, s.BGXSpeed /machineSettings.BGXSpeed);
                    addAxis("X2", p2.X, 0, double.NaN, s.BGXSpeed /machineSettings.BGXSpeed);
                    var x11 = p1.Y; var r11 = x.Retraction.Y; var r12 = y.Retraction.Y;
                    addAxis("Y1", x11, r11, double.NaN, s.BGY1Speed/machineSettings.BGY1Speed);
                    var x21 = p2.Y; var x22 = r12;
                    // On these machines Y2 and its retract are written relative to Y1. For
                    // example, Y1 at 50 and Y2 at 80 give 30.
                    if (mMC.BGY1NearY2) { x21 -= x11; x22 -= r11; }
                    addAxis("Y2", x21, x22, double.NaN, s.BGY2Speed/machineSettings.BGY2Speed);
                    // For Z axes the relative position is the gauge height above the die top. For
                    // example, Z 120 with die height 100 gives 20.
                    addAxis("Z1", p1.Z, 0, p1.Z - op.DieHeight, s.BGZ1Speed/machineSettings.BGZ1Speed);
                    addAxis("Z2", p2.Z, 0, p2.Z - op.DieHeight, s.BGZ2Speed/machineSettings.BGZ2Speed);
                }

                // Special handling
                if (!op.IAxisPosition.IsZero())
                using (new XBlock(D, "ToolSetupState"))
                using (new XBlock(D, "IAxis"))
                {
                    Text("AxisName", "I");
                    MM("LinearAxisPosition", op.IAxisPosition);
                    MM("AxisCorrection", 0);
                    MM("AxisRetract", 0);
                    Speed("AxisSpeed", 100);
                }

                // ACB data output
                if (op.Method.StartsWith("LCB"))
                {
                    GenACBLaserData(op);
                }
            }
        }
        /** Important to keep silly format and sequence of elements */
        void GenACBLaserData(BendOp op)
        {
            // Double values are rounded to two decimals, and every value is written as text
            // through ToString.
            void Output(string key, object value)
            {
                if (value is double dvalue) value = dvalue.Round(2);
                using (new XBlock(D, "OEMParameter"))
                {
                    Text("OEMParameterName",  key);
                    Text("OEMParameterValue", value.ToString());
                }
            }
            var acb = op.ACB;
            // Only laser systems produce parameters, so other ACB systems leave the step without
            // an OEMParameters block.
            if (acb.System != "Laser") return; 
            var NCCenter = mMC.NCXCenter;
            // NOTE: This only works for ATL Nano, set negative measures if you have another laser system
            // Also note that Laser PreBlow/AftBlow has fake position to signal intent....
            using (new XBlock(D, "OEMParameters"))
            using (new XBlock(D, "OEMParameterGroup"))
            {
                Text("OEMGroupName", "LcbNano");
                var method = op.Method; Double v;
                // Known LCB methods become mode codes: IDENTIFY gives 0, LEARNED gives 3,
                // CORRECTED gives 1. Any other method is written under its own name.
                switch (op.Method.ToUpper()) 
                {
                    case "LCBIDENTIFY": method = "0"; break;
                    case "LCBLEARNED":  method = "3"; break;
                    case "LCBCORRECTED":method = "1"; break;
                }
                Output("Meth_ModeSensor", method);
                if (method == "1") 
                { 
                    // Springback is written negated, and only in corrected mode.
                    Output("Meth_AngleSprBack", -acb.SpringbackD); 
                }
                // Measurements minus one, limited to 0..2. For example, 1 gives 0, 3 gives 2, and
                // 5 gives 2.
                Output("Meas_NumActvPts", (acb.Measurements - 1).Clamp(0, 2));

                // Position index 0 is the pre-bend sensor position. The true and false arguments
                // select W1 and W2, and each is offset by the NC center.
                v = acb.GetPosition(0, true) + NCCenter;
                Output("PreBnd_PosW1", v);
                Output("PreBnd_PosW2", acb.GetPosition(0, false) + NCCenter);
                Output("PreBnd_StratLcbSt1", method == "1" ? "2.0" : "0.0");
                for(var m = 1; m <= acb.Measurements; m++)
                {
                    var s = m.ToString();
                    // Suffixes: one measurement is written as "m". Two measurements are "1" and
                    // "2". Three measurements are "1", "m" and "2".
                    if ((acb.Measurements == 3 && m == 2) || acb.Measurements == 1) s = "m";
                    if (m == 3) s = "2";
                    Output("Meas_Y" + s + "PosW1", acb.GetPosition(m, true) + NCCenter);
                    Output("Meas_Y" + s + "PosW2", acb.GetPosition(m, false) + NCCenter);
                    Output("Meas_Y" + s + "Corr",  0);
                }
                // Index 4 is the after-bend position, the same one GenBendOp tests to choose the
                // external gauge transition.
                v = acb.GetPosition(4, true) + NCCenter;
                Output("AftBnd_PosW1", v);
                Output("AftBnd_PosW2", acb.GetPosition(4, false) + NCCenter);
                Output("AftBnd_StratLcbSt1", "0.0");
                // The reference bend count is written as RefBend plus one.
                Output("Meth_NumRefBnd", acb.RefBend + 1);
            }

        }

        /** Finally, the payoff */
        void GenBendSequence()
        {
            using (new XBlock(D, "BendSequence"))
            {
                // The machine name falls back to "1" when the machine's Extra table has no NCId
                // entry.
                var macheName = mMC.Extra.SafeGet("NCId") ?? "1";
                Text   ("Version", "1.1", "Originator", "1", "MachineName",  macheName,                "WorkpieceName", mWPName);
                Enum   ("BendSequenceType",  "Unbend",    "BendSequenceOriginator",  "Workpiece");
                MM     ("BlankLength",       BlankLength);
                Text   ("ConnectedProgram",  "");
                Enum   ("ProgrammingStyle", "Angle",     "BendStepVisibility",      "All",
                        "ViewDimension",    "3D",        "StepMode",                "Disabled");
                
                // Main data additions, usually from the template
                D.Add(mTemplate.Find("GeneralCorrection"));
                D.Add(mTemplate.Find("BendSequenceSensorData"));
                var bendingPref = mTemplate.Find("BendingPreferences");
                var punchLengthTolerance = bendingPref.GetXElem("Assignments").GetXElem("PunchLengthTolerance");
                // The tolerance is written as minus twice the tool shortfall; for example, 1.5
                // gives -3. The null-conditional skips the write when the template has no
                // PunchLengthTolerance element.
                punchLengthTolerance?.SetValue("value", -2* mTech.BendToolShorterBy); // Hard-gapped dies can use wall stops
                D.Add(bendingPref);
                D.Add(mTemplate.Find("GaugeConfiguration"));

                // Setup for first setup must be generated first since some machines don't support multiple
                if (mTech.Setups.Length == 1) GenBendSetup(0);
                foreach(var op in mTech.Ops) 
                    GenBendOp(op);
            }
        }

        /** Single setup material managed in one place */
        void GenBendSetup(int index)
        {
            // Clearing the visited set lets each setup call emit its tools again, even when
            // GenBendOp writes setups repeatedly.
            mDone.Clear();
            var setup = mTech.Setups[index];
            // Mounts are ordered by Prioritized using whether the tool is not a hem block.
            var mounts = setup.Mounts.Prioritized(a => { return a.Tool.SplFlavor != BTool.ESplFlavor.HemBlock; }).ToList();
            // Upper tooling then lower tooling
            using var m1 = new XBlock (D, "ToolConfiguration");
            // Pass 0 writes the lower rail group and pass 1 writes the upper one. Each ToolGroup
            // closes at the end of its pass, while ToolConfiguration stays open until the method
            // returns.
            for(var pass = 0; pass <= 1; pass++)
            {
                var isUpper = pass == 1;
                using var m2 = new XBlock(D, "ToolGroup");
                using (new XBlock(D, "ToolConnectionRailReference"))
                {
                    Text("ToolConnectionRailName", isUpper ? "upper" : "lower");
                }
                // Only mounts at Z zero start a tree. Raised mounts are reached as children
                // through GenToolNode.
                foreach(var m in mounts.Where(a => a.IsUpper == isUpper && a.MountPt.Z.EQ(0)))
                { // Only non-spl and ground spl tools at root level...
                    GenToolNode(setup, m, null);
                }
            }
        }
        /** Generate linked die/punch and descendants such as MBump etc */
        void GenToolNode(BendSetup s, BendMount m, BendMount parent, 
                            string altName = "", double xOrigin = 0, int level = 0)
        {
            // The visited set stops a mount from being written twice. This matters because a mount
            // can be a child of several overlapping mounts.
            if (!mDone.Add(m)) return;
            var children = GetChildren(s, m).ToList();
            if (children.Count >= 1)
            {
                // When the mount plus its children resolve to a combined tool name, the last punch
                // or die child becomes the single node written under that name. The other children
                // are marked done so they are not emitted separately.
                var combined = BendMount.CombinedToolName(children.SConcat(m).ToList(), mMC.ToolMap);
                if (!combined.IsBlank())
                {
                    BendMount main = null;
                    // Do not generate children for die or punch since we need to create the non BTool node only on first, not recursive calls
                    foreach(var child in children) { if (child.Tool is BPunch or BDie) main = child; else mDone.Add(child); }
                    GenToolNode(s, main, m, combined, xOrigin, level);
                    return;
                }
            }

            // Example: XPosition 500 and Length 200 give a left edge of 400. For children,
            // ToolPosition is measured from the parent's piece edge passed in xOrigin.
            var x = m.XPosition - m.Length / 2; // Left edge
            // Drops the first character of the runtime type name; for example, BDie becomes Die.
            var type = m.Tool.GetType().Name; type = type[1..(type.Length - 0)]; // Lose the B (or C at one point)
            // A mount with children or a combined name is written as one ToolTree covering its
            // full length, and the loop returns after the first piece. Otherwise each piece gets
            // its own ToolTree, and x advances by each piece length: pieces of 100 and 50 starting
            // at 400 sit at 400 and 500.
            var single = children.Count > 0 || !altName.IsBlank(); // Standard tools can be segmented internally, like DH25(coin style). Do not recurse on contruct tools 
            foreach(var piece in m.Pieces)
            {
                using (new XBlock(D, "ToolTree"))
                {
                    MM ("ToolPosition",   x - xOrigin);
                    var swapflip = m.IsFlipped; // Default to child flipping
                    // A child's flip is written relative to its parent. A flipped child under a
                    // flipped parent gives Disabled.
                    if (parent != null) swapflip = parent.IsFlipped ^ m.IsFlipped;  // XOR
                    Enum("ToolSwapped", swapflip ? "Enabled" : "Disabled");
                    using (new XBlock(D, "ToolHolderReference")) { Text("ToolHolderName", level == 0 ? "default" : "0"); }
                    using (new XBlock(D, "ToolReference"))
                    {          
                        var toolname = m.CodeToolName; // Pick first of as-is names    
                        // Each character in sReserved is replaced with a space. A combined name
                        // then overrides the result.
                        foreach (var reserved in sReserved) toolname = toolname.Replace(reserved, ' ');    
                        if (!altName.IsBlank()) toolname = altName; // Combined tool            
                        Text("ToolName",  toolname);
                        Enum("ToolType",  type);
                        MM  ("ToolWidth", single ? m.Length : piece.Length); // Length = weird segmented piece length not the same as machine captures!
                        var value = "None";
                        if (piece.Kind == BTool.EPiece.RightEar)  value = "Right";
                        // For a single node whose first piece is a left ear and whose last piece
                        // is a right ear, the heel is Both.
                        if (piece.Kind == BTool.EPiece.LeftEar)   { value = "Left";
                            if (single && m.Pieces.Last().Kind == BTool.EPiece.RightEar) value = "Both";
                        }
                        Enum("ToolHeelType",  value);
                    }
                    // Children are nested inside the parent's ToolTree, with the parent's piece
                    // edge as origin and the level raised by one. Because having children forces
                    // single, they are emitted only once.
                    foreach(var child in children) GenToolNode(s, child, m, "", x, level + 1);
                }
                x += piece.Length;
                if (single) return; // Single means broad, non-editable sockets, like TBump or DH25
            }
        }
        /** Workpiece data plus .dld forced graphics */
        void GenWorkpiece()
        {
            using var block = new XBlock(D, "Workpiece");
            Text ("Version",        "1.1");
            Text ("WorkpieceName",  mWPName, "Note", mInfo.Comments);
            MM   ("WorkpieceThickness", mInfo.Thickness);
            Enum("WorkpieceDimensions", "Outside");
            // The drawing type is NoDrawing when NC pictures are off. Otherwise it is 2D or 3D,
            // and an extruded 3D drawing also gets the 2Dplus subtype.
            if (!mTech.NCPictures) Enum("DrawingType",      "NoDrawing");
            else
            {
                Enum ("DrawingType",    mDLDW.Is2DDrawing ? "2D" : "3D");
                if (!mDLDW.Is2DDrawing && mDLDW.IsExtruded) Enum("DrawingSubType", "2Dplus");
            }
            Text ("VersionCreated", "Flux " + Sys.FluxBuild);
            // When BA.Testing is true, a fixed string replaces the current time, so output does
            // not vary between runs. Creation and modification dates are always equal.
            var nowStr = BA.Testing ? "2000-01-01 00:00:00" : DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            Date ("CreationDate", nowStr);
            Date ("ModificationDate", nowStr);
            Enum("RadiusProgrammingStyle", "UseProgrammed",         "BendAllowanceProgrammingStyle", "UseProgrammed");
            using (new XBlock(D, "WorkpieceMaterial"))
            {
                // A material missing from the machine's map is written as number "1", while the
                // name stays as given.
                var material = mMC.MaterialMap.SafeGet(mTech.Material) ?? "1"; // Default to Steel at 1
                Text("MaterialNumber", material, "MaterialName", mTech.Material);
            }
            // Forced graphics as exported by BE, from BGetTopElem(mWpnName, "NcPictures")
            D.PushElement(mDLDW.GetNCGraphics()).Pop();
            if (mDLDW.HasBumpNodes)
            {
                foreach(var elem in mDLDW.GetBumpNodes())
                    D.PushElement(elem).Pop();
            }
        }
        /** Blank Length based on unfold bouding box */
        double BlankLength 
        { 
            get 
            {
                // Parts that are not extruded report 0. Otherwise the part is unfolded to 2D as a
                // side effect, and the first bend line's direction decides which extent of the
                // outer outline is the blank length.
                if (!mPart.Model.Q.IsExtrudedF) return 0;
                mPart.UnfoldTo2D(); var pts = mPart.Dwg.Q.Bendlines.First().Pts; 
                var angle = pts.First().AngleTo(pts.Last());            
                var boundfixedangle = mPart.Dwg.Q.OuterPline; // If it's ninety deg, we can take if off the current bbox
                // A vertical bend line takes the bound width, and a horizontal one takes the
                // height.
                if (angle.EQ(Math.PI/2) || angle.EQ(-Math.PI/2)) return boundfixedangle.Bound.Width;
                if (angle.EQ(0)    || angle.EQ(Math.PI))    return boundfixedangle.Bound.Height;
                // Any other angle rotates the outline by minus that angle, which makes the bend
                // line horizontal, then takes the height.
                return boundfixedangle.Clone().Rotate(-angle).Bound.Height;
            } 
        }
        /* Allow a next-onto-first continuation on one side of the geometry (both top and bottom mounts) */
        IEnumerable<BendMount> GetChildren(BendSetup s, BendMount m0)
        {
            // Candidates are other mounts on the same side whose X spans overlap m0. On the upper
            // side, mounts higher than m0 are skipped.
            foreach(var m in s.Mounts) 
            {
                if (m != m0 && m.IsUpper == m0.IsUpper)
                {
                    if (m.XSpan.Overlaps(m0.XSpan))
                    {
                        if (m0.IsUpper) { if (m0.MountPt.Z < m.MountPt.Z) continue; } // Ignore all punch side overlap except for adapters
                        // An adapter accepts every remaining overlapping mount as a child, while a
                        // die accepts only hem-block dies.
                        if (m0.Tool is BAdapter) { yield return m; continue; }
                        if (m0.Tool is BDie && m.Tool is BDie && m.Tool.SplFlavor == BTool.ESplFlavor.HemBlock) yield return m;
                    }
                }
            }
        }
#endregion        
#region Output
        /// <summary>
        /// Every value is written as an element carrying a unit and a value attribute. Push then
        /// Pop leaves the cursor on the current parent.
        /// </summary>
        void Attr(string key, string unit, object value) { D.Push(key).Set("unit", unit).Set("value", value).Pop(); }
        void Date  (string key, string value) { Attr(key,    "DateTime",              value); }
        void Deg   (string key, double angle) { Attr(key,    "Degrees",               angle); }
        void Enum (string key, string value)  { Attr(key,    "Enumeration",           value); }
        /// <summary>
        /// Arguments are key/value pairs, so the array must hold an even count.
        /// </summary>
        void Enum (params string[] data)      { for(int i = 0; i < data.Length; i += 2) Enum(data[i], data[i+1]); }
        void Int  (string key, int n)         { Attr(key,    "NaturalNumber",         n    ); }
        /// <summary>
        /// Millimetre values are rounded to three decimals, and other numeric helpers write values
        /// unrounded.
        /// </summary>
        void MM   (string key, double value)  { Attr(key,    "MilliMeter",            value.Round(3)); }
        void Real (string key, double value)  { Attr(key,    "RealNumber",            value); }
        void Speed(string key, double value)  { Attr(key,    "MilliMeterPerSecond",   value); }
        /// <summary>
        /// A null text is written as an empty string.
        /// </summary>
        void Text (string key, string value)  { Attr(key,    "Text",                  value ?? ""); }
        void Text (params string[] data)      { for(int i = 0; i < data.Length; i += 2) Text(data[i], data[i+1]); }
#endregion
        
        private readonly BendTech mTech;
        private readonly PartInfo mInfo;
        private readonly BendMachine mMC;
        private readonly DLDWriter mDLDW;
        private readonly string mWPName;
        private readonly XDoc mTemplate;
        private readonly Part mPart;
        /// <summary>
        /// The output document shared by every generator. XBlock scopes and the helpers above write
        /// into it at its current position.
        /// </summary>
        private readonly XDoc D = XDoc.Make();
        /// <summary>
        /// Mounts already written in the current setup; it is shared across the GenToolNode
        /// recursion and cleared by GenBendSetup.
        /// </summary>
        private readonly HashSet<BendMount> mDone = [];
        /// <summary>
        /// Characters replaced with a space in tool names by GenToolNode.
        /// </summary>
        static readonly string sReserved = "\\|\"'?/<>*&"; // Wordpad seems to be happier replacing some of the more common special chars that can be part of cad names with a space. Like &, which it seems to replace anyway
    }
}
