/*
 * Walks the loaded program from its last line to its first, removes a G0 line found above a G18
 * line when both have the same text between their first and second X, and writes the result to the
 * output path.
 */
using System;
using System.Linq;

namespace SolroVia {
    class Boschert : CFStart {

        public void RemoveDuplicateBinHits()
        {
            bool delMe = false;
            string cutTo = "";
            string ripX;
            for (int i = CODELIST.Count - 1; i > -1; i--)
            {
                if (CODELIST[i].Length < 8) continue;
                if (CODELIST[i].Substring(8).Trim().StartsWith("G18"))
                {
                    cutTo = CODELIST[i].Split('X').GetValue(1).ToString();
                    delMe = true;
                }
                if (delMe && CODELIST[i].Substring(8).Trim().StartsWith("G0"))
                {
                    ripX = CODELIST[i].Split('X').GetValue(1).ToString();
                    // Only the nearest G0 above each G18 is tested, because a mismatch also clears
                    // the flag, so G0 lines further up stay.
                    if (string.Compare(cutTo,ripX) == 0) CODELIST.RemoveAt(i);
                    delMe = false;
                }
            }
            System.IO.File.WriteAllLines(this.CFOUT, CODELIST.ToArray());
        }
        public void ReversePartOrder()
        {
            
        }
    }
}
