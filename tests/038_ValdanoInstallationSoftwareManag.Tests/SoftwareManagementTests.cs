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
using Xunit;

public class SoftwareManagementTests : IDisposable
{
	private readonly string root = Path.Combine(Path.GetTempPath(), "manage-" + Guid.NewGuid().ToString("N"));
	private readonly TcContainer container = new TcContainer();

	public SoftwareManagementTests()
	{
		Environment.SetEnvironmentVariable(TcDataDirectoryPathService.EnvironmentVariable, Path.Combine(root, "data"));
		container.BindInstance<TiLogger>(new TcLogger(Path.Combine(root, "install.log")));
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

	/// <summary>Installs a package with one file and the given dependencies (Kind, Package, Version).</summary>
	private void Install(string id, string version, params (string kind, string package, string spec)[] dependencies)
	{
		var folder = Path.Combine(root, "packages", id);
		Directory.CreateDirectory(folder);
		File.WriteAllText(Path.Combine(folder, id + ".txt"), id);
		new XElement("Component",
			new XElement("Summary", new XElement("Id", id), new XElement("Version", version), new XElement("DisplayName", id),
				new XElement("Dependencies", dependencies.Select(d => new XElement("Dependency",
					new XAttribute("Kind", d.kind), new XAttribute("Package", d.package), new XAttribute("Version", d.spec))))),
			new XElement("Directories", new XElement("Directory", new XAttribute("Name", Target),
				new XElement("File", new XAttribute("Name", id + ".txt"), new XAttribute("Source", id + ".txt")))),
			new XElement("Execute", new XElement("InstallFiles"))).Save(Path.Combine(folder, "component.tcix"));

		var item = container.Get<TiInventoryService>().GetMetadata(container.Get<TiPackageFactory>().OpenPackage(folder));
		var result = container.Get<TiMultiPackageInstaller4>().Execute(new[] { new TcInventoryPlanItem(TeInventoryAction.Install, item) }, TeDependencyHandling.AutoResolve, false);
		Assert.Equal(TeExitCode.Success, result);
	}

	[Fact]
	public void InstalledPackagesAreListedWithTheirFixes()
	{
		Install("App", "1.0.0");
		Install("AppFix", "1.0.1", ("Fixes", "App", "1.0.0"));

		var inventory = container.Get<TiInventoryService>().GetInventory().Where(i => i.Status.HasFlag(TeInventoryItemStatus.Installed)).ToList();

		var app = inventory.Single(i => !i.IsFixPackage);
		var fix = inventory.Single(i => i.IsFixPackage);
		Assert.Equal("App 1.0.0", app.ToString());
		Assert.True(fix.Dependencies.Any(d => d.Package.Equals(app.Id, StringComparison.OrdinalIgnoreCase)));
		Assert.False(container.Get<TiInventoryService>().IsPermanent(app));
		Assert.True(container.Get<TiFixPackageInstallationOrderService>().CanUninstallFix(fix.Id, fix.FixesPackageId));
	}

	[Fact]
	public void UninstallingAPackageAlsoRemovesThePackagesThatNeedIt()
	{
		Install("Lib", "1.0.0");
		Install("App", "2.0.0", ("Requires", "Lib", ">=1.0"));
		var inventory = container.Get<TiInventoryService>();

		var plan = container.Get<TiDependencyResolver>().AutoRemovePackagesWithProtection(
			new[] { new TcInventoryPlanItem(TeInventoryAction.Delete, inventory.GetInstalledVersion("Lib")) }, null).ToList();
		var result = container.Get<TiMultiPackageInstaller4>().Execute(plan, TeDependencyHandling.AutoSolve, false);

		Assert.Equal("App (2.0.0),\nLib (1.0.0)", string.Join(",\n", plan.Select(i => string.Format("{0} ({1})", i.Item.Id, i.Item.SemanticVersion)).ToArray()));
		Assert.Equal(TeExitCode.Success, result);
		Assert.Null(inventory.GetInstalledVersion("App"));
		Assert.Null(inventory.GetInstalledVersion("Lib"));
		Assert.False(File.Exists(Path.Combine(Target, "Lib.txt")));
	}

	[Fact]
	public void TheOwnerOfAnInstalledFileIsFound()
	{
		Install("App", "1.0.0");

		var owners = container.Get<TiFileOwnerService>();

		Assert.Equal("App", owners.GetOwnerOfFile(Path.Combine(Target, "App.txt"))?.Id);
		Assert.Null(owners.GetOwnerOfFile(Path.Combine(root, "other.txt")));
	}
}
