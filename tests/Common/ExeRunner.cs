using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Tests.Common
{
	/// <summary>Runs a program of the build and waits for it: X.exe on Windows, mono X.exe elsewhere.</summary>
	internal static class ExeRunner
	{
		/// <summary>
		/// Runs <paramref name="exe"/> (a file name is taken from the test output folder) with each of
		/// <paramref name="args"/> quoted. <paramref name="env"/> values are set over the inherited environment;
		/// <paramref name="stdin"/>, when given, is written to the program's input, which is then closed.
		/// <paramref name="display"/> runs it under xvfb-run off Windows (WinForms programs need a display).
		/// A program still running after <paramref name="timeoutMs"/> is killed and a TimeoutException thrown.
		/// Mono now and then cannot open the display xvfb-run made, so such a run is started again, at most twice.
		/// </summary>
		public static (int ExitCode, string Output, string Error) Run(string exe, string[] args = null, string workDir = null,
			IDictionary<string, string> env = null, string stdin = null, int timeoutMs = 30000, bool display = false)
		{
			for (int tries = 1; ; tries++)
			{
				var r = RunOnce(exe, args, workDir, env, stdin, timeoutMs, display);
				if (!display || r.ExitCode == 0 || tries == 3 || !r.Error.Contains("Could not open display"))
					return r;
			}
		}

		private static (int ExitCode, string Output, string Error) RunOnce(string exe, string[] args, string workDir,
			IDictionary<string, string> env, string stdin, int timeoutMs, bool display)
		{
			exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe);
			var line = string.Join(" ", Array.ConvertAll(args ?? new string[0], a => "\"" + a + "\""));
			var file = exe;
			if (Environment.OSVersion.Platform != PlatformID.Win32NT)
			{
				line = "\"" + exe + "\" " + line;
				file = "mono";
				if (display)
				{
					line = "-a mono " + line;
					file = "xvfb-run";
				}
			}
			var psi = new ProcessStartInfo(file, line)
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				RedirectStandardInput = stdin != null,
				CreateNoWindow = true,
			};
			if (workDir != null)
				psi.WorkingDirectory = workDir;
			if (env != null)
				foreach (var pair in env)
					psi.EnvironmentVariables[pair.Key] = pair.Value;
			using (var p = Process.Start(psi))
			{
				var output = p.StandardOutput.ReadToEndAsync();
				var error = p.StandardError.ReadToEndAsync();
				if (stdin != null)
				{
					try
					{
						p.StandardInput.Write(stdin);
						p.StandardInput.Close();
					}
					catch (IOException) { } // it ended without reading its input
				}
				if (!p.WaitForExit(timeoutMs) || !Task.WaitAll(new Task[] { output, error }, timeoutMs))
				{
					try { p.Kill(); } catch (InvalidOperationException) { }
					throw new TimeoutException(Path.GetFileName(exe) + " did not finish within " + timeoutMs + " ms");
				}
				return (p.ExitCode, output.Result, error.Result);
			}
		}
	}
}
