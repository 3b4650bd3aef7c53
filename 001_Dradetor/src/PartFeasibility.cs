/*
 * Pairs a Part with the outputs produced for it, keyed by strings such as a machine ID or "fx",
 * and exposes values the part keeps as temporary data; disposing deletes the part's output folder.
 */
using System;
using System.Collections.Generic;

namespace Dradetor
{
    public class PartFeasibility : IDisposable
    {
        public readonly Part Part;
        public readonly Dictionary<string, string> Outputs = new();
        internal PartFeasibility(Part part)
        {
            Part = part;
        }

        public string FXFile { get { return GetOutput("fx"); } }
        /// <summary>
        /// False when no Part is set.
        /// </summary>
        public bool Feasible { get { return Part?.Feasible ?? false; } }

        public string OutDir { get { Part.GetTmp("OutDir", out string outDir); return outDir; } }

        public byte[] Thumbnail { get { Part.GetTmp("_.png", out byte[] tn); return tn; } }
        /// <summary>
        /// Looks the output up by the tooling's MachineID as text; null when absent.
        /// </summary>
        public string GetOutput(Tooling tooling)
        {
            return GetOutput(tooling.MachineID.ToString());
        }
        public string GetOutput(string url)
        {
            Outputs.TryGetValue(url, out var res);
            return res;
        }

        public void Dispose()
        {
            StringExtensions.DeletePath(OutDir);
        }
    }
}
