using System;
using System.Collections.Generic;
using System.IO;
using Tests.Common;
using Xunit;

namespace SolroViaTests
{
	public class SolroViaTests
	{
		// Runs SolroVia.exe <cf_in> <cf_out> as MetaCAM does after posting (under Xvfb off Windows).
		static string RunFinisher(params string[] codeLines)
		{
			string bin = Path.GetDirectoryName(new Uri(typeof(SolroViaTests).Assembly.CodeBase).LocalPath);
			string dir = Path.Combine(Path.GetTempPath(), "SolroViaTests_" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			string cfin = Path.Combine(dir, "cf_in.txt"), cfout = Path.Combine(dir, "cf_out.txt");
			File.WriteAllLines(cfin, codeLines);
			var run = ExeRunner.Run(Path.Combine(bin, "SolroVia.exe"), new[] { cfin, cfout }, env: new Dictionary<string, string> { ["MONO_IOMAP"] = "all" }, timeoutMs: 60000, display: true);
			Assert.Equal(0, run.ExitCode);
			return File.Exists(cfout) ? File.ReadAllText(cfout) : null;
		}

		[Fact]
		public void BusBar_SortsPartBlocksByPartDXDescending()
		{
			string output = RunFinisher(
				"00000001 %",
				"00000002 O1000 (HEADER)",
				"00000003 .PRT PART-A",
				"00000004 12.5",
				"00000005 G00 X1 Y1",
				"00000006 (-Bus Brake)",
				"00000007 .PRT PART-B",
				"00000008 30",
				"00000009 G00 X2 Y2",
				"00000010 (-Bus Brake)",
				"00000011 .PRT PART-C",
				"00000012 20",
				"00000013 G00 X3 Y3",
				"00000014 (-Bus Brake)");
			string[] lines = output.Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
			Assert.Equal(new[] { "%", "O1000 (HEADER)", ".PRT PART-B", "30", "G00 X2 Y2", "(-Bus Brake)",
				".PRT PART-C", "20", "G00 X3 Y3", "(-Bus Brake)", ".PRT PART-A", "12.5", "G00 X1 Y1", "(-Bus Brake)" },
				Array.ConvertAll(lines, l => l.Substring(9)));
		}

		[Fact]
		public void BusBar_KeepsLinesAfterTheLastPartAtTheEnd()
		{
			string output = RunFinisher(
				"00000001 %",
				"00000002 .PRT PART-A",
				"00000003 12.5",
				"00000004 G00 X1 Y1",
				"00000005 (-Bus Brake)",
				"00000006 .PRT PART-B",
				"00000007 30",
				"00000008 G00 X2 Y2",
				"00000009 (-Bus Brake)",
				"00000010 M30");
			string[] lines = output.Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
			Assert.Equal(new[] { "%", ".PRT PART-B", "30", "G00 X2 Y2", "(-Bus Brake)",
				".PRT PART-A", "12.5", "G00 X1 Y1", "(-Bus Brake)", "M30" },
				Array.ConvertAll(lines, l => l.Substring(9)));
		}

		[Fact]
		public void XYSwap_KeepsBothGWordsOfALine()
		{
			// The swap step is picked by a fixed finisher type in the program, so it is driven directly.
			var type = typeof(SolroVia.Form1).Assembly.GetType("SolroVia.ValdanoSwapXY_Slice");
			object swap = Activator.CreateInstance(type);
			string cfout = Path.Combine(Path.GetTempPath(), "SolroViaTests_" + Guid.NewGuid().ToString("N") + ".txt");
			type.GetField("CODELIST").SetValue(swap, new List<string> { "00000001 ;START_TEXT", "00000002 N10G01G41X5Y2", "00000003 ;STOP_TEXT" });
			type.GetField("CFOUT").SetValue(swap, cfout);
			type.GetMethod("StartXYSwap").Invoke(swap, null);
			Assert.Equal("00000000 N10G01G41X-2Y5", File.ReadAllLines(cfout)[1]);
		}

		[Fact]
		public void BusBar_WritesNothingWithoutBusBrakeMarker()
		{
			Assert.Null(RunFinisher("00000001 %", "00000002 .PRT PART-A", "00000003 12.5", "00000004 M30"));
		}
	}
}
