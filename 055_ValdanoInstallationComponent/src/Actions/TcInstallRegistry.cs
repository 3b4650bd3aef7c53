using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Valdano.Annotations;
using Valdano.Annotations.Code;
using Microsoft.Win32;
using Valdano.Installation.Component.Interface;
using Valdano.Installation.Component.Interface.Actions;
using Valdano.Installation.Component.Interface.Services;
using Valdano.Installation.Component.Services;
using Valdano.Installation.Interfaces;
using Valdano.Installation.Interfaces.Exceptions;
using Valdano.Installation.Interfaces.Services;
using Valdano.Installation.Interfaces.Services.Inventory;
using Valdano.Installation.Interfaces.XmlHelpers;
using Valdano.Installation.Log;
using CompatibilityHelpers;
using Valdano.Installation.UserInterface.Properties;

namespace Valdano.Installation.Component.Actions
{
    /// <summary>
    /// The instance is tied to the document holding its action element, whose Registry child it
    /// reads and annotates with state across costing, install, commit, uninstall and rollback.
    /// </summary>
    [TcAction("InstallRegistry")]
    public class TcInstallRegistry : TcExecutableAction, TiUninstallableAction, TiCommittableAction
    {
        /// <summary>
        /// Cost charged per element in CalculateTotalCost, and the progress step passed after each
        /// key or value that is acted on.
        /// </summary>
        private const int costConstant = 10;
        /// <summary>
        /// Supplies IsUpgrade, IsDowngrade and PreviousMetadata, used only during costing.
        /// </summary>
        private readonly TiSystemProperties systemProperties;
        private readonly TiRegistryDuplicateResolver duplicateResolver;
        private readonly TiRegistryAttributePropagator attributePropagator;
        private readonly TiRegistryOwnerService registryOwnerService;
        /// <summary>
        /// Every registry call that opens, creates, deletes or writes goes through this service.
        /// </summary>
        private readonly TiRetryService retryService;
        /// <summary>
        /// Inventory entry of the package being run; a null entry or one with IsFixPackage false
        /// takes the non-fix paths everywhere.
        /// </summary>
        private readonly TcInventoryItem inventoryItem;

        /// <summary>
        /// Read state flags on a Key or Value element, where a missing attribute counts as false;
        /// the *InThisRun flags last until Commit turns them into Created or Installed or clears
        /// them.
        /// </summary>
        private bool WasCreated(XElement item) => item.Attribute("Created").AsBoolean(false);
        private bool WasInstalled(XElement item) => item.Attribute("Installed").AsBoolean(false);
        private bool WasCreatedInThisRun(XElement item) => item.Attribute("CreatedInThisRun").AsBoolean(false);
        private bool WasInstalledInThisRun(XElement item) => item.Attribute("InstalledInThisRun").AsBoolean(false);
        private bool WasRemovedInThisRun(XElement item) => item.Attribute("RemovedInThisRun").AsBoolean(false);

        /// <summary>
        /// Creates the key at the item's full path only if it does not exist yet; an existing key
        /// is left untouched and gets no flag, so rollback later removes only keys this run
        /// actually created.
        /// </summary>
        private void InstallKey([NotNull] RegistryKey root, [NotNull] XElement item, Mode mode)
        {                       
            var path = GetExpandedItemPath(item);
            using (var subKey = retryService.TryAgainOrThrow(() => root.OpenSubKey(path, true)))
            {
                if (subKey != null)
                {
                    Logger.Debug("InstallKey: Key already exists: {0}", path);
                    subKey.Close();
                    return;
                }
                Logger.Debug("InstallKey: {0}", path);
                using (var key = retryService.TryAgainOrThrow(() =>  root.CreateSubKey(path)))
                {
                    // During rollback the key is being put back rather than newly created, so it
                    // is not marked as created by this run.
                    if (mode != Mode.Rollback)
                    {
                        item.SetAttributeValue("CreatedInThisRun", "True");
                    }
                    key?.Close();
                }
            }
        }

        /// <summary>
        /// Writes one value under its parent key, which must already exist; InstallItems visits
        /// keys before the values inside them, and a missing parent raises
        /// TcRegistryKeyNotFoundException.
        /// </summary>
        private void InstallValue([NotNull] RegistryKey root, [NotNull] XElement item, Mode mode)
        {
            var parentKeyPath = GetExpandedItemPath(item);
            using (var subkey = retryService.TryAgainOrThrow(() => root.OpenSubKey(parentKeyPath, true)))
            {
                if (subkey == null)
                {
                    Logger.Error("Parent key {0} could not be opened", parentKeyPath);
                    throw new TcRegistryKeyNotFoundException("Parent key " + parentKeyPath + " could not be opened");
                }
                // Overwrite comes from the nearest element, the item itself or an ancestor, that
                // carries the attribute, defaulting to Force; for example Overwrite False on a Key
                // applies to every Value below it unless a closer element sets it.
                var overwrite = item.AncestorsAndSelf().FirstOrDefault(a => a.Attribute("Overwrite") != null)
                    ?.Attribute("Overwrite").AsEnum<TeOverwrite>() ?? TeOverwrite.Force;

                var name = GetExpandedItemName(item);

                // A write is skipped only when the value already exists and Overwrite is False;
                // the skipped element gets no InstalledInThisRun flag.
                if (subkey.GetValue(name) != null && overwrite == TeOverwrite.False)
                {
                    Logger.Debug("InstallValue: Should not overwrite: {0}\\{1}\\{2}", root.Name, parentKeyPath, name);
                }
                else
                {
                    object value;
                    var kind = GetExpandedItemValueKind(item);
                    if (kind == RegistryValueKind.MultiString)
                    {
                        // MultiString text uses the two characters backslash and zero as
                        // separator, so the text a\0b becomes the two strings a and b.
                        value = GetExpandedItemValue(item, "Value").Replace(@"\0", "\0").Split('\0');
                    }
                    else if (kind == RegistryValueKind.Binary)
                    {
                        // Binary text is comma-separated hexadecimal bytes, the same form
                        // FormatRegistryValue produces: 0A,FF becomes the bytes 0x0A and 0xFF.
                        value = GetExpandedItemValue(item, "Value").Split(',')
                            .Select(x => Convert.ToByte(x, 16)).ToArray();
                    }
                    else
                    {
                        value = GetExpandedItemValue(item, "Value");
                    }
                    Logger.Debug("InstallValue: {0} = {1} {2}", name, kind, value);
                    // Any existing value is deleted first, with no error when it is absent, and
                    // then written again with the requested kind.
                    retryService.TryAgainOrThrow(() => subkey.DeleteValue(name, false));
                    retryService.TryAgainOrThrow(() => subkey.SetValue(name, value, kind));
                    if (mode != Mode.Rollback)
                    {
                        item.SetAttributeValue("InstalledInThisRun", "True");
                    }
                }

                subkey.Close();
            }
        }

        /// <summary>
        /// Saves the value currently in the registry before it is changed or removed. An earlier
        /// backup in OldValue and OldType is moved to OldOldValue and OldOldType, which Commit uses
        /// for fix packages. With RestoreOnUninstall set, no OriginalValue yet and the element not
        /// yet Installed, the current value is also kept as OriginalValue, so only the state before
        /// the first install is remembered.
        /// </summary>
        private void BackupValue([NotNull] RegistryKey root, [NotNull] XElement item)
        {
            var path = GetExpandedItemPath(item);
            using (var parent = retryService.TryAgainOrThrow(() => root.OpenSubKey(path, true)))
            {
                if (parent == null)
                {
                    Logger.Error("Parent key {0} could not be opened. Parent does not exist -> no need to Backup.", path);
                    return;
                }
                var name = GetExpandedItemName(item);

                var oldValueAttr = item.Attribute("OldValue")?.Value;
                if (oldValueAttr != null)
                {
                    item.SetAttributeValue("OldOldValue", oldValueAttr);
                }
                var oldTypeAttr = item.Attribute("OldType")?.Value;
                if (oldTypeAttr != null)
                {
                    item.SetAttributeValue("OldOldType", oldTypeAttr);
                }
                // Multi-string and binary data become text that ParseRegistryValue can read back;
                // when the value does not exist the result is null and OldValue and OldType keep
                // whatever they held.
                var currentValue = FormatRegistryValue(parent.GetValue(name));
                RegistryValueKind? currentType = null;
                if (currentValue != null)
                {
                    currentType = parent.GetValueKind(name);
                    item.SetAttributeValue("OldValue", currentValue);
                    item.SetAttributeValue("OldType", currentType);
                }
                if (item.Attribute("RestoreOnUninstall").AsBoolean(false) && item.Attribute("OriginalValue") == null && !WasInstalled(item))
                {
                    // Setting a null value removes the attribute in LINQ to XML, so a value that
                    // did not exist stores neither OriginalValue nor OriginalType.
                    item.SetAttributeValue("OriginalValue", currentValue);
                    if (currentValue != null)
                    {
                        item.SetAttributeValue("OriginalType", currentType);
                    }
                }

                parent.Close();
            }
        }

        /// <summary>
        /// Puts back the value saved in OldValue and OldType by BackupValue.
        /// </summary>
        private void RestorePreviousValue([NotNull] RegistryKey root, [NotNull] XElement item)
        {
           RestoreValue(root, item, "OldValue", "OldType");
        }

        /// <summary>
        /// Puts back the value seen before the first install, which exists only for items with
        /// RestoreOnUninstall.
        /// </summary>
        private void RestoreOriginalValue([NotNull] RegistryKey root, [NotNull] XElement item)
        {
            RestoreValue(root, item, "OriginalValue", "OriginalType");
        }

        /// <summary>
        /// Writes a saved value back from the two named attributes and then deletes them, so
        /// restoring the same element twice does nothing the second time. Without the value
        /// attribute nothing happens; when the key is missing the error is logged and the
        /// attributes stay. The stored kind drives parsing, so a Binary entry saved as 0A,FF is
        /// written back as two bytes.
        /// </summary>
        private void RestoreValue([NotNull] RegistryKey root, [NotNull] XElement item, string oldValueAttrName, string oldTypeAttrName)
        {
            var path = GetExpandedItemPath(item);
            var value = item.Attribute(oldValueAttrName).AsString();
            if (value != null)
            {              
                using (var subKey = retryService.TryAgainOrThrow(() => root.OpenSubKey(path, true)))
                {
                    if (subKey == null)
                    {
                        Logger.Error("Parent key {0} could not be opened", path);
                        return;
                    }

                    var name = GetExpandedItemName(item);
                    var type = item.Attribute(oldTypeAttrName).AsRegistryValueKind();

                    Logger.Debug("RestoreValue: {0} = {1} {2}", name, type, value);

                    retryService.TryAgainOrThrow(() => subKey.DeleteValue(name, false));
                    retryService.TryAgainOrThrow(() => subKey.SetValue(name, ParseRegistryValue(value, type), type));

                    item.SetAttributeValue(oldValueAttrName,null);
                    item.SetAttributeValue(oldTypeAttrName, null);
                    subKey.Close();
                }
            }
        }

        /// <summary>
        /// Deletes a key only when it exists and holds neither subkeys nor values; a key that still
        /// has content is kept and not flagged as removed.
        /// </summary>
        private void RemoveKey([NotNull] RegistryKey root, [NotNull] XElement item, Mode mode)
        {
            var path = GetExpandedItemPath(item);
            // Opened read-only just to inspect it; the handle is closed before the delete below.
            using (var subKey = retryService.TryAgainOrThrow(() => root.OpenSubKey(path, false)))
            {
                if (subKey == null)
                {
                    Logger.Debug("RemoveKey: Key does not exist: {0}", path);
                    return;
                }

                if (subKey.GetSubKeyNames().Any() || subKey.GetValueNames().Any())
                {
                    Logger.Debug("RemoveKey: Key not empty: {0}", path);
                    subKey.Close();
                    return;
                }

                subKey.Close();
            }

            Logger.Debug("RemoveKey: {0}", path);
            // DeleteSubKey removes this single key, not a tree, which is why the emptiness check
            // above comes first.
            retryService.TryAgainOrThrow(() => root.DeleteSubKey(path));
            if (mode != Mode.Rollback)
            {
                item.SetAttributeValue("RemovedInThisRun", "True");
            }
        }

        /// <summary>
        /// Deletes the item's value if present and, outside rollback, flags it RemovedInThisRun; a
        /// missing key or value is not an error and leaves no flag.
        /// </summary>
        private void RemoveValue([NotNull] RegistryKey root, [NotNull] XElement item, Mode mode)
        {
            var parentKeyPath = GetExpandedItemPath(item);
            using (var subKey = retryService.TryAgainOrThrow(() => root.OpenSubKey(parentKeyPath, true)))
            {
                if (subKey == null)
                {
                    Logger.Error("Parent key {0} could not be opened. Parent does not exist -> no need to Remove.", parentKeyPath);
                    return;
                }

                var name = GetExpandedItemName(item);
                if (subKey.GetValue(name) == null)
                {
                    Logger.Debug("RemoveValue: Value does not exist: {0}", name);
                    subKey.Close();
                    return;
                }

                Logger.Debug("RemoveValue: {0}", name);
                retryService.TryAgainOrThrow(() => subKey.DeleteValue(name, false));
                if (mode != Mode.Rollback)
                {
                    item.SetAttributeValue("RemovedInThisRun", "True");
                }
                subKey.Close();
            }
        }

        /// <summary>
        /// Used for non-fix packages before a value is backed up and written or removed: when
        /// another package is recorded as owner of this entry, ownership is moved to this one.
        /// </summary>
        private void TakeOverRegistryEntry(XElement item, RegistryHive hive)
        {
            var registryPath = registryOwnerService.GetItemPath(item, hive);
            var ownerOfRegistryEntry = registryOwnerService.GetOwnerOfRegistryEntry(registryPath);

            // Entries with no recorded owner, or whose owner matches this package's ID property,
            // need no change.
            if (ownerOfRegistryEntry == null || ownerOfRegistryEntry.EqualsId(Properties.Get<string>("ID"), true))
            {
                return;
            }
            
            // We need to put your entry under our control because we will write the state to the registry.
            registryOwnerService.TakeRegistryEntryOwnership(ownerOfRegistryEntry.Id, registryPath);
        }

        /// <summary>
        /// Used for fix packages: records the owner entry when isInstall is true and removes it
        /// otherwise, keyed by the fixed package's ID and the item's path in the given hive.
        /// </summary>
        private void SetInstallstateRegistryEntryForOwner(XElement item, RegistryHive hive, bool isInstall)
        {
            var registryPath = registryOwnerService.GetItemPath(item, hive);

            if (isInstall)
            {
                registryOwnerService.SetRegistryOwnerRegistryEntry(inventoryItem.FixesPackageId, registryPath, item);
            }
            else
            {
                registryOwnerService.RemoveRegistryOwnerRegistryEntry(inventoryItem.FixesPackageId, registryPath, item);
            }
        }

        public TcInstallRegistry(TiLogger logger, TiPackageInstaller installationController,
            TiStringExpander stringExpander, TiSystemProperties systemProperties,
            TiRegistryDuplicateResolver duplicateResolver, TiRegistryAttributePropagator attributePropagator,
            TiRegistryOwnerService registryOwnerService, TiRetryService retryService, XElement self) : base(logger,
            installationController, stringExpander, self)
        {
            this.duplicateResolver = duplicateResolver;
            this.attributePropagator = attributePropagator;
            this.registryOwnerService = registryOwnerService;
            this.retryService = retryService;
            this.systemProperties = systemProperties;
            // All later Registry lookups start from this root, which is null when the action
            // element is not part of a document.
            Root = self.Document?.Root;
            inventoryItem = installationController.InventoryItem;
        }

        /// <summary>
        /// Removal runs first so that values dropped because their condition is now false are
        /// deleted, and InstallItems can then restore their original values.
        /// </summary>
        public override void Execute(Action<double, String> progressCallback)
        {
            RemoveItems(Mode.Install, progressCallback);
            InstallItems(Mode.Install, progressCallback);
        }

        /// <summary>
        /// Makes this run's results lasting on the XML: InstalledInThisRun and CreatedInThisRun
        /// become Installed and Created, and RemovedInThisRun clears both. Because the removal
        /// check comes last, an element flagged both installed and removed in this run ends with
        /// neither flag.
        /// </summary>
        public void Commit()
        {
            var registry = Root.RequiredElement("Registry");
            Logger.Info("Running commit actions");
            foreach (var element in registry.Descendants())
            {
                if(element.Attribute("InstalledInThisRun").AsBoolean(false))
                {
                    element.SetAttributeValue("Installed","True");
                    element.SetAttributeValue("InstalledInThisRun",null);
                }
                if (element.Attribute("CreatedInThisRun").AsBoolean(false))
                {
                    element.SetAttributeValue("Created", "True");
                    element.SetAttributeValue("CreatedInThisRun", null);
                }
                if (element.Attribute("RemovedInThisRun").AsBoolean(false))
                {
                    element.SetAttributeValue("Installed", null);
                    element.SetAttributeValue("Created", null);
                    element.SetAttributeValue("RemovedInThisRun", null);
                }
                // A fix package keeps its backup: the value saved before this run's backup, if
                // any, goes back into OldValue, so over several fix runs OldValue keeps the value
                // seen before the first of them, which uninstalling the fix restores.
                if (inventoryItem?.IsFixPackage ?? false)
                {
                    var oldOldValue = element.Attribute("OldOldValue")?.Value;
                    if (oldOldValue != null)
                    {
                        element.SetAttributeValue("OldValue", oldOldValue);
                        element.SetAttributeValue("OldOldValue", null);
                    }

                    var oldOldType = element.Attribute("OldOldType")?.Value;
                    if (oldOldType != null)
                    {
                        element.SetAttributeValue("OldType", oldOldType);
                        element.SetAttributeValue("OldOldType", null);
                    }
                }
                else
                {
                    // Other packages drop all backups at commit; only OriginalValue remains for
                    // uninstall.
                    element.SetAttributeValue("OldValue", null);
                    element.SetAttributeValue("OldType", null);
                    element.SetAttributeValue("OldOldValue", null);
                    element.SetAttributeValue("OldOldType", null);
                }
            }
        }

        /// <summary>
        /// Removes what is marked Created or Installed, then restores values: fix packages put back
        /// OldValue, other packages put back OriginalValue where one was recorded.
        /// </summary>
        public void Uninstall(Action<double, String> progressCallback)
        {
            RemoveItems(Mode.Uninstall, progressCallback);
            InstallItems(Mode.Uninstall, progressCallback);
        }

        /// <summary>
        /// Acts only on *InThisRun flags: RemoveItems deletes keys and values this run created or
        /// wrote, then InstallItems recreates keys this run removed and writes back values from
        /// this run's OldValue backup.
        /// </summary>
        public override void Rollback(Action<double, String> progressCallback)
        {
            RemoveItems(Mode.Rollback, progressCallback);
            InstallItems(Mode.Rollback, progressCallback);
        }

        public override void PerformCosting()
        {
            // Benchmark PerformCosting and print elapsed time
            var timer = DateTime.UtcNow;
            // Creates the Registry element when absent, since the later steps and the
            // RequiredElement lookups expect it; key paths are split before the previous version's
            // items are merged, and conditions are evaluated before propagation, duplicate
            // resolution and costing.
            Logger.Trace("Performing registry costing");

            var registryNode = Root.Element("Registry");
            if (registryNode == null)
            {
                registryNode = new XElement("Registry");
                Root.Add(registryNode);
            }

            ExpandRegistryRoots(registryNode);

            // Merged items carry Condition False, so they can only take part through the removal
            // paths.
            if (systemProperties.IsUpgrade || systemProperties.IsDowngrade)
            {
                MergeUpgradeItems(registryNode);
            }

            EvaluateConditions(registryNode);
            attributePropagator.PropagateAttributes(registryNode);
            duplicateResolver.ResolveDuplicates(registryNode);

            // The total covers the whole Registry subtree, the Registry element itself included.
            Cost = CalculateTotalCost(registryNode);

            var elapsedTime = DateTime.UtcNow - timer;
            Logger.Trace("Registry costing complete. Elapsed time {0} ms.", elapsedTime.TotalMilliseconds);
        }

        private static void ExpandRegistryRoots(XElement element)
        {
            foreach (var root in element.Elements("Root"))
            {
                ExpandRegistryKeys(root);
            }
        }

        /// <summary>
        /// Replaces each Key whose Path holds more than one segment with a chain of nested keys.
        /// Children are expanded first, and the copy made below carries the already expanded
        /// children. Example: Path A\B\C gives Key A containing Key B containing the copied key
        /// with Path C.
        /// </summary>
        private static void ExpandRegistryKeys(XElement element)
        {
            // ToList takes a snapshot because ReplaceWith changes the element's children during
            // the loop.
            foreach (var key in element.Elements("Key").ToList())
            {
                ExpandRegistryKeys(key);
                var pathParts = key.Attribute("Path");
                if (pathParts != null && pathParts.Value.Contains(Path.DirectorySeparatorChar))
                {
                    var splittedPath = pathParts.Value.Split(new[] { "\\" }, StringSplitOptions.None).ToList();
                    var newKey = new XElement(key);

                    // For A\B\C: Take keeps A and B as new keys, Union appends the copy, Reverse
                    // gives copy, B, A, and Aggregate adds the copy into B and then B into A,
                    // returning A as the outermost element.
                    var newParent =
                        splittedPath
                        .Take(splittedPath.Count() - 1)
                        .Select(x => new XElement("Key", new XAttribute("Path", x)))
                        .Union(new[] { newKey })
                        .Reverse()
                        .Aggregate((child, parent) => { parent.Add(child); return parent; });
                    
                    // Only the last segment stays on the copied key; its other attributes and its
                    // children are unchanged.
                    newKey.SetAttributeValue("Path", splittedPath.Last());
                    key.ReplaceWith(newParent);
                }
            }
        }

        /// <summary>
        /// Each element whose condition holds costs costConstant plus the cost of its children, and
        /// a failing condition drops its whole subtree. Example: Registry, one Root, one Key and
        /// two Values, all passing, give 10 + 10 + 10 + 10 + 10 = 50.
        /// </summary>
        private int CalculateTotalCost(XElement element)
        {
            return CheckCondition(element)
                ? element.Elements().Aggregate(costConstant, (current, child) => current + CalculateTotalCost(child))
                : 0;
        }

        #region Helpers

        //each top-level element followed by its descendants in reverse order
        private IEnumerable<XElement> GetReverseDescendants(XElement root)
        {
            // For A containing B containing C, followed by D containing E, this yields A, C, B, D,
            // E: each Root comes before its items, while keys come after their subkeys and values.
            return root.Elements().SelectMany(e => new[] { e }.Concat(e.Descendants().Reverse()));
        }

        /// <summary>
        /// Because items arrive deepest-first, RemoveKey only meets a key after its values and
        /// subkeys were handled in the same pass.
        /// </summary>
        private void RemoveItems(Mode mode, Action<double, String> progressCallback)
        {
            progressCallback.Invoke(0, Resources.TcInstallRegistry_RemoveItem);
            var registry = Root.RequiredElement("Registry");

            RegistryKey foundRootElement = null;
            // Hive of the current Root, passed to the owner service; it is 0 only until the first
            // Root is read.
            RegistryHive softOwnerRootElement = 0;
            foreach (var element in GetReverseDescendants(registry))
            {
                var elementType = GetElementType(element);

                switch (elementType)
                {
                    // Each Root opens the base key for its hive and view, which the Keys and
                    // Values that follow use until the next Root.
                    case ElementType.Root:
                        softOwnerRootElement = GetRootHive(element);
                        var view = GetRootView(element);
                        foundRootElement = RegistryExtensions.OpenBaseKey(softOwnerRootElement, view);
                        break;
                    case ElementType.Key:
                        // Keys are removed on install when CheckConditionRecursive fails for a key
                        // marked Created, on uninstall for every Created key, and on rollback for
                        // keys created in this run.
                        if ((mode == Mode.Install && !CheckConditionRecursive(element) && WasCreated(element)) ||
                            (mode == Mode.Uninstall && WasCreated(element)) ||
                            (mode == Mode.Rollback && WasCreatedInThisRun(element)))
                        {
                            if (foundRootElement == null)
                            {
                                throw new TcConfigurationError($@"Registry key {element.Name} does not have a root element");
                            }
                            RemoveKey(foundRootElement, element, mode);
                            progressCallback.Invoke(costConstant, null);
                        }
                        break;
                    case ElementType.Value:
                        if (foundRootElement == null)
                        {
                            throw new TcConfigurationError($@"Registry value {element.Name} does not have a root element");
                        }

                        // On install, a value installed earlier whose condition now fails is
                        // backed up and deleted; the backup lets a rollback write it back, and
                        // InstallItems then restores its OriginalValue if one exists.
                        if (mode == Mode.Install && !CheckConditionRecursive(element) && WasInstalled(element))
                        {
                            if (inventoryItem?.IsFixPackage ?? false)
                            {
                                SetInstallstateRegistryEntryForOwner(element, softOwnerRootElement, true);
                            }
                            else
                            {
                                TakeOverRegistryEntry(element, softOwnerRootElement);
                            }
                            BackupValue(foundRootElement, element);
                            RemoveValue(foundRootElement, element, mode);
                            progressCallback.Invoke(costConstant, null);
                        }
                        else if ((mode == Mode.Uninstall && WasInstalled(element)) ||
                                 (mode == Mode.Rollback && WasInstalledInThisRun(element)))
                        {
                            // On uninstall of installed values, or rollback of values written in
                            // this run, a fix package puts back OldValue when both OldType and
                            // OldValue exist and otherwise deletes the value; other packages
                            // delete it, leaving any OriginalValue for InstallItems.
                            if (inventoryItem?.IsFixPackage ?? false)
                            {
                                SetInstallstateRegistryEntryForOwner(element, softOwnerRootElement, false);
                                if (element.Attributes().Any(x => x.Name.LocalName.Equals("OldType")) &&
                                        element.Attributes().Any(x => x.Name.LocalName.Equals("OldValue")))
                                {
                                    RestorePreviousValue(foundRootElement, element);
                                }
                                else
                                {
                                    RemoveValue(foundRootElement, element, mode);
                                }
                            }
                            else
                            {
                                RemoveValue(foundRootElement, element, mode);
                            }
                            progressCallback.Invoke(costConstant, null);
                        }
                        break;
                    default:
                        var lineInfo = (IXmlLineInfo)element;
                        throw new TcConfigurationError(lineInfo.HasLineInfo()
                            ? $@"Unsupported element found under Registry: {element.Name.LocalName} (line {lineInfo.LineNumber})"
                            : $@"Unsupported element found under Registry: {element.Name.LocalName}");
                }
            }

            foundRootElement?.Close();
        }

        /// <summary>
        /// Walks the Registry subtree in document order, so each Root opens its base key before its
        /// items and every key is created before the keys and values inside it.
        /// </summary>
        private void InstallItems(Mode mode, Action<double, String> progressCallback)
        {
            progressCallback.Invoke(0, Resources.TcInstallRegistry_InstallItem);
            var registry = Root.RequiredElement("Registry");

            RegistryKey rootElement = null;
            RegistryHive softOwnerRootElement = 0;
            foreach (var element in registry.Descendants())
            {
                var elementType = GetElementType(element);

                switch (elementType)
                {
                    case ElementType.Root:
                        softOwnerRootElement = GetRootHive(element);
                        var view = GetRootView(element);
                        rootElement = RegistryExtensions.OpenBaseKey(softOwnerRootElement, view);
                        break;

                    case ElementType.Key:
                        // Keys are created on install when CheckConditionRecursive passes and on
                        // rollback when this run removed them; uninstall creates no keys.
                        if ((mode == Mode.Install && CheckConditionRecursive(element)) ||
                            (mode == Mode.Rollback && WasRemovedInThisRun(element)))
                        {
                            if (rootElement == null)
                            {
                                throw new TcConfigurationError(
                                    $@"Registry key {element.Name} does not have a root element");
                            }
                            InstallKey(rootElement, element, mode);
                            progressCallback.Invoke(costConstant, null);
                        }
                        break;
                    case ElementType.Value:
                        if (rootElement == null)
                        {
                            throw new TcConfigurationError($@"Registry value {element.Name} does not have a root element");
                        }

                        // Values whose condition passes are backed up before being written, so
                        // rollback can restore the previous content.
                        if (mode == Mode.Install && CheckConditionRecursive(element))
                        {
                            if (inventoryItem?.IsFixPackage ?? false)
                            {
                                SetInstallstateRegistryEntryForOwner(element, softOwnerRootElement, true);
                            }
                            else
                            {
                                TakeOverRegistryEntry(element, softOwnerRootElement);
                            }
                            BackupValue(rootElement, element);
                            InstallValue(rootElement, element, mode);
                            progressCallback.Invoke(costConstant, null);
                        }
                        else if (mode == Mode.Install && WasRemovedInThisRun(element))
                        {
                            // A value deleted by RemoveItems earlier in this same install, because
                            // its condition failed, gets back the value it had before the first
                            // install, if one was recorded.
                            if (inventoryItem?.IsFixPackage ?? false)
                            {
                                SetInstallstateRegistryEntryForOwner(element, softOwnerRootElement, false);
                            }
                            RestoreOriginalValue(rootElement, element);
                            progressCallback.Invoke(costConstant, null);
                        }
                        else if (((mode == Mode.Rollback) && (WasInstalledInThisRun(element) || WasRemovedInThisRun(element))))
                        {
                            // Rollback writes back the OldValue saved in this run for values this
                            // run wrote or deleted; written values were already deleted by
                            // RemoveItems.
                            if (inventoryItem?.IsFixPackage ?? false)
                            {
                                SetInstallstateRegistryEntryForOwner(element, softOwnerRootElement, false);
                            }
                            RestorePreviousValue(rootElement, element);
                            progressCallback.Invoke(costConstant, null);
                        }
                        else if (mode == Mode.Uninstall)
                        {
                            // On uninstall fix packages restore OldValue and other packages
                            // restore OriginalValue; elements without the matching attribute are
                            // left as they are by RestoreValue.
                            if (inventoryItem?.IsFixPackage ?? false)
                            {
                                SetInstallstateRegistryEntryForOwner(element, softOwnerRootElement, false);
                                RestorePreviousValue(rootElement, element);
                            }
                            else
                            {
                                RestoreOriginalValue(rootElement, element);
                            }
                            progressCallback.Invoke(costConstant, null);
                        }
                        break;

                    default:
                        var lineInfo = (IXmlLineInfo)element;
                        throw new TcConfigurationError(lineInfo.HasLineInfo()
                            ? $@"Unsupported element found under Registry: {element.Name.LocalName} (line {lineInfo.LineNumber})"
                            : $@"Unsupported element found under Registry: {element.Name.LocalName}");
                }
            }

            rootElement?.Close();
        }

        /// <summary>
        /// Selects which elements act in RemoveItems and InstallItems; in rollback no *InThisRun
        /// flag is set.
        /// </summary>
        private enum Mode
        {
            Install = 1,
            Uninstall = 2,
            Rollback = 3
        }

        /// <summary>
        /// Turns registry data into attribute text: a string array is joined with the two
        /// characters backslash and zero, a byte array becomes comma-separated two-digit hex such
        /// as 0A,FF, and anything else is returned unchanged. Null stays null, which BackupValue
        /// reads as no existing value.
        /// </summary>
        private static object FormatRegistryValue(object value)
        {
            var strings = value as string[];
            if (strings != null)
                return string.Join(@"\0", strings);
            var bytes = value as byte[];
            if (bytes != null)
                return string.Join(",", bytes.Select(b => b.ToString("X2", CultureInfo.InvariantCulture)));
            return value;
        }

        /// <summary>
        /// Reverses FormatRegistryValue according to the stored kind.
        /// </summary>
        private static object ParseRegistryValue(string value, RegistryValueKind kind)
        {
            if (kind == RegistryValueKind.MultiString)
                return value.Replace(@"\0", "\0").Split('\0');
            if (kind == RegistryValueKind.Binary)
                return value.Length == 0 ? new byte[0] : value.Split(',').Select(x => Convert.ToByte(x, 16)).ToArray();
            return value;
        }

        /// <summary>
        /// Value names are required and are expanded with the package properties before use.
        /// </summary>
        private string GetExpandedItemName(XElement item)
        {
            var name = item.Attribute("Name");
            if (name == null)
            {
                throw new TcConfigurationError("Name attribute is missing");
            }
            return StringExpander.ExpandString(name.Value, Properties);
        }

        /// <summary>
        /// Builds the path from the Path attributes of the item, when it is itself a Key, and of
        /// its Key ancestors, outermost first. Example: Key Software containing Key Vendor
        /// containing a Value gives Software\Vendor; combining starts from an empty string, so the
        /// first segment is taken as is.
        /// </summary>
        private string GetExpandedItemPath(XElement item)
        {
            var pathSegments = item.AncestorsAndSelf("Key").Attributes("Path").Select(a => a.Value);
            var path = pathSegments.Reverse().Aggregate(string.Empty,Path.Combine);
            var pathExpanded = StringExpander.ExpandString(path, Properties);
            // An expansion that yields nothing is a configuration error, so no operation runs
            // against the hive's base key itself.
            if (string.IsNullOrEmpty(pathExpanded))
                throw new TcConfigurationError("Path resolves to empty value");

            return pathExpanded;
        }

        private string GetExpandedItemValue(XElement item, string attributeName = "Value")
        {
            var value = item.Attribute(attributeName);
            if (value == null)
                throw new TcConfigurationError($@"Value attribute is missing (AttributeName={attributeName})");
            return StringExpander.ExpandString(value.Value, Properties);
        }

        /// <summary>
        /// The Type attribute is required and is converted with AsRegistryValueKind.
        /// </summary>
        private RegistryValueKind GetExpandedItemValueKind(XElement item, string attributeName = "Type")
        {
            var type = item.Attribute(attributeName);
            if (type == null)
                throw new TcConfigurationError($@"Type attribute is missing (AttributeName={attributeName})");
            return type.AsRegistryValueKind();
        }

        /// <summary>
        /// A Root without Hive fails with InvalidOperationException, unlike the configuration
        /// errors raised elsewhere.
        /// </summary>
        private RegistryHive GetRootHive(XElement item)
        {
            var hive = item.Attribute("Hive");
            if (hive == null)
            {
                throw new InvalidOperationException("No root for registry keys found");
            }
            return hive.AsRegistryHive();
        }

        private RegistryExtensions.RegistryView GetRootView(XElement item)
        {
            return item.Attribute("View").AsRegistryView();
        }

        /// <summary>
        /// Deep-copies the previous version's registry items, marks every copy and its descendants
        /// Condition False, and puts them before the current items. With a false condition they
        /// never install, while copies marked Created or Installed qualify for removal in
        /// RemoveItems.
        /// </summary>
        private void MergeUpgradeItems(XElement parentElement)
        {
            Logger.Info("Upgrade detected. Merging the previous version's registry items into ours.");

            var previousRegistry = systemProperties.PreviousMetadata
                    .Elements("Registry")
                    .Elements()
                    .Select(e => new XElement(e))
                    .ToList();

            foreach (var element in previousRegistry.DescendantsAndSelf())
            {
                element.SetAttributeValue("Condition", "False");
            }

            parentElement.AddFirst(previousRegistry);
        }

        /// <summary>
        /// Keeps the raw expression in OriginalCondition and replaces Condition with True or False
        /// from ExpandBool, formatted with the invariant culture so later checks see a fixed
        /// spelling.
        /// </summary>
        private void EvaluateConditions(XElement root)
        {
            var elements = root.Descendants().ToList();
            foreach (var element in elements)
            {
                var condition = element.Attribute("Condition");
                if (condition != null)
                {
                    var originalCondition = condition.Value;
                    element.SetAttributeValue("OriginalCondition", originalCondition);
                    element.SetAttributeValue("Condition",
                        StringExpander.ExpandBool(originalCondition, Properties).ToString(CultureInfo.InvariantCulture));
                }
            }
        }

        /// <summary>
        /// Maps the element's local name to ElementType; a name AsEnum rejects with FormatException
        /// becomes a configuration error that quotes the XML line when line info was loaded.
        /// </summary>
        private ElementType GetElementType(XElement element)
        {
            var name = element.Name.LocalName;
            try
            {
                return name.AsEnum<ElementType>();
            }
            catch (FormatException)
            {
                var lineInfo = (IXmlLineInfo) element;
                throw new TcConfigurationError(lineInfo.HasLineInfo()
                    ? $@"Unsupported element found under Registry: {name} (line {lineInfo.LineNumber})"
                    : $@"Unsupported element found under Registry: {name}");
            }
        }

        /// <summary>
        /// Element names accepted under Registry; the match against the local name is done by
        /// AsEnum.
        /// </summary>
        private enum ElementType
        {
            Root = 1,
            Key = 2,
            Value = 3
        }

        #endregion

        /// <summary>
        /// Document root set in the constructor; every Registry lookup starts here.
        /// </summary>
        private XElement Root { get; }
    }
}
