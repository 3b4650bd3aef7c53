/*
 * Turns a tool bottom-stroke table into an include file of condition blocks, then refreshes
 * matching post files. GenerateCSV rebuilds the include only when the table is newer, making one
 * block per usable row with GenerateCondition and writing them in a fixed code page. It then calls
 * RefreshPostFiles, which rewrites each matching post file with a later write time.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace SolroVia
{
    /// <summary>
    /// MetaCAM CS Post-Processor helper for Finn Power tool bottom stroke settings.
    /// </summary>
    public class FinnBottomStorkeCSV : Logging
    {
        /// <summary>
        /// The startup path.
        /// </summary>
        private String StartUpPath;

        /// <summary>
        /// The encoding.
        /// </summary>
        private Encoding encoding = Encoding.GetEncoding(932);

        /// <summary>
        /// Initializes a new instance of the <see cref="FinnBottomStorkeCSV"/> class.
        /// </summary>
        public FinnBottomStorkeCSV()
        {
            this.StartUpPath = Application.StartupPath;
        }

        /// <summary>
        /// Generates a CSV.
        /// </summary>
        public void GenerateCSV()
        {
            string csvPath = this.StartUpPath + @"\POST\ToolBottomStrokeValues.csv";

            string IncludePath = StartUpPath + @"\POST\GetToolBottomStrokeValues.inc";
            if (!File.Exists(csvPath)) {
				MessageBox.Show("Missing CSV file : " + csvPath, "Bottom Stroke Settings", MessageBoxButtons.OK);      
				return; 			
			}
            // GetLastWriteTime returns a fixed earliest time for a missing file, so a missing
            // include is always rebuilt.
            DateTime D0 = File.GetLastWriteTime(csvPath);
            DateTime D1 = File.GetLastWriteTime(IncludePath);
            if (D0 > D1)
            {
                string[] validRows = File.Exists(csvPath) ? File.ReadAllLines(this.StartUpPath + @"\POST\ToolBottomStrokeValues.csv") : new string[] { "" };
				StringBuilder sb = new StringBuilder();

				// Starts at 1 to skip the header row. Rows with fewer than 6 fields are dropped
				// without a message.
				for (int i = 1; i < validRows.Count(); i++) {
		            // Exception handling.
		            string[] csvValues = validRows[i].Split(',');
		            if (csvValues.Count() >= 6) {
                        try {
                            // Field index 6 is optional; a row the condition cannot build throws and is
                            // logged, not written.
                            sb.AppendLine(GenerateCondition(csvValues));
                        } catch (Exception ex) {
                            this.LogMessage("Invalid parameters \r\n Exception message: \r\n " + ex.Message, false);
                        }
					}
                }

				File.WriteAllText(IncludePath, sb.ToString(), encoding);
                RefreshPostFiles(StartUpPath + @"\Post");
            }
        }

		/// <summary>
		/// Generates the condition.
		/// </summary>
		/// <param name="param">The param.</param>
		/// <returns>
		/// A string.
		/// </returns>
		private string GenerateCondition(string[] param)
        {
            // Only a field 6 equal to "1" after trimming adds the COPY line, which writes field 5
            // as the LowerLimit value.
            string UpperLimitCopy = (param.Length > 6 && param[6].Trim() == "1" ? "  \">>COPY (TOOLINFO) <LowerLimit value=\\\"" + param[5] + "\\\"/>\"" : "");
            // Fields go in untrimmed. The row "M1,T1,SPCC,0.5,1.2,3" sets ToolBottomStroke=3 when
            // the names match and the thickness lies strictly between 0.5 and 1.2.
            return "\r\n" +
                " if MachineName = \"" + param[0] + "\" & ToolName = \"" + param[1] + "\" & Material = \"" + param[2] + "\" & SheetThickness > " + param[3] + " & SheetThickness < " + param[4] + " \r\n" +
                "  ToolBottomStroke=" + param[5] + " \r\n" +
                UpperLimitCopy + 
				"\r\n" +
                " endif";
        }

        private void RefreshPostFiles(string postPath) {
            // The pattern is unanchored and case-sensitive, so any .pdl name containing lowercase
            // post, four digits and one more character before pdl qualifies, as post0012.pdl does.
            string baseRegExPostProcName = "post\\d\\d\\d\\d.pdl";
            Regex regex = new Regex(baseRegExPostProcName);
            foreach(string XPP in Directory.GetFiles(postPath,"*.pdl",SearchOption.TopDirectoryOnly).Where(x => regex.Match(Path.GetFileName(x)).Success))
            {
                if (File.Exists(XPP))
                {
                    // Copying out and back keeps the content but rewrites the file. The write time
                    // is then set one minute ahead of now.
                    string postTemp = Path.ChangeExtension(XPP,"txt");
                    File.Copy(XPP,postTemp, true);
                    File.Copy(postTemp, XPP, true);
                    File.Delete(postTemp);
                    File.SetLastWriteTime(XPP, DateTime.Now.AddMinutes(1));
                }
            }

        }
	}
}
