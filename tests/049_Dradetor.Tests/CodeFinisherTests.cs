using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Tests.Common;
using Xunit;

namespace JalnoVel.Cmd.CF.Tests
{
	public class CodeFinisherTests
	{
		static int Run(out string output, params string[] args)
		{
			int code;
			(code, output, _) = ExeRunner.Run("JalnoVel.Cmd.CF.exe", args);
			return code;
		}

		readonly string dir, att, rep, package, outFile;

		public CodeFinisherTests()
		{
			dir = Path.Combine(Path.GetTempPath(), "jalnovel-" + Guid.NewGuid().ToString("N"));
			att = Path.Combine(dir, "att");
			rep = Path.Combine(dir, "rep");
			Directory.CreateDirectory(att);
			Directory.CreateDirectory(rep);
			package = Path.Combine(dir, "P1.bpz");
			outFile = package + ".out";
			using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
			using (var w = new StreamWriter(zip.CreateEntry("program.xml").Open()))
				w.Write("<program/>");
			File.WriteAllText(Path.Combine(att, "P1.png"), "png");
			File.WriteAllText(Path.Combine(att, "P1.doc"), "doc");
			File.WriteAllText(Path.Combine(att, "P2.png"), "other");
			File.WriteAllText(Path.Combine(rep, "P1.pdf"), "pdf");
		}

		string[] Entries(string file)
		{
			using (var zip = ZipFile.OpenRead(file))
				return zip.Entries.Select(e => e.FullName).ToArray();
		}

		string Entry(string file, string name)
		{
			using (var zip = ZipFile.OpenRead(file))
			using (var r = new StreamReader(zip.GetEntry(name).Open(), Encoding.UTF8))
				return r.ReadToEnd();
		}

		[Fact]
		public void CodeFinish_AddsAttachmentsReportAndMetaData()
		{
			var rc = Run(out _, "CodeFinish", "-BeldavexAttachment=" + att, "-DoAttachNCReport=true", "-PDFReportDir=" + rep, package, outFile);

			Assert.Equal(0, rc);
			Assert.Equal(new[] { "program.xml", "Attachments/P1.png", "Attachments/P1.pdf", "AttachmentsMetaData.json" }, Entries(outFile));
			var json = Entry(outFile, "AttachmentsMetaData.json");
			Assert.Contains("\"ContentType\": \"image/png\"", json);
			Assert.Contains("\"FileName\": \"P1.pdf\"", json);
			Assert.Contains("\"FileFormatVersion\": 2", json);
			Assert.DoesNotContain("},\n  ]", json.Replace("\r", ""));
		}

		[Fact]
		public void CodeFinish_WithoutReportFlagLeavesPdfOut()
		{
			Assert.Equal(0, Run(out _, "CodeFinish", "-BeldavexAttachment=" + att, "-DoAttachNCReport=false", "-PDFReportDir=" + rep, package, outFile));
			Assert.Equal(new[] { "program.xml", "Attachments/P1.png", "AttachmentsMetaData.json" }, Entries(outFile));
		}

		[Fact]
		public void CodeFinish_NothingToAttachCopiesPackageUnchanged()
		{
			var empty = Path.Combine(dir, "empty");
			Directory.CreateDirectory(empty);
			Assert.Equal(0, Run(out _, "CodeFinish", "-BeldavexAttachment=" + empty, "-DoAttachNCReport=true", "-PDFReportDir=" + empty, package, outFile));
			Assert.Equal(File.ReadAllBytes(package), File.ReadAllBytes(outFile));
		}

		[Fact]
		public void CodeFinish_PackageThatCannotBeUpdated_ExitsWithUnknownErrorAndNoOutput()
		{
			File.WriteAllText(package, "not a zip");
			Assert.Equal(4, Run(out _, "CodeFinish", "-BeldavexAttachment=" + att, "-DoAttachNCReport=false", "-PDFReportDir=" + rep, package, outFile));
			Assert.False(File.Exists(outFile));
		}

		[Fact]
		public void CodeFinish_MissingOptionExitsWithUnknownError()
		{
			Assert.Equal(4, Run(out var output, "CodeFinish", "-BeldavexAttachment=" + att, package, outFile));
			Assert.StartsWith("Error: ", output);
			Assert.False(File.Exists(outFile));
		}

		[Fact]
		public void GetArgs_ListsTheThreeOptions()
		{
			Assert.Equal(0, Run(out var output, "GetArgs"));
			Assert.Equal(new[] { "BeldavexAttachment,Beldavex Attachment,string,=", "DoAttachNCReport,Attach NC Report,bool,=false", "PDFReportDir,PDF Location,string,hidden=$OutDir" },
				output.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries));
		}

		[Fact]
		public void UnknownCommand_ExitsWithUnsupportedCommand()
		{
			Assert.Equal(3, Run(out _, "Attach"));
		}
	}
}
