/*
 * Turns a point into a single id by pooling X and Y separately. For example, X id 2 and Y id 3
 * give 2*65536+3 = 131075.
 */
using System;

namespace Geom
{
    class PointPool
    {
        DoublePool mXPool;
        DoublePool mYPool;

        public PointPool(double fEps)
        {
            mXPool = new DoublePool(fEps);
            mYPool = new DoublePool(fEps);
        }

        public UInt32 Hash (Point pt)
        {
            UInt32 x = mXPool.Hash(pt.X);
            UInt32 y = mYPool.Hash(pt.Y);
            UInt32 h = x * 65536u + y;  
            return h;
        }
    }
}
