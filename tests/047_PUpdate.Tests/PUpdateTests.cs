using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Tests.Common;
using Xunit;

namespace PUpdate.Tests {
	public class PUpdateTests {
		static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

		static string NewDir() {
			var dir = Path.Combine(Path.GetTempPath(), "pupdate-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		// A Fennoza install: {app}\Bin holds Dradetor.exe and a PServer.exe that records its arguments.
		static string NewInstall(string root) {
			var bin = Path.Combine(root, "Fennoza", "Bin");
			Directory.CreateDirectory(bin);
			File.WriteAllText(Path.Combine(bin, "Dradetor.exe"), "dradetor");
			File.WriteAllText(Path.Combine(bin, "PUpdate.exe"), "pupdate");
			Recorder(Path.Combine(bin, "PServer.exe"), "server");
			return bin;
		}

		// A script that records its arguments in <name>-args.txt beside it.
		static void Recorder(string exe, string name) {
			File.WriteAllText(exe, "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/" + name + "-args.txt\"\n");
			if (Environment.OSVersion.Platform == PlatformID.Unix)
				Process.Start("chmod", "+x \"" + exe + "\"").WaitForExit();
		}

		// The Dradetor app hands its location over in the environment, as 002's App.UpdateApp does.
		static (int Code, string Output) PUpdate(string cwd, string fennozaLocation, params string[] args) {
			var env = new Dictionary<string, string> {
				["PATH"] = Bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"), ["MONO_IOMAP"] = "all", ["FennozaLocation"] = fennozaLocation
			};
			var (code, output, error) = ExeRunner.Run(Path.Combine(Bin, "PUpdate.exe"), args, cwd, env, timeoutMs: 60000);
			return (code, output + error);
		}

		[Fact]
		public void ApplyUpdatesStopsAppsAndExtractsOnlyIntoKnownFolders() {
			var root = NewDir();
			var bin = NewInstall(root);
			var mcam = Path.Combine(root, "mcam");
			Directory.CreateDirectory(mcam);
			var zip = Path.Combine(root, "upd.zip");
			using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create)) {
				foreach (var name in new[] { @"{app}\Bin\new.txt", @"{#mcam}\cfg.ini", @"{app}\..\evil.txt", @"other\y.txt" })
					using (var w = new StreamWriter(archive.CreateEntry(name).Open()))
						w.Write(name);
			}
			var (code, output) = PUpdate(root, null, "-ApplyUpdates", zip, "-Silent", "-FennozaLocation=" + bin, "-MCAMLocation=" + mcam);
			Assert.True(code == 0, output);
			Assert.Equal("-KillAllApps", File.ReadAllText(Path.Combine(bin, "server-args.txt")).Trim());
			Assert.Equal(@"{app}\Bin\new.txt", File.ReadAllText(Path.Combine(bin, "new.txt")));
			Assert.True(File.Exists(Path.Combine(mcam, "cfg.ini")));
			Assert.False(File.Exists(Path.Combine(root, "evil.txt")));
			Assert.Empty(Directory.GetFiles(root, "y.txt", SearchOption.AllDirectories));
		}

		[Fact]
		public void SilentApplyUpdatesStartsTheEntryApp() {
			var root = NewDir();
			var bin = NewInstall(root);
			var entryApp = Path.Combine(bin, "Fennoza.exe");
			Recorder(entryApp, "entry");
			var zip = Path.Combine(root, "upd.zip");
			using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
				archive.CreateEntry(@"{app}\Bin\new.txt");
			var (code, output) = PUpdate(root, bin, "-ApplyUpdates", zip, "-Silent", "-EntryApp=" + entryApp);
			Assert.True(code == 0, output);
			var started = Path.Combine(bin, "entry-args.txt");
			for (var i = 0; i < 100 && !File.Exists(started); i++)
				System.Threading.Thread.Sleep(100);
			Assert.True(File.Exists(started), output);
		}

		[Fact]
		public void CreatePackingListReadsFilesSectionByModule() {
			var dir = NewDir();
			Directory.CreateDirectory(Path.Combine(dir, "src"));
			foreach (var name in new[] { "a.txt", "x.dat", "y.dat", "tmp.txt" })
				File.WriteAllText(Path.Combine(dir, "src", name), name);
			var script = Path.Combine(dir, "setup.iss");
			File.WriteAllLines(script, new[] {
				"[Setup]", "AppName=Fennoza", "[Files]", ";Tools=2.5",
				"Source: \"src/a.txt\"; DestDir: \"{app}\\Bin\"; Flags: ignoreversion",
				"Source: \"src/*.dat\"; DestDir: \"{app}\\Data\"",
				"Source: \"src/tmp.txt\"; DestDir: \"{tmp}\"",
				"Source: \"src/ext.txt\"; DestDir: \"{app}\"; Flags: external",
				";[END]", "[Run]" });
			var outDir = NewDir();
			var (code, output) = PUpdate(dir, null, "-CreatePackingList", script, outDir, "-Silent");
			Assert.True(code == 0, output);
			Assert.Equal(new[] { ";Version=1", "Tools=2.5", @"{app}\Bin\a.txt", @"{app}\Data\x.dat", @"{app}\Data\y.dat" },
				File.ReadAllLines(Path.Combine(outDir, "PackingList.txt")));
		}

		[Fact]
		public void PackUpdatesZipsChangedModulesAndAlwaysPUpdate() {
			var root = NewDir();
			var bin = NewInstall(root);
			var outDir = NewDir();
			var (code, output) = PUpdate(root, bin, "-PackUpdates", "Fennoza=1.0.0", "-Silent", outDir);
			Assert.True(code == 0, output);
			var zip = output.Split('\n').First(l => l.EndsWith(".zip")).Trim();
			Assert.StartsWith(Path.Combine(outDir, "PUpdate-"), zip);
			using (var archive = ZipFile.OpenRead(zip)) {
				Assert.Equal(new[] { "Manifest.txt", "PUpdate.txt", @"{app}\Bin\PUpdate.exe" }, archive.Entries.Select(e => e.FullName));
			}
			(code, output) = PUpdate(root, bin, "-PackUpdates", "Fennoza=0.9", "-Silent", outDir);
			using (var archive = ZipFile.OpenRead(output.Split('\n').First(l => l.EndsWith(".zip")).Trim())) {
				Assert.Contains(@"{app}\Bin\Dradetor.exe", archive.Entries.Select(e => e.FullName));
			}
		}

		[Fact]
		public void ListPackagesPrintsEmbeddedModules() {
			var (code, output) = PUpdate(Path.GetTempPath(), null, "-ListPackages", "-Silent");
			Assert.Equal(0, code);
			Assert.Equal(new[] { "PUpdate=1.0.0", "Fennoza=1.0.0" }, output.Trim().Split('\n').Select(l => l.Trim()));
		}
	}
}
