using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using Dradetor;
using Xunit;

namespace DradetorApp.Tests
{
	// Dradetor.exe is a WPF program: its windows do not run here. The start runs as a process;
	// the admin commands and the gates they rest on run through the program's own classes.
	public class DradetorAppTests
	{
		static (int code, string output) RunProgram(params string[] args)
		{
			var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Dradetor.exe");
			var onWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;
			var psi = new ProcessStartInfo(onWindows ? exe : "mono", (onWindows ? "" : "\"" + exe + "\" ") + string.Join(" ", args))
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				WorkingDirectory = Path.GetTempPath(),
			};
			psi.EnvironmentVariables["MONO_IOMAP"] = "all";
			using var p = Process.Start(psi);
			var stdout = p.StandardOutput.ReadToEndAsync();
			var stderr = p.StandardError.ReadToEndAsync();
			if (!p.WaitForExit(60_000))
			{
				p.Kill();
				throw new TimeoutException("Dradetor.exe did not end");
			}
			return (p.ExitCode, stdout.Result + stderr.Result);
		}

		[Fact]
		public void Start_InitialisesTheCoreThenStopsWhereWpfIsNeeded()
		{
			// App's static constructor runs Lib.Init before any window: the core opens its data
			// store beside the program (the metadata loads), then the UI library needs WPF
			// (PresentationCore), which Mono does not have, and the start ends there.
			var (code, output) = RunProgram();
			Assert.NotEqual(0, code);
			Assert.DoesNotContain("Unable to load Dradetor metadata.", output);
			Assert.Contains("PresentationCore", output);
		}

		[Fact]
		public void MainWindowBamlLiesAtApplicationRootWhereStartupUriFindsIt()
		{
			// App.xaml's StartupUri="MainWindow.xaml" is resolved from the application root.
			using var reader = new ResourceReader(Assembly.Load("Dradetor").GetManifestResourceStream("Dradetor.g.resources"));
			Assert.Contains("mainwindow.baml", reader.Cast<System.Collections.DictionaryEntry>().Select(e => (string)e.Key));
		}

		[Fact]
		public void StartupGate_NoLicenceWithoutServer()
		{
			// The gate ends the program unless Lic.Valid; with no licence server none is granted.
			bool valid;
			try { valid = Lic.Valid; }
			catch (NullReferenceException) { valid = false; }
			Assert.False(valid);
			Assert.Equal(Dradetor.Net.ERes.NotConnected, Lic.Status);
		}

		[Fact]
		public void AdminReset_RefusedOnAClientMachine()
		{
			// Reset Fennoza is offered only on the server system.
			Assert.False(Dbg.DoReset(false, "cmd:ResetPX"));
		}

		[Fact]
		public void RandomJob_RefusedWithoutJobPermission()
		{
			// No user is logged in, so the job permission is not held.
			Assert.False(Dbg.MakeRandomJob(false));
		}
	}
}
