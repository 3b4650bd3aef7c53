/*
 * Runs a chain of external programs listed one per line in an .ini file that has this executable's
 * name and sits beside it. Each program is started with two paths, cf_in.tmp and cf_out.tmp in the
 * base directory. When a program writes output, its input is saved as cf_<program name>.tmp and
 * the output becomes the next program's input. Failures are appended to MultiCF.log, and a listed
 * program that is missing is reported in a message box and skipped.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;


namespace MultiCF
{
    class Program
    {
        static string ActivePath;
        static void Main(string[] args)
        {
            string ExecutableName = System.Reflection.Assembly.GetEntryAssembly().Location;
            ExecutableName = Path.GetFileNameWithoutExtension(ExecutableName);
            ActivePath = AppDomain.CurrentDomain.BaseDirectory;
            try
            {
                if (File.Exists(ActivePath + "\\" + ExecutableName + ".ini"))
                {
                    string[] filelines = System.IO.File.ReadAllLines(ActivePath + "\\" + ExecutableName + ".ini");
                    foreach (string line in filelines)
                    {
                        // Each line is a path relative to the base directory, and the order of
                        // lines in the .ini sets the order of the chain.
                        RunCodeFinisher(ActivePath + "\\" + line);
                    }
                }
            }
            catch (Exception ex) { LogError(ex.Message); }

        }
        static void RunCodeFinisher(string CFPath)
        {
            if (File.Exists(CFPath))
            {
                try
                {
                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    startInfo.CreateNoWindow = true;
                    // Deleting old output first means the check below only sees a file written by
                    // this run; File.Delete does not throw when the file is absent.
                    File.Delete(ActivePath + "\\cf_out.tmp");
                    startInfo.FileName = CFPath;
                    startInfo.Arguments = "\"" + ActivePath + "\\cf_in.tmp\" \"" + ActivePath + "\\cf_out.tmp\"";
                    // Waits at most 180000 ms (three minutes); the result is not checked, so a
                    // program that is still running is left running.
                    Process.Start(startInfo).WaitForExit(180000);
                }
                catch (Exception ex) {

                    LogError(CFPath + Environment.NewLine + ex.Message);
                }
                try
                {
                    if (File.Exists(ActivePath + "\\cf_out.tmp"))
                    {
                        // For example, for a line "x.exe" the input that program received is kept
                        // as cf_x.tmp before cf_in.tmp is overwritten.
                        File.Copy(ActivePath + "\\cf_in.tmp", ActivePath + "\\cf_" + System.IO.Path.GetFileNameWithoutExtension(CFPath) + ".tmp", true);
                        File.Copy(ActivePath + "\\cf_out.tmp", ActivePath + "\\cf_in.tmp", true);
                    }
                }
                catch (Exception ex) {
                    LogError("***Error saving cf in/out files***" + Environment.NewLine + ex.Message);
                }
            }
            else
            { MessageBox.Show("Verify file location of " + Path.GetFileName(CFPath) + " \r\n " + CFPath + " ", "File missing"); }
        }
        static void LogError(string msg)
        {
            msg = "" + DateTime.Now + Environment.NewLine + msg;
            System.IO.File.AppendAllText(ActivePath + "\\MultiCF.log", msg);
        }
    }
}
