using System.Xml.Linq;
using SystemWrapper.IO;
using Valdano.Annotations;
using Valdano.Annotations.Code;
using Valdano.Installation.Configuration;
using Valdano.Installation.Interfaces.Services.Inventory;
using Valdano.Installation.Interfaces.XmlHelpers;
using Valdano.Installation.Log;
using Valdano.Installation.MachineDocumentation;
using Valdano.SemanticVersioning;

namespace Valdano.Installation.Component
{
    using System;
    using System.Linq;

    /// <summary>
    /// Eventargs for the InventoryItemChangedEvent
    /// </summary>
    public class InventoryItemChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The item which was changed
        /// </summary>
        public TcInventoryItem Item { get; }

        /// <summary>
        /// The action which changed the item
        /// </summary>
        public TeInventoryAction Action { get; }

        /// <summary>
        /// The new version for that will be applied by this item
        /// </summary>
        [CanBeNull]
        public TcSemanticVersion UpgradeVersion { get; }

        /// <summary>
        /// Create an instance
        /// </summary>
        /// <param name="inventoryItem">The changed item</param>
        /// <param name="action">The action which changed the item</param>
        /// <param name="upgradeVersion">New Version</param>
        public InventoryItemChangedEventArgs(TcInventoryItem inventoryItem, TeInventoryAction action, [CanBeNull] TcSemanticVersion upgradeVersion)
        {
            // UpgradeVersion may be null; uninstall events pass null.
            this.Item = inventoryItem;
            this.Action = action;
            this.UpgradeVersion = upgradeVersion;
        }
    }

    /// <summary>
    /// Base class for package installers. Updates the inventory and notifies
    /// the package history and the fix installation order service about changed items.
    /// </summary>
    public abstract class TcAbstractPackageInstaller
    {
        /// <summary>
        /// Both services are subscribed here, so every inventory change reaches the package history
        /// first and the fix order service second, in this order.
        /// </summary>
        protected TcAbstractPackageInstaller(TiPackageHistoryService packageHistoryService, TiFixPackageInstallationOrderService fixPackageInstallationOrderService)
        {
            this.InventoryItemChangedEvent += packageHistoryService.InventoryItemChangedEvent;
            this.InventoryItemChangedEvent += fixPackageInstallationOrderService.InventoryItemChangedEvent;
        }

        /// <summary>
        /// Event which will be raised when an item changed its location
        /// </summary>
        public event EventHandler<InventoryItemChangedEventArgs> InventoryItemChangedEvent;

        /// <summary>
        /// Adds the given package to the inventory.
        /// </summary>
        /// <param name="inventoryItem">The inventory item what to add to the inventory</param>
        /// <param name="action">The action affecting the package</param>
        /// <param name="inventoryService">Service to interact with the inventory</param>
        /// <param name="upgradeVersion">The new version</param>
        protected void AddPackageToInventory(TcInventoryItem inventoryItem, TeInventoryAction action,
                                             TiInventoryService inventoryService,
                                             [CanBeNull] TcSemanticVersion upgradeVersion)
        {
            // get existing item
            TcInventoryItem previousItem = inventoryService.Get(inventoryItem.Id, inventoryItem.SemanticVersion);

            // Mark all other packages with the same packageId but a different version number as obsolete, E.g. package Valdano.SYS.LPM needs to be marked
            foreach (TcInventoryItem obsoleteItem in inventoryService.GetAll(inventoryItem.Id).Where(x => !x.SemanticVersion.Equals(inventoryItem.SemanticVersion)))
            {
                // Re-adding an existing item with Obsolete status replaces its record; other
                // versions stay in the inventory rather than being removed.
                TcInventoryItem packageItem = new TcInventoryItem(obsoleteItem, TeInventoryItemStatus.Obsolete);
                inventoryService.Add(packageItem);
            }

            // Mark all fixes of other versions of that package as obsolete. We want to make it explicit, that previously installed fixes are not here anymore
            foreach (TcInventoryItem obsoleteFix in inventoryService.GetInventory().Where(x => x.IsFixPackage && inventoryItem.EqualsId(x.FixesPackageId, true) && !x.SemanticVersion.IsEqualTo(inventoryItem.SemanticVersion)))
            {
                // Only fixes of other versions are marked; fixes of the version being added keep
                // their status.
                TcInventoryItem packageItem = new TcInventoryItem(obsoleteFix, TeInventoryItemStatus.Obsolete);
                inventoryService.Add(packageItem);
            }

            // now set status of item that should be added to inventory;
            // forced packages are set to IsUninstallable when manual is forced and they are installed
            // forced packages are always set to uninstallable
            TeInventoryItemStatus itemStatus = TeInventoryItemStatus.Uninstallable;
            // Forced installs keep an existing uninstallable status from a previous entry of the
            // same id and version, so a package that was already uninstallable does not pick up
            // the Forced flag. ForceManual packages always end up plain Uninstallable.
            if (action.HasFlag(TeInventoryAction.Forced) && !inventoryItem.ForceManual)
            {
                itemStatus = previousItem != null && previousItem.Status.HasFlag(TeInventoryItemStatus.Uninstallable)
                            ? previousItem.Status 
                            : TeInventoryItemStatus.Forced | TeInventoryItemStatus.Uninstallable;
            }

            // The item is written after the obsolete marking, so a later Add of the same version
            // is not overwritten by it.
            TcInventoryItem updatedItem = new TcInventoryItem(inventoryItem, itemStatus);
            inventoryService.Add(updatedItem);
            // Listeners receive the incoming item, not updatedItem, so they do not see the
            // computed status.
            InventoryItemChangedEvent?.Invoke(this, new InventoryItemChangedEventArgs(inventoryItem, action, upgradeVersion));
        }

        /// <summary>
        /// Marks the given package as uninstalled in the inventory.
        /// </summary>
        /// <param name="inventoryItem">The inventory item what to mark as uninstalled</param>
        /// <param name="action">The action affecting the package</param>
        /// <param name="inventoryService">Service to interact with the inventory</param>
        protected void MarkPackageAsUninstalled(TcInventoryItem inventoryItem, TeInventoryAction action,
                                                TiInventoryService inventoryService)
        {
            // The item is stored as passed; the caller sets its status.
            inventoryService.Add(inventoryItem);

            // Mark all fixes of that uninstalled packages as obsolete
            foreach (TcInventoryItem obsoleteFix in inventoryService.GetInventory().Where(x => x.IsFixPackage && inventoryItem.EqualsId(x.FixesPackageId, true) && x.SemanticVersion.IsEqualTo(inventoryItem.SemanticVersion)))
            {
                var packageItem = new TcInventoryItem(obsoleteFix, TeInventoryItemStatus.Obsolete);
                inventoryService.Add(packageItem);
            }

            InventoryItemChangedEvent?.Invoke(this, new InventoryItemChangedEventArgs(inventoryItem, action, null));
        }

        /// <summary>
        /// Helper method which parses package-info and create the package documentation for this package.
        /// </summary>
        protected void CreateMachineDocumentation(TiMachineDocumentationHandler handler, XElement summary)
        {
            // Missing elements give null; a missing Id still reaches the handler if a version
            // exists.
            var packageName = summary.Element("Id")?.Value;
            var versionString = summary.Element("Version")?.Value;
            var group = summary.Element("Group")?.Value;

            // Without a version, no documentation is written at all.
            if (!String.IsNullOrEmpty(versionString))
            {
                handler.Install(packageName, GetSystemVersionFromString(versionString), group);
            }
        }

        private Version GetSystemVersionFromString(string packageVersion)
        {
            var semanticVersion = TcSemanticVersion.Parse(packageVersion, false);
            if (semanticVersion.WasSystemVersion == false)
            {
                return new Version(semanticVersion.Major, semanticVersion.Minor, semanticVersion.Patch, 0);
            }
            else
            {
                return new Version(packageVersion);
            }
        }
    }
}
