/*
 * Packs a bend program into a zip archive and returns its bytes. The constructor caches the part,
 * its info, bend tech, machine and the machine's NC X centre. Generate opens a ZDoc over an
 * in-memory stream, runs each section writer in a fixed order, closes the archive and copies the
 * stream out. JSON sections share one JDoc: each fills it inside nested JBlock scopes, and AddJson
 * stores it as an entry and clears it. The setup plan assigns running ids to tool-tree nodes built
 * by GetBTNodes, GetBMStacks and GetBTNode, and records piece ids that the bending stations then
 * reference, so nodes must be written before stations.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Xml.Linq;
using System.Text;
using Flux.Hex;
using Flux.UI;

namespace Flux.API
{
    internal partial class BeldavexWriter
    {
        readonly Part mPart;
        readonly PartInfo mInfo;
        readonly BendTech mTech;
        readonly BendMachine mMC;
        /// <summary>
        /// NC X centre of the machine; X positions are written relative to it, so an X of 1650 with
        /// a centre of 1600 is written as 50.
        /// </summary>
        readonly double mXCenter;

        /// <summary>
        /// Assigned only in Generate, so every section writer depends on Generate having opened it
        /// first.
        /// </summary>
        ZDoc mZip;
        /// <summary>
        /// Running counter for JSON "$id" values. It is pre-incremented, so the first id written is
        /// "1", and it is shared by the two press nodes in WriteSetupPlan and every node OutNode
        /// writes.
        /// </summary>
        int mID;
        /// <summary>
        /// One JSON builder reused by all sections; AddJson emits and clears it, so only one
        /// section can be under construction at a time.
        /// </summary>
        readonly JDoc J = JDoc.Make();
        readonly MemoryStream mStm = new();
        /// <summary>
        /// Maps "mountIndex.pieceNo" to the "$id" OutNode gave that piece, so OutBendingStations
        /// can write "$ref" links to it.
        /// </summary>
        readonly Dictionary<string, int> mMountIDMap = new();
        /// <summary>
        /// Per-step value overrides, set to the current op's MiscData in OutBendStep; when
        /// non-null, Set swaps in any value whose prefixed key is present.
        /// </summary>
        Dictionary<string, object> mOverride;
        /// <summary>
        /// Prepended to keys before the override lookup; OutBGFingers sets it to "G0:" or "G1:" per
        /// gauge and resets it to empty afterwards.
        /// </summary>
        string mOverridePrefix = "";

        public BeldavexWriter(Part part)
        {
            // The parenthesised assignment stores the part first, then reads its BendTech.
            mTech = (mPart = part).BendTech;
            mInfo = mPart.Info;
            mMC = mTech.Machine;
            mXCenter = mMC.NCXCenter;
        }

        /// <summary>
        /// The call order below fixes the order of entries in the archive; WriteSetupPlan must stay
        /// a single call because its node output fills the id map its station output reads.
        /// </summary>
        public byte[] Generate()
        {
            // The zip writer writes into mStm; the stream is read back only after Close below, so
            // the returned bytes hold the closed archive.
            mZip = new ZDoc(mStm);
            WriteAttachments();
            WriteMetadata();
            WriteContentTypes();
            WriteMainBendingProgram();
            WritePreviewImage();
            WriteBendingSTL();
            WriteSetupPlan();
            WriteManufacturingData();
            WriteMainUserData();
            WriteHemTableData();
            WriteCMFData();
            WriteFlexCellHack();
            mZip.Close();
            return mStm.ToArray();
        }

        /// <summary>
        /// Writes an INI-style text entry only for machines FCUtil reports as FlexCell. Each
        /// non-skipped op gets a "[Bend n]" section with n = SeqNo + 1 (SeqNo 0 gives "[Bend 1]"),
        /// holding the grip coordinate system's origin and X and Y vectors to 3 decimals and a 1/0
        /// grip flag.
        /// </summary>
        void WriteFlexCellHack()
        {
            if (!FCUtil.IsFlexCell(mTech.Q.BMachine.Id))
                return;
            StringBuilder sb = new();
            // The header text already ends in a line break and AppendLine adds another, so a blank
            // line separates it from the first section.
            sb.AppendLine("[Header]\r\nType=FlexCellGripperPositions\r\nVersion=1\r\n");
            foreach (var op in mTech.Ops.Where(a => !a.IsSkipped))
            {
                var cs = GetCSs(op);
                sb.AppendLine($"[Bend {op.SeqNo + 1}]");
                sb.AppendLine($"GripPoint={cs.Org.ToS(3)}");
                sb.AppendLine($"GripXVector={cs.VecX.ToS(3)}");
                sb.AppendLine($"GripYVector={cs.VecY.ToS(3)}");
                sb.AppendLine($"GripOK={(op.Q.FlexCellGripOk ? 1 : 0)}");
                sb.AppendLine();
            }
            mZip.AddFile($"FlexCellHack.ini", sb);

            // Local helper reading the grip coordinate system stored on the op's Q.
            Flux.CoordSystem GetCSs(BendOp op) => op.Q.FlexCellGripCS;
        }

        /// <summary>
        /// Does nothing unless NCPictures is set. For each op it writes two poses, index 0 as
        /// "Clamping" from the flat model frame and index 1 as "Bending" from the folded frame,
        /// each as its own JSON entry holding a 12-value list.
        /// </summary>
        void WriteBendingSTL()
        {
            if (!mTech.NCPictures)
                return;
            // Values are written with 4 decimals under BA.Testing and 9 otherwise.
            int precision = BA.Testing ? 4 : 9;
            for (int i = 0; i < mTech.Ops.Length; i++)
            {
                var op = mTech.Ops[i];
                for (int j = 0; j < 2; j++)
                {
                    var cs = j == 0 ? op.BeldavexFlatModelCS : op.BeldavexFoldedModelCS;
                    // Origin first, then the three frame vectors, with every coordinate reordered
                    // as Y, Z, X: the same axis swap OutP3 applies, where source Y becomes the
                    // target's first axis.
                    double[] res =
                    {
                cs.Org.Y, cs.Org.Z, cs.Org.X,
                cs.VecX.Y, cs.VecY.Y, cs.VecZ.Y,
                cs.VecX.Z, cs.VecY.Z, cs.VecZ.Z,
                cs.VecX.X, cs.VecY.X, cs.VecZ.X,
            };
                    // The outer block is the JSON root; AddJson below emits it and clears J before
                    // the next pose.
                    using (new JBlock(J))
                        using (new JBlock(J, JBlock.E.List, "Values"))
                            foreach (var k in res)
                                Set(k.ToS(precision));

                    string stepSuffix = j == 0 ? "Clamping" : "Bending";
                    AddJson($"BendingPart/PoseBendingStep_{i}_{stepSuffix}.json");
                    // The flat model is stored only for the clamping pose of the first op or of an
                    // op that is not a continuation. For op 2 with Continuation set, only
                    // ModelBendingStep_2_Bending.stl is added next to its two pose files.
                    if (i == 0 || !op.Continuation)
                        if (j == 0)
                            mZip.AddFile($"BendingPart/ModelBendingStep_{i}_{stepSuffix}.stl", op.FlatModelSTL);
                    // The folded model is stored for every op's bending pose.
                    if (j == 1)
                        mZip.AddFile($"BendingPart/ModelBendingStep_{i}_{stepSuffix}.stl", op.FoldedModelSTL);
                }
            }
        }

        /// <summary>
        /// Runs only when the machine has configurable machine functions. For each op it writes its
        /// index and four switches named FunctionA to FunctionD, taken from GetCMFValue with
        /// arguments 1 to 4.
        /// </summary>
        void WriteCMFData()
        {
            if (!mMC.HasAnyCMFuncs)
                return;
            using (new JBlock(J))
            {
                using (new JBlock(J, JBlock.E.List, "BendingStepMachineFunctions"))
                    foreach (var (op, i) in mTech.Ops.Numbered())
                        using (new JBlock(J, JBlock.E.None, ""))
                        {
                            Set("BendingStepIndex", i);
                            using (new JBlock(J, JBlock.E.List, "SerializableMachineFunctions"))
                            {
                                for (int j = 1; j <= 4; j++)
                                {
                                    // Turns the 1-based counter into a letter: j = 3 gives 'A' + 2
                                    // = 'C', so "FunctionC".
                                    string k = "Function" + (char)('A' + j - 1);
                                    bool v = op.GetCMFValue(j);
                                    using (new JBlock(J))
                                    {
                                        Set("Identifier", k);
                                        Set("IsEnabled", v);
                                    }
                                }
                            }
                        }
                // Version info is written inside the root block, after the step list, as every
                // JSON section does.
                OutVersionInfo();
            }
            AddJson($"Plugins/Tat.Mmi.Plugin.ConfigurableMachineFunctionsPlugin.json");
        }

        /// <summary>
        /// Builds the package's content-type XML: one Default element per extension in
        /// mContentTypes, each carrying the extension and its content type.
        /// </summary>
        void WriteContentTypes()
        {
            var xd = XDoc.Make();
            // The XML declaration is prepended as text ahead of the serialised element tree.
            string header = """<?xml version="1.0" encoding="utf-8"?>""" + "\r\n";
            string nm = "http://schemas.openxmlformats.org/package/2006/content-types";
            using (new XBlock(xd, nm, "Types"))
                foreach (var kv in mContentTypes)
                    using (new XBlock(xd, nm, "Default"))
                        xd.Set("Extension", kv.Key)
                            .Set("ContentType", kv.Value);

            mZip.AddFile("[Content_Types].xml", header + xd.ToString());
        }

        /// <summary>
        /// Extension to content-type table written into [Content_Types].xml; json and stl entries
        /// are declared as plain text.
        /// </summary>
        static readonly Dictionary<string, string> mContentTypes = new()
        {
            ["json"] = "text/plain",
            ["png"] = "image/png",
            ["stl"] = "text/plain",
            ["pdf"] = "application/pdf",
            ["bmp"] = "image/bmp",
            ["gif"] = "image/gif",
            ["jpg"] = "image/jpg",
            ["jpeg"] = "image/jpeg",
            ["tif"] = "image/tif",
            ["tiff"] = "image/tiff",
        };

        /// <summary>
        /// Runs only when the machine has a hem table; each op is written with its index and the
        /// table position EXTENDED for hems or RETRACTED otherwise.
        /// </summary>
        void WriteHemTableData()
        {
            if (!mMC.HasHemTable)
                return;

            using (new JBlock(J))
            {
                using (new JBlock(J, JBlock.E.List, "BendingStepFoldingTableSettings"))
                    foreach (var (op, i) in mTech.Ops.Numbered())
                        using (new JBlock(J, JBlock.E.None, ""))
                            Set("BendingStepIndex", i, "FoldingTablePosition", op.IsHem ? "EXTENDED" : "RETRACTED");

                OutVersionInfo();
            }
            AddJson($"Plugins/Tat.Mmi.Plugin.FoldingTablePlugin.json");
        }

        /// <summary>
        /// Writes the main program JSON: material and thickness, program header fields, then one
        /// bending-step object per op in Ops order, skipped ops included.
        /// </summary>
        void WriteMainBendingProgram()
        {
            using (new JBlock(J))
            {
                string a = mTech.Material;
                // The material name passes through the machine's map and then mMatlMap, and each
                // SafeGet falls back to its input. "1.4301" with no machine mapping stays as is,
                // then becomes "X5CrNi1810".
                a = mMC.MaterialMap.SafeGet(a, a);
                a = mMatlMap.SafeGet(a, a);
                Set("RawMaterialDinName", a, "SheetThickness", mInfo.Thickness);
                using (new JBlock(J, JBlock.E.None, "BendingProgram"))
                {
                    Set("Name", Path.GetFileNameWithoutExtension(mInfo.CodeFileName));
                    // The drawing number is the part ID only when the info dictionary has a
                    // "DwgNumber" key; otherwise it is empty.
                    Set("DrawingNumber", mInfo.Dict.ContainsKey("DwgNumber") ? mInfo.PartID : "");
                    // Fixed ISO-like format without a time zone, e.g. "2020-01-31T14:05:09"; the
                    // same format is used in the user data.
                    Set("CreationDate", mInfo.PartTimestamp.ToString("yyyy-MM-ddTHH:mm:ss"));
                    Set("Classification", mInfo.Customer, "Editor", mInfo.Author, "Comment", mInfo.Comments);
                    Set("CollisionDetectionWithBendingPart", true, "ApprovalState", "Approved");
                    using (new JBlock(J, JBlock.E.List, "BendingSteps"))
                        foreach (var op in mTech.Ops)
                            OutBendStep(op);
                }
                OutVersionInfo();
            }
            AddJson($"BendingProgram/mainbendingprogram.json");
        }

        /// <summary>
        /// Writes user data: per-step metadata entries, then program metadata with the same header
        /// fields as the main program plus a whole-sequence signature entry.
        /// </summary>
        void WriteMainUserData()
        {
            using (new JBlock(J))
            {
                using (new JBlock(J, JBlock.E.None, "BendingStepsMetaData"))
                    using (new JBlock(J, JBlock.E.List, "Entries"))
                    {
                        // BendingStepNumber here is the zero-based loop index i.
                        for (int i = 0; i < mTech.Ops.Length; i++)
                        {
                            string s = mTech.Ops[i].Comments;
                            // A comment entry is added only for steps with a non-blank comment, so
                            // an op may have one or two entries.
                            if (!s.IsBlank())
                                using (new JBlock(J, JBlock.E.None, ""))
                                {
                                    Set("BendingStepNumber", i, "Key", "BendingStepComment");
                                    using (new JBlock(J, JBlock.E.None, "Value"))
                                    {
                                        // Type tag written verbatim in front of the comment value.
                                        Set("$type", "Tat.Mmi.Base.Persistency.MetaData.SerializableValue`1[[System.String, mscorlib]], Tat.Mmi.Base.Persistency");
                                        Set("Value", s);
                                    }
                                }
                            // Every step always gets a signature entry holding its SequenceSign,
                            // marked KeepOnAction.
                            using (new JBlock(J, JBlock.E.None, ""))
                            {
                                Set("BendingStepNumber", i, "Key", "FluxSignature",
                                    "HandlingBehavior", "KeepOnAction");
                                using (new JBlock(J, JBlock.E.None, "Value"))
                                    Set("Value", mTech.Ops[i].SequenceSign);
                            }
                        }
                    }

                using (new JBlock(J, JBlock.E.None, "BendingProgramMetaData"))
                {
                    Set("Name", Path.GetFileNameWithoutExtension(mInfo.CodeFileName));
                    Set("DrawingNumber", mInfo.Dict.ContainsKey("DwgNumber") ? mInfo.PartID : "");
                    Set("CreationDate", mInfo.PartTimestamp.ToString("yyyy-MM-ddTHH:mm:ss"));
                    Set("Classification", mInfo.Customer, "Editor", mInfo.Author, "Comment", mInfo.Comments);
                    Set("ApprovalState", "Approved");

                    using (new JBlock(J, JBlock.E.List, "Entries"))
                        using (new JBlock(J, JBlock.E.None, ""))
                        {
                            Set("Key", "FluxSignatureSeq");
                            using (new JBlock(J, JBlock.E.None, "Value"))
                                Set("Value", mTech.SequenceSign);
                        }
                }
                OutVersionInfo();
            }
            AddJson($"UserData/mainuserdata.json");
        }

        /// <summary>
        /// Writes fixed order data: zero target quantity, zero pieces, finite counter.
        /// </summary>
        void WriteManufacturingData()
        {
            using (new JBlock(J))
            {
                using (new JBlock(J, JBlock.E.None, "OrderData"))
                    Set("TargetQuantity", 0, "NumberOfPieces", 0,
                        "InfinitePieceCounter", false);
                OutVersionInfo();
            }
            AddJson($"Manufacturing/mainmanufacturingdata.json");
        }

        /// <summary>
        /// Writes machine metadata: backgauge type and machine type, and, when the machine defines
        /// a backgauge system definition, the axis count and left and right finger names.
        /// </summary>
        void WriteMetadata()
        {
            using (new JBlock(J))
            {
                // An explicit "BGType" extra wins; otherwise the BG system name is translated
                // through mBGMap, e.g. "T4Axis" gives "FourAxis".
                string type = mMC.Extra.SafeGet("BGType");
                if (type.IsBlank())
                    type = mBGMap.SafeGet(mMC.BGSystem);
                string machType = mMC.MachineType;
                if (machType.IsBlank())
                {
                    // Without an explicit machine type, the first word of the NC name is used, or
                    // the second when the first equals the literal tested below
                    // (case-insensitive). The result is appended directly to the brand with no
                    // separator.
                    machType = mMC.NCName.Split(' ')[0];
                    if (machType.EqualsIC("TruBend"))
                        machType = mMC.NCName.Split(' ')[1];
                }
                Set("BackgaugeType", type, "MachineType", mMC.Brand + machType);
                string sysDef = mMC.Extra.SafeGet("BGSystemDefinition");
                if (!sysDef.IsBlank())
                {
                    // Starts at 6 and is overridden by the last matching word: "FourAxis" contains
                    // only "FOUR" and gives 4, and a type with none of the words stays 6.
                    int nAxes = 6;
                    if (type.ContainsIC("TWO"))
                        nAxes = 2;
                    if (type.ContainsIC("FOUR"))
                        nAxes = 4;
                    if (type.ContainsIC("FIVE"))
                        nAxes = 5;
                    Set("BackgaugeSystemDesignation", sysDef,
                        "NumberOfBackgaugeAxes", nAxes);
                    Set("LeftBackgaugeFingerDesignation",
                        GetBGFingerName(mMC.Extra.SafeGet("LeftBGName"), mTech.Q.BG1Variant));
                    Set("RightBackgaugeFingerDesignation",
                        GetBGFingerName(mMC.Extra.SafeGet("RightBGName"), mTech.Q.BG2Variant));

                    // Duplex and Triplex variants get fixed finger names; any other variant uses
                    // the name from the machine's extras.
                    string GetBGFingerName(string fallback, EBGVariant variant) =>
                        variant switch
                        {
                            EBGVariant.Duplex => "SixAxis_B23_SensorStopSetNoClampFront_Left",
                            EBGVariant.Triplex => "SixAxis_B23_SensorStopSetNoClampFront_Right",
                            _ => fallback
                        };
                }
                OutVersionInfo();
            }
            AddJson($"metadata.json");
        }

        /// <summary>
        /// Renders a 256 x 256 thumbnail of the part model on white with the fixed -60 and -45
        /// arguments and stores it as PNG.
        /// </summary>
        void WritePreviewImage()
        {
            var png = mPart.Model.GetThumbnail(Color32.White, 256, 256, -60, -45);
            mZip.AddFile("PreviewImage.png", png.ToBytes("png"));
        }

        /// <summary>
        /// Writes the setup plan: a PressBeam node (k = 0, upper tools) and a PressTable node (k =
        /// 1, lower tools), each with its tool tree from GetBTNodes, then the per-step stations.
        /// Ids run PressBeam, its subtree, PressTable, its subtree.
        /// </summary>
        void WriteSetupPlan()
        {
            using (new JBlock(J))
            {
                using (new JBlock(J, JBlock.E.None, "SetupPlan"))
                    for (var k = 0; k < 2; k++)
                    {
                        string kind = k == 0 ? "PressBeam" : "PressTable";
                        using (new JBlock(J, JBlock.E.None, kind))
                        {
                            // Each press node takes the next id before its children, so OutNode's
                            // ids follow it.
                            Set("$id", (++mID).ToString());
                            Set("$type", "Tat.Mmi.Base.Persistency.SetupPlan."
                                + "SerializableNode, Tat.Mmi.Base.Persistency");
                            using (new JBlock(J, JBlock.E.List, "ChildNodes"))
                            {
                                var nodes = GetBTNodes(k == 0);
                                foreach (var node in nodes)
                                    OutNode(node);
                            }
                            using (new JBlock(J, JBlock.E.None, "Mounting"))
                            {
                                // The beam socket carries a 180 rotation and the table socket
                                // none.
                                int rot = k == 0 ? 180 : 0;
                                Set("SocketId", $"({kind})(0,0,0)({rot},0,0)(0,0,0)");
                                Set("PlugId", $"({kind})(0,0,0)(0,0,0)(0,0,0)");
                                // Three translation values then a 3 x 3 rotation, here zero offset
                                // and identity. The local array flips the second and third axes, a
                                // 180-degree turn about the first axis, matching the beam's
                                // rotated socket; the table reuses the identity.
                                double[] mtxPose =
                                {
                                    0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1
                                };
                                double[] mtxLocal =
                                {
                                    0, 0, 0, 1, 0, 0, 0, -1, 0, 0, 0, -1
                                };
                                using (new JBlock(J, JBlock.E.None, "Pose"))
                                using (new JBlock(J, JBlock.E.List, "Values"))
                                    mtxPose.ForEach(f => Set(f));
                                using (new JBlock(J, JBlock.E.None, "LocalPoseForConsistencyCheck"))
                                using (new JBlock(J, JBlock.E.List, "Values"))
                                    (k == 0 ? mtxLocal : mtxPose).ForEach(f => Set(f));
                            }

                            // Press nodes are written with an empty InnerNodes list.
                            using (new JBlock(J, JBlock.E.List, "InnerNodes"))
                            {
                            }
                        }
                    }
                // Must follow the node output above, because station "$ref" values come from ids
                // OutNode stored in mMountIDMap.
                OutBendingStations();
                OutVersionInfo();

            }
            AddJson($"SetupPlan/mainsetupplan.json");
        }

        /// <summary>
        /// Stores the current JSON text under the given entry name, then clears J so the next
        /// section starts from an empty document.
        /// </summary>
        void AddJson(string name)
        {
            mZip.AddFile(name, J.ToString());
            J.Clear();
        }

        /// <summary>
        /// Appends a fixed VersionInfo object (format 2, program "1.0") to whichever object is
        /// open.
        /// </summary>
        void OutVersionInfo()
        {
            using (new JBlock(J, JBlock.E.None, "VersionInfo"))
                Set("FileFormatVersion", 2, "ProgramVersion", "1.0");
        }

        /// <summary>
        /// The key is a format pattern whose {0} becomes the axis letter. Point Y is written under
        /// X, Z under R and X under Z: "Speed{0}" with (1, 2, 3) yields SpeedX = 2, SpeedR = 3,
        /// SpeedZ = 1.
        /// </summary>
        void OutP3(string key, Point3 value)
        {
            Set(string.Format(key, 'X'), value.Y);
            Set(string.Format(key, 'R'), value.Z);
            Set(string.Format(key, 'Z'), value.X);
        }

        /// <summary>
        /// Writes an unnamed value, used for list items; unlike the keyed overload it skips the
        /// override lookup.
        /// </summary>
        void Set(object v1) => J.Set("", v1);

        void Set(string k1, object v1, string k2, object v2)
        {
            Set(k1, v1); Set(k2, v2);
        }

        void Set(string k1, object v1, string k2, object v2, string k3, object v3)
        {
            Set(k1, v1); Set(k2, v2); Set(k3, v3);
        }

        /// <summary>
        /// Every keyed write goes through here. If an override map is set and holds prefix + key,
        /// that value replaces the computed one; while gauge 1 is written, "StopStrategy" is looked
        /// up as "G1:StopStrategy".
        /// </summary>
        void Set(string key, object value)
        {
            if (mOverride is not null && mOverride.TryGetValue(mOverridePrefix + key, out var override_))
                value = override_;
            J.Set(key, value);
        }

        /// <summary>
        /// Writes one bending-step object. It maps the method to a control id, derives side
        /// lengths, allowances, press values and times from the op and its settings, and writes the
        /// backgauge fingers and angle-sensor configuration, all subject to the op's MiscData
        /// overrides.
        /// </summary>
        void OutBendStep(BendOp op)
        {
            string method = op.Method;
            // A method missing from mMethodMap leaves ctrl at its default of 0.
            _ = mMethodMap.TryGetValue(method, out int ctrl);
            bool hasCollisionIssues = false;
            if (method is "OpenHem" or "ClosedHem")
            {
                // Hems on a machine with a hem table or swivel hem unit, or with a spring hem Z
                // offset above 0.1, switch to control id 4 and are written with collisions
                // disregarded.
                if (mMC.HasHemTable || mMC.HasSwivelHemUnit || op.SpringHemDZ > 0.1)
                {
                    ctrl = 4;
                    hasCollisionIssues = true;
                }
            }
            var settings = op.Settings;
            // Settings are translated through the shared NC-writer maps, defaulting to 1 for bend
            // safety and 2 for step change when unmapped.
            int safety = BNCWriter.SafetyMap.SafeGet(settings
                .BendSafetyMethod, 1);
            int transition = BNCWriter.StepChangeMap.SafeGet(settings
                .BGTransition, 2);
            using (new JBlock(J, JBlock.E.None, ""))
            {
                // Overrides apply from here on for this op; the prefix is reset so earlier finger
                // prefixes cannot leak in.
                mOverride = op.MiscData;
                mOverridePrefix = "";
                using (new JBlock(J, JBlock.E.None, "BendingMethod"))
                {
                    Set(
                        "$type",
                        "Tat.Bending.Model.BendingProgram.PracticalBendingMethod, Tat.Bending.Model");
                    Set("BendControlId", ctrl);
                }

                // Form bends where the part does not move during forming are written 0.1 below the
                // internal angle, so 90 becomes 89.9.
                Set("BendingAngle", op.IntAngle - (op.IsFormBend && !op.PartMovesDuringForming
                    ? 0.1 : 0));
                Set("BendingAngleCorrection", settings.AngleCorrection,
                    "BendingPosition", (op.XPosition - mXCenter).Round(3));
                // Prebend links are written only when this op and its prebend op are both
                // non-flat; the number is the prebend's 1-based position in Ops, so the op at
                // index 2 gives 3.
                if (
                    op.Q.Prebend is not null
                    && !op.IsFlatBend
                    && !mTech.Ops.First(a => a.Q == op.Q.Prebend).IsFlatBend)
                {
                    int prev = mTech.Ops.IndexOf(a => a.Q == op.Q.Prebend);
                    if (prev != -1)
                        Set("PreBendingStepNumber", prev + 1);
                }
                var datums = op.BGData;
                // Surface index per gauge, 0 for a disengaged gauge. When the gauges move in Z
                // together and only one is engaged, the other takes its surface: gauge 0 engaged
                // on surface 2 and gauge 1 free gives [2, 2].
                var holExps = datums.Select(a => a.Engaged ? a.Surface : 0).ToArray();
                if (mMC.BGZTogether && datums[0].Engaged != datums[1].Engaged)
                {
                    int e = datums[0].Engaged ? 0 : 1, o = 1 - e;
                    holExps[o] = holExps[e];
                }
                const double minSideLength = 3;
                // Side length is the gauge Y position plus the surface's swing pullback plus half
                // the deduction, floored at 3 plus half the deduction. With deduction 2, Y 1 and
                // pullback 0.5: 1 + 0.5 + 1 = 2.5, raised to 4.
                double leftLen = datums[0].Position.Y
                        + op.Owner.Q.BGSurfaces[0][holExps[0]].SwingPullback
                        + op.Deduction / 2;
                double rightLen = datums[1].Position.Y
                        + op.Owner.Q.BGSurfaces[1][holExps[1]].SwingPullback
                        + op.Deduction / 2;
                double sideLen = minSideLength + op.Deduction / 2;
                if (leftLen < sideLen) leftLen = sideLen;
                if (rightLen < sideLen) rightLen = sideLen;
                Set("SideLengthLeft", leftLen.Round(4),
                    "SideLengthRight", rightLen.Round(4));
                Set("SideLengthCorrection", 0.0,
                    "SideLengthCorrectionLeft", 0.0,
                    "SideLengthCorrectionRight", 0.0);
                Set("SideLengthDimensioning", "Outer");

                using (new JBlock(J, JBlock.E.None, "BendingAidValues"))
                {
                    // Left and right aid objects share one shape; only the op fields chosen by
                    // side differ, and the speed setting is common.
                    foreach (var side in new[] { "Left", "Right" })
                    {
                        var left = side.StartsWith("Left");
                        using (new JBlock(J, JBlock.E.None, $"{side}BendingAid"))
                        {
                            Set("Active", left ? op.LBAEnabled : op.RBAEnabled);
                            Set("LiftAxisPosition", left ? op.LBALiftPos : op.RBALiftPos,
                                "SettingAngle", 0.0);
                            Set("SwingUpSpeed", settings.BAUpSpeed);
                        }
                    }
                    // The swing-down speed is written once, after both aid objects.
                    Set("SwingDownSpeed", settings.BADownSpeed);
                }
                string bl = "BendingLength";
                Set(bl, (op.XSpan.Length).Round(3));
                using (new JBlock(J, JBlock.E.None, "BendAllowance"))
                    Set("Value", (-op.DeductionBeldavex / 2).Round(4), "Source", 0, "Accuracy", 0);
                Set("BendGuardMode", safety,
                    "BoxHeight", op.BoxHeight);
                Set("StepChangeMode", transition,
                    "StepChangeDelay", settings.BGTransitionDelay);
                // Skipped ops stay in the list but are written with zero iterations.
                Set("CountIterations", op.IsSkipped ? 0 : op.BumpSteps);
                using (new JBlock(J, JBlock.E.None, "Crowning"))
                    Set("Value", 0.0, "CorrectionY1", 0.0, "CorrectionY2", 0.0);
                var info = mPart.Info;
                Set("LowerToolDisplacement", op.IAxisPosition, "LowerToolDisplacementUserCorrection", 0.0);

                // Non-hems use clamping point mode 0; hems use 1 on the two ECell kinds tested
                // below and 2 on any other cell.
                int clamp = 0;
                if (op.IsHem)
                {
                    var ecell = mTech.Q.BMachine.ECell;
                    bool isPromaECell = ecell is Flux.Sheaf.EBendCell.Proma_ECell or Flux.Sheaf.EBendCell.Proma_ECell_IR;
                    clamp = isPromaECell ? 1 : 2;
                }
                Set("ClampingPointMode", clamp);
                // Times are written as "00:00:" followed by the delay in seconds rounded to 3
                // places.
                Set("ClampingPointStopTime", $"00:00:{settings.RamPinchDelay.Round(3)}");
                // Force is clamped between the minimum tonnage (tonnage times its minimum factor)
                // and full tonnage, then rounded to 2 places: with tonnage 100 and factor 0.1, a
                // computed 3.456 becomes 10. The same value is written as press and user force.
                double force = Math.Round(op.BendingForce.Clamp(mMC.Tonnage * mMC.MinTonnageFactor,
                    mMC.Tonnage), 2);
                Set("PressForce", force,
                    "PressForceCorrection", 0.0,
                    "UserPressForce", force);
                Set("PressForceForCrowningCalculation", 0.0,
                    "PressMuteSpeed", settings.RamVPinch);
                // The spring hem Z offset is subtracted from the opening and added to the first
                // mute point.
                Set("Opening", op.OpenStrokeTr - (double)op.SpringHemDZ,
                    "UpperDeadPointStopTime", "00:00:00");
                Set("FastUpSpeed", settings.RamVOpen,
                    "Mute1", op.MutePosition + op.SpringHemDZ,
                    "Mute2", op.HemMutePoint);
                Set("FastDownSpeed", settings.RamVClosing,
                    "PenetrationDepth", op.IsFormBend ? op.PinchPoint - op.BendPoint : 0d);
                // Hems get a correction of minus twice the radius, so radius 0.5 gives -1.
                Set("PenetrationDepthCorrection", method is "OpenHem" or "ClosedHem" ? -2d * op.Radius : 0d);
                Set("StopTime", $"00:00:{settings.RamBendDelay.Round(3)}",
                    "PressSpeed", op.BendSpeed);
                Set("Decompression", settings.RamZDecompress,
                    "AutoDecompressionActive", settings.RamAutoDecompress);
                Set("DecompressionSpeed", settings.RamVDecompress);
                // Double-sheet bends add one sheet thickness; others get 0.
                Set("SheetThicknessCorrection", op.IsDoubleSheet ? info.Thickness : 0.0);
                // Springback is held in radians and written negated in degrees: 0.0349 rad becomes
                // about -2.0.
                Set("SpringbackAngle", -op.Springback * 180 / Math.PI, "SpringbackDistance", 0.0);
                Set("ParallelismY2", 0.0, "PenetrationDepthCalculationMethod", 0);
                Set("BackgaugeTraverseMode", (int)settings.BGMovePath);
                Set("BackgaugeRetractionMode", settings.BGParallelRetract ? 1 : 0);
                OutBGFingers(op);
                // Flat bends add the thickness minus the pinch point to the configured pinch
                // correction; others use the setting alone.
                Set("ClampingPointCorrection", op.IsFlatBend
                    ? settings.RamPinchCorrect + -op.PinchPoint + info.Thickness
                    : settings.RamPinchCorrect);
                Set("InclinedPositionCorrectionY1", 0.0,
                    "InclinedPositionCorrectionV", 0.0,
                    "InclinedPositionCorrectionY2", 0.0);
                Set("InclinedCorrectionCalculationMethod", 0, "CrowningCorrection", 0.0);
                // At most one of the three release flags is 1, matching the foot switch setting;
                // any other setting leaves all three at 0.
                Set("EnableFirstStrokeRelease", settings.FootSwitch == EFootSwitch.FSwitch1 ? 1 : 0,
                    "EnableSecondStrokeRelease", settings.FootSwitch == EFootSwitch.FSwitch2 ? 1 : 0,
                    "EnableThirdStrokeRelease", settings.FootSwitch == EFootSwitch.FSwitch1And2 ? 1 : 0);
                OutAngleSensorData(op);
                Set("AreCollisionsDisregarded", hasCollisionIssues);
            }
        }

        /// <summary>
        /// Writes the SensorsEnabled flag and an AcbConfiguration object. Locals start as a
        /// disabled configuration, and only methods beginning "ACB" or "LCB" fill them, either from
        /// disk channels and sensor positions or from the measurement count and positions of the
        /// op's ACB settings.
        /// </summary>
        void OutAngleSensorData(BendOp op)
        {
            bool acbEnable = false;
            bool y1Active = false, y2Active = false, vActive = false;
            int opMode = 1;
            int typebm = 0; // 0: Off, 1: Disk, 2: Wireless, 3: Laser
            int y1Module = 0, y2Module = 0, vModule = 0;
            int laserMethod = 0, prepStrategy = 0, removeStrategy = 0;
            double y1Pos = 0, y2Pos = 0, vPos = 0, triggerAngle = 0;
            int y1Front = 0, y1Rear = 0, y2Front = 0, y2Rear = 0, vFront = 0, vRear = 0;
            int preFront = 0, preRear = 0, postFront = 0, postRear = 0;
            string bg = op.Method;

            var cam = new Flux.BendCAMSettings(op.Q);
            double warnTol = cam.ACBWarnTolerance;
            // The error tolerance is never written below the warning tolerance.
            double errorTol = Math.Max(warnTol, cam.ACBErrorTolerance);

            // Speed mode is on only when the op's ACB has ACBSpeed set and the method ends in
            // "Identify"; when on, it forces opMode back to 1 further down.
            string speedModeOn = op.ACB is { ACBSpeed : true } && op.Method.EndsWith("Identify") ? "Enabled" : "Disabled";
            var ok = true;
            if (bg.StartsWith("ACB") || bg.StartsWith("LCB"))
            {
                acbEnable = true;
                var acb = op.ACB;
                // Operation mode 1 is the default, 4 for methods ending "Learned" and 3 for
                // "Corrected".
                if (bg.EndsWith("Learned")) opMode = 4;
                if (bg.EndsWith("Corrected")) opMode = 3;
                // Trigger angle is clamped between the internal bend angle and 180 and rounded to
                // one decimal.
                triggerAngle = acb.TriggerAngle.Clamp(op.IntAngle, 180).Round(1);
                if (op.ACBSystem == EACBSystem.Disk)
                {
                    typebm = op.UsingWireless ? 2 : 1;
                    var channels = op.ACBChannels;
                    var positions = SelectSensorPositions(op.BeldavexSensorXPos, channels);
                    // Positions are assigned only when there are no more channels than selected
                    // positions. A non-zero channel activates an axis: channel 0 feeds Y1 at the
                    // first position, channel 1 feeds Y2 at the last, channel 2 feeds V at the
                    // second, each relative to the X centre.
                    if (channels.Length <= positions.Length)
                    {
                        if ((y1Module = channels.SafeGet(0)) != 0)
                        {
                            y1Pos = positions[0] - mXCenter;
                            y1Active = true;
                        }
                        if ((y2Module = channels.SafeGet(1)) != 0)
                        {
                            y2Pos = positions.Final() - mXCenter;
                            y2Active = true;
                        }
                        if ((vModule = channels.SafeGet(2)) != 0)
                        {
                            vPos = positions[1] - mXCenter;
                            vActive = true;
                        }
                    }
                }
                else
                {
                    // Non-disk systems are typed 3 for laser; any other system keeps 0.
                    if (op.ACBSystem == EACBSystem.Laser)
                        typebm = 3;
                    // Active axes follow the measurement count: Y1 from 1, Y2 from 2 using
                    // position type equal to the count, V from 3 using type 2. With 3
                    // measurements, Y1 uses type 1, Y2 type 3 and V type 2; post-preparation uses
                    // type 4 whenever Y1 is active.
                    int count = acb.Measurements;
                    if (y1Active = count >= 1)
                    {
                        y1Front = GetSensorPosition(1, true);
                        preFront = 0;
                        y1Rear = GetSensorPosition(1, false);
                        preRear = 0;
                        postFront = GetSensorPosition(4, true);
                        postRear = GetSensorPosition(4, false);
                    }
                    if (y2Active = count >= 2)
                    {
                        y2Front = GetSensorPosition(count, true);
                        y2Rear = GetSensorPosition(count, false);
                    }
                    if (vActive = count >= 3)
                    {
                        vFront = GetSensorPosition(2, true);
                        vRear = GetSensorPosition(2, false);
                    }
                    // Laser method 1 means front and rear, 2 front only, 3 rear only; with neither
                    // on it stays 0 and is raised to 1 below.
                    if (acb.IsFrontOn)
                        laserMethod = acb.IsRearOn ? 1 : 2;
                    else if (acb.IsRearOn)
                        laserMethod = 3;
                    prepStrategy = acb.PrepSchedule;
                    removeStrategy = acb.RmvStrategy;

                    int GetSensorPosition(int type, bool front) => acb.GetPosition(type, front).RoundN();
                }
            }

            if (laserMethod == 0) laserMethod = 1;
            // On robotic techs the tilt-angle flag turns false when the routing's bend is
            // NoSupport.
            if (op.Tech.Robotic)
                ok = op.Routing.Bend != EBend.NoSupport;

            if (speedModeOn.EqualsIC("Enabled")) opMode = 1;
            // Keys and values are paired by index, 35 of each, so an entry added to one array
            // needs its partner at the same place. Each "$" becomes "Sensor", so "Is$Y1Active" is
            // written as "IsSensorY1Active"; the system type is repeated for the measuring type
            // and each of the three axes.
            var ss_ = new[]
            {
                    "TiltAngleControl",
                    "SpringBackAngle",
                    "ReferenceBendingStepNumber",
                    "$MeasuringType",
                    "$Type",
                    "Is$Y1Active",
                    "$Y1Type",
                    "$Y1ModuleId",
                    "$Y1Position",
                    "$Y1PositionFront",
                    "$Y1PositionRear",
                    "$Y1LaserMeasuringMethod",
                    "Is$Y2Active",
                    "$Y2Type",
                    "$Y2ModuleId",
                    "$Y2Position",
                    "$Y2PositionFront",
                    "$Y2PositionRear",
                    "$Y2LaserMeasuringMethod",
                    "Is$VActive",
                    "$VType",
                    "$VModuleId",
                    "$VPosition",
                    "$VPositionFront",
                    "$VPositionRear",
                    "$VLaserMeasuringMethod",
                    "Laser$PrePreparationPositionFront",
                    "Laser$PrePreparationPositionRear",
                    "Laser$PrePreparationStrategy",
                    "Laser$PostPreparationPositionFront",
                    "Laser$PostPreparationPositionRear",
                    "Laser$PostPreparationStrategy",
                    "TriggerAngleForAcbLaserBoxMoving",
                    "AngleQualityLimitWarning",
                    "AngleQualityLimitError"
                };
            var dd_ = new object[]
            {
                ok, -op.ACBSpringback, op.ACBRefBend,
                opMode, typebm,
                y1Active, typebm, y1Module, y1Pos, y1Front, y1Rear, laserMethod,
                y2Active, typebm, y2Module, y2Pos, y2Front, y2Rear, laserMethod,
                vActive, typebm, vModule, vPos, vFront, vRear, laserMethod,
                preFront, preRear, prepStrategy,
                postFront, postRear, removeStrategy,
                triggerAngle, warnTol, errorTol
            };
            Set("SensorsEnabled", acbEnable);
            using (new JBlock(J, JBlock.E.None, "AcbConfiguration"))
            {
                for (int i = 0; i < ss_.Length; i++)
                    Set(ss_[i].Replace("$", "Sensor"), dd_[i]);
                // AcbSpeed appears only when speed mode is on; otherwise the key is omitted.
                if (speedModeOn.EqualsIC("Enabled"))
                    Set("AcbSpeed", speedModeOn);
            }

            // A single position is returned unchanged. Otherwise one or two channels pick
            // positions by their 1-based channel numbers, and more channels keep all positions:
            // positions [a, b, c] with channels [1, 3] give [a, c].
            static double[] SelectSensorPositions(double[] positions, int[] channels)
            {
                if (positions.Length == 1) return positions;
                return channels.Length switch
                {
                    1 => new[] { positions[channels[0] - 1] },
                    2 => new[] { positions[channels[0] - 1], positions[channels[1] - 1] },
                    _ => positions
                };
            }
        }

        /// <summary>
        /// Writes one station per op, listing upper forming geometries from its punch mounts and
        /// lower ones from its die mounts. Each piece is written in the mount's PiecesBeldavexOrder
        /// with a geometry id string and a "$ref" to the node id OutNode recorded for it.
        /// </summary>
        void OutBendingStations()
        {
            using (new JBlock(J, JBlock.E.List, "BendingStations"))
                for (int i = 0; i < mTech.Ops.Length; i++)
                {
                    var op = mTech.Ops[i];
                    using (new JBlock(J, JBlock.E.None, ""))
                    {
                        Set("BendingStepIndex", i);
                        for (int j = 0; j < 2; j++)
                        {
                            bool u = j == 0;
                            // The side label is PUNCH or DIE, replaced by FOLDING for hems and by
                            // ZBENDING for Z bends; ZBENDING wins when both apply.
                            string side = u ? "PUNCH" : "DIE";
                            if (op.IsHem)
                                side = "FOLDING";
                            if (op.IsZBend)
                                side = "ZBENDING";
                            using (new JBlock(J, JBlock.E.List,
                                u ? "UpperFormingGeometries" : "LowerFormingGeometries"))
                                foreach (int k in u ? op.PunchMounts : op.DieMounts)
                                {
                                    var mount = mTech.Setup.Mounts[k];
                                    foreach (var piece in mount.PiecesBeldavexOrder)
                                        using (new JBlock(J, JBlock.E.None, ""))
                                        {
                                            // Die tools shift the Y part of the id by their
                                            // negated YShift; other tools use 0.
                                            double yShift = 0;
                                            if (mount.Tool.Q is Flux.BDie bdq)
                                                yShift = -bdq.YShift;
                                            Set("Id", $"({side})("
                                                + $"{yShift.ToS(3)},{mount.Tool.Height.ToS(3)},0)(0,0,0)"
                                                + $"(0,0,{piece.Length.ToS(3)})");
                                            using (new JBlock(J, JBlock.E.None, "Node"))
                                            {
                                                // Looks up the piece under its mount index first,
                                                // then under -1 with the same piece number. If both
                                                // fail, TryGetValue leaves nd at 0 and "0" is
                                                // written.
                                                if (!mMountIDMap.TryGetValue(
                                                    $"{mount.Index}.{piece.No}", out int nd))
                                                    mMountIDMap.TryGetValue(
                                                    $"-1.{piece.No}", out nd);
                                                Set("$ref", nd.ToString());
                                            }
                                        }
                                }
                        }
                    }
                }
        }

        /// <summary>
        /// Writes one object per backgauge (0 then 1), with calculated positions, user offsets,
        /// increments, speeds and three retraction steps, all under the override prefix "G{i}:".
        /// </summary>
        void OutBGFingers(BendOp op)
        {
            using (new JBlock(J, JBlock.E.List, "BackgaugeFingerValues"))
            {
                var settings = op.Settings;
                float y2 = settings.BGY2Speed;
                // On the T5Axis system the Y2 speed is clamped to the range 10 to 200.
                if (mMC.BGSystem == "T5Axis")
                    y2 = y2.Clamp(10, 200);
                var holDatums = op.BGData;
                var holExps = holDatums.Select(a => a.Engaged ? a.Surface : 0).ToArray();
                // Actual NC surfaces sit alongside the expected ones and follow the same copy rule
                // when the gauges move in Z together and only one is engaged.
                var holActs = holDatums.Select(a => a.Engaged ? a.NCSurface : 0).ToArray();
                if (mMC.BGZTogether && holDatums[0].Engaged != holDatums[1].Engaged)
                {
                    int e = holDatums[0].Engaged ? 0 : 1, o = 1 - e;
                    holExps[o] = holExps[e];
                    holActs[o] = holActs[e];
                }
                for (int i = 0; i < 2; i++)
                {
                    var datum = holDatums[i];
                    var pos = datum.Position;
                    mOverridePrefix = $"G{i}:";
                    var ra = datum.RetractPath;
                    using (new JBlock(J, JBlock.E.None, ""))
                    {
                        // The calculated X axis takes the datum's Y and the Z axis its
                        // centre-relative X, the same axis swap OutP3 applies.
                        Set("CalculatedXAxisPosition", pos.Y);
                        var surf = op.Q.Owner.BGSurfaces[i][holExps[i]];
                        Set("RAxisStopStrategyOffset", -surf.GetZPosition());
                        Set("CalculatedZAxisPosition", (pos.X - mMC.NCXCenter).Round(3));
                        Set("StopStrategy", holActs[i]);
                        // The X offset measures from the bend's near end (span minimum for gauge
                        // 0, maximum for gauge 1), then moves to the surface edge: half the flat
                        // surface width from its centre, or the finger radius from its second
                        // centre.
                        double xPos = datum.Position.X - (i == 1 ? op.XSpan.Max : op.XSpan.Min);
                        if (surf is Flux.FlatBGSurfDef fsd)
                            xPos += i == 0 ? fsd.Cen.X - fsd.DX / 2 : fsd.Cen.X + fsd.DX / 2;
                        if (surf is Flux.FingerBGSurfDef ffsd)
                            xPos += i == 0 ? ffsd.Cen2.X + ffsd.Rad2 : ffsd.Cen2.X - ffsd.Rad2;
                        // The Z offset is datum Z minus die height, plus the spring hem offset and
                        // the surface's Z position.
                        double zPos = datum.Position.Z - op.DieHeight
                            + op.SpringHemDZ + surf.GetZPosition();

                        double deduction = op.Deduction / 2;
                        double minLen = 3 + deduction;
                        double len = datum.Position.Y + surf.SwingPullback + deduction;
                        // A Y offset is used only when the side length falls below 3 plus half the
                        // deduction. With deduction 2, Y 1 and pullback 0.5: the length 2.5 is
                        // under 4, so the offset is 1 - 4 + 1 = -2.
                        double yPos = len < minLen ? pos.Y - minLen + deduction : 0;
                        // After the axis swap, XAxisUserOffset carries yPos, RAxisUserOffset zPos
                        // and ZAxisUserOffset xPos.
                        OutP3("{0}AxisUserOffset",
                            new(xPos.Round(3), yPos.Round(3), zPos.Round(3)));
                        OutP3("Increment{0}",
                            new(0, op.BGYIncrement.Round(3), 0));
                        // Gauge 0 uses the Y1 and Z1 speeds, gauge 1 the clamped Y2 speed and Z2.
                        OutP3("Speed{0}",
                            new(settings.BGXSpeed, i == 0 ? settings
                            .BGY1Speed : y2, i == 0 ? settings.BGZ1Speed : settings.BGZ2Speed)
                            );
                        for (int j = 0; j < 3; j++)
                        {
                            double yRetract = ra[j].Y;
                            // A retraction is pulled back 0.1 when, rounded to 0.1, it reaches the
                            // gauge's Y stroke maximum: with maximum 600, Y 550, offset 0 and
                            // retraction 50, the sum is 600, so 49.9 is written.
                            if ((yRetract + pos.Y + yPos).Round(1)
                                    >= mMC.Gauges[i].Stroke.YMax.Round(1))
                                yRetract -= 0.1;
                            // This adj fixes Beldavex program run error...
                            OutP3(new[] { "First", "Second", "Third" }[j]
                                + "StepRetraction{0}",
                                new(ra[j].X, yRetract, ra[j].Z));
                        }
                    }
                    // Clears the prefix so keys written after the fingers are looked up without a
                    // gauge prefix.
                    mOverridePrefix = "";
                }
            }
        }

        /// <summary>
        /// Recursively writes a tool-tree node: its id and type tag, tool and segment data for
        /// non-complex and piece nodes, child nodes, mounting sockets and poses, then inner nodes.
        /// </summary>
        void OutNode(BeldavexBTNode node)
        {
            BendMount mount = null;
            using (new JBlock(J, JBlock.E.None, ""))
            {
                Set("$id", (++mID).ToString());
                // Defaults to the compound tool node type; complex nodes use the compound node
                // type and pieces the tool node type, with piece taking precedence if both are
                // set.
                string type1 = "SerializableBendingToolCompoundNode";
                if (node.IsComplex)
                    type1 = "SerializableCompoundNode";
                if (node.IsPiece)
                    type1 = "SerializableBendingToolNode";
                Set("$type", $"Tat.Mmi.Base.Persistency.SetupPlan.{type1}, Tat.Mmi.Base.Persistency");
                if (!node.IsComplex)
                {
                    mount = node.PlugMount;
                    string s = mount.Tool.OrderNo ?? "";
                    Set("BendingToolUniqueId", $"{mount.CodeToolName} ({s})");
                }
                if (node.IsPiece)
                {
                    // The segment type value comes from mPieceMap keyed by the piece's WZGArt.
                    using (new JBlock(J, JBlock.E.None, "BendingToolSegment"))
                        Set("Length", node.PlugLength
                            , "BendingToolSegmentTypes"
                            , mPieceMap.SafeGet(node.Piece.WZGArt));
                    string s1 = node.Piece.OrderNo ?? "";
                    // The sensor pair loses its "/WL" and "/ZM" parts and is joined with "+" only
                    // when both parts are present: order "A1" with sensor "S2/WL" gives "A1+S2".
                    string s2 = (node.Piece.SensorPair ?? "").Replace("/WL", "").Replace("/ZM", "");
                    string s = s1;
                    if (!s1.IsBlank() && !s2.IsBlank())
                        s += "+" + s2;
                    /* Beldavex pre 2021.1: order number splitting irregularly handled.
                     * Don't know whether it'll start showing on serial number if set
                     * to s1 or will continue to ignore serial number when setting s.
                     * This'll cause measurement problems as comb name assignment is
                     * based on serial number
                    */
                    Set("OrderNumber", s);
                    // Recorded before the child nodes are written, so mID still holds this node's
                    // own id; OutBendingStations reads it back by mount index and piece number.
                    mMountIDMap[$"{mount.Index}.{node.Piece.No}"] = mID;
                }
                using (new JBlock(J, JBlock.E.List, "ChildNodes"))
                    node.ChildNodes.ForEach(OutNode);
                using (new JBlock(J, JBlock.E.None, "Mounting"))
                {
                    Set("SocketId", $"({node.ParentSocketName})"
                        + node.SocketInfo);
                    Set("PlugId", $"({node.ParentPlugName})"
                        + node.PlugInfo);
                    for (int j = 0; j < 2; j++)
                        using (new JBlock(J, JBlock.E.None, j == 0 ? "Pose" : "LocalPoseForConsistencyCheck"))
                        using (new JBlock(J, JBlock.E.List, "Values"))
                        {
                            var m3 = j == 0 ? node.PoseTransform : node.LocalPoseTransform;
                            // Translation comes first (X and Y rounded to 3 places, Z to 1), then
                            // the nine rotation entries unrounded.
                            double[] res =
                            {
                              m3.DX.Round(3), m3.DY.Round(3), m3.DZ.Round(1),
                              m3.M11, m3.M12, m3.M13,
                              m3.M21, m3.M22, m3.M23,
                              m3.M31, m3.M32, m3.M33,
                            };
                            res.ForEach(f => Set(f));
                        }
                }
                using (new JBlock(J, JBlock.E.List, "InnerNodes"))
                    node.InnerNodes.ForEach(OutNode);
            }
        }

        /// <summary>
        /// Builds the tool trees for one side. Mounts overlapping a hem block are dropped as
        /// cluster seeds; each remaining unprocessed mount seeds a cluster of X-overlapping mounts
        /// from the whole side, which is split into Z stacks and built into one node.
        /// </summary>
        public List<BeldavexBTNode> GetBTNodes(bool upper)
        {
            var kind = upper;
            var setup = mTech.Setup;
            var mounts = setup.Mounts.Where(a => a.Q.IsUpper == kind).ToList();
            var blocks = mounts.Where(a => a.Tool.Q.SplFlavor == Flux.BTool.ESplFlavor.HemBlock).ToList();

            // Grows an X range from the seed's span. Each round replaces it with the range
            // covering every mount overlapping it, and it stops when the length no longer changes
            // or the result is empty. Both the seed and every span are inflated by -0.1 before
            // use.
            BendMount[] GetCluster(ImmutableArray<BendMount> mounts, BendMount n)
            {
                DRange xs = n.XSpan.InflatedL(-0.1);
                while (true)
                {
                    var t = new DRange(mounts.Where(a => a.XSpan.Overlaps(xs)).Select(a => a.XSpan.InflatedL(-0.1)));
                    if (t.Length.EQ(xs.Length) || t.IsEmpty)
                        break;
                    xs = t;
                }
                return mounts.Where(a => a.XSpan.Overlaps(xs)).ToArray();
            }

            foreach (var block in blocks)
            {
                // These non-hem neighbours are removed only from the seed list; the cluster search
                // below uses all mounts of the side, so they still join the hem block's cluster.
                var neighbours = mounts.Where(a => a.XSpan.Overlaps(block.XSpan) && a.Tool.Q.SplFlavor != Flux.BTool.ESplFlavor.HemBlock).ToArray();
                mounts.RemoveRange(neighbours);
            }

            var list = new List<BeldavexBTNode>();
            // Mounts already placed in a cluster cannot seed another, so each cluster yields one
            // node.
            var processed = new HashSet<BendMount>();
            foreach (var mount in mounts)
            {
                if (!processed.Contains(mount))
                {
                    var ca = GetCluster(setup.Mounts.Where(a => a.IsUpper == upper).ToIArray(), mount);
                    processed.AddRange(ca);
                    var stacks = GetBMStacks(ca);
                    var node = GetBTNode(stacks);
                    list.Add(node);
                }
            }
            return list;
        }

        /// <summary>
        /// Splits a cluster into stacks by mount Z level, walking upper tools from high Z down and
        /// lower tools from low Z up. A groupable level starts a new stack unless it falls within
        /// the Z window of the pending accumulation, which it then joins. Ungroupable levels always
        /// accumulate, so only accumulations started by an ungroupable level can absorb a groupable
        /// one.
        /// </summary>
        List<BendMount[]> GetBMStacks(BendMount[] mounts)
        {
            var grpMnts = mounts.GroupBy(a => a.MountPt.Z);
            bool upper = mounts.First().IsUpper;
            if (upper)
                grpMnts = grpMnts.OrderByDescending(a => a.Key);
            else
                grpMnts = grpMnts.OrderBy(a => a.Key);
            var l = new List<BendMount[]>();
            // Z of the last level that started its own stack; the window for joining is measured
            // from it.
            double e = 0;
            var nums = new List<BendMount>();
            foreach (var item in grpMnts)
            {
                var curra = item.ToList();
                if (CanGroup(curra))
                {
                    bool ok = false;
                    if (nums.Count > 0)
                    {
                        // The window bounds are e + tallest - 5 and e + 5, with tallest and margin
                        // negated for upper tools. For e = 0 and tallest 100 the bounds are 95 and
                        // 5 for lower tools, and -95 and -5 for upper ones.
                        double tallest = nums.Max(a => a.Tool.Height);
                        double margin = 5;
                        if (upper)
                        {
                            tallest = -tallest;
                            margin = -margin;
                        }
                        double a1 = e + tallest - margin;
                        double a2 = e + margin;
                        ok = item.Key.Between(a1, a2);
                    }
                    if (ok)
                        nums.AddRange(curra);
                    else
                    {
                        if (nums.Count > 0)
                        {
                            l.Add(nums.ToArray());
                            nums.Clear();
                        }
                        l.Add(curra.ToArray());
                        // Only a level that starts its own stack moves e; levels joining the
                        // accumulation leave it unchanged.
                        e = item.Key;
                    }
                }
                else
                {
                    nums.AddRange(curra);
                }
            }
            // Flushes a trailing accumulation as the last stack.
            if (nums.Count > 0)
            {
                l.Add(nums.ToArray());
            }
            return l;
        }

        /// <summary>
        /// True for a single mount, and for an empty list since All has nothing to test. Otherwise
        /// all mounts must share the first one's tool Guid and Z (and flip state when considerFlip
        /// is set), or every mount's tool stack must contain a DV holder.
        /// </summary>
        bool CanGroup(IList<BendMount> mounts, bool considerFlip = false)
        {
            if (mounts.Count == 1)
                return true;
            if (mounts.All(a => a.Tool.Guid == mounts[0].Tool.Guid && a.MountPt.Z.EQ(mounts[0].MountPt.Z)
                && (!considerFlip || a.IsFlipped == mounts[0].IsFlipped)))
                return true;
            return mounts.All(a => a.ToolStack.Any(b => b.Tool.SplFlavor == BTool.ESplFlavor.DVHolder));
        }

        /// <summary>
        /// Turns the stacks into a chain. The first stack's first node is the root, and each later
        /// stack's nodes become children of the previous stack's first node. Stacks [A], [B, C],
        /// [D] give root A with children B and C, and D under B.
        /// </summary>
        BeldavexBTNode GetBTNode(List<BendMount[]> stacks)
        {
            BeldavexBTNode[] GetNodes(BendMount[] mnts)
            {
                // Hem blocks are excluded here and attached only as children of the mounts they
                // overlap at the same Z.
                var b = mnts.Where(a => a.Tool.SplFlavor != BTool.ESplFlavor.HemBlock).ToArray();
                if (b.Length > 1)
                {
                    // Several groupable mounts with no adapter among them are split into one node
                    // per mount through single-mount recursion.
                    if (b.All(a => a.Tool is not BAdapter) && CanGroup(b))
                    {
                        return b.SelectMany(a => GetNodes(new[] { a })).ToArray();
                    }
                }
                if (CanGroup(b, true))
                {
                    // Groupable mounts become one simple node built from -1 copies sorted by X.
                    // Pieces are laid out around the midpoint between the first and last X, so
                    // mounts at 100 and 300 use 200.
                    var mntsOrd = b
                        .Select(a => new BendMount(a.Q, -1))
                        .OrderBy(a => a.XPosition).ToArray();
                    var node0 = new BeldavexBTNode(BeldavexBTNode.EType.Simple,
                        mntsOrd, mntsOrd, mntsOrd, null);
                    double midPos = (mntsOrd.First().XPosition + mntsOrd.Last().XPosition) / 2.0;
                    foreach (var bm in b)
                    {
                        BeldavexBTNode.PopulatePieces(node0, bm, midPos);
                        var hems = mnts.Where(a => a.MountPt.Z.EQ(bm.MountPt.Z) && a.XSpan.Overlaps(bm.XSpan)
                            && a.Tool.SplFlavor == BTool.ESplFlavor.HemBlock);
                        foreach (var hbm in hems)
                        {
                            mntsOrd = new[] { new BendMount(hbm.Q, -1) };
                            // Each overlapping hem block becomes its own simple child, and the
                            // parent is flagged as having a hem block at its plug.
                            var nda = new BeldavexBTNode(BeldavexBTNode.EType.Simple,
                                mntsOrd, mntsOrd, mntsOrd, null);
                            node0.HasHemBlockAtPlug = true;
                            node0.AddChild(nda);
                            BeldavexBTNode.PopulatePieces(nda, hbm, hbm.XPosition);
                        }
                    }
                    return new[] { node0 };
                }
                bool upper = b[0].IsUpper;
                var botMnt = b.MinBy(a => a.MountPt.Z);
                var topMnt = b.MaxBy(a => a.MountPt.Z);
                // Ungroupable mounts form a compound node. For upper tools the sockets are mounts
                // whose lower end (Z minus height) matches the lowest mount's, and the plugs are
                // those at the top Z; for lower tools the sockets' upper ends match the highest
                // mount's and the plugs are at the bottom Z.
                var socs = b.Where(a => (a.MountPt.Z - a.Tool.Height).EQ(botMnt.MountPt.Z - botMnt.Tool.Height)).ToArray();
                var plugs = b.Where(a => a.MountPt.Z.EQ(topMnt.MountPt.Z)).ToArray();
                if (!upper)
                {
                    socs = b.Where(a => (a.MountPt.Z + a.Tool.Height).EQ(topMnt.MountPt.Z + topMnt.Tool.Height)).ToArray();
                    plugs = b.Where(a => a.MountPt.Z.EQ(botMnt.MountPt.Z)).ToArray();
                }
                var node1 = new BeldavexBTNode(BeldavexBTNode.EType.Compound, plugs, socs, b, null);
                double zPos = (b[0].IsUpper ? topMnt : botMnt).MountPt.Z;

                // Each mount at the plug level, taken in descending X, is restacked with the
                // mounts overlapping it at other levels and built recursively as an inner node of
                // the compound.
                var levelMnts = b.Where(a => a.MountPt.Z.EQ(zPos)).OrderByDescending(a => a.MountPt.X);
                foreach (var mount in levelMnts)
                {
                    var clust = b.Where(a => a.XSpan.Overlaps(mount.XSpan) && !a.MountPt.Z.EQ(mount.MountPt.Z));
                    var plgPoole = GetBMStacks(clust.Concat(mount).ToArray());
                    node1.AddInner(GetBTNode(plgPoole));
                }
                return new[] { node1 };
            }
            var node = GetNodes(stacks.First()).First();
            var root = node;
            foreach (var mnts in stacks.Skip(1))
            {
                var nodes = GetNodes(mnts);
                nodes.ForEach(a => node.AddChild(a));
                node = nodes.First();
            }
            return root;
        }

        /// <summary>
        /// Translates the machine's BG system name into the backgauge type written when no explicit
        /// "BGType" extra is set.
        /// </summary>
        static readonly Dictionary<string, string> mBGMap = new()
        {
            ["T6Axis"] = "SixAxis",
            ["T2Axis"] = "TwoAxis",
            ["T4Axis"] = "FourAxis",
            ["T5Axis"] = "FiveAxis"
        };

        /// <summary>
        /// Second-stage material renames applied after the machine's own map; names not listed pass
        /// through.
        /// </summary>
        static readonly Dictionary<string, string> mMatlMap = new()
        {
            ["1.4301"] = "X5CrNi1810",
            ["QStE380TM"] = "1.8900"
        };

        /// <summary>
        /// Bending method to control id; methods not listed get 0, and hems may be forced to 4 in
        /// OutBendStep.
        /// </summary>
        static readonly Dictionary<string, int> mMethodMap = new()
        {
            ["Coining"] = 4,
            ["ZBend"] = 4,
            ["OpenHem"] = 2,
            ["ClosedHem"] = 3,
            ["ZBendCoining"] = 4,
            ["FormBend"] = 0
        };

        /// <summary>
        /// Piece WZGArt code to the segment type value written with each piece node.
        /// </summary>
        static readonly Dictionary<int, int> mPieceMap = new()
        {
            [16] = 0,
            [17] = 1,
            [18] = 2,
            [19] = 256,
            [21] = 256,
            [20] = 16,
            [24] = 512,
            [22] = 2048,
            [26] = 4096
        };
    }
}
