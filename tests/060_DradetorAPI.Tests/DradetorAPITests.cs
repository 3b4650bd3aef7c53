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
		public void Factory_LicenceRefusedWithoutServer()
		{
			// With no database server the licence check throws from the session request; either
			// way no licence is granted and the status stays NotConnected.
			bool ok;
			try { ok = Factory.LicenseOK; }
			catch (NullReferenceException) { ok = false; }
			Assert.False(ok);
			Assert.Equal(Dradetor.Net.ERes.NotConnected, Dradetor.Lic.Status);
		}

		[Fact]
		public void SimpleJobPlanner_PlansNothingWithoutMachines()
		{
			Assert.Null(new SimpleJobPlanner().PlanOneJob());
		}

		[Fact]
		public void Config_PerApplicationDirsAndRemoveRefusesPathsOutsideRoaming()
		{
			var app = "DradetorAPITests_" + Guid.NewGuid().ToString("N");
			var cfg = Config.Get(app);
			try
			{
				Assert.Equal(app, cfg.Name);
				Assert.True(Directory.Exists(cfg.Local));
				Assert.True(Directory.Exists(cfg.Roaming));
				var outside = Path.Combine(NewTmpDir(), "x.ini");
				File.WriteAllText(outside, "[Header]\nVersion=1\n");
				Assert.False(cfg.Remove(outside));
				Assert.True(File.Exists(outside));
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

		[Fact]
		public void AssyInfo_TotalPartsCountsTheRepeatedPartsOfEachAssembly()
		{
			Assert.Equal(15, new CAD.AssyInfo { UniqueParts = 2, PartsInAssembly = 5, AssemblyCount = 3 }.TotalParts);
		}

		[Fact]
		public void Lib_FennozaBuildKeepsTheBuildNumberOfAZeroRevision()
		{
			var v = typeof(Dradetor.BA).Assembly.GetName().Version;
			Assert.Equal(0, v.Revision);
			Assert.Equal(v.Build.ToString(), Lib.FennozaBuild);
		}
	}
}
