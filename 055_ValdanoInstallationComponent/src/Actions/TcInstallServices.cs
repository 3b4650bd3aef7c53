/*
 * Installs, updates, removes and restores Windows services described by the Service children of
 * the Services element in the action's XML document, calling the service installer and wrapping
 * each change in the retry service. Execute and Uninstall first remove the services their filters
 * select, then install or change others, and each step stamps InstalledInThisRun, ChangedInThisRun
 * or RemovedInThisRun onto the element. Rollback reads those markers to undo the run, using
 * configuration snapshots that InstallServices takes before touching a service. Commit turns the
 * markers into a lasting Installed attribute. On upgrade or downgrade, costing first merges the
 * previous version's service definitions into the current ones.
 */
namespace Valdano.Installation.Component.Actions
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Xml.Linq;

    using Valdano.Annotations.Code;
    using Valdano.Installation.Component.Interface;
    using Valdano.Installation.Component.Interface.Actions;
    using Valdano.Installation.Component.Interface.Services;
    using Valdano.Installation.Component.Services;
    using Valdano.Installation.Component.Wrappers;
    using Valdano.Installation.Interfaces;
    using Valdano.Installation.Interfaces.Services;
    using Valdano.Installation.Interfaces.Services.Inventory;
    using Valdano.Installation.Interfaces.XmlHelpers;
    using Valdano.Installation.Log;

    [TcAction("InstallServices")]
    public class TcInstallServices : TcExecutableAction, TiUninstallableAction, TiCommittableAction
    {
        /// <summary>
        /// Values of a service's Install and Remove attributes; Both is 3, the bitwise union of
        /// Install (1) and Uninstall (2), so it carries the bits of both phases, while Never (0)
        /// carries none.
        /// </summary>
        [UsedImplicitly(ImplicitUseTargetFlags.Members)]
        private enum TeInstallRemoveOperation
        {
            Never,
            Install,
            Uninstall,
            Both
        }

        /// <summary>
        /// Values 2, 3 and 4 match the Windows service start types for automatic, demand and
        /// disabled start, so a start type read back from a service configuration can be cast
        /// straight into this enum, as RestoreServices does; Default (0) is turned into automatic
        /// start before use.
        /// </summary>
        [UsedImplicitly(ImplicitUseTargetFlags.Members)]
        private enum TeServiceStartType
        {
            Default = 0,
            Automatic = 2,
            Manual = 3,
            Disabled = 4
        }

        /// <summary>
        /// Service elements in here are read by every operation and also carry the per-run marker
        /// attributes written during the run.
        /// </summary>
        private readonly XElement servicesDefinition;
        private readonly TiServiceInstaller2 serviceInstaller;
        private readonly TiUserRightsUtility userRightsUtility;
        private readonly TiServiceOwnerService serviceOwnerService;
        private readonly TiRetryService retryService;
        private readonly TiSystemProperties systemProperties;
        /// <summary>
        /// Its IsFixPackage decides whether services are recorded as owner entries of the fixed
        /// package or taken over by this package; a null item counts as not a fix package.
        /// </summary>
        private readonly TcInventoryItem inventoryItem;

        /// <summary>
        /// Filled by InstallServices and searched by name in RestoreServices, so Rollback has to
        /// run on the same instance that ran the install; without a matching snapshot it throws.
        /// </summary>
        private readonly List<TcRollbackServiceInfo> rollbackServiceInfos = new List<TcRollbackServiceInfo>();

        private XElement Root { get; }

        public TcInstallServices(
            TiLogger logger,
            TiPackageInstaller installationController,
            TiStringExpander stringExpander,
            XElement self,
            TiServiceInstaller2 serviceInstaller,
            TiUserRightsUtility userRightsUtility,
            TiSystemProperties systemProperties,
            TiServiceOwnerService serviceOwnerService,
            TiRetryService retryService)
            : base(logger, installationController, stringExpander, self)
        {
            this.serviceInstaller = serviceInstaller;
            this.userRightsUtility = userRightsUtility;
            this.serviceOwnerService = serviceOwnerService;
            this.retryService = retryService;
            this.inventoryItem = installationController.InventoryItem;

            // A Self without a document gives a null Root, and a missing Services element is
            // replaced by an empty one, so every query below then selects no service.
            this.Root = this.Self?.Document?.Root;
            this.servicesDefinition = this.Root?.Element("Services") ?? new XElement("Services");
            this.systemProperties = systemProperties;
        }

        public override void PerformCosting()
        {
            base.PerformCosting();
            // Merging during costing means the later Execute, Uninstall and Rollback calls already
            // see the previous version's services.
            if (this.systemProperties.IsUpgrade || this.systemProperties.IsDowngrade)
            {
                this.MergeUpgradeItems();
            }
        }

        public override void Execute(Action<double, string> progressCallback)
        {
            // Removed now are services whose Remove includes the install phase (Install or Both)
            // or whose expanded Condition evaluates to false; the second test also catches
            // services MergeUpgradeItems added with Condition False.
            var toRemove = this.servicesDefinition.Elements("Service")
                .Where(
                    e =>
                    e.Attribute("Remove").HasFlag(TeInstallRemoveOperation.Install)
                    || this.GetExpandedAttribute(e, "Condition", false) != null
                    && !this.GetExpandedAttribute(e, "Condition", false).AsBoolean());
            // Because removal runs first, a service selected by both filters is removed and then
            // installed anew.
            this.RemoveServices(toRemove);
            // A service is installed or changed when its Install includes the install phase and it
            // has no Condition or one that evaluates to true.
            var toInstall = this.servicesDefinition.Elements("Service").Where(
                e =>
                e.Attribute("Install").HasFlag(TeInstallRemoveOperation.Install)
                && (this.GetExpandedAttribute(e, "Condition", false) == null
                    || this.GetExpandedAttribute(e, "Condition", false).AsBoolean()));
            this.InstallServices(toInstall, false);
        }

        /// <summary>
        /// Mirrors Execute for the uninstall phase: services whose Remove includes Uninstall are
        /// removed, then those whose Install includes Uninstall are installed; Condition is not
        /// consulted here.
        /// </summary>
        public void Uninstall(Action<double, string> progressCallback)
        {
            var toRemove = this.servicesDefinition.Elements("Service")
                .Where(e => e.Attribute("Remove").HasFlag(TeInstallRemoveOperation.Uninstall));

            this.RemoveServices(toRemove);
            var toInstall = this.servicesDefinition.Elements("Service")
                .Where(e => e.Attribute("Install").HasFlag(TeInstallRemoveOperation.Uninstall));

            this.InstallServices(toInstall, true);
        }

        /// <summary>
        /// Undoes the current run in three passes over the markers: services installed in it are
        /// removed, changed ones are restored from their snapshots, and removed ones are installed
        /// again from the element's own attributes.
        /// </summary>
        public override void Rollback(Action<double, string> progressCallback)
        {
            var toRemove = this.servicesDefinition.Elements("Service")
                .Where(e => e.Attribute("InstalledInThisRun").AsBoolean());
            // With isRollback set, RemoveServices clears InstalledInThisRun instead of setting
            // RemovedInThisRun, so the third pass, whose query is enumerated only after this call,
            // does not reinstall these services.
            this.RemoveServices(toRemove, true);

            var toChange = this.servicesDefinition.Elements("Service")
                .Where(e => e.Attribute("ChangedInThisRun").AsBoolean());
            this.RestoreServices(toChange);

            var toInstall = this.servicesDefinition.Elements("Service")
                .Where(e => e.Attribute("RemovedInThisRun").AsBoolean());
            this.InstallServices(toInstall, true, true);
        }

        /// <summary>
        /// Installed or changed services get Installed True and removed ones lose Installed;
        /// setting a value to null deletes the attribute, so each marker is gone afterwards, and
        /// when one element carries several markers the removal check runs last and wins.
        /// </summary>
        public void Commit()
        {
            this.Logger.Info("Running commit actions");
            foreach (var service in this.servicesDefinition.Descendants("Service"))
                {
                    if (service.Attribute("InstalledInThisRun").AsBoolean())
                    {
                        service.SetAttributeValue("Installed", "True");
                        service.SetAttributeValue("InstalledInThisRun", null);
                    }

                    if (service.Attribute("ChangedInThisRun").AsBoolean())
                    {
                        service.SetAttributeValue("Installed", "True");
                        service.SetAttributeValue("ChangedInThisRun", null);
                    }

                    if (service.Attribute("RemovedInThisRun").AsBoolean())
                    {
                        service.SetAttributeValue("Installed", null);
                        service.SetAttributeValue("RemovedInThisRun", null);
                    }
                }
        }

        /// <summary>
        /// Turns a ';'-separated Actions string, each entry a failure action type optionally
        /// followed by ',' and a delay, into an unmanaged SC_ACTION array. For example "A,60000;B"
        /// gives two entries: the type parsed from "A" with delay 60000, then the type parsed from
        /// "B" with delay 0. The caller owns the memory and must free it with Marshal.FreeHGlobal;
        /// null or empty input returns IntPtr.Zero with a count of 0.
        /// </summary>
        private static IntPtr ParseActionsAttribute(string actionsStr, out int actionsCount)
        {
            if (string.IsNullOrEmpty(actionsStr))
            {
                actionsCount = 0;
                return IntPtr.Zero;
            }

            var actionStrings = actionsStr.Split(new[] { ';' });
            actionsCount = actionStrings.Length;

            var sizeOfSchactionStruct = Marshal.SizeOf(typeof(SC_ACTION));
            var actionsArrayPtr = Marshal.AllocHGlobal(sizeOfSchactionStruct * actionsCount);

            for (var i = 0; i < actionsCount; i++)
            {
                var action = new SC_ACTION();

                var actionString = actionStrings[i];
                var commaIndex = actionString.IndexOf(',');
                if (commaIndex >= 0)
                {
                    action.dwDelay = actionString.Substring(commaIndex + 1).AsInt32();
                    actionString = actionString.Substring(0, commaIndex);
                }
                else
                {
                    action.dwDelay = 0;
                }

                action.type = actionString.AsEnum<TeScActionType>();

                // Each structure lands at the block's base plus i times its marshalled size;
                // fDeleteOld is false because the freshly allocated memory holds no earlier
                // structure to release.
                var unmanagedPointer = new IntPtr(actionsArrayPtr.ToInt64() + i * sizeOfSchactionStruct);
                Marshal.StructureToPtr(action, unmanagedPointer, false);
            }

            return actionsArrayPtr;
        }

        /// <summary>
        /// Creates or updates each service from its expanded attributes: it snapshots the current
        /// settings for Rollback, settles ownership, then changes an existing service when
        /// Overwrite allows or it was already changed in this run, or installs a missing one,
        /// stamping ChangedInThisRun or InstalledInThisRun.
        /// </summary>
        private void InstallServices(IEnumerable<XElement> services, bool ignoreMissing, bool isRollback = false)
        {
            foreach (var service in services)
            {
                int actionsCount;
                var serviceName = this.GetExpandedAttribute(service, "Name", true);

                var exe = this.GetExpandedAttribute(service, "Exe", true);
                var displayName = this.GetExpandedAttribute(service, "DisplayName", false);
                var description = this.GetExpandedAttribute(service, "Description", false) ?? string.Empty;
                var dependencies = this.GetExpandedAttribute(service, "Dependencies", false);
                var user = this.GetExpandedAttribute(service, "User", false);
                // A password is required only when a User is given; without one the service gets
                // an empty password.
                var password = string.IsNullOrEmpty(user) ? "" : this.GetExpandedAttribute(service, "Password", true);
                var startType = this.GetExpandedAttribute(service, "StartType", true).AsEnum<TeServiceStartType>();
                var delayed = this.GetExpandedAttribute(service, "Delayed", false).AsBoolean();

                var overwrite = this.GetExpandedAttribute(service, "Overwrite", false).AsEnum<TeOverwrite>();

                // A service already changed earlier in this run is changed again regardless of
                // Overwrite.
                var changedInThisRun = this.GetExpandedAttribute(service, "ChangedInThisRun", false).AsBoolean();

                var resetPeriod = this.GetExpandedAttribute(service, "ResetPeriod", false).AsInt32(0);
                var rebootMsg = this.GetExpandedAttribute(service, "RebootMsg", false) ?? string.Empty;
                var command = this.GetExpandedAttribute(service, "Command", false) ?? string.Empty;
                var actions = this.GetExpandedAttribute(service, "Actions", false);
                // The unmanaged array is allocated here and freed in the finally block below,
                // after every retry of Change2 or Install2 has used it.
                var actionsPtr = ParseActionsAttribute(actions, out actionsCount);
                var failureActionsOnNonCrashFailures =
                    this.GetExpandedAttribute(service, "FailureActionsOnNonCrashFailures", false).AsBoolean();

                try
                {
                    // The snapshot is taken for every service, new or existing, before any change;
                    // RestoreServices uses the first entry with a matching name, so a service
                    // handled twice is restored to its earliest state.
                    this.rollbackServiceInfos.Add(new TcRollbackServiceInfo
                                                      {
                                                          ServiceName = serviceName,
                                                          RollbackServiceDelayed = this.serviceInstaller.GetIsServiceStartDelayed(serviceName),
                                                          RollbackServiceDescription = this.serviceInstaller.GetServiceDescription(serviceName),
                                                          RollbackServiceConfig = this.serviceInstaller.GetServiceInformation(serviceName),
                                                          RollbackServiceFailureActions = this.serviceInstaller.GetServiceFailureActions(serviceName),
                                                          RollbackServiceFailureActionsOnNonCrashFailures = this.serviceInstaller.GetServiceFailureActionsOnNonCrashFailures(serviceName),
                                                      });

                    // An unset start type means automatic start.
                    if (startType == TeServiceStartType.Default)
                    {
                        startType = TeServiceStartType.Automatic;
                    }

                    if (overwrite.Equals(TeOverwrite.False))
                    {
                        overwrite = TeOverwrite.True;
                    }

                    if (!string.IsNullOrEmpty(user))
                    {
                        // A bare user name is qualified with the local machine name, so "svc" on
                        // machine HOST becomes "HOST\svc".
                        if (user.IndexOf('\\') == -1)
                        {
                            var domain = Environment.MachineName;
                            this.Logger.Info("Domain name not specified in the user name, assuming '{0}'", domain);
                            user = domain + "\\" + user;
                        }

                        // A failure to grant the logon-as-service right is only logged, and
                        // installation goes on.
                        try
                        {
                            this.userRightsUtility.AllowLogonAsService(user);
                        }
                        catch (Exception ex)
                        {
                            this.Logger.Error(
                                "Error granting \"log on as service - Right\" to user " + user + ". \n Exception: " + ex.Message + " \n Stacktrace: "
                                + ex.StackTrace + " ");
                        }
                    }
                    else
                    {
                        // Without a user, a null account and an empty password are passed on.
                        user = null;
                        password = "";
                    }

                    // A fix package records the service under the owner entry of the package it
                    // fixes; any other package takes over ownership from whichever package owns
                    // the service now.
                    if (this.inventoryItem?.IsFixPackage ?? false)
                    {
                        this.SetInstallstateServiceForOwner(service, true);
                    }
                    else
                    {
                        this.TakeOverService(serviceName);
                    }

                    // The existence check is retried on failure with Retry and Cancel offered, and
                    // its result decides between changing and installing.
                    if (this.retryService.TryAgainOrThrow(
                        () => this.serviceInstaller.ServiceExistInServiceController(serviceName), TeUserInteractionChoices.RetryCancel))
                    {
                        if (overwrite.Equals(TeOverwrite.True) || changedInThisRun)
                        {
                            // Marked before Change2 runs, so Rollback also restores the service
                            // when the change fails.
                            service.SetAttributeValue("ChangedInThisRun", "True");
                            this.Logger.Info("Service {0} is already installed. Service will be updated.", serviceName);

                            this.retryService.TryAgainOrThrow(
                                () => this.serviceInstaller.Change2(
                                    serviceName,
                                    displayName,
                                    exe,
                                    description,
                                    dependencies,
                                    user,
                                    password,
                                    ToServiceBootFlag(startType),
                                    resetPeriod,
                                    rebootMsg,
                                    command,
                                    actionsCount,
                                    actionsPtr,
                                    failureActionsOnNonCrashFailures,
                                    delayed),
                                TeUserInteractionChoices.RetryCancel);
                        }
                        else
                        {
                            // False records that the service was left as it was, so Rollback's
                            // restore pass skips it.
                            service.SetAttributeValue("ChangedInThisRun", "False");
                            this.Logger.Info(
                                "Service {0} is already installed. Service will not be updated. (Overwrite: {1})",
                                serviceName,
                                overwrite);
                        }
                    }
                    else
                    {
                        // Marked before Install2 runs, so Rollback also tries to remove the
                        // service when the install call fails.
                        service.SetAttributeValue("InstalledInThisRun", "True");
                        this.Logger.Info(
                            "Installing service {0} for executable: {1}, with user: {2} ",
                            serviceName,
                            exe,
                            user);
                        this.retryService.TryAgainOrThrow(
                            () => this.serviceInstaller.Install2(
                                serviceName,
                                displayName,
                                exe,
                                description,
                                dependencies,
                                user,
                                password,
                                ToServiceBootFlag(startType),
                                resetPeriod,
                                rebootMsg,
                                command,
                                actionsCount,
                                actionsPtr,
                                failureActionsOnNonCrashFailures,
                                delayed),
                            TeUserInteractionChoices.RetryCancel);
                    }
                }
                finally
                {
                    // FreeHGlobal on IntPtr.Zero does nothing, so services without Actions need no
                    // separate case.
                    Marshal.FreeHGlobal(actionsPtr);
                }
            }
        }

        /// <summary>
        /// Puts each changed service back to its snapshot, throwing when none exists for its name.
        /// The account is reset only when it differs from the configured User and the old one
        /// contains LocalSystem, LocalService or NetworkService, which take an empty password; an
        /// unchanged account is passed as null with a null password, and any other old account is
        /// replaced by the configured user.
        /// </summary>
        private void RestoreServices(IEnumerable<XElement> services)
        {
            foreach (var service in services)
            {
                var rollbackServiceName = this.GetExpandedAttribute(service, "Name", true);

                var rollbackInfo =
                    this.rollbackServiceInfos.FirstOrDefault(
                        s => s.ServiceName.Equals(rollbackServiceName, StringComparison.OrdinalIgnoreCase));
                if (rollbackInfo == null)
                {
                    throw new ApplicationException("Failed retrieve rollback information for service " + rollbackServiceName + ".");
                }

                this.Logger.Info("Service " + rollbackServiceName + " will be restored to its previous settings.");
                var rollbackUser = rollbackInfo.RollbackServiceConfig.lpServiceStartName;
                var currentUser = this.GetExpandedAttribute(service, "User", false);
                var password = this.GetExpandedAttribute(service, "Password", false);
                if (string.Equals(currentUser, rollbackUser))
                {
                    rollbackUser = null;
                    password = null;
                }
                else if (rollbackUser.Contains("LocalSystem") || rollbackUser.Contains("LocalService")
                         || rollbackUser.Contains("NetworkService"))
                {
                    password = "";
                }
                else
                {
                    this.Logger.Warn("User was changed, but old user is no builtin Windows user. Service user can not be rolled back.");
                    rollbackUser = currentUser;
                }

                // The start type read back from the snapshot is cast to TeServiceStartType, so 0
                // maps to Default and thus automatic start, and a value with no member makes
                // ToServiceBootFlag throw.
                this.retryService.TryAgainOrThrow(
                    () => this.serviceInstaller.Change2(
                        rollbackServiceName,
                        rollbackInfo.RollbackServiceConfig.lpDisplayName,
                        rollbackInfo.RollbackServiceConfig.lpBinaryPathName,
                        rollbackInfo.RollbackServiceDescription,
                        rollbackInfo.RollbackServiceConfig.lpDependencies,
                        rollbackUser,
                        password,
                        ToServiceBootFlag((TeServiceStartType)rollbackInfo.RollbackServiceConfig.dwStartType),
                        rollbackInfo.RollbackServiceFailureActions.dwResetPeriod,
                        rollbackInfo.RollbackServiceFailureActions.lpRebootMsg,
                        rollbackInfo.RollbackServiceFailureActions.lpCommand,
                        rollbackInfo.RollbackServiceFailureActions.cActions,
                        rollbackInfo.RollbackServiceFailureActions.lpsaActions,
                        rollbackInfo.RollbackServiceFailureActionsOnNonCrashFailures,
                        rollbackInfo.RollbackServiceDelayed),
                    TeUserInteractionChoices.RetryCancel);
            }
        }

        /// <summary>
        /// Removes each service, or for a fix package reverts a service the fix did not add, and
        /// marks it RemovedInThisRun, or during rollback clears InstalledInThisRun instead.
        /// Elements whose Installed is exactly "False" are skipped, and when the service does not
        /// exist its markers are cleared, so Rollback neither reinstalls nor restores it.
        /// </summary>
        private void RemoveServices(IEnumerable<XElement> services, bool isRollback = false)
        {
            foreach (var service in services)
            {
                var serviceName = this.GetExpandedAttribute(service, "Name", true);

                var installedValue = service.Attribute("Installed");
                if (installedValue != null && installedValue.Value == "False")
                {
                    this.Logger.Info("Service " + serviceName + " is explicitly marked as not installed: Skipping.");
                    continue;
                }

                if (isRollback)
                {
                    service.SetAttributeValue("InstalledInThisRun", null);
                }
                else
                {
                    // Marked before the removal, so Rollback reinstalls the service even when the
                    // uninstall call fails.
                    service.SetAttributeValue("RemovedInThisRun", "True");
                }

                // Same ownership split as in InstallServices, except that a fix package drops its
                // owner entry.
                if (this.inventoryItem?.IsFixPackage ?? false)
                {
                    this.SetInstallstateServiceForOwner(service, false);
                    this.Logger.Debug("-> RemoveService: IsFixPackage");
                }
                else
                {
                    this.TakeOverService(serviceName);
                    this.Logger.Debug("-> RemoveService: RegularPackage");
                }

                if (this.retryService.TryAgainOrThrow(
                    () => this.serviceInstaller.ServiceIsInstalled(serviceName),
                    TeUserInteractionChoices.RetryCancel))
                {
                    // A fix package does not delete a service lacking AddedByFix; it changes it
                    // back to the Old* attributes, falling back to the current ones where no Old*
                    // variant exists.
                    if (this.inventoryItem != null && this.inventoryItem.IsFixPackage
                        && service.Attribute("AddedByFix") == null)
                    {
                        this.Logger.Info("Service " + serviceName + " will now be changed");
                        int actionsCount;
                        var exe = this.GetOldValue(service, "Exe", true);
                        var displayName = this.GetOldValue(service, "DisplayName", false);
                        var description = this.GetOldValue(service, "Description", false);
                        var dependencies = this.GetOldValue(service, "Dependencies", false);
                        var user = this.GetOldValue(service, "User", false);
                        var password = string.IsNullOrEmpty(user) ? "" : this.GetOldValue(service, "Password", true);
                        var startType = this.GetOldValue(service, "StartType", true).AsEnum<TeServiceStartType>();
                        var delayed = this.GetOldValue(service, "Delayed", false).AsBoolean();

                        var resetPeriod = this.GetOldValue(service, "ResetPeriod", false).AsInt32(0);
                        var rebootMsg = this.GetOldValue(service, "RebootMsg", false);
                        var command = this.GetOldValue(service, "Command", false);
                        var actions = this.GetOldValue(service, "Actions", false);
                        var actionsPtr = ParseActionsAttribute(actions, out actionsCount);
                        var failureActionsOnNonCrashFailures =
                            this.GetOldValue(service, "FailureActionsOnNonCrashFailures", false).AsBoolean();

                        try
                        {
                            this.retryService.TryAgainOrThrow(
                                () => this.serviceInstaller.Change2(
                                    serviceName,
                                    displayName,
                                    exe,
                                    description,
                                    dependencies,
                                    user,
                                    password,
                                    ToServiceBootFlag(startType),
                                    resetPeriod,
                                    rebootMsg,
                                    command,
                                    actionsCount,
                                    actionsPtr,
                                    failureActionsOnNonCrashFailures,
                                    delayed),
                                TeUserInteractionChoices.RetryCancel);
                        }
                        finally
                        {
                            Marshal.FreeHGlobal(actionsPtr);
                        }
                    }
                    else
                    {
                        this.Logger.Info("Service " + serviceName + " will now be removed.");
                        this.retryService.TryAgainOrThrow(
                            () => this.serviceInstaller.Uninstall(serviceName),
                            TeUserInteractionChoices.RetryCancel);
                    }
                }
                else
                {
                    this.Logger.Info("Service " + serviceName + " does not exist.");
                    // Nothing was removed, so markers set above or earlier in the run are cleared.
                    service.SetAttributeValue("RemovedInThisRun", null);
                    service.SetAttributeValue("ChangedInThisRun", null);
                }
            }
        }

        /// <summary>
        /// Reads the Old-prefixed attribute when the element has one, so OldExe wins over Exe; the
        /// check matches by local name only, and required applies to whichever attribute is read.
        /// </summary>
        private string GetOldValue(XElement element, string name, bool required = true)
        {
            var oldName = "Old" + name;

            if (element.Attributes().Any(x => x.Name.LocalName.Equals(oldName)))
            {
                return this.GetExpandedAttribute(element, oldName, required);
            }

            return this.GetExpandedAttribute(element, name, required);
        }

        /// <summary>
        /// Default and Automatic both give AutoStart, and any value without a named case throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static TeServiceBootFlag ToServiceBootFlag(TeServiceStartType startType)
        {
            switch (startType)
            {
                case TeServiceStartType.Default:
                case TeServiceStartType.Automatic:
                    return TeServiceBootFlag.AutoStart;
                case TeServiceStartType.Manual:
                    return TeServiceBootFlag.DemandStart;
                case TeServiceStartType.Disabled:
                    return TeServiceBootFlag.DisabledStart;
                default:
                    throw new ArgumentOutOfRangeException(nameof(startType));
            }
        }

        /// <summary>
        /// Returns when the service has no recorded owner or its owner matches this package's ID;
        /// otherwise calls TakeServiceOwnership with the current owner's Id and the service name.
        /// </summary>
        private void TakeOverService(string serviceName)
        {
            var serviceOwnerItem = this.serviceOwnerService.GetOwnerOfService(serviceName);
            if (serviceOwnerItem == null || serviceOwnerItem.EqualsId(this.Properties.Get<string>("ID")))
            {
                return;
            }

            this.serviceOwnerService.TakeServiceOwnership(serviceOwnerItem.Id, serviceName);
        }

        /// <summary>
        /// Adds or removes the service's entry under the ID of the package being fixed, doing
        /// nothing when that ID is empty; callers reach it only for fix packages, where
        /// inventoryItem is not null.
        /// </summary>
        private void SetInstallstateServiceForOwner(XElement service, bool isInstall)
        {
            var ownerId = this.inventoryItem.FixesPackageId;

            if (string.IsNullOrEmpty(ownerId))
            {
                return;
            }

            if (isInstall)
            {
                this.serviceOwnerService.SetServiceOwnerEntry(ownerId, service);
            }
            else
            {
                this.serviceOwnerService.RemoveServiceOwnerEntry(ownerId, service);
            }
        }

        /// <summary>
        /// Services the new version no longer defines are added with Condition False, so Execute
        /// removes them and never installs them. Services both versions define take the previous
        /// Installed value plus any previous attribute the new entry lacks, except attributes that
        /// have a default.
        /// </summary>
        private void MergeUpgradeItems()
        {
            this.Logger.Info("Upgrade detected. Merging the previous version's service definition into ours.");

            // The previous entries are deep-copied, so attributes added below to the new entries
            // leave the previous metadata untouched.
            var oldServices =
                this.systemProperties.PreviousMetadata.Elements("Services")
                    .Elements()
                    .Select(e => new XElement(e))
                    .ToList();

            // Get a list of the entries we DO have.
            var newServices = this.servicesDefinition.Elements().ToList();

            foreach (var previousEntry in oldServices.DescendantsAndSelf())
            {
                // Names are compared case-insensitively, and both entries must have a Name
                // attribute.
                var newEntry = newServices.FirstOrDefault(
                    e => string.Equals(
                        previousEntry.RequiredAttribute("Name").AsString(),
                        e.RequiredAttribute("Name").AsString(),
                        StringComparison.OrdinalIgnoreCase));
                if (newEntry == null)
                {
                    newEntry = new XElement(previousEntry);
                    newEntry.SetAttributeValue("Installed", previousEntry.Attribute("Installed")?.Value);
                    newEntry.SetAttributeValue("Condition", "False");
                    this.servicesDefinition.Add(newEntry);
                }
                else
                {
                    // Installed is overwritten from the previous entry and removed when that entry
                    // had none.
                    newEntry.SetAttributeValue("Installed", previousEntry.Attribute("Installed")?.Value);
                    foreach (var attr in previousEntry.Attributes())
                    {
                        // A Password present only in the previous entry is copied, while a
                        // Description present only there is not, since a missing Description means
                        // the new version wants the default.
                        if (newEntry.Attribute(attr.Name) == null && !this.AttributeHasDefault(attr.Name.LocalName))
                        {
                            newEntry.Add(attr);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Attributes that a new definition may leave out on purpose; MergeUpgradeItems never
        /// copies these from the previous version.
        /// </summary>
        private bool AttributeHasDefault(string attributeName)
        {
            var result = new[]
                             {
                                 "Overwrite", "StartType", "Delayed", "Remove", "Install", "DisplayName", "Description",
                                 "Dependencies", "User", "ResetPeriod", "RebootMsg", "Command", "Actions",
                                 "FailureActionsOnNonCrashFailures"
                             };

            return result.Contains(attributeName);
        }

        /// <summary>
        /// Settings captured before a service is touched, holding everything RestoreServices passes
        /// back to Change2.
        /// </summary>
        private class TcRollbackServiceInfo
        {
            public string ServiceName;
            public SERVICE_CONFIG RollbackServiceConfig;
            public string RollbackServiceDescription;
            public bool RollbackServiceDelayed;
            public SERVICE_FAILURE_ACTIONS RollbackServiceFailureActions;
            public bool RollbackServiceFailureActionsOnNonCrashFailures;
        }
    }
}
