using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Tests.Common;
using Xunit;

namespace XMigrateTests
{
	public class XMigrateTests
	{
		static readonly bool Win = Environment.OSVersion.Platform == PlatformID.Win32NT;
		static string BinDir => Path.GetDirectoryName(new Uri(typeof(XMigrateTests).Assembly.CodeBase).LocalPath);

		// A MetaCAM folder: XMigrate.exe with Atom.dll, and etc\*.ini settings of machine 12.
		static string MakeHome()
		{
			string home = Path.Combine(Path.GetTempPath(), "XMigrateTests_" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(home, "etc"));
			foreach (string f in new[] { "XMigrate.exe", "Atom.dll" })
				File.Copy(Path.Combine(BinDir, f), Path.Combine(home, f));
			File.WriteAllLines(Path.Combine(home, "etc", "dfields_12.ini"), new[] { "[ToolingItemFields]", "Count=2", "Field1=5", "Field2=7" });
			File.WriteAllLines(Path.Combine(home, "etc", "textmark_12.ini"), new[] { "[Basic]", "ForceUppercase=1", "MaxHeight=9999", "CharWidth=12" });
			File.WriteAllLines(Path.Combine(home, "etc", "pierce_12.ini"), new[] { "[Basic]", "PierceCount=1", "[Pierce 1]", "ID=3", "Name=Fast", "Icon=1", "Time=0.5" });
			File.WriteAllLines(Path.Combine(home, "etc", "aftercut_12.ini"), new[] { "[Header]", "Count=2", "[Data1]", "Name=Blow", "Usage=0", "[Data2]", "Value=9", "Name=Mark", "Usage=1" });
			return home;
		}

		static string Run(string home, params string[] args)
		{
			var (code, output, _) = ExeRunner.Run(Path.Combine(home, "XMigrate.exe"), args, home, new Dictionary<string, string> { ["MONO_IOMAP"] = "all" });
			Assert.Equal(0, code);
			return output;
		}

		static XElement Machine(string home, int id) => XDocument.Load(Path.Combine(home, "machines", id.ToString(), "machine.xml")).Root;

		[Fact]
		public void Migrate_WritesMachineXmlFromIniSettings()
		{
			string home = MakeHome();
			Run(home);
			var m = Machine(home, 12);
			Assert.Equal("12", (string)m.Attribute("ID"));
			Assert.Equal(new[] { "5", "7" }, m.Element("ToolingDFields").Elements("DField").Select(e => (string)e.Attribute("ID")));
			var tm = m.Element("TextMark");
			Assert.Equal("1", (string)tm.Attribute("ForceUppercase"));
			Assert.Null(tm.Attribute("MaxHeight"));	// equal to the default
			Assert.Equal("12", (string)tm.Attribute("CharWidth"));
			Assert.Equal("Fast", (string)m.Element("Pierces").Element("Pierce").Attribute("Name"));
			var ac = m.Element("AfterCuts").Elements("AfterCut").ToArray();
			Assert.Equal(new[] { "1", "9" }, ac.Select(e => (string)e.Attribute("ID")));
			Assert.Equal(new[] { "1", "2" }, ac.Select(e => (string)e.Attribute("Usage")));
			Assert.Null(m.Element("Clamps"));
		}

		[Fact]
		public void SplitMode_AddsClampsAndMaterialsFromExportTools()
		{
			string home = MakeHome();
			foreach (string tool in new[] { "expmc", "expmetal" })
			{
				string target = Path.Combine(home, Win ? tool + ".exe" : tool);
				File.Copy(Path.Combine(BinDir, tool + ".exe"), target);
				if (!Win)
					Process.Start("chmod", "+x \"" + target + "\"").WaitForExit();
			}
			File.WriteAllLines(Path.Combine(home, "config.dat"), new[] {
				"[Machine 12]", "MachineName=Laser", "Flag=2", "ClampSide=2", "ClampSize=200,50", "DeadZonesCount=1", "DeadZone1=40,10",
				"[Machine 14]", "MachineName=Punch", "Flag=1", "ClampSide=1", "ClampSize=100,30", "DeadZonesCount=0",
				"[Metal 1]", "Name=Steel", "Data=1,5,0", "[Metal 2]", "Name=Old", "Data=1,5,10000", "[Metal 3]", "Name=Alu", "Data=1,5,0" });
			Run(home, "-s");
			var m = Machine(home, 12);
			Assert.NotNull(m.Element("TextMark"));
			var clamps = m.Element("Clamps");
			Assert.Equal("T", (string)clamps.Attribute("Side"));
			Assert.Equal("-100,100,0,50", (string)clamps.Attribute("Size"));
			Assert.Equal("-20,20,0,5", (string)clamps.Element("Deadzones").Element("Deadzone").Attribute("Size"));
			Assert.Equal(new[] { "Steel", "Alu" }, m.Element("Materials").Elements("Material").Select(e => (string)e.Attribute("Name")));
			// machine 14 is a punch (flag 1): clamps, but no material list
			var p = Machine(home, 14);
			Assert.Equal("0,30,-50,50", (string)p.Element("Clamps").Attribute("Size"));
			Assert.Null(p.Element("Materials"));
		}

		[Fact]
		public void Mxd_WritesCam3dAndSavesModelThroughMetaCAM()
		{
			string home = MakeHome();
			File.WriteAllLines(Path.Combine(home, "12.mxd"), new[] {
				"machine \"Five axis\"", "type \"L\"  ; laser",
				"axis_limits {", "<0, 3000>", "<0, 1500>", "<0, 400>", "}",
				"type_specific {", "120.5", "-30", "15", "<-360, 360>", "<-120, 120>", "}",
				"home_location {", "<10, 20, 30>", "}",
				"nc_origin {", "<0, 0, 5>", "}",
				"body_elements {", "triangle { <0,0,0> <100,0,0> <0,100,0> <0,0,1> 9 }", "}",
				"wrist_elements {", "triangle { <0,0,0>", "<10,0,0> <0,10,0> 1 3 }", "}" });
			File.WriteAllLines(Path.Combine(home, "13.mxd"), new[] { "type \"Q\"" });

			// MetaCAM running beside XMigrate: the host stand-in runs XMigrate's start in its process.
			var (code, _, _) = ExeRunner.Run("MetaCAMHost.exe", new[] { Path.Combine(home, "XMigrate.exe") }, home, new Dictionary<string, string> { ["MONO_IOMAP"] = "all" });
			Assert.Equal(0, code);

			var cam = Machine(home, 12).Element("CAM3D");
			Assert.Equal("Offset", (string)cam.Attribute("GeomType"));
			Assert.Equal("-X", (string)cam.Attribute("AZero"));
			Assert.Equal("10,20,30", (string)cam.Attribute("WristAsDrawn"));
			Assert.Equal("120.5,30,15", (string)cam.Attribute("IKParams"));
			var cs = cam.Element("CoordSystems").Elements("CoordSystem").ToArray();
			Assert.Equal("0,3000,0,1500,0,400,-360,360,-120,120", (string)cs[0].Attribute("Limits"));
			Assert.Equal("Xm,Ym,Zm,C,A", (string)cs[1].Attribute("AxisNames"));
			Assert.True(File.Exists(Path.Combine(home, "machines", "12", "machine.l3d")));
			Assert.False(File.Exists(Path.Combine(home, "12.t3")));
			Assert.False(Directory.Exists(Path.Combine(home, "machines", "13")));	// type Q is skipped
		}

		[Fact]
		public void Mxd_MultiaxisIniWithCantInterpolateWrist_WritesNCCodeAngleStep()
		{
			string home = MakeHome();
			File.WriteAllLines(Path.Combine(home, "12.mxd"), new[] {
				"type \"L\"", "axis_limits {", "<0, 3000>", "<0, 1500>", "<0, 400>", "}",
				"type_specific {", "120.5", "-30", "15", "<-360, 360>", "<-120, 120>", "}",
				"home_location {", "<10, 20, 30>", "}", "nc_origin {", "<0, 0, 5>", "}", "body_elements {", "}", "wrist_elements {", "}" });
			File.WriteAllLines(Path.Combine(home, "etc", "multiaxis_12.ini"), new[] { "[Basic]", "CantInterpolateWrist=1", "NCCodeAngleStep=2" });
			Assert.Equal(0, ExeRunner.Run("MetaCAMHost.exe", new[] { Path.Combine(home, "XMigrate.exe") }, home, new Dictionary<string, string> { ["MONO_IOMAP"] = "all" }).ExitCode);

			Assert.Equal("2", (string)Machine(home, 12).Element("CAM3D").Attribute("NCCodeAngleStep"));
		}
	}
}
