using Flux;
using Xunit;

namespace Flux.Tests
{
	/// <summary>Reports from the templates of the data store (flux.wad/Report) on the test plate.</summary>
	public class ReportJobTests
	{
		public ReportJobTests() => Engine.Start();

		[Fact]
		public void ShippedTemplates_LoadOnTheFirstTry_AndSaveAndLoadBackWhole()
		{
			foreach (var name in new[] { "bend", "valdano.bend", "valdano.bend-bm", "tso-summary", "tso-setup" })
				Assert.NotEmpty(Report.Load($"wad:Report/{name}.ftrep").Items);

			var rep = Report.Load("wad:Report/bend.ftrep");
			var text = new StringWriter();
			AuCurl.Save(rep, text);
			var back = (Report)AuCurl.Load(new StringReader(text.ToString()));

			string Item(RItem a) => $"{a.GetType().Name} {a.Bound} {(a as RILabel)?.Text ?? a.Path}";
			Assert.Equal(rep.Items.Select(Item), back.Items.Select(Item));
			Assert.Contains(back.Items, a => a is RIField { Path: "Part.Info.Name" });
			Assert.Equal(rep.Settings.PageSize, back.Settings.PageSize);
			Assert.All(back.Items, a => Assert.Same(back, a.Owner));
		}

		[Fact]
		public void BendReport_RendersTheTemplateLabelsToHtmlForAPart()
		{
			var dir = Engine.Dir;
			var part = FX.LoadPart(Engine.Dxf(dir));
			// The host (Flux.API) wraps the report's sources here; the engine's own part stands for it.
			Hub.APIWrapper ??= source => source;
			// Fields measure their text with WPF, which Mono lacks: the labels of the shipped template are rendered.
			var rep = Report.Load("wad:Report/bend.ftrep");
			foreach (var field in rep.Items.OfType<RIField>().ToList()) rep.Remove(field);
			var template = Path.Combine(dir, "labels.ftrep");
			AuCurl.Save(rep, template);

			var po = ProgOutput.GenReportCore(new Dictionary<string, object> { ["Part"] = part },
				new ProgOutput(ProgOutput.EKind.Report) { Part = part, TemplateFile = template, OutputFile = Path.Combine(dir, "plate") },
				Sheaf.ERepFormat.HTML);

			Assert.Equal(ProgOutput.EStatus.OK, po.Status);
			var html = File.ReadAllText(po.OutputFile);
			foreach (var label in new[] { "Bend report", "Part", "Thickness" })
				Assert.Contains($"font-weight:bold;\">{label}</p>", html);
			Assert.EndsWith("</html>\n", html);
		}

		[Fact]
		public void ReportField_ReadsItsValueFromThePartThroughItsPath()
		{
			var part = FX.LoadPart(Engine.Dxf(Engine.Dir));
			part.Info.Thickness = 2;
			var rep = new Report(new Dictionary<string, object> { ["Part"] = part });

			Assert.Equal("plate", new RIField(rep, "Part.Info.Name").GetDataSource("Part.Info.Name"));
			Assert.Equal(2.0, new RIField(rep, "Part.Info.Thickness").GetDataSource("Part.Info.Thickness"));
		}
	}
}
