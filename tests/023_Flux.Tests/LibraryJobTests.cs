using Flux;
using Xunit;

namespace Flux.Tests
{
	/// <summary>The machine library jobs on the press brake 400001 of the data store (Machines.wad).</summary>
	public class LibraryJobTests
	{
		public LibraryJobTests() => Engine.Start();

		[Fact]
		public void CommandFile_ExportBendMachine_WritesTheStoredDefinition()
		{
			var dir = Engine.Dir;
			var file = Path.Combine(dir, "job.fxcmd");
			var output = Path.Combine(dir, "out");
			File.WriteAllLines(file, new[] { "[Header]", "Type=FLUXCOMMANDFILE", "[Command]", "Type=EXPORTBENDMC",
				"Machine=400001", "OutputFolder=" + output });

			Assert.True(CmdProcessor.Process(file, out _, out _));

			var ini = new IniFile(Path.Combine(output, "bmachine.ini"), "MacData");
			Assert.Equal((400001, "Press brake"), (ini.GetN("ID"), ini.GetS("Name")));
			Assert.Equal((1, "X1.Z1.Y1"), (ini["BGSystem"].GetN("Count"), ini.GetS("Kinematic")));
		}

		// A library whose folder stays (its saved inventory) is listed as installed again when it is installed again, and
		// not while it is uninstalled: the folder names alone, which the manifest's hash covers, do not change.
		[Fact]
		public void ToolLibrary_UninstalledAndInstalledInItsKeptFolder_IsListedAccordingly()
		{
			Engine.PressBrake();
			var lib = BToolLibrary.Get(1);
			lib.Inventory = lib.MakeTestInventory(2);
			try
			{
				BToolLibrary.Uninstall(1, false);
				Assert.DoesNotContain(BTLIndex.Installed, a => a.Id == 1);
				BToolLibrary.Install(1);
				Assert.Contains(BTLIndex.Installed, a => a.Id == 1);
			}
			finally
			{
				File.Delete(Path.Combine(FX.DataDir, "BendTools", "1", "inventory.curl"));
				BToolLibrary.Install(1);
			}
		}

		// A library folder without its marker is not installed: got plainly it is null, which stays cached; the tools
		// dialog then gets it with evenIfNotInstalled.
		[Fact]
		public void ToolLibrary_NotInstalled_IsGotWhenAskedEvenIfNotInstalled()
		{
			Engine.PressBrake();
			var folder = Path.Combine(FX.DataDir, "BendTools", "9");
			Directory.CreateDirectory(folder);
			using (var src = BA.OpenRead("btool:1/bendtools.curl"))
			using (var dst = File.Create(Path.Combine(folder, "bendtools.curl")))
				src.CopyTo(dst);
			try
			{
				Assert.Null(BToolLibrary.Get(9));
				Assert.NotNull(BToolLibrary.Get(9, true));
			}
			finally
			{
				Directory.Delete(folder, true);
				BToolLibrary.Unload(9);
			}
		}

		// Two clones of one list made one after the other, neither saved yet, as the tools dialog makes them.
		[Fact]
		public void ToolList_ClonedTwice_GivesTwoNames()
		{
			var list = new BToolList { Name = "Shop" };
			try
			{
				var first = BToolLists.Clone(list);
				var second = BToolLists.Clone(list);
				Assert.NotEqual(first, second);
			}
			finally
			{
				BToolLists.Flush();
			}
		}

		[Fact]
		public void MachineLibrary_BendMachine_StaysBehindTheLicence()
		{
			Assert.False(Permit.Bend);
			Assert.Null(BendMachine.Get("400001"));
			Assert.Equal("400001 (Press brake)", Machine.Missing);
		}
	}
}
