using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Valdano.Installation.Configuration;
using Valdano.Installation.DependencyResolver;
using Valdano.Installation.Interfaces.XmlHelpers;
using Valdano.Installation.Interfaces.Exceptions;
using Valdano.Installation.Interfaces.Services.Inventory;
using Valdano.SemanticVersioning;
using Xunit;

// The inventory is the real one, in a data folder of its own per test.
public class DependencyResolverTests : IDisposable
{
	private readonly string data = Path.Combine(Path.GetTempPath(), "inventory-" + Guid.NewGuid().ToString("N"));

	public DependencyResolverTests()
	{
		Environment.SetEnvironmentVariable(TcDataDirectoryPathService.EnvironmentVariable, data);
	}

	public void Dispose()
	{
		Environment.SetEnvironmentVariable(TcDataDirectoryPathService.EnvironmentVariable, null);
		if (Directory.Exists(data))
			Directory.Delete(data, true);
	}

	private static TcInventoryItem Package(string id, string version, TeInventoryItemStatus status, params TcDependency[] dependencies)
	{
		// The package Base is permanent.
		var info = id == "Base" ? new[] { new XElement("Permanent", "true") } : null;
		return new TcInventoryItem(id, TcSemanticVersion.Parse(version, false), new TcLocalizedString(id), TeInventoryItemType.UifPackage, null, status, dependencies, info);
	}

	private static TcDependency Requires(string id, string spec) => new TcDependency(TeDependencyKind.Requires, id, spec, null);

	private static string Show(IEnumerable<TcInventoryPlanItem> plan) => string.Join("; ", plan.Select(p => p.Action + " " + p.Item));

	[Fact]
	public void InstallPullsInTheNewestRequiredPackageFirst()
	{
		var inventory = new TcInventoryService();
		inventory.Add(Package("Lib", "1.0.0", TeInventoryItemStatus.None));
		inventory.Add(Package("Lib", "1.5.0", TeInventoryItemStatus.None));
		var app = Package("App", "2.0.0", TeInventoryItemStatus.None, Requires("Lib", ">=1.0"));

		var plan = new TcDependencyResolver(inventory).GetPlanFor(new[] { new TcInventoryPlanItem(TeInventoryAction.Install, app) });

		Assert.Equal("Forced Lib 1.5.0; Install App 2.0.0", Show(plan));
	}

	[Fact]
	public void NeededNewerVersionUpgradesTheInstalledOne()
	{
		var inventory = new TcInventoryService();
		inventory.Add(Package("Lib", "1.0.0", TeInventoryItemStatus.Uninstallable));
		inventory.Add(Package("Lib", "2.0.0", TeInventoryItemStatus.UpdateAvailable));
		var app = Package("App", "1.0.0", TeInventoryItemStatus.None, Requires("Lib", ">=2.0"));

		var plan = new TcDependencyResolver(inventory).GetPlanFor(new[] { new TcInventoryPlanItem(TeInventoryAction.Install, app) });

		Assert.Equal("Install Lib 2.0.0; Install App 1.0.0", Show(plan));
	}

	[Fact]
	public void ConflictWithoutSolutionIsExplained()
	{
		var inventory = new TcInventoryService();
		inventory.Add(Package("Old", "1.0.0", TeInventoryItemStatus.Uninstallable));
		var app = Package("App", "1.0.0", TeInventoryItemStatus.None, new TcDependency(TeDependencyKind.Conflicts, "Old", "", null), Requires("Old", ""));

		var e = Assert.Throws<TcDependencyViolationException>(() =>
			new TcDependencyResolver(inventory).GetPlanFor(new[] { new TcInventoryPlanItem(TeInventoryAction.Install, app) }).ToList());

		Assert.Contains("App 1.0.0", e.Message);
		Assert.Contains("Old 1.0.0", e.Message);
	}

	[Fact]
	public void InstalledPackageThatBlocksTheInstallAndCannotBeUpgradedIsRemoved()
	{
		var inventory = new TcInventoryService();
		inventory.Add(Package("Lib", "1.0.0", TeInventoryItemStatus.None));
		inventory.Add(Package("Tool", "2.0.0", TeInventoryItemStatus.None, new TcDependency(TeDependencyKind.Conflicts, "Lib", "<2.0", null)));
		inventory.Add(Package("Old", "1.0.0", TeInventoryItemStatus.Uninstallable));
		inventory.Add(Package("Old", "2.0.0", TeInventoryItemStatus.None, Requires("Tool", ">=2.0"), Requires("Lib", "<2.0")));
		var app = Package("App", "1.0.0", TeInventoryItemStatus.None, new TcDependency(TeDependencyKind.Conflicts, "Old", "<2.0", null));

		var plan = new TcDependencyResolver(inventory).GetPlanFor(new[] { new TcInventoryPlanItem(TeInventoryAction.Install, app) });

		Assert.Equal("Uninstall Old 1.0.0; Install App 1.0.0", Show(plan));
	}

	[Fact]
	public void InstalledPackageIsNotDowngradedForADependency()
	{
		var inventory = new TcInventoryService();
		inventory.Add(Package("Lib", "2.0.0", TeInventoryItemStatus.Uninstallable));
		inventory.Add(Package("Lib", "1.0.0", TeInventoryItemStatus.None));
		var app = Package("App", "1.0.0", TeInventoryItemStatus.None, Requires("Lib", "<2.0"));

		Assert.Throws<TcDependencyViolationException>(() =>
			new TcDependencyResolver(inventory).GetPlanFor(new[] { new TcInventoryPlanItem(TeInventoryAction.Install, app) }).ToList());
	}

	[Fact]
	public void RemovingAPackageRemovesItsDependentsAndFixesFirst()
	{
		var inventory = new TcInventoryService();
		var lib = Package("Lib", "1.0.0", TeInventoryItemStatus.Uninstallable);
		inventory.Add(lib);
		inventory.Add(Package("App", "1.0.0", TeInventoryItemStatus.Uninstallable, Requires("Lib", "")));
		inventory.Add(Package("AppFix", "1.0.1", TeInventoryItemStatus.Uninstallable, new TcDependency(TeDependencyKind.Fixes, "App", "1.0.0", null)));
		inventory.Add(Package("Other", "1.0.0", TeInventoryItemStatus.Uninstallable));
		var resolver = new TcDependencyResolver(inventory);

		var plan = resolver.AutoRemovePackagesWithProtection(new[] { new TcInventoryPlanItem(TeInventoryAction.Delete, lib) }, null).ToList();

		Assert.Equal("Uninstall AppFix 1.0.1; Uninstall App 1.0.0; Uninstall Lib 1.0.0", Show(plan));
		Assert.Empty(resolver.CheckDependencies(plan));
	}

	[Fact]
	public void PermanentPackageCannotBeRemoved()
	{
		var inventory = new TcInventoryService();
		var lib = Package("Lib", "1.0.0", TeInventoryItemStatus.Uninstallable);
		inventory.Add(lib);
		inventory.Add(Package("Base", "1.0.0", TeInventoryItemStatus.Uninstallable, Requires("Lib", "")));

		Assert.Throws<TcDependencyViolationException>(() => new TcDependencyResolver(inventory)
			.AutoRemovePackagesWithProtection(new[] { new TcInventoryPlanItem(TeInventoryAction.Delete, lib) }, null));
	}

	[Fact]
	public void CheckDependenciesReportsWhatAPlanBreaks()
	{
		var inventory = new TcInventoryService();
		var lib = Package("Lib", "1.0.0", TeInventoryItemStatus.Uninstallable);
		inventory.Add(lib);
		inventory.Add(Package("App", "1.0.0", TeInventoryItemStatus.Uninstallable, Requires("Lib", "")));

		var broken = new TcDependencyResolver(inventory).CheckDependencies(new[] { new TcInventoryPlanItem(TeInventoryAction.Uninstall, lib) });

		Assert.Equal("App 1.0.0: Requires Lib", string.Join(",", broken.Select(b => b.Key + ": " + string.Join(",", b.Value))));
	}
}
