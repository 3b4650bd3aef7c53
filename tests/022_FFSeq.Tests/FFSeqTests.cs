using System;
using System.IO;
using Tests.Common;
using Xunit;

namespace FFSeq.Tests
{
	public class FFSeqTests
	{
		static string TempDir()
		{
			var dir = Path.Combine(Path.GetTempPath(), "ffseq-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		[Fact]
		public void StitchCuts_WithoutLicence_ReportTheLicenceErrorAndWriteNothing()
		{
			var dir = TempDir();
			var dxf = Path.Combine(dir, "holes.dxf");
			// A 100 x 50 plate with one 8 x 8 square hole.
			File.WriteAllText(dxf, string.Join("\r\n",
				"0", "SECTION", "2", "ENTITIES",
				"0", "LINE", "8", "0", "10", "0", "20", "0", "11", "100", "21", "0",
				"0", "LINE", "8", "0", "10", "100", "20", "0", "11", "100", "21", "50",
				"0", "LINE", "8", "0", "10", "100", "20", "50", "11", "0", "21", "50",
				"0", "LINE", "8", "0", "10", "0", "20", "50", "11", "0", "21", "0",
				"0", "LWPOLYLINE", "8", "0", "90", "4", "70", "1", "10", "20", "20", "21", "10", "28", "20", "21",
				"10", "28", "20", "29", "10", "20", "20", "29",
				"0", "ENDSEC", "0", "EOF") + "\r\n");
			var outFile = Path.Combine(dir, "stitch.txt");

			var (code, _, error) = ExeRunner.Run("FFSeq.exe", new[] { "-", dxf, outFile, "20" }, workDir: dir);

			// No licence here: the engine's Permit refuses at FX.Init; Main shows the error and returns 0.
			Assert.Equal(0, code);
			Assert.Contains("Flux.Permit", error);
			Assert.False(File.Exists(outFile));
		}

		[Fact]
		public void WrongArgumentCount_PrintsTheBannerAndFails()
		{
			var (code, output, _) = ExeRunner.Run("FFSeq.exe", new[] { "-", "part.dxf", "out.txt" });

			Assert.NotEqual(0, code);
			Assert.StartsWith("FFSeq Build 12. Fast Flux Sequencer for stitch cutting.", output);
		}
	}
}
