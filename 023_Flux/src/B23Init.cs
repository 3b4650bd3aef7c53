/*
 * Configures the bending software at startup from external machine-controller files. Exec runs the
 * steps in a fixed order: UI units, language and file whitelist from the HMI settings XML; the
 * machine model, its options.ini and the default machine from MachineConfig.xml; tool inventories
 * from a JSON tool list; then user materials. InitializeMachine stores the machine number in
 * mMCNumber, and CheckB23Option needs it to decrypt option files, so the option checks only work
 * after that step. Every step catches its own errors, reports a numbered warning and lets startup
 * continue.
 */
using Auswerfen = Flux;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text;
using System.Xml.Linq;
using System.Security.Cryptography;

namespace Flux {
    public class B23Init
    {
        /// <summary>
        /// Tool libraries for machine types 0 and 1, filled by PrepareForToolInit and searched by
        /// FindTool with index 1 searched first.
        /// </summary>
        private readonly BToolLibrary[] mLibrary = new BToolLibrary[2];
        /// <summary>
        /// Indexes 0 and 1 hold the inventories of the matching libraries; index 2 holds the
        /// separate ToolMaster inventory that SaveToolInventory writes to its own file.
        /// </summary>
        private readonly BToolList[]    mInventory = new BToolList[3];

        /// <summary>
        /// Passed as the IV, together with the key built from the machine number, when
        /// CheckB23Option decrypts an option file.
        /// </summary>
        private static byte[] mSalt = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        /// <summary>
        /// Upper-cased machine number, set by InitializeMachine; CheckB23Option builds its
        /// decryption key from it, so it must be set before any option check.
        /// </summary>
        private static string mMCNumber;

        public static string MachineTypeDesc = "B23";

        /// <summary>
        /// Maps a model key to a Flux machine id. InitializeMachine uses it only when
        /// MachineConfig.xml gives no FluxMachineID. A key is the model text, then "." and the axis
        /// count (52 for FiveV2), then an optional ".G" finger variant and an optional ".M" for
        /// manual upper clamping.
        /// </summary>
        private static Dictionary<string, int> sMachines = new Dictionary<string, int>
        {
            { "5085.2"            , 120014 },
            { "5085.4"            , 120015 },
            { "5085.5"            , 120016 },
            { "5085.6"            , 120017 },
            { "5085.52"           , 120018 },
            { "5085SX.2"          , 120034 },
            { "5085SX.4"          , 120035 },
            { "5085SX.5"          , 120036 },
            { "5085SX.6"          , 120037 },
            { "5085SX.52"         , 120038 },
            { "5085X.2"           , 120044 },
            { "5085X.4"           , 120045 },
            { "5085X.5"           , 120046 },
            { "5085X.6"           , 120047 },
            { "5085X.52"          , 120048 },
            { "5130.2"            , 120054 },
            { "5130.4"            , 120055 },
            { "5130.5"            , 120056 },
            { "5130.6"            , 120057 },
            { "5130.52"           , 120058 },
            { "5130X.2"           , 120061 },
            { "5130X.4"           , 120063 },
            { "5130X.5"           , 120065 },
            { "5130X.6"           , 120067 },
            { "5130X.52"          , 120068 },
            { "5170X.2"           , 120071 },
            { "5170X.4"           , 120073 },
            { "5170X.5"           , 120075 },
            { "5170X.6"           , 120077 },
            { "5170X.52"          , 120078 },
            { "5170SX.2"          , 120081 },
            { "5170SX.4"          , 120083 },
            { "5170SX.5"          , 120085 },
            { "5170SX.6"          , 120087 },
            { "5170SX.52"         , 120089 },
            { "5230X.2"           , 120094 },
            { "5230X.4"           , 120095 },
            { "5230X.5"           , 120096 },
            { "5230X.6"           , 120097 },
            { "5230X.52"          , 120098 },
            { "5230SX.2"          , 120104 },
            { "5230SX.4"          , 120105 },
            { "5230SX.5"          , 120106 },
            { "5230SX.6"          , 120107 },
            { "5230SX.52"         , 120108 },
            { "5320X.2"           , 120111 },
            { "5320X.4"           , 120113 },
            { "5320X.5"           , 120115 },
            { "5320X.6"           , 120117 },
            { "5320X.52"          , 120118 },
            { "7036.6"            , 120214 },
            { "7050.6"            , 120220 },

            { "7036.6.M"          , 120216 },
            { "7050.6.M"          , 120222 },

            // G models
            { "5085.4.G1000"      , 120150 },
            { "5085.4.G1000.V2"   , 120130 },
            { "5085.6.G1000"      , 120140 },
            { "5085.6.G1160"      , 120120 },
            { "5085SX.4.G1000"    , 120151 },
            { "5085SX.4.G1000.V2" , 120131 },
            { "5085SX.6.G1000"    , 120141 },
            { "5085SX.6.G1160"    , 120121 },
            { "5085X.4.G1000"     , 120152 },
            { "5085X.4.G1000.V2"  , 120132 },
            { "5085X.6.G1000"     , 120142 },
            { "5085X.6.G1160"     , 120122 },
            { "5130.4.G1000"      , 120153 },
            { "5130.4.G1000.V2"   , 120133 },
            { "5130.6.G1000"      , 120143 },
            { "5130.6.G1160"      , 120123 },
            { "5130X.4.G1000"     , 120154 },
            { "5130X.4.G1000.V2"  , 120134 },
            { "5130X.6.G1000"     , 120144 },
            { "5130X.6.G1160"     , 120124 },
            { "5170X.4.G1000"     , 120155 },
            { "5170X.4.G1000.V2"  , 120135 },
            { "5170X.6.G1000"     , 120145 },
            { "5170X.6.G1160"     , 120125 },
            { "5170SX.4.G1000"    , 120156 },
            { "5170SX.4.G1000.V2" , 120136 },
            { "5170SX.6.G1000"    , 120146 },
            { "5170SX.6.G1160"    , 120126 },
            { "5230X.4.G1000"     , 120157 },
            { "5230X.4.G1000.V2"  , 120137 },
            { "5230X.6.G1000"     , 120147 },
            { "5230X.6.G1160"     , 120127 },
            { "5230SX.4.G1000"    , 120158 },
            { "5230SX.4.G1000.V2" , 120138 },
            { "5230SX.6.G1000"    , 120148 },
            { "5230SX.6.G1160"    , 120128 },
            { "5320X.4.G1000"     , 120159 },
            { "5320X.4.G1000.V2"  , 120139 },
            { "5320X.6.G1000"     , 120149 },
            { "5320X.6.G1160"     , 120129 },

            // G models, flexgrip
            { "7036.62"           , 120215 },
            { "7036.62.M"         , 120217 },
            { "7050.62"           , 120221 },
            { "7050.62.M"         , 120223 }
        };


        public Object RegKey {
            get; private set;
        }

        /// <summary>
        /// Nothing runs unless Permit.SFTouchpoint is set. The return values of the Initialize
        /// calls are ignored, so a failed step does not stop the later ones.
        /// </summary>
        public void Exec() {

            if (!Permit.SFTouchpoint) return;

            // Beholde dessa eftersom uppstart baseras på diverse settings i dem
            InitializeUnits();
            // Must come before the CheckB23Option calls below, because it sets mMCNumber.
            InitializeMachine();
            InitializeTools();
            InitializeMaterial();

            Permit.BendTSO = CheckB23Option("TSO");

            bool tzb = CheckB23Option("TecZoneBend");

            // If the TecZoneBend option file decrypts and matches, demo NC counting is never
            // switched on.
            if (tzb) return;

            OEMDemoOption.CountingNC = true;
            OEMDemoOption.CheckValidity();

        }

        /// <summary>
        /// Returns a snapshot of all three inventories, including the ToolMaster one at index 2.
        /// </summary>
        public ImmutableArray<BToolList> Inventory {
            get {
                return ImmutableArray.CreateRange(mInventory);
            }
        }

        /// <summary>
        /// Returns true only if C:\MMI\OptionsCodes\&lt;name&gt;.opt exists, decrypts with the
        /// machine-number key, and its text contains name (case-insensitive). A missing file, bad
        /// hex, a machine number too short to fill the key, or a decryption error all give false.
        /// </summary>
        private bool CheckB23Option(string name) {
            try {

                string file = "C:\\MMI\\OptionsCodes\\" + name + ".opt";
                if (!file.IsFile()) return false;

                // The file holds hex byte pairs separated by '-'. Putting a '-' in front lets the
                // loop treat every pair the same way: "0A-1B" becomes "-0A-1B" and parses to bytes
                // 0x0A and 0x1B.
                string text = "-" + File.ReadAllText(file).Trim();

                string decrypt = "";
                List<byte> bytes1 = new List<byte>();

                for (int x = 0; x < text.Length; x++) {
                    if (text[x] == '-') {
                        bytes1.Add(byte.Parse(text.Substring(x + 1, 2), System.Globalization.NumberStyles.HexNumber));
                    }
                }

                byte[] key    = new byte[32];
                // The key is the first 32 bytes of the UTF-16 encoding of the machine number
                // repeated four times. Each character takes 2 bytes, so the number needs at least
                // 4 characters; a shorter one makes the copy below throw, and the method returns
                // false.
                byte[] bytes2 = Encoding.Unicode.GetBytes(mMCNumber + mMCNumber + mMCNumber + mMCNumber);
                for (int x = 0; x < key.Length; x++) {
                    key[x] = bytes2[x];
                }

                using (RijndaelManaged rm = new RijndaelManaged()) {
                    ICryptoTransform decryptor = rm.CreateDecryptor(key, mSalt);
                    using (MemoryStream memo = new MemoryStream(bytes1.ToArray())) {
                        CryptoStream s1 = new CryptoStream(memo, decryptor, CryptoStreamMode.Read);
                        // The buffer is as long as the ciphertext; padding removal makes the
                        // plaintext shorter, so the unused bytes stay zero.
                        byte[] bytes = new byte[bytes1.Count];
                        s1.Read(bytes, 0, bytes.Length);
                        decrypt = new ASCIIEncoding().GetString(bytes);
                    }
                }

                // name is used as a regex pattern, and a match anywhere in the decrypted text is
                // enough.
                Regex reg = new Regex(name, RegexOptions.IgnoreCase);
                Match mc = reg.Match(decrypt.ToUpperInvariant());
                if (mc.Success) return true;

            } catch {
            }

            return false;
        }

        /// <summary>
        /// Reads the HMI framework settings, applies the unit system, the language and the
        /// file-dialog whitelist, then saves the settings. It returns false on every path,
        /// including success.
        /// </summary>
        private bool InitializeUnits() {
            string file = @"C:\MMI\Settings\HMIFramework.Settings.xml";
            if (!file.IsFile()) {
                FX.Out(EOut.Warning, 1038);
                return false;
            }

            try {
                XDocument xdoc = XDocument.Load(file);
                XElement setting = xdoc.Root.Element("Settings");

                // German is the default and stays in effect when no CULTURE setting maps to a
                // language.
                FX.Env.Language = ELanguage.DE;

                foreach (XElement node in setting.Nodes().OfType<XElement>()) {
                    if (node.Name != "Setting") continue;
                    string key = node.AttributeS("Name").ToUpper();
                    
                    if (key == "UNITSYSTEM") {
                        string unit = node.Value.Trim().ToUpper();
                        // Any value other than METRIC, including an empty one, selects inches.
                        Hub.SetUIUnit( unit == "METRIC" ? EUnit.MM : EUnit.Inch);

                    } else if (key == "CULTURE") {
                        string culture = node.Value.Trim().ToUpper();
                        if (culture.IsBlank()) continue;

                        ELanguage lang = ELanguage.Unk;
                        // Checks enum values 1 to 24 in order and takes the first whose name is a
                        // prefix of the culture. For example, "DE-CH" maps to DE, and any EN
                        // culture maps to TE instead of EN.
                        for (int x = 1; x < 25; x++) {
                            ELanguage el = (ELanguage)x;
                            if (culture.StartsWith(el.ToString())) {
                                if (el == ELanguage.EN) el = ELanguage.TE;
                                lang = el;
                                break;
                            }
                        }

                        // add some special cases
                        if (culture == "PT-BR") lang = ELanguage.BR;
                        // These exact cultures override the prefix match above.
                        if (culture == "JA-JP") lang = ELanguage.JP;

                        // An unmatched culture leaves the earlier language in place and does not
                        // fire a change event.
                        if (lang == 0) continue;
                        FX.Env.Language = lang;
                        FX.FireLanguageChanged();

                    } else if (key == "FILEMANAGEMENTWHITELIST") {
                        List<string> whitelist = new List<string>();
                        foreach (XElement fild in node.Nodes().OfType<XElement>()) {
                            string dir = fild.Value.Trim();
                            if (dir.IsBlank()) continue;
                            whitelist.Add(dir);
                        }

                        // An empty or missing whitelist keeps the existing FX.FileDialogWhitelist.
                        if (whitelist.Count > 0) FX.FileDialogWhitelist = whitelist.ToArray();
                    }
                }

                FX.SaveSettings();

            } catch {
                FX.Out(EOut.Warning, 1039);
            }

            return false;
        }

        /// <summary>
        /// Returns the machine id it configured, or 0 after reporting a warning or error. testDir
        /// is only used when BA.Testing is set.
        /// </summary>
        public int InitializeMachine( string xmlFile = null, string testDir = null )
        {
            if( xmlFile == null )
                xmlFile = @"C:\MMI\LocalSettings\MachineConfig.xml";

            if( !File.Exists( xmlFile ) )
            {
                FX.Out( EOut.Warning, 1040 );
                return 0;
            }

            // These values are only assigned inside the try block; every catch returns, so later
            // code only runs with all of them assigned.
            int      machid;
            string   btype, mtype, mnum, dtype, lowToolFix;
            bool     safetyGuard, ba1, ba2, acb, acbwl, acblas, fastprspeed;
            bool     tcb, vMaster, manual, curtain;
            
            try
            {
                XDocument xdoc = XDocument.Load( xmlFile );
                XElement setting = xdoc.Root.Element( "Settings" );

                // Nya uppstartsprogrammet klarar endast flux som separat inmatning för G-varianter.
                MachineTypeDesc = btype = GetS( setting, "MachineType" );
                mnum = GetS( setting, "MachineNumber" );
                machid = GetS( setting, "FluxMachineID" ).ToInt();

                // Stored before the parsing below can fail, so option checks can still use the
                // number if a later setting throws.
                mMCNumber = mnum.ToUpper( CultureInfo.InvariantCulture );
                OEMDemoOption.MCNumber = mMCNumber;

                mtype = GetS( setting, "Backgauge" );
                dtype = GetS( setting, "BackgaugeFingerLeft" );

                safetyGuard  = GetS( setting, "SafetySystem" ).ToUpper().Contains( "BENDGUARD" );
                curtain = GetS( setting, "RegionType" ).ToUpper() == "USA";

                lowToolFix = GetS( setting, "LowerToolDisplacement" ).ToUpper();
                // IAxis code: NONE gives 0, TWOPOSITIONSPNEUMATICAL gives 1, and anything else,
                // including a missing setting, gives 2.
                if( lowToolFix == "NONE" ) { lowToolFix = "0"; } else if( lowToolFix == "TWOPOSITIONSPNEUMATICAL" ) { lowToolFix = "1"; } else { lowToolFix = "2"; }

                string[] opts = { "STANDARD", "B38_120" };

                // A bending aid counts as present when its value starts with STANDARD or B38_120.
                ba1 = opts.Any( GetS( setting, "BendingAid1" ).ToUpper().StartsWith );
                ba2 = opts.Any( GetS( setting, "BendingAid2" ).ToUpper().StartsWith );
                vMaster = GetS( setting, "ToolMasterType" ).ToUpper() == "STANDARD";
                manual = GetS( setting, "UpperToolClamping" ).ToUpper() == "MANUAL";

                XElement parent = xdoc.Root.Element( "Options" );
                // Option flags are read from the Options element, not Settings; a missing flag is
                // false.
                acb = GetB( parent, "ACB" );
                acbwl = GetB( parent, "AcbWireless" );
                acblas = GetB( parent, "AcbLaser" );
                tcb = GetB( parent, "TCB" );
                fastprspeed = GetB( parent, "FastPressSpeed" );
            }
            catch
            {
                FX.Out( EOut.Warning, 1041 );
                return 0;
            }

            if( machid == 0 )
            {
                try
                {
                    // Maps the Backgauge value, with "Axis" removed, to the axis number used in
                    // the model key. For example, "FourAxis" gives 4 and "FiveV2Axis" gives 52. An
                    // unlisted value throws, and the method returns 0.
                    var title = new Dictionary<string, int> { { "Two", 2 }, { "Three", 3 }, { "Four", 4 }, { "Five", 5 }, { "Six", 6 }, { "FiveV2", 52 } };
                    // Keeps only the digits of the left finger type. Only 1000, 1160 and 10002 are
                    // treated as G variants, and 10002 becomes "1000.V2".
                    string digit = Regex.Replace( dtype, @"\D", "" );

                    if( !( digit is "1000" or "1160" or "10002" ) ) digit = "";
                    if( digit == "10002" ) digit = "1000.V2";

                    // Drops the first seven characters of MachineType and adds the axis number.
                    // For example, model text M with FourAxis and a finger whose digits are 1000
                    // gives "M.4.G1000", and manual clamping adds ".M". A key missing from
                    // sMachines throws, and the method returns 0 with warning 1042.
                    string maKey = btype.Substring( 7, btype.Length - 7 ) + "." + title[ mtype.Replace( "Axis", "" ) ];

                    if( digit != "" ) maKey += ".G" + digit;
                    // Without a G variant, a V2 finger turns a key such as "M.5" into "M.52".
                    if( digit == "" && !maKey.EndsWith( "2" ) && dtype.ContainsIC( "V2" ) ) maKey += "2";
                    if( manual ) maKey += ".M";

                    machid = sMachines[maKey];
                }
                catch
                {
                    FX.Out( EOut.Warning, 1042 );
                    return 0;
                }
            }

            try
            {
                string mcDir = ( BA.Testing && testDir != null ? testDir : FX.DataDir ) + "/Machine/" + machid;

                string iniFile = mcDir + "/options.ini";

                // The machine definition must exist before anything is unloaded or rewritten;
                // otherwise the current machine state is left as it was.
                if( !BA.ExistsRead( $"mc:{machid}/machine.curl" ) )
                {
                    FX.Out( EOut.Error, 1043, machid );
                    return 0;
                }

                Machine.UnloadAll();

                FX.Settings.Bend.OpDefault.BendSafetyMethod = curtain ? Sheaf.EBendSafety.Curtain : Sheaf.EBendSafety.BendGuard;

                FX.SetMarker( mcDir, true );
                // Rewrites options.ini completely with Version=4 and each option as 0 or 1, except
                // IAxis, which gets the 0/1/2 code computed above.
                using( StreamWriter writer = new StreamWriter( mcDir + "/options.ini" ) )
                {
                    writer.WriteLine( "[Data]\r\nVersion={0}\r\nBendGuard={1}\r\nBendAid0={2}", 4, (int)( safetyGuard ? 1 : 0 ), (int)( ba1 ? 1 : 0 ) );
                    writer.WriteLine( "BendAid1={0}\r\nACBClassic={1}\r\nACBWireless={2}", (int)( ba2 ? 1 : 0 ), (int)( acb ? 1 : 0 ), (int)( acbwl ? 1 : 0 ) );
                    writer.WriteLine( "ACBLaser={0}\r\nTCB={1}\r\nIAxis={2}\r\nFastPressSpeed={3}", new object[] { (int)( acblas ? 1 : 0 ), (int)( tcb ? 1 : 0 ), lowToolFix, (int)( fastprspeed ? 1 : 0 ) } );
                }

                Directory.CreateDirectory( FX.DataDir + "/Recent" );

                // The default machine is only replaced outside testing; it is fetched after
                // options.ini has been written.
                if( !BA.Testing ) BendMachine.Default = BendMachine.Get( machid.ToString() );

                FX.SaveSettings();

                Hub.ConfigChanged();

            }
            catch
            {
                FX.Out( EOut.Warning, 1044 );
                return 0;
            }

            return machid;
        }

        /// <summary>
        /// Loads the tool JSON file, filters tools, updates ToolInventory, and saves it
        /// </summary>
        /// <param name="jsonFile">Source .json file of bending tools</param>
        /// <returns>this</returns>
        public B23Init InitializeTools(string jsonFile = null)
        {
            // When the file is missing, the existing libraries and inventories are left unchanged
            // and the method returns this, so calls can be chained.
            if( jsonFile == null )
                jsonFile = @"C:\MMI\LocalSettings\TecZoneBendBendingTools.json";

            if( !jsonFile.IsFile() )
            {
                FX.Out( EOut.Warning, 1131 );
                return this;
            }

            // Resets the inventories, adds the JSON quantities to them, then writes them back;
            // LoadToolJSON needs the libraries loaded by PrepareForToolInit.
            PrepareForToolInit();
            LoadToolJSON( jsonFile );
            SaveToolInventory();

            return this;
        }

        /// <summary>
        /// Ready the library and inventory for reconfiguration
        /// </summary>
        private void PrepareForToolInit()
        {
            // The library must be loaded here so that the inventory is reset
            for( int machineType = 0; machineType < 2; machineType++ )
            {
                // The finally block turns FX.Silent off again even if loading a library throws;
                // that exception is not caught here and reaches the caller.
                try
                {
                    FX.Silent = true; //Avoid popup
                    mLibrary[ machineType ] = BToolLibrary.Get( machineType );
                    mInventory[ machineType ] = new BToolList();
                }
                finally
                {
                    FX.Silent = false;
                }
            }
            mInventory[ 2 ] = new BToolList(); //Separate inventory for ToolMaster stuff
            FX.Silent = false;
        }

        /// <summary>
        /// Adds each listed tool with a nonzero quantity to its library's inventory and to the
        /// ToolMaster inventory, along with matching sensor pairs. Returns false with warning 1133
        /// if the JSON cannot be read or walked.
        /// </summary>
        private bool LoadToolJSON( string jsonFile )
        {
            // Makes sure each unmatched tool name is warned about only once.
            var warns = new HashSet<string>();
            try
            {
                JSObject root = JSONReader.Read( jsonFile );
                var tools = root[ "Tools" ];
                for( int x = 0, count = tools.Count ; x < count ; x++ )
                {
                    var tool = tools[ x ];
                    int number = tool[ "AvailableQuantityForToolMaster" ].N;
                    // The machine inventory gets at least the ToolMaster quantity. For example,
                    // AvailableQuantity 3 and ToolMaster 5 give 5 in both inventories, while 0 and
                    // 0 skip the tool.
                    int number2 = Math.Max(tool[ "AvailableQuantity" ].N, number);
                    if( number2 == 0 && number == 0 ) continue;

                    string name = tool[ "Name" ].S;

                    // TEC-12949: orderNumber is now padded for numerical sorting, with '_' as separator; we must remove padding 
                    string sensorname = "";
                    string orderNo = tool[ "OrderNumber" ].S; int sep = orderNo.IndexOf( '_' );
                    // Only the cut at '_' depends on the if; trimming and removing leading zeros
                    // always run. For example, "000123_7" becomes "123".
                    if( sep != -1 ) orderNo = orderNo.Substring( 0, sep ); orderNo = orderNo.Trim().TrimStart( '0' );

                    // Extract sensor identifier
                    int plus = orderNo.IndexOf( '+' ); 

                    if( plus != -1 )
                    {
                        // "123+ABCDE" splits into order number "123" and sensor name "ABCDE".
                        sensorname = orderNo[ ( plus + 1 ).. ];
                        orderNo = orderNo[ ..(plus) ];
                    }

                    string altname = BTool.TrimOrderNo( name );
                    var tools2 = new List<BTool>{ FindTool( name, altname, orderNo ) };
                    // A die also adds its twin; nulls are removed, so an unmatched tool leaves the
                    // list empty.
                    tools2.Add( ( tools2[ 0 ] is BDie die ) ? ( BTool ) die.Twin : null!);
                    tools2.RemoveNulls();

                    if( tools2.Count == 0 && warns.Add( name ) ) FX.Out( EOut.Warning, 1132, name );
                    foreach( var tool2 in tools2 )
                    {
                        // The owner id selects inventory 0 or 1, matching the library the tool
                        // came from.
                        int owner = tool2.Owner.Id;
                        BTool.Piece piece = ParsePiece( tool );
                        mInventory[ owner ].AddPiece( tool2, piece, number2 );
                        mInventory[ 2 ].AddPiece( tool2, piece, number );

                        // Have to handle sensor separately; doesn't exactly match a CX [VK] '+NNNN' designation
                        if (sensorname.Length >= 5)
                        {
                            if (tool2 is BPunch punch)
                            {
                                // A WL-Sensor segment (piece type 26) only matches sensor pairs
                                // whose name ends in "/WL"; any other segment only matches pairs
                                // without that ending.
                                var preds = punch.SensorPairs.Where( a => a.Name.EndsWith( "/WL" ) == ( piece.WZGArt == 26 ) );
                                BSensorPair match = preds.FirstOrDefault( a => a.Name.StartsWith( sensorname ) );
                                if (match != null)
                                {
                                    mInventory[ owner ].AddSensorPair( match, number2 );
                                    mInventory[ 2 ].AddSensorPair( match, number2 );
                                }
                            }
                        }
                    }
                }

                return true;
            }
            catch
            {
                FX.Out( EOut.Warning, 1133 );
                return false;
            }
        }

        /// <summary>
        /// Returns the first match, or null. The tool name and alternate name are first remapped
        /// through the catalog, and library 1 is searched completely before library 0.
        /// </summary>
        private BTool FindTool(string name, string altname, string pieceOrderNo)
        {
            BTool foundTool = null;

            // TCB:023 2019-01-09 Check if there's a remap in the catalog for this tool's name
            if (BToolLibrary.NameRemap.TryGetValue(name, out string newName))
                name = newName;

            if (BToolLibrary.NameRemap.TryGetValue(altname, out string newaltname))
                altname = newaltname;

            // Give library 1 priority followed by library 0
            for (int library = 1; 0 <= library; library--)
            {
                BToolLibrary lib = mLibrary[library];
                if (lib == null) continue; // Happens if machine type is unknown

                // Pass I: First try to find an exact match against the full piece OrderNo
                if (!pieceOrderNo.IsBlank())
                    foundTool = lib.Tools.FirstOrDefault(a => (a.Name.EqualsIC(name) || a.Name.EqualsIC(altname))
                                                           && a.CatalogSet != null
                                                           && a.CatalogSet.Any(pc => pc.OrderNo.EqualsIC(pieceOrderNo)));
                // Pass II: Fallback on the older association with name only. This is needed mostly for
                // custom/user tools that don't have CatalogSet. Also matches for an empty piece OrderNo
                if (foundTool == null)
                    foundTool = lib.Tools.FirstOrDefault(a => a.Name.EqualsIC(name) || a.Name.EqualsIC(altname));

                // Pass III: We couldn't find a tool by the given tool Name, try to see if the
                // piece OrderNo matches some piece OrderNo in the catalog for this tool (reverse search)
                if (!pieceOrderNo.IsBlank() && foundTool == null)
                    foundTool = lib.Tools.FirstOrDefault(a => a.CatalogSet != null && a.CatalogSet.Any(pc => pc.OrderNo.EqualsIC(pieceOrderNo)));

                // Stops at the first library that gives a match in any pass, so library 0 is only
                // searched when library 1 finds nothing.
                if (foundTool != null) break;
            }

            return foundTool;
        }

        /// <summary>
        /// Maps the JSON SegmentType to a piece type; any unlisted segment type keeps the default
        /// 16. The length comes from the JSON.
        /// </summary>
        private BTool.Piece ParsePiece(JSObject tool)
        {
            short type = 16; // Standard tool piece

            switch (tool["SegmentType"].N)
            {
                case 1: type = 17; break; // Left end
                case 2: type = 18; break; // Right end
                case 16: type = 20; break; // Standard piece
                case 256: type = ParseEnd(); break; // Omega middle piece
                case 512: type = ParseEnd(); break; // Swanneck middle piece
                case 2048: type = 22; break; // XDie universal piece
                case 4096: type = 26; break; // WL-Sensor
            }
            
            short ParseEnd()
            {
                // Peek through library 1 for a tool with a matching name and return piece.WZGArt
                var preds = BToolLibrary.Get( 1 ).Tools.Where( t => t.NameMatch( tool[ "Name" ].ToString() ) );
                var found = preds.FirstOrDefault();
                // A middle piece gets type 19 if the first library-1 tool whose name matches has
                // any catalog piece of type 19; otherwise, including when no tool matches, it gets
                // type 21.
                return found?.CatalogSet?.Any( p => p.WZGArt == 19 ) == true ? ( short ) 19L : ( short ) 21L ;
            }

            return new BTool.Piece( (float)tool[ "Length" ].D, type, BTool.EFinish.None );
        }

        /// <summary>
        /// Applies the machine inventories to their libraries and writes the ToolMaster inventory
        /// to its own file. Any failure gives warning 1048.
        /// </summary>
        private void SaveToolInventory()
        {
            try
            {
                // In B23 the machine-specific inventory will not contain non-machine-specific tools (e.g. some ToolMaster tools),
                // but we don't expect that scenario to be common enough to handle explicitly.
                for( int machineType = 0; machineType < 2; machineType++ )
                    if( mLibrary[ machineType ] != null && !BA.Testing )
                        // We don't save mLibrary[machineType], because the inventory state has
                        // already been applied to that library (within BToolList.AddPiece())
                        mLibrary[ machineType ].Inventory = mInventory[ machineType ];

                // Save inventory for ToolMaster
                var inventory = mInventory[2];
                // An empty ToolMaster inventory writes nothing and skips the flush.
                if (!inventory.IsEmpty)
                {
                    Directory.CreateDirectory(BToolLists.Dir);
                    inventory.Filename = BToolLists.Dir + "/ToolMaster.btools";
                    if (!BA.Testing)
                    {
                        using (Stream stream = BA.OpenWrite(inventory.Filename))
                            Auswerfen.AuCurl.Save(inventory, stream);
                    }
                    BToolLists.Flush();
                }
            }
            catch
            {
                FX.Out(EOut.Warning, 1048);
            }
        }

        /// <summary>
        /// Turns the customer raw materials into user materials with ids after the standard ones,
        /// saves them and resets Material.All. Returns false with warning 1049 or 1050 on failure.
        /// </summary>
        private bool InitializeMaterial()
        {
            string file = @"C:\MMI\LocalSettings\CustomerRawMaterials.materials";
            if( !file.IsFile() )
            {
                FX.Out( EOut.Warning, 1049 );
                return false;
            }

            var newmatls = new List<Material>();

            // Only standard materials are checked for NC-name clashes and used for the id base;
            // the new materials are not checked against each other.
            var oldmatls = Material.All.Where(a => a.Standard).ToList();

            // For example, if the highest standard id is 40, the new materials get ids 41, 42 and
            // so on, in file order.
            int maxId = oldmatls.MaxOrDefault( a => a.Id );

            try
            {
                JSObject root = JSONReader.Read( file );
                var matls = root[ "RawMaterials" ];
                for( int x = 0, count = matls.Count ; x < count ; x++ )
                {
                    var matl = matls[ x ];

                    Material newmatl = new Material
                    {
                        Name    = matl[ "DisplayName"       ].S,
                        NCName  = matl[ "Name"              ].S,
                        TechName= matl[ "TechnologyName"    ].S,
                        EModulus= (float)matl[ "ElasticityModulus" ].D.Round(1),
                        Tensile = (float)matl["MaxTensileStrength"].D,
                        Density = 7.85f
                    };

                    // Skip materials whose NC name already belongs to a standard material
                    if (oldmatls.Any(a => a.NCName.ToUpper() == newmatl.NCName.ToUpper())) continue;
                    // The HashSet removes duplicates, so a material whose display name equals its
                    // NC name gets that name only once.
                    newmatl.AltNames = new HashSet<string> { newmatl.Name, newmatl.NCName, newmatl.TechName }.ToArray();
                    newmatl.Id = ++maxId;

                    newmatls.Add( newmatl );
                }

                Materials all     = new Materials{ All = newmatls };
                string    newfile = BA.Testing ? FX.DataDir + "/System/user-material.curl;" : "home:System/user-material.curl";
                Auswerfen.AuCurl.Save( all, BA.OpenWrite( newfile ) );
                Material.All = null;
            }
            catch
            {
                FX.Out( EOut.Warning, 1050 );
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the trimmed text of the child element. If that is blank, it returns the local
        /// name of the child's first element, so
        /// &lt;Backgauge&gt;&lt;FourAxis/&gt;&lt;/Backgauge&gt; gives "FourAxis". A missing element
        /// gives an empty string.
        /// </summary>
        private static string GetS( XElement elem, string node )
        {
            XElement value = elem.Element( node );

            if( value == null ) return "";
            if( !value.Value.IsBlank() ) return value.Value.Trim();

            if( value.FirstNode is XElement error )
                return error.Name.LocalName.Trim();

            return "";
        }

        private static bool GetB( XElement elem, string node )
        {
            // Only "true", in any letter case, counts as set; a missing element gives false.
            return GetS( elem, node ).ToUpper() == "TRUE";
        }

    }
}
