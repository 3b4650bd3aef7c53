using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Valdano.Installation.Application;
using Valdano.Installation.Component;
using Valdano.Installation.Component.Interface;
using Valdano.Installation.Component.Interface.Services;
using Valdano.Installation.Configuration;
using Valdano.Installation.Interfaces;
using Valdano.Installation.Interfaces.Package;
using Valdano.Installation.Interfaces.Services.Inventory;
using Valdano.Installation.Log;
using Valdano.Installation.UpdateChecker;
using Xunit;

public class UpdateCheckerTests : IDisposable
{
	private readonly string root = Path.Combine(Path.GetTempPath(), "update-" + Guid.NewGuid().ToString("N"));
	private readonly TcContainer container = new TcContainer();

	public UpdateCheckerTests()
	{
		Environment.SetEnvironmentVariable(TcDataDirectoryPathService.EnvironmentVariable, Path.Combine(root, "data"));
		container.BindInstance<TiLogger>(new TcLogger(Path.Combine(root, "update.log")));
		TcComponentModule.Register(container);
		Environment.SetEnvironmentVariable("SCM_STANDIN_DIR", Path.Combine(root, "scm"));
		ServiceControlManager.TcServiceControlManager.Bind(container);
	}

	public void Dispose()
	{
		Environment.SetEnvironmentVariable(TcDataDirectoryPathService.EnvironmentVariable, null);
		Directory.Delete(root, true);
	}

	private string Target => Path.Combine(root, "target");

	/// <summary>
	/// A package folder (or, zipped, a .tciz) in the folder given, installing &lt;id&gt;.txt with the version as its
	/// text and requiring the packages given (Package, Version).
	/// </summary>
	private string Package(string folder, string id, string version, bool zipped = false, params (string package, string spec)[] requires)
	{
		var path = Path.Combine(root, folder, id + "-" + version);
		Directory.CreateDirectory(path);
		File.WriteAllText(Path.Combine(path, id + ".txt"), version);
		new XElement("Component",
			new XElement("Summary", new XElement("Id", id), new XElement("Version", version), new XElement("DisplayName", id),
				new XElement("Dependencies", requires.Select(r => new XElement("Dependency",
					new XAttribute("Kind", "Requires"), new XAttribute("Package", r.package), new XAttribute("Version", r.spec))))),
			new XElement("Directories", new XElement("Directory", new XAttribute("Name", Target),
				new XElement("File", new XAttribute("Name", id + ".txt"), new XAttribute("Source", id + ".txt")))),
			new XElement("Execute", new XElement("InstallFiles"))).Save(Path.Combine(path, "component.tcix"));
		if (!zipped)
			return path;
		System.IO.Compression.ZipFile.CreateFromDirectory(path, path + ".tciz");
		Directory.Delete(path, true);
		return path + ".tciz";
	}

	private void Install(string id, string version)
	{
		var item = container.Get<TiInventoryService>().GetMetadata(container.Get<TiPackageFactory>().OpenPackage(Package("installed", id, version)));
		Assert.Equal(TeExitCode.Success, container.Get<TiMultiPackageInstaller4>().Execute(
			new[] { new TcInventoryPlanItem(TeInventoryAction.Install, item) }, TeDependencyHandling.AutoResolve, false));
	}

	[Fact]
	public void FoundUpdatesArePlannedAndStillInstalledAtALaterCheck()
	{
		Install("Gear", "1.0.0");
		Install("Press", "1.0.0");
		Package("updates", "Gear", "1.5.0");
		Package("updates", "Gear", "2.0.0", true);
		Package("updates", "Press", "1.3.0", false, ("Gear", ">=2.0"));
		var source = Path.Combine(root, "updates");

		// The first check offers the updates; the user closes without updating.
		var first = container.Create<TcUpdateChecker>();
		Assert.True(first.CheckUpdateSources(first.CollectUpdateSources(first.GetOptions(new[] { "--source", source }))));
		var plan = first.GetInstallationPlan().ToList();
		Assert.Equal("Install Gear 2.0.0; Install Press 1.3.0", string.Join("; ", plan.Select(p => p.ToString())));
		Assert.Equal("1.0.0", first.GetInstalledVersion(plan[0].Item).ToString());

		// A later check (--continue starts the update at once) finds the same updates and installs them.
		var second = container.Create<TcUpdateChecker>();
		var options = second.GetOptions(new[] { "--source", source, "--continue" });
		Assert.True(options.ContinueUpdate);
		Assert.True(second.CheckUpdateSources(second.CollectUpdateSources(options)));
		Assert.True(second.DoUpdate() == TeUpdateState.Successful, File.ReadAllText(Path.Combine(root, "update.log")));
		Assert.Equal("2.0.0", File.ReadAllText(Path.Combine(Target, "Gear.txt")));
		Assert.Equal("1.3.0", File.ReadAllText(Path.Combine(Target, "Press.txt")));
		Assert.Equal("2.0.0", second.GetInstalledVersion(plan[0].Item).ToString());
	}

	[Fact]
	public void NoNewerVersionMeansNoUpdate()
	{
		Install("App", "1.0.0");
		Package("updates", "App", "0.9.0");
		var checker = container.Create<TcUpdateChecker>();

		Assert.False(checker.CheckUpdateSources(new[] { Path.Combine(root, "updates"), Path.Combine(root, "missing") }));
		Assert.Empty(checker.GetInstallationPlan());
	}

	[Fact]
	public void UnknownOptionIsRefused()
	{
		Assert.Null(container.Create<TcUpdateChecker>().GetOptions(new[] { "--bogus" }));
	}
}
