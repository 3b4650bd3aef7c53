/*
 * Applies the environment variable entries in the package's XML metadata and writes the state it
 * needs back onto those same elements: OriginalValue, PreviousOriginalValue, Installed and
 * RemoveValue. PerformCosting has to run first, because it creates the EnvironmentVariables
 * container, expands the attributes and, on an upgrade or downgrade, merges in the previous
 * version's entries. Execute then writes each variable. Commit, Rollback and Uninstall later read
 * the attributes that Execute and the merge left behind. Every write to the environment goes
 * through the retry service, and for fix packages each change is also recorded with the ownership
 * service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using CompatibilityHelpers;
using JetBrains.Annotations;
using Valdano.Installation.Component.Interface;
using Valdano.Installation.Component.Interface.Actions;
using Valdano.Installation.Component.Interface.Services;
using Valdano.Installation.Component.Services;
using Valdano.Installation.Interfaces;
using Valdano.Installation.Interfaces.Services;
using Valdano.Installation.Interfaces.Services.Inventory;
using Valdano.Installation.Interfaces.XmlHelpers;
using Valdano.Installation.Log;

namespace Valdano.Installation.Component.Actions
{
    /// <summary>
    /// Installer action that sets or appends environment variables; it is also uninstallable, so
    /// the XML state it records must survive until uninstall.
    /// </summary>
    [TcAction(@"InstallEnvironmentVariables")]
    public class TcInstallEnvironmentVariables : TcExecutableAction, TiUninstallableAction
    {
        #region Nested Types

        /// <summary>
        /// Set replaces the whole value of a variable, while Add appends one entry to a
        /// semicolon-separated list and later removes only that entry.
        /// </summary>
        private enum TeModificationType
        {
            Set,
            Add
        }

        #endregion Nested Types

        #region Fields

        /// <summary>
        /// Tracks which package owns a variable's entry, so that fix packages and take-overs can be
        /// recorded and undone.
        /// </summary>
        private readonly TiEnvironmentVariableOwnerService environmentVariableOwnerService;

        private readonly TiSystemProperties systemProperties;

        /// <summary>
        /// Wraps every environment write, so a failing write is retried and then thrown instead of
        /// being ignored.
        /// </summary>
        private readonly TiRetryService retryService;

        /// <summary>
        /// Can be null, so every use guards with ?. and treats a null item as not a fix package.
        /// </summary>
        [CanBeNull]
        private readonly TcInventoryItem inventoryItem;

        /// <summary>
        /// Names that a Set entry may never overwrite; they are compared case-insensitively, so
        /// "PATH" is refused as well.
        /// </summary>
        private static readonly string[] allSystemEnvVariables = new string[]
        {
            "Path",
            "PATHEXT",
            "NUMBER_OF_PROCESSORS",
            "OS",
            "PROCESSOR_ARCHITECTURE",
            "PROCESSOR_IDENTIFIER",
            "PROCESSOR_LEVEL",
            "PROCESSOR_REVISION",
            "ComSpec",
            "USERNAME",
            "windir"
        };

        /// <summary>
        /// The same list without Path and PATHEXT, used for Add entries, so those two may be
        /// appended to but never replaced outright.
        /// </summary>
        private static readonly string[] prohibitedSystemEnvVariables = new string[]
        {
            "NUMBER_OF_PROCESSORS",
            "OS",
            "PROCESSOR_ARCHITECTURE",
            "PROCESSOR_IDENTIFIER",
            "PROCESSOR_LEVEL",
            "PROCESSOR_REVISION",
            "ComSpec",
            "USERNAME",
            "windir"
        };

        #endregion Fields

        #region Properties

        /// <summary>
        /// Root of the whole metadata document and not the action's own element; all phases read
        /// and write the EnvironmentVariables container under it.
        /// </summary>
        private XElement Root { get; }

        #endregion Properties

        #region Constructors and Destructors

        public TcInstallEnvironmentVariables(TiLogger logger, TiPackageInstaller installationController, TiStringExpander stringExpander, TiEnvironmentVariableOwnerService environmentVariableOwnerService, TiSystemProperties systemProperties, TiRetryService retryService, XElement self)
            : base(logger, installationController, stringExpander, self)
        {
            this.environmentVariableOwnerService = environmentVariableOwnerService;
            this.systemProperties = systemProperties;
            this.retryService = retryService;
            // The inventory item is read once here, so every phase sees the same fix-package
            // status.
            inventoryItem = installationController.InventoryItem;

            XDocument doc = self.Document;
            this.Root = doc?.Root;
        }

        #endregion Constructors and Destructors

        #region Public Methods and Operators

        /// <summary>
        /// Prepares the entry list that Execute, Commit, Rollback and Uninstall iterate without
        /// checking for null.
        /// </summary>
        public override void PerformCosting()
        {
            base.PerformCosting();
            XElement root = Root.Element("EnvironmentVariables");
            // Creating an empty container when none exists lets the later phases call
            // Root.Element("EnvironmentVariables") safely on packages with no variables.
            if (root == null)
            {
                root = new XElement("EnvironmentVariables");
                Root.Add(root);
            }
            // Expansion runs before the merge, so current names and values are compared with the
            // previous metadata in their expanded form.
            ExpandAttributes(root);

            if (systemProperties.IsUpgrade || systemProperties.IsDowngrade)
            {
                MergeUpgradeItems(root);
            }
        }

        /// <summary>
        /// For each entry, first records the value it found, then writes, then marks the entry
        /// Installed only when something was actually written.
        /// </summary>
        public override void Execute(Action<double, string> progressCallback)
        {
            foreach (XElement environmentVariable in Root.Element("EnvironmentVariables").Elements("EnvironmentVariable"))
            {
                string variableName = environmentVariable.RequiredAttribute("Name").AsString();
                string value = environmentVariable.RequiredAttribute("Value").AsString();
                EnvironmentVariableTarget target = environmentVariable.Attribute("Target").AsEnvironmentVariableTarget(EnvironmentVariableTarget.Machine);
                TeModificationType type = environmentVariable.Attribute("Type").AsEnum<TeModificationType>();
                string oldBackupValue = environmentVariable.Attribute("OriginalValue").AsString();

                // backup value before modification; so we can restore, when commit or rollback is called
                environmentVariable.SetAttributeValue("PreviousOriginalValue", oldBackupValue);

                string originalValue = TcEnvironment.GetEnvironmentVariable(variableName, target);
                // A variable that does not exist yet keeps whatever OriginalValue the entry
                // already carries, for example one merged from the previous version.
                if (originalValue != null)
                {
                    environmentVariable.SetAttributeValue("OriginalValue", originalValue);
                    Logger.Debug("Storing originalValue: {0} of EnvironmentVariable: {1} in Target {2}, ", originalValue, variableName, target);
                }
                switch (type)
                {
                    case TeModificationType.Set:
                        if (IsSystemEnvironmentVariable(variableName))
                        {
                            throw new UnauthorizedAccessException("Access denied. Overwriting the predefined environment variable \"" + variableName + "\" is not allowed.");
                        }
                        // A fix package records its value under the id of the package it fixes;
                        // any other package instead takes ownership away from a different owner
                        // before overwriting.
                        if (inventoryItem?.IsFixPackage ?? false)
                        {
                            environmentVariableOwnerService.SetEnvVarOwnerEntry(inventoryItem.FixesPackageId, variableName, value, target);
                        }
                        else
                        {
                            TakeOverEnvironmentVariable(variableName, target);
                        }

                        retryService.TryAgainOrThrow(() =>
                        {
                            TcEnvironment.SetEnvironmentVariable(variableName, value, target);
                        });
                        environmentVariable.SetAttributeValue("Installed", "True");
                        Logger.Debug("Set Value: {0} for EnvironmentVariable: {1} in Target {2}, ", value, variableName, target);
                        break;

                    case TeModificationType.Add:
                        if (IsSystemEnvironmentVariable(variableName, prohibitedVarsOnly:true))
                        {
                            throw new UnauthorizedAccessException("Access denied. Overwriting the predefined environment variable \"" + variableName + "\" is not allowed.");
                        }

                        // RemoveValue is only present after MergeUpgradeItems. It is applied only
                        // when the entry was marked Installed, for example by an Installed
                        // attribute copied from the previous version's entry.
                        string removeValue = environmentVariable.Attribute("RemoveValue").AsString();
                        bool installed = environmentVariable.Attribute("Installed").AsBoolean(false);
                        if (removeValue != null && installed)
                        {
                            // remove the old installed item
                            originalValue = RemoveFromList(originalValue, removeValue);
                        }

                        // An empty or missing list gets the value alone, which avoids a leading
                        // ";" such as ";C:\new".
                        if (string.IsNullOrEmpty(originalValue))
                        {
                            retryService.TryAgainOrThrow(() =>
                            {
                                TcEnvironment.SetEnvironmentVariable(variableName, value, target);
                            });
                            environmentVariable.SetAttributeValue("Installed", "True");
                        }
                        else if (!IsElementOfList(originalValue, value))
                        {
                            if (inventoryItem?.IsFixPackage ?? false)
                            {
                                environmentVariableOwnerService.SetEnvVarOwnerEntry(inventoryItem.FixesPackageId, variableName, value, target);
                            }
                            retryService.TryAgainOrThrow(() =>
                            {
                                TcEnvironment.SetEnvironmentVariable(variableName, originalValue + ";" + value, target);
                            });
                            environmentVariable.SetAttributeValue("Installed", "True");
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// Puts the pre-Execute backup back into OriginalValue and drops RemoveValue, so a later
        /// Execute does not remove the old entry a second time.
        /// </summary>
        public void Commit()
        {
            foreach (XElement environmentVariable in Root.Element("EnvironmentVariables").Elements("EnvironmentVariable"))
            {
                RestoreSavedBackupValue(environmentVariable);
                // Passing null to SetAttributeValue removes the attribute entirely.
                environmentVariable.SetAttributeValue("RemoveValue", null);
            }
        }

        /// <summary>
        /// Copies PreviousOriginalValue into OriginalValue only when a backup exists; the backup
        /// attribute itself is left in place.
        /// </summary>
        private static void RestoreSavedBackupValue(XElement environmentVariable)
        {
            string originalValue = environmentVariable.Attribute("PreviousOriginalValue").AsString();
            if (originalValue != null)
            {
                environmentVariable.SetAttributeValue("OriginalValue", originalValue);
            }
        }

        /// <summary>
        /// Writes the recorded OriginalValue back for each entry. For Add entries this restores the
        /// whole list as it was read in Execute, not just the removal of the appended entry.
        /// </summary>
        public override void Rollback(Action<double, string> progressCallback)
        {
            foreach (XElement environmentVariable in Root.Element("EnvironmentVariables").Elements("EnvironmentVariable"))
            {
                string variableName = environmentVariable.RequiredAttribute("Name").AsString();
                EnvironmentVariableTarget target = environmentVariable.Attribute("Target").AsEnvironmentVariableTarget(EnvironmentVariableTarget.Machine);
                string originalValue = environmentVariable.Attribute("OriginalValue").AsString();
                // An entry with no OriginalValue that Execute did not mark Installed was left
                // untouched; writing its null value back would delete the variable.
                if (originalValue == null && !environmentVariable.Attribute("Installed").AsBoolean(false))
                {
                    continue;
                }
                // Reaching this point with a null originalValue means the entry is Installed but
                // the variable did not exist before, so the null is written back on purpose.
                Logger.Debug("Restore originalValue: {0} of EnvironmentVariable: {1}, ", originalValue, variableName);
                retryService.TryAgainOrThrow(() =>
                {
                    TcEnvironment.SetEnvironmentVariable(variableName, originalValue, target);
                });

                // Only fix packages registered an owner entry in Execute, so only they remove one
                // here.
                if (inventoryItem?.IsFixPackage ?? false)
                {
                    environmentVariableOwnerService.RemoveEnvVarOwnerEntry(inventoryItem.FixesPackageId, variableName, originalValue, target);
                }
                //Restore saved backup original value, so Rollback again writes the right original value
                RestoreSavedBackupValue(environmentVariable);
            }
        }

        /// <summary>
        /// Undoes only the entries whose Installed flag is true. Set entries are reset or removed,
        /// and Add entries lose just their own list item.
        /// </summary>
        public void Uninstall(Action<double, string> progressCallback)
        {
            foreach (XElement environmentVariable in Root.Element("EnvironmentVariables").Elements("EnvironmentVariable"))
            {
                string variableName = environmentVariable.RequiredAttribute("Name").AsString();
                string value = environmentVariable.RequiredAttribute("Value").AsString();
                EnvironmentVariableTarget target = environmentVariable.Attribute("Target").AsEnvironmentVariableTarget(EnvironmentVariableTarget.Machine);
                TeModificationType type = environmentVariable.Attribute("Type").AsEnum<TeModificationType>();
                bool installed = environmentVariable.Attribute("Installed").AsBoolean(false);
                string originalValue = environmentVariable.Attribute("OriginalValue").AsString();

                if (installed)
                {
                    string newValue;
                    switch (type)
                    {
                        case TeModificationType.Set:
                            // don't delete the environment variables TEMP, and TMP
                            if (variableName.Equals("TMP", StringComparison.OrdinalIgnoreCase) || variableName.Equals("TEMP", StringComparison.OrdinalIgnoreCase))
                            {
                                TakeOverEnvironmentVariable(variableName, target);

                                retryService.TryAgainOrThrow(() =>
                                {
                                    TcEnvironment.SetEnvironmentVariable(variableName, originalValue, target);
                                });

                                if (inventoryItem?.IsFixPackage ?? false)
                                {
                                    environmentVariableOwnerService.RemoveEnvVarOwnerEntry(inventoryItem.FixesPackageId, variableName, originalValue, target);
                                }

                                Logger.Debug("Removed EnvironmentVariable: " + variableName);
                            }
                            else
                            {
                                // A fix package restores the value it replaced, which belongs to
                                // the fixed package; any other package deletes the variable by
                                // writing null.
                                if (inventoryItem?.IsFixPackage ?? false)
                                {
                                    retryService.TryAgainOrThrow(() =>
                                    {
                                        TcEnvironment.SetEnvironmentVariable(variableName, originalValue, target);
                                    });
                                    environmentVariableOwnerService.RemoveEnvVarOwnerEntry(inventoryItem.FixesPackageId, variableName, originalValue, target);
                                }
                                else
                                {
                                    retryService.TryAgainOrThrow(() =>
                                    {
                                        TcEnvironment.SetEnvironmentVariable(variableName, null, target);
                                    });
                                }
                                Logger.Debug("Removed EnvironmentVariable: " + variableName);
                            }

                            break;

                        case TeModificationType.Add:
                            // Reads the live value at uninstall time, so entries that other
                            // installers added in the meantime are kept.
                            string currentValue = Environment.GetEnvironmentVariable(variableName, target);
                            // Matches the literal Value only, unlike IsElementOfList, which also
                            // accepts the expanded form. If nothing matches, the unchanged list is
                            // written back.
                            newValue = RemoveFromList(currentValue, value);
                            retryService.TryAgainOrThrow(() =>
                            {
                                TcEnvironment.SetEnvironmentVariable(variableName, newValue, target);
                            });

                            if (inventoryItem?.IsFixPackage ?? false)
                            {
                                // Here the remaining list is passed to the ownership service,
                                // whereas the Set branches pass OriginalValue.
                                environmentVariableOwnerService.RemoveEnvVarOwnerEntry(inventoryItem.FixesPackageId, variableName, newValue, target);
                            }

                            Logger.Debug("Remove " + value + " from EnvironmentVariable \"" + variableName + "\"");

                            break;
                    }
                }
                else
                {
                    Logger.Debug("Not installed");
                }
            }
        }

        /// <summary>
        /// Linear, case-insensitive search; prohibitedVarsOnly picks the shorter list, which Add
        /// entries use.
        /// </summary>
        private static bool IsSystemEnvironmentVariable(string name, bool prohibitedVarsOnly = false)
        {
            string[] checkedSystemEnvVars = prohibitedVarsOnly ? prohibitedSystemEnvVariables : allSystemEnvVariables;

            foreach (var systemEnvVar in checkedSystemEnvVars)
            {
                if (name.Equals(systemEnvVar, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Removes only the first entry that matches case-insensitively, for example "A;B;A" minus
        /// "a" gives "B;A". Returns the list unchanged when either argument is null or empty.
        /// </summary>
        private static string RemoveFromList(string list, string value)
        {
            if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(list))
            {
                return list;
            }

            // Split keeps empty entries, so "A;;B" is rebuilt with its empty slot intact.
            List<string> values = list.Split(';').ToList();
            foreach (string entry in values)
            {
                if (entry.Equals(value, StringComparison.OrdinalIgnoreCase))
                {
                    values.Remove(entry);
                    // The break ends the loop right after the removal; continuing to enumerate a
                    // List that was just changed would throw.
                    break;
                }
            }

            return string.Join(";", values.ToArray());
        }

        /// <summary>
        /// Precondition: value must not be null. An entry also counts as present when it equals the
        /// expanded form of part, so a part containing a %VAR% reference matches its resolved path.
        /// </summary>
        private static bool IsElementOfList(string value, string part)
        {
            return value.Split(';').Any(entry => entry.Equals(part, StringComparison.OrdinalIgnoreCase) || entry.Equals(Environment.ExpandEnvironmentVariables(part), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Expands only Name, Target, Type and Value of each direct child; recorded state such as
        /// OriginalValue or RemoveValue is never expanded.
        /// </summary>
        private void ExpandAttributes(XContainer parentElement)
        {
            foreach (XElement environmentVariable in parentElement.Elements())
            {
                ExpandAttribute(environmentVariable.Attribute("Name"));
                ExpandAttribute(environmentVariable.Attribute("Target"));
                ExpandAttribute(environmentVariable.Attribute("Type"));
                ExpandAttribute(environmentVariable.Attribute("Value"));
            }
        }

        private void ExpandAttribute(XAttribute attribute)
        {
            // A missing attribute stays missing and is not created with an expanded empty value.
            if (attribute == null)
            {
                return;
            }

            var attrValue = attribute.AsString();
            var expandedValue = StringExpander.ExpandString(attrValue, Properties);
            attribute.SetValue(expandedValue);
        }

        /// <summary>
        /// Nothing happens when no owner is recorded or when the owner's id matches this package's
        /// ID property. Otherwise the recorded owner's id is handed to the ownership service for
        /// the take-over.
        /// </summary>
        private void TakeOverEnvironmentVariable(string variableName, EnvironmentVariableTarget target)
        {
            TcInventoryItem owner = environmentVariableOwnerService.GetOwnerOfEnvironmentVariableEntry(variableName, target);
            if (owner == null || owner.EqualsId(Properties.Get<string>("ID"), true))
            {
                return;
            }

            environmentVariableOwnerService.TakeEnvironmentVariableOwnership(owner.Id, variableName, target);
        }

        /// <summary>
        /// Makes the new metadata cover variables the previous version installed, so that the old
        /// values get replaced or removed during Execute.
        /// </summary>
        private void MergeUpgradeItems(XElement parentElement)
        {
            Logger.Info("Upgrade detected. Merging the previous version's environment variables into ours.");
            // Deep copies are made so that attributes moved onto current entries do not alter the
            // previous version's metadata.
            var previousEnvVariables = systemProperties.PreviousMetadata.Elements("EnvironmentVariables").Elements().Select(e => new XElement(e)).ToList();
            List<XElement> actualEntries = parentElement.Elements().ToList();
            foreach (XElement previousEntry in previousEnvVariables)
            {
                // Entries match on case-insensitive Name and equal Type; when there are
                // duplicates, the first current entry wins.
                XElement currentEntry = actualEntries.FirstOrDefault(e => string.Equals(previousEntry.RequiredAttribute("Name").AsString(), e.RequiredAttribute("Name").AsString(), StringComparison.OrdinalIgnoreCase) &&
                                                                           previousEntry.Attribute("Type").AsEnum<TeModificationType>() == e.Attribute("Type").AsEnum<TeModificationType>());
                string previousValue = previousEntry.Attribute("Value")?.AsString();

                if (currentEntry == null)
                {
                    // A Set entry for a system variable name is dropped, because Execute would
                    // refuse to write it. Example: the previous version had Add Path "C:\old" and
                    // the current one has no Path entry, so an entry with Value "" and RemoveValue
                    // "C:\old" is added.
                    if (!(IsSystemEnvironmentVariable(previousEntry.RequiredAttribute("Name").AsString()) && previousEntry.Attribute("Type").AsEnum<TeModificationType>() == TeModificationType.Set))
                    {
                        currentEntry = new XElement(previousEntry);
                        currentEntry.SetAttributeValue("RemoveValue", previousValue);
                        currentEntry.SetAttributeValue("Value", string.Empty);
                        parentElement.Add(currentEntry);
                    }
                }
                else
                {
                    TeModificationType newType = currentEntry.Attribute("Type").AsEnum<TeModificationType>();
                    string newValue = currentEntry.Attribute("Value").AsString();
                    // Copies the previous version's Installed, OriginalValue and other recorded
                    // attributes when the current entry lacks them, so Execute and Uninstall can
                    // act on what was actually installed.
                    foreach (XAttribute attribute in previousEntry.Attributes())
                    {
                        if (currentEntry.Attribute(attribute.Name) == null && !AttributeHasDefault(attribute.Name.LocalName))
                        {
                            currentEntry.Add(attribute);
                        }
                    }

                    // This comparison is ordinal and case-sensitive, so a value that differs only
                    // in letter case still schedules the old value for removal.
                    if (newType == TeModificationType.Add && !string.Equals(newValue, previousValue))
                    {
                        currentEntry.SetAttributeValue("RemoveValue", previousValue);
                    }
                }
            }
        }

        /// <summary>
        /// A current entry without Target or Type relies on the reader's default (Target reads as
        /// Machine), so copying the previous version's attribute would silently change its meaning.
        /// </summary>
        private bool AttributeHasDefault(string attributeName)
        {
            return new[] { "Target", "Type" }.Contains(attributeName); // these have a default value therefore we shouldn't care about them
        }

        #endregion Public Methods and Operators
    }
}
