using System.Globalization;
using System.Text;
using Flux.API;
using Xunit;

/// <summary>
/// Objects a user makes through Flux.API and saves, read back as a new run reads them: the engine's caches are flushed
/// (Materials.Flush, BToolLibrary.Unload, BCupGrip.Flush) and the saved files are loaded again. The user's data folder
/// (home:, and the machine, tool and gripper folders) is a folder of the test's own.
/// </summary>
public class SavedObjectTests
{
	static readonly string sData;

	static SavedObjectTests()
	{
		// Without a licence the engine asks the UI to show the licence dialog; here the user closes it.
		Flux.Hub.RunAegisDlg = _ => { };
		Library.Init(ELib.FluxTest);
		sData = Path.Combine(Path.GetTempPath(), "fluxapi-" + Guid.NewGuid().ToString("N"));
		Flux.FX.SetTempDataDir(sData);
		Directory.CreateDirectory(Path.Combine(sData, "System"));
		Flux.BA.AddStmLocator(new Flux.FileStmLocator("home:", sData) { Priority = 4 });
	}

	static string Dir()
	{
		var dir = Path.Combine(sData, "work-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		return dir;
	}

	/// <summary>A DXF of closed outlines (LWPOLYLINE), an origin POINT if asked, and TEXT labels.</summary>
	static string Dxf(string file, (double X, double Y)[][] outlines, bool origin, params string[] labels)
	{
		var sb = new StringBuilder();
		void G(int c, object v) => sb.Append(c).Append('\n').Append(Convert.ToString(v, CultureInfo.InvariantCulture)).Append('\n');
		G(0, "SECTION"); G(2, "ENTITIES");
		foreach (var pts in outlines)
		{
			G(0, "LWPOLYLINE"); G(8, "0"); G(90, pts.Length); G(70, 1);
			foreach (var (x, y) in pts) { G(10, x); G(20, y); }
		}
		if (origin) { G(0, "POINT"); G(8, "0"); G(10, 0); G(20, 0); G(30, 0); }
		for (int i = 0; i < labels.Length; i++)
		{
			G(0, "TEXT"); G(8, "0"); G(10, 300); G(20, 20 * i); G(30, 0); G(40, 5); G(1, labels[i]);
		}
		G(0, "ENDSEC"); G(0, "EOF");
		File.WriteAllText(file, sb.ToString());
		return file;
	}

	// A profile of 50 at 90 R2, 100 at -90 R2 and 30, Steel 2 mm, extruded 200, saved as .fxprf: loaded, cloned and
	// opened as a part it has the same segments, unfold length and extruded drawing.
	[Fact]
	public void Profile_SavedLoadedClonedAndOpened_KeepsSegmentsAndDrawing()
	{
		var prf = new Profile("Steel", 2) { ExtrudeLength = 200 };
		prf.AddSeg(new PrSeg(prf, 50, 90, 2));
		prf.AddSeg(new PrSeg(prf, 100, -90, 2));
		prf.AddSeg(new PrSeg(prf, 30, 0));
		var file = Path.Combine(Dir(), "channel.fxprf");
		prf.Save(file);

		static object Segs(Profile p) => p.Segments.Select(s => (s.Length, s.Angle, s.Radius)).ToList();
		static (string, int) Dwg(Part part) => (part.Dwg.Bound.ToString(), part.Dwg.Entities.OfType<E2Bendline>().Count());
		var loaded = Profile.Load(file);
		foreach (var p in new[] { loaded, loaded.Clone() })
		{
			Assert.Equal(("Steel", 2.0, 200.0), (p.MatlName, p.Thickness, p.ExtrudeLength));
			Assert.Equal(Segs(prf), Segs(p));
			Assert.Equal(prf.UnfoldLength, p.UnfoldLength, 6);
		}
		var expected = Dwg(prf.MakeExtrudeDwg());
		Assert.Equal(2, expected.Item2);
		Assert.Equal(expected, Dwg(Part.Load(file)));
	}

	// A material added through the API and saved (Materials.Save) is there, with its values, after Materials.Flush,
	// which makes the next use read the user's list as a new run does; the factory material stays in the list.
	[Fact]
	public void Material_AddedAndSaved_IsThereAfterFlush()
	{
		var m = Material.New();
		m.AltNames = new[] { "AlMg3" };
		m.DisplayName = "Aluminium AlMg3";
		m.Tensile = 220;
		m.EModulus = 70000;
		m.SpringbackFactor = 1.02f;
		m.BendKFactor = new[] { new Material.BKFactor { RTRatio = 1, KFactor = 0.38f }, new Material.BKFactor { RTRatio = 4, KFactor = 0.45f } };
		Material.Add(m);
		try
		{
			Materials.Save();
			Materials.Flush();

			var back = Material.Find("AlMg3");
			Assert.Equal(("Aluminium AlMg3", 220f, 70000f, 1.02f), (back.DisplayName, back.Tensile, back.EModulus, back.SpringbackFactor));
			Assert.Equal(new[] { (1f, 0.38f), (4f, 0.45f) }, back.BendKFactor.Select(a => (a.RTRatio, a.KFactor)));
			Assert.Equal(0.415, back.GetKFactor(2, 5), 3);
			Assert.Contains(Material.All, a => a.Name == "Steel");
		}
		finally
		{
			File.Delete(Path.Combine(sData, "System", "material.curl"));
			Materials.Flush();
		}
	}

	// A punch and a die of two pieces (PIECES=100,50) drawn in DXF and imported with TBendLibImport read back from
	// library 0 with their catalogue; the punch deleted from library 0 is gone when it is read again, the die stays.
	[Fact]
	public void ToolLibrary_ImportedAndDeletedTools_ReadBack()
	{
		var dir = Dir();
		var punch = Dxf(Path.Combine(dir, "PT86.dxf"), new[] { new[] { (-15.0, 0.0), (15.0, 0.0), (1.0, -90.0), (-1.0, -90.0) } }, true,
			"RADIUS=1", "ANGLE=86", "HEIGHT=90");
		var die = Dxf(Path.Combine(dir, "DT16.dxf"), new[] { new[] { (-12.0, 0.0), (12.0, 0.0), (12.0, 80.0), (8.0, 80.0), (0.0, 72.0), (-8.0, 80.0), (-12.0, 80.0) } }, true,
			"RADIUS=1", "ANGLE=90", "HEIGHT=80", "VWIDTH=16", "PIECES=100,50");
		var imp = new TBendLibImport();
		imp.Load(new[] { punch, die });
		Assert.Empty(imp.Failed);
		imp.Save();

		var lib = BToolLibrary.Get(0);
		Assert.Equal(new[] { "DT16", "PT86" }, lib.Tools.Select(a => a.Name).OrderBy(a => a));
		Assert.Equal(new[] { 50f, 100f }, lib.Tools.Single(a => a.Name == "DT16").CatalogSet.Select(a => a.Length));

		Assert.True(lib.DeleteTool(lib.Tools.Single(a => a.Name == "PT86")));
		Assert.Equal(new[] { "DT16" }, BToolLibrary.Get(0).Tools.Select(a => a.Name));
	}

	// An inventory of P88 and D12 set on library 1 comes back with both tools when the library is read again; a tool
	// list saved without a Guid gets one when it is first read and still holds its tools when read once more.
	[Fact]
	public void ToolList_InventoryAndListWithoutGuid_ReadBackWithTheirTools()
	{
		var lib = BToolLibrary.Get(1);
		var inv = new BToolList();
		foreach (var name in new[] { "P88", "D12" })
			inv.SetInventory(BToolLibrary.FindTool(name), new[] { new BTool.Piece(100), new BTool.Piece(50) });
		lib.Inventory = inv;
		Flux.BToolLibrary.Unload(1);
		try
		{
			Assert.Equal(new[] { "D12", "P88" }, BToolLibrary.Get(1).Inventory.Tools.Select(a => a.Name).OrderBy(a => a));
		}
		finally
		{
			// The bending tests tool with the pieces library 1 has without an inventory: this one goes again.
			File.Delete(Path.Combine(Flux.FX.DataDir, "BendTools", "1", "inventory.curl"));
			Flux.BToolLibrary.Unload(1);
		}

		var list = new Flux.BToolList();
		foreach (var name in new[] { "P88", "D12" })
			list.Add(Flux.BToolLibrary.FindTool(name));
		var file = Path.Combine(Dir(), "two.btools");
		list.Guid = Guid.Empty;
		list.SaveTo(file);
		var first = Flux.BToolList.Load(file);
		var again = Flux.BToolList.Load(file);
		Assert.NotEqual(Guid.Empty, again.Guid);
		Assert.Equal(first.Guid, again.Guid);
		Assert.Equal(new[] { "D12", "P88" }, again.Tools.Select(a => a.Name).OrderBy(a => a));
	}

	// A gripper drawn in DXF (2 SAXM50 cups, 120 apart) imported with BGripperImporter and saved is read back with its
	// cups when the gripper catalogue is read again.
	[Fact]
	public void Gripper_ImportedAndSaved_ReadsBackWithItsCups()
	{
		var file = Dxf(Path.Combine(Dir(), "tg2.dxf"), new[] { new[] { (-100.0, -30.0), (100.0, -30.0), (100.0, 30.0), (-100.0, 30.0) } }, false,
			"NAME=TG2", "CUPS=2", "CUP1POS=-60,0", "CUP2POS=60,0", "CUPNAME=SAXM50", "WRISTDIA=120", "WRISTTHICKNESS=10",
			"PLATEEXTENT=10:20", "WEIGHT=5");
		var imp = new BGripperImporter();
		imp.Load(new[] { file });
		Assert.Empty(imp.Failed);
		imp.Save();

		Flux.BCupGrip.Flush();
		var back = BCupGrip.All.Single(a => a.Name == "TG2");
		Assert.Equal(new[] { (-60.0, 0.0), (60.0, 0.0) }, back.CupPos.Select(a => (a.X, a.Y)));
		Assert.Equal(new[] { "SAXM50" }, back.CupType);
		Assert.Equal(20f, back.ZCup);
	}
}
