/*
 * Runs a list of package install and uninstall requests as one transaction. Execute can first
 * expand the request through the dependency resolver, then reports unmet dependencies and lets the
 * user abort or ignore them. ProcessInstallationPlan builds an installer for each item, validates
 * them, and runs them in order. If an install fails it rolls back the packages installed so far in
 * reverse order; otherwise it commits them in install order. When a package asks for a reboot, the
 * plan and its progress are saved through the persistence manager, and ResumeExecute reloads them
 * afterwards to carry on from that package.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Valdano.Annotations;
using Valdano.Annotations.Code;
using Valdano.Installation.Component.Interface;
using Valdano.Installation.Component.Interface.Services;
using Valdano.Installation.Interfaces;
using Valdano.Installation.Interfaces.Exceptions;
using Valdano.Installation.Interfaces.Package;
using Valdano.Installation.Interfaces.Services;
using Valdano.Installation.Interfaces.Services.Inventory;
using Valdano.Installation.Interfaces.XmlHelpers;
using Valdano.Installation.Log;
using Valdano.Installation.Component.Services;
using CompatibilityHelpers;
using Valdano.Installation.UserInterface.Properties;

namespace Valdano.Installation.Component
{
    [Named("DependencyResolvingInstaller"), 
     DefinesNamedScope("InstallationController")]
    public class TcDependencyResolvingInstaller :
        Interface.Services.TiMultiPackageInstaller4
    {
        /// <summary>
        /// Pairs a requested action and inventory item with the installer that carries it out.
        /// GetPlanItem leaves Installer null when the action is neither Install nor Uninstall.
        /// Instances are dictionary keys in ProcessInstallationPlan, and since Equals is not
        /// overridden they compare by reference.
        /// </summary>
        private class TcPlanItem
        {
            public TcPlanItem(TeInventoryAction action, TcInventoryItem item,
                              Interface.Services.TiPackageInstaller installer)
            {
                Action = action;
                Item = item;
                Installer = installer;
            }

            public TeInventoryAction Action { get; private set; }
            public Interface.Services.TiPackageInstaller Installer { get; private set; }
            public TcInventoryItem Item { get; private set; }

            public override string ToString()
            {
                // Used in log lines, for example the rollback error message and the "no action
                // given" message.
                return string.Format("{0}: {1}", Action, Installer);
            }
        }

        /// <summary>
        /// A LinkedList used as a double-ended queue. Dequeue and Peek work on the front,
        /// DequeueLast and PeekLast on the back. Commit drains it from the front, giving install
        /// order; rollback drains it from the back, giving reverse order.
        /// </summary>
        private class TcDequeue<T> : LinkedList<T>
        {
            public void Enqueue(T item)
            {
                AddLast(item);
            }

            public T Dequeue()
            {
                // First is null on an empty list, so this throws NullReferenceException; the
                // callers check Count > 0 before each call.
                T value = First.Value;
                RemoveFirst();
                return value;
            }

            public T Peek()
            {
                return First.Value;
            }

            public T DequeueLast()
            {
                T value = Last.Value;
                RemoveLast();
                return value;
            }

            public T PeekLast()
            {
                return Last.Value;
            }
        }

        private readonly TiLogger _logger;
        private readonly TiInventoryService _inventoryService;
        private readonly TiInstallerFactory _installerFactory;
        private readonly TiDependencyResolver _dependencyResolver;
        private readonly TiUserDialogMediator _userDialogMediator;
        private readonly TiPersistenceManager _persistenceManager;
        private readonly TiPackageFactory _packageFactory;
        private readonly TiSourceResolver _sourceResolver;

        /// <summary>
        /// Collects results across calls: each ProcessInstallationPlan run appends to it, and no
        /// method here clears it.
        /// </summary>
        private List<TcResultItem> _installationResult = new List<TcResultItem>();

        public event Progress2Handler Progress2;
        public event Progress3Handler Progress3;

        public TcDependencyResolvingInstaller(TiLogger logger,
                                              TiInventoryService inventoryService,
                                              TiInstallerFactory installerFactory,
                                              TiPackageFactory packageFactory,
                                              TiDependencyResolver dependencyResolver,
                                              TiSourceResolver sourceResolver,
                                              TiUserDialogMediator userDialogMediator,
                                              TiPropertyService properties,
                                              TiSystemProperties systemProperties,
                                              TiPersistenceManager persistenceManager)
        {
            _logger = logger;
            _inventoryService = inventoryService;
            _installerFactory = installerFactory;
            _packageFactory = packageFactory;
            _dependencyResolver = dependencyResolver;
            _sourceResolver = sourceResolver;
            _userDialogMediator = userDialogMediator;
            _persistenceManager = persistenceManager;
            Properties = properties;
            SystemProperties = systemProperties;

            // LogPath is assigned after Initialize, and SetupInstaller later copies this value
            // into every package installer.
            SystemProperties.Initialize(false);
            SystemProperties.LogPath = _logger.GetLogPath();

        }

        public TiSystemProperties SystemProperties { get; private set; }

        public TiPropertyService Properties { get; private set; }

        public IEnumerable<TcResultItem> InstallationResult
        {
            // Returns the live list, so callers see entries appended by later runs; the private
            // setter takes a copy instead.
            get { return _installationResult; }
            private set { _installationResult = new List<TcResultItem>(value); }
        }

        public TeExitCode Execute(IEnumerable<TcInventoryPlanItem> request, TeDependencyHandling dependencyHandling, bool forceReinstallation)
        {
            // Same as the full overload with checkDependenciesOnly false, so the plan is executed
            // once the dependency checks pass.
            return Execute(request, dependencyHandling, forceReinstallation, false);
        }

        public TeExitCode Execute(IEnumerable<TcInventoryPlanItem> request, TeDependencyHandling dependencyHandling, bool forceReinstallation, bool checkDependenciesOnly)
        {
            var content = request.ToArray();

            TcInventoryPlanItem[] actualPlan;
            // AutoResolve and AutoResolveIgnoreMissing let the resolver build the plan from the
            // request; every other mode runs the request exactly as given.
            if (dependencyHandling == TeDependencyHandling.AutoResolve)
                actualPlan = _dependencyResolver.GetPlanFor(content, forceReinstallation: forceReinstallation).ToArray();
            else if (dependencyHandling == TeDependencyHandling.AutoResolveIgnoreMissing)
                actualPlan = _dependencyResolver.GetPlanForDestroyingConsistency(content, forceReinstallation: forceReinstallation).ToArray();
            else
                actualPlan = content;

            _logger.Info("Installation plan:");

            foreach (var item in actualPlan)
                _logger.Info("  {0}", item);

            _logger.Info("Installation plan ends.");

            // Each entry maps a key to the dependencies it violates; the check runs on the final
            // plan, whichever mode built it.
            var missingDependencies = _dependencyResolver.CheckDependencies(actualPlan);

            if (missingDependencies.Any())
            {
                _logger.Warn("Dependencies are not fulfilled");

                // A violated Fixes-kind dependency throws in every handling mode, Ignore included,
                // before any dialog is shown or any installer is created.
                if (missingDependencies.Any(pair => pair.Value.Any(IsFixesDependency)))
                {
                    var message = Resources.TcDependency_FixPackage_BaseMissing;

                    _logger.Error(message);
                    throw new TcDependencyViolationException(message);
                }

                // One line per violated dependency. For example, a key "A" with violations d1 and
                // d2 gives the two lines "A d1" and "A d2".
                var details = string.Join("\n", missingDependencies
                    .SelectMany(x => x.Value.Select(y => CompatibilityHelpers.Tuple.Create(x.Key, y)))
                    .Select(x => string.Format("{0} {1}", x.Item1, x.Item2))
                    .ToArray());

                // AutoResolveIgnoreMissing only logs and continues, and Ignore continues without a
                // dialog. Every other mode asks the user.
                if (dependencyHandling == TeDependencyHandling.AutoResolveIgnoreMissing)
                {
                    _logger.Warn("Ignoring missing dependencies due to 'AutoResolveIgnoreMissing'-Mode: {0}", details);
                }
                else if (dependencyHandling != TeDependencyHandling.Ignore)
                {
                    // Anything other than Ignore stops the run. In check-only mode the method also
                    // returns DependenciesNotFulfilled when the user picks Ignore, so a check that
                    // reached this dialog never reports Success.
                    if (_userDialogMediator.MessageBox(Resources.TcWindowMain_Title, Resources.TcDependency_DependencyViolation,
                        details, TeUserInteractionChoices.Ignore | TeUserInteractionChoices.Abort, TeMessageBoxIcons.Warning) !=
                        TeUserInteractionResult.Ignore || checkDependenciesOnly)
                    {
                        return TeExitCode.DependenciesNotFulfilled;
                    }
                    _logger.Warn("Ignoring missing dependencies");
                }
            }

            // Check-only mode returns before any installer is built or any package is touched.
            if (checkDependenciesOnly)
            {
                _logger.Info("CheckDependenciesOnly: Return immediately");
                return TeExitCode.Success;
            }

            return ProcessInstallationPlan(actualPlan);
        }

        bool IsFixesDependency(TcDependency violatedDependency)
        {
            return violatedDependency.Kind == TeDependencyKind.Fixes;
        }

        /// <summary>
        /// A null rebootInfos means a fresh run; a non-null value means a resume from persisted
        /// state. recoveredRebootDoRollback makes the run roll back instead of executing new items.
        /// </summary>
        private TeExitCode ProcessInstallationPlan(TcInventoryPlanItem[] plan, TcRebootInfos rebootInfos = null, bool recoveredRebootDoRollback = false)
        {
            // Install items without a resolvable source come back null and are dropped, so
            // planItems can be shorter than plan. The loop below indexes persisted reboot items by
            // the position in planItems.
            var planItems =
                plan
                    .Select(p => GetPlanItem(p, rebootInfos != null))
                    .Where(x => x != null)
                    .ToArray();

            if(rebootInfos == null)
            {
                // Validation runs only on a fresh run. A resumed run reuses the persisted
                // rebootInfos and skips it.
                if (ValidateInstallers(planItems) == TeExitCode.Error)
                    return TeExitCode.Error;

                rebootInfos = new TcRebootInfos();
            }

            TeExitCode result = TeExitCode.Success;

            // Holds every successfully installed item in install order; only these are later
            // rolled back or committed.
            var rollbackQueue = new TcDequeue<TcPlanItem>();

            var planExecutionResults = new Dictionary<TcPlanItem, TeExitCode>();

            // Has one entry per original plan item, dropped ones included, each starting as
            // NotExecuted. Entries are updated as items run, and the whole list is persisted if a
            // reboot is requested.
            var backupInstallPlan  = new List<TcRebootPlanItem>();
            foreach(var item in plan)
            {
                backupInstallPlan.Add(new TcRebootPlanItem(item.Item, item.Action, TeInstallState.NotExecuted, TeExitCode.Success));
            }

            // The inventory data is backed up under one label here and under another at the end,
            // whatever the outcome.
            _inventoryService.BackupDataXml("BeforeInstallation");

            int current = 0;
            int total = planItems.Length;

            bool rollback = false;
            bool rebootInProgress = false;
            bool suspended = false;

            foreach (var planItem in planItems)
            {
                TeExitCode planItemCode = TeExitCode.Success;
                bool planItemCodeTaken = false;

                // When resuming, items up to and including IndexOfRebootPackage are not run again.
                // Their persisted exit code is reused with Rebooting and Suspended cleared, so an
                // item saved as Success|Rebooting counts as Success and is queued for commit or
                // rollback.
                if (rebootInfos.RebootPlanItems != null && current <= rebootInfos.IndexOfRebootPackage)
                {
                    planItemCode = rebootInfos.RebootPlanItems[current].ExitCode & ~TeExitCode.Rebooting & ~TeExitCode.Suspended;
                    planItemCodeTaken = true;
                    if (planItem.Installer != null)
                    {
                        // Wires progress back up and restores the folders saved before the reboot.
                        // The folder values are then read back into the backup plan so that
                        // another reboot persists them again.
                        InitializePlanItemAfterReboot(planItem, current, total, rebootInfos.RebootPlanItems[current]);

                        // First throws InvalidOperationException if no backup entry matches the
                        // item's id.
                        var planItemToUpdate = backupInstallPlan.First(items => items.Item.EqualsId(planItem.Item.Id, true));
                        planItemToUpdate.CustomActionsFolder = planItem.Installer.Properties.Get<string>("CustomActionsFolder");
                        planItemToUpdate.InstallerFolder = planItem.Installer.Properties.Get<string>("InstallerFolder");
                        planItemToUpdate.RollbackFolder = planItem.Installer.Properties.Get<string>("RollbackFolder");
                        planItemToUpdate.PackageRoot = planItem.Installer.Properties.Get<string>("PackageRoot");
                        planItemToUpdate.TemporaryFolder = planItem.Installer.Properties.Get<string>("TemporaryFolder");
                    }
                }

                if (!planItemCodeTaken)
                {
                    // If this is expected to fail, because the user chose
                    // to rollback from the "recovering" dialog, then
                    // break execution of the plan instead.
                    if (recoveredRebootDoRollback)
                    {
                        // Breaking at the first item that was not done before the reboot means no
                        // new package runs; the rollback is then forced after the loop.
                        _logger.Info("User has chosen to rollback. Faking error in first 'installing' plan item.");
                        break;
                    }
                    // execute item
                    planItemCode = ExecutePlanItem(planItem, current, total);
                    // The exit code and folders are recorded before IndexOfRebootPackage moves to
                    // this item. If this item requests a reboot, the resume therefore treats it as
                    // already executed.
                    SavePlanItemInformationForReboot(backupInstallPlan, planItem, planItemCode);
                    rebootInfos.IndexOfRebootPackage = current;

                    // These registry checks only write warnings; they never change the item's
                    // result.
                    CheckAndLogPendingRebootTriggers();
                }

                planExecutionResults.Add(planItem, planItemCode);

                // An error in an install stops the plan. An error in an uninstall is logged and
                // the loop goes on, but the Error flag still reaches result below.
                if (planItemCode.HasFlag(TeExitCode.Error))
                {
                    var message = string.Format("Execution of \"{0}\" finished with code {1}", planItem.Item, planItemCode);
                    _logger.Error(message);

                    if (!planItem.Action.HasFlag(TeInventoryAction.Uninstall))
                    {
                        // Abort is the default, so the rollback happens unless the user explicitly
                        // picks Ignore. The dialog appears only when something is queued for
                        // rollback and the failure was not InstallationAborted.
                        TeUserInteractionResult needRollback = TeUserInteractionResult.Abort;

                        if(recoveredRebootDoRollback)
                        {
                            needRollback = TeUserInteractionResult.Ok;
                        }
                        else
                        {
                            if (rollbackQueue.Count > 0 && !planItemCode.HasFlag(TeExitCode.InstallationAborted))
                            {
                                needRollback = _userDialogMediator.MessageBox(Resources.TcWindowMain_Title,
                                                                              string.Format(Resources.TcDependencyResolvingInstaller_Rollback, planItem.Item.DisplayName),
                                                                              message, TeUserInteractionChoices.Ignore | TeUserInteractionChoices.Abort, TeMessageBoxIcons.Stop);
                            }
                        }

                        // Ignore keeps the packages already installed; they are committed below
                        // unless a reboot or suspend is pending.
                        rollback = (needRollback != TeUserInteractionResult.Ignore);

                        result |= planItemCode;

                        // Leaving here skips current++ and the reboot checks, so the failed item
                        // is never queued.
                        break;
                    }

                    _logger.Info("Error during uninstallation. Continuing anyway.");
                }
                else if (planItem.Action.HasFlag(TeInventoryAction.Install))
                {
                    // Only successful Install actions are queued. Uninstall and no-op items are
                    // neither rolled back nor committed.
                    rollbackQueue.Enqueue(planItem);
                }

                // Rebooting and Suspended are stripped from the accumulated result. Rebooting
                // comes back only through the branch that replaces result further down.
                result |= (planItemCode & ~TeExitCode.Rebooting & ~TeExitCode.Suspended);

                current++;

                // Suspend only defers the commit and the loop continues. A reboot ends the loop,
                // and its flag takes over from suspended.
                if(planItemCode.HasFlag(TeExitCode.Suspended))
                {
                    suspended = true;
                }

                if(planItemCode.HasFlag(TeExitCode.Rebooting))
                {
                    rebootInProgress = true;
                    suspended = false;
                    break;
                }
            }

            // A rollback chosen after a reboot applies even if the loop broke before any item
            // reported an error.
            if (recoveredRebootDoRollback) {
                rollback = true;
            }

            // When nothing was installed successfully, none of the rollback, reboot or commit
            // branches run.
            if (rollbackQueue.Count > 0)
            {
                if (rollback)
                {
                    _logger.Info("Rolling back installed packages");

                    // A rollback always marks the whole run as failed, even when the user chose it
                    // or it was forced after a reboot.
                    result |= TeExitCode.Error;

                    while (rollbackQueue.Count > 0)
                    {
                        // Last installed is rolled back first. A failure on one package is logged
                        // and the rest are still rolled back, and each rolled-back item is
                        // reported as InstallationAborted.
                        TcPlanItem item = rollbackQueue.DequeueLast();

                        try
                        {
                            _logger.SetData("CurrentPackage", item.Item.Id);

                            item.Installer.Rollback();
                        }
                        catch (Exception e)
                        {
                            _logger.Error(e, "An error occurred during rollback of {0}. Continuing with remaining packages.", item);
                        }
                        finally
                        {
                            _logger.SetData("CurrentPackage", null);
                        }

                        planExecutionResults[item] = TeExitCode.InstallationAborted;
                    }

                    _logger.Info("Rollback finished");
                }
                else
                {
                    // The result is replaced entirely by Rebooting and nothing is committed. The
                    // resume rebuilds the queue from the persisted exit codes and commits or rolls
                    // back then.
                    if (rebootInProgress || suspended)
                    {
                        _logger.Info("A reboot was requested. Interrupting sequence.");

                        result = TeExitCode.Rebooting;
                    }
                    else
                    {
                        _logger.Info("Committing installed packages");

                        // Commits run in install order. An exception from Commit is not caught
                        // here: it propagates after the logger context is cleared, and the
                        // remaining items, the result recording and the final backup are skipped.
                        while (rollbackQueue.Count > 0)
                        {
                            TcPlanItem item = rollbackQueue.Dequeue();

                            try
                            {
                                _logger.SetData("CurrentPackage", item.Item.Id);

                                item.Installer.Commit();
                            }
                            finally
                            {
                                _logger.SetData("CurrentPackage", null);
                            }
                        }

                        _logger.Info("Commit finished");
                    }
                }
            }

            // Holds one entry for each item processed in this run, including the failed one;
            // rolled-back items carry InstallationAborted.
            _installationResult.AddRange(planExecutionResults.Select(x => new TcResultItem(x.Key.Item, x.Value)).ToArray());

            // State is persisted only when the run ends in Rebooting. The full backup plan is
            // stored with the index of the rebooting package.
            if (result.HasFlag(TeExitCode.Rebooting))
            {
                _logger.Info("Backup installation plan");
                rebootInfos.RebootPlanItems = backupInstallPlan.ToArray();
                _persistenceManager.PutData("DependencyResolvingInstaller.RebootInfos", rebootInfos);
            }

            _inventoryService.BackupDataXml("AfterInstallation");

            return result;
        }

        /// <summary>
        /// Marks the matching backup entry as executed with its exit code and, when there is an
        /// installer, its folders. First throws if no entry has the item's id.
        /// </summary>
        private static void SavePlanItemInformationForReboot(List<TcRebootPlanItem> backupInstallPlan, TcPlanItem planItem, TeExitCode exitCode)
        {
            TcRebootPlanItem itemToUpdate = backupInstallPlan.First(items => items.Item.EqualsId(planItem.Item.Id, true));
            itemToUpdate.Action = planItem.Action;
            itemToUpdate.ExitCode = exitCode;
            itemToUpdate.State = TeInstallState.Execute;

            if(planItem.Installer != null) {
                itemToUpdate.CustomActionsFolder = planItem.Installer.Properties.Get<string>("CustomActionsFolder");
                itemToUpdate.InstallerFolder = planItem.Installer.Properties.Get<string>("InstallerFolder");
                itemToUpdate.RollbackFolder = planItem.Installer.Properties.Get<string>("RollbackFolder");
                itemToUpdate.PackageRoot = planItem.Installer.Properties.Get<string>("PackageRoot");
                itemToUpdate.TemporaryFolder = planItem.Installer.Properties.Get<string>("TemporaryFolder");
            }
        }

        /// <summary>
        /// Rebuilds the full plan from the persisted reboot state, including items already done,
        /// which ProcessInstallationPlan skips by index. It throws when no state was saved.
        /// </summary>
        public TeExitCode ResumeExecute()
        {
            _persistenceManager.Load();

            TcRebootInfos rebootInfos = _persistenceManager.GetData<TcRebootInfos>("DependencyResolvingInstaller.RebootInfos");

            if (rebootInfos == null)
                throw new InvalidOperationException(Resources.TcDependencyResolvingInstaller_ResumeInstallation_Error, new Exception(Resources.TcDependencyResolvingInstaller_UnexpectedReboot_Exception));

            TcInventoryPlanItem[] installPlan = new TcInventoryPlanItem[rebootInfos.RebootPlanItems.Length];

            StringBuilder printablePlan = new StringBuilder();

            // info dialog to user to make do-nothing / rollback / continue choice

            for(int i = 0; i < rebootInfos.RebootPlanItems.Length; i++)
            {
                installPlan[i] = new TcInventoryPlanItem(rebootInfos.RebootPlanItems[i].Action, rebootInfos.RebootPlanItems[i].Item);

                printablePlan.Append(string.Format("  {0}", installPlan[i]));

                // Marks the entry at IndexOfRebootPackage, the item that requested the reboot.
                if (i == rebootInfos.IndexOfRebootPackage)
                    printablePlan.Append("  <-- Next Package");

                printablePlan.AppendLine();
            }

            string printableInstallPlan = printablePlan.ToString();

            bool doRollback = false;

            // The user is asked how to go on only when RecoveredRebootInstallation is set;
            // otherwise the plan resumes unchanged.
            if(TcPersistArgs.RecoveredRebootInstallation)
            {
                TeUserInteractionResult result = _userDialogMediator.MessageBox(Resources.TcWindowMain_Title,
                    Resources.TcDependencyResolvingInstaller_ResumingInstallation_Description, printableInstallPlan, TeUserInteractionChoices.Abort | TeUserInteractionChoices.Ok | TeUserInteractionChoices.Cancel,
                    TeMessageBoxIcons.Warning);

                // Abort returns Canceled without running, committing or rolling back anything.
                // Retry keeps the plan and Yes requests a rollback. Any result not handled here
                // leaves the plan as it is.
                if (result == TeUserInteractionResult.Abort)
                {
                    _logger.Info("Installation was started after Reboot without Resume. Stopping the installation immediately.");
                    return TeExitCode.Canceled;
                }
                else if (result == TeUserInteractionResult.Retry)
                {
                    _logger.Info("Installation was started after Reboot without Resume. User has chosen to resume. Just keep the installation plan as is.");
                }
                else if (result == TeUserInteractionResult.Yes)
                {
                    doRollback = true;
                    _logger.Info("Installation was started after Reboot without Resume. User has chosen to rollback.");
                }
                else if (result == TeUserInteractionResult.Cancel)
                {
                    _logger.Info("Installation was started after Reboot without Resume. User has chosen to commit packages as is and skipping the rest of the plan.");
                    // skip all
                    for (int i = rebootInfos.IndexOfRebootPackage + 1; i < installPlan.Length; i++)
                    {
                        _logger.Info(string.Format("Setting Action of Package {0} to {1}", installPlan[i].Item.Id, TeInventoryAction.Nothing));
                        installPlan[i].Action = TeInventoryAction.Nothing;
                    }
                }
            }

            _logger.Info("Resumed installation plan:");
            _logger.Info(printableInstallPlan);
            _logger.Info("Resumed installation plan ends.");

            // Passing rebootInfos marks the run as a resume, so validation is skipped and already
            // executed items reuse their persisted codes.
            return ProcessInstallationPlan(installPlan, rebootInfos, doRollback);
        }

        /// <summary>
        /// Install is tested before Uninstall, so an action with both flags is treated as an
        /// install. The logger's package context is cleared in finally even when opening the
        /// package or creating the installer throws.
        /// </summary>
        private TcPlanItem GetPlanItem(TcInventoryPlanItem item, bool resuming)
        {
            _logger.SetData("CurrentPackage", item.Item.Id);

            try
            {
                if (item.Action.HasFlag(TeInventoryAction.Install))
                {
                    string source = _sourceResolver.Resolve(item.Item.Source);

                    if (source == null)
                    {
                        _logger.Info("Cannot install {0} because no source for this package is known.", item.Item);
                        // Returning null drops this item from the executed plan, though it stays
                        // in the backup plan.
                        return null;
                    }

                    TiPackage package = _packageFactory.OpenPackage(source);

                    return new TcPlanItem(item.Action, item.Item, GetInstaller(package, resuming));
                }
                else if (item.Action.HasFlag(TeInventoryAction.Uninstall))
                {
                    return new TcPlanItem(item.Action, item.Item, GetInstaller(item.Item));
                }

                return new TcPlanItem(item.Action, item.Item, null);
            }
            finally
            {
                _logger.SetData("CurrentPackage", null);
            }
        }

        /// <summary>
        /// Only installers implementing TiValidatable are checked; a null installer or one without
        /// it passes. The first failure shows a dialog and returns Error, so later installers are
        /// not validated and nothing is executed.
        /// </summary>
        private TeExitCode ValidateInstallers(TcPlanItem[] installers)
        {
            foreach (TcPlanItem item in installers)
            {
                try
                {
                    (item.Installer as TiValidatable)?.Validate();
                }
                catch (Exception e)
                {
                    _logger.Fatal(e, string.Format("The installer for item {0} failed validation.", item.Item));

                    _userDialogMediator.MessageBox(Resources.TcWindowMain_Title, string.Format(Resources.TcDependencyResolvingInstaller_ValidationFailed, item.Item, e.Message),
                                                   string.Format("{0}\n\n{1}\n{2}", e.Message, e.GetType(), e.StackTrace), TeUserInteractionChoices.Ok,
                                                   TeMessageBoxIcons.Error);
                    return TeExitCode.Error;
                }
            }

            return TeExitCode.Success;
        }

        /// <summary>
        /// Builds the progress label from id and version. For example, "Foo" at 1.2.0 gives "Foo
        /// 1.2.0" inside the localized Installing or Uninstalling text, or just "Foo 1.2.0" for a
        /// no-op.
        /// </summary>
        private static string PackageInfo(TcPlanItem planItem)
        {
            var value = string.Format("{0} {1}", planItem.Item.Id, planItem.Item.SemanticVersion);

            var format = "{0}";
            if (planItem.Action.HasFlag(TeInventoryAction.Install))
            {
                format = Resources.TcDependencyResolvingInstaller_Installing;
            }
            else if (planItem.Action.HasFlag(TeInventoryAction.Uninstall))
            {
                format = Resources.TcDependencyResolvingInstaller_Uninstalling;
            }

            return string.Format(format, value);
        }

        /// <summary>
        /// Prepares an installer that already ran before the reboot, giving it the same folders it
        /// used then. It has no finally, so the logger's package context stays set if an exception
        /// is thrown.
        /// </summary>
        private void InitializePlanItemAfterReboot(TcPlanItem planItem, int index, int total, TcRebootPlanItem item)
        {
            _logger.SetData("CurrentPackage", planItem.Item.Id);

            SetupInstaller(planItem.Installer, planItem.Item.DisplayName, PackageInfo(planItem), index, total);
            planItem.Installer.Properties.Set("Action", planItem.Action);

            planItem.Installer.SystemProperties.CustomActionsFolder = item.CustomActionsFolder;
            planItem.Installer.SystemProperties.InstallerFolder = item.InstallerFolder;
            planItem.Installer.SystemProperties.PackageRoot = item.PackageRoot;
            planItem.Installer.SystemProperties.RollbackFolder = item.RollbackFolder;
            planItem.Installer.SystemProperties.TemporaryFolder = item.TemporaryFolder;

            _logger.SetData("CurrentPackage", null);
        }

        /// <summary>
        /// Every exception becomes Error, which the caller handles as a failed item. A
        /// TcNewerVersionAlreadyInstalledException additionally shows its message in a dialog. Only
        /// installs receive the "Action" property.
        /// </summary>
        private TeExitCode ExecutePlanItem(TcPlanItem planItem, int index, int total)
        {
            _logger.SetData("CurrentPackage", planItem.Item.Id);

            try
            {
                if (planItem.Action.HasFlag(TeInventoryAction.Install))
                {
                    SetupInstaller(planItem.Installer, planItem.Item.DisplayName, PackageInfo(planItem), index, total);
                    planItem.Installer.Properties.Set("Action", planItem.Action);

                    return planItem.Installer.Install();
                }
                else if (planItem.Action.HasFlag(TeInventoryAction.Uninstall))
                {
                    SetupInstaller(planItem.Installer, planItem.Item.DisplayName, PackageInfo(planItem), index, total);

                    return planItem.Installer.Uninstall();
                }

                _logger.Info("{0}: no action given.", planItem);

                return TeExitCode.Success;
            }
            catch (TcNewerVersionAlreadyInstalledException e)
            {
                _userDialogMediator.MessageBox(string.Format("{0} ({1})", planItem.Item.DisplayName, planItem.Item.SemanticVersion),
                                               e.Message, e.StackTrace, TeUserInteractionChoices.Ok, TeMessageBoxIcons.Stop);
                return TeExitCode.Error;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Could not execute plan item '{0}'", planItem.Item.Id);
                return TeExitCode.Error;
            }
            finally
            {
                _logger.SetData("CurrentPackage", null);
            }
        }

        /// <summary>
        /// Four registry checks whose findings and failures are only logged as warnings, so the
        /// installation always continues. The first check picks its key path by operating system
        /// bitness.
        /// </summary>
        private void CheckAndLogPendingRebootTriggers()
        {
            //### check 1 ######################################################
            string keyPath = @"SOFTWARE\Microsoft\Updates";
            if (TcEnvironment.Is64BitOperatingSystem)
            {
                keyPath = @"SOFTWARE\Wow6432Node\Microsoft\Updates";
            }
            try
            {
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(keyPath))
                {
                    object value = rk?.GetValue("UpdateExeVolatile");
                    // A non-numeric value makes Convert.ToInt32 throw, which the catch below logs.
                    if (value != null && Convert.ToInt32(value) > 0)
                    {
                        _logger.Warn("A pending reboot entry was found in \"" + keyPath + "\". This could lead to unexpected reboots during installation.");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Check for pending reboots failed");
            }
            //### check 2 ######################################################
            keyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired";
            // The mere presence of this key counts as a pending reboot; its values are not read.
            if (FindRegistrySubkey(keyPath))
                {
                _logger.Warn("A pending reboot entry was found in \"" + keyPath + "\". This could lead to unexpected reboots during installation.");
            }
            //### check 3 ######################################################
            keyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending";
            if (FindRegistrySubkey(keyPath))
                {
                _logger.Warn("A pending reboot entry was found in \"" + keyPath + "\". This could lead to unexpected reboots during installation.");
            }
            //### check 4 ######################################################
            keyPath = @"SYSTEM\CurrentControlSet\Control\Session Manager";
            try
            {
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(keyPath))
                {
                    object value = rk?.GetValue("PendingFileRenameOperations");
                    RegistryValueKind? valueKind = rk?.GetValueKind("PendingFileRenameOperations");
                    // The value is cast to string[] only after its kind is confirmed to be
                    // MultiString.
                    if (value != null && valueKind == RegistryValueKind.MultiString)
                    {
                        _logger.Warn("A pending file rename operation was found. This could lead to unexpected reboots during installation. (Current content of key: \"" + string.Join("\" \"", (string[])(value)) + "\" )");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Check for pending file rename operations failed");
            }
        }

        /// <summary>
        /// Returns true only if the key under HKEY_LOCAL_MACHINE can be opened. Errors are logged
        /// and reported as false.
        /// </summary>
        private Boolean FindRegistrySubkey(String subkey)
        {
            try
            {
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(subkey))
                {
                    if (rk != null) return true;
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Check for pending reboots failed with subkey \"" + subkey + "\"");
            }
            return false;
        }


        private void SetupInstaller([NotNull] TiPackageInstaller installer,
            TcLocalizedString packageDisplayName, string packageInfo, int index, int total)
        {
            if (installer == null)
                throw new ArgumentNullException("installer");

            // Each call adds another handler that captures this item's position, so progress
            // reported by the installer is mapped into overall progress.
            installer.Progress +=
                (current, max, message) => OnProgress(current, max, message, index, total, (string)packageDisplayName, packageInfo);

            // The installer's properties are chained to this instance's properties, and the log
            // path and mode flags are copied from this instance.
            installer.Properties.SetParent(Properties);

            installer.SystemProperties.LogPath = SystemProperties.LogPath;
            installer.SystemProperties.IsUnattended = SystemProperties.IsUnattended;
            installer.SystemProperties.IsRestarted = SystemProperties.IsRestarted;
        }

        private void OnProgress(int current, int max, string message, int index, int total, string packageDisplayName, string packageInfo)
        {
            var value2 = Progress2;
            var value3 = Progress3;

            if (value2 == null && value3 == null)
                return;

            // Overall progress gives each package 100 units. For example, with total 4 and index
            // 1, an installer reporting 30 of 60 gives 50, so current becomes 150 of 400. A max of
            // 0 counts as 0 percent.
            var packageProgress = max == 0 ? 0 : (int)Math.Round(current * 100.0 / max);

            current = index * 100 + packageProgress;
            max = total * 100;

            // When both events have subscribers, only Progress3 is raised.
            if (value3 != null)
            {
                value3(current, max, message, index, total, packageDisplayName, packageInfo);
            }
            else if (value2 != null)
            {
                value2(current, max, message, index, total, packageDisplayName);
            }
        }

        /// <summary>
        /// Used for uninstalls, choosing the installer by the inventory item's type. Bundle and MSU
        /// types throw InvalidOperationException and unknown types throw
        /// ArgumentOutOfRangeException; either propagates before any item is executed.
        /// </summary>
        private TiPackageInstaller GetInstaller(TcInventoryItem item)
        {
            switch (item.ItemType)
            {
                case TeInventoryItemType.UifPackage:
                    return _installerFactory.GetUifInstaller(item);

                case TeInventoryItemType.MsiPackage:
                    return _installerFactory.GetMsiInstaller(item);

                case TeInventoryItemType.ExePackage:
                    return _installerFactory.GetExeInstaller(item);

                case TeInventoryItemType.BundlePackage:
                case TeInventoryItemType.MsuPackage:
                    throw new InvalidOperationException("Unsupported package type");

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Used for installs, reading the type from the package's own metadata. Only the UIF
        /// installer receives the resuming flag.
        /// </summary>
        private TiPackageInstaller GetInstaller(TiPackage package, bool resuming)
        {
            switch (_inventoryService.GetMetadata(package).ItemType)
            {
                case TeInventoryItemType.UifPackage:
                    return _installerFactory.GetUifInstaller(package, resuming);

                case TeInventoryItemType.MsiPackage:
                    return _installerFactory.GetMsiInstaller(package);

                case TeInventoryItemType.ExePackage:
                    return _installerFactory.GetExeInstaller(package);

                case TeInventoryItemType.BundlePackage:
                case TeInventoryItemType.MsuPackage:
                    throw new InvalidOperationException("Unsupported package type");

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
