/*
 * Reads a cell configuration file for a bend-cell plan and exposes its axis position, floor
 * height, rail, track, limits and file version through the internal reader. Dispose forwards to
 * that reader, so callers should dispose the wrapper when done.
 */
using System;
using System.Linq;

namespace Flux.API
{
    public class CellCfgReader : System.IDisposable
    {
        internal readonly Flux.CellCfgReader Q;
        public CellCfgReader(string file, Flux.BCellTech tech) => Q = new Flux.CellCfgReader(file, tech);

        protected internal CellCfgReader(Flux.CellCfgReader q) => Q = q;
        internal static CellCfgReader Wrap(Flux.CellCfgReader q) => q == null ? null : new(q);
        public override string ToString() => Q.ToString();
        public override int GetHashCode() => Q.GetHashCode();
        public override bool Equals(object obj) => obj is CellCfgReader a && a.Q.Equals(Q);

        public double AxisAPosZ => Q.AxisAPosZ;
        public double FloorZ => Q.FloorZ;
        public static System.Version IniMaxVersion => Flux.CellCfgReader.IniMaxVersion;
        public System.Version IniVersion => Q.IniVersion;
        /// <summary>
        /// A new array of range copies is built on each read.
        /// </summary>
        public DRange[] Limit => Q.Limit.Select(a => new DRange(a)).ToArray();
        public double RailY => Q.RailY;
        public DRange Track => new(Q.Track);
        public void Dispose() => Q.Dispose();
    }
}
