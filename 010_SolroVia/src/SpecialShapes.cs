/*
 * Static circle helpers working on Segment values.
 */
using System.Collections.Generic;

namespace SolroVia
{
    public static class SpecialShapes
    {
        public static List<Segment> GetCircle(double Xc, double Yc, double Rad, double AppLen, double AppRad)
        {
            Segment seg = new Segment();
            seg.XC = Xc;
            seg.YC = Yc;
            seg.Radius = Rad;


            return new List<Segment>();
        }

        /// <summary>
        /// With AppRadius 0 the result is the circle's point at angle zero, (XC + Radius, YC); a
        /// centre of (5,5) with radius 2 gives (7,5). Any other AppRadius returns the default
        /// (0,0).
        /// </summary>
        public static System.Drawing.PointF PointOnArc(Segment seg, double AppRadius, double Ang)
        {
            System.Drawing.PointF pt = new System.Drawing.PointF();

            if(AppRadius == 0)
            {
                pt.X = (float)(seg.XC + seg.Radius);
                pt.Y = (float)seg.YC;
            }
            

            return pt;
        }

        public static double mmInch = 1;
    }
}
