/*
 * Builds a press-brake program for one part as an XML document shaped after the machine's
 * template.pbp, and packs it into a zip returned as bytes, optionally with one JPEG per bend.
 * Generate writes four sections in a fixed order into the shared document D, using XBlock scopes
 * that open and close nested elements. Tool setup runs before the bend parameters because
 * GenerateToolInfo records the main setup's punch, die and extension names in fields that
 * GenerateBendParamList writes later. Values the part does not supply, such as speeds and
 * correction settings, are copied verbatim from the template. Machine-specific offsets and name
 * mappings come from the machine's Extra, MaterialMap and ToolMap lookups, each with a fallback
 * default.
 */
using Flux.Hex;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

#pragma warning disable CS8602 // Dereference of a possibly null reference.

namespace Flux.API
{
    /// <summary>
    /// Each instance owns one output document and one stream, and Generate fills both, so a new
    /// writer is needed for each output.
    /// </summary>
    class SafanPBPWriter
    {
        readonly BendTech mTech;
        readonly PartInfo mInfo;
        readonly Part mPart;
        readonly BendMachine mMC;
        /// <summary>
        /// Parsed from the machine data; its root name becomes the output root, and
        /// CopyFromTemplate takes fixed elements from it.
        /// </summary>
        readonly XDoc mTemplate;
        /// <summary>
        /// Output document built incrementally, where every Push, Pop and XBlock call appends at
        /// the current position, so the order of calls is the order of elements in the XML.
        /// </summary>
        readonly XDoc D = XDoc.Make();
        /// <summary>
        /// Buffer the zip writes into; Generate returns its contents.
        /// </summary>
        readonly MemoryStream mStm = new MemoryStream();
        /// <summary>
        /// Created in Generate rather than in the constructor; GenerateProgramInfo adds bend images
        /// to it, so that method only works when called from inside Generate.
        /// </summary>
        ZDoc mZip;
        List<int> mBendNum = new List<int>();
        /// <summary>
        /// Set by GenerateToolInfo only from the main setup's non-holder mounts; a name stays null
        /// if that setup has no such mount on its side.
        /// </summary>
        string mPunchName, mDieName;
        /// Optional, only if FullTonnage is activated in the software, i.e. some BGAs with extensions
        string mPunchExtName, mDieExtName;
        public SafanPBPWriter(Part part)
        {
            mTech = part.BendTech;
            mInfo = part.Info;
            mPart = part;
            mMC = mTech.Machine;

            // The template is read through the machine's own data files, so each machine can
            // supply a different template.pbp.
            mTemplate = new XDoc(mMC.GetMCDataText("template.pbp"));

            // ToStringWithDeclaration in Generate emits this declaration at the top of the XML
            // entry.
            D.SetDeclaration("1.0", "utf-8", "no");
        }

        /// <summary>
        /// Writes the program as one XML document, rooted like template.pbp, packed in a zip.
        /// Tool info is written before the bend parameters, which name the tools it chose.
        /// </summary>
        public byte[] Generate()
        {
            mZip = new ZDoc(mStm);
            // The root element takes only the local name of the template root, so any namespace on
            // the template root is not carried over.
            using (new XBlock(D, mTemplate.Root.Name.LocalName))
            {
                GenerateSheetInfo();
                GenerateToolSetupInfo();
                // Adds bend images to mZip, so it must run after the zip is opened above and
                // before it is closed below.
                GenerateProgramInfo();
                GenerateBendParamList();
            }
            // The XML entry is named after the code file without its extension, so a CodeFileName
            // of "ABC.nc" gives "ABC.xml".
            mZip.AddFile(Path.GetFileNameWithoutExtension(mInfo.CodeFileName) + ".xml", D.ToStringWithDeclaration());
            mZip.Close();
            return mStm.ToArray();
        }

        /// <summary>
        /// Writes the sheet thickness, material and scaled tensile strength; bend, product count
        /// and unfolded length values are written as zeros.
        /// </summary>
        void GenerateSheetInfo()
        {
            using (new XBlock(D, "SheetProduct"))
            {
                using (new XBlock(D, "Sheet"))
                {
                    Text("SheetInnerCountours");
                    Elem("Thickness", mInfo.Thickness);
                }
                Text("Bends");
                // MaterialMap entries are expected as "name,number"; an unmapped material falls
                // back to its own name with number 0, so "SS304" gives ["SS304", "0"].
                var matl = mMC.MaterialMap.SafeGet(mInfo.MatlName, mInfo.MatlName + ",0")
                    .Split(',').ToList();
                // Tensile strength is scaled by the machine's TonnageFactor, which defaults to 1;
                // for example 400 × 1.2 gives 480.
                var tensile = mInfo.Tensile * mMC.Extra.SafeGet("TonnageFactor", "1").ToDouble();
                Elem(
                    "MaterialName", matl[0],
                    "MaterialNumber", matl[1],
                    "TensileStrength", tensile.ToS()
                );

                Elem(
                    "NominalBendLength", 0,
                    "NumberOfProducts", 0,
                    "UnfoldedLength", 0
                );

            }
        }

        /// <summary>
        /// Writes the table length, then an upper and a lower tool-set block, then empty group
        /// elements, and finally the clamping settings copied from the template.
        /// </summary>
        void GenerateToolSetupInfo()
        {
            using (new XBlock(D, "ToolSetup"))
            {
                Elem(
                    "MaximumSetupLength", mMC.TableLength
                );

                var types = new string[] { "UpperToolSets", "LowerToolSets" };
                foreach (string type in types)
                {
                    using (new XBlock(D, type))
                    {
                        // The side is taken from the block name: "UpperToolSets" passes true and
                        // "LowerToolSets" passes false.
                        GenerateToolInfo(type.StartsWith("UpperTool"));
                    }
                }

                Text("ToolGroups");
                Text("ExtensionGroups");

                CopyFromTemplate(
                     "UpperToolClampingTypeName",
                     "UpperToolClampingWorkingLength",
                     "LowerToolClampingTypeName",
                     "LowerToolClampingWorkingLength"
                    );
            }
        }

        /// <summary>
        /// Writes one BendProgramStep per bend with backgauge and ram values, then the batch and
        /// machine settings that close the Program element.
        /// </summary>
        void GenerateProgramInfo()
        {
            using (new XBlock(D, "Program"))
            {
                Elem("FileVersion", "1.0.0.0");
                using (new XBlock(D, "Steps"))
                {
                    for (int x = 0; x < mTech.BendCount; ++x)
                    {
                        var op = mTech.Ops[x];
                        using (new XBlock(D, "BendProgramStep"))
                        {
                            Elem(
                                "IsEnabled", true,
                                "NCycle", 0
                            );

                            GenerateBGInfo(op);

                            using (new XBlock(D, "YAxis"))
                            {
                                int numBends = mTech.Ops.Length;
                                // The previous op index wraps around, using op.SeqNo rather than
                                // the loop index; with 5 ops and SeqNo 0, (0 + 5 − 1) % 5 = 4, so
                                // the first step uses the last op's open stroke.
                                int prev = ((op.SeqNo + numBends) - 1) % numBends;
                                // PSP is the previous op's open stroke plus the sheet thickness;
                                // for example 50 + 2 gives 52.
                                double psp = mTech.Ops[prev].OpenStroke + mInfo.Thickness;
                                // SCP is the ram's Z safety distance plus the sheet thickness.
                                double scp = op.Settings.RamZSafety + mInfo.Thickness;
                                Elem(
                                    "PSP", psp.ToS(),
                                    "SCP", scp.ToS(),
                                    "MCP", 0,
                                    "Alfa", op.IntAngle,
                                    "MaxForce", Math.Round(op.BendingForce, 3)
                                );

                                Elem(
                                    "BendLength", op.BendLength.ToS(),
                                    "MCPCorrection", op.Settings.RamPinchCorrect
                                );

                                // Every remaining Y-axis value is taken unchanged from the
                                // template rather than computed for the bend.
                                CopyFromTemplate(
                                    "PEP",
                                    "IsPEPManualOverridden",
                                    "PEPSpeed",
                                    "PEPSpeedMode",
                                    "DEP",
                                    "IsDEPManualOverridden",
                                    "DEPSpeed",
                                    "PRP",
                                    "PRPSpeed",
                                    "PEPDelay",
                                    "BendMode",
                                    "IsMaxForceManualOverridden",
                                    "PEPCorrectionY1",
                                    "PEPCorrectionY2",
                                    "DeltaY",
                                    "MCPCorrectionY1",
                                    "MCPCorrectionY2",
                                    "BendingDirection",
                                    "DeltaYMode",
                                    "Safety"
                                );
                            }
                            // No v-axis

                            CopyFromTemplate(
                                "Alfas",
                                "Support0",
                                "Support1"
                            );

                            // These elements are written empty, with no content.
                            Text(
                                "AuxiliaryAxes",
                                "FunctionModules",
                                "AuxFunctions"
                            );

                            Elem(
                                "CCTValue", 0,
                                "CCTValueMode", 0,
                                "StartDelay", 0,
                                "StartDelayMode", 0,
                                "ToolStationNumber", 0,
                                "FocussedToolID", "00000000-0000-0000-0000-000000000000",
                                "FootControlMode", 0,
                                "HemmingDelay", 0,
                                "HemmingDelayMode", 0,
                                "HandlingSymbol", 0
                            );
                        }

                        mBendNum.Add(op.No - 1);
                        // When NCPictures is set, one image is added per step, named by the
                        // 1-based loop index (x = 0 gives Bend1.jpg) and rendered at 256×256 on a
                        // white background.
                        if (mTech.NCPictures)
                        {
                            mZip.AddFile($"Bend{x + 1}.jpg", op.GetImage(256, 256, 0, Color32.White, -60, -90, BendTech.EView.Default).ToBytes("jpg"));
                        }
                    }
                }

                // MachineNumber falls back to the machine Id when Extra has no MachineNumber
                // entry.
                Elem(
                    "NProducts", 0,
                    "BatchCountSheetThicknessMeasurement", 0,
                    "IsSheetThicknessMeasurementActive", false,
                    "BatchCountAngleMeasurement", 1,
                    "IsAngleMeasurementActive", false
                    // we overwrite original value ( it's exporting setup number )
                    // acutal number in extra attribute MachineNumber 
                    , "MachineNumber", mMC.Extra.SafeGet("MachineNumber", mMC.Id)
                );
            }
        }

        /// <summary>
        /// Writes the project tool combination using the names GenerateToolInfo stored earlier, so
        /// it depends on tool setup having run first.
        /// </summary>
        void GenerateBendParamList()
        {
            using (new XBlock(D, "BendParametersList"))
            {
                using (new XBlock(D, "ProjectBendParameters"))
                {
                    using (new XBlock(D, "ToolCombination"))
                    {
                        Elem(
                            "PunchTypeName", mPunchName,
                            "DieTypeName", mDieName,
                            "PunchExtensionTypeName", mPunchExtName ?? "",
                            "DieExtensionTypeName", mDieExtName ?? "",
                            "ToolOrientation", "PunchUpperDieLower",
                            "IsSuccessful", false
                        );
                    }
                    CopyFromTemplate("TestBendData");
                    Elem(
                        "UseAutoClampingPoint", true,
                        "ClampingPoint", 0,
                        "UseBendDepthDatabase", true
                    );

                    Text(
                        "TestBendPunchName",
                        "TestBendDieName"
                    );
                }

            }
        }
        /// <summary>
        /// Generates each PressBrakeToolSet element, modifies upper and dies depending on inputted value
        /// </summary>
        /// <param name="isUpper"></param>
        void GenerateToolInfo(Boolean isUpper)
        {
            // The project-wide names come from the main setup; each set names its own tools.
            var mainSetup = mTech.Setup?.Q;
            // Writes one PressBrakeToolSet per setup, each containing only the mounts on the
            // requested side.
            foreach (var setup in mTech.Setups)
            {
                // The main setup is found by comparing Q values with mTech.Setup; when Setup is
                // null, mainSetup is null.
                bool isMainSetup = setup.Q == mainSetup;
                // These are the per-set tool names, used as the ToolTypeName of a General set.
                string setPunchName = null, setDieName = null;
                using (new XBlock(D, "PressBrakeToolSet"))
                {
                    bool isComposite = false;
                    string toolSetType = "General";
                    // Pass 0 writes Tools and pass 1 writes ToolExtensions. The set-level elements
                    // written after each pass let pass 1 use the General or Composite type that
                    // pass 0 decided.
                    for (int i = 0; i < 2; ++i)
                    {
                        bool isExtensions = i == 1;

                        using (new XBlock(D, isExtensions ? "ToolExtensions" : "Tools"))
                        {
                            // Iterates the mounts of the current setup, so each
                            // PressBrakeToolSet writes its own mounts.
                            foreach (var mount in setup.Mounts)
                            {
                                // A mount is an extension exactly when its tool is a punch holder
                                // or a die holder.
                                if (     mount.IsUpper == isUpper
                                    // only extension entries when extension
                                    && isExtensions == (mount.Tool.Kind == BTool.EKind.PunchHolder || mount.Tool.Kind == BTool.EKind.DieHolder)
                                    )
                                {
                                    using (new XBlock(D, isExtensions ? "PressBrakeToolExtension" : "PressBrakeTool"))
                                    {
                                        // ToolMap entries are expected as "name,id"; an unmapped
                                        // tool yields only its own name, so the list has one item
                                        // and the mount's Guid becomes the ID.
                                        List<string> list = mMC.ToolMap.SafeGet(mount.ToolName, mount.ToolName)
                                            .Split(',').ToList();

                                        if (isExtensions)
                                        {
                                            if (isUpper)
                                            {
                                                // Only the main setup feeds the project-wide names;
                                                // when several matching mounts exist, the last one
                                                // written wins.
                                                if (isMainSetup) mPunchExtName = list[0];
                                            }
                                            else
                                            {
                                                if (isMainSetup) mDieExtName = list[0];
                                            }
                                        }
                                        else
                                        {
                                            if (isUpper)
                                            {
                                                setPunchName = list[0];
                                                if (isMainSetup) mPunchName = list[0];
                                            }
                                            else
                                            {
                                                setDieName = list[0];
                                                if (isMainSetup) mDieName = list[0];
                                            }
                                        }

                                        string id = isExtensions ? "ToolExtensionID" : "ToolID";
                                        if (list.Count > 1)
                                        {
                                            Elem(id, list[1]);
                                        }
                                        else
                                        {
                                            Elem(id, mount.Tool.Guid);
                                        }

                                        Elem("Length", mount.Length);

                                        // RelativePosition is the mount's LPosition, and
                                        // AbsolutePosition is that value shifted by the machine's
                                        // NC X centre; for example 1500 − 1000 gives 500.
                                        double x = mount.LPosition;
                                        double offsetX = x - mMC.NCXCenter;
                                        Elem(
                                            "RelativePosition", x.ToS(),
                                            "AbsolutePosition", offsetX.ToS(),
                                            "Flip", mount.IsFlipped
                                        );

                                        if (!isExtensions)
                                        {
                                            // checks if more than one tool in mount
                                            isComposite = mount.Pieces.Count > 1;
                                            // The heel flags come from the kind of the first and
                                            // last pieces of the mount.
                                            Elem("StartWithHeel", mount.Pieces[0].Kind == BTool.EPiece.LeftEar);
                                            Elem("EndWithHeel", mount.Pieces[^1].Kind == BTool.EPiece.RightEar);
                                        }

                                        Elem("LengthType", "ToolStockItem");
                                    }
                                }
                            }
                        }

                        if (!isExtensions)
                        {
                            toolSetType = isComposite ? "Composite" : "General";
                            if (toolSetType == "General")
                            {
                                // Only General sets name their tool type; Composite sets write no
                                // ToolTypeName.
                                Elem("ToolTypeName", isUpper ? setPunchName : setDieName);
                            }
                        }
                        else
                        {
                            // The ID depends only on the side, 1 for upper and 2 for lower, so
                            // every set on one side gets the same ID.
                            int toolSetID = isUpper ? 1 : 2;
                            // StartPosition is the negated NC X centre; a centre of 1000 gives
                            // −1000.
                            Elem(
                               "StartPosition", -mMC.NCXCenter,
                               "ToolSetType", toolSetType,
                               "ToolSetID", toolSetID
                            );
                            Elem("UsedBendParametersID", "d9e45bed-5fcf-4db0-b592-7222debd77f2");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes two backgauge fingers from BGData[0] and BGData[1]. The finger's Y goes to the
        /// XAxis, its Z to the RAxis and its X to the ZAxis, each adjusted by a per-surface offset
        /// from Extra.
        /// </summary>
        void GenerateBGInfo(BendOp op)
        {
            for (int x = 0; x < 2; ++x)
            {
                using (new XBlock(D, $"Finger{x + 1}"))
                {
                    BGDatum fd = op.BGData[x];
                    Point3 p = fd.Position;
                    // The "3D" backgauge type changes both the R-offset key chosen below and the
                    // surface that selects the default tip and tap faces.
                    bool is3D = mMC.Extra.SafeGet("BGType", "") == "3D";
                    using (new XBlock(D, "XAxis"))
                    {
                        // The key is built from the surface number, so surface 2 reads
                        // "BGS2YOffset", with a default of 0.
                        string key = $"BGS{fd.Surface}YOffset";
                        double xOffset = mMC.Extra.SafeGet(key, "0").ToDouble();

                        double relXPos = Math.Round(p.Y + xOffset, 3);

                        Elem(
                            "Position", relXPos.ToS(),
                            "Speed", 0,
                            "Retraction", fd.Retraction.Y,
                            "CalculationMethod", "Absolute"
                        );

                        Elem(
                            "KFactorSource", "DIN6935",
                            "InputPosition", relXPos.ToS()
                        );
                    }
                    using (new XBlock(D, "RAxis"))
                    {
                        // The R Axis is relative to Y Axis
                        string key = fd.Surface switch
                        {
                            0 => "BGS0S1Roffset",
                            1 => is3D ? "BGS0S1Roffset" : "BGS2S3Roffset",
                            2 or 3 => is3D ? "BGS2S3Roffset" : "BGS4Roffset",
                            _ => "BGS4Roffset",
                        };
                        // In 3D mode, surfaces 0–1 and 2–3 share offsets; otherwise surface 1 uses
                        // the 2–3 offset and surfaces 2–3 use the surface-4 offset.
                        double yOffset = mMC.Extra.SafeGet(key, "0").ToDouble(); ;
                        // The R position is the finger Z minus the die height plus the offset; for
                        // example 80 − 60 + 5 gives 25.
                        double rPos = Math.Round(p.Z - op.DieHeight + yOffset, 3);
                        Elem(
                            "Position", rPos.ToS(),
                            "Speed", 0,
                            "Retraction", fd.Retraction.Z);
                    }
                    using (new XBlock(D, "ZAxis"))
                    {
                        // XOffset is constant per surface
                        string key = $"BGS{fd.Surface}XOffset";
                        double xOffset = mMC.Extra.SafeGet(key, "0.0").ToDouble();

                        // The Z position is the finger X relative to the NC X centre plus the
                        // surface offset; for example (1200 − 1000) + 2 gives 202.
                        double zPos = Math.Round((p.X - mMC.NCXCenter) + xOffset, 3);

                        Elem(
                            "Position", zPos.ToS(),
                            "Speed", 0,
                            "Retraction", fd.Retraction.X
                        );
                    }

                    // The tip and tap type indexes come straight from Extra, each defaulting to
                    // "1".
                    Elem(
                        "FingerTipTypeIndex", mMC.Extra.SafeGet("BgSurfaceTipType", "1"),
                        "FingerTapTypeIndex", mMC.Extra.SafeGet("BgSurfaceTapType", "1")
                    );

                    int lrSelected = is3D ? 4 : 2;
                    // FingerTip and Tap - X Axis sides
                    int tipSelected = 0;
                    // FingerT and Tap Z Axis sides
                    int tapSelected = 1;

                    // When the surface equals lrSelected, tip face 0 and tap face 1 are kept.
                    // Otherwise the tip face is surface + 1 (0 for a negative surface) and the tap
                    // face is 0. In 2D, surface 1 gives tip 2 and tap 0, while surface 2 gives tip
                    // 0 and tap 1.
                    if (lrSelected != fd.Surface)
                    {
                        tipSelected = fd.Surface < 0 ? 0 : fd.Surface + 1;
                        tapSelected = 0;
                    }

                    Elem(
                        "FingerTipSelectedFaceIndex", tipSelected,
                        "FingerTapSelectedFaceIndex", tapSelected
                    );
                }
            }
        }

        // Generate UBH Drawing from Part
        Flux.Drawing2? GenerateDwg()
        {
            Flux.Drawing2? dwg = mInfo.P.Dwg;
            if (dwg is null) return null;

            var layer0 = new Flux.Layer2("Contour", Flux.Color32.White, Flux.ELType.Continuous);
            var layer1 = new Flux.Layer2("Text", Flux.Color32.White, Flux.ELType.Continuous);
            var layerB = new Flux.Layer2("Bend", Flux.Color32.Red, Flux.ELType.Continuous);
            var layerMB = new Flux.Layer2("MBend", Flux.Color32.Red, Flux.ELType.Dashed);

            // =========================================================
            //  変換処理
            // =========================================================

            // 出力dwg用意
            var dwgU = new Flux.Drawing2();
            dwgU.Layers.Add(layerB);
            dwgU.Layers.Add(layerMB);

            foreach (var src in dwg.E2Plines)
            {
                // クローンに置き換え
                var dst = new Flux.E2Pline(src.Pline);
                dst.Layer = layer0;
                dwgU.Entities.Add(dst);
            }

            foreach (var src in dwg.Bendlines)
            {
                // Bendlineの変換（線位置はそのまま）
                dwgU.Entities.Add(src.WithPts(src.Pts));

                // 文字位置は線位置の中間点
                double angle = src.Angle.R2D();
                for (int i = 0; i < src.Pts.Length; i += 2)
                {
                    Flux.Point2 p = src.Pts[i].Midpoint(src.Pts[i + 1]);
                    var dst = new Flux.E2Text($"{angle:F1}", p, 5 /*ht*/, "simplex");
                    dst.Layer = layer1;
                    dwgU.Entities.Add(dst);
                }
            }

            return dwgU;
        }

        /// <summary>
        /// Writes one element holding the value, pushing and popping it in one step so nothing
        /// stays open.
        /// </summary>
        void Elem(string key, object value)
        {
            D.PushPop(key, value);
        }

        // necessary as tag blocks dont have closing tags
        void Text(params string[] elems)
        {
            // Each name becomes an empty element that is closed immediately.
            elems.ForEach(a =>
            {
                D.Push(a).Pop();
            });
        }

        /// <summary>
        /// Reads alternating key/value pairs, and the ++i consumes each value so the loop advances
        /// by two; ("A", 1, "B", 2) writes A=1 and then B=2.
        /// </summary>
        void Elem(params object[] data)
        {
            for (int i = 0; i < data.Length; ++i)
            {
                Elem(data[i].ToString(), data[++i]);
            }
        }

        /// <summary>
        /// Each named element is looked up in the template and appended at the current position in
        /// D, keeping the order of the arguments.
        /// </summary>
        void CopyFromTemplate(params string[] key)
        {
            key.ForEach(a =>
            {
                D.Add(mTemplate.Find(a));
            });
        }
    }
}
