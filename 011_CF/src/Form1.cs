/*
 * Hides the form on load, runs one text-rewriting routine chosen by a fixed type number, then
 * closes. Most routines copy cf_in.tmp in the startup folder to a working copy, read it, and write
 * the rewritten NC text to cf_out.tmp. Some also read side files such as bend data or ini lookups,
 * set the clipboard, or start a process. Shared fields carry state between routines and helpers:
 * InitializeCF_Settings opens the reader and sets the paths that later reads use, the material and
 * size fields feed the ini lookup, and shear positions gathered while parsing marks are used
 * afterward to number them.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Xml;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace CF
{
    [DesignerGenerated]
    public partial class Form1 : Form
    {
        /// <summary>
        /// Designer container for components; Dispose releases it only when disposing is true.
        /// </summary>
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Backing field for FileWatch; assign through the property so the event handlers move with
        /// the watcher.
        /// </summary>
        private FileSystemWatcher _FileWatch;
        /// <summary>
        /// Path the current routine reads from. InitializeCF_Settings points it at cf_in2.tmp, and
        /// the routine for case 16 repoints it at its intermediate files, so later reopen calls
        /// follow the latest value.
        /// </summary>
        private string cfPath;
        /// <summary>
        /// Set to cf_out.tmp by InitializeCF_Settings; routines that build the whole output as one
        /// string write it here with File.WriteAllText.
        /// </summary>
        private string cfPathOutput;
        /// <summary>
        /// Shared reader opened on cfPath by InitializeCF_Settings; routines that need a second
        /// pass assign a new reader on the same path here to start again from the first line.
        /// </summary>
        private StreamReader rrRead;
        /// <summary>
        /// Material text taken from the input's Material line; GetValrotroStrokeValue puts it at
        /// the front of the ini section name.
        /// </summary>
        public string Mat;
        public string Sz;
        /// <summary>
        /// Shear positions along the bar. Index 0 holds 0, GetXValue appends one entry per T801
        /// mark line, and the mark routine appends BarLength last; consecutive entries bound the
        /// intervals used to number marks.
        /// </summary>
        private double[] FicepShearLoc;
        /// <summary>
        /// Highest used index of the shear-position array; starts at 0 and rises by one with each
        /// appended entry, so the first position lands at index 1.
        /// </summary>
        private short ShearCount;
        /// <summary>
        /// Bar length parsed from the LBR token of a SUP1 CP: line; stays 0 until such a line is
        /// seen, then becomes the last shear position.
        /// </summary>
        private double BarLength;

        /// <summary>
        /// Releases designer components only on an explicit dispose; the finally block runs
        /// base.Dispose even if releasing the components throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && components != null)
                    components.Dispose();
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Creates the file watcher and sets the form's size and scaling. BeginInit and EndInit
        /// bracket the watcher setup, and only file-name changes (create, delete, rename) raise its
        /// events. SynchronizingObject is the form, so BendImgFileActive runs on the form's thread.
        /// </summary>
        private void InitializeComponent()
        {
            this.FileWatch = new FileSystemWatcher();
            ((ISupportInitialize)(this.FileWatch)).BeginInit();
            this.SuspendLayout();
            this.FileWatch.EnableRaisingEvents = true;
            this.FileWatch.NotifyFilter = NotifyFilters.FileName;
            this.FileWatch.SynchronizingObject = this;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(292, 266);
            this.Name = "Form1";
            this.Text = "Form1";
            ((ISupportInitialize)(this.FileWatch)).EndInit();
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Assigning a new watcher moves the Deleted, Renamed and Created handlers: they are
        /// removed from the old instance and added to the new one, and assigning null only removes
        /// them.
        /// </summary>
        internal virtual FileSystemWatcher FileWatch
        {
            get
            {
                return _FileWatch;
            }
            // The setter locks on the form instance, so two threads swapping watchers cannot
            // interleave the remove and add steps.
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (_FileWatch != null)
                {
                    _FileWatch.Deleted -= BendImgFileActive;
                    _FileWatch.Renamed -= BendImgFileActive;
                    _FileWatch.Created -= BendImgFileActive;
                }
                _FileWatch = value;
                if (_FileWatch != null)
                {
                    _FileWatch.Deleted += BendImgFileActive;
                    _FileWatch.Renamed += BendImgFileActive;
                    _FileWatch.Created += BendImgFileActive;
                }
            }
        }

        #region [A]

        /// <summary>
        /// Subscribes Load before building the components; all processing happens in Form1_Load.
        /// </summary>
        public Form1()
        {
            Load += this.Form1_Load;
            ShearCount = 0;
            InitializeComponent();

        }

        private void Form1_Load(object sender, EventArgs e)
        {
            /* AREA TO EDIT */
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");

            // Edit this value to pick the routine. The switch subtracts 1, so 22 reaches case 21,
            // the wheel-tool routine, and 19 would reach case 18, which starts an external process
            // instead of writing output.
            short CF_Type = 22; // TYPE of CF to be called, each for uniquie CF call or custom unique key logger CF call, defaul for all CF

            /*---------------------------------------------------------------------*/

            this.Hide();
            // Values with no matching case, such as 13 (case 12) or anything above 24 other than
            // 99, run nothing and fall straight through to Close. Cases 7 and 9 run the same
            // routine.
            switch ((short)(CF_Type - 1))
            {
                case 0:
                    cfTelnevel();
                    break;
                case 1:
                    cfFinnPower();
                    break;
                case 2:
                    HankWang();
                    break;
                case 3:
                    cfEMAmada();
                    break;
                case 4:
                    cfFinnACC();
                    break;
                case 5:
                    cfMitsWJM12();
                    break;
                case 6:
                    ValdanoTDC();
                    break;
                case 7:
                    cftrumpf_pauclean2();
                    break;
                case 8:
                    cfNisshinbo();
                    break;
                case 9:
                    cftrumpf_pauclean2();
                    break;
                case 10:
                    cftrumpf_SortPalette();
                    break;
                case 11:
                    cf_finnSG12XML();
                    break;
                case 13:
                    SysaTec();
                    break;
                case 14:
                    cf_ApellioEU();
                    break;
                case 15:
                    cf_LanlaRen();
                    break;
                case 16:
                    cf_PeddingHaus();
                    break;
                case 17:
                    cf_Ficep();
                    break;
                case 18:
                    callaqhelp();
                    break;
                case 19:
                    cfpullmaxPartPicker();
                    break;
                case 20:
                    cfULX510();
                    break;
                case 21:
                    cfWheelTool();
                    break;
                case 22:
                    cfTanakaBevel();
                    break;
                case 23:
                    cfMits_ArcCleanUp();
                    break;
                case 98:
                    TestME();
                    break;
            }

            // Runs after the chosen routine returns, including after an early return or a caught
            // exception.
            Close();
        }
        #endregion

        #region [B]

        /// <summary>
        /// Used by the mark routine in two ways. CurVal entries use StationNo and TextData for the
        /// eight marking stations, while ML_Data entries use TextData for the full NC line and XVal
        /// for its parsed X position.
        /// </summary>
        public struct MarkLocation
        {
            public short StationNo;
            public string TextData;
            public double XVal;
        }

        public enum nInfo
        {
            ValueOne = 1,
            ValueTwo = 2
        }

        /// <summary>
        /// Prepares the shared state that several routines rely on. It copies cf_in.tmp over
        /// cf_in2.tmp, points cfPath at the copy and cfPathOutput at cf_out.tmp, and leaves rrRead
        /// at the copy's first line. Routines read only the copy, so cf_in.tmp stays as it was for
        /// the time-stamped copies made in catch blocks.
        /// </summary>
        public void InitializeCF_Settings()
        {
            File.Copy(Application.StartupPath + "\\cf_in.tmp", Application.StartupPath + "\\cf_in2.tmp",true);
            cfPath = Application.StartupPath + "\\cf_in2.tmp";
            cfPathOutput = Application.StartupPath + "\\cf_out.tmp";
            if (File.Exists(cfPath) == false)
            {
                MessageBox.Show("Error: Unable to find cf_in2.tmp file.");
                Close();
            }
            // The reader is left open for the caller; routines that need the text again open a new
            // reader on cfPath and assign it to this field.
            rrRead = File.OpenText(cfPath);
        }
        /// <summary>
        /// Reads bend positions from temp.bends, sorts them with LanlaRen_Comparer, and writes one
        /// "Bend X Angle Radius VWidth" line for each just before the first line containing "Cut".
        /// The Flag value picked from the Material line decides how each angle is converted.
        /// </summary>
        public void cf_LanlaRen()
        {
            // One entry per bend read from temp.bends. A StartX key adds the entry, and CF_FDX
            // moves to the next index only on VWidth, so within a block InnerRadius, Angle and
            // Direction must come after StartX and before VWidth.
            BndValues[] CF_Arr = default(BndValues[]);
            double H_Ang;
            int CF_FDX;
            string[] RetStrips = new string[3];
            string[] RetStrips2 = new string[3];
            // Part origin read from a PartOrigin=x,y line. Only the x value is used, subtracted
            // from each StartX, so PartOrigin must come before the StartX lines it should shift.
            double[] Offset = new double[3];
            CF_FDX = 0;
            int Flag;
            try
            {
                InitializeCF_Settings();
                // Flag 1 writes angles as read; the Material line of the NC input can change it to
                // 2 or 3 below, which switches to ini lookups.
                Flag = 1;
                string SkvrFile = Application.StartupPath;
                var CF_KeySel = default(LanlaRen_Comparer);
                CF_KeySel = new LanlaRen_Comparer();
                StreamReader SkvrRead;
                // Without temp.bends the routine returns before cf_out.tmp is created, so this run
                // writes no output file.
                if (File.Exists(SkvrFile + "\\temp.bends") == true)
                {
                    SkvrRead = File.OpenText(SkvrFile + "\\temp.bends");
                }
                else
                    return;
                // Reads key=value lines and skips lines without '='. An empty temp.bends makes Svl
                // null, and the Contains call throws, which the catch below shows as a message.
                string Svl = SkvrRead.ReadLine();
                do
                {
                    if (Svl.Contains("="))
                    {
                        RetStrips = Svl.Split('=');
                        // PartOrigin is matched with Contains, so a key that merely includes the
                        // word also counts; the switch below needs exact keys and ignores it.
                        if (RetStrips[0].Contains("PartOrigin"))
                        {
                            RetStrips2 = RetStrips[1].Split(',');
                            Offset[0] = Convert.ToDouble(RetStrips2[0]);
                            Offset[1] = Convert.ToDouble(RetStrips2[1]);
                        }
                        switch (RetStrips[0])
                        {
                            case "StartX":
                                // CopyArray keeps the existing entries and adds one empty slot at
                                // CF_FDX, like a preserving resize.
                                CF_Arr = (BndValues[])Microsoft.VisualBasic.CompilerServices.Utils.CopyArray(CF_Arr, new BndValues[CF_FDX + 1]);
                                // X is made relative to the part origin: StartX=150 with
                                // PartOrigin=20,5 stores 130.
                                CF_Arr[CF_FDX].Xval = Convert.ToDouble(RetStrips[1]) - Offset[0];
                                break;
                            case "InnerRadius":
                                CF_Arr[CF_FDX].Rad = Convert.ToDouble(RetStrips[1]);
                                break;
                            case "Angle":
                                // Angles above 90 are replaced by their supplement, so 135 is
                                // stored as 45 and 90 stays 90.
                                H_Ang = Convert.ToDouble(RetStrips[1]);
                                if (H_Ang > 90)
                                    H_Ang = 180 - H_Ang;
                                CF_Arr[CF_FDX].Ang = H_Ang;
                                break;
                            case "VWidth":
                                CF_Arr[CF_FDX].Vwid = Convert.ToDouble(RetStrips[1]);
                                // VWidth closes the bend; the next StartX fills the following
                                // slot.
                                CF_FDX += 1;
                                break;
                            case "Direction":
                                // Direction=1 negates the stored angle, so 45 becomes -45; it must
                                // follow the Angle key, which would overwrite the sign.
                                if (Convert.ToDouble(RetStrips[1]) == 1)
                                    CF_Arr[CF_FDX].Ang = CF_Arr[CF_FDX].Ang * -1;
                                break;
                        }
                    }
                    Svl = SkvrRead.ReadLine();
                } while (!(Svl == null));

                // Sorting is skipped when no StartX key was found; otherwise the comparer created
                // above sets the order in which the bends are written.
                if ((CF_Arr != null))
                    Array.Sort(CF_Arr, CF_KeySel);
                bool IgnoreAngle = true; // For Dual Bends, we need to ignore the stroke only once, thats the firstbend in the dualbend combination
                // cf_out.tmp is created only now, after all bends are known.
                var SKV = File.CreateText(Application.StartupPath + "\\cf_out.tmp");
                // Copies the NC input line by line, watching for Size, Material and the first Cut
                // line.
                Svl = rrRead.ReadLine();
                do
                {
                    if (Svl.Contains("Size"))
                    {
                        string[] arrSvl;
                        arrSvl = Svl.Split(' ');
                        // The last space-separated token is taken as the thickness, so a Size line
                        // ending in 3.0 gives Sz = "3.0".
                        Sz = arrSvl[arrSvl.GetUpperBound(0)];
                    }
                    if (Svl.Contains("Material"))
                    {
                        // Mat is taken from character 18 onward and is used as part of the
                        // LanlaRen.ini section name, so the Material line's prefix must be exactly
                        // 18 characters long.
                        Mat = Svl.Substring(18);
                        // Flag 2 for '-V' and Flag 3 for '-8999'. The second test runs after the
                        // first, so a line containing both ends at 3, and a later Material line
                        // can change the choice again.
                        if (Svl.Contains("-V"))
                            Flag = 2;

                        if (Svl.Contains("-8999"))
                            Flag = 3;
                    }
                    // Only the first Cut line gets the bend lines: IgnoreAngle turns false after
                    // the block, so later Cut lines are copied unchanged. When no bends were read,
                    // nothing is inserted.
                    if (Svl.Contains("Cut") & IgnoreAngle == true)
                    {
                        if (!(CF_Arr == null))
                        {
                            int CF_Display;
                            for (CF_Display = 0; CF_Display <= Information.UBound(CF_Arr, 1); CF_Display++)
                            {
                                string[] NewStrips;
                                NewStrips = new string[2];
                                // Flag 1 keeps the angle, Flag 2 replaces it with the stroke value
                                // from the ini file, and Flag 3 expects a result of the form
                                // angle|shift.
                                switch (Flag)
                                {
                                    case 1:
                                        break;
                                    case 2:
                                        CF_Arr[CF_Display].Ang = Convert.ToDouble(GetValrotroStrokeValue(ref CF_Arr[CF_Display].Ang, ref CF_Arr[CF_Display].Rad, ref CF_Arr[CF_Display].Vwid));
                                        break;
                                    case 3:
                                        // OutType 3 looks up by material and thickness only. A
                                        // result such as "30|2.5" for a bend at X 100 sets the
                                        // angle to 30 and X to 102.5; on a null result the angle
                                        // keeps whatever the lookup left in it.
                                        RetStrips[1] = GetValrotroStrokeValue(ref CF_Arr[CF_Display].Ang, ref CF_Arr[CF_Display].Rad, ref CF_Arr[CF_Display].Vwid,  (short)3) as string;
                                        if(RetStrips[1] != null)
                                        {
                                            NewStrips = RetStrips[1].ToString().Split('|');
                                            CF_Arr[CF_Display].Ang = Convert.ToDouble(NewStrips[0]);
                                            CF_Arr[CF_Display].Xval = CF_Arr[CF_Display].Xval + Convert.ToDouble(NewStrips[1]);
                                        }
                                        break;


                                }
                                // Each bend becomes one line such as '00000000 Bend 130 45 2 16'
                                // (X, angle, radius, V width). These are written before the Cut
                                // line itself, which follows at the bottom of the loop.
                                SKV.WriteLine("00000000 Bend " + CF_Arr[CF_Display].Xval + " " + CF_Arr[CF_Display].Ang + " " + CF_Arr[CF_Display].Rad + " " + CF_Arr[CF_Display].Vwid);
                                // With Flag 3 the loop index jumps to the last index, so the
                                // increment ends the loop after the first sorted bend and only one
                                // Bend line is written.
                                if (Flag == 3)
                                {
                                    CF_Display = Information.UBound(CF_Arr, 1);
                                }

                            }

                            IgnoreAngle = false;
                        }
                    }

                    // The current line, including the Cut line, is copied after any inserted Bend
                    // lines.
                    SKV.WriteLine(Svl);
                    Svl = rrRead.ReadLine();
                } while (!(rrRead.EndOfStream));
                SKV.WriteLine(Svl); // To handle G28 or M30 in the final line.
                SKV.Close();

            }
            catch (Exception ex)
            {
                // Any parse or file error ends the routine with a message box.
                MessageBox.Show(ex.Message);
            }

        }

        /// <summary>
        /// Looks up a stroke value in LanlaRen.ini. The section is built from material, V width,
        /// radius and thickness, or from material and thickness when OutType is 3. The key is the
        /// angle. On a miss, the angle drops by 1 until an entry is found or the angle reaches 0.
        /// </summary>
        public object GetValrotroStrokeValue(ref double Ang, ref double Rad, ref double Vwid, short OutType = 2)
        {
            string Res;
            string txt = "-9999.9999";
            // Sz must be a number; it is the last space-separated token of the input's Size line,
            // which cf_LanlaRen reads before this is called.
            double Thk = Convert.ToDouble(Sz);
            // Negative angles from Direction=1 are made positive; because Ang is passed by
            // reference, the caller's bend also loses its sign.
            if (Ang < 0)
                Ang = Ang * -1;
            // A new IniFile object is created on every call, once per bend written.
            var ini = new Bedrock.IniFile(Application.StartupPath + "\\LanlaRen.ini");
            switch (OutType)
            {
                case 3:
                    // Section for OutType 3: material SS with Sz 3 gives 'SS-t3', since
                    // Convert.ToString(3.0) yields '3'.
                    Res = Mat + "-t" + Convert.ToString(Thk);
                    break;
                default:
                    // Default section: material SS, V width 16, radius 2 and thickness 3 give
                    // 'SS-16/2t3'.
                    Res = Mat + "-" + Convert.ToString(Vwid) + "/" + Convert.ToString(Rad) + "t" + Convert.ToString(Thk);
                    break;

            }
            // The angle text is the key, so 45 is looked up as '45' and 45.5 as '45.5'.
            txt = ini.Read(Res, Convert.ToString(Ang));
            // Walks down in steps of 1 while the key is missing: starting at 2 with no entries it
            // tries '2', '1' and '0' and returns null. Ang ends at the value whose key was tried
            // last, and the caller keeps it through ref.
            while ((txt == null) & (Ang > 0))
            {
                Ang = Ang - 1;
                txt = ini.Read(Res, Convert.ToString(Ang));
            }

            return txt;

        }

        /// <summary>
        /// Copies the NC input to cf_out.tmp and swaps a U line with an E line that directly
        /// follows it. Each line is judged by the character right after its first nine. A U line
        /// and the line after it are written as a pair: E line first when the second line is an E
        /// line, otherwise in their original order.
        /// </summary>
        public void cf_ApellioEU()
        {
            string StkLn;
            string[] RetStrips;
            RetStrips = new string[6];
            StkLn = null;
            try
            {
                InitializeCF_Settings();

                StreamWriter SKV;
                SKV = File.CreateText(Application.StartupPath + "\\cf_out.tmp");
                StkLn = rrRead.ReadLine();
                do
                {
                    // Lines of ten characters or fewer are copied as they are; the guard keeps
                    // Remove(0, 9) and Remove(1) within range.
                    if (StkLn.Length > 10)
                    {
                        RetStrips[2] = StkLn.Remove(0, 9);
                        // Remove(1) keeps only the first character of the text after column 9.
                        if (RetStrips[2].Remove(1) == "U")
                        {
                            // The line after a U line is consumed here, so it is never itself
                            // tested as a U line. At end of input ReadLine returns null and Remove
                            // throws, which the catch handles.
                            RetStrips[3] = rrRead.ReadLine();
                            RetStrips[4] = RetStrips[3].Remove(0, 9);
                            if (RetStrips[4].Remove(1) == "E")
                            {
                                // Three-way swap through RetStrips[4]: StkLn becomes the E line
                                // and RetStrips[3] the U line, so a U line followed by an E line
                                // is written as E, then U.
                                RetStrips[4] = RetStrips[3];
                                RetStrips[3] = StkLn;
                                StkLn = RetStrips[4];
                            }
                            SKV.WriteLine(StkLn);
                            SKV.WriteLine(RetStrips[3]);
                        }
                        else
                        {
                            SKV.WriteLine(StkLn);
                        }
                    }
                    else
                    {
                        SKV.WriteLine(StkLn);
                    }
                    StkLn = rrRead.ReadLine();
                } while (!(StkLn == null));
                SKV.Close();
                rrRead.Close();
            }
            catch (Exception ex)
            {
                // On any error the message is shown and cf_in.tmp is copied to a name containing
                // the current time, with '/' and ':' replaced so the text can be part of a file
                // name.
                string CurDT;
                MessageBox.Show(ex.Message);
                CurDT = Convert.ToString(DateTime.Now);
                CurDT = CurDT.Replace(@"/", "-");
                CurDT = CurDT.Replace(":", "_");
                File.Copy(Application.StartupPath + "\\cf_in.tmp", Application.StartupPath + "\\cf_in" + CurDT + ".tmp");
            }
            finally
            {
                // Drops the shared reader so that a later user must open a new one.
                rrRead = null;
            }
        }

        /// <summary>
        /// Writes fPath to cf_out.tmp with an N address after the first nine characters of each
        /// line. With the defaults, '00000000 G64X1' becomes '00000000 N0G64X1' and the next line
        /// gets N2. Lines containing IgnoreString are left out of the output and use up no number.
        /// </summary>
        public void AddLineNumber(string fPath,short StartCt=0,short IncVal=2 , string IgnoreString = "(@)")
        {
            /*fPath = input path
                  StartCt = StartCount of N Address, Default 0; e.g N0, N2
                  IncVal = Incremental values between the N Address, Default 2; any value can be used.
                  IgnoreString = String, which will be protecetd from Segmenation. Default "(@)", any value can be sent.
            */
            int StartCount = StartCt;
            // Reuses the shared reader field and clears it at the end, so any reader a caller left
            // there is replaced.
            rrRead = File.OpenText(fPath);
            string Tmp;
            var SKV = File.CreateText(Application.StartupPath + "\\cf_out.tmp");
            Tmp = rrRead.ReadLine();
            do
            {
                if (!Tmp.Contains(IgnoreString))
                {
                    // Substring(0, 9) needs at least nine characters, so shorter lines throw.
                    SKV.WriteLine(Tmp.Substring(0, 9) + "N" + Convert.ToString(StartCount) + Tmp.Remove(0, 9));
                    StartCount = StartCount + IncVal;                    
                }

                Tmp = rrRead.ReadLine();
            } while (!(Tmp == null));
            SKV.Close();
            rrRead.Close();
            SKV = null;
            rrRead = null;
        }

        /// <summary>
        /// Merges repeated part definitions in the shear-info section of an XML-style NC file and
        /// renumbers the rest of the file to match. The first pass reads each &lt;Part&gt; block
        /// between &gt;&gt;SHEARINFOSTART and &gt;&gt;SHEARINFOEND and keeps one entry per distinct
        /// part, counting repeats. The second pass writes those entries in place of the section,
        /// remaps PartID in the flow lines, and labels unassigned MOVE lines with the flow whose
        /// rectangle contains them.
        /// </summary>
        public void cf_finnSG12XML()
        {
            /* Calls for FinnPower SG12 NT machines 
             * called by: @ AddMal | Find AddMal | Replace M12 | | After Find Pre-End
             */
            int ImgCt = 0;
            // Distinct part blocks, each an array of lines from the block's first line through the
            // one containing </Part>; PrtFlowID is the entry's 1-based position.
            XMLSort[] XMLImgTab = default(XMLSort[]);
            // RepTab[n] is the distinct part ID for the n-th block read, counting from 1; index 0
            // is unused.
            int[] RepTab = default(int[]);
            // Rectangles of placed parts, one per flow line that carries X and Y, tagged with that
            // flow line's number.
            XYLimits[] CorVal = default(XYLimits[]);
            int Ct = 0;
            // Becomes true at the start marker and stays true, so each later line up to the end
            // marker is read as part content.
            bool Flg = false;
            string St;


            try
            {
                InitializeCF_Settings();

                string tmpImg = rrRead.ReadLine();
                do // Do not write, store in array only
                {
                    // After the marker, each turn of the loop starts a new block at the current
                    // line.
                    if (tmpImg.Contains(">>SHEARINFOSTART") | (Flg==true))
                    {
                        int k = 0;

                        // The first block becomes entry 0 with ID 1 and RepTab[1] = 1. Its DX and
                        // DY stay 0 and IsPart stays false; the dimension parsing below runs only
                        // for later distinct blocks.
                        if (XMLImgTab == null)
                        {
                            XMLImgTab = new XMLSort[ImgCt + 1];
                            RepTab = new int[Ct + 1];
                            XMLImgTab[ImgCt].PrtFlowID = ImgCt + 1;
                            XMLImgTab[ImgCt].FlowCount = 1;
                            XMLImgTab[ImgCt].DX = 0;
                            XMLImgTab[ImgCt].DY = 0;
                            XMLImgTab[ImgCt].IsPart = false;
                            Ct = Ct + 1;
                            RepTab = new int[Ct + 1];
                            RepTab[Ct] = 1;

                            // The marker line is skipped, so the first block starts on the next
                            // line.
                            tmpImg = rrRead.ReadLine();
                            do
                            {

                                // Lines are appended up to and including the one containing
                                // </Part>; a block without it runs past the end of the file, and
                                // the null line throws.
                                XMLImgTab[0].PartInfo = (string[])Microsoft.VisualBasic.CompilerServices.Utils.CopyArray(XMLImgTab[0].PartInfo, new string[k + 1]);
                                XMLImgTab[0].PartInfo[k] = tmpImg;
                                k = k + 1;
                                if (tmpImg.Contains("</Part>"))
                                    break;
                                tmpImg = rrRead.ReadLine();
                            } while (true);
                        }
                        else
                        {
                            // Chk stays true unless the new block matches an existing entry.
                            bool Chk = true;
                            XMLSort t_XMLImgTab = default(XMLSort);
                            do
                            {
                                t_XMLImgTab.PartInfo = (string[])Microsoft.VisualBasic.CompilerServices.Utils.CopyArray(t_XMLImgTab.PartInfo, new string[k + 1]);
                                t_XMLImgTab.PartInfo[k] = tmpImg;
                                k = k + 1;
                                if (tmpImg.Contains("</Part>"))
                                    break;
                                tmpImg = rrRead.ReadLine();
                            } while (true);
                            for (int i = 0; i <= Information.UBound(XMLImgTab, 1); i++)
                            {
                                if (XMLImgTab[i].PartInfo[0] == t_XMLImgTab.PartInfo[0] & XMLImgTab[i].PartInfo[4] == t_XMLImgTab.PartInfo[4] & XMLImgTab[i].PartInfo[18] == t_XMLImgTab.PartInfo[18] & XMLImgTab[i].PartInfo[19] == t_XMLImgTab.PartInfo[19] & XMLImgTab[i].PartInfo[20] == t_XMLImgTab.PartInfo[20])// InCount
                                {
                                    XMLImgTab[i].FlowCount = XMLImgTab[i].FlowCount + 1;
                                    XMLImgTab[i].PartInfo[2] = XMLImgTab[i].PartInfo[2].Replace(@">" + Convert.ToString(XMLImgTab[i].FlowCount - 1) + @"<", @">" + Convert.ToString(XMLImgTab[i].FlowCount) + @"<");
                                    Ct = Ct + 1;
                                    RepTab = (int[])Microsoft.VisualBasic.CompilerServices.Utils.CopyArray(RepTab, new int[Ct + 1]);
                                    // A repeated block maps to the ID of the entry it matched.
                                    RepTab[Ct] = XMLImgTab[i].PrtFlowID;
                                    Chk = false;
                                    break;
                                }
                            }
                            if (Chk)
                            {
                                ImgCt = ImgCt + 1;
                                XMLImgTab = (XMLSort[])Microsoft.VisualBasic.CompilerServices.Utils.CopyArray(XMLImgTab, new XMLSort[ImgCt + 1]);
                                XMLImgTab[ImgCt].PartInfo = (string[])Microsoft.VisualBasic.CompilerServices.Utils.CopyArray(XMLImgTab[ImgCt].PartInfo, new string[k - 1 + 1]);
                                XMLImgTab[ImgCt] = t_XMLImgTab;
                                XMLImgTab[ImgCt].PrtFlowID = ImgCt + 1;
                                XMLImgTab[ImgCt].FlowCount = 1;
                                XMLImgTab[ImgCt].IsPart = false;
                                // Blocks whose first line names SCRAP or TRIM_STRIP are not marked
                                // as parts.
                                if (!XMLImgTab[ImgCt].PartInfo[0].Contains("<PartName>SCRAP</PartName>") & !XMLImgTab[ImgCt].PartInfo[0].Contains("<PartName>TRIM_STRIP</PartName>"))
                                    XMLImgTab[ImgCt].IsPart = true;
                                XMLImgTab[ImgCt].DX = Convert.ToDouble(XMLImgTab[ImgCt].PartInfo[18].Substring(28).Replace("</PartXDim>", "").Trim());
                                XMLImgTab[ImgCt].DY = Convert.ToDouble(XMLImgTab[ImgCt].PartInfo[19].Substring(19).Replace("</PartYDim>", "").Trim());
                                Ct = Ct + 1;
                                RepTab = (int[])Microsoft.VisualBasic.CompilerServices.Utils.CopyArray(RepTab, new int[Ct + 1]);
                                // A new distinct block gets the next ID, ImgCt + 1.
                                RepTab[Ct] = ImgCt + 1;
                            }

                        }
                        Flg = true;
                    }
                    tmpImg = rrRead.ReadLine();
                } while (!((tmpImg == null) | tmpImg.Contains(">>SHEARINFOEND")));

                // Each distinct entry's PartID="0" becomes its position, so entries are numbered
                // 1, 2, 3 in the order first seen.
                for (int i = 0; i <= Information.UBound(XMLImgTab, 1); i++)
                    XMLImgTab[i].PartInfo[0] = XMLImgTab[i].PartInfo[0].Replace(@"<Part PartID=""0"">", @"<Part PartID=""" + Convert.ToString(i + 1) + @""">");

                int J = 0;
                int JPartFlag = 0;
                bool SetPreEnd = false;
                StreamWriter SKV;
                SKV = File.CreateText(Application.StartupPath + "\\cf_out.tmp");
                // The shared reader is replaced with a new one on the same copy so the output is
                // written from the first line.
                rrRead = null;
                rrRead = File.OpenText(cfPath);
                tmpImg = rrRead.ReadLine();
                Flg = false;
                do
                {
                    // The marker line starts the replacement. The distinct entries are written
                    // instead, and the original lines through >>SHEARINFOEND are skipped, so
                    // neither marker line reaches the output.
                    if (tmpImg.Contains(">>SHEARINFOSTART"))
                    {
                        for (int j = 0; j <= Information.UBound(XMLImgTab, 1); j++)
                        {
                            for (int s = 0; s <= Information.UBound(XMLImgTab[j].PartInfo, 1); s++)
                            {
                                SKV.WriteLine(XMLImgTab[j].PartInfo[s]);
                            }
                        }
                        do
                        {
                            tmpImg = rrRead.ReadLine();
                            if (tmpImg.Contains(">>SHEARINFOEND"))
                                break;
                        } while (true);
                        tmpImg = rrRead.ReadLine();
                        // Flow lines are numbered from 1 in file order, so the n-th Flow line is
                        // treated as placing the n-th part block read above.
                        JPartFlag = 1;
                        do
                        {
                            if (tmpImg.Contains("<Flow FlowID"))
                            {
                                int RepPart;
                                RepPart = RepTab[JPartFlag];
                                // Replaces the block number with the distinct ID: if the third
                                // block repeated the first, RepTab[3] is 1 and PartID="3" becomes
                                // PartID="1".
                                tmpImg = tmpImg.Replace(@"PartID=""" + Convert.ToString(JPartFlag) + @"""", @"PartID=""" + Convert.ToString(RepPart) + @"""");
                                if (tmpImg.Contains("X") & tmpImg.Contains("Y"))
                                {
                                    // Splitting on the double quote makes items 1 and 3 the first
                                    // two quoted values from the first X on, so X="100" Y="50"
                                    // gives 100 and 50. The rectangle runs from X to X+DX and from
                                    // Y-DY to Y, using the distinct part's size.
                                    St = tmpImg.Substring(tmpImg.IndexOf("X"));
                                    string[] tmpCor;
                                    tmpCor = St.Split(Convert.ToChar(34));
                                    CorVal = (XYLimits[])Microsoft.VisualBasic.CompilerServices.Utils.CopyArray(CorVal, new XYLimits[J + 1]);
                                    CorVal[J].Xmin = Convert.ToDouble(tmpCor[1]);
                                    CorVal[J].Ymin = Convert.ToDouble(tmpCor[3]) - XMLImgTab[RepPart - 1].DY;
                                    CorVal[J].Xmax = Convert.ToDouble(tmpCor[1]) + XMLImgTab[RepPart - 1].DX;
                                    CorVal[J].Ymax = Convert.ToDouble(tmpCor[3]);
                                    CorVal[J].FlowID = JPartFlag;
                                    J = J + 1;
                                }
                                JPartFlag = JPartFlag + 1;
                            }
                            SKV.WriteLine(tmpImg);
                            tmpImg = rrRead.ReadLine();
                        } while (!(tmpImg.Contains("</PartFlow>")));

                    }

                    // Applies only once at least one rectangle exists: from a <PUNCH_ON/> line
                    // until <PUNCH_OFF/>, SetPreEnd keeps the check active on the lines in
                    // between.
                    if (!(CorVal == null))
                    {
                        if (tmpImg.Contains("<PUNCH_OFF/>"))
                            SetPreEnd = false;
                        if (tmpImg.Contains("<PUNCH_ON/>") | SetPreEnd)
                        {
                            // A MOVE with FlowID="0" takes the FlowID of the first rectangle that
                            // strictly contains its point. With a rectangle from X 100 to 150 and
                            // Y 10 to 50, a MOVE at X="120" Y="30" is relabelled, while a point on
                            // an edge keeps 0.
                            if (tmpImg.Contains(@"<MOVE FlowID=""0"""))
                            {
                                St = tmpImg.Substring(tmpImg.IndexOf("X"));
                                string[] cordnator;
                                cordnator = St.Split(Convert.ToChar(34));
                                for (int j = 0; j <= Information.UBound(CorVal, 1); j++)
                                {
                                    if (Convert.ToDouble(cordnator[1]) < CorVal[j].Xmax & Convert.ToDouble(cordnator[1]) > CorVal[j].Xmin & Convert.ToDouble(cordnator[3]) < CorVal[j].Ymax & Convert.ToDouble(cordnator[3]) > CorVal[j].Ymin)
                                    {
                                        tmpImg = tmpImg.Replace(@"FlowID=""0""", @"FlowID=""" + Convert.ToString(CorVal[j].FlowID) + @"""");
                                        break;
                                    }
                                }
                            }
                            SetPreEnd = true;
                        }
                    }
                    SKV.WriteLine(tmpImg);
                    tmpImg = rrRead.ReadLine();
                } while (!(tmpImg == null));

                SKV.Close();
                Flg = false;
            }
            catch (Exception ex)
            {
                // Same recovery as the other routines: a message, then a time-stamped copy of
                // cf_in.tmp.
                string CurDT;
                MessageBox.Show(ex.Message);
                CurDT = Convert.ToString(DateTime.Now);
                CurDT = CurDT.Replace(@"/", "-");
                CurDT = CurDT.Replace(":", "_");
                File.Copy(Application.StartupPath + "\\cf_in.tmp", Application.StartupPath + "\\cf_in" + CurDT + ".tmp");
            }
            finally
            {
                rrRead = null;
            }
        }

        /// <summary>
        /// Puts a U13 value on the line after each (Part$$ line, taken from a sorted position list.
        /// The first pass reads each part name (from index 16) and the integer on the following
        /// line (from index 12) and sorts the pairs. The second pass drops the (Part$$ lines and
        /// replaces everything after the first nine characters of the following line with U13 plus
        /// the position of the first unused sorted entry with the same name.
        /// </summary>
        public void cftrumpf_SortPalette()
        {
            MetaPart[] arrPartSort = default(MetaPart[]);
            // Resets the Visual Basic runtime's error state before and after the work.
            Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();

            int P = 0;

            try
            {
                var Pl_Loc = default(Palette_Location_Comparer);
                Pl_Loc = new Palette_Location_Comparer();
                P = 0;
                File.Copy(Application.StartupPath + "\\cf_in.tmp", Application.StartupPath + "\\cf_in2.tmp", true);
                string cfInp;
                cfInp = Application.StartupPath + "\\cf_in2.tmp";
                if (File.Exists(cfInp) == false)
                    Close();
                string St;
                StreamReader Kr;
                Kr = File.OpenText(cfInp);
                St = Kr.ReadToEnd();
                // Without any (Part$$ line nothing is written, so this run creates no cf_out.tmp.
                if (St.Contains("(Part$$") == false)
                {
                }
                else
                {
                    // The whole-text read used up the reader, so a new reader starts the line pass
                    // from the top.
                    Kr = null;
                    Kr = File.OpenText(cfInp);
                    St = Kr.ReadLine();
                    do
                    {
                        if (St.Contains("(Part$$"))
                        {
                            arrPartSort = (MetaPart[])Microsoft.VisualBasic.CompilerServices.Utils.CopyArray(arrPartSort, new MetaPart[P + 1]);
                            arrPartSort[P].Name = St.Substring(16);
                            St = Kr.ReadLine();
                            // Convert.ToInt32 needs the text from index 12 on to be a whole
                            // number; anything else throws and ends the routine through the catch.
                            arrPartSort[P].XLoc = Convert.ToInt32(St.Substring(12));
                            P = P + 1;
                        }
                        St = Kr.ReadLine();
                    } while (!(St == null));
                    // Sort order comes from Palette_Location_Comparer and decides which position
                    // each repeated name receives below.
                    Array.Sort(arrPartSort, Pl_Loc);
                    Kr = null;
                    Kr = File.OpenText(cfInp);
                    var Sr = File.CreateText(Application.StartupPath + "\\cf_out.tmp");
                    St = Kr.ReadLine();
                    do
                    {
                        if (!(St.Contains("(Part$$")))
                            Sr.WriteLine(St);
                        else
                        {
                            for (int i = 0, loopTo = P - 1; i <= loopTo; i++)
                            {
                                // With a repeated name, each occurrence takes the first sorted
                                // entry not yet used, because the name is blanked after use. For
                                // two parts named A, the entry sorted first goes to the first A
                                // line in the file.
                                if (arrPartSort[i].Name == St.Substring(16))
                                {
                                    St = Kr.ReadLine();
                                    // The whole tail after column 9 is replaced, so the line keeps
                                    // its first nine characters and ends in U13300 for position
                                    // 300.
                                    St = St.Replace(St.Substring(9), "U13" + Convert.ToString(arrPartSort[i].XLoc));
                                    Sr.WriteLine(St);
                                    arrPartSort[i].Name = " ";
                                    break;
                                }
                            }
                        }
                        // When no entry matches, the (Part$$ line is still left out, and the next
                        // line goes through the loop as an ordinary line.
                        St = Kr.ReadLine();
                    } while (!(St == null));
                    Sr.Close();
                    Kr.Close();
                    Sr = null;
                    Kr = null;
                }
                // Closes the form from inside the routine; Form1_Load calls Close again
                // afterwards.
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                Close();
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
        }


        /// <summary>
        /// Joins each G183 or G184 line with the two lines after it. The first of those loses its
        /// first nine characters when it contains V, the second when it contains W, so '00000000
        /// G183', '00000000 V1.5' and '00000000 W2' become '00000000 G183V1.5W2'. Other lines are
        /// copied unchanged.
        /// </summary>
        public void cfNisshinbo()
        {
            Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();

            try
            {
                File.Copy(Application.StartupPath + "\\cf_in.tmp", Application.StartupPath + "\\cf_in2.tmp", true);
                string cfInp;
                cfInp = Application.StartupPath + "\\cf_in2.tmp";
                if (File.Exists(cfInp) == false)
                    Close();
                StreamReader Kr;
                Kr = File.OpenText(cfInp);
                string ln;
                ln = Kr.ReadLine();
                StreamWriter Kw;
                Kw = File.CreateText(Application.StartupPath + "\\cf_out.tmp");
                string X;
                string Y;
                do
                {
                    if (ln.Contains("G183") | ln.Contains("G184"))
                    {
                        // The two lines are consumed here and not written on their own. At end of
                        // input a null line throws, and the catch closes the form without a
                        // message.
                        X = Kr.ReadLine();
                        Y = Kr.ReadLine();
                        if (X.Contains("V"))
                            X = X.Substring(9, X.Length - 9);
                        if (Y.Contains("W"))
                            Y = Y.Substring(9, Y.Length - 9);
                        ln = ln + X + Y;
                    }
                    Kw.WriteLine(ln);
                    ln = Kr.ReadLine();
                } while (!(ln == null));
                Kw.Close();
                Kr.Close();
                Kw = null;
                Kr = null;
                Close();
            }
            catch (Exception ex)
            {
                // Errors end the routine without a message: the form closes and the Visual Basic
                // error state is reset.
                Close();
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Moves a leading block of [TOOLA tool lines to just after the ZA,DA line of the BEGIN_PTT
        /// section, adjusting that ZA,DA value, then applies two text-wide edits before writing
        /// cf_out.tmp. When the first line holds no tool entry, the text is only edited.
        /// </summary>
        public void ValdanoTDC()
        {
            int ToolOfst = 0;
            string[] arrLn = default(System.String[]);
            bool bolFlg = false;
            int MrkCt = 1;
            string cfInp2;

            File.Copy(Application.StartupPath + "\\cf_in.tmp", Application.StartupPath + "\\cf_in2.tmp", true);
            cfInp2 = Application.StartupPath + "\\cf_in2.tmp";
            if (File.Exists(cfInp2) == false)
                Close();
            StreamReader Kr;
            Kr = File.OpenText(cfInp2);
            // cfInp2 is reused: it first holds the path, then the whole text, which is what gets
            // written when the tool block is not moved.
            cfInp2 = Kr.ReadToEnd();
            arrLn = System.IO.File.ReadAllLines(System.IO.Path.Combine(Application.StartupPath, "cf_in2.tmp"));
            string CNCInp;
            // The move happens only when the very first line contains [TOOLA.
            if (arrLn[0].Contains("[TOOLA"))
            {
                string[] arrTool = new string[1];
                bool PTTFlg = false;
                int FDX = 0;
                int PTD = 0;
                foreach (string tmp in arrLn)
                {

                    CNCInp = tmp;
                    if (CNCInp.Contains("[TOOLA"))
                    {
                        // arrTool is indexed by line number, so the tool lines must be the first
                        // lines of the file with no gap. Each keeps only its text after ']' behind
                        // a 00000000 prefix, and ToolOfst ends as the count of those leading
                        // lines.
                        arrTool = (string[])Microsoft.VisualBasic.CompilerServices.Utils.CopyArray(arrTool, new string[FDX + 1]);
                        arrTool[FDX] = "00000000 " + CNCInp.Substring(CNCInp.IndexOf("]") + 1);
                        ToolOfst = FDX + 1;

                    }
                    else
                    {
                        // ENDE_PTT stops the scan; lines after it are still included through the
                        // rebuilt text.
                        if (CNCInp.Contains("ENDE_PTT"))
                            break;
                        if (CNCInp.Contains("BEGIN_PTT"))
                            PTTFlg = true;
                        if (PTTFlg & CNCInp.Contains("ZA,DA,"))
                        {
                            // The ZA,DA value gains half the tool count and is rounded with
                            // Math.Round's default banker's rounding. ZA,DA,5 with three tool
                            // lines gives 5 + 1.5 = 6.5, which rounds to 6; with two tool lines it
                            // gives 6 as well.
                            PTD = (int)Math.Round(Convert.ToInt16(CNCInp.Substring(CNCInp.IndexOf("ZA,DA,") + 6).TrimEnd()) + ToolOfst / 2.0d);
                            arrLn[FDX] = "00000000 ZA,DA," + Convert.ToString(PTD);
                            // PTD now holds the array index of the ZA,DA line, which marks where
                            // the tool lines are inserted.
                            PTD = FDX;
                        }
                        // Runs on each later line once the ZA,DA line is known, rebuilding the
                        // text from the current arrLn each time; it needs more than one tool line.
                        if (PTD != 0 && Microsoft.VisualBasic.Information.UBound(arrTool, 1) != 0)
                        {
                            int ToolStatus;
                            ToolStatus = ToolOfst;
                            // The kept text starts at the first line after the tool block, or one
                            // further when that line also contains '['.
                            if ((arrLn[ToolOfst].Contains("[")))
                                ToolStatus = ToolStatus + 1;
                            cfInp2 = null;
                            cfInp2 = arrLn[ToolStatus];
                            // Text order: lines after the tool block through the ZA,DA line, then
                            // all tool lines, then the remaining lines to the end.
                            for (int l = ToolStatus + 1, loopTo = Convert.ToInt16(PTD); l <= loopTo; l++)
                                cfInp2 = cfInp2 + "\r\n" + arrLn[l];
                            foreach (string arrAdd in arrTool)
                            {
                                cfInp2 = cfInp2 + "\r\n" + arrAdd;
                            }
                            for (int z = PTD + 1, loopTo1 = Convert.ToInt16(Microsoft.VisualBasic.Information.UBound(arrLn, 1)); z <= loopTo1; z++)
                                cfInp2 = cfInp2 + "\r\n" + arrLn[z];
                        }
                    }
                    FDX = FDX + 1;
                }
            }

            StreamWriter Sr;
            Sr = File.CreateText(Application.StartupPath + "\\cf_out.tmp");
            // When the marker text appears anywhere, every TC_MARK becomes TC_CARVE, including
            // inside longer names such as TC_MARK_ON.
            if (cfInp2.Contains(";(Enable_TC_Carve)"))
                cfInp2 = cfInp2.Replace("TC_MARK", "TC_CARVE");


            string[] ChkMrk = new string[2];
            ChkMrk[0] = "04076050"; // M/m (16)
            ChkMrk[1] = "09076050"; // ` (96)
            // bolFlg records whether either of the two marker strings occurs in the text.
            for (int k = 0; k <= Microsoft.VisualBasic.Information.UBound(ChkMrk, 1); k++)
            {
                if (cfInp2.Contains(ChkMrk[k]))
                {
                    bolFlg = true;
                    break;
                }
            }
            // Both conditions are needed: a <MaxUpForm> tag and one of the marker strings.
            if (cfInp2.Contains("<MaxUpForm>") & bolFlg)
            {
                string ValUpForm;
                // Everything from <MaxUpForm> to the end of the text is removed from the output,
                // and the text after the 11-character tag must be a number.
                ValUpForm = cfInp2.Substring(cfInp2.IndexOf("<MaxUpForm>"));
                cfInp2 = cfInp2.Replace(ValUpForm, "");
                ValUpForm = ValUpForm.Substring(11);
                double MaxUpForm;
                if (Information.IsNumeric(ValUpForm))
                    MaxUpForm = Convert.ToDouble(ValUpForm);
                else
                {
                    Interaction.MsgBox("CF Error: No numeric value found in <MaxUpForm>", MsgBoxStyle.OkOnly);
                    // cf_out.tmp was already created above, so this return leaves it empty.
                    return;
                }
                string tmpLft;
                string tmpRt;
                for (int l = 0; l <= Microsoft.VisualBasic.Information.UBound(ChkMrk, 1); l++)
                {
                    if (cfInp2.Contains(ChkMrk[l]))
                    {
                        int res;
                        // Only the first occurrence of each marker string is used: the five
                        // characters from 63 to 59 before it are replaced with the number's text.
                        // For a marker at index 200, characters 137 to 141 are replaced.
                        res = cfInp2.IndexOf(ChkMrk[l]);
                        tmpLft = cfInp2.Substring(0, res - 63);
                        tmpRt = cfInp2.Substring(res - 58);
                        cfInp2 = tmpLft + MaxUpForm + tmpRt;
                    }
                }
            }
            Sr.Write(cfInp2);
            Sr.Close();
            Kr.Close();
            Sr = null;
            Kr = null;
        }




        /// <summary>
        /// Rewrites a program's part-unload section and fills the clipboard. One pass collects each
        /// &lt;CHUTE&gt; line with its next three lines. The next gives each distinct group a PAU
        /// mark, reusing an earlier group's mark when the first two lines match. A third writes
        /// cf_out.tmp with the groups in place of the chute section, the unload count and PAU
        /// numbers updated, and tool-tech placeholders filled. A last pass lists palette entries
        /// after the 'HP' line on the clipboard.
        /// </summary>
        public void cftrumpf_pauclean2()
        {
            string[] arrPAU = default(string[]);
            string[] arrUnload = default(string[]);
            int[] arrCut = default(int[]);
            var FDX = 0;
            var ICut = 0;
            string cfInp2;
            int MrkCt = 1;
            bool SrtFnd;

            try
            {
                File.Copy(Application.StartupPath + "\\cf_in.tmp", Application.StartupPath + "\\cf_in2.tmp", true);
                cfInp2 = Application.StartupPath + "\\cf_in2.tmp";
                if (File.Exists(cfInp2) == false)
                    Close();
                string CharHit;
                bool PartFlg = false;
                StreamReader Kr;
                Kr = File.OpenText(cfInp2);
                CharHit = Kr.ReadLine();
                do
                {
                    if (CharHit.Contains("<CHUTE>"))
                    {
                        int q;
                        q = 0;
                        // Stores four lines per chute: the <CHUTE> line and the three after it. No
                        // read follows the last stored line, so the outer ReadLine continues after
                        // the group.
                        do
                        {
                            arrPAU = (string[])Microsoft.VisualBasic.CompilerServices.Utils.CopyArray(arrPAU, new string[FDX + 1]);
                            arrPAU[FDX] = CharHit;
                            FDX = FDX + 1;
                            if (q != 3)
                                CharHit = Kr.ReadLine();
                            q = q + 1;
                        } while (!(q > 3));
                    }
                    CharHit = Kr.ReadLine();
                } while (!(CharHit == null));
                int PCt = 0;
                // Walks the groups four lines at a time; arrCut gets one mark per group in input
                // order.
                for (int i = 0, loopTo = FDX - 1; i <= loopTo; i = i + 4)
                {
                    SrtFnd = false;
                    // The first group gets mark 2, since MrkCt starts at 1. Only its first line
                    // loses <CHUTE> and has PAU-0 replaced; the other three are copied as they
                    // are.
                    if (i == 0)
                    {
                        MrkCt = MrkCt + 1;
                        arrUnload = (string[])Microsoft.VisualBasic.CompilerServices.Utils.CopyArray(arrUnload, new string[ICut + 1]);
                        arrUnload[ICut] = arrPAU[i].Replace("<CHUTE>", "");
                        arrUnload[ICut] = arrUnload[ICut].Replace("PAU-0", "PAU-" + Convert.ToString(MrkCt));
                        int j = 1;
                        do
                        {
                            ICut = ICut + 1;
                            arrUnload = (string[])Microsoft.VisualBasic.CompilerServices.Utils.CopyArray(arrUnload, new string[ICut + 1]);
                            arrUnload[ICut] = arrPAU[i + j];
                            j = j + 1;
                        } while (!(j > 3));
                        arrCut = (int[])Microsoft.VisualBasic.CompilerServices.Utils.CopyArray(arrCut, new int[PCt + 1]);
                        arrCut[PCt] = MrkCt;
                        ICut = ICut + 1;
                        PCt = PCt + 1;
                    }
                    else if (arrPAU[i].Contains("<CHUTE>"))
                    {
                        int ExitFor = i;
                        for (int k = 0, loopTo1 = ExitFor - 1; k <= loopTo1; k = k + 4)
                        {
                            // A group matches an earlier one when its first two lines are equal.
                            // It then reuses that group's mark from arrCut[k / 4], and setting k
                            // to ExitFor ends the search.
                            if ((string.Compare(arrPAU[i], arrPAU[k]) == 0 & string.Compare(arrPAU[i + 1], arrPAU[k + 1]) == 0))
                            {
                                arrCut = (int[])Microsoft.VisualBasic.CompilerServices.Utils.CopyArray(arrCut, new int[PCt + 1]);
                                arrCut[PCt] = arrCut[(int)Math.Round(k / 4.0d)];
                                PCt = PCt + 1;
                                SrtFnd = false;
                                k = ExitFor;
                            }
                            else
                                SrtFnd = true;

                        }
                        // No earlier group matched, so a new mark is taken and all four lines have
                        // <CHUTE> removed and PAU-0 replaced. For groups A, A, B the marks are 2,
                        // 2, 3, and the unload list holds only the A and B groups.
                        if (SrtFnd)
                        {

                            MrkCt = MrkCt + 1;
                            for (int m = 0; m <= 3; m++)
                            {
                                arrUnload = (string[])Microsoft.VisualBasic.CompilerServices.Utils.CopyArray(arrUnload, new string[ICut + 1]);
                                arrUnload[ICut] = arrPAU[i + m].Replace("<CHUTE>", "");
                                arrUnload[ICut] = arrUnload[ICut].Replace("PAU-0", "PAU-" + Convert.ToString(MrkCt));
                                ICut = ICut + 1;
                            }
                            arrCut = (int[])Microsoft.VisualBasic.CompilerServices.Utils.CopyArray(arrCut, new int[PCt + 1]);
                            arrCut[PCt] = MrkCt;
                            PCt = PCt + 1;
                            SrtFnd = false;
                        }
                    }
                }

                Kr = File.OpenText(cfInp2);
                CharHit = Kr.ReadLine();
                StreamWriter Kw;
                Kw = File.CreateText(Application.StartupPath + "\\cf_out.tmp");
                // PCd stays true until the chute section has been replaced once.
                bool PCd = true;
                PCt = 0;
                do
                {
                    if ((PCd & CharHit.Contains("<PARTUNLOADCOUNT>")))
                        CharHit = CharHit.Replace("<PARTUNLOADCOUNT>", "ZA,DA," + Convert.ToString((MrkCt)));
                    if ((PCd & CharHit.Contains("<CHUTE>")))
                    {
                        // All collected unload lines are written at the first <CHUTE> line, then
                        // input is skipped up to ENDE_PART_UNLOAD. Of the skipped lines only the
                        // one directly before ENDE_PART_UNLOAD is written; the ENDE_PART_UNLOAD
                        // line then goes through the checks below and is written too.
                        for (int i = 0, loopTo2 = Information.UBound(arrUnload, 1); i <= loopTo2; i++)
                            Kw.WriteLine(arrUnload[i]);
                        string WR;
                        do
                        {
                            WR = CharHit;
                            CharHit = Kr.ReadLine();
                        } while (!(CharHit.Contains("ENDE_PART_UNLOAD")));
                        if (CharHit.Contains("ENDE_PART_UNLOAD"))
                            PCd = false;
                        Kw.WriteLine(WR);
                    }
                    if ((CharHit.Contains("<TCPARTUNLOAD>")))
                    {
                        CharHit = CharHit.Replace("<TCPARTUNLOAD>", "");
                        // The n-th <TCPARTUNLOAD> line, counting from 0, has PAU-n replaced with
                        // that group's mark: with marks 2, 2, 3 the third such line turns PAU-2
                        // into PAU-3.
                        CharHit = CharHit.Replace("PAU-" + Convert.ToString(PCt), "PAU-" + Convert.ToString(arrCut[PCt]));
                        PCt = PCt + 1;

                    }
                    if (CharHit.Contains("N0TC_TOOL_TECH"))
                    {
                        string TCTechNo;
                        // The tech number is the text between the first '(' and the closing ')'.
                        TCTechNo = CharHit.Substring(CharHit.IndexOf("(") + 1);
                        TCTechNo = TCTechNo.TrimEnd(')');
                        // CharHit moves to the next line, so that line, with its placeholder
                        // filled from the tech number, is what this pass writes.
                        CharHit = Kr.ReadLine();
                        if (CharHit.Contains("<TC_TAP_ON>"))
                            CharHit = CharHit.Replace("<TC_TAP_ON>", "TC_TAP_ON(" + TCTechNo + ")");
                        if (CharHit.Contains("<TC_MARK_ON>"))
                            CharHit = CharHit.Replace("<TC_MARK_ON>", "TC_MARK_ON(" + TCTechNo + ")");
                        if (CharHit.Contains("<TC_CARVE_ON>"))
                            CharHit = CharHit.Replace("<TC_CARVE_ON>", "TC_CARVE_ON(" + TCTechNo + ")");
                    }
                    Kw.WriteLine(CharHit);
                    CharHit = Kr.ReadLine();
                } while (!(CharHit == null));
                Kw.Close();
                Kr.Close();
                // A fresh reader scans the same copy for palette entries; this pass writes nothing
                // to cf_out.tmp.
                Kr = File.OpenText(cfInp2); // To check for palette sort part types
                CharHit = Kr.ReadLine();
                bool IdxFlg = false;
                // Entries are indexed by palette number: slots 0 to 50 exist, numbers 1 to 49 are
                // listed, and a larger number throws.
                string[] arrUncPrt = new string[51];
                string OutPrt;
                string PrtNo;
                string Skel;
                string ExPhrz;
                int R;
                int PaletteNo;
                OutPrt = "";
                Skel = "";
                ExPhrz = "";
                do
                {
                    // After the line containing 'HP', the inner loop reads the rest of the file.
                    if (IdxFlg)
                    {
                        do
                        {
                            if ((CharHit.Contains(";ENTRY_PUNCH")))
                            {
                                // The phrase is the text after ;ENTRY_PUNCH; when fewer than two
                                // characters remain, it is taken from the next line, after MSG.
                                ExPhrz = CharHit.Substring(CharHit.IndexOf(";ENTRY_PUNCH") + 12);
                                if (ExPhrz.Length < 2)
                                {
                                    CharHit = Kr.ReadLine();
                                    ExPhrz = CharHit.Substring(CharHit.IndexOf("MSG") + 3);
                                }
                            }
                            if (CharHit.Contains("TC_TOOL_NO"))
                                Skel = CharHit.Substring(CharHit.IndexOf("TC_TOOL_NO") + 10);
                            if (CharHit.Contains("PTT-"))
                            {
                                // The number runs from after PTT- up to two characters before the
                                // end of the line: in the line MSG PTT-12x) it is 12.
                                PrtNo = CharHit.Substring(CharHit.IndexOf("PTT-") + 4, CharHit.Length - (CharHit.IndexOf("PTT-") + 6));
                                if (Microsoft.VisualBasic.Information.IsNumeric(PrtNo))
                                {
                                    PaletteNo = Convert.ToInt16(PrtNo);
                                    // Only the first line for each palette number is kept, with
                                    // the Skel and ExPhrz values current at that point.
                                    if (string.IsNullOrEmpty(arrUncPrt[PaletteNo]))
                                    {
                                        arrUncPrt[PaletteNo] = "PTT-" + Convert.ToString(PaletteNo) + " " + Skel + " " + ExPhrz;
                                    }
                                }
                            }
                            CharHit = Kr.ReadLine();
                        } while (!(CharHit == null));
                        for (R = 1; R <= 49; R++)
                        {
                            // Listed in palette-number order, one line per number: PTT-n, the tool
                            // number text and the phrase.
                            if (!string.IsNullOrEmpty(arrUncPrt[R]))
                                OutPrt = OutPrt + arrUncPrt[R] + "\r\n";
                        }
                    }
                    else if (CharHit.Contains("'HP'"))
                        IdxFlg = true;
                    CharHit = Kr.ReadLine();
                } while (!(CharHit == null));

                // The list goes to the clipboard only when at least one entry was found.
                if (OutPrt != "")
                    System.Windows.Forms.Clipboard.SetText(OutPrt);

                Kw = null;
                Kr = null;
            }
            catch (Exception ex)
            {
                string CurDT;
                MessageBox.Show(ex.Message);
                CurDT = Convert.ToString(DateTime.Now);
                CurDT = CurDT.Replace(@"/", "-");
                CurDT = CurDT.Replace(":", "_");
                File.Copy(Application.StartupPath + "\\cf_in.tmp", Application.StartupPath + "\\cf_in" + CurDT + ".tmp");
            }
        }

        /// <summary>
        /// Inserts a fixed line before lines matching a chosen text, from a few lines before the
        /// &gt;&gt;COPY (IFStatement) marker onward. The first pass picks the text from the P codes
        /// seen before the marker and finds the marker's line number. The second pass copies the
        /// file to cf_out.tmp and adds the fixed line where a line contains the chosen text.
        /// </summary>
        public void cfMitsWJM12()
        {
            int LineCnt = 1;
            File.Copy(Application.StartupPath + "\\cf_in.tmp", Application.StartupPath + "\\cf_in2.tmp", true);
            string cfInp;
            cfInp = Application.StartupPath + "\\cf_in2.tmp";
            if (File.Exists(cfInp) == false)
                Close();
            StreamReader Kr;
            Kr = File.OpenText(cfInp);
            string SecLine;
            SecLine = Kr.ReadLine();
            string TRaise = null;
            string TRaisecheck = null;
            int RawLine = 0;
            do
            {
                // The last of these P codes seen before the marker wins: P9242 or P9252 pick 'G28
                // Z', and P9244 or P9254 pick 'G0 Z#198'. Both use 'G0 Z' as the second test.
                if (SecLine.Contains("P9242") | SecLine.Contains("P9252"))
                {
                    TRaise = "G28 Z";
                    TRaisecheck = "G0 Z";
                }
                else if (SecLine.Contains("P9244") | SecLine.Contains("P9254"))
                {
                    TRaise = "G0 Z#198";
                    TRaisecheck = "G0 Z";
                }
                if (SecLine.Contains(">>COPY (IFStatement)"))
                {
                    RawLine = LineCnt - 5; //5 number is number of G code lines below before actual cut code starts
                    break;
                }
                SecLine = Kr.ReadLine();
                LineCnt = LineCnt + 1;
            } while (!(SecLine == null));
            Kr.Close();
            var SKV = File.CreateText(Application.StartupPath + "\\cf_out.tmp");
            Kr = File.OpenText(cfInp);
            LineCnt = 1;
            SecLine = Kr.ReadLine();
            do
            {
                // Without any of the P codes TRaise stays null, and the output is a plain copy.
                if (LineCnt > RawLine & !(TRaise == null))
                {
                    // The two tests are independent, so a line matching both gets two inserted
                    // lines; with TRaise 'G0 Z#198', such a line also contains 'G0 Z'.
                    if ((SecLine.Contains(TRaise)))
                        SKV.WriteLine("2505AA6D M12(CF)");
                    if ((!(TRaisecheck == null)))
                    {
                        if ((SecLine.Contains(TRaisecheck)))
                            SKV.WriteLine("2505AA6D M12(CF)");
                    }
                }
                SKV.WriteLine(SecLine);
                SecLine = Kr.ReadLine();
                LineCnt = LineCnt + 1;
            } while (!(SecLine == null));
            SKV.Close();
            Kr.Close();
            SKV = null;
            Kr = null;
        }


        /// <summary>
        /// Adds ACCELERATE lines around sorting steps unless the program already has one from its
        /// first SORTING line on. The first pass records the 1-based line number of the first
        /// SORTING line. The second copies the file to cf_out.tmp, inserting one line ten lines
        /// before it and a pair of lines around the two lines after each SORTING line without a
        /// comma.
        /// </summary>
        public void cfFinnACC()
        {
            bool leadingAccelerateDue;
            int CfLn;
            string cfInp;
            StreamReader Kr;
            int AccFact = 0;
            CfLn = 1;
            var bSt = default(bool);
            int i;
            bSt = true;
            File.Copy(Application.StartupPath + "\\cf_in.tmp", Application.StartupPath + "\\cf_in2.tmp", true);
            cfInp = Application.StartupPath + "\\cf_in2.tmp";
            if (File.Exists(cfInp) == false)
                Close();
            Kr = File.OpenText(cfInp);
            string SrtLn;
            SrtLn = Kr.ReadLine();
            do
            {
                if (SrtLn.Contains("SORTING") & bSt)
                {
                    AccFact = CfLn;
                    bSt = false;
                }
                // An ACCELERATE on or after the first SORTING line, including on that line itself,
                // makes the routine return before cf_out.tmp is created.
                if (bSt == false & SrtLn.Contains("ACCELERATE"))
                {
                    AccFact = 0;
                    return;
                }
                SrtLn = Kr.ReadLine();
                CfLn = CfLn + 1;
            } while (!(SrtLn == null));
            Kr.Close();
            leadingAccelerateDue = true;
            var Sv = File.CreateText(Application.StartupPath + "\\cf_out.tmp");
            Kr = File.OpenText(cfInp);
            CfLn = 1;
            SrtLn = Kr.ReadLine();

            do
            {
                if ((CfLn == AccFact - 10 & leadingAccelerateDue & AccFact > 0))
                {
                    Sv.WriteLine("2505AA6D ACCELERATE (8)");
                    leadingAccelerateDue = false;
                }
                Sv.WriteLine(SrtLn);
                // For a SORTING line without a comma, one ACCELERATE line is written after it,
                // then the next two input lines, then another ACCELERATE line.
                if ((SrtLn.Contains("SORTING") & Strings.InStr(SrtLn, ",") == 0))
                {
                    {
                        Sv.WriteLine("2505AA6D ACCELERATE (70)");
                        for (i = 1; i <= 2; i++)
                        {
                            SrtLn = Kr.ReadLine();
                            Sv.WriteLine(SrtLn);
                        }
                        Sv.WriteLine("2505AA6D ACCELERATE (8)");
                    }
                }
                SrtLn = Kr.ReadLine();
                // CfLn does not count the two lines read inside that block, so it falls behind by
                // two per block. The leading insert is unaffected because it comes before the
                // first SORTING line.
                CfLn = CfLn + 1;
            } while (!(SrtLn == null));
            Sv.Close();
            Kr.Close();
            Sv = null;
            Kr = null;
        }

        /// <summary>
        /// Adds shifted copies of nibbling moves to a program with exactly two G98X lines. The
        /// first pass stores the text after column 9 of each G98X line and reads the part width and
        /// height. The second pass copies every input line to cf_out.tmp. From the first line
        /// containing a derived G98 text, it buffers move lines and writes shifted, slash-prefixed
        /// copies before the next line containing V.
        /// </summary>
        public void cfEMAmada()
        {
            string[] sArr = default(string[]);
            double Hgt = default(double);
            double Wdt = default(double);

            var flag = true;
            bool consecutivePorts;
            bool bSt = false;
            string[] RetStrips = new string[6];
            short IdxString = 0;
            consecutivePorts = false;

            string txt;
            File.Copy(Application.StartupPath + "\\cf_in.tmp", Application.StartupPath + "\\cf_in2.tmp", true);
            string cfInp;
            cfInp = Application.StartupPath + "\\cf_in2.tmp";
            if (File.Exists(cfInp) == false)
                Close();
            StreamReader Kr;
            Kr = File.OpenText(cfInp);
            string rdytxt;
            txt = Kr.ReadLine();
            decimal CrXtra;
            string SzT;
            double SzS;
            StreamWriter Sv;
            string H;
            do
            {
                if (txt.Contains("G98X"))
                {
                    // RetStrips has six slots, so a seventh G98X line throws.
                    RetStrips[IdxString] = txt.Substring(9);
                    IdxString = (short)(IdxString + 1);
                }
                if (txt.Contains(">>COPY (PARTWIDTH)"))
                {
                    // The number follows the marker directly; non-numeric text leaves the width at
                    // 0, and the height below works the same way.
                    txt = txt.Substring(txt.IndexOf(">>COPY (PARTWIDTH)") + 18);
                    if (Microsoft.VisualBasic.Information.IsNumeric(txt))
                        Wdt = Convert.ToDouble(txt);
                }
                else if (txt.Contains(">>COPY (PARTHEIGHT)"))
                {
                    txt = txt.Substring(txt.IndexOf(">>COPY (PARTHEIGHT)") + 19);
                    if (Microsoft.VisualBasic.Information.IsNumeric(txt))
                        Hgt = Convert.ToDouble(txt);
                }
                txt = Kr.ReadLine();
            } while (!(txt == null));
            // Anything other than exactly two G98X lines ends the routine before cf_out.tmp is
            // created.
            if (IdxString != 2)
                return;
            consecutivePorts = false;
            string firstPort;
            string secondPort;
            // The port is the text between P and K, so 'G98X0Y0P1K3' gives '1'; both lines need a
            // P before a K.
            firstPort = RetStrips[0].Substring(RetStrips[0].IndexOf("P") + 1, RetStrips[0].IndexOf("K") - RetStrips[0].IndexOf("P") - 1);
            secondPort = RetStrips[1].Substring(RetStrips[1].IndexOf("P") + 1, RetStrips[1].IndexOf("K") - RetStrips[1].IndexOf("P") - 1);
            if (Microsoft.VisualBasic.Information.IsNumeric(firstPort) & Microsoft.VisualBasic.Information.IsNumeric(secondPort))
            {
                // For example, P1 and P2 are consecutive ports, which sets consecutivePorts; ports such as P1
                // and P3 fall through to the K-size shift.
                if (Convert.ToDouble(secondPort) == Convert.ToDouble(firstPort) + 1) //Port picker will work if RetStrips[0] = 1 and RetStrips[1] = 2
                    consecutivePorts = true;
                else
                {
                    consecutivePorts = false;
                    // Nibbeling is done with differnt ports, eg: Rhomboid             
                }
            }
            else
            {
                Interaction.MsgBox("Invalid 'P' value, please check the program", MsgBoxStyle.OkOnly, "CFerror");
                return;
            }
            // Sn is the first G98 text with either its port or its K value raised by 1; the second
            // pass starts at the first line containing it.
            string Sn = RetStrips[0];
            switch (consecutivePorts)
            {
                case true:
                    H = RetStrips[0].Substring(RetStrips[0].IndexOf("P") + 1, RetStrips[0].IndexOf("K") - RetStrips[0].IndexOf("P") - 1);
                    if (Microsoft.VisualBasic.Information.IsNumeric(H))
                    {
                        int ptInc = (int)Math.Round(Convert.ToDouble(H) + 1); // Turret port increment 
                        H = Convert.ToString(ptInc);
                        // Ports 1 and 2 turn 'P1' into 'P2' in Sn, every occurrence included.
                        Sn = Sn.Replace("P" + Convert.ToString(ptInc - 1), "P" + H);
                    }
                    else
                    {
                        Interaction.MsgBox("Invalid 'P' value, please check the program", MsgBoxStyle.OkOnly, "CFerror");
                        return;
                    }

                    break;
                default:
                    SzT = RetStrips[0].Substring(RetStrips[0].IndexOf("K") + 1);
                    if (Microsoft.VisualBasic.Information.IsNumeric(SzT))
                    {
                        int Sz = (int)Math.Round(Convert.ToDouble(SzT) + 1);  // Turret size increment 
                        SzT = Convert.ToString(Sz);
                        // Non-consecutive ports raise the K value instead, so K3 becomes K4.
                        Sn = Sn.Replace("K" + Convert.ToString(Sz - 1), "K" + SzT);
                    }
                    else
                    {
                        Interaction.MsgBox("Invalid 'P' value, please check the program", MsgBoxStyle.OkOnly, "CFerror");
                        return;
                    }
                    break;
            }
            Sv = File.CreateText(Application.StartupPath + "\\cf_out.tmp");
            Kr = File.OpenText(cfInp);
            txt = Kr.ReadLine();
            SzS = 0;
            int ExCt = 0;
            do
            {
                // bSt turns true at the first line containing Sn and stays true, so every later
                // line is examined.
                if ((txt.Contains(Sn) | bSt))
                {
                    if (!txt.Contains("V"))
                    {
                        int iCt;
                        iCt = 0;
                        // Lines with U, G98 or G75 are passed over, a TOOLWIDTH line sets the tool
                        // width SzS from column 28 as a positive number, and any other line
                        // without V is buffered from index 1 on.
                        if ((txt.Contains("U") | txt.Contains("G98") | txt.Contains("G75")))
                            iCt = 1;
                        else if (txt.Contains(">>COPY (TOOLWIDTH)"))
                            iCt = 2;
                        switch (iCt)
                        {
                            case 2:
                                {
                                    rdytxt = txt.Substring(28);
                                    if (Microsoft.VisualBasic.Information.IsNumeric(rdytxt))
                                    {
                                        SzS = Convert.ToDouble(rdytxt);
                                        if (SzS < 0)
                                            SzS = SzS * -1;
                                    }
                                }

                                break;

                            case 1: // G98 & M98
                                {
                                    break;
                                }
                            default:
                                {
                                    ExCt = ExCt + 1;
                                    sArr = (string[])Microsoft.VisualBasic.CompilerServices.Utils.CopyArray(sArr, new string[ExCt + 1]);
                                    sArr[ExCt] = txt;
                                }
                                break;

                        }
                    }
                    else
                    {
                        // A line containing V flushes the buffer and writes the shifted copies
                        // before the V line itself, which the general WriteLine below writes. The
                        // buffered lines were already copied unchanged when read, so the shifted
                        // versions are extra lines.
                        if (ExCt > 0)
                        {
                            short Ex;
                            for (Ex = 1; Ex <= ExCt; Ex++)
                            {
                                if (sArr[Ex].Contains("G72"))
                                {
                                    // Consecutive ports shift X by the part width; other ports
                                    // shift Y by the part height. Both also add the tool width.
                                    flag = consecutivePorts;
                                    if (!flag)
                                    {
                                        // The Y value is the rest of the line: 'G72X100.Y50.' with
                                        // height 200 and tool width 10 becomes 'G72X100.Y260',
                                        // then '/G72X100.Y260', since new decimal(260.0) prints as
                                        // 260.
                                        rdytxt = sArr[Ex].Substring(sArr[Ex].IndexOf("Y") + 1);
                                        CrXtra = new decimal(Convert.ToDouble(rdytxt) + Hgt + SzS);
                                        sArr[Ex] = sArr[Ex].Replace("Y" + rdytxt, "Y" + Convert.ToString(CrXtra));
                                    }
                                    else
                                    {
                                        // The X value is read from column 13 up to Y, a fixed
                                        // position in the line.
                                        rdytxt = sArr[Ex].Substring(13);
                                        rdytxt = rdytxt.Substring(0, rdytxt.IndexOf("Y"));
                                        CrXtra = new decimal(Convert.ToDouble(rdytxt) + Wdt + SzS);
                                        sArr[Ex] = sArr[Ex].Replace("X" + rdytxt, "X" + Convert.ToString(CrXtra));
                                    }
                                    sArr[Ex] = sArr[Ex].Replace("G72", "/G72");
                                    Sv.WriteLine(sArr[Ex]);
                                    // The buffered line after a G72 line gets /G66 and is written
                                    // here; the increment makes the loop skip it afterwards.
                                    Ex = (short)(Ex + 1);
                                    sArr[Ex] = sArr[Ex].Replace("G66", "/G66");
                                    Sv.WriteLine(sArr[Ex]);
                                }
                                else if ((sArr[Ex].Contains("X") & sArr[Ex].Contains("Y") & Strings.InStr(sArr[Ex], "G66") == 0))
                                {
                                    {
                                        flag = consecutivePorts;
                                        if (!flag)
                                        {
                                            string U;
                                            if (sArr[Ex].Contains("T"))
                                                U = "T";
                                            else if (sArr[Ex].Contains("C"))
                                                U = "C";
                                            else
                                                U = "Y";
                                            // The Y value ends at T, or at C when there is no T,
                                            // so 'X10.Y20.T5' gives '20.'.
                                            rdytxt = sArr[Ex].Substring(sArr[Ex].IndexOf("Y") + 1, sArr[Ex].IndexOf(U) - sArr[Ex].IndexOf("Y") - 1);
                                            CrXtra = new decimal(Convert.ToDouble(rdytxt) + Hgt + SzS);
                                            sArr[Ex] = sArr[Ex].Replace("Y" + rdytxt, "Y" + Convert.ToString(CrXtra));
                                        }
                                        else
                                        {
                                            rdytxt = sArr[Ex].Substring(10);
                                            rdytxt = rdytxt.Substring(0, rdytxt.IndexOf("Y"));
                                            CrXtra = new decimal(Convert.ToDouble(rdytxt) + Wdt + SzS);
                                            sArr[Ex] = sArr[Ex].Replace("X" + rdytxt, "X" + Convert.ToString(CrXtra));
                                        }
                                        // Every X in the line gets a slash before it.
                                        sArr[Ex] = sArr[Ex].Replace("X", "/X");
                                        Sv.WriteLine(sArr[Ex]);
                                    }
                                }
                            }
                        }
                        // The buffer and tool width are reset after each V line, so each group of
                        // moves uses only the TOOLWIDTH seen since the previous V line.
                        sArr = new string[1];
                        ExCt = 0;
                        SzS = 0;
                    }
                    bSt = true;
                }
                Sv.WriteLine(txt);
                txt = Kr.ReadLine();
            } while (!(txt == null));
            Sv.Close();
            Kr.Close();
            Sv = null;
            Kr = null;
        }

        /// <summary>
        /// Fills in the first ((#FILE#name)) line from CycleCallOuts.ini and copies all other lines
        /// unchanged to cf_out.tmp.
        /// </summary>
        public void cfTelnevel()
        {
            string txt;
            StreamReader Rd;
            bool Spwn;
            short i;
            string M31;
            string inipath;
            string SecLin;
            StreamReader rd;
            string[] RetStrips = new string[51];
            i = 0;
            Spwn = true;
            File.Copy(Application.StartupPath + "\\cf_in.tmp", Application.StartupPath + "\\cf_in2.tmp", true);
            SecLin = Application.StartupPath + "\\cf_in2.tmp";
            if (File.Exists(SecLin) == false)
                Close();
            rd = File.OpenText(SecLin);
            var Sv = File.CreateText(Application.StartupPath + "\\cf_out.tmp");
            inipath = Application.StartupPath + "\\CycleCallOuts.ini";
            do
            {
                txt = rd.ReadLine();
                if (txt == null)
                {
                    break;
                }
                if (Spwn & txt.Contains("((#FILE#"))
                {
                    // Takes the name between #FILE# and the closing '))', with #FILE# expected at
                    // index 11: in '00000000 ((#FILE#ABC))' the name is 'ABC', and the line is cut
                    // back to '00000000 ((#FILE#'.
                    M31 = txt.Substring(17, txt.Length - (txt.IndexOf("#FILE#") + 8));
                    txt = txt.Remove(txt.IndexOf(M31 + "))"));
                    Rd = File.OpenText(inipath);
                    string IniLn = Rd.ReadLine();
                    while (!(IniLn == null))
                    {
                        // The first ini line containing 'ABC=' supplies the value after '=', so
                        // 'ABC=XYZ' gives '00000000 ((#FILE#XYZ))'. Without such a line the name
                        // is dropped and only '))' is added back.
                        if (IniLn.Contains(M31 + "="))
                        {
                            txt = txt + IniLn.Substring(IniLn.IndexOf("=") + 1);
                            break;
                        }
                        IniLn = Rd.ReadLine();
                    }
                    txt = txt + "))";
                    // Only the first matching line is rewritten; later ones are copied as they
                    // are.
                    Spwn = false;
                }
                Sv.WriteLine(txt);
            } while (!(txt == null));
            Sv.Close();
            rd.Close();
            Sv = null;
            rd = null;
        }

        /// <summary>
        /// Adds an extra argument of 1 to each SINGLE_CUT_REP or LONG_CUT_REP call while copying
        /// the input to cf_out.tmp, reading from a copy named cf_out2.tmp.
        /// </summary>
        public void cfFinnPower()
        {
            bool flg = false;
            short i = 0;
            string txt;
            StreamReader Rd;
            string[] RetStrips = new string[51];
            i = 0;
            flg = true;
            File.Copy(Application.StartupPath + "\\cf_in.tmp", Application.StartupPath + "\\cf_out2.tmp", true);
            string cfInp;
            cfInp = Application.StartupPath + "\\cf_out2.tmp";
            if (File.Exists(cfInp) == false)
                Close();
            Rd = File.OpenText(cfInp);
            var Sv = File.CreateText(Application.StartupPath + "\\cf_out.tmp");
            do
            {
                txt = Rd.ReadLine();
                if (txt == null)
                {
                    break;
                }
                if ((txt.Contains("SINGLE_CUT_REP") | txt.Contains("LONG_CUT_REP")))
                {
                    string ln;
                    // Text after the last ')' is dropped, so 'LONG_CUT_REP(5,3) ;x' becomes
                    // 'LONG_CUT_REP(5,3,1)'.
                    ln = txt.Substring(0, txt.LastIndexOf(")"));
                    Sv.WriteLine(ln + ",1)");
                }
                else
                {
                    Sv.WriteLine(txt);
                }
            } while (!(txt == null));
            Sv.Close();
            Rd.Close();
            Sv = null;
            Rd = null;
        }
        /// <summary>
        /// Drops each line that comes directly before a line containing HKPED, using a one-line
        /// lookahead. For input A, B (with HKPED), C, the output is B, C; the HKPED line itself is
        /// kept unless the next line also contains HKPED.
        /// </summary>
        public void HankWang()
        {
            bool flag;
            short i;
            string LnStr1;
            string txt;
            StreamReader Rd;
            string[] RetStrips = new string[51];
            i = 0;
            flag = true;
            File.Copy(Application.StartupPath + "\\cf_in.tmp", Application.StartupPath + "\\cf_in2.tmp", true);
            string cfInp;
            cfInp = Application.StartupPath + "\\cf_in2.tmp";
            if (File.Exists(cfInp) == false)
                Close();
            Rd = File.OpenText(cfInp);
            var Sv = File.CreateText(Application.StartupPath + "\\cf_out.tmp");
            LnStr1 = null;
            do
            {
                txt = Rd.ReadLine();
                if (txt == null)
                {
                    // At end of input the held line is written, so the last line is kept.
                    if (!((LnStr1 == null)))
                        Sv.WriteLine(LnStr1);
                    break;
                }
                if (txt.Contains("HKPED") == false)
                {
                    if (!((LnStr1 == null)))
                        Sv.WriteLine(LnStr1);
                }
                // Holds the current line until the next one shows whether it may be written.
                LnStr1 = txt;
            } while (!(txt == null));
            Sv.Close();
            Rd.Close();
            Sv = null;
            Rd = null;
        }
        /// <summary>
        /// Adjusts pre-burn blocks. It splits off the first eight characters of each line, edits
        /// the rest, writes the rejoined lines to cf_out.tmp, and then asks the application to
        /// exit.
        /// </summary>
        public void SysaTec()
        {

            string SFile;
            string[] CfTxt;
            short Id;
            string res;
            string BufferMemory;
            string fp = Application.StartupPath;
            // Uses the Visual Basic My namespace copy with overwrite.
            My.MyProject.Computer.FileSystem.CopyFile((Application.StartupPath + "\\cf_in.tmp"), (Application.StartupPath  + "\\cf_in2.tmp"), true);
            SFile = fp + "\\cf_in2.tmp";
            res = fp + "\\cf_out.tmp";
            CfTxt = System.IO.File.ReadAllLines(SFile);
            short Typ = 0;
            BufferMemory = "";
            CfTxt = (string[])Microsoft.VisualBasic.CompilerServices.Utils.CopyArray(CfTxt, new string[Information.UBound(CfTxt, 1) + 1]);
            string[] Part = new string[Information.UBound(CfTxt, 1) + 1];
            // Lines shorter than eight characters throw here. The loops stop before the last
            // index, so the last line passes through unchanged.
            for (Id = 0; Id < Information.UBound(CfTxt, 1); Id++)
            {
                Part[Id] = CfTxt[Id].Remove(8);
                CfTxt[Id] = CfTxt[Id].Remove(0, 8);
            }
            // The stripped lines are also written to WTF.NC in the startup folder before any edit.
            System.IO.File.WriteAllLines(fp + "\\WTF.NC", CfTxt);
            for (Id = 0; Id < Information.UBound(CfTxt, 1); Id++)
            {
                // Typ tracks the current section: a (CUT # line sets 0 and a (PRE-BURN # line sets
                // 1. The edits below apply only in pre-burn sections.
                if (Strings.InStr(CfTxt[Id], "(CUT #", Microsoft.VisualBasic.Constants.vbBinaryCompare) != 0)
                    Typ = 0;
                if (Strings.InStr(CfTxt[Id], "(PRE-BURN #", Microsoft.VisualBasic.Constants.vbBinaryCompare) != 0)
                    Typ = 1;
                if (Strings.InStr(CfTxt[Id], "(CCFORPREBURN=", Microsoft.VisualBasic.Constants.vbBinaryCompare) != 0)
                {
                    // The text after the first 15 characters, without ')', is kept for later E
                    // lines and the line is blanked, so ' (CCFORPREBURN=12)' stores '12'.
                    BufferMemory = CfTxt[Id].Remove(0, 15);
                    BufferMemory = BufferMemory.Replace(")", "");
                    CfTxt[Id] = "";
                }
                // Lines under five characters in a pre-burn section switch from 60 to 61: ' U60'
                // becomes ' U61', and the next two checks do the same for V and W.
                if (CfTxt[Id].Length < 5)
                {
                    if (Typ == 1)
                    {
                        if (Strings.InStr(CfTxt[Id], "U60", Microsoft.VisualBasic.Constants.vbBinaryCompare) != 0)
                            CfTxt[Id] = " U61";
                    }
                }
                if (CfTxt[Id].Length < 5)
                {
                    if (Typ == 1)
                    {
                        if (Strings.InStr(CfTxt[Id], "V60", Microsoft.VisualBasic.Constants.vbBinaryCompare) != 0)
                            CfTxt[Id] = " V61";
                    }
                }
                if (CfTxt[Id].Length < 5)
                {
                    if (Typ == 1)
                    {
                        if (Strings.InStr(CfTxt[Id], "W60", Microsoft.VisualBasic.Constants.vbBinaryCompare) != 0)
                            CfTxt[Id] = " W61";
                    }
                }
                // Lines under four characters containing E become ' E' plus the stored value, for
                // example ' E12'.
                if (CfTxt[Id].Length < 4)
                {
                    if (Typ == 1)
                    {
                        if (Strings.InStr(CfTxt[Id], "E", Microsoft.VisualBasic.Constants.vbBinaryCompare) != 0)
                            CfTxt[Id] = " E" + BufferMemory;
                    }
                }
            }
            for (Id = 0; Id < Information.UBound(CfTxt, 1); Id++)
                CfTxt[Id] = Part[Id] + CfTxt[Id];
            System.IO.File.WriteAllLines(res, CfTxt);
            // Application.Exit ends the message loop; Form1_Load still calls Close after this
            // returns.
            System.Windows.Forms.Application.Exit();
        }

        /// <summary>
        /// Copies each created, renamed or deleted file reported by the watcher to a fixed folder
        /// under the same name. File.Copy does not overwrite, so a name already present in the
        /// target folder fails, as does a deleted file that no longer exists; the empty catch
        /// ignores both.
        /// </summary>
        private void BendImgFileActive(object source, System.IO.FileSystemEventArgs e)
        {
            try
            {
                System.IO.File.Copy(e.FullPath, @"C:\mcamdata\test\" + e.Name);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Reorders and annotates the cut lines of a bar program. &lt;Marking&gt; lines are first
        /// expanded into one W=DC(...)X...*M38 line per character in cf_in3.tmp. The text is then
        /// split into a header, the cut lines containing *M, and a trailer. Cut lines are
        /// exchange-sorted by X, given G60, G64 and M39 codes from neighbouring tool status, split
        /// at '*' into cf_in4.tmp, and numbered by AddLineNumber into cf_out.tmp.
        /// </summary>
        private void cf_PeddingHaus()
        {
            double BarLen = default(double);
            int RetInt;
            double[] RetDouble;
            bool FlgFind;
            bool NibFlg;
            string[] RetStrips = new string[6];
            RetInt = 0;
            string Imgtxt = null;
            string[] PSt;
            StreamWriter Sv;
            string[] CutTxt = new string[1];
            RetDouble = new double[6];
            FlgFind = false;
            NibFlg = false;
            try
            {
                InitializeCF_Settings();
                // The whole text is read only to test for <Marking>; a new reader restarts at the
                // first line.
                Imgtxt = rrRead.ReadToEnd();
                rrRead = File.OpenText(cfPath);
                if (Imgtxt.Contains("<Marking>"))
                {
                    NibFlg = true;
                    Sv = File.CreateText(Application.StartupPath + "\\cf_in3.tmp");
                    Imgtxt = rrRead.ReadLine();
                    do
                    {
                        if (Imgtxt.Contains("<Marking>"))
                        {
                            // The station value, the text from index 20 up to 'Text=', is the
                            // starting X for the characters of this marking.
                            RetDouble[0] = Convert.ToDouble(Imgtxt.Substring(20, Imgtxt.IndexOf("Text=") - 20)); // Station
                            RetDouble[1] = Imgtxt.IndexOf("Text=") + 5;
                            RetStrips[0] = Imgtxt.Substring(Convert.ToInt32(RetDouble[1]), Convert.ToInt32(Imgtxt.Length - RetDouble[1])); // Text
                            RetStrips[0] = RetStrips[0].Replace("J", "I"); // Eliminate J from the text
                            RetStrips[0] = RetStrips[0].Replace("K", "I"); // Eliminate K from the text
                            string[] AscStr;
                            AscStr = RetStrips[0].Split('I');
                            for (int RetBYTE = 1, loopTo = Information.UBound(AscStr, 1); RetBYTE <= loopTo; RetBYTE++)
                            {
                                // Each number plus 3 maps to a DC value: 50 gives 53 and
                                // (53-51)*10 = 20; 60 gives 63, under 94, so 63+32 = 95 and
                                // (95-100)*10+100 = 50; 100 gives 103 and (103-100)*10+100 = 130.
                                RetDouble[2] = Convert.ToInt16(AscStr[RetBYTE]) + 3;
                                double TmpAsc;
                                TmpAsc = RetDouble[2];
                                if (TmpAsc < 62)
                                    RetDouble[2] = (RetDouble[2] - 51) * 10;

                                else if ((TmpAsc < 94))
                                {
                                    RetDouble[2] = RetDouble[2] + 32;
                                    RetDouble[2] = (RetDouble[2] - 100) * 10 + 100;
                                }
                                else
                                {
                                    RetDouble[2] = (RetDouble[2] - 100) * 10 + 100;
                                }
                                // Three results are remapped afterwards: 240 to 0, -30 to 180 and
                                // -10 to 240.
                                switch (RetDouble[2])
                                {
                                    case 240d:
                                        {
                                            RetDouble[2] = 0;
                                            break;
                                        }
                                    case -30.0d:
                                        {
                                            RetDouble[2] = 180;
                                            break;
                                        }
                                    case -10.0d:
                                        {
                                            RetDouble[2] = 240;
                                            break;
                                        }
                                }
                                RetDouble[0] = Math.Round(RetDouble[0], 2);
                                // One line per character, with X stepping by 12.7, so a station at
                                // 100 gives X100, X112.7 and X125.4.
                                Sv.WriteLine("00000000 W=DC(" + Convert.ToString(RetDouble[2]) + ")X" + Convert.ToString(RetDouble[0]) + "*M38");
                                RetDouble[0] = RetDouble[0] + 12.7;
                            }
                        }
                        else
                            Sv.WriteLine(Imgtxt);
                        Imgtxt = rrRead.ReadLine();
                    } while (!(Imgtxt == null));
                    Sv.Close();
                    Sv = null;
                    rrRead = null;
                    // cfPath now points at the expanded file, which the split below reads.
                    cfPath = Application.StartupPath + "\\cf_in3.tmp";
                }
                rrRead = File.OpenText(cfPath);
                Imgtxt = rrRead.ReadLine();
                string Start = "";
                string End = "";
                do
                {
                    // Lines containing *M are cut lines. Lines before the first one form Start,
                    // except the ;>>BarLength line, whose value after '=' sets BarLen. All non-cut
                    // lines after the first cut line form End.
                    if (Imgtxt.Contains("*M"))
                    {
                        CutTxt = (string[])Microsoft.VisualBasic.CompilerServices.Utils.CopyArray(CutTxt, new string[RetInt + 1]);
                        CutTxt[RetInt] = Imgtxt;
                        RetInt = RetInt + 1;
                        FlgFind = true;
                    }
                    else if (!(FlgFind))
                    {
                        if (!(Imgtxt.Contains(";>>BarLength")))
                        {
                            if (Start != "")
                                Start += "\r\n";
                            Start = Start + Imgtxt;
                        }
                        else
                        {
                            RetStrips = Imgtxt.Split('=');
                            BarLen = Convert.ToDouble(RetStrips[1]);
                        }
                    }
                    else
                    {
                        if (End != "")
                            End = End + "\r\n";
                        End = End + Imgtxt;
                    }
                    Imgtxt = rrRead.ReadLine();
                } while (!(Imgtxt == null));

                // Exchange sort on the X value between X and '*', or H when the line contains H.
                // Whenever the outer line's X is smaller than an inner line's, the two lines swap
                // and the outer value takes the larger X; the inner index stops one short of the
                // last line.
                for (short PrtSrt = 0, loopTo1 = (short)(Information.UBound(CutTxt, 1)); PrtSrt <= loopTo1; PrtSrt++)
                {
                    RetDouble[0] = CutTxt[PrtSrt].IndexOf("X") + 1;
                    RetDouble[1] = CutTxt[PrtSrt].IndexOf("*");
                    if (CutTxt[PrtSrt].Contains("H"))
                        RetDouble[1] = CutTxt[PrtSrt].IndexOf("H");
                    RetDouble[2] = Convert.ToDouble(CutTxt[PrtSrt].Substring(Convert.ToInt32(RetDouble[0]), Convert.ToInt32(RetDouble[1] - RetDouble[0])));
                    for (short PrtSrt1 = 0, loopTo2 = (short)(Information.UBound(CutTxt, 1) - 1); PrtSrt1 <= loopTo2; PrtSrt1++)
                    {
                        RetDouble[0] = CutTxt[PrtSrt1].IndexOf("X") + 1;
                        RetDouble[1] = CutTxt[PrtSrt1].IndexOf("*");
                        if (CutTxt[PrtSrt1].Contains("H"))
                            RetDouble[1] = CutTxt[PrtSrt1].IndexOf("H");
                        RetDouble[3] = Convert.ToDouble(CutTxt[PrtSrt1].Substring(Convert.ToInt32(RetDouble[0]), Convert.ToInt32(RetDouble[1] - RetDouble[0])));
                        if (RetDouble[2] < RetDouble[3])
                        {
                            Imgtxt = CutTxt[PrtSrt];
                            CutTxt[PrtSrt] = CutTxt[PrtSrt1];
                            CutTxt[PrtSrt1] = Imgtxt;
                            RetDouble[2] = RetDouble[3];
                        }
                    }
                }

                int MxMrk = 0;
                int NibblePt = -1;
                // ChkFlg holds the previous line's tool status; its starting value 4 lets the
                // first line get G64 when its status is 1.
                int ChkFlg = 4;
                PSt = new string[2];
                for (short Str = 0, loopTo3 = Convert.ToInt16(Information.UBound(CutTxt, 1) - 1); Str <= loopTo3; Str++)
                {
                    // Status from Pedd_ToolStatus: 1 for M51 to M67, 2 for M38, 3 for M25, 4 for
                    // M20 to M24, and 0 otherwise.
                    PSt[0] = Convert.ToString(Pedd_ToolStatus(CutTxt[Str]));
                    PSt[1] = Convert.ToString(Pedd_ToolStatus(CutTxt[Str + 1]));
                    // A status-1 line followed by a line of status 2, 3 or 4 gets *G60 appended,
                    // with its first nine characters replaced by '00000000 '.
                    if ((Convert.ToInt32(PSt[0]) == 1) && (Convert.ToInt32(PSt[1]) > 1))
                    {
                        if (!(CutTxt[Str].Contains("G60")))
                        {
                            CutTxt[Str] = CutTxt[Str].Remove(0, 9);
                            CutTxt[Str] = "00000000 " + CutTxt[Str] + "*G60";
                        }
                    }
                    // A status-1 line after a line of status 2, 3 or 4 gets G64 after the prefix,
                    // so '00000000 X100*M52' becomes '00000000 G64X100*M52'.
                    if (ChkFlg > 1 && (Convert.ToInt32(PSt[0]) == 1))
                    {
                        if (!(CutTxt[Str].Contains("G64")))
                        {
                            CutTxt[Str] = CutTxt[Str].Remove(0, 9);
                            CutTxt[Str] = "00000000 G64" + CutTxt[Str];
                        }
                    }

                    // MxMrk marks where the M39 search starts. With markings, NibblePt becomes the
                    // last W=DC( line in range; without them, the first line whose X exceeds
                    // BarLen + 200 sets MxMrk to the line before it.
                    if (MxMrk == 0)
                    {
                        if (NibFlg)
                        {
                            if (CutTxt[Str].Contains("W=DC("))
                                NibblePt = Str;
                        }
                        else
                        {
                            RetDouble[0] = Convert.ToDouble(Pedd_XVal(CutTxt[Str]));
                            if (RetDouble[0] > BarLen + 200)
                                MxMrk = Str - 1;
                        }
                    }
                    ChkFlg = Convert.ToInt32(PSt[0]);
                }
                // The later of the two positions is used.
                if (MxMrk < NibblePt)
                    MxMrk = NibblePt;

                // Searching back from MxMrk, the first line whose status is not 1 gets *M39
                // appended.
                for (short MMCt = Convert.ToInt16(MxMrk); MMCt >= 0; MMCt += -1)
                {
                    PSt[0] = Convert.ToString(Pedd_ToolStatus(CutTxt[MMCt]));
                    if (!(Convert.ToInt32(PSt[0]) == 1))
                    {
                        CutTxt[MMCt] = CutTxt[MMCt] + "*M39";
                        break;
                    }
                }

                cfPath = Application.StartupPath + "\\cf_in4.tmp";
                Sv = File.CreateText(cfPath);
                Sv.Write(Start + "\r\n");

                // Each cut line is split at '*', and every piece after the first gets its own
                // 00000000 line, so '00000000 X100*M38' becomes '00000000 X100' and '00000000
                // M38'.
                for (short CutSrt = 0, loopTo4 = Convert.ToInt16(Information.UBound(CutTxt, 1)); CutSrt <= loopTo4; CutSrt++)
                {
                    PSt = CutTxt[CutSrt].Split('*');
                    for (short CutSrt1 = 0, loopTo5 = Convert.ToInt16(Information.UBound(PSt, 1)); CutSrt1 <= loopTo5; CutSrt1++)
                    {
                        if (CutSrt1 > 0)
                            PSt[CutSrt1] = "00000000 " + PSt[CutSrt1];
                        Sv.Write(PSt[CutSrt1] + "\r\n");
                    }
                }
                Sv.Write(End);
                Sv.Close();
                Sv = null;
                // AddLineNumber reads cf_in4.tmp and writes the numbered result to cf_out.tmp.
                AddLineNumber(cfPath);
            }
            catch (Exception ex)
            {
                string CurDT;
                MessageBox.Show(ex.Message);
                CurDT = Convert.ToString(DateTime.Now);
                CurDT = CurDT.Replace(@"/", "-");
                CurDT = CurDT.Replace(":", "_");
                File.Copy(Application.StartupPath + "\\cf_in.tmp", Application.StartupPath + "\\cf_in" + CurDT + ".tmp");
            }
        }

        public object Pedd_XVal(string NCCode)
        {
            var RetStrips = new string[4];
            RetStrips[0] = Convert.ToString(NCCode.IndexOf("X") + 1);
            RetStrips[1] = Convert.ToString(NCCode.IndexOf("*"));
            if (NCCode.Contains("H"))
                RetStrips[1] = Convert.ToString(NCCode.IndexOf("H"));
            RetStrips[2] = Convert.ToString(Convert.ToDouble(NCCode.Substring(Convert.ToInt32(RetStrips[0]), Convert.ToInt32(Convert.ToDouble(RetStrips[1]) - Convert.ToDouble(RetStrips[0])))));
            return RetStrips[2];
        }

        /// <summary>
        /// Classifies a cut line by the number after M in its second '*' field, so 'X100*M38*G60'
        /// gives 38 and status 2. A line without '*' throws on RkSt[1].
        /// </summary>
        public object Pedd_ToolStatus(string NCCode)
        {
            double mCode;
            string[] RkSt;
            short ToolSts = 0;
            RkSt = NCCode.Split('*');
            mCode = Convert.ToDouble(RkSt[1].Trim('M'));
            if (mCode >= 51 & mCode <= 67)
                ToolSts = 1;
            else if (mCode == 38)
                ToolSts = 2;
            else if (mCode == 25)
                ToolSts = 3;
            else if (mCode >= 20 & mCode <= 24)
                ToolSts = 4;
            return ToolSts;
        }

        /// <summary>
        /// Prepares the marking lines of a bar program. It can replace encoded marking texts with
        /// decoded ones and station numbers. It then collects mark lines and other lines, numbers
        /// each mark by the shear interval its X falls into, and exchange-sorts the marks by X.
        /// Last, it writes cf_out.tmp with the marks placed before the last non-mark line.
        /// </summary>
        private void cf_Ficep()
        {
            double TmpLin;
            string FTxt;
            bool Flg = false;
            string[] IN_SV7;
            string[] TmpLn = default(string[]);
            MarkLocation[] ML_Data = default(MarkLocation[]);
            var CurVal = default(MarkLocation[]);
            string In_Line;
            var Sv = default(StreamWriter);
            string[] chk = new string[2];
            CurVal = new MarkLocation[9];
            int[] ToolReplace;
            // Default first station when the input's first line has no <MarkingStation> entry.
            chk[1] = Convert.ToString(518);
            ToolReplace = new int[11];
            ToolReplace[0] = 0;
            try
            {
                InitializeCF_Settings();
                FTxt = rrRead.ReadToEnd();

                // The whole text is kept in FTxt so replacements can be made on it before it is
                // written to Ficep.tmp.
                if (FTxt.Contains("SUMA0 NMK:") == true)
                {
                    rrRead = File.OpenText(cfPath);
                    In_Line = rrRead.ReadLine();
                    // Only the first line is checked; a first line such as <MarkingStation>|528|
                    // would start the stations at 528.
                    if (In_Line.Contains("<MarkingStation>"))
                    {
                        chk = In_Line.Split('|');
                    }
                    // Eight stations step by 10 from the start, and once 578 is reached the step
                    // restarts from -10. From 518 this gives 518, 528, 538, 548, 558, 568, 578 and
                    // then 508.
                    for (short mSt = 0; mSt <= 7; mSt++)
                    {
                        CurVal[mSt].StationNo = (short)(Convert.ToInt16(chk[1]) + ToolReplace[0]);
                        ToolReplace[0] += 10;
                        if (CurVal[mSt].StationNo == 578)
                            ToolReplace[0] = -10;
                    }
                    do
                    {
                        if (In_Line.Contains("SUP1 CP:") && In_Line.Contains("LBR"))
                        {
                            int[] Jr;
                            Jr = new int[3];
                            Jr[0] = In_Line.IndexOf("LBR") + 3;
                            Jr[1] = In_Line.IndexOf(" ", Jr[0]);
                            // Bar length is the text after LBR up to the next space, so 'SUP1 CP:
                            // LBR6000 ...' gives 6000.
                            BarLength = Convert.ToDouble(In_Line.Substring(Jr[0], Jr[1] - Jr[0]));
                        }
                        if (In_Line.Contains("SUMA0 NMK:|"))
                        {
                            IN_SV7 = In_Line.Split('|');
                            // IN_SV7[1] is the encoded text; InkJetToChar decodes it into
                            // IN_SV7[0].
                            IN_SV7[0] = Convert.ToString(InkJetToChar(IN_SV7[1]));
                            for (short cvl = 0; cvl <= 7; cvl++)
                            {
                                // Each such line takes the next of the eight station slots; a
                                // ninth finds no slot and is left unchanged.
                                if (!(CurVal[cvl].TextData != null))
                                {
                                    CurVal[cvl].TextData = IN_SV7[0];
                                    ToolReplace[0] = CurVal[cvl].StationNo;
                                    // In the whole text, 'SUMA0 NMK:|code|' becomes 'SUMA<slot>
                                    // NMK:<text>', and remaining occurrences of the code become
                                    // the slot's station number.
                                    FTxt = FTxt.Replace("SUMA0 NMK:|" + IN_SV7[1] + "|", "SUMA" + Convert.ToString(cvl + 1) + " NMK:" + IN_SV7[0]);
                                    FTxt = FTxt.Replace(IN_SV7[1], Convert.ToString(ToolReplace[0]));
                                    break;
                                }
                            }
                        }
                        In_Line = rrRead.ReadLine();
                    } while (!(In_Line == null));
                    Sv = File.CreateText(Application.StartupPath + "\\Ficep.tmp");
                    Sv.Write(FTxt);
                    Sv.Close();
                    Sv.Dispose();
                    Flg = true;
                }

                // Stage two reads the rewritten Ficep.tmp when stage one ran, otherwise the
                // working copy.
                if (Flg == true)
                    rrRead = File.OpenText(Application.StartupPath + "\\Ficep.tmp");
                else
                {
                    rrRead = File.OpenText(cfPath);
                }
                In_Line = rrRead.ReadLine();
                // Two reads: processing starts at the second line, so the first line is not copied
                // to the output.
                In_Line = rrRead.ReadLine();
                int TmCt;
                int RdCt;
                TmCt = 0;
                RdCt = 0;
                do
                {
                    if (In_Line.Contains("MK0 X"))
                    {
                        ML_Data = (MarkLocation[])Microsoft.VisualBasic.CompilerServices.Utils.CopyArray(ML_Data, new MarkLocation[RdCt + 1]);
                        ML_Data[RdCt].TextData = In_Line;
                        // GetXValue also records a shear position for each T801 line, so marks are
                        // parsed in file order before the bar length is appended.
                        ML_Data[RdCt].XVal = Convert.ToDouble(GetXValue(In_Line));
                        RdCt = RdCt + 1;
                        In_Line = rrRead.ReadLine();
                    }
                    else
                    {
                        // Only when stage one did not already set the bar length.
                        if (BarLength == 0)
                        {
                            // Reliable Scanning work around through SHEARINFO, if SUP1 commands are ignored or removed
                            if (In_Line.Contains("SUP1 CP:") && In_Line.Contains("LBR"))
                            {
                                int[] Jr;
                                Jr = new int[3];
                                Jr[0] = In_Line.IndexOf("LBR") + 3;
                                Jr[1] = In_Line.IndexOf(" ", Jr[0]);
                                BarLength = Convert.ToDouble(In_Line.Substring(Jr[0], Jr[1] - Jr[0]));
                            }
                        }
                        // Non-mark lines are kept once each, in first-seen order, and an exact
                        // repeat of an earlier line is dropped. The array grows before the check,
                        // and the spare slot is reused or trimmed away after the loop.
                        Flg = true;
                        TmpLn = (string[])Microsoft.VisualBasic.CompilerServices.Utils.CopyArray(TmpLn, new string[TmCt + 1]);
                        for (short IN_STR = 0, loopTo = (short)Information.UBound(TmpLn, 1); IN_STR <= loopTo; IN_STR++)
                        {
                            if ((TmpLn[IN_STR] ?? "") == In_Line)
                            {
                                Flg = false;
                                break;
                            }
                        }
                        if (Flg)
                        {
                            TmpLn[TmCt] = In_Line;
                            TmCt += 1;
                        }
                        In_Line = rrRead.ReadLine();
                    }
                } while (!(In_Line == null));
                TmpLn = (string[])Microsoft.VisualBasic.CompilerServices.Utils.CopyArray(TmpLn, new string[TmCt]);
                // The bar length becomes the last shear position, closing the final interval.
                ShearCount = (short)(ShearCount + 1);
                FicepShearLoc = (double[])Microsoft.VisualBasic.CompilerServices.Utils.CopyArray(FicepShearLoc, new double[ShearCount + 1]);
                FicepShearLoc[ShearCount] = BarLength;

                if (!(ML_Data == null)) // if only there are lines which has the mark values
                {
                    for (short i = 0; i <= (short)(Information.UBound(ML_Data, 1)); i++)
                    {
                        short S;
                        TmpLin = ML_Data[i].XVal;
                        // The tool number follows ' T', and T801 lines use 0; some tool numbers
                        // move the position by a fixed amount before the interval search.
                        if (!ML_Data[i].TextData.Contains("T801"))
                            S = (short)Convert.ToInt16(ML_Data[i].TextData.Substring(ML_Data[i].TextData.IndexOf(" T") + 2));
                        else
                            S = 0;
                        switch (S)
                        {
                            case 129: // T130
                                {
                                    TmpLin = ML_Data[i].XVal - 899.5;
                                    break;
                                }
                            case 119: // T120
                                {
                                    TmpLin = ML_Data[i].XVal - 779.6;
                                    break;
                                }
                            case 229: // T230
                                {
                                    TmpLin = ML_Data[i].XVal - 539.77;
                                    break;
                                }
                            case 219: // T220
                                {
                                    TmpLin = ML_Data[i].XVal - 419.86;
                                    break;
                                }

                            case 508:
                            case 518:
                            case 528:
                            case 538:
                            case 548:
                            case 558:
                            case 568:
                            case 578:
                            case 588:
                                {
                                    TmpLin = ML_Data[i].XVal - 600;
                                    break;
                                }
                        }
                        // The first interval with previous < X < current, or X equal to the
                        // current bound, gives number Spt1 - 1, raised to at least 1. With shears
                        // at 0, 2000, 4000 and 6000, X 500 and X 2500 both give 1, and X 5000
                        // gives 2.
                        for (short Spt1 = 1; Spt1 <= (short)(Information.UBound(FicepShearLoc, 1)); Spt1++)
                        {
                            if ((TmpLin < FicepShearLoc[Spt1] & TmpLin > FicepShearLoc[Spt1 - 1]) || TmpLin == FicepShearLoc[Spt1])
                            {
                                int Spt2;
                                Spt2 = Convert.ToInt32(Spt1 - 1);
                                if (Spt2 < 0 || Spt2 == 0)
                                    Spt2 = 1;
                                string StrRep;
                                // Padded to three digits for numbers up to 99, so 3 becomes '003'
                                // and 12 becomes '012'.
                                StrRep = "00" + Convert.ToString(Spt2);
                                if (Spt2 > 9)
                                    StrRep = "0" + Convert.ToString(Spt2);
                                // Inserts after column 9 and keeps the space at index 8 as
                                // separator, so '00000000 MK0 X500 T5' becomes '00000000 NP0001
                                // MK0 X500 T5'.
                                ML_Data[i].TextData = ML_Data[i].TextData.Substring(0, 9) + "NP0" + StrRep + ML_Data[i].TextData.Substring(8, ML_Data[i].TextData.Length - 8);
                                if (ML_Data[i].TextData.Contains("|"))
                                    ML_Data[i].TextData = ML_Data[i].TextData.Replace("|", "|00000000 NP0" + StrRep + " "); // For Punch_In, Punch_Out
                                break;
                            }
                        }
                    }
                    string St;
                    double tmpFlt;
                    // Exchange pass over XVal: an entry swaps with one scanned in the inner loop
                    // whenever its X is larger; the inner index stops one short of the last entry.
                    for (short i = 0; i <= (short)(Information.UBound(ML_Data, 1)); i++) // For Sorting
                    {
                        for (short Srt = 0; Srt <= (short)(Information.UBound(ML_Data, 1) - 1); Srt++)
                        {
                            if (ML_Data[i].XVal > ML_Data[Srt].XVal)
                            {
                                St = ML_Data[i].TextData;
                                tmpFlt = ML_Data[i].XVal;
                                ML_Data[i].TextData = ML_Data[Srt].TextData;
                                ML_Data[i].XVal = ML_Data[Srt].XVal;
                                ML_Data[Srt].TextData = St;
                                ML_Data[Srt].XVal = tmpFlt;
                            }
                        }
                    }
                }

                Sv = File.CreateText(Application.StartupPath + "\\cf_out.tmp");

                // All kept lines but the last come first, then the marks, then the last kept line,
                // so the marks end up before the program's final line.
                for (int i = 0; i <= Information.UBound(TmpLn, 1) - 1; i++) // Adding the text data below
                    Sv.WriteLine(TmpLn[i]);

                for (short i = 0; i <= (short)(Information.UBound(ML_Data, 1)); i++)
                {
                    if (ML_Data[i].TextData.Contains("|00000000"))
                    {
                        // A mark holding '|' is written as separate lines, one per piece.
                        IN_SV7 = ML_Data[i].TextData.Split('|');
                        for (short Masks = 0; Masks <= (short)(Information.UBound(IN_SV7, 1)); Masks++)
                            Sv.WriteLine(IN_SV7[Masks]);

                    }
                    else
                    {
                        Sv.WriteLine(ML_Data[i].TextData);
                    }
                }

                if (TmpLn[Information.UBound(TmpLn, 1)].Contains("|00000000")) // For Punch_In, Punch_Out
                {
                    IN_SV7 = TmpLn[Information.UBound(TmpLn, 1)].Split('|');
                    for (short Masks = 0; Masks <= (short)(Information.UBound(IN_SV7, 1)); Masks++)
                        Sv.WriteLine(IN_SV7[Masks]);

                }
                else
                {
                    Sv.WriteLine(TmpLn[Information.UBound(TmpLn, 1)]);
                }

                Sv.Close();
                Sv.Dispose();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Returns the number after 'MK0 X' up to the next space, for example 1500 for '... MK0
        /// X1500 T801', so the line needs a space after the number. For T801 lines it also appends
        /// that X to the shear-position array and keeps index 0 at 0.
        /// </summary>
        public object GetXValue(string St)
        {
            int[] dt = new int[3];
            dt[0] = St.IndexOf("MK0 X") + 5;
            dt[1] = St.IndexOf(" ", dt[0]);
            double CurLocX_F = Convert.ToDouble(St.Substring(dt[0], dt[1] - dt[0]));
            if (St.Contains("T801"))
            {
                ShearCount = (short)(ShearCount + 1);
                FicepShearLoc = (double[])Microsoft.VisualBasic.CompilerServices.Utils.CopyArray(FicepShearLoc, new double[ShearCount + 1]);
                FicepShearLoc[ShearCount] = CurLocX_F;
                FicepShearLoc[0] = 0;
            }


            return CurLocX_F;
        }

        /// <summary>
        /// Splits on I, J and K and turns each number after the first separator into the character
        /// with that code, so 'I72I105' gives 'Hi'. The text before the first separator is skipped,
        /// and a non-numeric piece throws.
        /// </summary>
        public object InkJetToChar(string St)
        {
            string[] ChrHex;
            char[] Pfx;
            string RetText;
            short askChar;
            Pfx = new char[3];
            Pfx[0] = Convert.ToChar("I");
            Pfx[1] = Convert.ToChar("J");
            Pfx[2] = Convert.ToChar("K");
            RetText = "";
            ChrHex = St.Split(Pfx);
            for (askChar = 1; askChar <= (short)(Information.UBound(ChrHex, 1)); askChar++)
                RetText = RetText + Convert.ToString((Convert.ToChar(((Convert.ToInt16(ChrHex[askChar]))))));
            return RetText;
        }

        /// <summary>
        /// Starts an external program named in autoset.ini, hidden, without waiting for it; the
        /// first line containing aqhelpargument supplies the program and its arguments.
        /// </summary>
        private void callaqhelp()
        {
            string aqArgs = Application.StartupPath;
            Process SubRunPrc;
            ProcessStartInfo SubRinPrcInfo;
            StreamReader eof = File.OpenText(aqArgs + "\\autoset.ini");
            string[] aqSp = default(string[]);
            string txtread = eof.ReadLine();
            do
            {
                // The line is lowercased before splitting, so the program path and arguments are
                // passed in lowercase.
                txtread = txtread.ToLower();
                if ((txtread.Contains("aqhelpargument")))
                {
                    aqSp = txtread.Split('=');
                    // The value after '=' is split on '*': part 0 is the program and part 1 the
                    // argument text, as in aqhelpargument=tool.exe*input.ini.
                    aqSp = aqSp[1].Split('*');
                    /// External application path
                    /// Input parameters delimited by *
                    break;
                }
                txtread = eof.ReadLine();
            } while (!(txtread == null));

            if (aqSp != null)
            {
                SubRinPrcInfo = new ProcessStartInfo();
                SubRinPrcInfo.FileName = aqSp[0];
                SubRinPrcInfo.Arguments = aqSp[1];
                SubRinPrcInfo.WindowStyle = ProcessWindowStyle.Hidden;

                // Form1_Load closes the form right after this returns; the started process runs on
                // its own.
                SubRunPrc = Process.Start(SubRinPrcInfo);
            }
            else
                MessageBox.Show("Autoset.ini should define the calling argument under options, please add the switch in the autoset.ini" + "\r\n" + "Eg:\r\nSolnetixArgument=C:\\MetaCAM\\Sample\\SampleNester.exe*C:\\MetaCAM\\Solnetix_Nest_Input.ini", "Solnetix Info", buttons: MessageBoxButtons.OK, icon: MessageBoxIcon.Information);
        }

        /// <summary>
        /// Fills pick-up placeholders in the NC text. For each suction-cup comment line, it
        /// computes a hex cup mask and pick-up X and Y from the matching final-hit position, and it
        /// can insert an approach text. The result goes to cfPathOutput; input without the
        /// suction-cup marker is written back unchanged.
        /// </summary>
        private void cfpullmaxPartPicker()
        {
            string St = default(string);
            List<double> XCols;
            List<double> YCols;
            string Hex = null;
            string[] AxArr = default(string[]);
            string[] YAr, RkSt;
            string[] PkSt = new string[6];


            XCols = new List<double>();
            YCols = new List<double>();

            try
            {
                InitializeCF_Settings();

                St = rrRead.ReadToEnd();
                rrRead = null;
                // picking part with X, Y, SUC values fetch from the comments
                if ((St.Contains("($Hex$)|SuctionCupsValInHex")))
                {
                    rrRead = File.OpenText(cfPath);
                    Hex = rrRead.ReadLine();
                    // fetching approach&park X,Y values.
                    if ((Hex.Contains("(CF_APPEND_G28)")))
                    {
                        // Only the first line is tested for (CF_APPEND_G28); its '|' fields give
                        // the text to insert (field 1) and the X threshold (field 2).
                        AxArr = Hex.Split('|');
                    }
                    while (true)
                    {
                        Hex = rrRead.ReadLine();
                        // Collects final-hit X and Y in file order from fields 1 and 2; lines with
                        // non-numeric values are skipped.
                        if ((Hex.Contains("($FinalHitXY$)")))
                        {
                            YAr = Hex.Split('|');
                            if (Information.IsNumeric(YAr[1]) & Information.IsNumeric(YAr[2]))
                            {
                                XCols.Add(Convert.ToDouble(YAr[1]));
                                YCols.Add(Convert.ToDouble(YAr[2]));
                            }
                        }
                        if ((rrRead.EndOfStream))
                        {
                            break;
                        }
                    }
                    rrRead = null;
                    // Adjust X, Y final hit values.
                    rrRead = File.OpenText(cfPath);
                    int pickIndex = 0;
                    string hexValue;
                    while (true)
                    {
                        Hex = rrRead.ReadLine();
                        // Cup fields 5 to 9 that are not '0' are joined with '|', so fields 0, 3,
                        // 0, 0, 5 give '3|5' for CalculateHexValue.
                        if ((Hex.Contains("($Hex$)|SuctionCupsValInHex")))
                        {
                            RkSt = Hex.Split('|');
                            PkSt[0] = "";
                            for (int i = 5; i <= 9; i++)
                            {
                                if ((PkSt[0] != "" && RkSt[i] != "0"))
                                    PkSt[0] = PkSt[0] + "|";
                                if ((RkSt[i] != "0"))
                                    PkSt[0] = PkSt[0] + RkSt[i];
                            }
                            if ((PkSt[0] != ""))
                            {
                                hexValue = Convert.ToString(CalculateHexValue(PkSt[0]));
                                PkSt[1] = RkSt[1] + RkSt[2];
                                PkSt[2] = "PickUpPosX" + RkSt[2];
                                PkSt[3] = "PickUpPosY" + RkSt[2];
                                if (AxArr != null)
                                {
                                    // When field 3 exceeds the threshold, $$M80-<id>$$ becomes the
                                    // insert text; otherwise it is removed.
                                    if (Convert.ToDouble(RkSt[3]) > Convert.ToDouble(AxArr[2]))
                                    {
                                        St = St.Replace("$$M80-" + RkSt[2] + "$$", AxArr[1]);
                                    }
                                    else
                                    {
                                        St = St.Replace("$$M80-" + RkSt[2] + "$$", "");
                                    }
                                }
                                // The pick-up position comes from the matching final hit: X 500
                                // with field 3 = 120 gives 380, and Y 200 with field 4 = 30 gives
                                // 230. The n-th line with cups is paired with the n-th final hit.
                                RkSt[3] = Convert.ToString(XCols[pickIndex] - Convert.ToDouble(RkSt[3]));
                                RkSt[4] = Convert.ToString(YCols[pickIndex] + Convert.ToDouble(RkSt[4]));
                                pickIndex = pickIndex + 1;
                                // Placeholders are keyed by field 1 plus field 2, or by the
                                // PickUpPosX or PickUpPosY prefix plus field 2, followed by '-$-'.
                                St = St.Replace(RkSt[1] + RkSt[2] + "-$-", hexValue);
                                St = St.Replace("PickUpPosX" + RkSt[2] + "-$-", RkSt[3]);
                                St = St.Replace("PickUpPosY" + RkSt[2] + "-$-", RkSt[4]);
                            }
                        }
                        if ((rrRead.EndOfStream))
                        {
                            break;
                        }
                    }
                }
                File.WriteAllText(cfPathOutput, St);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Exception: " + ex.Message);
            }
        }



        /// <summary>
        /// Turns '|'-separated cup numbers into a bit mask. For each group,
        /// DetermineCombination.sum_up fills the static Result list from the values 1 to 4000. Each
        /// value's position in Hex_pattern (five characters per entry, so index / 5) plus 12 per
        /// group is a bit number. Flag 0 returns the total as uppercase hex; Flag 1 returns the bit
        /// numbers plus 401, joined with '|'.
        /// </summary>
        public object CalculateHexValue(string FindCombination, int Flag=0)
        {
            string tmpStr = null;

            string HexCalc = FindCombination;
            ulong total = 0;
            System.Console.WriteLine("Start");
            int hx;
            int sHex;
            var Hex = new System.Collections.Generic.List<int>(new int[] { 1, 2, 4, 10, 20, 40, 100, 200, 400, 1000, 2000, 4000 });
            string Hex_pattern = "   1,   2,   4,  10,  20,  40, 100, 200, 400,1000,2000,4000,"; // charecter intervals from each numbers - 5 chars
            string[] HxCalcArr;
            HxCalcArr = HexCalc.Split('|');
            DetermineCombination M;
            byte mpp;
            // mpp is a byte, and the callers pass at most five groups, so bit numbers stay below
            // 60 and fit the 64-bit total.
            for (mpp = 0; mpp <= HxCalcArr.GetUpperBound(0); mpp++)
            {
                M = new DetermineCombination();
                M.sum_up(ref Hex, Convert.ToInt16(HxCalcArr[mpp]));
                sHex = 12 * mpp; // SR address increment
                foreach (var hs in DetermineCombination.Result)
                {
                    hx = hs;
                    // Value 10 is found at index 17, and 17 / 5 = 3; in group 1 that is bit 15,
                    // adding 0x8000, or 416 with Flag 1.
                    int HexSr = Hex_pattern.IndexOf(Convert.ToString(hx) + ",");
                    HexSr = (int)Math.Round(Math.Truncate(HexSr / (double)5) + sHex);
                    total = total + (1UL << HexSr);
                    if (Flag == 1)
                    {
                        if (!(tmpStr == null))
                            tmpStr = tmpStr + "|";
                        tmpStr = tmpStr + Convert.ToString(HexSr + 401);
                    }
                }
                // Result and ValueFound are static, so they are reset after each group; otherwise
                // values from the previous group would be counted again.
                DetermineCombination.Result.Clear();
                DetermineCombination.ValueFound = false; // Clear the static values for the next entry
            }
            if (Flag == 1)
                return tmpStr;
            return total.ToString("X");
        }



        /// <summary>
        /// Replaces each suction-cup placeholder with a list of M codes instead of a hex mask, and
        /// writes the whole text to cfPathOutput.
        /// </summary>
        private void cfULX510()
        {
            int i = 0;
            string St;
            string txt;
            string[] RetStrip;
            string[] mulCalc = new string[6];
            int j;
            int lastCodeIdx;
            string[] mCodes;
            short codeIdx;
            int prevCode;
            try
            {
                InitializeCF_Settings();

                St = rrRead.ReadToEnd();
                rrRead = null;
                // picking part with X, Y, SUC values fetch from the comments
                if ((St.Contains("($Hex$)|SuctionCupsValInHex")))
                {
                    rrRead = File.OpenText(cfPath);
                    while (true)
                    {
                        txt = rrRead.ReadLine();
                        if ((txt.Contains("($Hex$)|SuctionCupsValInHex")))
                        {
                            RetStrip = txt.Split('|');
                            mulCalc[0] = "";
                            for (j = 5; j <= 9; j++)
                            {
                                if ((mulCalc[0] != "" && RetStrip[j] != "0"))
                                    mulCalc[0] = mulCalc[0] + "|";
                                if ((RetStrip[j] != "0"))
                                    mulCalc[0] = mulCalc[0] + RetStrip[j];
                            }
                            if ((mulCalc[0] != ""))
                            {
                                // Flag 1 returns bit numbers plus 401, such as '401|402|403|405'.
                                txt = Convert.ToString(CalculateHexValue(mulCalc[0],1));
                                mCodes = txt.Split('|');
                                lastCodeIdx = mCodes.GetUpperBound(0);
                                mulCalc[1] = "M" + mCodes[0];
                                prevCode = Convert.ToInt32(mCodes[0]);
                                // Each run of consecutive codes is written as its first and last
                                // code on separate 00000000 lines: 401|402|403 gives M401 and
                                // M403, and 401|402|403|405 gives M401, M403, M405, M405. A
                                // one-code run after the first is written twice, and a single code
                                // gives just that code.
                                for (codeIdx = 1; codeIdx <= mCodes.GetUpperBound(0); codeIdx++)
                                {
                                    if ((Convert.ToDouble(mCodes[codeIdx]) != (prevCode + 1)) | codeIdx == lastCodeIdx)
                                    {
                                        i = 0;
                                        mulCalc[1] = mulCalc[1] + "\r\n00000000 ";
                                        if ((codeIdx != lastCodeIdx) | ((Convert.ToDouble(mCodes[codeIdx]) != (prevCode + 1)) & codeIdx == lastCodeIdx))
                                        {
                                            mulCalc[1] = mulCalc[1] + "M" + Convert.ToString(prevCode) + "\r\n00000000 ";
                                            i = prevCode;
                                        }
                                        mulCalc[1] = mulCalc[1] + "M" + mCodes[codeIdx];
                                    }
                                    prevCode = Convert.ToInt32(mCodes[codeIdx]);
                                }
                                if ((i != 0))
                                {
                                    {
                                        if ((i != prevCode))
                                            mulCalc[1] = mulCalc[1] + "\r\n00000000 M" + Convert.ToString(prevCode);
                                    }
                                }

                                mulCalc[2] = RetStrip[1] + RetStrip[2];
                                // The placeholder is field 1 plus field 2 followed by '-$-'.
                                St = St.Replace(RetStrip[1] + RetStrip[2] + "-$-", mulCalc[1]);
                            }
                        }
                        if ((rrRead.EndOfStream))
                        {
                            break;
                        }
                    }
                }
                File.WriteAllText(cfPathOutput, St);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Fills the $-PTT-$ placeholder in TC_WHEEL_ON calls with a tool name up to ENDE_PROGRAMM
        /// and writes to cfPathOutput; without the placeholder the text is written unchanged.
        /// </summary>
        private void cfWheelTool()
        {
            string txt;
            bool cFlg = true;
            string[] chkText;
            var WeSpn = new string[6];
            try
            {
                InitializeCF_Settings();

                txt = rrRead.ReadToEnd();
                rrRead = null;
                if (txt.Contains("TC_WHEEL_ON(\"$-PTT-$\""))
                {
                    int ToolOffsetStat;
                    StreamWriter Wr;
                    Wr = File.CreateText(cfPathOutput);
                    rrRead = File.OpenText(cfPath);
                    txt = rrRead.ReadLine();

                    while (true)
                    {
                        // cFlg turns false at ENDE_PROGRAMM, after which lines are copied as they
                        // are.
                        if ((txt.Contains("TC_TOOL_TECH(\"PTT") || txt.Contains("TC_WHEEL_ON(\"$-PTT-$\"")) && cFlg)
                        {
                            if (!txt.Contains("TC_WHEEL_ON(\"$-PTT-$\""))
                            {
                                ToolOffsetStat = 0;
                                int RedPtr;
                                RedPtr = 2;
                                WeSpn[0] = txt;
                                // Reads the three lines after a TC_TOOL_TECH line; RedPtr ends at
                                // the last of them holding the placeholder, or at 2 when none
                                // does.
                                for (short tlOff = 1; tlOff <= 3; tlOff++)
                                {
                                    WeSpn[tlOff] = rrRead.ReadLine();
                                    if (WeSpn[tlOff].Contains("TC_WHEEL_ON(\"$-PTT-$\""))
                                        RedPtr = tlOff;
                                }
                                if (WeSpn[RedPtr].Contains("TC_WHEEL_ON(\"$-PTT-$\""))
                                {
                                    ToolOffsetStat = 1;
                                    // The name is the quoted text inside the parentheses, so
                                    // TC_TOOL_TECH("PTT-5") gives PTT-5. In that case the
                                    // TC_TOOL_TECH line itself is left out, since writing starts
                                    // at index 1.
                                    WeSpn[5] = txt.Substring(txt.IndexOf("(") + 2, txt.IndexOf(")") - txt.IndexOf("(") - 3);
                                    WeSpn[RedPtr] = WeSpn[RedPtr].Replace("$-PTT-$", WeSpn[5]);
                                }
                                for (short tlOff = Convert.ToInt16(ToolOffsetStat); tlOff <= 3; tlOff++)
                                    Wr.WriteLine(WeSpn[tlOff]);
                            }
                            else
                            {
                                // A placeholder not within three lines of a tool-tech line takes
                                // the last name found. Before any name exists, WeSpn[5] is null
                                // and Replace removes the placeholder.
                                txt = txt.Replace("$-PTT-$", WeSpn[5]);
                                Wr.WriteLine(txt);
                            }
                        }
                        else
                        {
                            Wr.WriteLine(txt);
                            if (txt.Contains("DA,'PTT"))
                            {
                                // A DA,'PTT line with more than twelve comma fields and '29' in
                                // field 11 sets the name from field 1 without its quotes, so
                                // 'PTT-3' gives PTT-3.
                                chkText = txt.Split(',');
                                if ((chkText.GetUpperBound(0) > 11))
                                {
                                    if ((chkText[11] == "29"))
                                    {
                                        WeSpn[5] = chkText[1].Trim(new char[] { '\'' });
                                    }
                                }

                            }
                            if ((txt.Contains("ENDE_PROGRAMM")))
                                cFlg = false;
                        }
                        txt = rrRead.ReadLine();
                        if ((txt == null))
                            break;
                    }
                    Wr.Close();
                    Wr.Dispose();
                }
                else
                    File.WriteAllText(cfPathOutput, txt);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        /// <summary>
        /// Loads an XML file into a DataSet and selects the rows of its first table whose Title
        /// contains 'My'; nothing is written.
        /// </summary>
        private void cfTanakaBevel()
        {
            DataSet BevelSet;
            DataTable BevelTable = null;
            BevelSet = new DataSet();
            BevelTable = new DataTable();
            XmlReaderSettings ReadSettings = new XmlReaderSettings();
            // DTD processing is ignored and XmlResolver is null, so the reader does not resolve
            // external entities or DTDs.
            ReadSettings.DtdProcessing = DtdProcessing.Ignore;
            ReadSettings.XmlResolver = null;
            using (XmlReader BevelReader = XmlReader.Create("N:\\test2.xml", ReadSettings))
            {
                // XmlReadMode.Auto infers tables from the data when the file has no schema.
                BevelSet.ReadXml(BevelReader, XmlReadMode.Auto);
            }
            DataRow[] BevelRows = BevelSet.Tables[0].Select("Title LIKE '%My%'");
        }

        /// <summary>
        /// When the input contains [CF_G8.5], passes each run of consecutive ' G8.5X' lines through
        /// the arc-check helper and writes its returned lines in their place. Without the marker,
        /// no cf_out.tmp is written.
        /// </summary>
        private void cfMits_ArcCleanUp()
        {
            List<string> Ln;
            List<string> Ck;
            string St, tlMl, rdt;

            try
            {
                InitializeCF_Settings();

                St = rrRead.ReadToEnd();
                rrRead = null;

                if ((St.Contains("[CF_G8.5]")))
                {
                    rrRead = File.OpenText(cfPath);
                    rdt = rrRead.ReadLine();
                    StreamWriter Sv;
                    Sv = File.CreateText(Application.StartupPath + "\\cf_out.tmp");
                    do
                    {
                        if ((rdt.Contains(" G8.5X")))
                        {
                            Ln = new List<string>();
                            Ck = new List<string>();
                            // Collects the run; rdt ends on the first line after it.
                            do
                            {
                                Ln.Add(rdt);
                                rdt = rrRead.ReadLine();
                            } while (!(!rdt.Contains(" G8.5X")));
                            // The helper's result replaces the run; the line after the run is
                            // written by the WriteLine below.
                            Ck = (List<string>)MitsArc5Axis.MitsCheckArc(Ln);
                            foreach (var ABccCh in Ck)
                            {
                                tlMl = ABccCh;
                                Sv.WriteLine(tlMl);
                            }
                        }
                        Sv.WriteLine(rdt);
                        rdt = rrRead.ReadLine();
                    } while (!(rdt == null));
                    Sv.Close();
                    Sv = null;
                    rrRead = null;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unknown Exception : " + ex.Message);
            }
        }



        /// <summary>
        /// Drives a running application through COM late binding. Interaction.GetObject attaches to
        /// the object registered under the ProgID, and each member is resolved by name at run time,
        /// so a missing member throws MissingMemberException. It fetches the active part and
        /// layout, then calls the layout's slicing, sequencing and code-generation methods in that
        /// order.
        /// </summary>
        public void TestME()
        {
            object udVis;
            int i;
            object ActPrt;
            string txt = "";
            udVis = RuntimeHelpers.GetObjectValue(Interaction.GetObject(null, "MetaCAM5.Application"));
            ActPrt = RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(udVis, null, "GetActivePart", new object[0], null, null, null));

            object udLay1;
            i = Convert.ToInt32(NewLateBinding.LateGet((ActPrt), null, "GetNumericProp", new object[] { 2 }, null, null, null));
            udLay1 = RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(udVis, null, "GetActiveLayout", new object[0], null, null, null));
            NewLateBinding.LateCall(udLay1, null, "SliceTheSheet", new object[] { 400, 400, 5, 5, 1, 1, 0 }, null, null, null, true);
            NewLateBinding.LateCall(udLay1, null, "DoSequencing", new object[] { 0 }, null, null, null, true);
            NewLateBinding.LateCall(udLay1, null, "GenerateCodeAndDisplay", new object[] { 0 }, null, null, null, true);
            int l = Convert.ToInt32(NewLateBinding.LateGet(udLay1, null, "GetNumericProp", new object[] { 25 }, null, null, null)); //  'Total Mod

        }

        #endregion
    }

}
