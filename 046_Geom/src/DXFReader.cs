/*
 * Reads polylines out of a DXF text file, where every item is a pair of lines: a group code, then
 * its value. Read skips to the ENTITIES section, MakeAnEntity walks the group 0 entity headers and
 * hands each POLYLINE to MakePolyline, and MakePolyline gathers the VERTEX records up to SEQEND
 * into a Pline appended to the caller's list. All parsing goes through Next, which stores the
 * current pair in shared fields (code, raw string, double and int forms) that the other methods
 * read after each call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;

namespace Geom
{
    class DXFReader : IDisposable
    {
        StreamReader mFile;
        List<IPline> mPlines;
        string mstrValue;
        int mnGroup;
        double mfValue;
        int mnValue;
        bool miUnget;
        public DXFReader(string file, List<IPline> plines)
        {
            mFile = new StreamReader(file);
            mPlines = plines;
        }
        public void Dispose()
        {
            if (mFile != null)
                mFile.Dispose();
        }
        public void Read()
        {
            while (NextSection())
            {
                if (SVal == "ENTITIES")
                {
                    // MakeAnEntity returns false only when the file runs out, so this loop goes on
                    // to the end of the file.
                    while (MakeAnEntity())
                    {
                    }
                    break;
                }
            }
        }
        private void MakePolyline()
        {
            int flags = 0;
            string layer = "0";
            // Header loop: group 70 holds the polyline flags, and the loop ends at the first group
            // 0, normally the first VERTEX.
            for (; ; )
            {
                if (!Next()) return;
                if (mnGroup == 70)
                    flags = mnValue;
                else if (mnGroup == 8)
                    layer = SVal.ToUpper();
                if (mnGroup == 0)
                    break;
            }
            bool bSeqEnd = false;
            List<double> bulges = new List<double>();
            List<Point> points = new List<Point>();
            double bulge = 0;
            Point point = new Point(0, 0);
            // A vertex's 10, 20 and 42 values build up until the next group 0 arrives, which
            // pushes the finished vertex; SEQEND pushes the last vertex and ends the loop.
            for (; ; )
            {
                if (!Next())
                    return;
                switch (mnGroup)
                {
                    case 0:
                        if (SVal == "SEQEND")
                        {
                            bulges.Add(bulge);
                            points.Add(point);
                            bSeqEnd = true;
                        }
                        else
                        {
                            bulges.Add(bulge);
                            points.Add(point);
                            bulge = 0;
                        }
                        break;
                    case 10:
                        point.X = mfValue;
                        break;
                    case 20:
                        point.Y = mfValue;
                        break;
                    case 42:
                        bulge = mfValue;
                        break;
                }
                if (bSeqEnd)
                    break;
            }
            // Bit 1 of group 70 marks a closed polyline.
            Pline pl = new Pline() { Open = ((flags & 1) == 0) };
            for (int i = 0; i < points.Count; i++)
            {
                bulge = bulges[i];
                // The bulge stored with vertex i describes the segment from it to the next vertex;
                // the last vertex wraps around to the first.
                Point p0 = points[i], p1 = points[(i + 1) % points.Count];
                if (bulge != 0)
                {
                    double len = p0.DistTo(p1) / 2;
                    double absb = Math.Abs(bulge);
                    // A bulge is the tangent of a quarter of the included angle, so theta recovers
                    // that angle. The center lies off the chord direction by 90 degrees minus half
                    // of theta: to the left for positive (counterclockwise) bulges and to the
                    // right for negative ones.
                    double theta = Math.Atan(absb) * 4;
                    double angle = p0.AngleTo(p1);
                    bool ccw = false;
                    if (bulge > 0)
                    {
                        angle += Math.PI / 2 - theta / 2;
                        ccw = true;
                    }
                    else
                    {
                        angle -= Math.PI / 2 - theta / 2;
                    }
                    // The distance to the center is the half-chord divided by sin(theta/2), which
                    // is the radius. Example: bulge 1 gives theta = pi, an angle offset of zero
                    // and factor = len, so the center is the chord midpoint.
                    double factor = len;
                    double sinTheta;
                    if (theta > Math.PI)
                        sinTheta = Math.Sin((Math.PI * 2 - theta) / 2);
                    else
                        sinTheta = Math.Sin(theta / 2);
                    if (Math.Abs(sinTheta) > 1e-10)
                        factor /= sinTheta;
                    Point c = p0.RadialMove(factor, angle);
                    pl.AddArc(p0.X, p0.Y, c.X, c.Y, ccw);
                }
                else
                {
                    pl.AddLine(p0.X, p0.Y);
                }
            }
            mPlines.Add(pl);
        }

        private bool MakeAnEntity()
        {
            if (mnGroup != 0)
                if (!NextZeroGroup())
                    return false;
            for (; ; )
            {
                switch (SVal)
                {
                    case "POLYLINE":
                        MakePolyline();
                        break;
                }
                // MakePolyline stops on the SEQEND pair, so this call skips SEQEND's own
                // attributes.
                if (!NextZeroGroup())
                    return false;
            }
        }

        private bool NextSection()
        {
            for (; ; )
            {
                if (!Next())
                    return false;
                if (mnGroup == 0 && mstrValue == "SECTION")
                {
                    Next();
                    return true;
                }
            }
        }

        private bool Next()
        {
            if (miUnget)
            {
                miUnget = false;
                return true;
            }
            string str = mFile.ReadLine();
            if (str == null)
                return false;
            mstrValue = mFile.ReadLine();
            if (mstrValue == null)
                return false;
            // A failed TryParse leaves zero, so a non-numeric value gives 0 and a bad code reads
            // as group 0. Integer parsing allows surrounding spaces, so codes padded like " 0"
            // still match.
            int.TryParse(str, out mnGroup);
            double.TryParse(mstrValue, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out mfValue);
            // The int form is the truncated double, or 0 when the double falls outside the Int32
            // range, so the cast cannot overflow.
            if (mfValue >= Int32.MaxValue || mfValue < Int32.MinValue)
                mnValue = 0;
            else
                mnValue = (int)mfValue;
            return true;
        }
        public bool NextZeroGroup()
        {
            for (; ; )
            {
                if (!Next())
                    return false;
                if (mnGroup == 0)
                    return true;
            }
        }
        public string SVal
        {
            get
            {
                return mstrValue;
            }
        }
    }
}
