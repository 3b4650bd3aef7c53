using System.Globalization;
using System.Text;
using Flux;
using Xunit;

// The engine keeps its state in statics (settings, licence): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The engine calls behind the main window's File menu commands, run on a part the test makes.
/// </summary>
public class MenuCommandTests
{
	static MenuCommandTests()
	{
		// Without a licence the engine asks the UI to show the licence dialog; here the user closes it.
		Hub.RunAegisDlg = _ => { };
		FX.Init();
	}

	static string NewDir()
	{
		var dir = Path.Combine(Path.GetTempPath(), "fluxapp-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		return dir;
	}

	/// <summary>A 100 x 60 plate with a hole of radius 5 centred at (20, 15) and, if asked, a 90° bend across it at y = 30.</summary>
	static Part Plate(string dir, bool bend = false)
	{
		var sb = new StringBuilder();
		void G(int c, object v) => sb.Append(c).Append('\n').Append(Convert.ToString(v, CultureInfo.InvariantCulture)).Append('\n');
		G(0, "SECTION"); G(2, "ENTITIES");
		G(0, "LWPOLYLINE"); G(8, "0"); G(90, 4); G(70, 1);
		foreach (var (x, y) in new[] { (0, 0), (100, 0), (100, 60), (0, 60) }) { G(10, x); G(20, y); }
		G(0, "CIRCLE"); G(8, "0"); G(10, 20); G(20, 15); G(30, 0); G(40, 5);
		if (bend)
		{
			G(0, "LINE"); G(8, "0"); G(10, 0); G(20, 30); G(30, 0); G(11, 100); G(21, 30); G(31, 0);
			G(0, "TEXT"); G(8, "0"); G(10, 50); G(20, 31); G(30, 0); G(40, 2); G(1, "A90 R1 K0.5");
		}
		G(0, "ENDSEC"); G(0, "EOF");
		var file = Path.Combine(dir, "plate.dxf");
		File.WriteAllText(file, sb.ToString());
		return FX.LoadPart(file);
	}

	// File > Export 2D (CmdExportFlat): the flat pattern written as DXF reads back with the same outline.
	[Fact]
	public void ExportFlatAsDxfKeepsTheOutline()
	{
		var dir = NewDir();
		var part = Plate(dir);
		part.GetInfo(out Dictionary<string, object> dic);
		var file = Path.Combine(dir, "flat.dxf");
		DXFWriter.Save(part.Dwg, file, part.Info.Unit, dic);

		var back = FX.LoadPart(file);
		Assert.Equal(part.Dwg.Bound.Width, back.Dwg.Bound.Width, 3);
		Assert.Equal(part.Dwg.Bound.Height, back.Dwg.Bound.Height, 3);
	}

	// File > Mirror (CmdMirror): the part's 3D model is mirrored, face by face, into a new part
	// named "-M"; a part without a model gives nothing to open.
	[Fact]
	public void MirrorMakesANewPartFromTheModel()
	{
		var part = Plate(NewDir(), bend: true);
		Assert.Null(part.Mirrored(false));

		part.Info.Name = "plate";
		part.Info.MatlName = "Steel";
		part.Info.Thickness = 2;
		var res = part.DoFoldTo3D();
		Assert.True(!res.IsBad(), res.ToString());
		var mirrored = part.Mirrored(false);

		Assert.NotNull(mirrored.Model);
		Assert.Null(mirrored.Dwg);
		Assert.Equal("plate-M", mirrored.Info.Name);
		Assert.Equal(part.Model.Entities.Count, mirrored.Model.Entities.Count);
		var (b, mb) = (part.Model.Bound, mirrored.Model.Bound);
		Assert.Equal(-b.XMax, mb.XMin, 3);
		Assert.Equal(b.Size.ToString(), mb.Size.ToString());
	}
}
