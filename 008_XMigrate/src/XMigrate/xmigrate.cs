/*
 * Migrates per-machine settings from legacy .ini and .mxd files under a home folder into each
 * machine's machines\<id>\machine.xml, where the id is the digits in each source file's name. Go
 * runs the converters in a fixed order, and each one does the same round trip: it loads
 * machine.xml (or starts a fresh Machine root), rebuilds only its own child section, and saves the
 * file again, so later steps keep what earlier steps wrote. For .mxd files the new CAM3D section
 * is saved first, and then an automation instance of the CAM application turns a generated .t3
 * file into machine.l3d. That instance stays open across files and is closed once at the end.
 * Optionally, two external exporters are run and their machine.ini and metal.in output is merged
 * into each machine file. All output goes through the custom Write serializer.
 */
using System;
using System.Runtime.InteropServices;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Xml.Linq;
using Atom;

//loop all files in etc folder
//read all values for the original .ini files
//write those values to an appropriate xml file under the machine folder
//continue until all files in etc folder were read through

namespace XMigrate
{
    class XMigrate
    {
        /// <summary>
        /// Timeout in milliseconds for WaitForExit on the expmetal and expmc exporters.
        /// </summary>
        const int nWaitTime = 10000;	// 10 seconds timeout

        /// <summary>
        /// When set (DontDeleteT3 non-zero in the XMigrate section of lego.ini), the intermediate
        /// .t3 file is kept after conversion.
        /// </summary>
        bool miDontDeleteT3;
        /// <summary>
        /// Gates the exporter-based steps UpdateClampInfo and UpdateMaterialList.
        /// </summary>
        bool miOutputAdditionalInfos;
        /// <summary>
        /// Static so that the static Save(XDocument, int) can build paths; each constructor call
        /// overwrites it.
        /// </summary>
        static string mHome;

        public XMigrate(bool iOutputAdditionalInfos)
        {
            // Base folder for every path used later: etc\ inputs, *.mxd files at its top level,
            // and machines\<id>\ outputs.
            mHome = Util.GetLocalFile("");
            IniFile ini = new IniFile(@"c:\mm\lego.ini", "XMigrate");
            miDontDeleteT3 = ini.GetN("DontDeleteT3") != 0;
            miOutputAdditionalInfos = iOutputAdditionalInfos;
        }

        public void Go()
        {
            // Each handler loads and saves machine.xml for its id, so several source files that
            // share an id add their sections to the same document one after another.
            Directory.GetFiles(mHome, @"etc\dfields_*.ini").ForEach(a => ProcessDField(a));
            Directory.GetFiles(mHome, @"etc\textmark_*.ini").ForEach(a => ProcessTextMark(a));
            Directory.GetFiles(mHome, @"etc\pierce_*.ini").ForEach(a => ProcessPierce(a));
            Directory.GetFiles(mHome, @"etc\aftercut_*.ini").ForEach(a => ProcessAfterCut(a));
            Directory.GetFiles(mHome, @"*.mxd").ForEach(a => ProcessMXD(a));
            // Runs once after every .mxd has been handled, so a single CAM instance serves all
            // conversions; any failure here is swallowed.
            StopMetaCAM();

            // These steps read machine.ini and metal.in by relative path, so they depend on the
            // current working directory.
            if (miOutputAdditionalInfos)
            {
                UpdateClampInfo();
                UpdateMaterialList();
            }
        }

        /// <summary>
        /// Makes up to 10 attempts: take the instance from the AppDomain data slot or from the
        /// running-object lookup and call Show(1) on it; any exception, Show included, launches
        /// metacam.exe (or alfacam.exe when only that exists) and waits for input idle before the
        /// next attempt. Returns null if all 10 attempts fail.
        /// </summary>
        object StartMetaCAM()
        {
            for (int n = 0; n < 10; n++)
            {
                try
                {
                    object mcType = AppDomain.CurrentDomain.GetData("MetaCAM5.Application.5") ?? Marshal.GetActiveObject("MetaCAM5.Application.5");
                    // Setting visible on the DLL's window
                    mcType.GetType().InvokeMember("Show", System.Reflection.BindingFlags.InvokeMethod, null, mcType, new object[] { 1 });
                    return mcType;
                }
                catch (Exception)
                {
                    // Cannot find local instance, so launch one
                    string exe = Util.GetLocalFile("metacam.exe");
                    string exe2 = Util.GetLocalFile("alfacam.exe");
                    if (!File.Exists(exe) && File.Exists(exe2))
                        exe = exe2;
                    Process prc = Process.Start(exe);
                    prc.WaitForInputIdle();
                }
            }
            return null;
        }


        /// <summary>
        /// Closes whatever instance StartMetaCAM would find; the empty catch means a missing
        /// instance or a failed Close is ignored.
        /// </summary>
        void StopMetaCAM()
        {
            try
            {
                object mcType = AppDomain.CurrentDomain.GetData("MetaCAM5.Application.5") ?? Marshal.GetActiveObject("MetaCAM5.Application.5");
                mcType.GetType().InvokeMember("Close", System.Reflection.BindingFlags.InvokeMethod, null, mcType, new object[] { });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Drops everything up to the last slash or backslash, then joins every numeric character
        /// of the name. For example, "etc\pierce_12.ini" gives "12", so 12, and "a1b2.mxd" gives
        /// 12. No digits, or a string int.TryParse rejects (such as overflow), gives 0.
        /// </summary>
        int GetID(string file)
        {
            int  a = file.LastIndexOfAny(new[] { '\\', '/' });
            if (a != -1)
                file = file.Substring(a + 1);
            string s = new string(file.Where(c => Char.IsNumber(c)).ToArray());
            int ret = 0;
            int.TryParse(s, out ret);
            return ret;
        }

        /// <summary>
        /// Never writes to disk. A missing file yields an in-memory document with a bare
        /// &lt;Machine ID="id"&gt; root, which the caller fills and passes to Save.
        /// </summary>
        XDocument Load(int id)
        {
            string file = string.Format(@"{0}\machines\{1}\machine.xml", mHome, id);
            if (File.Exists(file))
                return XDocument.Load(file);
            else
            {
                XDocument doc = new XDocument();
                XElement z = new XElement(XName.Get("Machine"));
                doc.Add(z);
                z.SetAttributeValue(XName.Get("ID"), id);
                return doc;
            }
        }

        /// <summary>
        /// Element() finds only the first child with that name, so only that child is removed. The
        /// fresh empty element is appended last, so a rebuilt section moves to the end of the
        /// parent.
        /// </summary>
        static XElement ReplaceElem(XElement parent, string name)
        {
            XElement elem = parent.Element(XName.Get(name));
            if (elem != null)
                elem.Remove();
            elem = new XElement(XName.Get(name));
            parent.Add(elem);
            return elem;
        }

        /// <summary>
        /// Always appends, even when a sibling of the same name exists; the repeated DField,
        /// AfterCut and Pierce entries rely on this.
        /// </summary>
        static XElement AddElem(XElement parent, string name)
        {
            XElement elem = new XElement(XName.Get(name));
            parent.Add(elem);
            return elem;
        }

        /// <summary>
        /// SetAttributeValue with a null value removes the attribute instead of writing it.
        /// </summary>
        static XElement AddAttr(XElement elem, string name, object value)
        {
            elem.SetAttributeValue(name, value);
            return elem;
        }

        /// <summary>
        /// Values are compared as text, and a match becomes null, which drops the attribute.
        /// Example: MaxHeight "9999" against default 9999 is omitted, but "9999.0" does not match
        /// and is written.
        /// </summary>
        static XElement AddAttr(XElement elem, string name, object value, object def)
        {
            if (value.ToString() == def.ToString())
                value = null;
            elem.SetAttributeValue(name, value);
            return elem;
        }

        // <attrName>, <attrIniValue>, <thisAttrDefValue>, ...
        static void CopyAttrs(IniFile ini, XElement elem, params object[] a)
        {
            // The arguments come in pairs: an attribute name (also the ini key read with GetS) and
            // its default. The array must therefore have an even length, or a[n + 1] goes out of
            // range.
            for (int n = 0; n < a.Length; n += 2)
            {
                string s = (string)a[n];
                AddAttr(elem, s, ini.GetS(s), a[n + 1]);
            }
        }

        /// <summary>
        /// Trims first, then cuts at the first ';' anywhere, quoted text included; spaces before
        /// the ';' stay. A line that is only a comment becomes "", which ProcessMXD filters out.
        /// </summary>
        static string Uncomment(string s)
        {
            s = s.Trim();
            int n = s.IndexOf(';');
            if (n == -1)
                return s;
            return s.Substring(0, n);
        }

        /// <summary>
        /// Starts exe hidden, without a shell and in the current directory. Stdout and stderr lines
        /// go into one list in arrival order, and the call blocks until the process exits. A null
        /// Process becomes an IOException.
        /// </summary>
        public static string[] RunApp(string exe, string args)
        {
            List<string> output = new List<string>();
            ProcessStartInfo si = new ProcessStartInfo
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                Arguments = args,
                WorkingDirectory = Directory.GetCurrentDirectory(),
                FileName = exe,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            };
            Process p = Process.Start(si);
            if (p == null)
                throw new IOException(string.Format("Unable to execute {0}", exe));

            p.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null)output.Add(e.Data); };
            p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null)output.Add(e.Data); };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            p.WaitForExit();
            p.Close();
            return output.ToArray();
        }

        /// <summary>
        /// Parses one .mxd (comments stripped, blank lines removed) by finding header lines and
        /// reading fixed offsets after them. It then rewrites the CAM3D section and converts a .t3
        /// file to machine.l3d. A missing header makes First throw, and a bad number makes
        /// double.Parse throw.
        /// </summary>
        void ProcessMXD(string file)
        {
            int id = GetID(file);
            string[] a = File.ReadAllLines(file).Select(s => Uncomment(s)).Where(s => s.Length > 0).ToArray();
            // Index 6 is the character right after the opening quote: for the line type "N", the
            // machine type is 'N'. Type 'Q' returns before anything is written or deleted.
            char machinetype = a.First(s => s.StartsWith("type \"")) [6];
            if (machinetype == 'Q')
                return;
            // axis_limits
            int n = a.IndexOf(a.First(s => s.StartsWith("axis_limits ")));
            Console.Write("Processing {0}", file);
            List<double> axislimits = new List<double>();
            // Reads the three lines after the axis_limits header. Commas, spaces, angle brackets
            // and tabs all act as separators, so "<-10, 2000>" gives -10 and 2000. double.Parse
            // uses the current culture.
            for (int i = 1; i <= 3; i++)
                axislimits.AddRange(a[n + i].Split(new char[] {',', ' ', '<', '>', '\t'}, StringSplitOptions.RemoveEmptyEntries).Select(s => double.Parse(s)));
            // type_specific
            List<double> ikparams = new List<double>();
            n = a.IndexOf(a.First(s => s.StartsWith("type_specific ")));
            // Only uppercase 'M' and 'N' have one IK parameter line; every other type, 'n'
            // included, has three.
            int ikNum = machinetype == 'M' || machinetype == 'N' ? 1 : 3;
            // Skips the ikNum parameter lines and appends the next two lines to the axis limits.
            // With ikNum 3 these are header+4 and header+5; with ikNum 1 they are header+2 and
            // header+3.
            for (int i = ikNum; i <= ikNum + 1; i++ )
                axislimits.AddRange(a[n + i + 1].Split(new char[] {',', ' ', '<', '>', '\t'}, StringSplitOptions.RemoveEmptyEntries).Select(s => double.Parse(s)));
            // Each parameter line directly after the header must hold one bare number.
            for (int i = 1; i <= ikNum; i++ )
                ikparams.Add(double.Parse(a[i + n]));
            // Fix the one param where the sign is important (angle between Y-axis and Slave axis)
            if (ikNum >= 2)
                ikparams[1] = Math.Abs(ikparams[1]);
            if (ikparams.Count != ikNum)
                throw new Exception("type_specific not well formed");

            // home_location
            n = a.IndexOf(a.First(s => s.StartsWith("home_location ")));
            // The line after home_location must yield exactly three numbers; they become
            // WristAsDrawn.
            List<double> wristaxisrest = a[n + 1].Split(new char[] { ',', ' ', '<', '>', '\t' }, StringSplitOptions.RemoveEmptyEntries).Select(s => double.Parse(s)).ToList();
            if (wristaxisrest.Count != 3)
                throw new Exception("home_location not well formed");

            // nc_origin
            n = a.IndexOf(a.First(s => s.StartsWith("nc_origin ")));
            // The line after nc_origin must yield exactly three numbers, written as NCOrigin.
            List<double> ncorigin = a[n + 1].Split(new char[] { ',', ' ', '<', '>', '\t' }, StringSplitOptions.RemoveEmptyEntries).Select(s => double.Parse(s)).ToList();
            if (ncorigin.Count != 3)
                throw new Exception("nc_origin not well formed");

            // The three axis_limits lines and the two type_specific lines together must give
            // exactly 10 values, for example five min,max pairs.
            if (axislimits.Count != 10)
                throw new Exception("axis_limits not well formed");

            XDocument machine = Load(id);
            // CAM3D is rebuilt from nothing on every run, so attributes not set below (such as
            // DoesPlanarCode) vanish when the multiaxis file no longer asks for them.
            XElement cam3d = ReplaceElem(machine.Root, "CAM3D");
            AddAttr(cam3d, "AxisCount", 5);
            // ToUpper makes both 'N' and 'n' use ZWrist; every other type uses Offset.
            string geomtype = char.ToUpper(machinetype) == 'N' ? "ZWrist" : "Offset";
            string azero = "-Y";
            string adir = "CCW";
            string bdir = "CW";
            // Defaults are AZero -Y, ADir CCW, BDir CW. B and D change only BDir; L changes all
            // three; N and n change only AZero to -X; Y sets +X. Any other letter keeps the
            // defaults.
            switch (machinetype)
            {
                case 'B':
                case 'D':
                    bdir = "CCW";
                    break;
                case 'L':
                    azero = "-X";
                    adir = "CW";
                    bdir = "CCW";
                    break;
                case 'N':
                case 'n':
                    azero = "-X";
                    break;
                case 'Y':
                    azero = "+X";
                    break;
            }
            AddAttr(cam3d, "GeomType", geomtype);
            AddAttr(cam3d, "WristAsDrawn", wristaxisrest.ToCSV());
            AddAttr(cam3d, "NCOrigin", ncorigin.ToCSV());
            AddAttr(cam3d, "AZero", azero);
            AddAttr(cam3d, "ADir", adir);
            AddAttr(cam3d, "BDir", bdir);
            AddAttr(cam3d, "IKParams", ikparams.ToCSV());
            XElement coordsystems = AddElem(cam3d, "CoordSystems");
            XElement coordsystem = AddElem(coordsystems, "CoordSystem");
            AddAttr(coordsystem, "Type", 0);	// CST_NATIVE
            AddAttr(coordsystem, "Name", "Native");
            // 3-axis: X,Y,Z,V,U
            // 5-axis: X,Y,Z,C,A
            string axisnames = "X,Y,Z,V,U";
            // Y and Z name their rotaries A,B; L, N and n use C,A; every other type keeps V,U.
            switch (machinetype)
            {
                case 'Y':
                case 'Z':
                    axisnames = "X,Y,Z,A,B";
                    break;
                case 'L':
                case 'N':
                case 'n':
                    axisnames = "X,Y,Z,C,A";
                    break;
            }
            AddAttr(coordsystem, "AxisNames", axisnames);
            AddAttr(coordsystem, "Limits", axislimits.ToCSV());
            coordsystem = AddElem(coordsystems, "CoordSystem");
            AddAttr(coordsystem, "Type", 3);	// CST_AXISMODEL
            AddAttr(coordsystem, "Name", "Model");
            // Substring(6) drops the six characters "X,Y,Z," and keeps the two rotary names, so
            // "X,Y,Z,C,A" becomes "Xm,Ym,Zm,C,A". This works only while the linear names are
            // single letters.
            string axismodelnames = "Xm,Ym,Zm," + axisnames.Substring(6);
            AddAttr(coordsystem, "AxisNames", axismodelnames);
            coordsystem = AddElem(coordsystems, "CoordSystem");
            AddAttr(coordsystem, "Type", 7);	// CST_NCCODE
            AddAttr(coordsystem, "Name", "NC-Code");
            string nccodenames = "Xc,Yc,Zc," + axisnames.Substring(6);
            AddAttr(coordsystem, "AxisNames", nccodenames);

            // Optional per-id file. Its flags are written as 1 only when non-zero, and the step
            // values are read only when CantInterpolateWrist is set, with 5.0 and 3.0 passed to
            // GetF as defaults.
            string multifile = string.Format(@"{0}\etc\multiaxis_{1}.ini", mHome, id);
            if (File.Exists(multifile))
            {
                Console.WriteLine();
                Console.Write("Processing {0}", multifile);
                IniFile multi = new IniFile(multifile, "Basic");
                if (multi.GetN("DoesPlanarCode") != 0)
                    AddAttr(cam3d, "DoesPlanarCode", 1);
                if (multi.GetN("CantInterpolateWrist") != 0)
                {
                    AddAttr(cam3d, "CantInterpolateWrist", 1);
                    AddAttr(cam3d, "NCCodeLengthStep", multi.GetF("NCCodeLengthStep", 5.0));
                    AddAttr(cam3d, "NCCodeAngleStep", multi.GetF("NCCodeAngleStep", 3.0));
                }
            }
            // Saved before the conversion, so the machine.xml path handed to MXD2T3 already holds
            // the new CAM3D section.
            Save(machine, id);


            // Create a .t3 file for conversion into a .l3d
            string mxdfile = string.Format(@"{0}\{1}.mxd", mHome, id);
            string machinefile = string.Format(@"{0}\machines\{1}\machine.xml", mHome, id);
            string t3file = string.Format(@"{0}\{1}.t3", mHome, id);
            string l3dfile = string.Format(@"{0}\machines\{1}\machine.l3d", mHome, id);
            // The .mxd path is rebuilt from the id rather than taken from the input, so
            // "machine_5.mxd" leads to a lookup of 5.mxd and the conversion is skipped if that
            // file is missing.
            if (File.Exists(mxdfile) && machinetype != 'Q')
            {
                MXD2T3.Process(mxdfile, machinefile, t3file);
                // Late-bound automation calls: open the .t3 with flag 0, take the active model,
                // save it as machine.l3d, then close that model while leaving the application
                // running.
                object mc = StartMetaCAM();
                if (mc != null)
                {
                    mc.GetType().InvokeMember("OpenFile", System.Reflection.BindingFlags.InvokeMethod, null, mc, new object[] { t3file, 0});
                    object doc = mc.GetType().InvokeMember("GetActiveModel", System.Reflection.BindingFlags.InvokeMethod, null, mc, new object[] { });
                    doc.GetType().InvokeMember("SaveAs", System.Reflection.BindingFlags.InvokeMethod, null, doc, new object[] { l3dfile });
                    doc.GetType().InvokeMember("Close", System.Reflection.BindingFlags.InvokeMethod, null, doc, new object[] { });
                }
            }
            // Runs even when no .t3 was produced, such as when the .mxd lookup failed.
            if (!miDontDeleteT3)
                File.Delete(t3file);
            Console.WriteLine();
        }


        /// <summary>
        /// Copies eight TextMark settings from the Basic section. Any value equal in text to its
        /// default is left out.
        /// </summary>
        void ProcessTextMark(string file)
        {
            int id = GetID(file);
            Console.WriteLine("Processing {0}", file);
            XDocument machine = Load(id);
            IniFile ini = new IniFile(file, "Basic");
            XElement e = ReplaceElem(machine.Root, "TextMark");
            CopyAttrs(ini, e, "ForceUppercase", 0, "MinHeight", 0, "MaxHeight", 9999, "RotateStep", 0, "CharWidth", 10, "CharSpace", 2, "YMinTravel", 0, "CodeFormat", 0);
            Save(machine, id);
        }

        /// <summary>
        /// Writes one DField per key Field1..FieldCount from ToolingItemFields. A Count of 0 leaves
        /// an empty ToolingDFields element.
        /// </summary>
        void ProcessDField(string file)
        {
            int id = GetID(file);
            Console.WriteLine("Processing {0}", file);
            XDocument machine = Load(id);
            IniFile ini = new IniFile(file, "ToolingItemFields");
            XElement e = ReplaceElem(machine.Root, "ToolingDFields");
            // max is read once, before the loop starts.
            for (int n = 1, max = ini.GetN("Count"); n <= max; n++ )
                AddAttr(AddElem(e, "DField"), "ID", ini.GetN(@"Field" + n));
            Save(machine, id);
        }

        /// <summary>
        /// Header/Count sets how many sections Data1..DataCount are read, one AfterCut each.
        /// </summary>
        void ProcessAfterCut(string file)
        {
            int id = GetID(file);
            Console.WriteLine("Processing {0}", file);
            XDocument machine = Load(id);
            IniFile ini = new IniFile(file, "Header");
            XElement e = ReplaceElem(machine.Root, "AfterCuts");
            int max = ini.GetN("Count");
            for (int n = 1; n <= max; n++)
            {
                // Reassigning Section makes the following reads come from [DataN].
                ini.Section = @"Data" + n;
                XElement f = AddElem(e, "AfterCut");
                int m = ini.GetN("Value");
                // A Value of 0 falls back to the section index; for example, [Data3] without Value
                // gets ID 3.
                if (m == 0)
                    m = n;
                AddAttr(f, "ID", m);
                AddAttr(f, "Name", ini.GetS("Name"));
                // Usage is shifted up by one, so a stored 0 is written as 1.
                AddAttr(f, "Usage", ini.GetN("Usage") + 1);
            }
            Save(machine, id);
        }

        void ProcessPierce(string file)
        {
            int id = GetID(file);
            Console.WriteLine("Processing {0}", file);
            XDocument machine = Load(id);
            IniFile ini = new IniFile(file, "Basic");
            XElement e = ReplaceElem(machine.Root, "Pierces");
            // Sections are named with a space, "Pierce 1" to "Pierce N", where N is PierceCount
            // from Basic.
            for (int n = ini.GetN("PierceCount"), i = 1; i <= n; i++)
            {
                ini.Section = "Pierce " + i;
                XElement f = AddElem(e, "Pierce");
                // Omits ID, Icon and Time when "0" and Name when empty.
                CopyAttrs(ini, f, "ID", 0, "Name", "", "Icon", 0, "Time", 0);
            }
            Save(machine, id);
        }

        /// <summary>
        /// Runs expmetal hidden and waits up to nWaitTime. On timeout it only prints a message;
        /// otherwise it rebuilds Materials for the qualifying machines listed in machine.ini.
        /// </summary>
        void UpdateMaterialList()
        {
            Process prc = new Process();
            prc.StartInfo.FileName = "expmetal";
            prc.StartInfo.UseShellExecute = false;
            prc.StartInfo.CreateNoWindow = true;
            prc.Start();
            if (!prc.WaitForExit(nWaitTime))	// 10 seconds timeout
            {
                Console.WriteLine("!!!! Error happened in expmetal !!!!");
            }
            else
            {
                IniFile ini = new IniFile("machine.ini");
                ini.SetSection("Header");
                int cnt = ini.GetN("MachineCount");
                for (int i = 1; i <= cnt; i++)
                {
                    ini.SetSection(String.Format("Machine{0}", i));
                    // Last() throws if Flag is empty.
                    char flag = ini.GetS("Flag").Last();
                    if (flag == '2' || flag == '3') // only BR and Fuse machines
                    {
                        string[] metalLines = File.ReadAllLines("metal.in");
                        string[] headerFields = metalLines[0].Split('=');
                        int materialCount = Convert.ToInt32(headerFields[1]);
                        int mid = ini.GetN("ID");
                        XDocument doc = Load(mid);
                        // Removes every Materials element at any depth, then appends the new one
                        // as the last child of the root.
                        doc.Descendants().Where(a => a.Name == "Materials").Remove();
                        XElement materials = new XElement("Materials");
                        for (int j = 1; j <= materialCount; j++)
                        {
                            string[] fields = metalLines[j].Split(',');
                            // Rows whose fourth comma field is exactly "10000" are skipped. For
                            // the others, Name is the text after '=' in the first field:
                            // "Name=Steel,..." gives "Steel".
                            if (fields[3] != "10000")
                            {
                                XElement e = new XElement("Material");
                                AddAttr(e, "Name", fields[0].Split('=')[1]);
                                materials.Add(e);
                            }
                        }
                        doc.Root.Add(materials);	
                        Save(doc, mid);
                    }
                }
            }
        }


        /// <summary>
        /// Runs expmc hidden and waits up to nWaitTime. Unlike materials, every machine in
        /// machine.ini then gets its Clamps section rebuilt from ClampSide, ClampSize and its
        /// DeadZoneN entries.
        /// </summary>
        void UpdateClampInfo()
        {
            Process prc = new Process();
            prc.StartInfo.FileName = "expmc";
            prc.StartInfo.UseShellExecute = false;
            prc.StartInfo.CreateNoWindow = true;
            prc.Start();
            if (!prc.WaitForExit(nWaitTime) )	// 10 seconds timeout
            {
                Console.WriteLine("!!!! Error happened in expmc !!!!");
            }
            else
            {
                IniFile ini = new IniFile("machine.ini");
                ini.SetSection("Header");
                int cnt = ini.GetN("MachineCount");
                for ( int i = 1; i <= cnt; i++)
                {
                    ini.SetSection(String.Format("Machine{0}", i));
                    int mid = ini.GetN("ID");
                    int side = ini.GetN("ClampSide");
                    string clampsize = ini.GetS("ClampSize"); 
                    int deadzonenum = ini.GetN("DeadZonesCount");

                    string[] clampSizeFields = clampsize.Split(',');

                    // Reset clampinfo
                    XDocument doc = Load(mid);
                    // Removes Clamps at any depth before the new section is appended at the end of
                    // the root.
                    doc.Descendants().Where(a => a.Name == "Clamps").Remove();
                    XElement clamps = new XElement("Clamps");

                    // Convert both the Clamp and its DeadZones to the same format
                    // Re-compute in 3 dims as required by L3D and TRM to calculate 
                    // clamp sweep

                    string strClampSide = "B";
                    // ClampSide values 0–3 map to B, R, T and L; any other value stays "B".
                    switch (side)
                    {
                        case 0:
                            strClampSide = "B"; // Back default is 0
                            break;
                        case 1:
                            strClampSide = "R";
                            break;
                        case 2:
                            strClampSide = "T";
                            break;
                        case 3:
                            strClampSide = "L";
                            break;
                    }
                    if (strClampSide == "B" || strClampSide == "T")
                    {
                        // B and T put the centred width first: ClampSize "100,20" becomes
                        // "-50,50,0,20".
                        AddAttr(clamps, "Size", string.Format("-{0},{1},{2},{3}", Convert.ToDouble(clampSizeFields[0]) / 2, Convert.ToDouble(clampSizeFields[0]) / 2, "0", clampSizeFields[1]));
                    }
                    else  // X-axis aligned clamp
                    {
                        // R and L swap the pairs: "100,20" becomes "0,20,-50,50".
                        AddAttr(clamps, "Size", string.Format("{2},{3},-{0},{1}", Convert.ToDouble(clampSizeFields[0]) / 2, Convert.ToDouble(clampSizeFields[0]) / 2, "0", clampSizeFields[1]));
                    }
                    AddAttr(clamps, "Side", strClampSide);

                    XElement deadzones = new XElement("Deadzones");
                    for (int j = 1; j <= deadzonenum; j++)
                    {
                        XElement deadzone = new XElement("Deadzone");
                        string strDeadzone = ini.GetS("DeadZone" + j);
                        // Translate to per-L3D CirclePoint, CircleSize
                        string[] deadzoneFields = strDeadzone.Split(',');
                        // First entry is diameter, second entry is height

                        if (strClampSide == "B" || strClampSide == "T") // Y-axis aligned clamp
                        {
                            // Unlike the clamp, the height is halved here too: "30,10" gives
                            // "-15,15,0,5" for B or T.
                            AddAttr(deadzone, "Size", string.Format("-{0},{1},{2},{3}", Convert.ToDouble(deadzoneFields[0]) / 2, Convert.ToDouble(deadzoneFields[0]) / 2, 0, Convert.ToDouble(deadzoneFields[1]) / 2));
                        }
                        else  // X-axis aligned clamp
                        {
                            // R and L again swap the pairs: "30,10" gives "0,5,-15,15".
                            AddAttr(deadzone, "Size", string.Format("{2},{3},-{0},{1}", Convert.ToDouble(deadzoneFields[0]) / 2, Convert.ToDouble(deadzoneFields[0]) / 2, 0, Convert.ToDouble(deadzoneFields[1]) / 2));
                        }

                        deadzones.Add(deadzone);
                    }
                    clamps.Add(deadzones);
                    // An empty Clamp element is always added after Deadzones.
                    XElement cc = new XElement("Clamp");     // For new format...
                    clamps.Add(cc);
                    doc.Root.Add(clamps);	
                    Save(doc, mid);
                }
            }
        }

        /// <summary>
        /// Hand-written serializer that outputs only elements and attributes, with text nodes
        /// dropped. It indents three spaces per level. Values are escaped with
        /// SecurityElement.Escape, and an element with no child elements is self-closed.
        /// </summary>
        static void Write(XElement elem, StreamWriter sw, int nLevel)
        {
            string sIndent = new String(' ', 3 * nLevel);
            sw.Write("{0}<{1}", sIndent, elem.Name);
            int nSoFar = elem.Name.LocalName.Length + sIndent.Length;
            foreach (XAttribute attr in elem.Attributes())
            {
                // The running width counts only the name, the value and one character, without
                // quotes or '='. Once it reaches 90, the current attribute goes on a new line
                // indented two extra spaces, and the count restarts at the indent without that
                // attribute.
                nSoFar += attr.Name.LocalName.Length + attr.Value.Length + 1;
                if (nSoFar >= 90)
                {
                    sw.WriteLine();
                    sw.Write(sIndent + "  ");
                    nSoFar = sIndent.Length;
                }
                sw.Write(" {0}=\"{1}\"", attr.Name, System.Security.SecurityElement.Escape(attr.Value));
            }
            XElement[] elems = elem.Elements().ToArray();
            if (elems.Length > 0)
            {
                sw.WriteLine(">");
                foreach (XElement elem2 in elems)
                    Write(elem2, sw, nLevel + 1);
                sw.WriteLine("{0}</{1}>", sIndent, elem.Name);
            }
            else
                sw.WriteLine("/>");
        }
 
        /// <summary>
        /// Creates the folder if needed, then overwrites the file with an XML declaration followed
        /// by the Write output.
        /// </summary>
        static void Save(XDocument doc, string file)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (StreamWriter sw = new StreamWriter(file))
            {
                sw.WriteLine(@"<?xml version=""1.0"" encoding=""utf-8""?>");
                Write(doc.Root, sw, 0);
            }
        }

        /// <summary>
        /// Uses the same machines\&lt;id&gt;\machine.xml path that Load reads.
        /// </summary>
        static void Save(XDocument doc, int id)
        {
            Save(doc, string.Format(@"{0}\machines\{1}\machine.xml", mHome, id));
        }
    }
}
