using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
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
using Valdano.Installation.SoftwareManagement.Module.ViewModels;
using Valdano.Installation.SoftwareManagement.Module.Views;
using Xunit;

public class SoftwareManagementTests : IDisposable
{
	private readonly string root = Path.Combine(Path.GetTempPath(), "manage-" + Guid.NewGuid().ToString("N"));
	private readonly TcContainer container = new TcContainer();
	private readonly View view = new View();
	private readonly TcProgressWindowViewModel progress;
	private readonly TcMainWindowViewModel viewModel;

	/// <summary>The windows (not shown): the progress window is hidden when a load of the list has ended.</summary>
	private class View : TiMainWindow, TiProgressWindow
	{
		public readonly SemaphoreSlim Hidden = new SemaphoreSlim(0);
		public object DataContext { get; set; }
		public event RoutedEventHandler Loaded;
		public void Show() { }
		public void Hide() => Hidden.Release();
	}

	/// <summary>The UI thread: runs what is posted to it at once, in the order posted.</summary>
	private class UiThread : SynchronizationContext
	{
		public override void Post(SendOrPostCallback d, object state) => d(state);
	}

	public SoftwareManagementTests()
	{
		Environment.SetEnvironmentVariable(TcDataDirectoryPathService.EnvironmentVariable, Path.Combine(root, "data"));
		container.BindInstance<TiLogger>(new TcLogger(Path.Combine(root, "install.log")));
		TcComponentModule.Register(container);
		Environment.SetEnvironmentVariable("SCM_STANDIN_DIR", Path.Combine(root, "scm"));
		ServiceControlManager.TcServiceControlManager.Bind(container);
		container.BindInstance<TiUiThread>(new TcUiThread { UiThread = new UiThread() });
		progress = container.Create<TcProgressWindowViewModel>(view);
		viewModel = container.Create<TcMainWindowViewModel>(view, progress);
	}

	public void Dispose()
	{
		Environment.SetEnvironmentVariable(TcDataDirectoryPathService.EnvironmentVariable, null);
		Directory.Delete(root, true);
	}

	private string Target => Path.Combine(root, "target");

	/// <summary>Installs a package with one file, the given dependencies (Kind, Package, Version) and Summary flags.</summary>
	private void Install(string id, string version, (string kind, string package, string spec)[] dependencies = null, params XElement[] flags)
	{
		var folder = Path.Combine(root, "packages", id);
		Directory.CreateDirectory(folder);
		File.WriteAllText(Path.Combine(folder, id + ".txt"), id);
		new XElement("Component",
			new XElement("Summary", new XElement("Id", id), new XElement("Version", version), new XElement("DisplayName", id), flags,
				new XElement("Dependencies", (dependencies ?? new (string, string, string)[0]).Select(d => new XElement("Dependency",
					new XAttribute("Kind", d.kind), new XAttribute("Package", d.package), new XAttribute("Version", d.spec))))),
			new XElement("Directories", new XElement("Directory", new XAttribute("Name", Target),
				new XElement("File", new XAttribute("Name", id + ".txt"), new XAttribute("Source", id + ".txt")))),
			new XElement("Execute", new XElement("InstallFiles"))).Save(Path.Combine(folder, "component.tcix"));

		var item = container.Get<TiInventoryService>().GetMetadata(container.Get<TiPackageFactory>().OpenPackage(folder));
		var result = container.Get<TiMultiPackageInstaller4>().Execute(new[] { new TcInventoryPlanItem(TeInventoryAction.Install, item) }, TeDependencyHandling.AutoResolve, false);
		Assert.Equal(TeExitCode.Success, result);
	}

	/// <summary>The rows of the list once a load has ended: "id version", with the row's fixes in brackets.</summary>
	private string Rows()
	{
		Assert.True(view.Hidden.Wait(TimeSpan.FromSeconds(30)), "the list was not loaded");
		return string.Join("; ", viewModel.InstalledPackages.Select(row => row + " [" +
			string.Join(", ", ((System.Collections.IEnumerable)row.GetType().GetProperty("Fixes").GetValue(row)).Cast<object>()) + "]"));
	}

	[Fact]
	public void InstalledPackagesAreListedWithTheirFixesAndPermanentOnesOnlyWhenAllAreShown()
	{
		Install("App", "1.0.0");
		Install("AppFix", "1.0.1", new[] { ("Fixes", "App", "1.0.0") });
		Install("Base", "3.0.0", null, new XElement("Permanent", "true"));

		viewModel.LoadInstalledPackagesAsync();
		Assert.Equal("App 1.0.0 [AppFix 1.0.1]", Rows());

		viewModel.ShowAllPackages();
		Assert.Equal("App 1.0.0 [AppFix 1.0.1]; Base 3.0.0 []", Rows());
	}

	[Fact]
	public void UninstallingAPackageAlsoRemovesThePackagesThatNeedIt()
	{
		Install("Lib", "1.0.0");
		Install("App", "2.0.0", new[] { ("Requires", "Lib", ">=1.0") });
		Install("Base", "3.0.0", null, new XElement("Permanent", "true"));
		var inventory = container.Get<TiInventoryService>();
		var lib = inventory.GetInstalledVersion("Lib");
		Assert.True(viewModel.Uninstall.CanExecute(lib));
		Assert.False(viewModel.Uninstall.CanExecute(inventory.GetInstalledVersion("Base")));

		// What DoUninstall runs once the user has confirmed the plan (the confirmation box is a WPF window).
		var plan = container.Get<TiDependencyResolver>().AutoRemovePackagesWithProtection(
			new[] { new TcInventoryPlanItem(TeInventoryAction.Delete, lib) }, null).ToList();
		Assert.Equal("App (2.0.0),\nLib (1.0.0)", string.Join(",\n", plan.Select(i => string.Format("{0} ({1})", i.Item.Id, i.Item.SemanticVersion)).ToArray()));
		Assert.Equal(TeExitCode.Success, container.Get<TiMultiPackageInstaller4>().Execute(plan, TeDependencyHandling.AutoSolve, false));

		// The view model hands the installer's progress (100 for each of the two packages) to the progress window.
		Assert.Equal(200, progress.ProgressMax);
		Assert.False(File.Exists(Path.Combine(Target, "Lib.txt")));
		viewModel.ShowAllPackages();
		Assert.Equal("Base 3.0.0 []", Rows());
	}

	[Fact]
	public void TheOwnerOfAnInstalledFileIsFound()
	{
		Install("App", "1.0.0");

		Assert.Equal("App", viewModel.GetFileOwner(Path.Combine(Target, "App.txt"))?.Id);
		Assert.Null(viewModel.GetFileOwner(Path.Combine(root, "other.txt")));
	}
}
