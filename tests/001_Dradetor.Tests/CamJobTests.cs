using System;
using System.IO;
using Dradetor;
using Dradetor.Nesting;
using Xunit;

namespace Dradetor.Tests
{
	public class CamJobTests
	{
		static CamJobTests() { PX.Init(); }

		// Cutting CAM through MetaCAM: a part goes into MetaCAM's active layout (interactive nesting).
		[Fact]
		public void MetaCAM_InsertsPartInActiveLayout()
		{
			var dir = Path.Combine(Path.GetTempPath(), "camjob-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			var mcam = new MetaCAMLib.MetaCAM();
			try
			{
				var lytfile = Path.Combine(dir, "L1.lyt");
				File.WriteAllText(lytfile, "[Layout]\nName=L1\nSheetX=1000\nSheetY=500\n");
				var cad = Path.Combine(dir, "src.part");
				File.WriteAllText(cad, "[Part]\nMaterial=Steel\nThickness=2\n");
				mcam.OpenLayout(lytfile);

				Assert.True(new Nest().InsertPartInLayout(cad, "P1.part"));
				Assert.True(File.Exists(Path.Combine(dir, "P1.part")));
				Assert.Equal(1, MCAM.GetUniquePartCount());
			}
			finally
			{
				mcam.Close();
				Directory.Delete(dir, true);
			}
		}

		// Part import through Flux: a DXF flat is opened through FX into a Flux part (no licence needed).
		[Fact]
		public void Flux_OpensDxfPart()
		{
			Flux.Hub.RunAegisDlg = _ => { };
			var dir = Path.Combine(Path.GetTempPath(), "camjob-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			try
			{
				var file = Path.Combine(dir, "plate.dxf");
				File.WriteAllText(file, "0\nSECTION\n2\nENTITIES\n"
					+ Line(0, 0, 100, 0) + Line(100, 0, 100, 60) + Line(100, 60, 0, 60) + Line(0, 60, 0, 0)
					+ "0\nENDSEC\n0\nEOF\n");
				var part = FX.OpenPart(file);
				Assert.NotNull(part.Dwg);
				Assert.Equal(100, part.Dwg.Size.X, 3);
				Assert.Equal(60, part.Dwg.Size.Y, 3);
			}
			finally { Directory.Delete(dir, true); }
		}

		// Interactive nesting: nest jobs saved into a chosen folder stay there once the nesting is disposed.
		[Fact]
		public void Nesting_SavedJobsFolderOutlivesTheNesting()
		{
			var dir = Path.Combine(Path.GetTempPath(), "camjob-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			var kept = Path.Combine(dir, "earlier.ndf");
			File.WriteAllText(kept, "[Job]\n");
			try
			{
				using (var nesting = new SavingNesting())
					Assert.Empty(nesting.SaveNestJobs(dir));
				Assert.True(File.Exists(kept));
			}
			finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
		}

		class SavingNesting : NestActivity
		{
			public SavingNesting() : base(null) { }
			public override bool Do(ENestFlag flags = ENestFlag.None) => true;
			public override System.Threading.Tasks.Task<bool> DoAsync(ENestFlag flags = ENestFlag.None) => System.Threading.Tasks.Task.FromResult(true);
		}

		static string Line(double x1, double y1, double x2, double y2)
			=> $"0\nLINE\n8\n0\n10\n{x1}\n20\n{y1}\n30\n0\n11\n{x2}\n21\n{y2}\n31\n0\n";
	}
}
