/*
 * Shared base for the processors. The constructor takes the input and output paths from the
 * command line and loads the input program three ways: as full text, as a list of lines, and as
 * text with each line's 9-character prefix removed. OutputCode writes a built string to the output
 * path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SolroVia
{
    public class CFStart : Logging
    {
        public string CFIN;
        public string CFOUT;
        public string CODEFULL;
        private string[] args = Environment.GetCommandLineArgs();
        public string CLEANCODE = "";
        public List<string> CODELIST = new List<string>();
        public List<string> CODE_OUT_LIST = new List<string>();
        public bool EndProgram = true;

        public CFStart()
        {
            if (args.Length > 2)
            {
                CFIN = args[1];
                CFOUT = args[2];
                if (File.Exists(CFIN))
                {
                    CODEFULL = File.ReadAllText(CFIN);
                    CODELIST = File.ReadAllLines(CFIN).ToList();
                    CODELIST.ForEach(x =>
                    {
                        // Lines of 9 characters or fewer add nothing. "00000000 G0X5" adds "G0X5"
                        // and a newline.
                        CLEANCODE += x.Count() > 9 ? x.Substring(9) + Environment.NewLine : "";
                    });
                }
            }
        }

        public void OutputCode(StringBuilder sb)
        {
            File.WriteAllText(CFOUT, sb.ToString());
        }
    }
}
