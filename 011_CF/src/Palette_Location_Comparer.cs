/*
 * Orders MetaPart objects first by Name, using a binary string comparison, and then by XLoc within
 * the same name. A null argument is treated as a default MetaPart.
 */
using System.Collections;
using Microsoft.VisualBasic.CompilerServices;

namespace CF
{
    internal class Palette_Location_Comparer : IComparer
    {
        public int Compare(object x, object y)
        {
            MetaPart mp1, mp2;
            mp1 = x == null ? default(MetaPart) : (MetaPart)x; mp2 = y == null ? default(MetaPart) : (MetaPart)y;
            if (Operators.CompareString(mp1.Name, mp2.Name, false) == 0)
            {
                // Equal names: XLoc 40 against 15 gives 25, placing mp1 after mp2. The checked
                // subtraction throws if the difference overflows int.
                return checked(mp1.XLoc - mp2.XLoc);
            }
            else
            {
                // Different names give -1 when mp1's name sorts first, else 1.
                return Operators.CompareString(mp1.Name, mp2.Name, false) < 0 ? -1 : 1;
            }
        }
    }
}
