using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Valdano.Installation.Configuration;
using Valdano.Installation.Interfaces.Package;
using Valdano.Installation.Interfaces.XmlHelpers;
using Valdano.SemanticVersioning;

namespace Valdano.Installation.Interfaces.Services.Inventory
{
	/// <summary>
	/// The inventory in data.xml of the data folder (one Package element per package version),
	/// the package cache (Cache\&lt;Id&gt;) and the install states (InstallStates\&lt;Id&gt;).
	/// </summary>
	public class TcInventoryService : TiInventoryService, TiInstallStateReader, TiInstallStateWriter, TiUifPackageSizeCalculator
	{
		private readonly object sync = new object();

		private static string DataDirectory => TcDataDirectoryPathService.GetInstance().GetDataDirectory(true);
		private static string DataFile => Path.Combine(DataDirectory, "data.xml");

		private static List<TcInventoryItem> Load()
		{
			if (!File.Exists(DataFile))
				return new List<TcInventoryItem>();
			return XDocument.Load(DataFile).Root.Elements("Package").Select(e => new TcInventoryItem(e)).ToList();
		}

		private static void Save(IEnumerable<TcInventoryItem> items)
		{
			new XDocument(new XElement("Inventory", items.Select(i => i.ToXElement()))).Save(DataFile);
		}

		public IEnumerable<TcInventoryItem> GetInventory()
		{
			lock (sync)
				return Load();
		}

		/// <summary>Permanent: the package summary says so, or its MSI element has Permanent="true".</summary>
		public bool IsPermanent(TcInventoryItem item)
		{
			return item.AdditionalInfo.Any(e => (e.Name.LocalName == "Permanent" && e.AsBoolean(false))
				|| (e.Name.LocalName == "Msi" && e.Attribute("Permanent").AsBoolean(false)));
		}

		public void Add(TcInventoryItem item)
		{
			lock (sync)
			{
				var items = Load();
				items.RemoveAll(i => i.IsSamePackage(item));
				items.Add(item);
				Save(items);
			}
		}

		public TcInventoryItem Get(string id, TcSemanticVersion version)
		{
			return GetInventory().FirstOrDefault(i => i.EqualsId(id, true) && i.SemanticVersion.Equals(version));
		}

		public IEnumerable<TcInventoryItem> GetAll(string id)
		{
			return GetInventory().Where(i => i.EqualsId(id, true)).ToList();
		}

		public TcInventoryItem GetInstalledVersion(string id)
		{
			return GetAll(id).FirstOrDefault(i => i.Status.HasFlag(TeInventoryItemStatus.Installed)
				&& !i.Status.HasFlag(TeInventoryItemStatus.Obsolete) && !i.Status.HasFlag(TeInventoryItemStatus.Uninstalled));
		}

		public string GetCacheDirectory(string id)
		{
			return Path.Combine(Path.Combine(DataDirectory, "Cache"), id);
		}

		public void BackupDataXml(string label)
		{
			lock (sync)
			{
				if (File.Exists(DataFile))
					File.Copy(DataFile, Path.Combine(DataDirectory, "data_" + label + ".xml"), true);
			}
		}

		public TcInventoryItem GetMetadata(TiPackage package)
		{
			return package.FileExists("metadata.xml") ? GetDirectPackageMetadata(package) : GetUifPackageMetadata(package);
		}

		/// <summary>The item described by the Summary of the package's component script.</summary>
		public TcInventoryItem GetUifPackageMetadata(TiPackage package)
		{
			var script = package.FileExists("component.tcix") ? "component.tcix" : Path.GetFileName(package.OriginalFileName);
			XDocument document;
			using (var stream = package.GetStream(script))
				document = XDocument.Load(stream);
			return FromSummary(document.Root.RequiredElement("Summary"), TeInventoryItemType.UifPackage, package, Enumerable.Empty<XElement>());
		}

		/// <summary>
		/// The item described by metadata.xml of an MSI or setup package: its Summary, and its Msi
		/// or Exe element (kept as additional information; it also gives the package type).
		/// </summary>
		public TcInventoryItem GetDirectPackageMetadata(TiPackage package)
		{
			XDocument document;
			using (var stream = package.GetStream("metadata.xml"))
				document = XDocument.Load(stream);
			var root = document.Root;
			var msi = root.Element("Msi");
			var type = msi != null ? TeInventoryItemType.MsiPackage : TeInventoryItemType.ExePackage;
			return FromSummary(root.RequiredElement("Summary"), type, package, new[] { msi ?? root.Element("Exe") }.Where(e => e != null));
		}

		/// <summary>
		/// Summary: Id, Version, DisplayName, Description, Group, Dependencies (Dependency elements
		/// with Kind, Package, Version) and the flags IsSelfUpdate, DowngradeAllowed, ForceManual,
		/// Permanent; IsPatch/PatchBaseVersion become PatchInfo.
		/// </summary>
		private static TcInventoryItem FromSummary(XElement summary, TeInventoryItemType type, TiPackage package, IEnumerable<XElement> extra)
		{
			var dependencies = (summary.Element("Dependencies")?.Elements() ?? Enumerable.Empty<XElement>())
				.Select(d => new TcDependency(
					d.Attribute("Kind")?.AsEnum<TeDependencyKind>() ?? d.Name.LocalName.AsEnum<TeDependencyKind>(),
					d.RequiredAttribute("Package").Value,
					(string)d.Attribute("Version"),
					(string)d.Attribute("Description")));

			var info = new List<XElement>();
			foreach (var flag in new[] { "IsSelfUpdate", "DowngradeAllowed", "ForceManual", "Permanent" })
			{
				var element = summary.Element(flag);
				if (element != null)
					info.Add(new XElement(flag, element.Value));
			}
			if (summary.Element("IsPatch") != null || summary.Element("PatchBaseVersion") != null)
			{
				info.Add(new XElement("PatchInfo",
					new XElement("IsPatch", (string)summary.Element("IsPatch") ?? "false"),
					new XElement("PatchBaseVersion", (string)summary.Element("PatchBaseVersion") ?? string.Empty)));
			}
			info.AddRange(extra.Select(e => new XElement(e)));

			var source = package.OriginalFileName;
			if (package.FileExists("component.tcix") && !source.EndsWith(".tciz", StringComparison.OrdinalIgnoreCase) && !source.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
				source = Path.GetDirectoryName(source);
			return new TcInventoryItem(summary.RequiredElement("Id").Value,
				TcSemanticVersion.Parse(summary.RequiredElement("Version").Value, false),
				summary.Element("DisplayName").AsLocalizedString(),
				type,
				new Uri(Path.GetFullPath(source)),
				TeInventoryItemStatus.None,
				dependencies,
				info,
				summary.Element("Description").AsLocalizedString(),
				(string)summary.Element("Group"));
		}

		private static string StateFile(string packageId, bool temporary)
		{
			return Path.Combine(Path.Combine(Path.Combine(DataDirectory, "InstallStates"), packageId), temporary ? "installstate.tmp.tcix" : "installstate.tcix");
		}

		/// <summary>The stored install state; a temporary one (of a running installation) when there is no final one.</summary>
		public XDocument GetInstallStateXml(string packageId)
		{
			foreach (var temporary in new[] { false, true })
			{
				var file = StateFile(packageId, temporary);
				if (File.Exists(file))
					return XDocument.Load(file);
			}
			return null;
		}

		public void SetInstallStateXml(string packageId, XDocument installState, bool onlyTemporary = false)
		{
			var file = StateFile(packageId, onlyTemporary);
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			installState.Save(file);
			if (!onlyTemporary && File.Exists(StateFile(packageId, true)))
				File.Delete(StateFile(packageId, true));
		}

		/// <summary>A property of the installed package, from the Properties of its install state.</summary>
		public bool TryGetPropertyValue(string propertyName, string packageId, out object value)
		{
			value = GetInstallStateXml(packageId)?.Root?.Element("Properties")?.Elements("Property")
				.Where(p => string.Equals((string)p.Attribute("Name"), propertyName, StringComparison.OrdinalIgnoreCase))
				.Select(p => (string)p.Attribute("Value") ?? p.Value).FirstOrDefault();
			return value != null;
		}

		/// <summary>The bytes of the package's cache folder.</summary>
		public long GetPackageSize(string packageId)
		{
			var directory = GetCacheDirectory(packageId);
			return Directory.Exists(directory) ? Directory.GetFiles(directory, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length) : 0;
		}
	}

	/// <summary>
	/// Which package owns which file (from the install states of the installed packages), registry
	/// entry, service or environment variable (owners.xml of the data folder). Fix packages keep
	/// their own entries next to the owner's.
	/// </summary>
	public class TcOwnerService : TiFileOwnerService, TiRegistryOwnerService, TiServiceOwnerService, TiEnvironmentVariableOwnerService
	{
		private readonly TiInventoryService inventoryService;
		private readonly object sync = new object();

		public TcOwnerService(TiInventoryService inventoryService)
		{
			this.inventoryService = inventoryService;
		}

		private static string OwnersFile => Path.Combine(TcDataDirectoryPathService.GetInstance().GetDataDirectory(true), "owners.xml");

		private static XDocument Load() => File.Exists(OwnersFile) ? XDocument.Load(OwnersFile) : new XDocument(new XElement("Owners"));

		private static string Key(string kind, string key) => kind + "|" + key.ToUpperInvariant();

		private TcInventoryItem GetOwner(string kind, string key)
		{
			string id;
			lock (sync)
				id = (string)Load().Root.Elements("Owner").FirstOrDefault(o => (string)o.Attribute("Key") == Key(kind, key))?.Attribute("Package");
			return id == null ? null : inventoryService.GetInstalledVersion(id);
		}

		private void SetOwner(string kind, string key, string packageId)
		{
			lock (sync)
			{
				var document = Load();
				document.Root.Elements("Owner").Where(o => (string)o.Attribute("Key") == Key(kind, key)).Remove();
				document.Root.Add(new XElement("Owner", new XAttribute("Key", Key(kind, key)), new XAttribute("Package", packageId)));
				document.Save(OwnersFile);
			}
		}

		private void SetFixEntry(string kind, string fixPackageId, string key, object data, bool add)
		{
			lock (sync)
			{
				var document = Load();
				document.Root.Elements("Fix").Where(o => (string)o.Attribute("Key") == Key(kind, key) && (string)o.Attribute("Package") == fixPackageId).Remove();
				if (add)
					document.Root.Add(new XElement("Fix", new XAttribute("Key", Key(kind, key)), new XAttribute("Package", fixPackageId), data));
				document.Save(OwnersFile);
			}
		}

		/// <summary>The installed package whose install state lists the file as installed by it.</summary>
		public TcInventoryItem GetOwnerOfFile(string path)
		{
			var full = Path.GetFullPath(path);
			return inventoryService.GetInventory()
				.Where(i => i.Status.HasFlag(TeInventoryItemStatus.Installed) && !i.Status.HasFlag(TeInventoryItemStatus.Obsolete) && !i.Status.HasFlag(TeInventoryItemStatus.Uninstalled))
				.FirstOrDefault(i => FindInstalledFile(i.Id, full) != null);
		}

		/// <summary>The package gives up the file: its install state no longer lists it as installed, so uninstalling it leaves the file.</summary>
		public void TakeFileOwnership(string packageId, string path)
		{
			var full = Path.GetFullPath(path);
			var reader = (TiInstallStateReader)inventoryService;
			var state = reader.GetInstallStateXml(packageId);
			var file = state == null ? null : InstalledFiles(state).FirstOrDefault(f => string.Equals(f.Value, full, StringComparison.OrdinalIgnoreCase)).Key;
			if (file == null)
				return;
			file.SetAttributeValue("Installed", null);
			((TiInstallStateWriter)inventoryService).SetInstallStateXml(packageId, state);
		}

		private XElement FindInstalledFile(string packageId, string fullPath)
		{
			var state = ((TiInstallStateReader)inventoryService).GetInstallStateXml(packageId);
			return state == null ? null : InstalledFiles(state).FirstOrDefault(f => string.Equals(f.Value, fullPath, StringComparison.OrdinalIgnoreCase)).Key;
		}

		private IEnumerable<KeyValuePair<XElement, string>> InstalledFiles(XDocument state)
		{
			var directories = state.Root?.Element("Directories");
			if (directories == null)
				return Enumerable.Empty<KeyValuePair<XElement, string>>();
			return directories.Descendants("File").Where(f => f.Attribute("Installed").AsBoolean(false))
				.Select(f => new KeyValuePair<XElement, string>(f, Path.GetFullPath(GetItemPath(f))));
		}

		/// <summary>The path of a File element: the Name attributes of its Directory ancestors and its own.</summary>
		public string GetItemPath(XElement item)
		{
			return item.AncestorsAndSelf().Reverse().Where(e => e.Attribute("Name") != null).Select(e => e.Attribute("Name").Value).Aggregate(string.Empty, Path.Combine);
		}

		public void SetFileOwner(string fixPackageId, string path, XElement item) => SetFixEntry("File", fixPackageId, path, new XElement(item), true);
		public void RemoveFileOwnerEntry(string fixPackageId, string path, XElement item) => SetFixEntry("File", fixPackageId, path, null, false);

		public TcInventoryItem GetOwnerOfRegistryEntry(string registryPath) => GetOwner("Registry", registryPath);
		public void TakeRegistryEntryOwnership(string packageId, string registryPath) => SetOwner("Registry", registryPath, packageId);

		public string GetItemPath(XElement item, Microsoft.Win32.RegistryHive hive)
		{
			return hive + "\\" + string.Join("\\", item.AncestorsAndSelf().Reverse().Where(e => e.Attribute("Name") != null).Select(e => e.Attribute("Name").Value).ToArray());
		}

		public void SetRegistryOwnerRegistryEntry(string fixPackageId, string registryPath, XElement item) => SetFixEntry("Registry", fixPackageId, registryPath, new XElement(item), true);
		public void RemoveRegistryOwnerRegistryEntry(string fixPackageId, string registryPath, XElement item) => SetFixEntry("Registry", fixPackageId, registryPath, null, false);

		public TcInventoryItem GetOwnerOfService(string serviceName) => GetOwner("Service", serviceName);
		public void TakeServiceOwnership(string packageId, string serviceName) => SetOwner("Service", serviceName, packageId);
		public void SetServiceOwnerEntry(string fixPackageId, XElement service) => SetFixEntry("Service", fixPackageId, (string)service.Attribute("Name") ?? string.Empty, new XElement(service), true);
		public void RemoveServiceOwnerEntry(string fixPackageId, XElement service) => SetFixEntry("Service", fixPackageId, (string)service.Attribute("Name") ?? string.Empty, null, false);

		public TcInventoryItem GetOwnerOfEnvironmentVariableEntry(string variableName, EnvironmentVariableTarget target) => GetOwner("Environment", target + "\\" + variableName);
		public void TakeEnvironmentVariableOwnership(string packageId, string variableName, EnvironmentVariableTarget target) => SetOwner("Environment", target + "\\" + variableName, packageId);
		public void SetEnvVarOwnerEntry(string fixPackageId, string variableName, string value, EnvironmentVariableTarget target) => SetFixEntry("Environment", fixPackageId, target + "\\" + variableName, new XAttribute("Value", value ?? string.Empty), true);
		public void RemoveEnvVarOwnerEntry(string fixPackageId, string variableName, string value, EnvironmentVariableTarget target) => SetFixEntry("Environment", fixPackageId, target + "\\" + variableName, null, false);
	}
}
