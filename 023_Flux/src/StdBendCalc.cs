/*
 * Table-driven estimates for press-brake bending: a bend radius factor by angle, die width by
 * thickness, the allowed die width range, punch radius, and force, springback, radius and bend
 * deduction for one bend. Values between table entries are interpolated. GetBendStaples links the
 * pieces: it derives the radius from the die width and the radius factor, then passes it to the
 * material's k-factor and the bend-deduction formula. One shared instance is exposed through It.
 */
using System;
using static Flux.FX;

namespace Flux
{
    public class StdBendCalc : IBendCalc
    {
        // bend radius factor by interior angle
        static readonly double[] sBRA = new double[] { 90, 105, 120, 135, 150, 157, 169, 175 }; // angle
        /// <summary>
        /// Paired with sBRA by index: each angle in degrees has its factor at the same position.
        /// </summary>
        static readonly double[] sBRB = new double[] { 1, 1.25, 1.93, 2.32, 3.98, 5.22, 11.19, 25.00 }; // brf

        // die width VS thickness
        static readonly double[] sDWA = new double[] // material thickness
        {
            0.75,1.00,1.25,1.50,1.75,2.00,2.50,3.00,3.50,4.00,4.50,5
                    ,6, 7, 8, 10, 12
        };
        static readonly double[] sDWB = new double[] // die width
        {
            6,  8, 10, 12, 12, 16, 20, 24, 30, 30, 40, 40, 50, 60, 70, 80, 90
        };

        /// <summary>
        /// Upper thickness thresholds paired by index with sTB; the last one is large enough that
        /// any finite thickness matches.
        /// </summary>
        static readonly double[] sTA = new double[] // material thickness
        {
            0.875,
            1.125,
            1.375,
            1.625, 1.875, 2.25, 2.75, 3.25, 3.75, 4.25, 4.75, 5.5, 6.5, 7.5, 9, 11, 1e99
        };
        /// <summary>
        /// Codes that GetDieVRange maps to a minimum and maximum die width.
        /// </summary>
        static readonly int[] sTB = new int[] // die width
        {
            75,
            100,
            125,
            150, 175, 200, 250, 300, 350, 400, 450, 500, 600, 700, 800, 1000, 1200
        };

        /// <summary>
        /// Paired by index with sBRD; both have 16 entries.
        /// </summary>
        static readonly int[] sDWC = new int[] // die width
        {
            6, 8, 10, 12, 16, 20, 24, 30, 40, 50, 60, 70, 80, 90, 100, 120
        };
        // punch radius per die width
        static readonly double[] sBRD = new double[]
        {
            1, 1.3, 1.6, 1.9, 2.6, 3.2, 3.8, 4.8, 6.4, 8, 9.6, 11, 13, 14, 16, 19
        };

        public double GetBendRadiusFactor(double thickness, double interiorAngle)
        {
            // The input is in radians; it is converted to degrees and kept inside 30.1..174.9.
            var a = interiorAngle.R2D().Clamp(30.1, 174.9);

            var dw = SuggestOptimalDieWidth(thickness);
            var r = dw * 0.16;

            // From 90 degrees up, the factor is interpolated in the angle table; for example,
            // 112.5 lies halfway between 105 and 120, so the factor is halfway between 1.25 and
            // 1.93, which is 1.59.
            if (a >= 90)
            {
                int i2;
                for (i2 = sBRB.Length - 1;i2 >= 1; i2--)
                {
                    var a1 = sBRA[i2 - 1];
                    var a2 = sBRA[i2];
                    if (a >= a1 && a <= a2)
                    {
                        double a3 = a.LieOn(a1, a2);
                        return a3.Along(sBRB[i2 - 1], sBRB[i2]);
                    }
                }
                return 1;
            }
            // below 90 interpolate from the suggested punch radius up to r
            double a4 = a.LieOn(30, 90);
            double r1 = a4.Along(SuggestPunchRadius(thickness), r);
            // At 90 degrees this gives 1, matching the table's first entry. For example, thickness
            // 2 gives die width 16 and r 2.56; at 60 degrees the radius is halfway from 1 to 2.56,
            // which is 1.78, so the factor is about 0.70.
            return r1 / r;
        }

        static double SuggestOptimalDieWidth(double thickness)
        {
            // Searched from the thickest pair down, so an exact table value matches the pair above
            // it; for example, 2.0 uses 2.0..2.5 and gives 16, while 1.125 gives 9.
            for (int i = sDWA.Length - 1; i >= 1;i--)
            {
                var t1 = sDWA[i - 1];
                var t2 = sDWA[i];
                if (thickness >= t1 && thickness <= t2)
                {
                    var a3 = thickness.LieOn(t1, t2);
                    return a3.Along(sDWB[i - 1], sDWB[i]);
                }
            }
            // Outside the table, 12 and thicker gives 90 and thinner than 0.75 gives 6.
            if (thickness >= 12)
                return 90;
            return 6;
        }

        // return the die width span for the given thickness
        public void GetDieVRange(double thickness, out int min, out int max)
        {
            int a = 100;
            // Takes the first threshold the thickness is below; for example, 2.0 is below 2.25,
            // giving code 200 and the range 9..27. A NaN thickness matches no threshold and keeps
            // code 100.
            for (int i = 0; i < sTA.Length; i++)
                if (thickness < sTA[i])
                {
                    a = sTB[i];
                    break;
                }

            min = 6;
            max = 12;
            switch (a)
            {
                case 75:
                    min = 4;
                    max = 14;
                    break;
                case 100:
                    min = 5;
                    max = 18;
                    break;
                case 125:
                    min = 6;
                    max = 22;
                    break;
                case 150:
                    min = 7;
                    max = 22;
                    break;
                case 175:
                    min = 7;
                    max = 27;
                    break;
                case 200:
                    min = 9;
                    max = 27;
                    break;
                case 250:
                    min = 11;
                    max = 35;
                    break;
                case 300:
                    min = 15;
                    max = 45;
                    break;
                case 350:
                    min = 15;
                    max = 55;
                    break;
                case 400:
                    min = 19;
                    max = 65;
                    break;
                case 450:
                    min = 19;
                    max = 75;
                    break;
                case 500:
                    min = 28;
                    max = 85;
                    break;
                case 600:
                    min = 28;
                    max = 95;
                    break;
                case 700:
                    min = 37;
                    max = 110;
                    break;
                case 800:
                    min = 47;
                    max = 120;
                    break;
                case 1000:
                    min = 57;
                    max = 120;
                    break;
                case 1200:
                    min = 67;
                    max = 120;
                    break;
            }
        }

        public double SuggestDieWidth(double thickness, double radius, double interiorAngle)
        {
            GetDieVRange(thickness, out int min, out int max);

            int w = 8;
            double d = double.MaxValue;
            // Among the die widths inside the range, picks the one whose punch radius is nearest
            // the requested radius. Ties keep the narrower width, and 8 is returned if no width is
            // in range. For example, thickness 2 allows 10 to 24, and radius 3 picks 20 (radius
            // 3.2).
            for (int i = 0; i < sDWC.Length; i++)
            {
                int w2 = sDWC[i];
                if (w2 >= min && w2 <= max) // limit die sizes to thickness range
                {
                    // now find the one that gets a radius closest to the requested one
                    double d2 = Math.Abs(sBRD[i] - radius);
                    if (d2 < d)
                    {
                        d = d2;
                        w = w2;
                    }
                }
            }
            return w;
        }

        public double SuggestPunchRadius(double thickness)
        {
            // Thickness below 0.95 gives 0.5, below 6.34 gives 1, and otherwise 4.
            if (thickness < .95)
                return .5;
            if (thickness < 6.34)
                return 1;
            return 4;
        }

        public BendStaples GetBendStaples(Part part,
            double thickness, double bendLen,
            double bendAngle,
            double punchR, double punchA, double dieV, double dieR, double dieA,
            EBendKind kind)
        {
            // Reads the material, material name and part id from the part and forwards the other
            // arguments unchanged.
            return GetBendStaples(part.Info.Material, part.MatlName, part.Info.Guid,
                thickness, bendLen, bendAngle, punchR, punchA, dieV, dieR, dieA, kind);
        }

        public BendStaples GetBendStaples(Material matl, string matlName, Guid partGuid,
            double thickness, double bendLen,
            double bendAngle,
            double punchR, double punchA, double dieV, double dieR, double dieA,
            EBendKind kind)
        {
            BendStaples r = new BendStaples();
            double s = matl.Tensile;
            double t = thickness;
            double v = dieV;

            double af = 1 + 4 * t / v;
            var lmm = bendLen / 1000.0;
            // Force = (1 + 4t/v)·t²·(length/1000)·tensile/v·0.85; for example, t 2, v 16, length
            // 1000 and tensile 400 give 1.5·4·1·400/16·0.85 = 127.5.
            r.Force = (float)(af * t * t * lmm * s / v * 0.85);

            double dri = dieV * 0.16;
            // The radius is 0.16 of the die width, scaled by the angle factor; bendAngle is passed
            // as the interior angle in radians.
            double radius = dri * GetBendRadiusFactor(thickness, bendAngle);

            // Springback grows with the ratio of radius to thickness and is scaled by the
            // material's factor.
            r.SpringbackD = (float)((radius / (thickness * 2.1)) * matl.SpringbackFactor);
            r.ActualRadius = (float)radius;

            double k1 = matl.GetKFactor(thickness, radius);
            // The deduction formula gets π minus bendAngle and the material's k-factor for this
            // radius.
            r.Deduction = (float)Geo.GetBendDeduction(radius, Math.PI - bendAngle, thickness, k1);
            return r;
        }

        public static IBendCalc It { get { return sIt; } }

        static readonly StdBendCalc sIt = new StdBendCalc();
    }
}
