using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Valdano.Installation.Component;
using Valdano.Installation.Component.Interface;
using Valdano.Installation.Interfaces;
using Valdano.Installation.Interfaces.Services;
using Valdano.Installation.Interfaces.Services.Inventory;
using Xunit;

[Collection("machine")]
public class PlanTests
{
	private static XElement Property(string name, string value) => new XElement("Property", new XAttribute("Name", name), new XAttribute("Value", value));

	private static XElement Files(string target, string file) =>
		new XElement("Directories", new XElement("Directory", new XAttribute("Name", target),
			new XElement("File", new XAttribute("Name", file), new XAttribute("Source", file))));

	[Fact]
	public void ZippedPackageIsInstalledAndItsFilesHaveAnOwner()
	{
		using (var m = new Machine())
		{
			var folder = m.Package("zip", Machine.Component("Zipped", "2.1.0",
				new XElement("Properties", Property("TARGET", m.Target)),
				Files("[TARGET]", "tool.txt"),
				new XElement("Execute", new XElement("InstallFiles"))),
				("tool.txt", "tool"));
			var zip = Path.Combine(m.Root, "zipped.tciz");
			ZipFile.CreateFromDirectory(folder, zip);
			Directory.Delete(folder, true);

			Assert.Equal(TeExitCode.Success, m.Install(zip));

			var file = Path.Combine(m.Target, "tool.txt");
			Assert.Equal("tool", File.ReadAllText(file));
			Assert.Equal("Zipped 2.1.0", m.Container.Get<TiFileOwnerService>().GetOwnerOfFile(file).ToString());
			Assert.Contains("Zipped", File.ReadAllText(Path.Combine(m.Root, "data", "history.xml")));
		}
	}

	[Fact]
	public void RequiredPackageIsInstalledFirst()
	{
		using (var m = new Machine())
		{
			var lib = m.Package("lib", Machine.Component("Lib", "1.0.0",
				new XElement("Properties", Property("TARGET", m.Target)), Files("[TARGET]", "lib.txt"),
				new XElement("Execute", new XElement("InstallFiles"))), ("lib.txt", "lib"));
			m.Inventory.Add(new TcInventoryItem(m.ItemOf(lib), TeInventoryItemStatus.UpdateAvailable));
			var app = m.Package("app", Machine.Component("App", "1.0.0",
				new XElement("Properties", Property("TARGET", m.Target)),
				new XElement("Execute")));
			var appItem = m.ItemOf(app);
			appItem.Dependencies.Add(new TcDependency(TeDependencyKind.Requires, "Lib", ">=1.0", null));

			var result = m.Installer.Execute(new[] { new TcInventoryPlanItem(TeInventoryAction.Install, appItem) },
				Valdano.Installation.Component.Interface.TeDependencyHandling.AutoResolve, false);

			Assert.True(result == TeExitCode.Success, m.Log);
			Assert.True(File.Exists(Path.Combine(m.Target, "lib.txt")));
			Assert.True(m.Inventory.GetInstalledVersion("Lib").Status.HasFlag(TeInventoryItemStatus.Forced));
			Assert.NotNull(m.Inventory.GetInstalledVersion("App"));
		}
	}

	[Fact]
	public void BrokenDependencyIsRefusedWithoutAsking()
	{
		using (var m = new Machine())
		{
			var app = m.Package("app", Machine.Component("App", "1.0.0", new XElement("Execute")));
			var appItem = m.ItemOf(app);
			appItem.Dependencies.Add(new TcDependency(TeDependencyKind.Requires, "Missing", "", null));

			var result = m.Installer.Execute(new[] { new TcInventoryPlanItem(TeInventoryAction.Install, appItem) },
				Valdano.Installation.Component.Interface.TeDependencyHandling.AutoSolve, false);

			Assert.Equal(TeExitCode.DependenciesNotFulfilled, result);
			Assert.Null(m.Inventory.GetInstalledVersion("App"));
		}
	}

	[Fact]
	public void PatchXmlChangesAFile()
	{
		using (var m = new Machine())
		{
			var config = Path.Combine(m.Target, "settings.xml");
			File.WriteAllText(config, "<settings><port>80</port></settings>");
			var package = m.Package("xml", Machine.Component("Xml", "1.0.0",
				new XElement("Properties", Property("CONFIG", config)),
				new XElement("Execute",
					new XElement("PatchXml", new XAttribute("Destination", "[CONFIG]"),
						new XElement("Replace", new XAttribute("Path", "/settings/port/text()"), "8080"),
						new XElement("Add", new XAttribute("Path", "/settings"), new XAttribute("Type", "Element"), new XAttribute("Position", "LastChild"),
							new XElement("host", "[ID]"))))));

			Assert.True(m.Install(package) == TeExitCode.Success, m.Log);

			var document = XDocument.Load(config);
			Assert.Equal("8080", document.Root.Element("port").Value);
			Assert.Equal("Xml", document.Root.Element("host")?.Value);
		}
	}

	[Fact]
	public void ReadIniAndPatchIniWorkOnAnIniFile()
	{
		using (var m = new Machine())
		{
			var config = Path.Combine(m.Target, "settings.ini");
			File.WriteAllText(config, "[Main]\r\nPort=80\r\n");
			var package = m.Package("ini", Machine.Component("Ini", "1.0.0",
				new XElement("Properties", Property("CONFIG", config)),
				new XElement("Prepare",
					new XElement("ReadIni", new XAttribute("Property", "PORT"), new XAttribute("Source", "[CONFIG]"),
						new XAttribute("Section", "Main"), new XAttribute("Key", "Port"))),
				new XElement("Execute",
					new XElement("PatchIni", new XAttribute("Destination", "[CONFIG]"),
						new XElement("Write", new XAttribute("Section", "Main"), new XAttribute("Key", "Port"), new XAttribute("Value", "8080")),
						new XElement("Write", new XAttribute("Section", "Old"), new XAttribute("Key", "Port"), new XAttribute("Value", "[PORT]"))))));

			Assert.True(m.Install(package) == TeExitCode.Success, m.Log);

			var lines = File.ReadAllLines(config);
			Assert.Contains("Port=8080", lines);
			Assert.Equal(new[] { "[Old]", "Port=80" }, lines.SkipWhile(l => l != "[Old]"));
		}
	}

	[Fact]
	public void ExportedPropertyIsImportedByTheNextPackageOfThePlan()
	{
		using (var m = new Machine())
		{
			var first = m.Package("first", Machine.Component("First", "1.0.0",
				new XElement("Prepare",
					new XElement("Set", new XAttribute("Property", "SHARED"), new XAttribute("Value", "from [ID]")),
					new XElement("Export", new XAttribute("Property", "SHARED")))));
			var target = Path.Combine(m.Target, "second.txt");
			var second = m.Package("second", Machine.Component("Second", "1.0.0",
				new XElement("Prepare", new XElement("Import", new XAttribute("Property", "SHARED"))),
				new XElement("Execute",
					new XElement("Copy", new XAttribute("Source", "[PackageRoot]/second.txt"), new XAttribute("Destination", target)),
					new XElement("ReplaceString", new XAttribute("Destination", target), new XElement("Replace", new XAttribute("PlaceHolder", "X"), "[SHARED]")))),
				("second.txt", "X"));

			var result = m.Installer.Execute(new[]
			{
				new TcInventoryPlanItem(TeInventoryAction.Install, m.ItemOf(first)),
				new TcInventoryPlanItem(TeInventoryAction.Install, m.ItemOf(second)),
			}, Valdano.Installation.Component.Interface.TeDependencyHandling.Ignore, false);

			Assert.True(result == TeExitCode.Success, m.Log);
			Assert.Equal("from First", File.ReadAllText(target));
		}
	}
	[Fact]
	public void PlanStoppedByARebootResumesWithItsNextPackage()
	{
		Environment.SetEnvironmentVariable("Feature_RebootSupport", "true");
		try
		{
			using (var m = new Machine())
			{
				var driver = m.Package("driver", Machine.Component("Driver", "1.0.0", new XElement("Execute", new XElement("Reboot"))));
				var app = m.Package("app", Machine.Component("App", "1.0.0",
					new XElement("Properties", Property("TARGET", m.Target)), Files("[TARGET]", "app.txt"),
					new XElement("Execute", new XElement("InstallFiles"))), ("app.txt", "app"));
				var plan = new[] { driver, app }.Select(p => new TcInventoryPlanItem(TeInventoryAction.Install, m.ItemOf(p))).ToArray();

				var result = m.Installer.Execute(plan, TeDependencyHandling.Ignore, false);
				Assert.True(result.HasFlag(TeExitCode.Rebooting), result + "\n" + m.Log);
				Assert.False(File.Exists(Path.Combine(m.Target, "app.txt")));
				m.Container.Get<TiPersistenceManager>().Persist();
				m.Start();

				Assert.True(m.Installer.ResumeExecute() == TeExitCode.Success, m.Log);
				Assert.Equal("app", File.ReadAllText(Path.Combine(m.Target, "app.txt")));
				Assert.NotNull(m.Inventory.GetInstalledVersion("Driver"));
				Assert.NotNull(m.Inventory.GetInstalledVersion("App"));
			}
		}
		finally
		{
			Environment.SetEnvironmentVariable("Feature_RebootSupport", null);
		}
	}

	[Fact]
	public void ReadIniOfAMissingKeyGivesAnEmptyValue()
	{
		using (var m = new Machine())
		{
			var config = Path.Combine(m.Target, "settings.ini");
			File.WriteAllText(config, "[Main]\r\nPort=80\r\n");
			var text = Path.Combine(m.Target, "host.txt");
			File.WriteAllText(text, "host=X;");
			var package = m.Package("ini", Machine.Component("Ini", "1.0.0",
				new XElement("Prepare",
					new XElement("ReadIni", new XAttribute("Property", "HOST"), new XAttribute("Source", config),
						new XAttribute("Section", "Main"), new XAttribute("Key", "Host"))),
				new XElement("Execute",
					new XElement("ReplaceString", new XAttribute("Destination", text), new XElement("Replace", new XAttribute("PlaceHolder", "X"), "[HOST]")))));

			Assert.True(m.Install(package) == TeExitCode.Success, m.Log);
			Assert.Equal("host=;", File.ReadAllText(text));
		}
	}

	[Fact]
	public void MissingDependencyIgnoredByTheUserIsInstalledAnyway()
	{
		using (var m = new Machine())
		{
			m.Container.Get<TiUserDialogMediator>().RegisterMessageBoxHandler(new Answer(TeUserInteractionResult.Ignore));
			var app = m.Package("app", Machine.Component("App", "1.0.0", new XElement("Execute")));
			var appItem = m.ItemOf(app);
			appItem.Dependencies.Add(new TcDependency(TeDependencyKind.Requires, "Missing", "", null));

			var result = m.Installer.Execute(new[] { new TcInventoryPlanItem(TeInventoryAction.Install, appItem) },
				TeDependencyHandling.AutoSolve, false);

			Assert.True(result == TeExitCode.Success, m.Log);
			Assert.NotNull(m.Inventory.GetInstalledVersion("App"));
		}
	}

	private class Answer : TiMessageBoxHandler
	{
		private readonly TeUserInteractionResult result;
		public Answer(TeUserInteractionResult result) => this.result = result;
		public TeUserInteractionResult MessageBox(string title, string message, string details, TeUserInteractionChoices choices, TeMessageBoxIcons icon) => result;
	}

	[Fact]
	public void PlanWithAnItemWithoutActionResumesAfterAReboot()
	{
		Environment.SetEnvironmentVariable("Feature_RebootSupport", "true");
		try
		{
			using (var m = new Machine())
			{
				var tool = m.Package("tool", Machine.Component("Tool", "1.0.0", new XElement("Execute")));
				var driver = m.Package("driver", Machine.Component("Driver", "1.0.0", new XElement("Execute", new XElement("Reboot"))));
				var app = m.Package("app", Machine.Component("App", "1.0.0",
					new XElement("Properties", Property("TARGET", m.Target)), Files("[TARGET]", "app.txt"),
					new XElement("Execute", new XElement("InstallFiles"))), ("app.txt", "app"));
				var plan = new[]
				{
					new TcInventoryPlanItem(TeInventoryAction.Nothing, m.ItemOf(tool)),
					new TcInventoryPlanItem(TeInventoryAction.Install, m.ItemOf(driver)),
					new TcInventoryPlanItem(TeInventoryAction.Install, m.ItemOf(app)),
				};

				Assert.True(m.Installer.Execute(plan, TeDependencyHandling.Ignore, false).HasFlag(TeExitCode.Rebooting), m.Log);
				m.Container.Get<TiPersistenceManager>().Persist();
				m.Start();

				Assert.True(m.Installer.ResumeExecute() == TeExitCode.Success, m.Log);
				Assert.Equal("app", File.ReadAllText(Path.Combine(m.Target, "app.txt")));
			}
		}
		finally
		{
			Environment.SetEnvironmentVariable("Feature_RebootSupport", null);
		}
	}
}
