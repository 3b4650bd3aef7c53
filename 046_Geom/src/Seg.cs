/*
 * Holds an outline segment as a start point, an arc center and flag bits for curved,
 * counterclockwise and full circle. No end point is stored.
 */
using System;

namespace Geom
{
    class Seg
    {
        [Flags]
        public enum Bit 
        {
            CURVED = 1,
            CCW = 2,
            CIRCLE = 4,
        };
        public Point A, Cen;
        public Bit F;

        public Seg Clone()
        {
            return new Seg() { A = A, Cen = Cen, F = F };
        }
        public double Radius
        {
            get
            {
                return A.DistTo(Cen);
            }
        }
        public bool Curved
        {
            get
            {
                return (F & Bit.CURVED) != 0;
            }
        }
        public bool CCW
        {
            get
            {
                return (F & Bit.CCW) != 0;
            }
            // Changes only the CCW bit and leaves the other bits as they are.
            set
            {
                if (value)
                    F |= Bit.CCW;
                else
                    F &= ~Bit.CCW;
            }
        }
        public bool Circle
        {
            get
            {
                return (F & Bit.CIRCLE) != 0;
            }
        }
    }
}
