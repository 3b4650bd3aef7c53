/*
 * Runs an external program on a fixed NC file and then trims that file down to one matched block.
 * RunSCP starts the given program on the file, pauses, and optionally runs a helper from the
 * startup folder and waits for it. SaveSCPCode copies the file to a .lst twin and rewrites the
 * original from that copy. Exceptions are shown in a message box rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.IO;

namespace Solnetix
{
    public class SCP
    {
        /// <summary>
        /// Process.Start does not wait for the program, so the 3-second pause comes before the
        /// helper starts. The helper receives only the program's file name.
        /// </summary>
        public static void RunSCP(object SCP_App_Path)
        {
            try
            {
                if (File.Exists(@"C:\MCAMData\NestJob\1.nc"))
                {
                    System.Diagnostics.Process.Start(Convert.ToString(SCP_App_Path), @"C:\MCAMData\NestJob\1.nc");
                    System.Threading.Thread.Sleep(3000);
                    if (File.Exists(System.Windows.Forms.Application.StartupPath + @"\SCP_Click_Accept.exe"))
                        System.Diagnostics.Process.Start(System.Windows.Forms.Application.StartupPath + @"\SCP_Click_Accept.exe", Path.GetFileName(Convert.ToString(SCP_App_Path))).WaitForExit();
                    System.Threading.Thread.Sleep(1500);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
        public static void SaveSCPCode()
        {
            // The match is greedy and spans newlines, running from the first "BD" to the last "ED"
            // after the first 10 characters are dropped. Without a match, the original file is
            // left as it was.
            string pattern = @"BD[\s\S]*ED";
            Match m;
            string content;
            string ThisFilePath = @"C:\MCAMData\NestJob\1.nc";
            
            
            
            try
            {

                if (File.Exists(ThisFilePath))
                {
                    File.Copy(ThisFilePath , Path.ChangeExtension(ThisFilePath, "lst"), true);
                    content = File.ReadAllText(@"C:\MCAMData\NestJob\1.lst");
                    content = content.Remove(0, 10);
                    m = Regex.Match(content, pattern);
                    if (m.Success)
                        File.WriteAllText(ThisFilePath, m.Value + Environment.NewLine);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
}
}
