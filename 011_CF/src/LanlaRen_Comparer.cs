/*
 * Orders BndValues objects by ascending Xval for non-generic sorting APIs, returning 0 when the
 * Xval values are equal.
 */
using System.Collections;

namespace CF
{
    internal class LanlaRen_Comparer : IComparer
    {
        public int Compare(object x, object y)
        {
            BndValues mp1, mp2;
            // A null argument is compared as a default BndValues instead of throwing.
            mp1 = x == null ? default(BndValues) : (BndValues)x; mp2 = y == null ? default(BndValues) : (BndValues)y;
            if (mp1.Xval == mp2.Xval)
            {
                return 0;
            }
            else
            {
                // -1 when mp1.Xval is smaller, else 1.
                return -(mp1.Xval < mp2.Xval ? 1 : -1);
            }
        }
    }
}
