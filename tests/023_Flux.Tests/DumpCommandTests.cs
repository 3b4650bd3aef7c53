using Flux;
using System.Reflection;
using Xunit;

namespace Flux.Tests
{
	/// <summary>The command-file dumps of a bend program (DUMPBNC) and of a part's bending (DUMPBENDTECH).</summary>
	public class DumpCommandTests
	{
		public DumpCommandTests() => Engine.Start();

		/// <summary>Runs a command file of one command with the lines given and returns its status line.</summary>
		static string Run(string dir, params string[] lines)
		{
			var file = Path.Combine(dir, "job.fxcmd");
			File.WriteAllLines(file, new[] { "[Header]", "Type=FLUXCOMMANDFILE", "[Command]" }.Concat(lines));
			CmdProcessor.Process(file, out _, out _);
			return new IniFile(file, "Command").GetS("Status");
		}

		// A bend program with the tool table WERKZEUGSTAMM as the BNC writer writes it, its columns taken from the
		// shipped table definitions: the dump lists each column by id and name with the tool's value.
		[Fact]
		public void DumpBnc_OfAShippedTable_ListsItsColumns()
		{
			var dir = Engine.Dir;
			List<string> defs;
			using (var s = BA.OpenRead("wad:core/bend/bnctables.txt"))
				defs = s.ReadAllLines();
			var cols = defs.SkipWhile(a => a != "WERKZEUGSTAMM").Skip(1).TakeWhile(a => a != "").ToList();
			var bnc = Path.Combine(dir, "plate.bnc");
			File.WriteAllLines(bnc, new[] { "BD", "BEGIN_WERKZEUGSTAMM", "ZA,MM," + cols.Count }.Concat(cols).Concat(new[] {
				"ZA,DA,1", "DA,'Wzg001','P88',0,0,88,1.0,100.0,100.0,-15.0,15.0,0.0,'','',0,''", "ENDE_WERKZEUGSTAMM", "ED" }));
			var dump = Path.Combine(dir, "plate.txt");

			Assert.Equal("0, OK", Run(dir, "Type=DUMPBNC", "Input=" + bnc, "Output=" + dump));

			var rows = File.ReadAllLines(dump).Where(a => a.Contains('|')).Select(a => a.Split('|')).ToList();
			Assert.Equal(15, rows.Count);
			Assert.Equal(new[] { ("10 Item", "Wzg001"), ("20 Tool", "P88"), ("50 Angle", "88"), ("80 Length", "100"), ("110 VWidth", "0") },
				rows.Where(a => new[] { 10, 20, 50, 80, 110 }.Contains(int.Parse(a[0].Trim().Split(' ')[0])))
					.Select(a => (string.Join(" ", a[0].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)), a[1].Trim())));
		}

		/// <summary>The plate (Engine.Dxf) of Steel 2 mm bent on press brake 400001 with tool library 1 (Engine.PressBrake):
		/// the steps that Part.DoSwitchToBending runs once its Permit.Bend check let it.</summary>
		static Part Tooled(string dir)
		{
			var part = FX.LoadPart(Engine.Dxf(dir));
			part.Info.MatlName = "Steel";
			part.Info.Thickness = 2;
			Assert.Equal(EResult.OK, part.DoSyncCheck(EDoFlags.Default));
			Assert.Equal(EResult.OK, part.DoSwitchTo3D());
			Assert.Equal(EResult.OK, BendTech.Make(part, Engine.PressBrake()));
			Assert.Equal(EResult.OK, part.DoBendTooling());
			return part;
		}

		static string Dump(BendTech tech)
		{
			using (var w = new StringWriter())
			{
				tech.Dump(w);
				return w.ToString();
			}
		}

		// The bending of a tooled part saved as .fx and opened again dumps as it did before saving: its mounts hold the
		// library's tools, so none counts as more than the library has. Behind the licence the command opens the part
		// without its bending and answers an error; the bending is read from the file as Part.LoadFX reads it and
		// given its machine as a licensed caller gets it.
		[Fact]
		public void DumpBendTech_OfAPartReopenedFromFx_EqualsTheDumpBeforeSaving()
		{
			var dir = Engine.Dir;
			var part = Tooled(dir);
			var before = Dump(part.BendTech);
			var fx = Path.Combine(dir, "plate.fx");
			using (var stm = File.Create(fx))
				part.SaveFX(stm, ESaveFX.NoThumbnail);

			Assert.Equal("1, Error", Run(dir, "Type=DUMPBENDTECH", "Input=" + fx, "Output=" + Path.Combine(dir, "plate.txt")));

			var back = FX.LoadPart(fx);
			using (var zip = System.IO.Compression.ZipFile.OpenRead(fx))
				back.BendTech = (BendTech)zip.GetObject("Data\\BendTech", back);
			back.BendTech.BMachine = part.BendTech.BMachine;
			// The setup names its machine too (BendSetup.BMachineIdStr, which Machine.Get refuses here).
			foreach (var setup in back.BendTech.Setups)
				typeof(BendSetup).GetField("mBMachine", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(setup, part.BendTech.BMachine);
			Assert.Contains("[Setup 1]\n", before.Replace("\r", ""));
			Assert.Equal(before, Dump(back.BendTech));
		}
	}
}
