using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Flux;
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

			// No licence here: the engine's Permit refuses at FX.Init; Main shows the error and fails.
			Assert.NotEqual(0, code);
			Assert.Contains("Flux.Permit", error);
			Assert.False(File.Exists(outFile));
		}

		// Behind the licence: the engine is started as InnerInit starts it, with FFSeq's own locator and resources,
		// behind its gates: MetaCAM's app ticket (checked in FX.Init; this process has none) and the licence dialog (the
		// host's), closed unanswered, so the licence stays refused. Then Load, Process and Save, with the Connex500
		// (130500) and its first Steel page read from FFSeq's resources, where Machine.Get and LaserDBBook.Get read
		// them; both refuse the machine without a licence.
		[Fact]
		public void StitchCuts_BehindTheLicence_WriteOneCutThroughTheRowOfHoles()
		{
			var dir = TempDir();
			var dxf = Path.Combine(dir, "holes.dxf");
			// A 120 x 60 Steel plate (its material in the drawing's settings file) with a row of four 8 x 8 holes at a
			// pitch of 20.
			var sb = new StringBuilder();
			void G(int c, object v) => sb.Append(c).Append("\r\n").Append(Convert.ToString(v, CultureInfo.InvariantCulture)).Append("\r\n");
			void Rect(int x0, int y0, int x1, int y1)
			{
				G(0, "LWPOLYLINE"); G(8, "0"); G(90, 4); G(70, 1);
				G(10, x0); G(20, y0); G(10, x1); G(20, y0); G(10, x1); G(20, y1); G(10, x0); G(20, y1);
			}
			G(0, "SECTION"); G(2, "ENTITIES");
			Rect(0, 0, 120, 60);
			for (int i = 0; i < 4; i++)
				Rect(20 + 20 * i, 26, 28 + 20 * i, 34);
			G(0, "ENDSEC"); G(0, "EOF");
			File.WriteAllText(dxf, sb.ToString());
			File.WriteAllLines(Path.ChangeExtension(dxf, ".settings"), new[] { "[Data]", "Material=Steel" });
			var outFile = Path.Combine(dir, "stitch.txt");
			Hub.RunAegisDlg = _ => { };
			var ffseq = Assembly.Load("FFSeq");
			FX.AddStmLocator((IStmLocator)Activator.CreateInstance(ffseq.GetType("FFSeq.CustomStmLocator")));
			FX.Init(true, true, true);

			var fsType = ffseq.GetType("FFSeq.FiberSequence");
			var fs = Activator.CreateInstance(fsType);
			fsType.GetMethod("Load").Invoke(fs, new object[] { dxf });
			var part = (Part)fsType.GetField("mPart", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(fs);
			CutMachine mc;
			using (var s = BA.OpenRead("mc:130500/machine.curl"))
				mc = (CutMachine)AuCurl.Load(s);
			mc.Id = "130500";
			Assert.False(Permit.Valid);
			Assert.False(mc.IsInstallable);
			part.CutTech = new FlatTech(part, mc);
			part.CutTech.Config.SettingsLaserCAM.StitchCutDist = 20;
			using (var s = BA.OpenRead("mc:130500/cutdbFactory.curl"))
				part.CutTech.Config.LaserPage = ((LaserDBBook)AuCurl.Load(s)).Pages.First(a => a.Material == "Steel");
			Assert.Equal(EResult.OK, new LaserAutotooler(part).DoTooling(ECutAuto.Stitch));
			fsType.GetMethod("Save").Invoke(fs, new object[] { outFile });

			var lines = File.ReadAllLines(outFile);
			// The four holes (entities 1 to 4) are covered by one stitch cut.
			Assert.Equal(new[] { "1", "4", "1", "2", "3", "4", "1" }, lines.Take(7));
			Assert.Equal(int.Parse(lines[7]), lines.Length - 8);
			// The cut segments ("*") run along the holes' sides, half the 0.2 mm kerf inside: four sides of each hole.
			var cuts = lines.Skip(8).Where(a => a.EndsWith("*")).Select(a => a.Split(' ')[0].Split(',')).ToArray();
			Assert.Equal(16, cuts.Length);
			Assert.All(cuts, c =>
			{
				Assert.InRange((double.Parse(c[1], CultureInfo.InvariantCulture) - 20) % 20, 0.09, 7.91);
				Assert.InRange(double.Parse(c[2], CultureInfo.InvariantCulture), 26.09, 33.91);
			});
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
