using System.Collections.Generic;
using Valdano.Installation.Interfaces.Package;
using Valdano.SemanticVersioning;

namespace Valdano.Installation.Interfaces.Services.Inventory
{
	/// <summary>The record of known packages on this machine.</summary>
	public interface TiInventoryService
	{
		IEnumerable<TcInventoryItem> GetInventory();

		/// <summary>Permanent packages may never be uninstalled.</summary>
		bool IsPermanent(TcInventoryItem item);

		/// <summary>Adds the item, replacing the record of the same id and version.</summary>
		void Add(TcInventoryItem item);

		TcInventoryItem Get(string id, TcSemanticVersion version);
		IEnumerable<TcInventoryItem> GetAll(string id);

		/// <summary>The installed version of the package, or null.</summary>
		TcInventoryItem GetInstalledVersion(string id);

		/// <summary>Folder where the installed package is kept for its uninstallation.</summary>
		string GetCacheDirectory(string id);

		/// <summary>Copies the inventory data aside under the given label.</summary>
		void BackupDataXml(string label);

		/// <summary>The item described by any package (component, MSI or setup package).</summary>
		TcInventoryItem GetMetadata(TiPackage package);
		TcInventoryItem GetUifPackageMetadata(TiPackage package);
		TcInventoryItem GetDirectPackageMetadata(TiPackage package);
	}

	/// <summary>Which package installed a file.</summary>
	public interface TiFileOwnerService
	{
		TcInventoryItem GetOwnerOfFile(string path);
		void TakeFileOwnership(string packageId, string path);
		string GetItemPath(System.Xml.Linq.XElement item);
		void SetFileOwner(string fixPackageId, string path, System.Xml.Linq.XElement item);
		void RemoveFileOwnerEntry(string fixPackageId, string path, System.Xml.Linq.XElement item);
	}

	public interface TiRegistryOwnerService
	{
		TcInventoryItem GetOwnerOfRegistryEntry(string registryPath);
		void TakeRegistryEntryOwnership(string packageId, string registryPath);
		string GetItemPath(System.Xml.Linq.XElement item, Microsoft.Win32.RegistryHive hive);
		void SetRegistryOwnerRegistryEntry(string fixPackageId, string registryPath, System.Xml.Linq.XElement item);
		void RemoveRegistryOwnerRegistryEntry(string fixPackageId, string registryPath, System.Xml.Linq.XElement item);
	}

	public interface TiServiceOwnerService
	{
		TcInventoryItem GetOwnerOfService(string serviceName);
		void TakeServiceOwnership(string packageId, string serviceName);
		void SetServiceOwnerEntry(string fixPackageId, System.Xml.Linq.XElement service);
		void RemoveServiceOwnerEntry(string fixPackageId, System.Xml.Linq.XElement service);
	}

	public interface TiEnvironmentVariableOwnerService
	{
		TcInventoryItem GetOwnerOfEnvironmentVariableEntry(string variableName, System.EnvironmentVariableTarget target);
		void TakeEnvironmentVariableOwnership(string packageId, string variableName, System.EnvironmentVariableTarget target);
		void SetEnvVarOwnerEntry(string fixPackageId, string variableName, string value, System.EnvironmentVariableTarget target);
		void RemoveEnvVarOwnerEntry(string fixPackageId, string variableName, string value, System.EnvironmentVariableTarget target);
	}

	/// <summary>Disk space an installed package takes.</summary>
	public interface TiUifPackageSizeCalculator
	{
		long GetPackageSize(string packageId);
	}
}
