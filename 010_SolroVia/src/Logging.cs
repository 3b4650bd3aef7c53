/*
 * Base class that appends timestamped entries to a log file beside the executable and can keep a
 * copy of the input file named by the first command-line argument.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace SolroVia
{
	public abstract class Logging
	{
		public string LOGFILE = Application.StartupPath + "\\CF_Log.txt";
		public object logLock = new object();
		private string CFIN = string.Empty;

		public Logging()
		{
			// Writes the header only when the file is new, so existing entries are kept.
			if (!File.Exists(LOGFILE))
				File.AppendAllText(LOGFILE, "CODE FINISHER LOG FILE" + Environment.NewLine);
		}

		public bool LogMessage(string Msg, bool CreateCFINCopy)
		{
			try
			{
				lock (logLock)
				{
					var arr = Environment.GetCommandLineArgs();

					// Element 1 of the command line arguments is the cf_in file, which the copy
					// below keeps.
					if (arr.Length > 1)
						CFIN = arr[1];

					var dt = DateTime.Now;
					// The same stamp goes into the log and into the copy's file name, so it uses
					// hyphens and spaces rather than characters that file names reject.
					var newDTfmt = dt.ToString(" yyyy-MMMM-dd  hh-mm-ss.ff");
					var loc = Process.GetCurrentProcess().MainModule.FileName;

					File.AppendAllText(LOGFILE, newDTfmt + Environment.NewLine + Path.GetFileName(loc) + Environment.NewLine + Msg + Environment.NewLine);

					if(CreateCFINCopy)
						File.Copy(CFIN, CFIN.Replace("cf_in", "cf_in" + newDTfmt));

					return true;
				}				
			}
			catch (Exception e)
			{
				MessageBox.Show(e.Message);
				return false;
			}				
		}
	}

}
