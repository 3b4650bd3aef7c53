namespace Solnetix {
    using System;
    using System.Windows.Forms;
    using Microsoft.VisualBasic;
    using Microsoft.VisualBasic.CompilerServices;
    
    
    /// <summary>
    ///Represents the Form1 class.
    ///</summary>
    [global::Microsoft.VisualBasic.CompilerServices.DesignerGenerated()]
    public partial class Form1 : System.Windows.Forms.Form {
        
        private string gszInput;
        
        private double gfToMM;
        
        private double gfFromMM;
        
        private string gszConflict;
        
        private object gMCAM;
        
        private object part;
        
        private string gszDebug;
        
        private bool skipAutoAlgSelect;
        
        private int nErr;
        
        private int cUnique;
        
        private int cLay;
        
        private int cReports;
        
        private int cParts;
        
        private int SaveAsPDF;
        
        private string repFile;
        
        private string pdfFile;
        
        private string basename;
        
        private string repFile1;
        
        private string outDir;
        
        private string codeFile;
        
        private string section;
        
        private int cMaxSheets;
        
        private int cCopies;
        
        private int cNestReports;
        
        private int pausetime;
        
        private int Start;
        
        private int Finish;
        
        private int iPartIndex;
        
        private int cPartCopies;
        
        private string partName;
        
        private string temp;
        
        private string PartMaterialStr;
        
        private string specMaterial;
        
        private double fPartWeight;
        
        private double L;
        
        private double R;
        
        private double T;
        
        private double B;
        
        private double fPartLength;
        
        private double fPartHeight;
        
        private double fPartArea;
        
        private int cTxtReports;
        
        private int k;
        
        private int ErrPartCount;
        
        private int tempInt;
        
        private string PartNameStr;
        
        private string OutIniFile;
        
        private string ReportFormatVar;
        
        private bool retval;
        
        private string Geometry;
        
        private int Quantity;
        
        private int Angle;
        
        private int Priority;
        
        private double Bridge;
        
        private double PartLengthVar;
        
        private double PartWidthVar;
        
        private double PartMaxLengthVar;
        
        private double PartMaxWidthVar;
        
        private double PartMarginLRVar;
        
        private double PartMarginTBVar;
        
        private string PartMaxLengthStr;
        
        private string[] PartMaxLengthArr;
        
        private string PartMarginStr;
        
        private string[] PartMarginArr;
        
        private int FinalPartCount;
        
        private int MachineTypeVar;
        
        private double PartMaterialThick;
        
        private double specThickness;
        
        private int cGangFormCount;
        
        private string ErrVal;
        
        private int ToolStatus;
        
        private string CodeFile2;
        
        private object cPart;
        
        private int SliceSheetSet;
        
        private int PunchSliceSheetSet;
        
        private double xSpacingVar;
        
        private double ySpacingVar;
        
        private double fwjPartsVar;
        
        private double fwjEdgeVar;
        
        private double ccVar;
        
        private double flagsVar;
        
        private bool bSeqBeforeCutVar;
        
        private double ccVarVal1;
        
        private double ccVarVal2;
        
        private double ActualSheetArea;
        
        private double MinSheetArea;
        
        private double RectSheetArea;
        
        private double MinSheetRectUtil;
        
        private double MinSheetActualUtil;
        
        private string ErrorPath;
        
        private int ShearNCExtension;
        
        private string AlgorithmVar;
        
        private string ShortYBladeMachineVar;
        
        private string ConvertWtToEnglishVar;
        
        private string fPartName;
        
        private string SaveFilesForDebug;
        
        private bool PartPickerOptionEnabled;
        
        private System.Collections.Generic.Dictionary<string, string> AddOnInfo;
        
        private int BoschertMatId;
        
        private int NeedLayoutApproval;
        
        public struct PDGParam {
            
            public string pdgPath;
            
            public double bGap;
            
            public int Qty;
            
            public double Rot;
            
            public int Filler;
            
            public int Priority;
        }
        
        private System.Double SmartSliceIndex;
        
        private System.Double DoSmartSliceSkeletonCut;
        
        private System.Int32 AutoPickAlgorithm;
        
        private System.Int32 CurrentAlgorithm;
        
        private System.Double PackPercent;
        
        private System.Boolean NestPartAddMode;
        
        private System.Int32 IsBusBar;
        
        private Form1.PDGParam pdgParams;
        
        private System.Object job;
        
        private string NestDateInfo;

        private int BridgeWidthAuto;
        
        private string AutoSetPath;

        private double MatThickness;
        private int PartCnt;
        private string PartNo;

        private System.Int32 AddOnCt;
        private ReadWriteINI Setting;
        
        private System.ComponentModel.IContainer components;
        
        private System.Windows.Forms.Label _Label1;

        public Form1()
        {
            this.Load += new global::System.EventHandler(this.Form1_Load);
            
            // Flag to skip the automatic algorithm selection
            skipAutoAlgSelect = false;
            
            PartPickerOptionEnabled = false;
            
            AddOnInfo = new System.Collections.Generic.Dictionary<string, string>();
            
            BoschertMatId = 0;
            
            NeedLayoutApproval = 0;
            
            AutoPickAlgorithm = 0;

            CurrentAlgorithm = 1;

            NestPartAddMode = true;

            IsBusBar = 0;

            AddOnCt = 0;

            Setting = new ReadWriteINI();

            this.InitializeComponent();
        }

        internal virtual System.Windows.Forms.Label Label1 {
            get { return _Label1; }
            set { _Label1 = value; }
        }

        public void SetNestInfo(ref object Lyt)
        {
            
            try {
                   
                string nestInfo = Setting.ReadINI("OPTIONS", "Nest#", (System.Windows.Forms.Application.StartupPath + "\\SolneTix_Nest_Info.ini"), "");
                if (!String.IsNullOrEmpty(nestInfo)) {
                    NewLateBinding.LateCall(Lyt, null, "SetStringProp", new object[] { 2038, nestInfo }, null, null, null, true);
                    NewLateBinding.LateCall(Lyt, null, "SetStringProp", new object[] { 2, nestInfo }, null, null, null, true);
                    NewLateBinding.LateSet(Lyt, null, "ProgNo", new object[] { Microsoft.VisualBasic.Conversion.Val(nestInfo) }, null, null);
                }
                else
                {
                		Setting.WriteAWarning(110,"Missing Solnetix_Nest_Info.ini file. Prog no couldn\'t be modified.");
                }
            }
            catch (System.Exception ex) {
                Setting.WriteAWarning(110,"Unable to set nest info number");
            }
        }

        public static double StringTodouble(string coord)
        {
            if (Versioned.IsNumeric(coord)) {
                return Conversions.ToDouble(coord);
            }
            else {
                return 0;
            }
        }

        public void BackUpNestInfo()
        {
            try {
                var BackUpPath = "C:\\MCAMData\\Nesting-History\\"+DateAndTime.Now.ToString("yyyyMMMdd-HH-mm-ss")+"\\";
                System.IO.Directory.CreateDirectory(BackUpPath);
                System.IO.File.Copy(System.Windows.Forms.Application.StartupPath + "\\SolneTix_Nest_Input.ini", BackUpPath + "\\SolneTix_Nest_Input.ndf", true);
                System.IO.File.Copy(System.Windows.Forms.Application.StartupPath + "\\SolneTix_Nest_Output.ini", BackUpPath + "\\SolneTix_Nest_Output.ini", true);
                string[] files = System.IO.Directory.GetFiles("C:\\MCAMData\\NestJob\\", "*.*");
                for (int i = 0; i < files.Length; i++) {
                    string file = files[i];
                    System.IO.File.Copy(file, BackUpPath + System.IO.Path.GetFileName(file), true);
                }
            }
            catch (System.Exception ex) {
            }
        }

        public void ShellandWait(string ProcessPath)
        {
            try {
                
                System.Diagnostics.Process proc = new System.Diagnostics.Process();
                proc.StartInfo.FileName = ProcessPath;
                proc.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal;
                proc.Start();
                proc.WaitForExit();
                proc.Close();
                
            }
            catch (Exception ex) {
            }
            
        }

        public void ConfigSync(string configPath)
        {
            try {
                if (System.IO.File.Exists(configPath)) {
                    KillMetaCAM();
                    //Sync Config
                    System.Threading.Thread.Sleep(2000);
                    System.IO.File.Copy(configPath, (System.Windows.Forms.Application.StartupPath + "\\config.dat"), true);
                    System.IO.File.Delete(configPath);
                    System.Threading.Thread.Sleep(500);
                }
            } 
            catch(Exception ex) {
                Setting.WriteAWarning(0,"ConfigSync routine exception:- "+ex.Message);
            }
        }

        // Check if margins are also specified in the excel file and update accordingly
        public void ValidateMargins()
        {
            int nrOfMaterials = (int)Math.Round(Conversion.Val(Setting.ReadINI("Header", "Material Count", gszInput, "0")));
            for (k = 1; k <= nrOfMaterials; k++) {
                var Material = Setting.ReadINI("Material " + k.ToString(), "Name", gszInput, "");
                var Thickness = Setting.ReadINI("Material " + k.ToString(), "Thickness", gszInput, "");
                var Margins = Setting.ReadINI("Margins", Material + "|" + Thickness, AutoSetPath);
                if (!String.IsNullOrEmpty(Margins))
                     Setting.WriteINI2("Material " + k.ToString(), "Margins", Margins, gszInput);
            }
        }

        public void ValidateBridgeSettings()
        {
            double BridgeCount;
            string bridgevar;
            string[] BridgeVar;
            string BridgeValue;

            var BridgeSetVal = "";
            BridgeWidthAuto = (int)Math.Round(Conversion.Val(Setting.ReadINI("Options", "BridgeWidthAuto", AutoSetPath)));

            if (BridgeWidthAuto == 1) {
                BridgeCount = Conversion.Val(Setting.ReadINI("BridgeWidth", "BridgeSettingCount", AutoSetPath));
                PartCnt = (int)Math.Round(Conversion.Val(Setting.ReadINI("Header", "Part Count", gszInput)));
                MatThickness = Conversion.Val(Setting.ReadINI("Material 1", "Thickness", gszInput));

                int z = 0;
                for (z = 1; z <= (int)Math.Round(BridgeCount); z++) {
                    BridgeValue = "Bridge" + Conversion.Str(z);
                    bridgevar = Setting.ReadINI("BridgeWidth", BridgeValue, AutoSetPath);
                    BridgeVar = bridgevar.Split(Convert.ToChar(","));

                    if ((MatThickness > Conversion.Val(BridgeVar[0]) & MatThickness <= Conversion.Val(BridgeVar[1]))) {
                        BridgeSetVal = BridgeVar[2];
                    }
                }
                for (k = 1; k <= PartCnt; k++) {
                    PartNo = "Part" + Conversion.Str(k);
                    if (!String.IsNullOrEmpty(BridgeSetVal))
                        Setting.WriteINI2(PartNo, "Bridge Width", BridgeSetVal, gszInput);
                }
            }
        }

        public void SetPunchMarker()
        {
            double markerHeight;
            double XVal;
            double YVal;
            double markerLength;

            int entities = Conversions.ToInteger(NewLateBinding.LateGet(part, null, "GetEntityCount", new object[0], null, null, null)) - 1;

            for (int element = 0; element <= entities; element++) {
                object entityType = NewLateBinding.LateGet(part, null, "GetEntityType", new object[] { element }, null, null, null);
                if (Operators.ConditionalCompareObjectEqual(entityType, 9, false)) {
                    object Entity = NewLateBinding.LateGet(part, null, "GetEntity", new object[] { element }, null, null, null);
                    if (Operators.ConditionalCompareObjectEqual(NewLateBinding.LateGet(Entity, null, "LayerName", new object[0], null, null, null), "24_0_0", false)) {
                        // Set Punch Value
                        object TxtEntity = NewLateBinding.LateGet(part, null, "GetTextEntity", new object[] { element }, null, null, null);
                        markerHeight = 15.5;
                        markerLength = (12.5 * Strings.Len(NewLateBinding.LateGet(TxtEntity, null, "Text", new object[0], null, null, null)));
                        XVal = Conversions.ToDouble(NewLateBinding.LateGet(TxtEntity, null, "x", new object[0], null, null, null));
                        YVal = Conversions.ToDouble(NewLateBinding.LateGet(TxtEntity, null, "y", new object[0], null, null, null));
                        object alignment = NewLateBinding.LateGet(TxtEntity, null, "Alignment", new object[0], null, null, null);
                        if (Operators.ConditionalCompareObjectNotEqual(Operators.AndObject(alignment, 1) , 0, false)) {
                            YVal = YVal - markerHeight;
                        }
                        else if (Operators.ConditionalCompareObjectNotEqual(Operators.AndObject(alignment, 2) , 0, false)) {
                            YVal = YVal - (markerHeight / 2);
                        }

                        if (Operators.ConditionalCompareObjectNotEqual(Operators.AndObject(alignment, 32), 0, false)) {
                            XVal = XVal - markerLength;
                        }
                        else if (Operators.ConditionalCompareObjectNotEqual(Operators.AndObject(alignment, 16), 0, false)) {
                            XVal = XVal - (markerLength / 2);
                        }

                        NewLateBinding.LateSet(part, null, "CurrentLayerName", new object[] { "24_0_0" }, null, null);
                        object worldPoint = NewLateBinding.LateGet(part, null, "NewPoint", new object[0], null, null, null);
                        NewLateBinding.LateCall(worldPoint, null, "SetXY", new object[] { XVal, YVal }, null, null, null, true);
                    }
                }
            }
        }
        
        public void KillMetaCAM()
        {
            System.Diagnostics.ProcessStartInfo ProcInfo = new System.Diagnostics.ProcessStartInfo();
            ProcInfo.FileName = "C:\\windows\\system32\\cmd.exe";
            ProcInfo.Arguments = ("/c taskkill /F /IM metacam.exe");
            System.Diagnostics.Process.Start(ProcInfo);
            System.Threading.Thread.Sleep(2000);
        }

        public void InitializeGlobalVariables()
        {
            this.SliceSheetSet = 0;
            this.cParts = (int)Math.Round(Conversion.Val(Setting.ReadINI("Header", "Part Count", this.gszInput, "")));
            this.outDir = Setting.ReadINI("JobHeader", "OutputDirectory", this.gszInput, "");
			
            this.IsBusBar = (int)Math.Round(Conversion.Val(Setting.ReadINI("Options", "IsBusBar", System.Windows.Forms.Application.StartupPath + "\\autoset.ini", "")));
            this.CurrentAlgorithm = (int)Math.Round(Conversion.Val(Setting.ReadINI("Options", "Algorithm", System.Windows.Forms.Application.StartupPath + "\\autoset.ini", "")));
            if (Conversion.Val(Setting.ReadINI("Options", "JobAddPartsMode", System.Windows.Forms.Application.StartupPath + "\\autoset.ini", "1")) == 0) {
                this.NestPartAddMode = false;
            }

            if (IsBusBar != 0) {
                PartMaxLengthStr = Setting.ReadINI("Material 1", "Size", gszInput, "");
                PartMaxLengthArr = PartMaxLengthStr.Split(Convert.ToChar(","));
                PartMaxLengthVar = Conversion.Val(PartMaxLengthArr[0]);
                PartMaxWidthVar = Conversion.Val(PartMaxLengthArr[1]);
                PartMaxWidthVar = PartMaxWidthVar +  0.01;
            }
            
            var addons = AddOnCt;
            for (int x=1; x <= addons; x++ ) {
                temp = Setting.ReadINI("AddOnProcess",x.ToString(), System.Windows.Forms.Application.StartupPath + "\\autoset.ini");
                if (temp.Contains("|") & System.IO.File.Exists((Application.StartupPath + "\\") + temp.Split('|').GetValue(1)) ) {
                    AddOnInfo.Add(temp.Split('|').GetValue(0).ToString().ToLower(), Convert.ToString(temp.Split('|').GetValue(1)));
                }
            }
            basename = Setting.ReadINI("JobHeader", "Basename", gszInput, "");
            OutIniFile = Setting.ReadINI("JobHeader", "OutputFile", gszInput, "");
            cReports = (int)Math.Round(Conversion.Val(Setting.ReadINI("JobHeader", "ReportCount", gszInput, "")));
            cTxtReports = (int)Math.Round(Conversion.Val(Setting.ReadINI("JobHeader", "TxtReportCount", gszInput, "")));
            cNestReports = (int)Math.Round(Conversion.Val(Setting.ReadINI("JobHeader", "NestReportCount", gszInput, "")));
            cMaxSheets = (int)Math.Round(Conversion.Val(Setting.ReadINI("Header", "MaxSheetsToNest", gszInput, "")));
            ReportFormatVar = Setting.ReadINI("JobHeader", "ReportFormat", gszInput, "");
            MachineTypeVar = (int)Math.Round(Conversion.Val(Setting.ReadINI("Options", "MachineType", System.Windows.Forms.Application.StartupPath + "\\autoset.ini", "")));
            SliceSheetSet = (int)Math.Round(Conversion.Val(Setting.ReadINI("Options", "SliceSheet", System.Windows.Forms.Application.StartupPath + "\\autoset.ini", "")));
            PunchSliceSheetSet = (int)Math.Round(Conversion.Val(Setting.ReadINI("Options", "PunchSliceSheet", System.Windows.Forms.Application.StartupPath + "\\autoset.ini", "")));
            ShearNCExtension = (int)Math.Round(Conversion.Val(Setting.ReadINI("Options", "ShearNCExtension", System.Windows.Forms.Application.StartupPath + "\\autoset.ini", "")));
            AlgorithmVar = Convert.ToString(Conversion.Val(Setting.ReadINI("Options", "Algorithm", System.Windows.Forms.Application.StartupPath + "\\autoset.ini", "")));
            ShortYBladeMachineVar = Convert.ToString(Conversion.Val(Setting.ReadINI("Options", "ShortYBladeMachine", System.Windows.Forms.Application.StartupPath + "\\autoset.ini", "")));
            ConvertWtToEnglishVar = Convert.ToString(Conversion.Val(Setting.ReadINI("Options", "ConvertWtToEnglish", System.Windows.Forms.Application.StartupPath + "\\autoset.ini", "")));
            SaveFilesForDebug = Convert.ToString(Conversion.Val(Setting.ReadINI("Options", "SaveFilesForDebug", System.Windows.Forms.Application.StartupPath + "\\autoset.ini", "")));
            this.NeedLayoutApproval = (int)Math.Round(Conversion.Val(Setting.ReadINI("Options", "NeedLayoutApproval", System.Windows.Forms.Application.StartupPath + "\\autoset.ini", "")));
            this.SmartSliceIndex = Conversion.Val(Setting.ReadINI("SliceSheet", "SmartSliceIndex", System.Windows.Forms.Application.StartupPath + "\\autoset.ini", "0"));
        }

        private void MapMaterials()
        {
            var data = System.IO.File.ReadAllText(System.Windows.Forms.Application.StartupPath + "\\autoset.ini");
            if (data.Contains("[Material-Mapping]")) {
                var jobMat = Setting.ReadINI("Material 1","Name", gszInput);
                var jobMatT = Setting.ReadINI("Material 1","Thickness", gszInput);
                var autoSetMat = Setting.ReadINI("Material-Mapping",jobMat + "," + jobMatT,(System.Windows.Forms.Application.StartupPath + "\\autoset.ini")).Split(',');
                if (autoSetMat.Length == 2) {
                    if (!(Operators.CompareString(autoSetMat[0], jobMat, true)==0)) {
                        //Change Mat Name
                        Setting.WriteINI2("Material 1","Name",autoSetMat[0],gszInput);
                    }
                    
                    if (!(Operators.CompareString(autoSetMat[1], jobMatT, true)==0)) {
                        //Change Mat Thickness
                        Setting.WriteINI2("Material 1","Thickness",autoSetMat[1],gszInput);
                    }
                }
            }
        }

        private void Form1_Load(object sender, System.EventArgs e)
        {
            try {
                this.Hide();
                DoProcessing();
                string scpPath;
                string rexFile = "C:\\MCAMData\\NestJob\\1.rex";
                if (System.IO.File.Exists("C:\\MetaCAM\\1.rex")) {
                    System.IO.File.Copy("C:\\MetaCAM\\1.rex", rexFile, true);
                }
                scpPath = Setting.ReadINI("Options", "SCP_Path", System.Windows.Forms.Application.StartupPath + "\\autoset.ini", "0");
                if (System.IO.File.Exists(scpPath)) {
                    SCP.RunSCP(scpPath);
                    SCP.SaveSCPCode();
                    System.IO.File.AppendText("C:\\MCAMData\\NestJob\\SCP_Complete.tmp");
                }
                FileSystem.FileOpen(1, outDir + "Finished.txt", OpenMode.Append);
                FileSystem.PrintLine(1, "Nesting Complete at " + Convert.ToString(DateTime.Now));
                FileSystem.FileClose(1);
                BackUpNestInfo();
            }
            catch (System.Exception ex) {
                MessageBox.Show(ex.Message + "\r\nSource:" + ex.Source + "\r\nStackTrace :" + ex.StackTrace + "\r\n", "SolneTix Error");
            }
            finally {
                System.Windows.Forms.Application.Exit();
            }
        }

        public void CreateMetaCAMObject()
        {
            if (!System.IO.Directory.Exists("C:\\MCAMData\\NestJob\\")) {
                System.IO.Directory.CreateDirectory("C:\\MCAMData\\NestJob\\");
            }
            try {
                System.Diagnostics.Process.Start(Interaction.Environ("MCAMPath"), "-skipsplash").WaitForInputIdle(10000);
            }
            catch (System.Exception ex) {
                try {
                    System.Diagnostics.Process.Start(System.Windows.Forms.Application.StartupPath + "\\metacam.exe", "-skipsplash").WaitForInputIdle(10000);
                }
                catch (System.Exception ex2) {
                    try {
                        gMCAM = AppDomain.CurrentDomain.GetData("MetaCAM5.Application.5") ?? Interaction.GetObject(null, "MetaCAM5.Application.5"); // a MetaCAM running in this process (no COM) is found first
                        if (gMCAM == null) {
                            MessageBox.Show("Couldn't invoke MetaCAM, please try launching MetaCAM manually. Register MetaCAM running Solnetix.", "SolneTix Object Error");
                            Close();
                        }
                    }
                    catch (System.Exception ex3) {
                        MessageBox.Show("Unable to get a handle of MetaCAM!" + Environment.NewLine + "Register MetaCAM " + Environment.NewLine + "1. Run cmd as an administrator" + Environment.NewLine + "2. Change the dos path to MetaCAM install path" + Environment.NewLine + "3. Type the command:  MetaCAM -register", "SolneTix Object Error");
                        Close();
                    }
                }
            }
        }

        public void DoProcessing()
        {
            string action;
            string unit;
            string configSyncPath;
            try {
                gszInput = Interaction.Command();
                NestDateInfo = "Nest_" + DateAndTime.Now.ToString("ddMMMyy-HH-mm").ToString();
                AutoSetPath = System.Windows.Forms.Application.StartupPath + "\\autoset.ini";
                configSyncPath = Setting.ReadINI("Options", "ConfigSyncPath", AutoSetPath, "");
                ConfigSync(configSyncPath);
                CreateMetaCAMObject();
                gszDebug = System.Windows.Forms.Application.StartupPath + "\\SolneTixDebug.ini";
                Setting.gszOutput = Setting.ReadINI("JobHeader", "OutputFile", gszInput, "");
                Setting.DeleteINIFile(Setting.gszOutput);
                Setting.WriteINI("Header", "Version", "1");
                Setting.WriteINI("Header", "ErrorCount", "0");
                Setting.gcErrors = 0;
                Setting.gcWarnings = 0;
                action = Setting.ReadINI("JobHeader", "Action", gszInput, "");
                unit = Setting.ReadINI("JobHeader", "Unit", gszInput, "");
                if (Strings.StrComp(unit, "inch", CompareMethod.Text) == 0) {
                    gfFromMM = 1 / 25.4;
                    gfToMM = 25.4;
                }
                else {
                    gfFromMM = 1;
                    gfToMM = 1;
                }
                gMCAM = AppDomain.CurrentDomain.GetData("MetaCAM5.Application.5") ?? Interaction.GetObject(null, "MetaCAM5.Application.5"); // a MetaCAM running in this process (no COM) is found first
                if (Conversion.Val(Setting.ReadINI("JobHeader", "Invisible", gszInput, "")) != 0) {
                    NewLateBinding.LateCall(gMCAM, null, "Show", new object[] { 0 }, null, null, null, true);
                }
                else {
                    NewLateBinding.LateCall(gMCAM, null, "Show", new object[] { 1 }, null, null, null, true);
                }
                PartCnt = (int)Math.Round(Conversion.Val(Setting.ReadINI("Header", "Part Count", gszInput, "")));
                string[] partKeys = new string[] { "Geometry", "Min Quantity", "Max Quantity", "Bridge Width", "Priority", "Filler" };
                int partTotal = PartCnt;
                for (k = 1; k <= partTotal; k++) {
                    if (k > PartCnt) {
                        break;
                    }
                    PartNo = "Part" + Conversion.Str(k);
                    string partFile = Setting.ReadINI(PartNo, "Geometry", gszInput, "");
                    if (!System.IO.File.Exists(partFile)) {
                        Setting.WriteAWarning(100, "Part file " + partFile + " missing or not accessible");
                        // Move the last part into the slot of the missing one
                        for (int i = 0; i <= 5; i++) {
                            Setting.WriteINI2(PartNo, partKeys[i], Setting.ReadINI("Part" + Conversion.Str(PartCnt), partKeys[i], gszInput, ""), gszInput);
                        }
                        if (k != PartCnt) {
                            k--;
                        }
                        PartCnt--;
                        Setting.WriteINI2("Header", "Part Count", Conversions.ToString(PartCnt), gszInput);
                    }
                }
                ValidateBridgeSettings();
                ValidateMargins();
                if (Strings.StrComp(action, "Nest", CompareMethod.Text) == 0) {
                    DoNesting();
                    return;
                }
                Setting.WriteAnError(101, "Invalid action (" + action + ")");
                gMCAM = null;
            }
            catch (System.Exception ex) {
                MessageBox.Show("DoProcess Exception:" + ex.Message);
                throw;
            }
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        protected override void Dispose(bool disposing)
        {
            try {
                if (disposing && components != null) {
                    components.Dispose();
                }
            }
            finally {
                base.Dispose(disposing);
            }
        }

        [System.Diagnostics.DebuggerStepThrough()]
        private void InitializeComponent()
        {
            this.Label1 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // Label1
            // 
            this.Label1.AutoSize = true;
            this.Label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Label1.Location = new System.Drawing.Point(16, 30);
            this.Label1.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.Label1.Name = "Label1";
            this.Label1.Size = new System.Drawing.Size(381, 20);
            this.Label1.TabIndex = 0;
            this.Label1.Text = "Please restart the computer to fix this error.";
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(429, 78);
            this.Controls.Add(this.Label1);
            this.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.Name = "Form1";
            this.Text = "Solnetix";
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
