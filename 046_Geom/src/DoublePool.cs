/*
 * Maps doubles to small integer ids. Values within the epsilon count as one key, so nearby
 * coordinates share an id. Ids start at 1 and follow the order in which values are first seen.
 */
using System;
using System.Collections.Generic;

namespace Geom
{
    class DoublePool : IComparer<double>
    {
        SortedDictionary<double, UInt32> mDict;
        double mfEpsilon;

        public DoublePool(double fEps)
        {
            mfEpsilon = fEps;
            mDict = new SortedDictionary<double, UInt32>(this);
        }


        /// <summary>
        /// Two values that differ by no more than the epsilon compare as equal.
        /// </summary>
        public int Compare(double a, double b)
        {
            if (a < b - mfEpsilon)
                return -1;
            if (a > b + mfEpsilon)
                return 1;
            return 0;
        }

        public UInt32 Hash(double fVal)
        {
            UInt32 h;
            if (mDict.TryGetValue(fVal, out h))
                return h;

            h = (UInt32)(mDict.Count + 1);
            mDict.Add(fVal, h);

            return h;
        }
    }
}
