using System.Globalization;
using System.Text;
using Flux.API;
using Xunit;

// The engine keeps its state in statics (API mode, licence, hooks): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PartJobTests
{
	static PartJobTests()
	{
		// Without a licence the engine asks the UI to show the licence dialog; here the user closes it.
		Flux.Hub.RunAegisDlg = _ => { };
		Library.Init(ELib.FluxTest);
	}

	static string NewDir()
	{
		var dir = Path.Combine(Path.GetTempPath(), "fluxapi-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		return dir;
	}

	/// <summary>A 100 x 60 plate with a hole of radius 5.</summary>
	static string Dxf(string dir)
	{
		var sb = new StringBuilder();
		void G(int c, object v) => sb.Append(c).Append('\n').Append(Convert.ToString(v, CultureInfo.InvariantCulture)).Append('\n');
		void Line(double x1, double y1, double x2, double y2)
		{
			G(0, "LINE"); G(8, "0"); G(10, x1); G(20, y1); G(30, 0); G(11, x2); G(21, y2); G(31, 0);
		}
		G(0, "SECTION"); G(2, "ENTITIES");
		Line(0, 0, 100, 0); Line(100, 0, 100, 60); Line(100, 60, 0, 60); Line(0, 60, 0, 0);
		G(0, "CIRCLE"); G(8, "0"); G(10, 20); G(20, 15); G(30, 0); G(40, 5);
		G(0, "ENDSEC"); G(0, "EOF");
		var file = Path.Combine(dir, "plate.dxf");
		File.WriteAllText(file, sb.ToString());
		return file;
	}

	// Load a drawing, save it as .fx and load the .fx back: the drawing comes back the same size.
	// (The thumbnail is a WPF rendering, which Mono cannot do, so it is left out.)
	[Fact]
	public void DrawingSavedAsFxLoadsBack()
	{
		var dir = NewDir();
		var part = Part.Load(Dxf(dir));
		var fx = Path.Combine(dir, "plate.fx");
		Assert.True(part.SaveFX(fx, ESaveFX.NoThumbnail));
		var back = Part.Load(fx);
		Assert.NotNull(back.Dwg);
		Assert.Equal(part.Dwg.Bound.ToString(), back.Dwg.Bound.ToString());
	}

	// A file that is not there is refused with FileNotFound, naming the file.
	[Fact]
	public void LoadingAMissingFileIsRefused()
	{
		var file = Path.Combine(NewDir(), "none.fx");
		var e = Assert.Throws<APIException>(() => Part.Load(file));
		Assert.Equal(EResult.FileNotFound, e.Code);
	}

	// The engine turns a press-brake job file into text through the hook Library.Init installs.
	[Fact]
	public void McbJobFileIsDumpedAsText()
	{
		// An empty job written by the MCB data model itself (no faces, no poses, no tools).
		var type = typeof(Part).Assembly.GetType("Flux.MCBData", true);
		var mcb = Activator.CreateInstance(type, true);
		var bytes = (byte[])type.GetMethod("WriteMCB").Invoke(mcb, null);
		var file = Path.Combine(NewDir(), "job.mcb");
		File.WriteAllBytes(file, bytes);
		var text = Flux.Hub.MCBtoTXT(file);
		Assert.Contains("Header", text);
	}

	// An NC post that no writer serves gives no program.
	[Fact]
	public void UnknownPostGivesNoProgram()
	{
		var part = Part.Load(Dxf(NewDir()));
		var q = (Flux.Part)typeof(Part).GetField("Q", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(part);
		Assert.Null(Flux.Hub.GenerateNC(q, "no-such-post"));
	}

	// Transforming a list of vectors changes the caller's vectors: scaling by 2 doubles each.
	[Fact]
	public void Transform_ScalesTheCallersVectors()
	{
		var vecs = new List<Vector3f> { new Vector3f("1,2,3") };
		Matrix3.Scaling(2).Transform(vecs);
		Assert.Equal("2,4,6", vecs[0].ToString());
	}

	// Without the desktop application nothing holds its mutex.
	[Fact]
	public void DesktopAppIsNotRunning()
	{
		Assert.False(FluxApp.IsRunning);
	}
}
