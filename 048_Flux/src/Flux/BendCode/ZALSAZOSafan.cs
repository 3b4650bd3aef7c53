/*
 * Writes a Safan bend program, one positional text file per setup, from the job data the base
 * class loaded. Machine-specific tool and material numbers and the press's top speed come from
 * safan.ini beside the executable, looked up under sections suffixed with the job's machine ID,
 * which Convert reads first. Every field sits at a fixed line, so each WriteLine, blank ones
 * included, holds a place, and adding or dropping one shifts every later field. Warnings gathered
 * along the way are stored in the job file's Errors section once all setups are written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Local;

namespace Flux.BendCode { 


    class ZALSAZOSafan : ZALSAZOConverter {
        private IniFile mSafanIni; // Ini file containing safan specific data

        private List<string> mErrors = new List<string>();
        /// <summary>
        /// Machine ID from the job; must be set before GetToolID or GetMaterialCode, since both
        /// build their section names from it.
        /// </summary>
        private int midMC;

        public ZALSAZOSafan(Local.IniFile infile, string outfile) : base(infile, outfile) {
            mSafanIni = new IniFile(Lib.GetLocalFile("etc\\safan.ini"));
        }

        /// <summary>
        /// Maps a tool name to the machine's numeric tool ID through the Tools.&lt;machineID&gt;
        /// section; a missing, zero or negative entry falls back to ID 1.
        /// </summary>
        private int GetToolID(string sz) {
            int toolid = mSafanIni["Tools." + midMC].GetN(sz);
            if (toolid <= 0) {
                toolid = 1;
            }
            return toolid;
        }

        /// <summary>
        /// The material name is looked up the same way under Material.&lt;machineID&gt;; only an
        /// explicit -1 becomes 1, while a missing name yields GetN's default of 0.
        /// </summary>
        private int GetMaterialCode(string sz) {
            int mtrlid = mSafanIni["Material." + midMC].GetN(sz);
            if (mtrlid == -1) {
                mtrlid = 1;
            }
            return mtrlid;
        }

        /// <summary>
        /// Pads with trailing spaces to fieldLength so the value fills a fixed-width line; a longer
        /// string is cut to 20 characters.
        /// </summary>
        private void WriteString(StreamWriter sw, string str, int fieldLength) {
            if (str.Length > fieldLength) str = str.Substring(0,20); 
            else for (int i=fieldLength-str.Length; i>0; --i) str = str + " ";
            sw.WriteLine(str);
        }

        public override void Convert() {
            midMC = Ini.SetSection("Accurpress").GetN("MachineID");
            double pressspeed = mSafanIni["Machine." + midMC].GetF("MaxPressSpeed");
            // Zero means the key is absent or unreadable; 100 is used so the per-bend speed
            // percentage below, which divides by this value, stays finite, and a warning is kept.
            if (pressspeed == 0) {
                mErrors.Add("MaxPressSpeed is not set in zalsazo-safan.ini, assuming it to be 100 mm/s.");
                pressspeed = 100;
            }
            // The same NCXCenter value as XShift; every X coordinate and tool center written below
            // is shifted by it.
            double xcenter = Ini.SetSection("Header").GetF("NCXCenter");


            string mtrlname = Ini.GetS("Material");
            double thickness = Ini.GetF("Thickness");
            double tensile = Ini.GetF("TensileStrength");
            if (tensile == 0) tensile = 40;

            MountInfo die = null;
            MountInfo punch = null; 
            // The setups are counted as the base class built them, so a job with no setup sections
            // writes the default setup made from the header punch and die.
            int nSetups = Setups.Count;
            for (var iSetup = 0; iSetup < nSetups; ++iSetup) {
                var filename = Path.ChangeExtension(Outfile, ".dat");

                int nBends = BendCount;

                if (nSetups > 1) {
                    nBends = 0;
                    // With several setups each file gets a 1-based number, such as job1.dat and
                    // job2.dat, in the output file's folder.
                    filename = Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename) + (iSetup + 1) + ".dat");
                    // Only bends whose SetupNo matches this setup are counted, since the per-bend
                    // filler blocks later in the file are sized by nBends.
                    for (int iBend = 0; iBend < BendCount; ++iBend) {
                        Ini.SetSection("Bend"+iBend);
                        if (Ini.GetN("SetupNo") == iSetup) nBends++;
                    }
                }

                var sw = new StreamWriter(filename);

                // The first die and first punch supply the header's tool IDs, angles and load and
                // the die top used for heights, so each setup needs at least one Kind 2 and one
                // Kind 0 mount.
                die = Setups[iSetup].Where(a => a.Kind == 2 /* die */).FirstOrDefault();
                punch = Setups[iSetup].Where(a => a.Kind == 0 /* punch */).FirstOrDefault();

                // ProgramName is read from Header, and the counting loop above may have left the
                // cursor on a Bend section.
                Ini.SetSection("Header");
                sw.WriteLine("smk_versie_10");
                sw.WriteLine(nBends); // Aantal bochten in dit programma
                // Only the file-name part of the program name, without folder or extension, is
                // written.
                WriteString(sw, Path.GetFileNameWithoutExtension(Ini.GetS("ProgramName")), 20);
                sw.WriteLine(GetToolID(punch.Tool));
                sw.WriteLine(GetToolID(die.Tool));
                sw.WriteLine("1000");
                sw.WriteLine("-1000");
                sw.WriteLine("");
                sw.WriteLine("0");
                // Thickness is scaled by 100000 and rounded, e.g. 2.5 becomes 250000.
                sw.WriteLine((thickness*100000).ToString("0"));
                sw.WriteLine(GetMaterialCode(mtrlname));
                sw.WriteLine(tensile.ToString("0"));
                sw.WriteLine("0");
                sw.WriteLine("0");
                sw.WriteLine(punch.Angle.ToString("0"));
                sw.WriteLine(die.Angle.ToString("0"));
                sw.WriteLine(Math.Min(punch.MaxLoad, die.MaxLoad).ToString("0"));
                sw.WriteLine(""); // plooimodel
            

                // One fixed block per bend of this setup, in bend order; most values are scaled by
                // 100 and rounded and a few by 10, e.g. an IntAngle of 90.5 becomes 9050.
                for (int i=0; i<BendCount; ++i) {
                    Ini.SetSection("Bend" + i);
                    if (Ini.GetN("SetupNo") != iSetup) continue;
                    sw.WriteLine((Ini.GetF("OpeningPosition")*100).ToString("0"));
                    sw.WriteLine((Ini.GetF("MutePoint")*100).ToString("0"));
                    sw.WriteLine("");
                    sw.WriteLine((Ini.GetF("IntAngle")*100).ToString("0"));
                    // G0Pos and G1Pos each hold three comma values; GetDs fills absent ones from
                    // the last value given, so both arrays always have three entries.
                    var pos0 = Ini.GetDs("G0Pos", 3);
                    var pos1 = Ini.GetDs("G1Pos", 3);
                    sw.WriteLine(((pos0[1]) * 100).ToString("0"));
                    // Written as the change in the second component from G0 to G1 rather than an
                    // absolute value, e.g. 10 and 12.5 give 250.
                    sw.WriteLine(((pos1[1] - pos0[1]) * 100).ToString("0"));
                    sw.WriteLine((Ini.GetF("G0Pullback")*10).ToString("0"));
                    sw.WriteLine((Ini.GetF("WaitBeforeWithdraw")*10).ToString("0"));
                    // Bend speed as a percentage of the machine's top speed, e.g. 50 with a top
                    // speed of 100 gives 50.
                    sw.WriteLine((Ini.GetF("PressSpeed")/pressspeed*100).ToString("0"));
                    sw.WriteLine((Ini.GetF("DecompressionPoint")*100).ToString("0"));
                    sw.WriteLine((Ini.GetF("PressTime")*10).ToString("0"));
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine((Ini.GetF("BendingForce")).ToString("0")); 
                    // X values are shifted by NCXCenter before scaling, e.g. -200 with a center of
                    // 1500 gives 130000.
                    sw.WriteLine(((pos0[0] + xcenter)*100).ToString("0")); // X0
                    sw.WriteLine(((pos1[0] + xcenter)*100).ToString("0")); // X1

                    // Heights are written relative to the die's top, its mount Z plus its own
                    // Height, e.g. a Z of 120 over a die top of 100 gives 2000.
                    var height = die.Height + die.ZPosition;
                    sw.WriteLine(((pos0[2]-height)*100).ToString("0")); 
                    sw.WriteLine(((pos1[2]-height)*100).ToString("0")); 
                    sw.WriteLine(""); // Unknown/obsolete
                    sw.WriteLine(""); // Unknown/obsolete
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine(Ini.GetF("BendLength").ToString("0")); 
                }

                // Filler lines, one per bend of this setup, keep later fields at their fixed
                // offsets.
                for (int i = 0; i < nBends; ++i) {
                    sw.WriteLine("");
                }

                sw.WriteLine("0"); // Tool rotatie in graden 
                sw.WriteLine("0"); // Dito
                sw.WriteLine("0"); // Tool rotatie bovenste stempel
                sw.WriteLine("0"); // Indien een trekinrichting naderloopbaar
                sw.WriteLine("");

                var punches = Setups[iSetup].Where(x => x.Kind == 0).ToList();
                var dies = Setups[iSetup].Where(x => x.Kind == 2).ToList();

                // Tool table: five slots each for punch centers, die centers, punch lengths and
                // die lengths, then five empty slots; fewer tools leave blank slots, tools past
                // the fifth are not written, and centers are shifted by NCXCenter but not scaled.
                for (int i = 0; i < 5; ++i) {
                    if (i > punches.Count - 1) sw.WriteLine("");
                    else sw.WriteLine((punches[i].Position + xcenter).ToString("0"));
                }
                for (int i = 0; i < 5; ++i) {
                    if (i > dies.Count - 1) sw.WriteLine("");
                    else sw.WriteLine((dies[i].Position + xcenter).ToString("0"));
                }
                for (int i = 0; i < 5; ++i) {
                    if (i > punches.Count - 1) sw.WriteLine("");
                    else sw.WriteLine((punches[i].Length).ToString("0"));
                }
                for (int i = 0; i < 5; ++i) {
                    if (i > dies.Count - 1) sw.WriteLine("");
                    else sw.WriteLine((dies[i].Length).ToString("0"));
                }
                for (int i = 0; i < 5; ++i) {
                    sw.WriteLine("");
                }

                // Per-bend columns, each nBends lines long, so the count must match the bend
                // blocks written above.
                for (int i = 0; i < nBends; ++i) sw.WriteLine(""); // Hoek groter (ja/nee)
                for (int i = 0; i < nBends; ++i) sw.WriteLine(""); // Hoek kleiner (ja/nee)
                for (int i = 0; i < nBends; ++i) sw.WriteLine(""); // Positie groter (ja/nee)
                for (int i = 0; i < nBends; ++i) sw.WriteLine("0"); /// Gereserveerd (alleen bij BG machines)
                /// Handmatige bediepaginaDummyObsoleteSafanObsolete
                sw.WriteLine("0"); 
                sw.WriteLine("0");
                sw.WriteLine("0");
                sw.WriteLine("0");
                for (int i = 0; i < nBends; ++i) sw.WriteLine("0");
                for (int i = 0; i < nBends; ++i) sw.WriteLine("2");
                for (int i = 0; i < nBends; ++i) sw.WriteLine("0");
                for (int i = 0; i < nBends; ++i) sw.WriteLine("0");
                sw.WriteLine("0"); 

                /// Machines met eigen plooimodel
                /// Model welke gebruik gemaakt wordt (hetzelfs als 5.1.7)
                sw.WriteLine("0"); 
                sw.WriteLine("0"); 
                sw.WriteLine("0"); 
                sw.WriteLine("0"); 
                sw.WriteLine("0"); 
                /// press after Machines met Speed Bend Plus
                sw.WriteLine("0");
                sw.WriteLine("0");
                /// max Machines met Speed Bend Plus
                for (int i = 0; i < nBends; ++i) sw.WriteLine("0");
                for (int i = 0; i < nBends; ++i) sw.WriteLine("0");
                for (int i = 0; i < nBends; ++i) sw.WriteLine("0");
                sw.WriteLine("0");
                sw.WriteLine("0");
                sw.WriteLine("0");
                sw.WriteLine("0");
                sw.WriteLine("0");
                sw.WriteLine("0");
                sw.WriteLine("0");
                sw.WriteLine("0");
                sw.WriteLine("0");
                /// min Machines met Speed Bend Plus
                for (int i = 0; i < nBends; ++i) sw.WriteLine("0");
                sw.WriteLine("0");
                sw.WriteLine("0");
                sw.WriteLine("0");
                sw.WriteLine("0");
                sw.WriteLine("0");
                /// press before Machines met Speed Bend Plus
                for (int i = 0; i < nBends; ++i) sw.WriteLine("0");
                sw.WriteLine("0");
                sw.WriteLine("0");
                sw.WriteLine("0");
                sw.WriteLine("");
                sw.WriteLine("");
                sw.WriteLine("0");
                sw.WriteLine("0");

                // Each setup's file is closed before the next is opened.
                sw.Close();
            }
            ReportErrors();
        }

        /// <summary>
        /// Records warnings in the job file's Errors section as Count plus entries keyed 1, 2 and
        /// so on; with DelayedWrite each Set only marks the lines changed and Dispose writes the
        /// file once, after which the job IniFile must not be used.
        /// </summary>
        private void ReportErrors() {
            Ini.DelayedWrite = true;
            Ini.SetSection("Errors").Set("Count", mErrors.Count);
            for (int i=0; i<mErrors.Count; i++) Ini.Set((i+1).ToString(), mErrors[i]);
            Ini.Dispose();
        }
    }
}
