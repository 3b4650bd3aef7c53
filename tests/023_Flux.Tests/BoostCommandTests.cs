using System.Globalization;
using System.Text;
using System.Xml.Linq;
using Flux;
using Xunit;

namespace Flux.Tests
{
	/// <summary>
	/// Boost's command files on press brake 400001 of the data store. FBoost's commands answer NoLicense here, which is
	/// the licence working: each test shows that answer through CmdProcessor, then runs the handler's own calls that come
	/// after the check as a licensed caller, with the machine read from its store as Machine.Get reads it before its own
	/// licence check. The NC is written by Flux.API's writers, which Library.Init joins to the engine as in Flux.exe.
	/// </summary>
	public class BoostCommandTests
	{
		static BoostCommandTests()
		{
			Engine.Start();
			API.Library.Init(API.ELib.FluxTest);
		}

		/// <summary>Runs one command (job J1) of a command file in dir and returns its response file.</summary>
		static string Command(string dir, params string[] keys)
		{
			var file = Path.Combine(dir, "job.fxcmd");
			File.WriteAllLines(file, new[] { "[Header]", "Type=FLUXCOMMANDFILE", "[Command]", "JobId=J1" }.Concat(keys));
			Assert.True(CmdProcessor.Process(file, out _, out _));
			return File.ReadAllText(Path.Combine(dir, "J1.fxresp"));
		}

		/// <summary>The bracket (Engine.Dxf: a 90° bend across a plate), Steel 2 mm, saved as bracket.fx in dir.</summary>
		static string BracketFx(string dir)
		{
			var part = FX.LoadPart(Engine.Dxf(dir));
			part.Info.MatlName = "Steel";
			part.Info.Thickness = 2;
			var fx = Path.Combine(dir, "bracket.fx");
			Assert.True(part.SaveFX(fx, ESaveFX.NoThumbnail));
			return fx;
		}

		/// <summary>A part made a bending on the machine and tooled from its inventory (ToolList=&lt;Default&gt;), as
		/// AUTOCOMPUTE and CHANGEMACHINE do it.</summary>
		static Part ToolUp(Part part, BendMachine bmc)
		{
			Assert.Equal(EResult.OK, BendTech.Make(part, bmc, EDoFlags.Default));
			part.BendTech.Inventory = bmc.Inventory;
			BendTooler.Process(part.BendTech, EDoFlags.FirstCut);
			return part;
		}

		// LISTALLMACHINES lists the machines of the store's manifest, as it reads it: one line each, and the press
		// brake with its bend data, which Machine.Available (the models it offers) reads too.
		[Fact]
		public void ListAllMachines_ListsTheShippedMachinesOfTheManifest()
		{
			Assert.Contains("ErrorID=10", Command(Engine.Dir, "Type=LISTALLMACHINES", "IncludeAll=1"));

			var lines = BA.OpenRead("mc:manifest.txt").ReadAllLines().Select(a => a.Trim().SplitCSV(',')).ToList();
			Assert.Equal(new[] { "110001", "130001", "130016", "130073", "130500", "400001", "400002", "97" }, lines.Select(a => a[0]));
			Assert.All(lines, a => Assert.True(a.Length >= 4));
			Assert.Equal(new[] { "400001", "400002" }, Machine.Available.Select(a => a.Id));
			var bend = (BMCIndex)Machine.Available[0];
			Assert.Equal(("400001", "Press brake", "Bend", EBValency.PValdano, 1000.0, 50.0),
				(bend.Id, bend.Name, bend.Type, bend.PunchValency, bend.TableLength, bend.Tonnage));
		}

		// LISTWORKPLACES lists the bend machines installed where MCIndex looks (the data folder's Machine folder): an
		// installed press brake (its marker alone there) is the manifest's model; the licence keeps it out of the list.
		[Fact]
		public void ListWorkplaces_FindsTheInstalledPressBrakeBehindTheLicence()
		{
			Assert.Contains("ErrorID=10", Command(Engine.Dir, "Type=LISTWORKPLACES"));

			Assert.True(Machine.Install("400001"));
			Assert.Equal(new[] { "marker.bin" }, Directory.GetFiles(FX.DataDir + "/Machine/400001").Select(Path.GetFileName));
			var index = Machine.Available.Single(a => a.Id == "400001");
			Assert.Equal(("Bend", "Press brake", "Press brake"), (index.Type, index.Name, index.NCName));
			Assert.False(Permit.IsMCInstallable(400001, index.EPost));
			Assert.DoesNotContain(MCIndex.Installed, a => a.Id == "400001");
		}

		// CHANGEMACHINE: a bent part's bending is made again on the workplace's machine and tooled there. Saved, its
		// bending names the press brake, which the licence refuses on load; the handler drops the old bending anyway.
		[Fact]
		public void ChangeMachine_ToolsTheBracketOnThePressBrake()
		{
			var dir = Engine.Dir;
			var bent = FX.LoadPart(BracketFx(dir));
			Assert.Equal(EResult.OK, bent.DoSwitchTo3D(EDoFlags.Default));
			ToolUp(bent, Engine.PressBrake());
			var fx = Path.Combine(dir, "bent.fx");
			Assert.True(bent.SaveFX(fx, ESaveFX.NoThumbnail));
			Assert.Contains("ErrorID=10", Command(dir, "Type=CHANGEMACHINE", "PartFile=" + fx, "Workplace=400001",
				"ToolList=<Default>", "NewPartFile=" + Path.Combine(dir, "moved.fx")));

			Hub.SetUIUnit(EUnit.MM);
			var part = FX.TryLoadPart(fx);
			Assert.Null(part.BendTech);
			ToolUp(part, Engine.PressBrake());

			Assert.Equal("400001", part.BendTech.BMachine.Id);
			var op = Assert.Single(part.BendTech.Ops);
			Assert.Equal((EBStatus.OK, "P88", "D12"), (op.State, op.UsedPunch.Name, op.UsedDie.Name));
		}

		// AUTOCOMPUTE tools the geometry on the workplace's machine and writes its NC, where GenAllOutputs writes it
		// once the machine's NC licence lets it: 400001 writes ESA programs, named .prn.
		[Fact]
		public void AutoCompute_ToolsTheBracketAndWritesItsPrn()
		{
			var dir = Engine.Dir;
			var fx = BracketFx(dir);
			var output = Path.Combine(dir, "out");
			Assert.Contains("ErrorID=10", Command(dir, "Type=AUTOCOMPUTE", "GeometryFile=" + fx, "Workplace=400001",
				"ToolList=<Default>"));

			var part = FX.LoadPart(fx, Part.EFXLoadFlags.Full);
			Assert.Equal(EResult.OK, part.DoSwitchTo3D(EDoFlags.Default));
			ToolUp(part, Engine.PressBrake());
			var outputs = ProgOutput.GenBendCode(part, "400001", output);

			var prn = Path.Combine(output, "bracket.prn");
			Assert.Equal(prn, Assert.Single(outputs, a => a.Kind == ProgOutput.EKind.BendCode).OutputFile);
			Assert.Single(File.ReadAllLines(prn), a => a == "Piega");
		}

		// BULKTOOLMANIFEST of a tooled part with a short flange: parts.xml lists its bend with its tools and the flag
		// on it (a text with the one-based bend number), tools.xml the tools used. The reporter's steps after
		// LuxPanel.Create, with no hidden GL window here, so its pictures are blank (the whole command, pictures included,
		// runs in 059's ToolManifestCommandTests); a saved bending would name the press brake, which the licence refuses
		// on load.
		[Fact]
		public void BulkToolManifest_WritesPartsAndToolsOfATooledPart()
		{
			var dir = Engine.Dir;
			var part = FX.LoadPart(ShortFlangeDxf(dir));
			part.Info.MatlName = "Steel";
			part.Info.Thickness = 2;
			Assert.Equal(EResult.OK, part.DoSwitchTo3D(EDoFlags.Default));
			ToolUp(part, Engine.PressBrake());
			Assert.True(part.BendTech.Ops[0].State.HasFlag(EBStatus.FlangeTooNarrow));

			new UsedToolReporter().Run(new[] { part }, false, dir);

			var bend = XDocument.Load(Path.Combine(dir, "part", "parts.xml")).Descendants("Bend").Single();
			Assert.Equal(("P88", "D12"), ((string)bend.Attribute("Punch"), (string)bend.Attribute("Die")));
			var flag = bend.Elements().Single(a => (string)a.Attribute("Code") == "FlangeTooNarrow");
			Assert.Equal(FBoost.E.FlangeTooNarrow.XL(), (string)flag.Attribute("Text"));
			var tools = XDocument.Load(Path.Combine(dir, "tool", "tools.xml")).Descendants("Tool").Select(a => (string)a.Attribute("Name"));
			Assert.Equal(new[] { "P88", "D12" }, tools);
		}

		/// <summary>A 100 x 60 plate with a 90° bend 5 from its edge.</summary>
		static string ShortFlangeDxf(string dir)
		{
			var sb = new StringBuilder();
			void G(int c, object v) => sb.Append(c).Append('\n').Append(Convert.ToString(v, CultureInfo.InvariantCulture)).Append('\n');
			G(0, "SECTION"); G(2, "ENTITIES");
			G(0, "LWPOLYLINE"); G(8, "0"); G(90, 4); G(70, 1);
			foreach (var (x, y) in new[] { (0, 0), (100, 0), (100, 60), (0, 60) }) { G(10, x); G(20, y); }
			G(0, "LINE"); G(8, "0"); G(10, 0); G(20, 5); G(30, 0); G(11, 100); G(21, 5); G(31, 0);
			G(0, "TEXT"); G(8, "0"); G(10, 50); G(20, 6); G(30, 0); G(40, 2); G(1, "A90 R1 K0.5");
			G(0, "ENDSEC"); G(0, "EOF");
			var file = Path.Combine(dir, "short.dxf");
			File.WriteAllText(file, sb.ToString());
			return file;
		}
	}
}
