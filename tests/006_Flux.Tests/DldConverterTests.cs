using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Tests.Common;
using Xunit;

namespace Flux.Bendcode.Tests
{
	public class DldConverterTests
	{
		readonly string app, work;

		public DldConverterTests()
		{
			// The converter reads its data and writes temp.dld beside itself, so each test gets its own copy.
			var root = Path.Combine(Path.GetTempPath(), "zalsazo-dld-" + Guid.NewGuid().ToString("N"));
			app = Path.Combine(root, "app");
			work = Path.Combine(root, "work");
			Directory.CreateDirectory(work);
			var bin = AppDomain.CurrentDomain.BaseDirectory;
			foreach (var rel in new[] { "zalsazo-dld.exe", "signdld.exe", "temp3D.dld", Path.Combine("etc", "zalsazo-dld.ini"), Path.Combine("machines", "1", "template.dld") })
			{
				Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(app, rel)));
				File.Copy(Path.Combine(bin, rel), Path.Combine(app, rel));
			}
		}

		string Run(params string[] args) =>
			ExeRunner.Run(Path.Combine(app, "zalsazo-dld.exe"), args, work, new Dictionary<string, string> { ["MONO_IOMAP"] = "all" }).Output;

		static string Bend(int n, double angle, double y) => $@"
[Bend{n}]
SetupNo=0
IntAngle={angle}
BendPosition=0
BendLength=400
DeformingLength=400
PressTime=0.2
DecompressionPoint=0.3
MutePoint=65
OpeningPosition=80
PressSpeed=8
BGStepChangeWait=0.5
G0Pos=-150,{y},70
G1Pos=150,{y},70
G0Pullback=2
";

		string Job(int machine, string material, string punch, string bends) 
		{
			var file = Path.Combine(work, "job.zalsazo");
			File.WriteAllText(file, $@"[Accurpress]
MachineID={machine}

[Header]
Material={material}
Thickness=1.5
NCXCenter=1500
Bends=2
Setups=1

[Setup0]
Mounts=2

[Mount0.0]
Tool={punch}
Kind=0
Length=500
MountPt=0,0,160
Pieces=1

[Piece0.0.0]
Variety=2

[Mount0.1]
Tool=D16-88
Kind=2
Length=500
MountPt=0,0,5
Height=60
" + bends);
			return file;
		}

		static XElement El(XContainer c, string name) => c.Descendants(name).First();
		static string Val(XContainer c, string name) => El(c, name).Attribute("value").Value;

		[Fact]
		public void Convert_WritesSignedDldFromJobMachineDataAnd3D()
		{
			var job = Job(1, "Steel", "P88-R08", Bend(0, 90, 30) + Bend(1, 90, 80));
			var dld = Path.Combine(work, "job.bracket.dld");

			Run(job, dld);

			var doc = XDocument.Load(dld);
			Assert.Equal("signature", doc.Nodes().OfType<XProcessingInstruction>().Single().Target);
			var data = doc.Root.Elements().Single();
			Assert.Equal(XName.Get("data", "http://www.syrerel.com/syrerel"), data.Name);
			Assert.Equal("bracket", Val(data, "WorkpieceName"));
			Assert.Equal("2", Val(data, "MaterialNumber"));
			Assert.Equal("PB-100", Val(data, "MachineName"));
			Assert.Equal(3, data.Descendants("StaticComponent").Count());
			Assert.NotNull(El(data, "GeneralCorrection").Element("AngleCorrection"));
			var tools = data.Descendants("ToolReference").ToList();
			Assert.Equal(new[] { "DIE V16 88", "PUNCH 88 R0.8" }, tools.Select(t => Val(t, "ToolName")));
			Assert.Equal("Right", Val(tools[1], "ToolHeelType"));
			Assert.Equal("1250", Val(data, "ToolPosition"));
			var steps = data.Descendants("BendStep").ToList();
			Assert.Equal(new[] { "Bend0Def00", "Bend1Def00" }, steps.Select(s => Val(s, "Deformation")));
			// 400 mm x 1.5 mm x 1.5 mm x 60 / 1000
			Assert.Equal("54", Val(steps[0], "DeformingForce"));
			Assert.Equal("1350", Val(El(steps[0], "XAxis"), "LinearAxisPosition"));
			Assert.Equal("5", Val(El(steps[0], "ZAxis"), "RelativeAxisPosition"));
			Assert.Equal("R1", Val(El(steps[1], "RAxis"), "AxisName"));
			Assert.False(File.Exists(Path.Combine(app, "temp.dld")));
			Assert.Equal("Count=0", File.ReadAllLines(job).Last());
		}

		[Fact]
		public void Convert_UnknownEntriesFallBackAndAreReportedInJob()
		{
			var job = Job(2, "Brass", "P30", Bend(0, 90, 30) + Bend(1, 90, 80));
			var dld = Path.Combine(work, "job.bracket.dld");

			Run(job, dld);

			var data = XDocument.Load(dld).Root.Elements().Single();
			Assert.Equal("1", Val(data, "MaterialNumber"));
			Assert.Equal("1", Val(data, "MachineName"));
			Assert.Contains("P30", data.Descendants("ToolName").Select(t => t.Attribute("value").Value));
			var errors = File.ReadAllLines(job).SkipWhile(l => l != "[Errors]").ToList();
			Assert.Contains("Count=4", errors);
			Assert.Contains(@"=machines\2\template.dld file missing (incomplete NC code)", string.Join("\n", errors));
			Assert.Contains("=No entry found for material Brass in zalsazo-dld.ini", string.Join("\n", errors));
			Assert.Contains("=No entry found for tool P30 in zalsazo-dld.ini", string.Join("\n", errors));
			Assert.Contains("=No entry for machine 2 in zalsazo-dld.ini", string.Join("\n", errors));
		}

		[Fact]
		public void Convert_HemWritesTwoDeformationsAndFlatteningStep()
		{
			var temp3D = Path.Combine(app, "temp3D.dld");
			var part = XElement.Load(temp3D);
			var hem = part.Descendants("Bend").First();
			hem.SetAttributeValue("Type", "Hem");
			hem.SetAttributeValue("HemOpening", "0.5");
			part.Descendants("Bend").Last().Remove();
			part.Save(temp3D);
			var job = Job(1, "Steel", "P88-R08", Bend(0, 30, 30) + Bend(1, 0, 30));

			Run(job, Path.Combine(work, "job.hem.dld"));

			var data = XDocument.Load(Path.Combine(work, "job.hem.dld")).Root.Elements().Single();
			var comp = El(data, "HemDeformableComponent");
			Assert.Equal("0.5", Val(comp, "HemOpening"));
			Assert.Equal(new[] { "Bend0Def00", "Bend0Def01" }, comp.Elements().Where(e => e.Name.LocalName.EndsWith("BendDeformation")).Select(d => Val(d, "DeformationName")));
			var steps = data.Descendants("BendStep").ToList();
			Assert.Equal("Bend0Def01", Val(steps[1], "Deformation"));
			Assert.Equal(new[] { "AirBend", "Flattening" }, steps.Select(s => Val(s, "BendMethod")));
		}

		[Fact]
		public void Convert_TwoSetupsReadEachBendFromItsOwnSection()
		{
			var job = Job(1, "Steel", "P88-R08", Bend(0, 90, 30) + Bend(1, 120, 80));
			File.WriteAllText(job, File.ReadAllText(job).Replace("Setups=1", "Setups=2"));

			Run(job, Path.Combine(work, "job.bracket.dld"));

			var steps = XDocument.Load(Path.Combine(work, "job.bracket.dld")).Descendants("BendStep").ToList();
			Assert.All(steps, s => Assert.NotNull(El(s, "ToolConfiguration")));
			Assert.Equal(new[] { "90", "120" }, steps.Select(s => Val(s, "BendAngle")));
		}

		[Fact]
		public void Convert_Missing3DDataIsReported()
		{
			File.Delete(Path.Combine(app, "temp3D.dld"));
			var job = Job(1, "Steel", "P88-R08", "");

			Run(job, Path.Combine(work, "job.bracket.dld"));

			Assert.Contains("1=3D data file missing (incomplete NC code)", File.ReadAllLines(job));
			Assert.True(File.Exists(Path.Combine(work, "job.bracket.dld")));
		}

		[Fact]
		public void WrongArgumentCount_PrintsUsage()
		{
			Assert.Contains("Usage: zalsazo-dld input.zalsazo output.dld", Run());
		}
	}
}
