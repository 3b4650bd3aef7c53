/*
 * Describes a standard shape by its kind, centre, rotation and numeric parameters, and renders it
 * as a short text code. Each kind's layout comes from a shared table of templates in which %n
 * marks the n-th parameter. Kinds missing from the table fall back to the kind name followed by
 * the numbers. IsSimilar compares two descriptions by kind and parameters only, and Freeform
 * shapes never match and render as empty text.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Flux
{
    public struct StdShapeDesc
    {
        /// <summary>
        /// Templates keyed by kind. %0 to %5 are replaced by Args values in index order, and a
        /// placeholder with no matching Args entry stays in the text. Because no index goes past 5,
        /// replacing "%1" never touches a longer index.
        /// </summary>
        static readonly Dictionary<ShapeId, string> formatStrings
           = new()
           {
               [ShapeId.Circle] = "CI %0",
               [ShapeId.Rectangle] = "RE %0x%1",
               [ShapeId.Square] = "SQ %0",
               [ShapeId.Obround] = "OB %0x%1",
               [ShapeId.SingleD] = "SD %0x%1",
               [ShapeId.DoubleD] = "DD %0x%1",
               [ShapeId.Triangle] = "TRI %0x%1",
               [ShapeId.Polygon] = "POLY %0x%1",
               [ShapeId.RoundRectangle] = "RRE %0x%1R%2",
               [ShapeId.ChamferedRectangle] = "RRC %0x%1C%2",
               [ShapeId.Trapezoid] = "TRZ A%0B%1ANG%2",
               [ShapeId.FilletedTrapezoid] = "RTRZ A%0B%1ANG%2R%3",
               [ShapeId.ArcSlot] = "RAS %0x%1,%2",
               [ShapeId.SquareArcSlot] = "AS %0x%1,%2",
               [ShapeId.CornerRadius] = "CR %0x%1,R%2S%3",
               [ShapeId.HShape] = "HS %0x%1,T%2",
               [ShapeId.Diajoint] = "DJ %0x%1,C%2",
               [ShapeId.FourRadius] = "FR %0x%1,R1%2R2%3R3%4R4%5",
               [ShapeId.Parallelogram] = "PGM %0x%1,ANG%2",
               [ShapeId.QuadRadius] = "QR S%0R1%1R2%2R3%3R4%4",
               [ShapeId.SingleRadius] = "SR S%0R%1DX%2DY%3",
               [ShapeId.TriRadius] = "TR S%0R1%1R2%2R3%3",
               [ShapeId.Ellipse] = "EL %0x%1",

               [ShapeId.Octagon] = "OCT %0",
               [ShapeId.Hexagon] = "HEX %0",
               [ShapeId.QuadD] = "QD %0x%1",

               [ShapeId.Form1] = "F1 A%0B%1D%2",
               [ShapeId.Form2] = "F2 A%0B%1D%2",
               [ShapeId.Form3] = "F3 A%0B%1D%2",
               [ShapeId.Form4] = "F4 A%0B%1D%2",
               [ShapeId.Form5] = "F5 A%0B%1D%2",
               [ShapeId.Form8] = "F8 A%0B%1D%2",
               [ShapeId.FilletedSquare] = "RSQ %0,R%1",
               [ShapeId.Form11] = "F11 A%0,D%1",
               [ShapeId.ChamferedSquare] = "CSQ %0,E%1",

               [ShapeId.Form14] = "F14 A%0B%1R%2",
               [ShapeId.Form15] = "F15 A%0B%1R%2",
               [ShapeId.Diamond] = "F16 A%0ANG%1",
               [ShapeId.Form17] = "F17 A%0ANG%1R%2",
               [ShapeId.Form20] = "F20 B%0ANG%1",
               [ShapeId.RightTriangle] = "F21 B%0ANG%1",
               [ShapeId.Form22] = "F22 B%0ANG%1R%2",
               [ShapeId.Form23] = "F23 B%0ANG%1R%2",
               [ShapeId.Form24] = "F24 B%0ANG%1R%2",
               [ShapeId.Form27] = "F27 A%0B%1D%2",

               [ShapeId.Form28] = "F28 A%0B%1B1%2H%3R%4",
               [ShapeId.Form29] = "F29 A%0B%1R1%2R2%3R%4",
               [ShapeId.Form31] = "F31 A%0B%1C%2R%3",
               [ShapeId.Form35] = "F35 R%0",
               [ShapeId.Form37] = "F37 A%0B%1R1%2R2%3R%4",
               [ShapeId.Form38] = "F38 B%0D%1R%2",
               [ShapeId.Form39] = "F39 A%0B%1R%2",
               [ShapeId.Form40] = "F40 A%0B%1R1%2R2%3R3%4R4%5"
           };

        public ShapeId Id;
        /// <summary>
        /// Parameters in the order the kind's template expects. The array is stored as given, not
        /// copied, so later changes made through the caller's reference show here.
        /// </summary>
        public double[] Args;
        /// <summary>
        /// Centre and Angle are written only when ToS is asked to include the centre, and Angle is
        /// left out when it is zero.
        /// </summary>
        public Point2 Cen;
        public double Angle;

        public StdShapeDesc(ShapeId id, Point2 cen, double ang, params double[] args)
        {
            Id = id;
            Cen = cen;
            Angle = ang;
            Args = args;
        }

        /// <summary>
        /// Centre and Angle are not compared. The loop runs over this description's Args, so ssd
        /// must have at least as many entries or the indexing throws.
        /// </summary>
        public bool IsSimilar(StdShapeDesc ssd, double fudge = 0)
        {
            if (Id != ssd.Id || Id == ShapeId.Freeform)
                return false;
            // A zero fudge means the default tolerance of 1e-6.
            if (fudge == 0)
                fudge = 1e-6;
            for (var i = 0; i < Args.Length; i++)
            {
                if (!Args[i].EQ(ssd.Args[i], fudge))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Makes the same assignments as the constructor, and the result is always true.
        /// </summary>
        public bool Set(ShapeId id, Point2 cen, double ang, params double[] args)
        {
            Id = id;
            Cen = cen;
            Angle = ang;
            Args = args;
            return true;
        }

        public override string ToString()
        {
            return ToS(true);
        }

        /// <summary>
        /// digits is passed to each number's ToS. For a Rectangle with Args {2, 3}, "RE %0x%1"
        /// becomes "RE 2x3" when those numbers format as 2 and 3.
        /// </summary>
        public string ToS( bool includeCenter, int digits = 6)
        {
            if ( Id == ShapeId.Freeform)
                return "";
            var sb = new StringBuilder();
            if (formatStrings.TryGetValue(Id, out var fmt))
            {
                for (var i = 0; i < Args.Length; i++)
                    fmt = fmt.Replace("%" + i, Args[i].ToS(digits));
                // Called without arguments; the templates hold no braces, so their text passes
                // through as written.
                sb.AppendFormat(fmt);
            }
            else
            {
                // Kinds without a template: the enum name, then each number after a space.
                sb.Append(Id);
                foreach (var a in Args)
                {
                    sb.Append(' ');
                    sb.Append(a.ToS(digits));
                }
            }
            // Appends " (x,y)" and, when Angle is not zero, a space and the angle converted by
            // R2D.
            if (includeCenter)
            {
                sb.AppendFormat(" ({0},{1})", Cen.X.ToS(digits), Cen.Y.ToS(digits));
                if (!Angle.IsZero())
                    sb.AppendFormat(" {0}", Angle.R2D().ToS(digits));
            }
            return sb.ToString();
        }
    }
}
