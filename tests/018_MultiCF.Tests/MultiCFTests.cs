using System;
using System.Collections.Generic;
using System.IO;
using Tests.Common;
using Xunit;

namespace MultiCF.Tests
{
	public class MultiCFTests
	{
		readonly string dir;

		public MultiCFTests()
		{
			// MultiCF works beside its own exe, so each test runs a copy in a fresh folder.
			dir = Path.Combine(Path.GetTempPath(), "multicf-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			foreach (var exe in new[] { "MultiCF.exe", "UpperCaseCF.exe" })
				File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe), Path.Combine(dir, exe));
		}

		void Run() =>
			Assert.Equal(0, ExeRunner.Run(Path.Combine(dir, "MultiCF.exe"), null, Path.GetTempPath(), new Dictionary<string, string> { ["MONO_IOMAP"] = "all" }).ExitCode);

		string FileIn(string name) => Path.Combine(dir, name);

		[Fact]
		public void Run_ChainsHelpersFromIniOverCfIn()
		{
			File.WriteAllLines(FileIn("MultiCF.ini"), new[] { "UpperCaseCF.exe" });
			File.WriteAllText(FileIn("cf_in.tmp"), "n10 g01 x5");
			File.WriteAllText(FileIn("cf_out.tmp"), "stale");

			Run();

			Assert.Equal("N10 G01 X5", File.ReadAllText(FileIn("cf_in.tmp")));
			Assert.Equal("N10 G01 X5", File.ReadAllText(FileIn("cf_out.tmp")));
			Assert.Equal("n10 g01 x5", File.ReadAllText(FileIn("cf_UpperCaseCF.tmp")));
		}

		[Fact]
		public void Run_WithoutIniLeavesFilesAlone()
		{
			File.WriteAllText(FileIn("cf_in.tmp"), "n10");

			Run();

			Assert.Equal("n10", File.ReadAllText(FileIn("cf_in.tmp")));
			Assert.False(File.Exists(FileIn("cf_out.tmp")));
		}

		[Fact]
		public void Run_HelperWithoutOutputKeepsInputAndNoBackup()
		{
			// The helper fails (no cf_in.tmp to read), so it writes no cf_out.tmp and nothing is copied.
			File.WriteAllLines(FileIn("MultiCF.ini"), new[] { "UpperCaseCF.exe" });
			File.WriteAllText(FileIn("cf_out.tmp"), "stale");

			Run();

			Assert.False(File.Exists(FileIn("cf_out.tmp")));
			Assert.False(File.Exists(FileIn("cf_UpperCaseCF.tmp")));
		}
	}
}
