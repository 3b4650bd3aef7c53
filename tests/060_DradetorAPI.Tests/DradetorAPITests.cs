using System;
using System.IO;
using Dradetor.API;
using Xunit;

namespace Dradetor.API.Tests
{
	public class DradetorAPITests
	{
		static string NewTmpDir()
		{
			var dir = Path.Combine(Path.GetTempPath(), "DradetorAPITests_" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		[Fact]
		public void LibInit_StartsTheLibrariesWithoutAWindow()
		{
			Lib.Init();
			Assert.False(string.IsNullOrEmpty(Lib.FennozaBuild));
		}

		[Fact]
		public void Factory_RefusesWithoutLicenceOrValidLogin()
		{
			Assert.False(Factory.LicenseOK);
			Assert.False(Factory.Login("nobody", "wrong"));
		}

		[Fact]
		public void RepoImportJob_CsvIsRefusedWithoutJobLicence()
		{
			var csv = Path.Combine(NewTmpDir(), "Frame.csv");
			File.WriteAllText(csv, "Part,Qty,Material,Thickness\nbracket.dxf,4,Steel,2\n");
			var res = Repo.ImportJob(csv, EImportJob.OVERWRITE);
			Assert.False(res.OK);
			Assert.Null(res.Job);
		}

		[Fact]
		public void RepoImportJob_UnknownFileTypeIsNotImported()
		{
			var txt = Path.Combine(NewTmpDir(), "Frame.txt");
			File.WriteAllText(txt, "Part,Qty\nbracket.dxf,4\n");
			Assert.False(Repo.ImportJob(txt).OK);
		}

		[Fact]
		public void SimpleJobPlanner_PlansNothingWithoutMachines()
		{
			Assert.Null(new SimpleJobPlanner().PlanOneJob());
		}

		[Fact]
		public void Config_PerApplicationDirsAndRoamingRemove()
		{
			var app = "DradetorAPITests_" + Guid.NewGuid().ToString("N");
			var cfg = Config.Get(app);
			try
			{
				Assert.Equal(app, cfg.Name);
				Assert.True(Directory.Exists(cfg.Local));
				Assert.True(Directory.Exists(cfg.Roaming));
				var file = Path.Combine(cfg.Roaming, "Settings.ini");
				File.WriteAllText(file, "[Header]\nVersion=1\n");
				Assert.False(cfg.Remove(cfg.Roaming));
				Assert.False(cfg.Remove(Path.Combine(NewTmpDir(), "x.ini")));
				Assert.True(cfg.Remove(file));
				Assert.False(File.Exists(file));
				Assert.False(cfg.Remove(file));
			}
			finally
			{
				Directory.Delete(Path.GetDirectoryName(cfg.Roaming), true);
			}
		}

		[Fact]
		public void Util_PartNameDropsTheCadExtensionOfAPrtExport()
		{
			Assert.Equal("bracket", Util.GetPartnameAndExtn(Path.Combine(NewTmpDir(), "bracket.dxf")).Name);
			Assert.Equal("bracket", Util.GetPartnameAndExtn(Path.Combine(NewTmpDir(), "bracket.prt.dxf")).Name);
		}
	}
}
