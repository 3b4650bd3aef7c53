using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Excel.Cmd;
using Tests.Common;
using Xunit;

namespace Excel.Cmd.Tests {
	public class ExcelCmdTests {
		static string NewDir() {
			var dir = Path.Combine(Path.GetTempPath(), "excelcmd-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		static (int Code, string Output) Run(params string[] args) {
			var (code, output, _) = ExeRunner.Run("Excel.Cmd.exe", args, timeoutMs: 60000);
			return (code, output);
		}

		// A workbook as a spreadsheet program saves it: one sheet per (name, rows), cells as inline text or numbers.
		static string MakeXlsx(string dir, params (string Name, object[][] Rows)[] sheets) {
			var file = Path.Combine(dir, "parts.xlsx");
			using (var zip = ZipFile.Open(file, ZipArchiveMode.Create)) {
				void Put(string name, string text) {
					using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(text);
				}
				const string ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
				const string rns = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
				const string pns = "http://schemas.openxmlformats.org/package/2006/relationships";
				Put("[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
					"<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
					"<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>" +
					string.Concat(sheets.Select((s, i) => $"<Override PartName=\"/xl/worksheets/sheet{i + 1}.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>")) +
					"</Types>");
				Put("_rels/.rels", $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"{pns}\"><Relationship Id=\"rId1\" Type=\"{rns}/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
				Put("xl/workbook.xml", $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><workbook xmlns=\"{ns}\" xmlns:r=\"{rns}\"><sheets>" +
					string.Concat(sheets.Select((s, i) => $"<sheet name=\"{s.Name}\" sheetId=\"{i + 1}\" r:id=\"rId{i + 1}\"/>")) + "</sheets></workbook>");
				Put("xl/_rels/workbook.xml.rels", $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"{pns}\">" +
					string.Concat(sheets.Select((s, i) => $"<Relationship Id=\"rId{i + 1}\" Type=\"{rns}/worksheet\" Target=\"worksheets/sheet{i + 1}.xml\"/>")) + "</Relationships>");
				for (int i = 0; i < sheets.Length; i++) {
					var rows = sheets[i].Rows.Select((r, y) => $"<row r=\"{y + 1}\">" + string.Concat(r.Select((v, x) =>
						v == null ? "" : v is string s ? $"<c r=\"{(char)('A' + x)}{y + 1}\" t=\"inlineStr\"><is><t>{s}</t></is></c>"
							: $"<c r=\"{(char)('A' + x)}{y + 1}\"><v>{Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)}</v></c>")) + "</row>");
					Put($"xl/worksheets/sheet{i + 1}.xml", $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><worksheet xmlns=\"{ns}\"><sheetData>{string.Concat(rows)}</sheetData></worksheet>");
				}
			}
			return file;
		}

		static Type ProgramType => typeof(CSVParser).Assembly.GetType("Excel.Cmd.Program");

		// The PreImport job as Main runs it once the Dradetor library has started (InitFennozaAPI): the tool's
		// config, then DoMapping with the command line's arguments after the operation.
		static bool DoMapping(params string[] args) =>
			(bool)ProgramType.GetMethod("DoMapping", BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(List<string>) }, null)
				.Invoke(null, new object[] { args.ToList() });

		[Fact]
		public void PreImportPastTheLibraryStartWritesTheJobCsvWithTheFirstSavedMapThatFits() {
			var dir = NewDir();
			var cwd = Environment.CurrentDirectory;
			Environment.CurrentDirectory = dir; // with the library not started the data folder is unset: Roaming lies under the current folder
			try {
				var config = Dradetor.API.Config.Get("ExcelCmd");
				ProgramType.GetField("Config").SetValue(null, config);
				File.WriteAllText(Path.Combine(config.Roaming, "mapping.json"),
					"{\"FileVersion\":1,\"Maps\":[" +
					"{\"Name\":\"Other\",\"ImportType\":1,\"SchemaFlag\":2,\"KVPairs\":{\"PartName\":\"Teil\",\"Qty\":\"Anzahl\"}}," +
					"{\"Name\":\"Shop\",\"ImportType\":1,\"SchemaFlag\":1,\"KVPairs\":{\"PartName\":\"Part\",\"Qty\":\"Count\",\"Material\":\"Metal\",\"Customer\":\"Client\"}}]}");
				var src = Path.Combine(dir, "order.csv");
				File.WriteAllText(src, "Note,Client,Part,DueDate,Count,Metal\nx,ACME,A1,2026-12-20,5,S235-2\ny,Bolt,B2,2026-12-21,3,AL-1.5\n");
				var outCsv = Path.Combine(dir, "order.job.csv");
				Assert.True(DoMapping(src, outCsv, "false", "false")); // not silent: a missing map fails on the window here instead of ending the process
				// Columns in schema order; DueDate is taken by its header name; the short map names RawMaterial.
				Assert.Equal(new[] {
					"PartName,Quantity,DueDate,RawMaterial,Customer",
					"A1,5,2026-12-20,S235-2,ACME",
					"B2,3,2026-12-21,AL-1.5,Bolt" }, File.ReadAllLines(outCsv));
			}
			finally {
				Environment.CurrentDirectory = cwd;
			}
		}

		[Fact]
		public void PreImport_QuotesAValueThatHoldsAComma() {
			var dir = NewDir();
			var cwd = Environment.CurrentDirectory;
			Environment.CurrentDirectory = dir;
			try {
				var config = Dradetor.API.Config.Get("ExcelCmd");
				ProgramType.GetField("Config").SetValue(null, config);
				File.WriteAllText(Path.Combine(config.Roaming, "mapping.json"),
					"{\"FileVersion\":1,\"Maps\":[{\"Name\":\"Shop\",\"ImportType\":1,\"SchemaFlag\":1,\"KVPairs\":{\"PartName\":\"Part\",\"Qty\":\"Count\",\"Material\":\"Metal\",\"Customer\":\"Client\"}}]}");
				var src = Path.Combine(dir, "order.csv");
				File.WriteAllText(src, "Client,Part,Count,Metal\n\"ACME, Inc\",A1,5,S235-2\n");
				var outCsv = Path.Combine(dir, "order.job.csv");
				Assert.True(DoMapping(src, outCsv, "false", "false"));
				Assert.Equal("A1,5,S235-2,\"ACME, Inc\"", File.ReadAllLines(outCsv)[1]);
			}
			finally {
				Environment.CurrentDirectory = cwd;
			}
		}

		[Fact]
		public void SourceWithoutRowsIsInvalidData() {
			var dir = NewDir();
			var src = Path.Combine(dir, "empty.csv");
			File.WriteAllText(src, "Part,Qty\n\n");
			Assert.False(DoMapping(src, Path.Combine(dir, "out.csv")));
			Assert.Equal(6, (int)ProgramType.GetField("AppCmdCode").GetValue(null)); // InvalidOrDamagedData
		}

		[Fact]
		public void VersionListsWhatItImports() {
			var (code, output) = Run("Version");
			Assert.Equal(0, code);
			var lines = output.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
			Assert.Equal(new[] { "PreImport=xls,xlsx,csv", "ImportTypes=job" }, lines.Skip(1));
		}

		[Fact]
		public void PingSucceedsAndUnknownOperationIsRefused() {
			Assert.Equal(0, Run("Ping").Code);
			Assert.Equal(3, Run("Convert").Code);
		}

		[Fact]
		public void PreImportStopsWhereTheDradetorLibraryStarts() {
			// Every PreImport first starts the Dradetor API (Lib.Init): it loads the Dradetor metadata from the data
			// store beside the tool, then starts the WPF UI, which Mono cannot load: the tool reports the failure
			// (exit 4) and writes nothing.
			var dir = NewDir();
			var src = Path.Combine(dir, "order.csv");
			File.WriteAllText(src, "Part,Count,Metal,Thk\nA1,5,Steel,2\n");
			var outCsv = Path.Combine(dir, "out.csv");
			var (code, output) = Run("PreImport", src, outCsv, "false", "true");
			Assert.DoesNotContain("Unable to load Dradetor metadata.", output);
			Assert.Contains("PresentationCore", output);
			Assert.Equal(4, code);
			Assert.False(File.Exists(outCsv));
		}

		[Fact]
		public void CsvSourceIsReadFromItsFirstNonBlankLine() {
			var src = Path.Combine(NewDir(), "order.csv");
			File.WriteAllText(src, "\n  \nPart, \"Qty\",Material'\nA1,5,'Steel, S235'\n\nB2,3,Alu,extra\n");
			var dt = CSVParser.Load(src);
			Assert.Equal(new[] { "Part", "Qty", "Material", "Column1" }, dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
			Assert.Equal(2, dt.Rows.Count);
			Assert.Equal("Steel, S235", dt.Rows[0]["Material"]);
			Assert.Equal("extra", dt.Rows[1][3]);
		}

		[Fact]
		public void WorkbookFirstSheetIsReadThroughTheSpreadsheetProvider() {
			// The sheet list comes back sorted by name, as the Access engine lists it; the tool takes the first.
			var file = MakeXlsx(NewDir(),
				("Parts", new[] {
					new object[] { "Part", "Qty", "Material", "Thickness" },
					new object[] { "A1", 5, "Steel", 2.5 },
					new object[] { "B2", 3, "Alu", 1 } }),
				("Zettel", new[] { new object[] { "Note" }, new object[] { "x" } }));
			try {
				Assert.True(Spreadsheet.IsDriverInstalled(file));
				var sheet = Spreadsheet.GetSchema(file).GetSheetName();
				Assert.Equal("Parts$", sheet);
				var dt = Spreadsheet.LoadSheet(file, sheet);
				Assert.Equal(new[] { "Part", "Qty", "Material", "Thickness" }, dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
				Assert.Equal(2, dt.Rows.Count);
				Assert.Equal("A1", dt.Rows[0]["Part"]);
				Assert.Equal(2.5, dt.Rows[0]["Thickness"]);
			}
			finally {
				typeof(Spreadsheet).GetMethod("CloseConnection", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
			}
		}

		[Fact]
		public void DamagedWorkbookFailsTheDriverConnectionAndAGoodOneOpensAfterIt() {
			var dir = NewDir();
			var broken = Path.Combine(dir, "broken.xlsx");
			File.WriteAllText(broken, "not a workbook");
			var file = MakeXlsx(dir, ("Parts", new[] { new object[] { "Part", "Qty" }, new object[] { "A1", 5 } }));
			try {
				Assert.False(Spreadsheet.IsDriverInstalled(broken));
				Assert.True(Spreadsheet.IsDriverInstalled(file));
			}
			finally {
				typeof(Spreadsheet).GetMethod("CloseConnection", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
			}
		}

		[Fact]
		public void MappedColumnsComeInSchemaOrderWithRawMaterialForShortMaps() {
			// A map without Thickness (Short) names the material column RawMaterial, as the job import reads it.
			var prog = ProgramType;
			prog.GetField("MapKVPairs").SetValue(null, new Dictionary<string, string> {
				["Customer"] = "Client", ["Material"] = "Metal", ["Qty"] = "Count", ["PartName"] = "Part" });
			var flag = prog.GetProperty("ESchema");
			flag.SetValue(null, ESchemaFlag.Short);
			var (header, columns) = ((string, List<string>))prog.GetMethod("GetOrderedResult").Invoke(null, null);
			Assert.Equal("PartName,Quantity,RawMaterial,Customer", header);
			Assert.Equal(new[] { "Part", "Count", "Metal", "Client" }, columns);
			flag.SetValue(null, ESchemaFlag.Complete);
			Assert.Equal("PartName,Quantity,Material,Customer", ((ValueTuple<string, List<string>>)prog.GetMethod("GetOrderedResult").Invoke(null, null)).Item1);
		}
	}
}
