/*
 * Reads a press brake's XML parameter, preference and tool files from a fixed exchange folder, and
 * from them sets the application's units, language, current machine and tool inventories. Exec
 * checks permits, then runs environment, machine and tool setup in that order. The preferences
 * document kept in mEnvironment is later used by machine matching to choose between several
 * candidate models. Tool loading reads the tool map of the machine chosen just before it. Most
 * failures are reported as FX.Out warnings and end in 0 or false instead of an exception; a
 * failure while loading the tool libraries is not caught and propagates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using System.Data;
using System.Xml.Linq;
using System.Net.NetworkInformation;
using System.Collections.Immutable;
using System.Collections.Concurrent;
using System.Reflection;
using static Flux.Sheaf;


namespace Flux
{
    public class SyrerelInit
    {
        public static string MachineTypeDesc = "B36";
        /// <summary>
        /// Does nothing unless the SFSyrerel permit is set. The order matters: the environment must
        /// load first so mEnvironment can settle ties in InitializeMachine, and tools come last
        /// because LoadToolsFromFolder reads BendMachine.Default.ToolMap. Demo counting is only
        /// switched on when the ValdanoDemo permit is granted as well.
        /// </summary>
        public void Exec()
        {
            if (!Permit.SFSyrerel)
                return;
            FX.FileDialogWhitelist = new[] { "C:\\xChange\\TecZoneBend" };
            InitializeEnviroment();
            InitializeMachine();
            InitializeTools();

            if (!Permit.ValdanoDemo)
                return;

            OEMDemoOption.CountingNC = true;

            OEMDemoOption.CheckValidity();
        }

        /// <summary>
        /// Arrays indexed by side (0 and 1). Entries stay null until PrepareForToolInit fills them;
        /// LoadToolsFromFolder picks the slot from each tool's Owner.Id, so that id must be 0 or 1.
        /// </summary>
        readonly BToolLibrary[] mLibrary = new BToolLibrary[2];
        readonly BToolList[] mInventory = new BToolList[2];
        /// <summary>
        /// Builds a new immutable array on each call; the BToolList objects inside are the same
        /// ones this instance keeps filling.
        /// </summary>
        public ImmutableArray<BToolList> Inventory => ImmutableArray.CreateRange(mInventory);

        /// <summary>
        /// Returns the matched machine id, or 0 when the file is missing or unreadable, no single
        /// model matches, the model's machine.curl is missing, or writing the configuration fails.
        /// testDir replaces the data folder only while BA.Testing is set.
        /// </summary>
        public int InitializeMachine(
            string xmlFile = null,
            string testDir = null
        )
        {
            string syrerelMachineCode;
            int tonnage;
            double tableLength;
            double openHeight;
            int backgaugeAxis;
            int upperType;
            int lowerType;
            bool pcss;
            bool wireless;
            bool laser;
            bool fastPress;
            bool iAxis;
            bool safetyTouch;
            bool isTandem;
            // Pre-set because it is only assigned for tandem machines but is read by the matching
            // code in either case.
            bool tandemLeft = false;
            List<string> axis;
            List<string> BendAids;

            if (xmlFile == null)
                xmlFile = "C:\\xChange\\TecZoneBend\\Config\\machineparameters.dld";

            // Returning here leaves the currently loaded machines untouched; Machine.UnloadAll is
            // only reached after a model has been matched.
            if (!File.Exists(xmlFile))
            {
                FX.Out(EOut.Warning, 8567);
                return 0;
            }

            try
            {
                // Any exception while reading, such as a looked-up element lacking the expected
                // attribute, is caught below and reported, ending with 0.
                XDocument doc = XDocument.Load(xmlFile);
                syrerelMachineCode = GetS(doc, "MachineName", "value");
                OEMDemoOption.MCNumber = syrerelMachineCode;
                tonnage = GetS(doc, "ForceMaximum", "value").ToInt();
                tableLength = GetS(doc, "TotalMachineLength", "value").ToDouble();
                openHeight = GetS(doc, "YMaximum", "value").ToDouble();
                upperType = GetSByName(doc, "Parameter", "Name", "TYPE_TC_UPPER", "Value").ToInt();
                lowerType = GetSByName(doc, "Parameter", "Name", "TYPE_TC_LOWER", "Value").ToInt();
                pcss = GetS(doc, "PCSSConfiguration", "value").ToInt() == 1;
                // Wireless and laser compare the raw text against "1.0" exactly, so a value
                // written as "1" reads as false.
                wireless = GetSByName(doc, "Parameter", "Name", "CFG_ACB_WIRELESS", "Value") == "1.0";
                laser = GetSByName(doc, "Parameter", "Name", "CFG_ACB_LASER", "Value") == "1.0";
                // Fast pressing is a strict comparison: a maximum speed of 12.5 gives true, 11.0
                // gives false.
                fastPress = GetS(doc, "MaximumPressingSpeed", "value").ToDouble() > 11.0;

                // The axis list holds only the auxiliary axes whose State starts with "1.0";
                // GetBackgaugeAxis turns it into 2, 4, 5 or 6, which ConvertBG later maps to a
                // backgauge system.
                axis = GetAvailableAxis(GetSub(doc, "AuxiliaryAxes"));
                backgaugeAxis = GetBackgaugeAxis(axis);
                safetyTouch = GetMultiAxisBG(doc);

                //other info from syrerel machine parameters
                iAxis = GetSByName(doc, "Axis", "Name", "I", "State").ToInt() == 1;
                BendAids = GetBendingAids(doc);

                // GetSByName finds a Module whose DMIdentifier value is exactly "10" and reads
                // back that same element, so the result is 10 when such a module exists and ""
                // otherwise.
                isTandem = GetSByName(doc, "Module", "DMIdentifier", "10", "DMIdentifier").ToInt() == 10;
                if (isTandem)
                {
                    // The tandem side is left only when B_TANDEM_MASTER reads exactly "1.0"; any
                    // other value selects the right-hand variant during matching.
                    tandemLeft = GetSByName(doc, "Parameter", "Name", "B_TANDEM_MASTER", "Value") == "1.0";
                }

                safetyTouch = false;
            }
            catch
            {
                FX.Out(EOut.Warning, 8568);
                return 0;
            }

            // A direct name match wins over the attribute matching; the first model whose name
            // contains the code is taken, and an empty code skips the name match.
            MCIndex selectMC = syrerelMachineCode.IsBlank() ? null : Machine.Available.Where(m => m.Name.Contains(syrerelMachineCode)).FirstOrDefault();
            // An Id that is missing, or no name match at all, gives 0, which sends control into
            // the attribute matching below.
            int syrerelID = selectMC?.Id?.ToInt() ?? 0;

            // Match (tonnage, open height, backgauge type)
            if (syrerelID == 0)
            {
                try
                {
                    // Candidates come from the available models whose NCName, lowercased and with
                    // spaces removed, contains the fixed family text; each filter below then
                    // narrows this list in place.
                    var matcheds = Machine.Available.Where(m => m.NCName.ToLower().Replace(" ", "").Contains("trubend8")).Select(bm => bm as BMCIndex).ToList();
                    // Models whose Id starts with "32" are excluded before any parameter
                    // comparison.
                    matcheds.RemoveIf(m => m.Id.StartsWith("32"));
                    matcheds.KeepIf(m => m.Tonnage.EQ(tonnage));
                    // The stroke (OpenHeight minus ClosedHeight) must fall in a window from 50
                    // below to 1 above YMaximum; for YMaximum 615 that is 565 to 616.
                    matcheds.KeepIf(m => (m.OpenHeight - m.ClosedHeight).Between(openHeight - 50, openHeight + 1));
                    // ConvertBG throws for counts other than 2, 4, 5 and 6, but GetBackgaugeAxis
                    // only returns those values.
                    matcheds.KeepIf(m => m.BGSystem == ConvertBG(backgaugeAxis));
                    // Table length is compared with exact equality, so the catalogue value must
                    // match the parameter file exactly.
                    matcheds.KeepIf(m => m.TableLength == tableLength);
                    // Upper type 1 drops "/HD" models, type 2 keeps only them, and any other value
                    // leaves the list as it is.
                    switch (upperType)
                    {
                        case 1:
                            matcheds.RemoveIf(m => m.NCName.Contains("/HD"));
                            break;
                        case 2:
                            matcheds.KeepIf(m => m.NCName.Contains("/HD"));
                            break;
                    }

                    // Tandem machines keep only "TA-L" or "TA-R" names and then the one side given
                    // by tandemLeft; non-tandem machines lose every tandem-named model.
                    if (isTandem)
                    {
                        matcheds.KeepIf(m => m.NCName.Contains("TA-L") || m.NCName.Contains("TA-R"));
                        if (tandemLeft)
                            matcheds.KeepIf(m => m.NCName.Contains("TA-L"));
                        else
                            matcheds.KeepIf(m => m.NCName.Contains("TA-R"));
                    }
                    else
                        matcheds.RemoveIf(m => m.NCName.Contains("TA-L") || m.NCName.Contains("TA-R"));

                    // 핑거 S, M, L 선택 기준
                    if (matcheds.Count > 1 && mEnvironment != null)
                    {
                        // The SpecialFinger preference is compared with the BGName stored in each
                        // remaining candidate's machine.curl; a blank preference leaves all
                        // candidates in place.
                        var fk = GetS(mEnvironment, "SpecialFinger", "value");
                        if(!fk.IsBlank())
                            matcheds.RemoveIf(m => GetBGName(m.Id) != fk);
                    }

                    // Zero or several survivors leave syrerelID at 0, which is then reported as
                    // unmatched.
                    if (matcheds.Count == 1)
                    {
                        syrerelID = matcheds[0].Id.ToInt();
                    }
                }
                catch
                {
                    FX.Out(EOut.Warning, 8569);
                    return 0;
                }
            }

            // Reached both when the name match and the attribute match found nothing and when the
            // attribute match left more than one model.
            if (syrerelID == 0)
            {
                FX.Out(EOut.Warning, 8569);
                return 0;
            }

            // Create Machine Configuration
            try
            {
                var dir = (BA.Testing && testDir != null ? testDir : FX.DataDir) + @"/Machine/" + syrerelID;
                // The machine.curl check runs before UnloadAll, so a missing definition leaves the
                // previously loaded machines in place.
                if (!BA.ExistsRead($"mc:{syrerelID}/machine.curl"))
                {
                    FX.Out(EOut.Error, 1043, syrerelID);
                    return 0;
                }
                Machine.UnloadAll();

                // The default bend safety method follows safetyTouch: DeltaB when it is set,
                // DeltaT otherwise.
                FX.Settings.Bend.OpDefault.BendSafetyMethod = safetyTouch ? Sheaf.EBendSafety.DeltaB : EBendSafety.DeltaT;

                // Called with the target folder before options.ini is opened for writing inside
                // it.
                FX.SetMarker(dir, true);

                // The file is overwritten on each run. Version is written as 4, and the flags as 1
                // or 0, except IAxis, which is written as 2 when present.
                using (StreamWriter writer = new StreamWriter(dir + @"/options.ini"))
                {
                    writer.WriteLine("[Data]\r\nVersion={0}\r\nBendGuard={1}\r\nACBWireless={2}", 4,
    pcss ? 1 : 0,
    wireless ? 1 : 0
    );

                    writer.WriteLine("ACBLaser={0}\r\nIAxis={1}\r\nFastPressSpeed={2}", 
    laser ? 1 : 0,
    iAxis ? 2 : 0,
    fastPress ? 1 : 0
);

                    // Keys are numbered in list order, so a machine with only a right bend aid
                    // writes it as BendAid0.
                    for (int i = 0; i < BendAids.Count; i++)
                        writer.WriteLine($"BendAid{i}={BendAids[i]}");
                }

                Directory.CreateDirectory(FX.DataDir + "/Recent");
                // In testing mode the default machine and the installed list stay unchanged; only
                // the files and the settings are written.
                if (!BA.Testing)
                {
                    BendMachine.Default = BendMachine.Get(syrerelID.ToString());
                    AddInstalled(BendMachine.Default.Id);
                    // When the machine definition names a TandemMC partner, that partner is
                    // installed and recorded as well.
                    if (BendMachine.Default.Extra.TryGetValue("TandemMC", out var tandemID))
                    {
                        Machine.Install(tandemID, false);
                        AddInstalled(tandemID);
                    }
                }

                FX.SaveSettings();

                // Settings are saved before ConfigChanged is raised, so listeners see the stored
                // configuration.
                Hub.ConfigChanged.Invoke();
            }
            catch
            {
                FX.Out(EOut.Warning, 1044);
                return 0;
            }

            return syrerelID;
        }

        /// <summary>
        /// Loads the model's machine.curl on each call and returns its BGName extra, or "" when the
        /// entry is absent.
        /// </summary>
        internal static string GetBGName(string idMC)
        {
            var mc = (BendMachine)AuCurl.Load("mc:" + idMC + "/machine.curl");
            return mc.Extra.SafeGet("BGName", "");
        }

        /// <summary>
        /// First throws when the id is not in MCIndex.Installed; in InitializeMachine that lands in
        /// the catch, giving warning 1044 and a result of 0. Repeated calls add the same entry
        /// again.
        /// </summary>
        internal static void AddInstalled(string id)
        {
            InstalledMachines.Add(MCIndex.Installed.First(a => a.Id == id));
        }

        static IList<MCIndex> sInstalledMachines;
        /// <summary>
        /// Static and created lazily, so the list is shared by every instance and keeps growing
        /// across calls.
        /// </summary>
        public static IList<MCIndex> InstalledMachines => sInstalledMachines ??= new List<MCIndex>();

        /// <summary>
        /// For each child of the section, reads the first attribute of its first Name and State
        /// descendants; a missing section or a child without those elements throws, which the
        /// caller's catch reports.
        /// </summary>
        private static List<string> GetAvailableAxis(XElement elem)
        {
            List<string> result = new List<string>();

            foreach (XElement e in elem.Elements())
            {
                string name = e.Descendants("Name").Select(el => el).FirstOrDefault().FirstAttribute.Value;
                string state = e.Descendants("State").Select(el => el).FirstOrDefault().FirstAttribute.Value;

                if (state.StartsWith("1.0"))
                    result.Add(name);
            }
            return result;
        }

        /// <summary>
        /// Order matters: Z2 means a 6-axis gauge even when X5 or Z7 are also present, X5 a 5-axis
        /// gauge even with Z7, and Z7 alone a 4-axis gauge; with none of them a 2-axis gauge is
        /// assumed.
        /// </summary>
        private static int GetBackgaugeAxis(List<string> axis)
        {
            if (axis.Contains("Z2"))
                return 6;

            if (axis.Contains("X5"))
                return 5;

            if (axis.Contains("Z7"))
                return 4;

            return 2;
        }

        /// <summary>
        /// Reads the left aid before the right one from the Luap section. A missing section yields
        /// an empty list, so options.ini then gets no BendAid lines.
        /// </summary>
        private static List<string> GetBendingAids(XDocument doc)
        {
            XElement section = GetSub(doc, "Luap");
            List<string> result = new List<string>();

            string k;
            if (TryGetBendAid("TZB_BndAidLeft", out k))
                result.Add(k);

            if (TryGetBendAid("TZB_BndAidRight", out k))
                result.Add(k);

            return result;

            bool TryGetBendAid(string name, out string kind)
            {
                // An entry matches when its first attribute equals the given name; its last
                // attribute holds the kind code.
                var s = section?.Elements().FirstOrDefault(e => e.FirstAttribute?.Value == name)?.LastAttribute.Value;
                kind = ToBendAidKind(s).ToString();
                // Success depends only on the entry existing, so an unknown code such as "4.0"
                // still adds the NIL kind name.
                return s != null;
            }
        }

        /// <summary>
        /// True only when the R1 axis is both retract-programmable and active; either flag missing
        /// or not 1 gives false.
        /// </summary>
        private static bool GetMultiAxisBG(XDocument doc)  // True: 임의 암 이동 가능
        {
            bool retractProgrammable = GetSByName(doc, "Axis", "Name", "R1", "RetractProgrammable").ToInt() == 1;
            bool axisState = GetSByName(doc, "Axis", "Name", "R1", "State").ToInt() == 1;

            return retractProgrammable && axisState;
        }

        private static BendMachine.EBGSystem ConvertBG(int axisCount)
        {
            switch (axisCount)
            {
                case 2: return BendMachine.EBGSystem.T2Axis;
                case 4: return BendMachine.EBGSystem.T4Axis;
                case 5: return BendMachine.EBGSystem.T5Axis;
                case 6: return BendMachine.EBGSystem.T6Axis;
            }

            throw new ArgumentOutOfRangeException("axisCount", $"Not expected direction value: {axisCount}");
        }

        /// <summary>
        /// Convert syrerel tool data xml to flux tool file
        /// </summary>
        public bool InitializeTools(string dir = null)
        {
            if (dir == null)
                dir = "C:\\xChange\\TecZoneBend\\Config\\tools";

            if (!Directory.Exists(dir))
            {
                FX.Out(EOut.Warning, 8565);
                return false;
            }

            PrepareForToolInit();
            LoadToolsFromFolder(dir);
            SaveToolInventory();

            return true;
        }

        /// <summary>
        /// Replaces both inventories with empty lists, so each run rebuilds them instead of adding
        /// to the previous result. The finally block turns Silent off again even when
        /// BToolLibrary.Get throws, and that exception still propagates.
        /// </summary>
        void PrepareForToolInit()
        {
            for (int side = 0; side < 2; side++)
            {
                try
                {
                    FX.Silent = true;

                    // 툴처리전에 밀어넣는다.
                    mLibrary[side] = BToolLibrary.Get(side, false);
                    mInventory[side] = new BToolList();
                }
                finally
                {
                    FX.Silent = false;
                }
            }

            FX.Silent = false;
        }

        /// <summary>
        /// Each file's tool name is looked up among the default machine's ToolMap values, ignoring
        /// case, and a "+" in the matching key or in the order number splits the entry into several
        /// tools paired by position. For key "A+B" with order "1+2", A gets 1 and B gets 2; with
        /// order "1" alone, B gets null and is searched by name only.
        /// </summary>
        bool LoadToolsFromFolder(string dir)
        {
            // Remembers names already reported, so each missing tool is warned about only once per
            // run.
            var not_founds = new HashSet<string>();

            var toolFiles = Directory.GetFiles(dir);
            foreach (var file in toolFiles)
            {
                if (string.IsNullOrWhiteSpace(file))
                    continue;

                try
                {
                    var doc = XDocument.Parse(File.ReadAllText(file));
                    string orderNo = GetS(doc, "ToolDescription", "value");
                    string name = GetS(doc, "ToolName", "value");
                    string altname = BTool.TrimOrderNo(name);

                    var toolMap = BendMachine.Default?.ToolMap;
                    var key = toolMap.FirstOrDefault(m => m.Value.EqualsIC(name)).Key;
                    List<string> subnames = new();
                    List<string> orderNos = new();

                    if (key != null && key.Contains("+"))
                    {
                        subnames.AddRange(key.Split("+"));
                    }
                    else if (key != null)
                    {
                        subnames.Add(key);
                    }
                    else
                    {
                        subnames.Add(name);
                    }

                    if (orderNo.Contains("+"))
                    {
                        orderNos.AddRange(orderNo.Split("+"));
                    }
                    else
                    {
                        orderNos.Add(orderNo);
                    }

                    for (int ixTool = 0; ixTool < subnames.Count; ixTool++)
                    {
                        name = subnames[ixTool];
                        if (ixTool < orderNos.Count())
                            orderNo = orderNos[ixTool];
                        else
                            orderNo = null;

                        // A die also brings its Twin into the list, so both receive the same
                        // pieces; RemoveNulls drops a missing tool or twin.
                        var tools = new List<BTool>() { FindTool(name, altname, orderNo) };
                        tools.Add((tools[0] as BDie)?.Twin);

                        tools.RemoveNulls();

                        // name으로 한쌍을 못찾는 경우
                        if (tools.Count == 0 && not_founds.Add(name))
                        {
                            FX.Out(EOut.Warning, 8566, name);
                        }

                        // Every Segment in the whole file is added to each sub-tool in turn, and
                        // segments with a count of 0 are skipped.
                        foreach (var element in doc.Descendants("Segment").Select(el => el))
                        {
                            int count = GetS(element, "NrOfSegments", "value").ToInt();
                            if (count == 0)
                                continue;

                            var p = ParsePiece(element);
                            foreach (var t in tools)
                            {
                                int side = t.Owner.Id;
                                mInventory[side].AddPiece(t, p, count);
                            }
                        }
                    }
                }
                catch
                {
                    FX.Out(EOut.Warning, 8570, file);
                }
            }

            return true;
        }

        /// <summary>
        /// 이름과 주문번호로 라이브러리에서 툴을 찾는다.
        /// </summary>
        BTool FindTool(string name, string altname, string orderNo)
        {
            BTool result = null;
            // name remapping
            if (BToolLibrary.NameRemap.TryGetValue(name, out var a))
                name = a;

            if (BToolLibrary.NameRemap.TryGetValue(altname, out var b))
                altname = b;

            for (int side = 1; side >= 0; side--) // upper를 먼저 찾는다.
            {
                var lib = mLibrary[side];
                if (lib == null)
                    continue;

                if (!orderNo.IsBlank())
                {
                    result = lib.Tools.FirstOrDefault(a => (a.Name.EqualsIC(name) || a.Name.EqualsIC(altname) || a.ShortName.EqualsIC(name)) && a.OrderNo.EqualsIC(orderNo));
                }

                if (result == null)
                {
                    result = lib.Tools.FirstOrDefault(a => a.Name.EqualsIC(name) || a.Name.EqualsIC(altname) || a.ShortName.EqualsIC(name));
                }

                if (!orderNo.IsBlank() && result == null)
                {
                    result = lib.Tools.FirstOrDefault(a => a.OrderNo.EqualsIC(orderNo));
                }

                if (result != null)
                    break;
            }

            return result;
        }

        /// <summary>
        /// 툴 조각정보 파싱
        /// </summary>
        BTool.Piece ParsePiece(XElement element)
        {
            short kind = 16;
            bool hasLeftHeel = Convert.ToBoolean(GetS(element, "HasLeftHeel", "value").ToString());
            bool hasRightHeel = Convert.ToBoolean(GetS(element, "HasRightHeel", "value").ToString());
            if (hasLeftHeel)
                kind = 17;
            if (hasRightHeel)
                kind = 18;
            double length = GetS(element, "SegmentLength", "value").ToDouble();

            return new BTool.Piece((float)length, kind, BTool.EFinish.None);
        }

        /// <summary>
        /// 획득한 Tool Inventory 목록을 저장한다.
        /// </summary>
        void SaveToolInventory()
        {
            try
            {
                for (int side = 0; side < 2; side++)
                {
                    if (mLibrary[side] != null && !BA.Testing)
                    {
                        mLibrary[side].Inventory = mInventory[side];
                    }
                }
            }
            catch
            {
                FX.Out(EOut.Warning, 1048);
            }
        }

        /// <summary>
        /// Null until InitializeEnviroment loads it; InitializeMachine skips the finger filter
        /// while it is null.
        /// </summary>
        XDocument mEnvironment;
        public bool InitializeEnviroment(string xmlFile = null)
        {
            if (xmlFile == null)
                xmlFile = "C:\\xChange\\TecZoneBend\\Config\\userpreferences.dld";

            if (!xmlFile.IsFile())
            {
                FX.Out(EOut.Warning, 8571);
                return false;
            }

            try
            {
                // Assigned before anything is read, so the document stays available to machine
                // matching even when reading units or language fails afterwards.
                mEnvironment = XDocument.Load(xmlFile);
                // InchMm "1" selects metric units; any other value selects imperial.
                bool unit_mm = mEnvironment.Descendants("InchMm").Select(el => el).FirstOrDefault().FirstAttribute.Value == "1";
                Hub.SetUIUnit.Invoke(unit_mm ? EUnit.Metric : EUnit.Imperial);

                FX.Env.Language = ConvertSyrerelLanguage(mEnvironment.Descendants("Language").Select(el => el).FirstOrDefault().FirstAttribute.Value);
                FX.FireLanguageChanged();

                FX.SaveSettings();
            }
            catch
            {
                FX.Out(EOut.Warning, 8572);
            }

            return false;

            // Language 0 maps to EN and 1 to DE; other numbers also give EN, and non-numeric text
            // throws into the catch above.
            ELanguage ConvertSyrerelLanguage(string value)
            {
                switch (Convert.ToInt32(value))
                {
                    case 0: return ELanguage.EN;
                    case 1: return ELanguage.DE;
                    default: return ELanguage.EN;
                }
            }
        }

        // 전체 xml 문서에서 노드를 "이름"을 기준으로 찾는다.
        static string GetS(XDocument doc, string node, string attributeName = "value")
        {
            var el = doc.Descendants(node).Select(el => el).FirstOrDefault();
            if (el == null)
                return "";
            if (el.HasAttributes)
            {
                return el.Attribute(attributeName).Value.Trim();
            }
            else
            {
                return el.FirstAttribute.Value;
            }
        }

        /// <summary>
        /// Scans each nodeName element and takes the first whose searchName descendant has a value
        /// attribute exactly equal to searchValue, then returns the value attribute of its
        /// valueName child, untrimmed. For example, ("Parameter", "Name", "TYPE_TC_UPPER", "Value")
        /// reads the Value of the Parameter named TYPE_TC_UPPER; no match gives "".
        /// </summary>
        static string GetSByName(XDocument doc, string nodeName, string searchName, string searchValue, string valueName)
        {
            var ss = doc.Descendants(nodeName)
                .Select(el => el)
                .ToList();

            foreach (var s in ss)
            {
                var first = s.Descendants(searchName)
                    .Select(el => el)
                    .FirstOrDefault();

                if (first != null && first.Attribute("value").Value == searchValue)
                {
                    return s.Element(valueName).Attribute("value").Value;
                }
            }

            return "";
        }

        // 특정 엘리먼트에서 노드를 찾는다.
        static string GetS(XElement elem, string node, string attributeName = "value")
        {
            var el = elem.Element(node);
            if (el == null)
                return "";
            if (el.HasAttributes)
            {
                return el.Attribute(attributeName).Value.Trim();
            }
            else
            {
                if (!el.Value.IsBlank())
                {
                    return el.Value.Trim();
                }
                else
                {
                    if (el.FirstNode is XElement node2)
                    {
                        return node2.Name.LocalName.Trim();
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// True only when the value reads "true", in any letter case.
        /// </summary>
        static bool GetB(XDocument doc, string node)
        {
            return (GetS(doc, node, "value").ToUpper() == "TRUE");
        }

        /// <summary>
        /// Returns the first matching element anywhere in the document, or null when there is none.
        /// </summary>
        static XElement GetSub(XDocument doc, string node)
        {
            return doc.Descendants(node).Select(el => el).FirstOrDefault();
        }

        /// <summary>
        /// Only the exact codes "1.0", "2.0" and "3.0" map to a kind; any other text, or null,
        /// gives NIL.
        /// </summary>
        internal static BendAidDef.EKind ToBendAidKind(string s)
        {
            return s switch
            {
                "1.0" => BendAidDef.EKind.TB8000_1000_B36,
                "2.0" => BendAidDef.EKind.TB8000_2000N_B36,
                "3.0" => BendAidDef.EKind.TB8000_3000N_B36,
                _ => BendAidDef.EKind.NIL
            };
        }
    }
}
