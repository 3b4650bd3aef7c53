using MetaCAMLib;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace DrateTo.Cmd.CS
{
	public static class MCStartup
	{

		static string sDir;
		public static string MCPath, sTrekExe;

		/// <summary>
		/// Prefers the per-user MetaCAM home; otherwise reads the COM server path from the class
		/// registration, using the 32-bit view on 64-bit Windows. Any failure leaves MCPath unset.
		/// </summary>
		static MCStartup()
		{
			try
			{
				string path = "";
				RegistryKey key = null;
				// get current user location of MC from registry
				key = Registry.CurrentUser.OpenSubKey(@"Software\Metamation\MetaCAM");
				if (key != null)
				{
					path = Path.Combine((string)key.GetValue("Home"), "metacam.exe");
					MCPath = path;
				}

				if (File.Exists(path) == false)
				{
					// check local machine for X86 MC exe
					string str = @"CLSID\{44A73BF9-B0C5-49CE-AA52-FB475FA7FBE6}\LocalServer32";
					if (Environment.Is64BitOperatingSystem)
						str = @"WOW6432Node\CLSID\{44A73BF9-B0C5-49CE-AA52-FB475FA7FBE6}\LocalServer32";

					key = Registry.ClassesRoot;
					key = key.OpenSubKey(str);
					string strPath = (string)key.GetValue("");

					// The registered server command carries a trailing switch after a slash, which
					// is cut off to leave the executable path.
					int index = strPath.LastIndexOf("/");
					if (index != -1)
					{
						// trim the /Automation flag
						strPath = strPath.Substring(0, index).Trim();
					}

					if (File.Exists(strPath))
					{
						MCPath = strPath;
					}
					else
					{
						MCPath = string.Empty;
					}
				}

				ClearEngineLog();
			}
			catch { }
		}

		/// <summary>
		/// Path of executable.
		/// </summary>
		public static string MCExe => MCPath;

		static IaMetaCAM sEngine = null;
		/// <summary>
		/// Retrieves or starts a MetaCAM Engine instance.
		/// </summary>
		public static IaMetaCAM Engine
		{
			get
			{
				try
				{
					IaMetaCAM engine = null;

					// try and hook onto the engine we've already got running...
					string progID = $"MetaCAM.Engine";

					int nInstance = 0;
					Process process;

					// see if the object exist by trying to get the interface of the engine
					try
					{
						sEngine = engine = (IaMetaCAM) COM.GetActiveObject(progID);
						if (engine != null)
							return engine;
					}
					catch (Exception) { } //couldn't find it, ok!

					// at this point, we need to try and start our own engine.  Do that 
					// in a loop until we either get the engine started or we timeout
					process = new Process();
					try
					{
						string mcexe = MCExe;

						if (!File.Exists(mcexe))
							throw new Exception("Unable to connect to MetaCAM.");

						var info = new ProcessStartInfo(mcexe, "-hidden -engine=" + nInstance.ToString())
						{
							WindowStyle = ProcessWindowStyle.Minimized
						};
						process = Process.Start(info);
						process.WaitForInputIdle();

						for (var i = 0; i < 10; i++)
						{
							Wait(50 + (i * 25));
							// see if the object exist by trying to get the interface of the engine
							try
							{
								sEngine = engine = (IaMetaCAM) COM.GetActiveObject(progID);
								// Hook is established...
								break;
							}
							catch (Exception) { }
						}
					}
					catch (Exception) { } // Can't start an engine...

					// set the engine log to a central location so logs don't get "lost"
					var logFile = Path.Combine(Dir, $"mcamengine{nInstance}.log");

					// clear the log file so we don't send the user a bunch of old logs
					try
					{
						File.Delete(logFile);
						if (File.Exists(logFile) == false)
							File.OpenWrite(logFile).Dispose();
					}
					catch { }

					// configure additional information in the engine
					if (engine != null)
					{
						engine.SetErrorLog(logFile, 0);

						// minimize the view
						if (process != null)
							process.MainWindowHandle.ShowWindow((int)EWinStyle.ShowMinNoActivate);

						// show the Engine
						engine.Show(0);
						engine.Wait(100);
					}

					return engine;
				}
				catch
				{
					return null;
				}
			}
		}

		/// <summary>
		/// Sleeps, then pings the engine and recurses into its system helper; errors end the chain
		/// silently.
		/// </summary>
		public static void Wait(this IaMetaCAM mcam, int ms = 10)
		{
			Wait(ms);

			if (mcam != null)
			{
				try
				{
					mcam.IsReady();
					Wait((IaMetaCAM)mcam.GetSysHelper(), 10);
				}
				catch { }
			}
		}

		static void Wait(int ms)
		{
			Thread.Sleep(ms);
		}

		public enum EWinStyle : int
		{
			Hide = 0,
			Show = 1,
			ShowMinNoActivate = 7
		}


		/// <summary>
		/// Returns early when no executable path was found, since there is no folder to search.
		/// </summary>
		static void ClearEngineLog()
		{
			if (MCPath is null)
				return;

			var folder = Path.GetDirectoryName(MCPath);
			var files = Directory.EnumerateFiles(folder, $"*.engine.*");
			foreach (var file in files)
			{
				try { File.Delete(file); } catch { }
			}
		}

		public static void ResaveLayout(string file, int unit, string nc, string repfile, string lttpage)
		{
			// Passes the NC file as a bare name when it sits in the layout's folder, otherwise as
			// a full path.
			string TrimDir(string filename, string dir)
			{
				if (Path.GetDirectoryName(filename).EqualsIC(dir))
					return Path.GetFileName(filename);
				return filename;
			}

			const string cmd = @"RESAVELYT";
			var dir = Path.GetDirectoryName(file);
			if (nc.IsBlank() is false)
				nc = TrimDir(nc, dir);

			TrekExec(
				cmd,
				unit,
				file,
				nc,
				repfile,
				lttpage
			);
		}

		static bool TrekExec(params object[] args)
		{
			string strArgs = "";
			// Every argument is wrapped in double quotes with inner quotes backslash-escaped; null
			// becomes an empty quoted string.
			if (args.IsBlank() == false)
				args.ForEach(a => strArgs += $"\"{a?.ToString().Replace("\"", "\\\"")}\" ");

			var proc = TrekExec(strArgs);
			proc.WaitForExit();
			// Blocks until trek exits; true only for the specific BadKeywordOptions exit code.
			return proc.ExitCode == (int)Exit.BadKeywordOptions;
		}

		internal static Process TrekExec(string args)
		{
			int nEngine = 101;
			args += $" -engine={nEngine}";
			return Process.Start(new ProcessStartInfo(TrekExe, args)
			{
				CreateNoWindow = true,
				WindowStyle = ProcessWindowStyle.Hidden,
				UseShellExecute = true,
			});
		}

		/// <summary>
		/// Path of Trek.exe
		/// </summary>
		public static string TrekExe
		{
			get
			{
				if (sTrekExe is not null)
					return sTrekExe;

				// An empty result is cached too, so a later change to MCPath is not picked up.
				if (MCExe.IsBlank())
				{
					sTrekExe = "";
					return sTrekExe;
				}

				sTrekExe = Path.Combine(Path.GetDirectoryName(MCExe), "trek.exe");
				return sTrekExe;
			}
		}

		public static string Dir => sDir ?? (sDir = Path.GetDirectoryName(MCExe));
	}
}
