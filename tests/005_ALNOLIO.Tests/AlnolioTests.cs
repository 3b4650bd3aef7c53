using System;
using System.IO;
using Tests.Common;
using Xunit;

namespace ALNOLIO.Tests {
	public class AlnolioTests {
		const string Request = @"{
  ""Id"": ""N42"",
  ""SymbolParts"": [
    { ""SymbolPath"": ""C:\\parts\\Bracket.sym"", ""Quantity"": ""3"", ""Priority"": 1, ""NestOrientationPermitted"": 5 },
    { ""SymbolPath"": ""C:\\parts\\TestTeil1.sym"", ""Quantity"": 1, ""Priority"": 5, ""NestOrientationPermitted"": 0 },
    { ""SymbolPath"": ""C:\\parts\\Plate.sym"", ""Quantity"": 2, ""Priority"": 9, ""NestOrientationPermitted"": 4 }
  ],
  ""Sheets"": { ""ProjectSheets"": [ { ""Material"": ""S235"" } ] },
  ""Machines"": { ""MachineConfigurations"": [ { ""Machine"": ""L1"", ""Thickness"": ""2.5"", ""Strategies"": [ ""Fast"" ] } ] }
}";

		static string NewDir() {
			var dir = Path.Combine(Path.GetTempPath(), "alnolio-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		static (int Code, string Output) Run(params string[] args) {
			var (code, output, _) = ExeRunner.Run("ALNOLIO.Cmd.exe", args, timeoutMs: 60000);
			return (code, output);
		}

		[Fact]
		public void PreImportWritesPartListAndCopiesDrawings() {
			var src = NewDir();
			var json = Path.Combine(src, "request.json");
			File.WriteAllText(json, Request);
			File.WriteAllText(Path.Combine(src, "Bracket.dxf"), "0\nEOF\n");
			var outDir = NewDir();
			var (code, output) = Run("PreImport", json, outDir);
			var csv = Path.Combine(outDir, "N42.csv");
			Assert.Equal(0, code);
			Assert.Equal(csv, output.Trim());
			Assert.Equal(new[] {
				"Partname,Quantity,Customer,Priority,RawMaterial,Rotate",
				"Bracket,3,Example Customer,Urgent,S235,180",
				"Plate,2,Example Customer,Low,S235,0" }, File.ReadAllLines(csv));
			Assert.True(File.Exists(Path.Combine(outDir, "Bracket.dxf")));
		}

		[Fact]
		public void MachineStrategiesAndRefusals() {
			var json = Path.Combine(NewDir(), "request.json");
			File.WriteAllText(json, Request);
			var (code, output) = Run("PreImport", "-MachineStratergy", json);
			Assert.Equal(0, code);
			Assert.Contains("\"Strategies\":[\"Fast\"]", output);
			File.WriteAllText(json, "{ not json");
			Assert.Equal(6, Run("PreImport", json, NewDir()).Code);
			Assert.Equal(3, Run("PreImport", json).Code);
			Assert.Equal(3, Run("Nothing").Code);
			var version = Run("Version").Output.Split('\n');
			Assert.Equal("PreImport=json", version[1].Trim());
		}

		[Fact]
		public void PreImportOfMissingJson_ReturnsInvalidDataCode() {
			var (code, output) = Run("PreImport", Path.Combine(NewDir(), "missing.json"), NewDir());
			Assert.Equal(6, code);
			Assert.Equal("", output.Trim());
		}
	}
}
