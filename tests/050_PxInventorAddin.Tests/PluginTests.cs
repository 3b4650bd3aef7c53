using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Inventor;
using Xunit;
using Path = System.IO.Path;
using File = System.IO.File;

namespace PxInventor.Addin.Tests
{
	/// <summary>
	/// Each test plays Inventor: it loads the add-in, activates it with the application's site and opens
	/// documents. Activate builds the ribbon, then Lib.Init makes Dradetor's hidden WPF owner window,
	/// which does not run under Mono (Activate's own handler reports it). The tests then set what
	/// Activate sets after that, and run the jobs' logic under their WPF windows: the save tests do
	/// what OK in the save window leads to. The options, factory-settings and about windows are WPF only.
	/// </summary>
	public class PluginTests
	{
		const string ClientId = "{1F933506-3F9F-4DE3-A9D4-133926AA555C}";
		const string Translator = "{90AF7F44-0C01-11D5-8E83-0010B541CD80}";
		static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

		static string NewDir()
		{
			var dir = Path.Combine(Path.GetTempPath(), "pxinventor-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		static string Unique(string name) => name + Guid.NewGuid().ToString("N").Substring(0, 8);

		static ApplicationClass Activate()
		{
			var app = new ApplicationClass();
			app.RegisterAddIn(new Plugin(), ClientId, "Fennoza").Activate();
			SharedData.It.PxAppSettings = Dradetor.API.CAD.Addin.It.Settings;
			SharedData.It.InventorData = new InventorData(app, app.ApplicationAddIns.ItemById[Translator] as TranslatorAddIn);
			return app;
		}

		[Fact]
		public void LoadsFromItsManifestAndBuildsTheRibbon()
		{
			var app = new ApplicationClass();
			var addIn = app.RegisterAddIn(Path.Combine(Bin, "PxInventor.Addin.addin"));
			addIn.Activate();

			var partTab = app.UserInterfaceManager.Ribbons["Part"].RibbonTabs["Fennoza_Part"];
			var save = partTab.RibbonPanels["Fennoza_Part_Part"].CommandControls["SavePartButton"].ControlDefinition;
			Assert.Equal("Save to Fennoza", save.DisplayName);
			Assert.Equal(ClientId, save.ClientId);
			var zeroDocMisc = app.UserInterfaceManager.Ribbons["ZeroDoc"].RibbonTabs["Fennoza_ZeroDoc"].RibbonPanels["Fennoza_ZeroDoc_Misc"];
			Assert.Equal(new[] { "FactorySettingsButton" }, zeroDocMisc.CommandControls.Cast<CommandControl>().Select(c => c.InternalName));

			addIn.Deactivate();
			Assert.False(addIn.Activated);
		}

		[Fact]
		public void SavePartWritesTheCopyAndItsPpi()
		{
			var app = Activate();
			var name = Unique("Bracket");
			var file = Path.Combine(NewDir(), name + ".ipt");
			File.WriteAllText(file, "type=part\nsheetmetal=true\nthickness=0.2\nmaterial=Steel, Mild\n");
			var doc = app.Documents.Open(file);

			// What OK in the save window hands over: the ticked instance with its chosen raw material.
			var instances = doc.GetParts();
			instances[0].MappedPxMaterial = "SS 2mm";
			SharedData.It.SelectedInstances = instances.Where(x => x.IsInstanceSelected).ToList();
			doc.SavePartsToFennoza(false);

			var tmp = SharedData.It.TempFolder;
			Assert.True(File.Exists(Path.Combine(tmp, name + ".igs")));
			Assert.Equal(new[] { $"(+PARTNO {name}.igs+)", "(+pxRawMaterial SS 2mm+)", "(+pxThickness 2+)" },
				File.ReadAllLines(Path.Combine(tmp, name + ".ppi")));
		}

		[Fact]
		public void SaveAssemblySavesSheetMetalPartsAndWritesTheJobCsv()
		{
			var app = Activate();
			var dir = NewDir();
			var bracket = Unique("Bracket");
			var block = Unique("Block");
			File.WriteAllText(Path.Combine(dir, bracket + ".ipt"), "type=part\nsheetmetal=true\nthickness=0.15\nmaterial=Steel, Mild\n");
			File.WriteAllText(Path.Combine(dir, block + ".ipt"), "type=part\nmaterial=Steel, Mild\n");
			File.WriteAllText(Path.Combine(dir, "Sub.iam"), $"type=assembly\noccurrence={bracket}.ipt|0\n");
			var frame = Unique("Frame");
			File.WriteAllText(Path.Combine(dir, frame + ".iam"),
				$"type=assembly\noccurrence={bracket}.ipt|0\noccurrence={block}.ipt|0\noccurrence=Sub.iam|0\noccurrence={block}.ipt|1\n");
			var doc = app.Documents.Open(Path.Combine(dir, frame + ".iam"));

			var parts = doc.GetAssemblyParts();
			Assert.Equal(new[] { (bracket, true, 2), (block, false, 1) },
				parts.Select(p => (Path.GetFileNameWithoutExtension(p.InstanceName), p.IsSheetMetal, p.Quantity)));

			// OK in the assembly window with 3 units and "Make assembly job" ticked.
			parts[0].MappedPxMaterial = "SS 1.5mm";
			SharedData.It.SelectedInstances = parts.Cast<PartInstance>().ToList();
			doc.SavePartsToFennoza(true);
			parts.ForEach(x => x.Quantity *= 3);
			var tmp = SharedData.It.TempFolder;
			typeof(SaveAssemblyButton).GetMethod("SaveAssemblyAsJob", BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke(FormatterServices.GetUninitializedObject(typeof(SaveAssemblyButton)), new object[] { parts, tmp, doc.DisplayName });

			Assert.True(File.Exists(Path.Combine(tmp, bracket + ".ppi")));
			Assert.False(File.Exists(Path.Combine(tmp, block + ".ppi")));
			var due = DateTime.Today.AddDays(3).ToString("MM/dd/yyyy", CultureInfo.CurrentCulture);
			Assert.Equal(new[]
			{
				"Partname, Quantity, DueDate, Priority, RawMaterial, Customer",
				$"\"{parts[0].InstanceName}\", 6, {due}, Normal, \"SS 1.5mm\", \"\""
			}, File.ReadAllLines(Path.Combine(tmp, frame + ".csv")));
		}

		[Fact]
		public void OptionsOffersTheDocumentsCustomProperties()
		{
			var app = Activate();
			var file = Path.Combine(NewDir(), Unique("Plate") + ".ipt");
			File.WriteAllText(file, "type=part\nproperty:Inventor User Defined Properties:Client=ACME\n");

			Assert.Equal(new[] { "Custom:Client:ACME" }, app.Documents.Open(file).GetProps());
		}
	}
}
