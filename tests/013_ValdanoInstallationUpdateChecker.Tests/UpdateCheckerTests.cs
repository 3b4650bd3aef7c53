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

	/// <summary>A package folder in the folder given, installing app.txt with the version as its text.</summary>
	private string Package(string folder, string version)
	{
		var path = Path.Combine(root, folder, "App-" + version);
		Directory.CreateDirectory(path);
		File.WriteAllText(Path.Combine(path, "app.txt"), version);
		new XElement("Component",
			new XElement("Summary", new XElement("Id", "App"), new XElement("Version", version), new XElement("DisplayName", "App")),
			new XElement("Directories", new XElement("Directory", new XAttribute("Name", Target),
				new XElement("File", new XAttribute("Name", "app.txt"), new XAttribute("Source", "app.txt")))),
			new XElement("Execute", new XElement("InstallFiles"))).Save(Path.Combine(path, "component.tcix"));
		return path;
	}

	private void InstallVersion1()
	{
		var item = container.Get<TiInventoryService>().GetMetadata(container.Get<TiPackageFactory>().OpenPackage(Package("installed", "1.0.0")));
		Assert.Equal(TeExitCode.Success, container.Get<TiMultiPackageInstaller4>().Execute(
			new[] { new TcInventoryPlanItem(TeInventoryAction.Install, item) }, TeDependencyHandling.AutoResolve, false));
	}

	[Fact]
	public void NewerVersionInASourceIsPlannedAndInstalled()
	{
		InstallVersion1();
		Package("updates", "1.2.0");
		Package("updates", "1.1.0");
		var checker = container.Create<TcUpdateChecker>();
		var options = checker.GetOptions(new[] { "--source", Path.Combine(root, "updates") });

		Assert.True(checker.CheckUpdateSources(checker.CollectUpdateSources(options)));
		var plan = checker.GetInstallationPlan().ToList();
		Assert.Equal("Install App 1.2.0", string.Join("; ", plan.Select(p => p.ToString())));
		Assert.Equal("1.0.0", checker.GetInstalledVersion(plan[0].Item).ToString());

		Assert.True(checker.DoUpdate() == TeUpdateState.Successful, File.ReadAllText(Path.Combine(root, "update.log")));
		Assert.Equal("1.2.0", File.ReadAllText(Path.Combine(Target, "app.txt")));
		Assert.Equal("1.2.0", checker.GetInstalledVersion(plan[0].Item).ToString());
	}

	[Fact]
	public void NoNewerVersionMeansNoUpdate()
	{
		InstallVersion1();
		Package("updates", "0.9.0");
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
