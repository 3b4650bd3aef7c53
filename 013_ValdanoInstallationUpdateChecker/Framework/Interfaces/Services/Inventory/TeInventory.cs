using System;

namespace Valdano.Installation.Interfaces.Services.Inventory
{
	/// <summary>What a plan does with a package. Flags, so a plan item can test HasFlag.</summary>
	[Flags]
	public enum TeInventoryAction
	{
		Nothing = 0,
		Install = 1,
		Uninstall = 2,
		/// <summary>Remove the package with everything that depends on it.</summary>
		Delete = 4 | Uninstall,
		/// <summary>Install because another package needs it (not asked for by the user).</summary>
		Forced = 8 | Install,
	}

	/// <summary>
	/// Status flags of an inventory item. Uninstallable marks an installed package the user may
	/// remove; Forced one that was installed because another package needed it.
	/// </summary>
	[Flags]
	public enum TeInventoryItemStatus
	{
		None = 0,
		Installed = 1,
		Uninstallable = 2 | Installed,
		Forced = 4,
		UpdateAvailable = 8,
		Obsolete = 16,
		Uninstalled = 32,
	}

	public enum TeInventoryItemType
	{
		UifPackage = 0,
		MsiPackage = 1,
		ExePackage = 2,
		MsuPackage = 3,
		BundlePackage = 4,
	}

	public enum TeDependencyKind
	{
		/// <summary>The package needs another package in a matching version.</summary>
		Requires = 0,
		/// <summary>The package cannot be installed together with a matching package.</summary>
		Conflicts = 1,
		/// <summary>The package is a fix for a matching base package and goes with it.</summary>
		Fixes = 2,
		/// <summary>Installing the package removes the matching package.</summary>
		Replaces = 3,
	}
}
