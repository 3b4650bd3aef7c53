/*
 * Reorders code blocks by part X dimension, largest first. Each block ends at a "-Bus Brake" line
 * and is keyed by the number after its latest ".PRT" line. Text before the first part becomes a
 * header with key 0, and text after the last break becomes a footer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SolroVia
{
    /// <summary>
    /// Will reorder code on basis of Part X Dimension
    /// </summary>
    class SyvanixBusBar : CFStart
    {  

        public void SortByPartDX()
        {
            var dxVal = 0.0;
            var s = new StringBuilder();
            var stringData = new List<Tuple<double, string>>();

            if (!CODEFULL.Contains("-Bus Brake"))
                return;

            for (int i = 0; i < CODELIST.Count(); i++)
            {
                if(CODELIST[i].Contains(".PRT"))
                {
                    if (dxVal == 0.00)
                    {
                        stringData.Add(new Tuple<double, string>(dxVal, s.ToString()));
                        s = new StringBuilder();
                    }

                    // The next line must exist and hold a number after its nine-character prefix,
                    // or Parse throws.
                    dxVal = double.Parse(CODELIST[i + 1].Substring(9).Trim());
                }

                s.AppendLine(CODELIST[i]);

                if (CODELIST[i].Contains("-Bus Brake"))
                {
                    stringData.Add(new Tuple<double, string>(dxVal, s.ToString()));
                    if (dxVal != 0.00)
                        s = new StringBuilder();
                }
            }

            var footer = dxVal != 0.00 ? s.ToString() : "";

            var sortData = stringData.OrderByDescending( x => x.Item1);

            s = new StringBuilder();
            // Last of a descending sort is the smallest key, the 0 header, so it goes first, and
            // zero keys are skipped below. For example, keys 120, 0 and 80 write the header, the
            // 120 block, the 80 block, then the footer.
            s.Append(sortData.Last().Item2);

            foreach (var dat in sortData)
            {
                if(dat.Item1 != 0.00)
                    s.Append(dat.Item2);
            }

            s.Append(footer);

            OutputCode(s);
        }
    }
}
