using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Tests.Common;
using Xunit;

namespace Flux.BendCode.Tests
{
	public class SafanCoderTests
	{
		readonly string dir;

		public SafanCoderTests()
		{
			dir = Path.Combine(Path.GetTempPath(), "zalsazo-safan-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
		}

		// Runs the exe from the build folder, where etc\safan.ini (the shipped example) lies beside it.
		string Run(params string[] args) =>
			ExeRunner.Run("zalsazo-safan.exe", args, dir, new Dictionary<string, string> { ["MONO_IOMAP"] = "all" }).Output;

		static string Bend(int n, int setup, double angle) => $@"
[Bend{n}]
SetupNo={setup}
IntAngle={angle}
OpeningPosition=80
MutePoint=65
G0Pos=-150,120.5,70
G1Pos=-150,125,70
G0Pullback=2
WaitBeforeWithdraw=0.5
PressSpeed=8
DecompressionPoint=0.3
PressTime=0.2
BendingForce=160
BendLength=400
";

		const string Tools = @"
[Setup0]
Mounts=2

[Mount0.0]
Tool=P88-R08
Kind=0
Length=500
MountPt=-200,0,160
Angle=88
MaxLoad=600
Height=100

[Mount0.1]
Tool=D16-88
Kind=2
Length=500
MountPt=-200,0,0
Angle=88
MaxLoad=800
Height=60
";

		string Job(int machine, int setups, string body)
		{
			var file = Path.Combine(dir, "job.zalsazo");
			File.WriteAllText(file, $@"[Accurpress]
MachineID={machine}

[Header]
ProgramName=job.zalsazo
Material=Steel
Thickness=1.5
NCXCenter=1000
Bends=2
Setups={setups}
" + body);
			return file;
		}

		[Fact]
		public void Convert_WritesSafanProgramWithMachineData()
		{
			var job = Job(1, 1, Tools + Bend(0, 0, 90) + Bend(1, 0, 135));
			var dat = Path.Combine(dir, "out.dat");

			Run(job, dat);

			var lines = File.ReadAllLines(dat);
			Assert.Equal(new[] { "smk_versie_10", "2", "job                 ", "3", "5", "1000", "-1000", "", "0", "150000", "2", "40" }, lines.Take(12));
			// first bend: opening, mute, -, angle, gauge Y, Y offset, pullback, wait, speed %, decompression, press time
			Assert.Equal(new[] { "8000", "6500", "", "9000", "12050", "450", "20", "5", "80", "30", "2" }, lines.Skip(18).Take(11));
			// X with NCXCenter, heights above the die top (mount Z + height)
			Assert.Equal(new[] { "85000", "85000", "1000", "1000" }, lines.Skip(32).Take(4));
			Assert.Equal("13500", lines[18 + 26 + 3]);
			Assert.Equal("Count=0", File.ReadAllLines(job).Last());
		}

		[Fact]
		public void Convert_NoSetupSections_WritesDefaultSetupFromHeaderTools()
		{
			var job = Job(1, 0, "PunchName=P88-R08\nDieName=D16-88\n" + Bend(0, 0, 90) + Bend(1, 0, 135));
			var dat = Path.Combine(dir, "out.dat");

			Run(job, dat);

			Assert.Equal(new[] { "2", "job                 ", "3", "5" }, File.ReadAllLines(dat).Skip(1).Take(4));
		}

		[Fact]
		public void Convert_SeveralSetupsWriteNumberedFilesPerSetup()
		{
			var second = Tools.Replace("Setup0", "Setup1").Replace("Mount0.", "Mount1.");
			var job = Job(1, 2, Tools + second + Bend(0, 0, 90) + Bend(1, 1, 135));

			var sub = Path.Combine(dir, "sub");
			Directory.CreateDirectory(sub);

			Run(job, Path.Combine(sub, "out.dat"));

			Assert.Equal("1", File.ReadAllLines(Path.Combine(sub, "out1.dat"))[1]);
			Assert.Equal("13500", File.ReadAllLines(Path.Combine(sub, "out2.dat"))[21]);
		}

		[Fact]
		public void Convert_UnknownMachineReportsMissingPressSpeedAndUsesDefaults()
		{
			var job = Job(7, 1, Tools + Bend(0, 0, 90) + Bend(1, 0, 135));
			var dat = Path.Combine(dir, "out.dat");

			Run(job, dat);

			var lines = File.ReadAllLines(dat);
			Assert.Equal(new[] { "1", "1" }, lines.Skip(3).Take(2));
			Assert.Equal("0", lines[10]);
			Assert.Equal("8", lines[26]);
			var ini = File.ReadAllLines(job);
			Assert.Contains("Count=1", ini);
			Assert.Contains(ini, l => l.StartsWith("1=MaxPressSpeed is not set"));
		}

		[Fact]
		public void WrongArgumentCount_PrintsUsage()
		{
			Assert.Contains("Usage: zalsazo-safan input.zalsazo output.dat", Run("only-one"));
		}
	}
}
