using System;
using System.IO;
using Tests.Common;
using Xunit;

namespace VSeriesCF.Tests
{
	public class CodeFinisherTests
	{
		static int Run(out string output, params string[] args)
		{
			int code;
			(code, output, _) = ExeRunner.Run("VSeriesCF.Cmd.CF.exe", args);
			return code;
		}

		static string TempDir()
		{
			var dir = Path.Combine(Path.GetTempPath(), "vseriescf-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		[Fact]
		public void CodeFinish_RemapsAndInsertsHeadAfterG72()
		{
			var dir = TempDir();
			var inFile = Path.Combine(dir, "p.nc");
			var outFile = Path.Combine(dir, "p.nc.out");
			File.WriteAllLines(inFile, new[] { "%", "N1 G27 X10 G72 H1 Y5", "N2 G27 X1", "N3 G72 Y2", "M30" });

			var rc = Run(out _, "CodeFinish", "-IAxis=2:0:1", inFile, outFile);

			Assert.Equal(0, rc);
			Assert.Equal(new[] { "%", "N1 G27 X10 G72 H0 Y5", "N2 G27 X1 G72 H2", "N3 G72 H2 Y2", "M30" }, File.ReadAllLines(outFile));
		}

		[Fact]
		public void CodeFinish_G27OrG72AsLastToken_GetsTheHead()
		{
			var dir = TempDir();
			var inFile = Path.Combine(dir, "p.nc");
			var outFile = Path.Combine(dir, "p.nc.out");
			File.WriteAllLines(inFile, new[] { "N1 X10 G27", "N2 Y2 G72" });

			Assert.Equal(0, Run(out _, "CodeFinish", "-IAxis=2:0:1", inFile, outFile));
			Assert.Equal(new[] { "N1 X10 G27 G72 H2", "N2 Y2 G72 H2" }, File.ReadAllLines(outFile));
		}

		[Fact]
		public void CodeFinish_WithoutIAxisCopiesUnchanged()
		{
			var dir = TempDir();
			var inFile = Path.Combine(dir, "p.nc");
			var outFile = Path.Combine(dir, "p.nc.out");
			File.WriteAllLines(inFile, new[] { "N1 G27 X10 G72 H1 Y5" });

			Assert.Equal(0, Run(out _, "codefinish", inFile, outFile));
			Assert.Equal(File.ReadAllLines(inFile), File.ReadAllLines(outFile));
		}

		[Fact]
		public void Version_PrintsProtocolVersionAndKind()
		{
			Assert.Equal(0, Run(out var output, "Version"));
			Assert.Equal(new[] { "2", "CodeFinish=Bend" }, output.Trim().Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries));
		}

		[Fact]
		public void Ping_DescribesIAxisOption()
		{
			Assert.Equal(0, Run(out var output, "Ping"));
			Assert.Equal("IAxis,I-Axis (0:1:2),string,=0:1:2", output.Trim());
		}

		[Fact]
		public void UnknownCommand_ExitsWithUnsupportedCommand()
		{
			Assert.Equal(3, Run(out _, "Finish"));
		}

		[Fact]
		public void MissingInput_ExitsWithUnknownError()
		{
			var dir = TempDir();
			Assert.Equal(4, Run(out var output, "CodeFinish", "-IAxis=0:1:2", Path.Combine(dir, "none.nc"), Path.Combine(dir, "o.nc")));
			Assert.StartsWith("Error: ", output);
		}
	}
}
