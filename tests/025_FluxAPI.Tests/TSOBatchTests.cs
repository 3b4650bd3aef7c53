using System.IO.Compression;
using System.Xml.Linq;
using Flux.API;
using Xunit;

/// <summary>
/// The tool setup optimizer of BendBoost.BatchTSO over two bent parts on press brake 400001. The parts' files name
/// their machine, which the licence refuses here, so BatchTSO opens them without their bending; each test begins
/// where BatchTSO goes on with the parts as a licensed caller loads them.
/// </summary>
public class TSOBatchTests
{
	/// <summary>Two 160 x 110 plates tooled on one machine (PressBrakeJobTests.Tooled), saved as a.fx and b.fx, and the
	/// batch BatchTSO makes of them, optimized and saved into its own folder.</summary>
	static Flux.TSOBatch Batch(out string[] files, out string outdir)
	{
		var a = PressBrakeJobTests.Tooled(out var dir);
		var b = Flux.FX.LoadPart(Path.Combine(dir, "plate.dxf"));
		b.Info.MatlName = "Steel";
		b.Info.Thickness = 2;
		Assert.Equal(Flux.EResult.OK, b.DoSyncCheck(Flux.EDoFlags.Default));
		Assert.Equal(Flux.EResult.OK, b.DoSwitchTo3D());
		Assert.Equal(Flux.EResult.OK, Flux.BendTech.Make(b, a.BendTech.BMachine));
		Assert.Equal(Flux.EResult.OK, b.DoBendTooling());
		files = new[] { Path.Combine(dir, "a.fx"), Path.Combine(dir, "b.fx") };
		Assert.True(a.SaveFX(files[0], Flux.ESaveFX.NoThumbnail));
		Assert.True(b.SaveFX(files[1], Flux.ESaveFX.NoThumbnail));

		outdir = Path.Combine(dir, "tso");
		var boost = new BendBoost();
		Assert.False(boost.BatchTSO(false, files.ToList(), outdir));
		Assert.Equal((FBoost.E.CantLoadPart, files[0]), (Assert.Single(boost.Messages).E, (string)boost.Messages[0].Args[0]));

		var tso = new Flux.TSOBatch();
		tso.Settings.CopyPartsToInput = false;
		tso.Filename = $@"{outdir}\boost.tso";
		tso.AddPart(a);
		tso.AddPart(b);
		tso.Optimize();
		tso.SaveResults(e => { });
		return tso;
	}

	// The two parts' setups are merged into one; the summary, the setup sheet and each part's ESA program are written.
	[Fact]
	public void BatchTSO_OfTwoBentParts_WritesSummarySetupSheetAndEachPartsNC()
	{
		Batch(out _, out var outdir);

		var summary = XElement.Load(Path.Combine(outdir, "Output", "summary.xml"));
		Assert.Equal(("2", "1"), ((string)summary.Element("Before").Attribute("Setups"), (string)summary.Element("After").Attribute("Setups")));
		var ncs = summary.Element("Parts").Elements("Part").Select(p => (string)p.Attribute("NCFile")).ToList();
		Assert.Equal(new[] { "a.prn", "b.prn" }, ncs.Select(Path.GetFileName));
		Assert.All(ncs, nc => Assert.Contains(@"\Kvfile\Pnz\P88", File.ReadAllText(nc)));
		Assert.Contains("Bend job setup", File.ReadAllText(Path.Combine(outdir, "Output", "Setup1", "setup.html")));
	}

	// boost.tso holds the parts' files, their NC and setup sheets and the study; the parts open again from their files,
	// and given their bending as a licensed caller loads it, the batch has their setup back.
	[Fact]
	public void BoostTso_LoadsBackWithItsPartsAndSetups()
	{
		var batch = Batch(out var files, out var outdir);
		var bmc = batch.Machine;

		var back = Assert.IsType<Flux.TSOBatch>(Flux.AuCurl.Load(Path.Combine(outdir, "boost.tso")));

		Assert.Equal(files, back.Data.Select(d => d.OriginalFile));
		Assert.Equal(batch.Data.Select(d => (d.NCFile, d.SetupFile, d.Skipped)), back.Data.Select(d => (d.NCFile, d.SetupFile, d.Skipped)));
		Assert.Equal(batch.Study, back.Study);
		foreach (var d in back.Data)
		{
			var part = d.Part;
			Assert.Equal(160, part.Dwg.Bound.Width, 3);
			using (var zip = ZipFile.OpenRead(d.OriginalFile))
				part.BendTech = (Flux.BendTech)Flux.ZipArchiveExtensions.GetObject(zip, "Data\\BendTech", part);
			part.BendTech.BMachine = bmc;
		}
		var setup = Assert.Single(back.Setups);
		Assert.Equal(new[] { "D12", "P88" }, setup.Mounts.Select(m => m.Tool.Name).OrderBy(n => n));
	}
}
