/*
 * Plain data holder for one path segment: start and end points, arc centre, radius and G code.
 */
namespace SolroVia
{
    public class Segment
    {
        public double X1;
        public double Y1;
        public double X2;
        public double Y2;
        public double XC;
        public double YC;
        public double Radius;
        public int GCode;
    }
}
