/*
 * Writes polylines as a minimal DXF text file. It writes a fixed header and a tables section that
 * declares a CONTINUOUS line type and layer 0, then one POLYLINE entity per polyline with a VERTEX
 * per edge start and a bulge for arcs, then the closing markers. Each {0} in the format strings is
 * a line break, so every group code and every value lands on its own line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;

namespace Geom
{
    class DXFWriter : IDisposable
    {
        StreamWriter mFile;
        public DXFWriter(string file)
        {
            mFile = new StreamWriter(file);
        }
        /// <summary>
        /// Closes the file when it finishes, so a writer serves one call. Each list item must be a
        /// Pline, or the foreach cast throws.
        /// </summary>
        public void Write(List<IPline> plines)
        {
            string ln = "\r\n";
            mFile.WriteLine("0{0}SECTION{0}2{0}HEADER{0}0{0}ENDSEC", ln);
            mFile.WriteLine("0{0}SECTION{0}2{0}TABLES{0}0{0}TABLE{0}2{0}LTYPE{0}70{0}1", ln);
            mFile.WriteLine("0{0}LTYPE{0}2{0}CONTINUOUS{0}70{0}64{0}3{0}CONTINUOUS{0}72{0}65", ln);
            mFile.WriteLine("73{0}0{0}40{0}0.0{0}0{0}ENDTAB", ln);
            mFile.WriteLine("0{0}TABLE{0}2{0}LAYER{0}70{0}1", ln);
            mFile.WriteLine("0{0}LAYER{0}70{0}0{0}2{0}0{0}62{0}18{0}6{0}CONTINUOUS{0}0{0}ENDTAB{0}0{0}ENDSEC", ln);
            mFile.WriteLine("0{0}SECTION{0}2{0}ENTITIES", ln);
            foreach (Pline pl in plines)
            {
                string layer = "0";
                mFile.WriteLine(" 0{0}POLYLINE{0} 8{0}{2}{0} 66{0}1{0} 10{0}0.0{0} 20{0}0.0{0} 30{0}0.0{0} 70{0}{1}", ln, pl.Open ? 0 : 1, layer);
                int count = pl.Count;
                if (pl.Open)
                    count++;
                for (int i = 0; i < count; i++ )
                {
                    Edge e = pl.GetEdge(i);
                    mFile.WriteLine(string.Format(CultureInfo.InvariantCulture, " 0{0}VERTEX{0} 8{0}{3}{0} 10{0}{1}{0} 20{0}{2}", ln, e.A.X, e.A.Y, layer));
                    if (e.Curved)
                    {
                        double startAngle = e.StartAng, endAngle = e.EndAng;
                        // The bulge is tan(sweep/4). It is negative for clockwise arcs because
                        // EndAng minus StartAng is negative for them. A counterclockwise half
                        // circle gives tan(pi/4) = 1.
                        mFile.WriteLine(string.Format(CultureInfo.InvariantCulture, " 42{0}{1}", ln, Math.Tan((endAngle - startAngle) / 4)));
                    }
                }
                mFile.WriteLine(" 0{0}SEQEND{0} 8{0}{1}", ln, layer);
            }
            mFile.WriteLine("0{0}ENDSEC{0}0{0}EOF", ln);
            mFile.Close();
        }
        public void Dispose()
        {
            if (mFile != null)
                mFile.Dispose();
        }
    }
}
