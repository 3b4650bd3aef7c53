/*
 * Saves and restores a fold op's ZBW mounts, ENW tool settings and ZBW configuration values as one
 * "Data" object inside a zip file. Save flattens the configuration's own public properties into a
 * dictionary keyed by SH. Load reads the same object back and writes it onto the op's tech,
 * merging mounts by kind instead of replacing the whole set.
 */
using Flux.Internal;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Flux
{
    internal class FoldSetupData
    {
        public static void Save(string file, FoldOp op)
        {
            // GetProperties returns inherited properties as well, so we would double-up on the colors.
            using var zs = new FileStream(file, FileMode.Create);
            using var za = new System.IO.Compression.ZipArchive(zs, System.IO.Compression.ZipArchiveMode.Create, false);

            var tech = op.Tech;
            var cfgs = tech.Settings.ZBWConfig;
            var dict = new Dictionary<SH, object>();
            cfgs.GetType().GetProperties(System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .ForEach(pi =>
                {
                    // Only properties whose names match an SH member are kept; the others are
                    // dropped without notice.
                    if (Enum.TryParse(pi.Name, out SH sh))
                        dict.Add(sh, pi.GetValue(cfgs));
                });
            var data = new FoldSetupData
            {
                ZBWMounts = tech.ZBWMounts,
                ENWToolName = tech.ENWToolName,
                ENWComposition = tech.ENWComposition,
                ENWLength = tech.ENWLength,
                ENWOffset = tech.ENWOffset,
                ENWSingleSpan = tech.ENWSingleSpan,
                ENWLeftGap = tech.ENWLeftGap,
                ENWRightGap = tech.ENWRightGap,
                ZBWConfigSH = dict,
            };
            za.AddObject("Data", data);
        }

        public static void Load(string file, FoldOp op)
        {
            using var file_stream = File.OpenRead(file);
            using var archive = new System.IO.Compression.ZipArchive(file_stream, System.IO.Compression.ZipArchiveMode.Read, false);

            var data = (FoldSetupData)archive.GetObject("Data");
            var tech = op.Tech;

            var zbws = tech.ZBWMounts.ToList();
            // Each loaded mount replaces any existing mount of the same Kind, and existing kinds
            // that are absent from the file stay.
            foreach (var zmnt in data.ZBWMounts)
            {
                zbws.RemoveIf(a => a.Kind == zmnt.Kind); // transfer over from the existing to reduce amount of innate knowledge.
                zbws.Add(zmnt);
            }
            // Every mount, whether loaded or kept, is pointed at this tech.
            zbws.ForEach(a => a.Tech = tech);
            tech.ZBWMounts = zbws.ToArray();
            tech.ENWToolName = data.ENWToolName;
            tech.ENWComposition = data.ENWComposition;
            tech.SetENWSize(data.ENWLength, data.ENWOffset);

            if (data.ENWSingleSpan)
            {
                // A single span repeats the sizing and sets the offset to 0 when the machine's ENW
                // is unpinned.
                tech.SetENWSize(data.ENWLength, tech.FMachine.ENWUnpinned ? 0 : data.ENWOffset);
            }
            else
            {
                // The totals are magnitudes split by sign: pos sums the negative entries and neg
                // sums the positive ones, so {-100, -50, 200} gives pos 150 and neg 200.
                var pos = data.ENWComposition.Where(a => a < 0).Sum(Math.Abs);
                var neg = data.ENWComposition.Where(a => a > 0).Sum(Math.Abs);
                tech.SetENWSizes(pos, neg, data.ENWLeftGap, data.ENWRightGap);
            }

            // ZBWS CONFIG
            tech.Settings.ZBWConfig.Site.SHDict = data.ZBWConfigSH;
        }

        //FIELDS
        public ZBWMount[] ZBWMounts;
        public string ENWToolName;
        public int[] ENWComposition;
        public double ENWLength;
        public float ENWOffset;
        public bool ENWSingleSpan;
        public float ENWLeftGap, ENWRightGap;
        public Dictionary<SH, object> ZBWConfigSH;
    }
}
