/*
 * Holds polylines in insertion order behind the COM interface and loads or saves them as DXF.
 * Entries are stored as IPline but read back as Pline, so callers are expected to add Pline
 * instances. Saving to a name ending in .txt writes each polyline's raw points instead of DXF.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Geom;

namespace Geom
{
    [Guid ("B007A41A-1754-427A-B100-2B0768636003")]
    public class PlineSet : Geom.IPlineSet
    {
        // A set of PLines ... this is how we'll do read/write, marking commons, and CLC break ups.

        List<IPline> mPlines = new List<IPline>();

        public void AddPline(IPline pline)
        {
            mPlines.Add(pline);
        }

        public IEnumerable<Pline> Plines
        {
            // Each enumeration casts entries as it goes, and a null entry is yielded as null.
            get
            {
                foreach (IPline pline in mPlines)
                {
                    yield return (Pline)pline;
                }
            }
        }

        internal Pline this[int n]
        {
            get { return (Pline)(mPlines[n]); }
            // The setter can store null, which RemoveNulls later drops.
            set { mPlines[n] = value; }
        }

        public IPline GetPline(int n)
        {
            return mPlines[n];
        }

        public int Count { get { return mPlines.Count; } }



        public void LoadDXF(string file)
        {
            using (DXFReader reader = new DXFReader(file, mPlines))
                reader.Read();
        }

        public void SaveDXF(string file)
        {
            // A .txt file gets a raw dump of the points

            if (file.EndsWith (".txt"))
            {         using (StreamWriter sw = new StreamWriter(file)) { 
            foreach (Pline p in mPlines)
               p.DumpRaw(sw);
            }
            return;
            }

            using (DXFWriter wtr = new DXFWriter(file))
                wtr.Write(mPlines);
        }

        internal void RemoveNulls()
        {
            // Walks backwards so that removing an entry doesn't shift the ones still to be
            // visited.
            for (int i = mPlines.Count - 1; i >= 0; i--)
                if (mPlines[i] == null)
                    mPlines.RemoveAt(i);
        }

        internal void AddPlines(IEnumerable<Pline> plines)
        {
            // Appends in enumeration order and reads the sequence once.
            foreach (Pline pline in plines)
                mPlines.Add(pline);
        }
    }
}
