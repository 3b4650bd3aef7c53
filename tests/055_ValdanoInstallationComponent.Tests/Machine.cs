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

/// <summary>A machine in a temp folder: the installer's data folder, a target folder and package folders.</summary>
public sealed class Machine : IDisposable
{
	public readonly string Root = Path.Combine(Path.GetTempPath(), "uif-" + Guid.NewGuid().ToString("N"));
	public TcContainer Container { get; private set; }

	/// <summary>Under Mono the registry's LocalMachine hive is a folder: one in the temp directory, emptied for each run.</summary>
	static Machine()
	{
		var registry = Path.Combine(Path.GetTempPath(), "uif-registry");
		if (Directory.Exists(registry))
			Directory.Delete(registry, true);
		Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
	}

	public string Target => Path.Combine(Root, "target");

	public Machine()
	{
		Directory.CreateDirectory(Target);
		Environment.SetEnvironmentVariable(TcDataDirectoryPathService.EnvironmentVariable, Path.Combine(Root, "data"));
		Start();
	}

	/// <summary>Starts the installer's services afresh on this machine, as after a reboot.</summary>
	public void Start()
	{
		Container = new TcContainer();
		Container.BindInstance<TiLogger>(new TcLogger(Path.Combine(Root, "log", "install.log")));
		TcComponentModule.Register(Container);
		Environment.SetEnvironmentVariable("SCM_STANDIN_DIR", Path.Combine(Root, "scm"));
		ServiceControlManager.TcServiceControlManager.Bind(Container);
		Environment.SetEnvironmentVariable("SQLSERVER_STANDIN_DIR", Path.Combine(Root, "sql"));
		SqlServer.TcSqlServer.Bind(Container);
	}

	public TiMultiPackageInstaller4 Installer => Container.Get<TiMultiPackageInstaller4>();
	public TiInventoryService Inventory => Container.Get<TiInventoryService>();
	public string Log => File.ReadAllText(Path.Combine(Root, "log", "install.log"));

	/// <summary>Writes a package folder with the script and the given files; returns the folder.</summary>
	public string Package(string name, XElement component, params (string path, string content)[] files)
	{
		var folder = Path.Combine(Root, "packages", name);
		Directory.CreateDirectory(folder);
		component.Save(Path.Combine(folder, "component.tcix"));
		foreach (var file in files)
		{
			var path = Path.Combine(folder, file.path.Replace('\\', Path.DirectorySeparatorChar));
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, file.content);
		}
		return folder;
	}

	public static XElement Component(string id, string version, params object[] content)
	{
		return new XElement("Component",
			new XElement("Summary", new XElement("Id", id), new XElement("Version", version), new XElement("DisplayName", id)),
			content);
	}

	public TcInventoryItem ItemOf(string folder) => Inventory.GetMetadata(Container.Get<TiPackageFactory>().OpenPackage(folder));

	public TeExitCode Install(string folder) =>
		Installer.Execute(new[] { new TcInventoryPlanItem(TeInventoryAction.Install, ItemOf(folder)) }, TeDependencyHandling.AutoResolve, false);

	public TeExitCode Uninstall(string id) =>
		Installer.Execute(new[] { new TcInventoryPlanItem(TeInventoryAction.Uninstall, Inventory.GetInstalledVersion(id)) }, TeDependencyHandling.AutoResolve, false);

	public void Dispose()
	{
		Environment.SetEnvironmentVariable(TcDataDirectoryPathService.EnvironmentVariable, null);
		Environment.SetEnvironmentVariable("SCM_STANDIN_DIR", null);
		Environment.SetEnvironmentVariable("SQLSERVER_STANDIN_DIR", null);
		try { Directory.Delete(Root, true); } catch (IOException) { }
	}
}
