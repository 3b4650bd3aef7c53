using System;
using System.Diagnostics.Tracing;
using System.IO;
using System.Linq;
using System.Security.Permissions;
using System.Windows.Forms;

namespace SolroVia
{
    /// <summary>
    /// MetaCAM CS Post-Processors for Finn Power Laser
    /// What is this:
    /// - Derived from 'CFStart' (Logging -> CFStart -> CF_<specific post processor>) that consists of shared method variables and common routines to process and generate both input and output of NC Codes.
    /// </summary>
    public class FinnTRS : CFStart
    {
        /// <summary>
        /// This is a very simple method to remove G194 calls the program when it is immediately followed
        /// by G195.
        /// </summary>
        public void FinnTRS_ShearDoorCheck()
        {
            // The last line is never tested as G194 and is written at the end unless it closes a removed pair.
            int codeEnd = CODELIST.Count() - 1;
            bool lastSkipped = false;
            for(int i=0;i<codeEnd;i++)
            {
                // Skipping by 1 here plus the +1 in the loop drops both the G194 and the G195.
                if(CODELIST[i].Substring(8).Trim().StartsWith("G194") && CODELIST[i+1].Substring(8).Trim().StartsWith("G195")) { i += 1; lastSkipped = (i == codeEnd); continue; }
                CODE_OUT_LIST.Add(CODELIST[i]);
            }
            // Add the last line of the program.
            if (!lastSkipped) CODE_OUT_LIST.Add(CODELIST[codeEnd]);
            System.IO.File.WriteAllLines(CFOUT, CODE_OUT_LIST.ToArray());
        }



    }
}
