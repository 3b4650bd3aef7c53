/*
 * Base for job converters: the constructor reads the job file once and turns its setup sections
 * into lists of tool mounts, which a subclass's Convert then writes out. Each Setup{i} section
 * gives a mount count, and each mount is read from a section named Mount{i}.{j}. When the job
 * names no setups, a single default setup is built from the header's punch and die names. The
 * shared IniFile cursor moves between sections while reading and is left on Header at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting;
using Local;
#pragma warning disable 0649

namespace Flux.BendCode {
    abstract class ZALSAZOConverter
    {
        protected int BGCount;
        protected double XShift;

        protected int BendCount;

        protected IniFile Ini;

        protected string Outfile;

        public abstract void Convert();

        /// <summary>
        /// One list of mounts per setup, indexed by setup number; a subclass picks tools from
        /// Setups[i] when writing setup i.
        /// </summary>
        protected List<List<MountInfo>> Setups = new List<List<MountInfo>>();

        public ZALSAZOConverter(IniFile infile, string outfile) {
            Ini = infile;
            Outfile = outfile;

            // Read before any SetSection call, so these keys come from the section the IniFile was
            // opened on, which the entry point sets to Header.
            BendCount = Ini.GetN("Bends");

            // Get Setup information
             XShift = Ini.GetF("NCXCenter");
            int nSetups = Ini.GetN("Setups");
            BGCount = Ini.GetN("BGCount");
            for (int i = 0; i < nSetups; ++i) {
                var mounts = new List<MountInfo>();
                Setups.Add(mounts);

                // SetSection returns the same IniFile, so the chain reads Mounts from Setup{i}; a
                // missing section or key gives 0 mounts.
                int nMount = Ini.SetSection("Setup" + i).GetN("Mounts");
                for (int j = 0; j < nMount; j++) {
                    mounts.Add(new MountInfo(j, Ini.SetSection(string.Format("Mount{0}.{1}", i, j))));
                }
            }

            // Default setup: both tools get the length of the longest bend, e.g. bends of 500 and
            // 800 give a punch and a die of length 800, each centered at position 0.
            if (nSetups == 0) {
                double maxlength = 0;
                for (int i = 0; i < BendCount; ++i) maxlength = Math.Max(maxlength, Ini.SetSection("Bend" + i).GetF("BendLength"));

                var mounts = new List<MountInfo>();
                Setups.Add(mounts);

                // The loop above left the cursor on the last Bend section, so Header is selected
                // again before the tool names are read.
                Ini.SetSection("Header");
                mounts.Add(new MountInfo( 0, Ini.GetS("PunchName"), 0, maxlength, false));
                mounts.Add(new MountInfo(1, Ini.GetS("DieName"), 2, maxlength, false));
            }

            Ini.Section = "Header";
        }

        /// <summary>
        /// One tool placed in a setup; Position is the tool's center along the axis Overlaps tests,
        /// and Length its extent around that center.
        /// </summary>
        protected class MountInfo {
            public int MountNo;
            public string Tool;
            public int Kind;
            public int Station=0;
            public double Position;
            public double Angle;
            public double MaxLoad;
            public double Height;
            public double Length;
            public bool Flipped;
            public double ZPosition;

            public MountInfo(int n, string tool, int kind, double length, bool flipped) {
                MountNo = n;
                Tool = tool;
                Kind = kind;
                Position = 0;
                Length = length;
                Flipped = flipped;
            }

            public MountInfo(int n, IniFile ini) {
                MountNo = n;
                Tool = ini.GetS("Tool");
                Kind = ini.GetN("Kind");
                Length = ini.GetF("Length");
                // MountPt is a comma list whose first element gives Position and third gives
                // ZPosition, so it needs at least three elements; unlike GetF, double.Parse throws
                // on a missing or non-numeric element.
                Position = double.Parse(ini.GetS("MountPt").Split(',')[0]);
                ZPosition = double.Parse(ini.GetS("MountPt").Split(',')[2]);
                Flipped = ini.GetN("Flipped") > 0;
                Angle = ini.GetF("Angle");
                MaxLoad = ini.GetF("MaxLoad");
                Height = ini.GetF("Height");
            }

            /// <summary>
            /// Reports true when overlapping the other mountpoint
            /// </summary>
            /// <param name="other"></param>
            /// <returns></returns>
            public bool Overlaps(MountInfo other) {
                // Each tool spans Position ± Length/2 and only a gap strictly between the spans
                // rules out overlap, so touching ends count: centers 0 and 100, both of length
                // 100, meet at 50 and return true.
                if (Position + Length/2 < other.Position - other.Length/2) return false;
                if (Position - Length/2 > other.Position + other.Length/2) return false; 
                return true;
            }
        }
    }
}
