/*
 * Runs one package through install, commit, rollback and uninstall. It reads the package's XML
 * configuration and turns the children of its Prepare and Execute elements into actions made by
 * the action factory. Install finds earlier versions and checks patch bases, then prepares, costs
 * and executes the actions, rolling them back in reverse order when one fails. Commit later
 * finishes the actions kept from that run and records the package in the inventory. Progress,
 * properties and system properties are shared by every phase. The configuration XML is written
 * back as install state, error state or a persisted reboot state, which the resuming constructor
 * reads again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using CompatibilityHelpers;
using Valdano.Annotations;
using Valdano.Installation.Component.Actions;
using Valdano.Installation.Component.Configuration;
using Valdano.Installation.Component.Interface;
using Valdano.Installation.Component.Interface.Actions;
using Valdano.Installation.Component.Interface.Services;
using Valdano.Installation.Component.Services;
using Valdano.Installation.Interfaces;
using Valdano.Installation.Interfaces.Exceptions;
using Valdano.Installation.Interfaces.Package;
using Valdano.Installation.Interfaces.Services;
using Valdano.Installation.Interfaces.Services.Inventory;
using Valdano.Installation.Interfaces.XmlHelpers;
using Valdano.Installation.Log;
using Valdano.Installation.Package;
using Valdano.SemanticVersioning;
using Resources = Valdano.Installation.UserInterface.Properties.Resources;

namespace Valdano.Installation.Component
{
    [DefinesNamedScope("InstallationController")]
    [Named("UifInstaller")]
    internal class TcUifPackageInstaller : TcAbstractPackageInstaller, TiPackageInstaller, TiValidatable
    {
        private readonly TiLogger logger;
        /// <summary>
        /// Builds every Prepare and Execute action from its XML element; the installer passes
        /// itself in, so actions can reach Properties, SystemProperties and the progress members.
        /// </summary>
        private readonly TiActionFactory actionFactory;
        private readonly TiInventoryService inventoryService;
        private readonly TiUserDialogMediator userDialogMediator;
        private readonly TiVersionMatcher versionMatcher;
        /// <summary>
        /// Enabled only while RunInstallSequence prepares, costs and executes actions; it is polled
        /// before each action so a user request stops the run between actions, never inside one.
        /// </summary>
        private readonly TiInstallationAbortSupport installationAbortSupport;
        private readonly TiInstallStateReader installStateReader;
        private readonly TiInstallStateWriter installStateWriter;
        private readonly TiPersistenceManager persistenceManager;
        /// <summary>
        /// Backing fields for the three progress properties; their setters raise Progress, so these
        /// fields are never written directly outside those setters.
        /// </summary>
        private int progressCurrent;
        private int progressMax;
        private string progressMessage;
        /// <summary>
        /// Executable actions built for the current run. Commit reuses this array, so Commit only
        /// acts on actions created by RunInstallSequence or by the resuming constructor; it stays
        /// null otherwise.
        /// </summary>
        private TiExecutableAction[] executeActions;
        /// <summary>
        /// Set only by the inventory-item constructor when no install state exists. Configuration
        /// then stays null, Validate returns early and Uninstall stops after telling the user.
        /// </summary>
        private readonly bool installStateMissing;
        private readonly TcBackwardCompatibility backwardCompatibility;

        /// <summary>
        /// Raised with (current, max, message) each time a progress value is set; an unchanged
        /// message does not raise it.
        /// </summary>
        public event Action<int, int, string> Progress;

        /// <summary>
        /// Builds an installer for a package that is already in the inventory, used for uninstall
        /// or rollback. The package comes from the cache directory and the configuration from the
        /// saved install state. If that state is missing, the flag is set and Configuration stays
        /// null.
        /// </summary>
        public TcUifPackageInstaller(TcInventoryItem item, TiConfigurationReader configurationReader, TiLogger logger, TiSystemProperties systemProperties, TiPropertyService propertyService, TiActionFactory actionFactory, TiInventoryService inventoryService, TiSourceResolver sourceResolver, TiPackageFactory packageFactory, TiStringExpander stringExpander, TiUserDialogMediator userDialogMediator, TiVersionMatcher versionMatcher, TiInstallationAbortSupport installationAbortSupport, TiInstallStateReader installStateReader, TiInstallStateWriter installStateWriter, TiPersistenceManager persistenceManager, TiPackageHistoryService packageHistoryService, TiFixPackageInstallationOrderService fixPackageInstallationOrderService, TcBackwardCompatibility backwardCompatibility)
            : base(packageHistoryService, fixPackageInstallationOrderService)
        {
            this.logger = logger;
            SystemProperties = systemProperties;
            Properties = propertyService;
            this.actionFactory = actionFactory;
            this.inventoryService = inventoryService;
            this.userDialogMediator = userDialogMediator;
            this.versionMatcher = versionMatcher;
            this.installationAbortSupport = installationAbortSupport;
            this.installStateReader = installStateReader;
            this.installStateWriter = installStateWriter;
            this.persistenceManager = persistenceManager;
            InventoryItem = item;
            this.backwardCompatibility = backwardCompatibility;

            var cacheDirectory = this.inventoryService.GetCacheDirectory(item.Id);
            Package = packageFactory.GetCachePackage(cacheDirectory);

            var installState = installStateReader.GetInstallStateXml(item.Id);
            if (installState == null)
            {
                installStateMissing = true;
            }
            else
            {
                Configuration = configurationReader.LoadConfiguration(installState);
            }

            // Configuration can be null here, so the architecture switch falls back to false when
            // no install state was found.
            SystemProperties.Initialize(Configuration?.ForceX86 ?? false);
            SystemProperties.LogPath = this.logger.GetLogPath();
            // Must run after Configuration is known, because the file path wrapper is only applied
            // when the configuration defines Directories.
            WrapFilePathPropertyService(stringExpander);
            // Each progress setter raises Progress. No handler can be attached yet during
            // construction, so these calls only log and set the start values.
            ProgressMax = 100;
            ProgressCurrent = 0;
            ProgressMessage = Resources.TcUifPackageInstaller_Preparing;
        }

        /// <summary>
        /// Builds an installer for a new package file. With resuming set, it first tries to reload
        /// the configuration that SaveRebootState persisted under the same key. Otherwise it falls
        /// back to the metadata file inside the package.
        /// </summary>
        public TcUifPackageInstaller(TiPackage package, TiConfigurationReader configurationReader, TiLogger logger, TiSystemProperties systemProperties, TiPropertyService propertyService, TiActionFactory actionFactory, TiInventoryService inventoryService, TiPackageFactory packageFactory, TiStringExpander stringExpander, TiUserDialogMediator userDialogMediator, TiVersionMatcher versionMatcher, TiInstallationAbortSupport installationAbortSupport, TiInstallStateReader installStateReader, TiInstallStateWriter installStateWriter, TiPersistenceManager persistenceManager, TiPackageHistoryService packageHistoryService, TiFixPackageInstallationOrderService fixPackageInstallationOrderService, TcBackwardCompatibility backwardCompatibility, bool resuming = false)
            : base(packageHistoryService, fixPackageInstallationOrderService)
        {
            this.logger = logger;
            SystemProperties = systemProperties;
            Properties = propertyService;
            this.actionFactory = actionFactory;
            this.inventoryService = inventoryService;
            this.userDialogMediator = userDialogMediator;
            this.versionMatcher = versionMatcher;
            this.installationAbortSupport = installationAbortSupport;
            this.installStateReader = installStateReader;
            this.installStateWriter = installStateWriter;
            this.persistenceManager = persistenceManager;
            Package = package;
            InventoryItem = this.inventoryService.GetUifPackageMetadata(package);
            this.backwardCompatibility = backwardCompatibility;
            Configuration = null;

            if (resuming)
            {
                // The key must match the one written by SaveRebootState; for Id "A" and version
                // "1.0.0" it is "UifPackage.A_1.0.0".
                var stateKey = string.Format("UifPackage.{0}_{1}", InventoryItem.Id, InventoryItem.SemanticVersion);
                var savedState = this.persistenceManager.GetData<string>(stateKey);
                if (savedState != null)
                {
                    var savedDocument = XDocument.Parse(savedState);
                    Configuration = configurationReader.LoadConfiguration(savedDocument);
                    // When resuming, properties and executable actions are rebuilt from the saved
                    // document here, so a later Commit has executeActions to finish even though
                    // Install is not run again.
                    ProcessProperties(Configuration);
                    SystemProperties.Initialize(Configuration.ForceX86);
                    var executableElements = GetExecutableActionElements();
                    executeActions = CreateExecuteActions(executableElements);
                    // The reloaded document is written back as install state with the temporary
                    // flag, the same flag Install uses before its sequence runs.
                    this.installStateWriter.SetInstallStateXml(InventoryItem.Id, savedDocument, true);
                }
            }

            // Reached when not resuming or when nothing was persisted under the key; the
            // configuration then comes from the package metadata, whose stream is disposed right
            // after loading.
            if (Configuration == null)
            {
                using (var metadataStream = GetMetadataStream())
                {
                    Configuration = configurationReader.LoadConfiguration(metadataStream);
                }
                SystemProperties.Initialize(Configuration.ForceX86);
            }

            // Copies summary values into properties such as ID and VERSION. It needs
            // Configuration, which every path above has set by now.
            SetPropertiesFromSummary();
            SystemProperties.LogPath = this.logger.GetLogPath();
            WrapFilePathPropertyService(stringExpander);
            ProgressMax = 100;
            ProgressCurrent = 0;
            ProgressMessage = Resources.TcUifPackageInstaller_Preparing;
        }

        public TcInventoryItem InventoryItem { get; private set; }

        /// <summary>
        /// Every set raises Progress even when the value is unchanged, so a caller always sees the
        /// latest pair.
        /// </summary>
        public int ProgressCurrent
        {
            get { return progressCurrent; }
            private set
            {
                progressCurrent = value;
                OnProgress(ProgressCurrent, ProgressMax, ProgressMessage);
            }
        }

        public int ProgressMax
        {
            get { return progressMax; }
            private set
            {
                progressMax = value;
                OnProgress(ProgressCurrent, ProgressMax, ProgressMessage);
            }
        }

        /// <summary>
        /// Unlike the numeric properties, an equal message is ignored, so repeated messages from an
        /// action do not flood Progress handlers.
        /// </summary>
        public string ProgressMessage
        {
            get { return progressMessage; }
            private set
            {
                if (progressMessage == value)
                {
                    return;
                }
                progressMessage = value;
                OnProgress(ProgressCurrent, ProgressMax, ProgressMessage);
            }
        }

        public TiPackage Package { get; internal set; }

        public TiSystemProperties SystemProperties { get; }

        public TiPropertyService Properties { get; private set; }

        public TeOperationMode OperationMode { get; internal set; }

        public bool IsRestarted { get; internal set; }

        /// <summary>
        /// Get-only, so it can only be assigned in the constructors; the XML behind it is still
        /// changed in place by PersistProperties and CreateExecuteActions.
        /// </summary>
        private TcConfiguration Configuration { get; }

        /// <summary>
        /// Checks that a Reboot action, if present, is the last Execute child. Without install
        /// state there is no configuration to check. Only the first Reboot element found is tested,
        /// against every sibling element after it.
        /// </summary>
        public void Validate()
        {
            if (installStateMissing)
            {
                return;
            }

            var rebootElement = GetExecutableActionElements().FirstOrDefault(e => e.Name.LocalName.Equals("Reboot"));
            if (rebootElement == null)
            {
                return;
            }

            if (rebootElement.ElementsAfterSelf().Any())
            {
                throw new TcConfigurationError("The action \"Reboot\" must be the last action of the Execute Sequence.");
            }
        }

        /// <summary>
        /// The order matters. InitializeInstallation creates folders and loads properties.
        /// DetectPreviousVersions sets the upgrade and downgrade flags that CreateExecuteActions
        /// reads. The temporary install state is saved before the patch check, whose exceptions are
        /// not caught here and leave Install.
        /// </summary>
        public TeExitCode Install()
        {
            logger.Info("Starting installation of {0}", InventoryItem);
            InitializeInstallation(Mode.Install);
            DetectPreviousVersions();
            SaveInstallationState(true);
            CheckPatchBaseVersion();
            var exitCode = RunInstallSequence();
            logger.Info("Installation finished with status {0}", exitCode);
            return exitCode;
        }

        /// <summary>
        /// Finishes a successful install. Each committable action that passes IsValidForCommit is
        /// committed, custom actions are refreshed in the cache and working folders are removed.
        /// Unless this is a self-update, the install state is saved for good and the package is
        /// added to the inventory. Any exception is logged and Success is still returned.
        /// </summary>
        public TeExitCode Commit()
        {
            try
            {
                if (executeActions != null)
                {
                    foreach (var committableAction in executeActions.OfType<TiCommittableAction>())
                    {
                        if (IsValidForCommit(committableAction))
                        {
                            committableAction.Commit();
                        }
                    }
                }

                // Only the contents are removed so the folder stays in place; CopyCustomActions
                // then extracts the package's current custom actions into it.
                DeleteCustomActionFolder(true);
                CopyCustomActions();
                DeleteRollbackFolder();
                DeleteTemporaryFolder();
                Package.DeleteTempDir();

                if (CheckIfSelfupdate())
                {
                    logger.Info("Selfupdate started, do not save installstate or add current package to inventory");
                }
                else
                {
                    SaveInstallationState(false);
                    // The inventory action comes from the "Action" property, so it reflects
                    // whatever the script or its actions last set.
                    var inventoryAction = Properties.Get<TeInventoryAction>("Action");
                    var packageMetadata = inventoryService.GetUifPackageMetadata(Package);
                    AddPackageToInventory(packageMetadata, inventoryAction, inventoryService, SystemProperties.PreviousVersion);
                }
            }
            catch (Exception exception)
            {
                logger.ErrorException("Ignore errors during commit.", exception);
            }
            return TeExitCode.Success;
        }

        /// <summary>
        /// Mode.Rollback makes InitializeInstallation skip ProcessProperties, so property values
        /// already in the service are kept rather than reset from the script.
        /// </summary>
        public TeExitCode Rollback()
        {
            logger.Info("Starting rollback of {0}", InventoryItem);
            InitializeInstallation(Mode.Rollback);
            var exitCode = RunRollbackSequence();
            DeleteRollbackFolder();
            DeleteTemporaryFolder();
            logger.Info("Rollback finished");
            return exitCode;
        }

        /// <summary>
        /// Uninstalls in reverse action order. When the install state was deleted, the package is
        /// still marked as uninstalled in the inventory so it leaves the list, the user is told,
        /// and Error is returned without running any action.
        /// </summary>
        public TeExitCode Uninstall()
        {
            logger.Info("Starting uninstallation of {0}", InventoryItem);
            if (installStateMissing)
            {
                logger.Error("The installstate.tcix of this package was deleted. Notifying user about impossible installation and delete entry from list.");
                var uninstalledItem = new TcInventoryItem(InventoryItem, TeInventoryItemStatus.Uninstalled);
                MarkPackageAsUninstalled(uninstalledItem, TeInventoryAction.Uninstall, inventoryService);
                userDialogMediator.MessageBox(
                    Resources.TcUcManagerMain_ErrorTitle,
                    string.Format(Resources.TcUifPackageInstaller_UninstallFailedInstallState_Message, InventoryItem.Id),
                    Resources.TcUifPackageInstaller_UninstallFailedInstallState_DetailedMessage,
                    TeUserInteractionChoices.Ok,
                    TeMessageBoxIcons.Error);
                return TeExitCode.Error;
            }

            InitializeInstallation(Mode.Uninstall);
            var exitCode = RunUninstallSequence();
            FinalizeUninstallation(exitCode);
            // Uninstall passes false, so the whole custom action folder is removed, unlike Commit
            // which keeps the folder.
            DeleteCustomActionFolder(false);
            DeleteRollbackFolder();
            DeleteTemporaryFolder();
            logger.Info("Uninstallation finished");
            return exitCode;
        }

        /// <summary>
        /// Shows an exception to the user and maps the answer to a retry, ignore or abort result. A
        /// message-less exception aborts without a dialog. Any answer other than Retry or Ignore,
        /// including Ok when retry is not offered, gives Abort.
        /// </summary>
        public TeHandleErrorResult HandleError(Exception exception, bool allowRetry)
        {
            if (string.IsNullOrEmpty(exception.Message))
            {
                logger.Error(exception, "Exception without message. Will not bother the user with an empty message box.");
                return TeHandleErrorResult.Abort;
            }

            var choices = allowRetry ? TeUserInteractionChoices.AbortRetryIgnore : TeUserInteractionChoices.Ok;
            // The dialog title is the package display name from the configuration summary, so this
            // method needs a loaded Configuration.
            switch (userDialogMediator.MessageBox((string)Configuration.Summary.DisplayName, exception.Message, exception.StackTrace, choices, TeMessageBoxIcons.Error))
            {
                case TeUserInteractionResult.Retry:
                    return TeHandleErrorResult.Retry;
                case TeUserInteractionResult.Ignore:
                    return TeHandleErrorResult.Ignore;
                default:
                    return TeHandleErrorResult.Abort;
            }
        }

        /// <summary>
        /// Only TryAgain maps to Retry; Cancel, Continue and Ok all map to Ignore, so the warning
        /// never aborts the run.
        /// </summary>
        public TeHandleErrorResult HandleWarning(string message, bool allowRetry)
        {
            var choices = allowRetry ? TeUserInteractionChoices.CancelTryContinue : TeUserInteractionChoices.Ok;
            var userChoice = userDialogMediator.MessageBox((string)Configuration.Summary.DisplayName, message, string.Empty, choices, TeMessageBoxIcons.Warning);
            if (userChoice == TeUserInteractionResult.TryAgain)
            {
                return TeHandleErrorResult.Retry;
            }
            return TeHandleErrorResult.Ignore;
        }

        /// <summary>
        /// Decides whether an action runs during install, checking in a fixed order. Custom actions
        /// use their Type flags, and a None Type means always. Typed actions use Type when it is
        /// set and otherwise fall through to On. Exec actions must have a Type. Other uninstallable
        /// actions always run. Everything else runs when On is None or includes Install.
        /// </summary>
        internal bool IsValidForInstallation(TiAction action)
        {
            var element = action.Self;

            if (action is TcCustomAction)
            {
                var customType = TcXmlExtensions.AsEnum<TeCustomActionType>(element.Attribute("Type"));
                logger.Info("Current action Type=" + TcXmlExtensions.AsString(element.Attribute("Type")));
                if (customType == TeCustomActionType.None)
                {
                    return true;
                }
                return TcEnum.HasFlag(customType, TeCustomActionType.Install);
            }

            // A typed action whose Type is None skips this branch and is decided by the On
            // attribute below; for example, Copy with Type="Uninstall" returns false here without
            // reaching On.
            if (IsTypedAction(action))
            {
                var actionType = TcXmlExtensions.AsEnum<TeCustomActionType>(element.Attribute("Type"));
                logger.Info("Current action Type=" + TcXmlExtensions.AsString(element.Attribute("Type")));
                if (actionType != TeCustomActionType.None)
                {
                    return TcEnum.HasFlag(actionType, TeCustomActionType.Install);
                }
            }
            else if (action is TcExec)
            {
                // Exec goes through RequiredAttribute, and a Type that parses to None is treated
                // as a configuration error rather than defaulting to "run".
                var execType = TcXmlExtensions.AsEnum<TeCustomActionType>(TcXmlExtensions.RequiredAttribute(element, "Type"));
                logger.Info("Current action Type=" + TcXmlExtensions.AsString(element.Attribute("Type")));
                if (execType == TeCustomActionType.None)
                {
                    throw new TcConfigurationError("The required attribute 'Type' for the Exec action is missing.");
                }
                return TcEnum.HasFlag(execType, TeCustomActionType.Install);
            }
            else if (action is TiUninstallableAction)
            {
                return true;
            }

            // An action with no install-related Type runs on install unless On names other phases
            // only; for example On="Uninstall" is skipped and logged.
            var on = TcXmlExtensions.AsEnum<TeOn>(element.Attribute("On"));
            if (on == TeOn.None || TcEnum.HasFlag(on, TeOn.Install))
            {
                return true;
            }

            logger.Info("Skipping execution of " + GetActionElementInfo(element) + " because On=" + TcXmlExtensions.AsString(element.Attribute("On")) + " and Type=" + TcXmlExtensions.AsString(element.Attribute("Type")));
            return false;
        }

        /// <summary>
        /// Mirrors IsValidForInstallation with one difference: a None On value does not qualify. A
        /// plain action without On is therefore skipped on uninstall unless it is custom,
        /// uninstallable or flagged through Type or On.
        /// </summary>
        internal bool IsValidForUninstallation(TiAction action)
        {
            var element = action.Self;

            if (action is TcCustomAction)
            {
                var customType = TcXmlExtensions.AsEnum<TeCustomActionType>(element.Attribute("Type"));
                logger.Info("Current action Type=" + TcXmlExtensions.AsString(element.Attribute("Type")));
                if (customType == TeCustomActionType.None)
                {
                    return true;
                }
                return TcEnum.HasFlag(customType, TeCustomActionType.Uninstall);
            }

            if (IsTypedAction(action))
            {
                var actionType = TcXmlExtensions.AsEnum<TeCustomActionType>(element.Attribute("Type"));
                logger.Info("Current action Type=" + TcXmlExtensions.AsString(element.Attribute("Type")));
                // Unlike the install check, a typed action without the Uninstall flag is not
                // rejected here; it falls through to the On attribute.
                if (TcEnum.HasFlag(actionType, TeCustomActionType.Uninstall))
                {
                    return true;
                }
            }
            else if (action is TcExec)
            {
                var execType = TcXmlExtensions.AsEnum<TeCustomActionType>(TcXmlExtensions.RequiredAttribute(element, "Type"));
                logger.Info("Current action Type=" + TcXmlExtensions.AsString(element.Attribute("Type")));
                if (execType == TeCustomActionType.None)
                {
                    throw new TcConfigurationError("The required attribute 'Type' for the Exec action is missing.");
                }
                return TcEnum.HasFlag(execType, TeCustomActionType.Uninstall);
            }
            else if (action is TiUninstallableAction)
            {
                return true;
            }

            // Only an explicit Uninstall flag in On selects the action; None does not.
            if (TcEnum.HasFlag(TcXmlExtensions.AsEnum<TeOn>(element.Attribute("On")), TeOn.Uninstall))
            {
                return true;
            }

            logger.Info("Skipping execution of " + GetActionElementInfo(element) + " because On=" + TcXmlExtensions.AsString(element.Attribute("On")) + " and Type=" + TcXmlExtensions.AsString(element.Attribute("Type")));
            return false;
        }

        /// <summary>
        /// Decides whether an action is rolled back. Custom and Exec actions follow their Type
        /// flags as for install, and uninstallable actions always qualify. Any other action needs a
        /// Rollback attribute that is not false, which defaults to true when absent, and an On
        /// value that is None or includes Install.
        /// </summary>
        internal bool IsValidForRollback(TiAction action)
        {
            var element = action.Self;

            if (action is TcCustomAction)
            {
                var customType = TcXmlExtensions.AsEnum<TeCustomActionType>(element.Attribute("Type"));
                if (customType == TeCustomActionType.None)
                {
                    return true;
                }
                return TcEnum.HasFlag(customType, TeCustomActionType.Rollback);
            }

            if (action is TcExec)
            {
                var execType = TcXmlExtensions.AsEnum<TeCustomActionType>(TcXmlExtensions.RequiredAttribute(element, "Type"));
                if (execType == TeCustomActionType.None)
                {
                    throw new TcConfigurationError("The required attribute 'Type' for the Exec action is missing.");
                }
                return TcEnum.HasFlag(execType, TeCustomActionType.Rollback);
            }

            if (action is TiUninstallableAction)
            {
                return true;
            }

            // The default of true means an action without a Rollback attribute is rolled back;
            // only an explicit false value skips it.
            if (!TcXmlExtensions.AsBoolean(element.Attribute("Rollback"), true))
            {
                logger.Info("Skipping execution of {0} because Rollback=\"{1}\"", GetActionElementInfo(element), TcXmlExtensions.AsString(element.Attribute("Rollback")));
                return false;
            }

            var on = TcXmlExtensions.AsEnum<TeOn>(element.Attribute("On"));
            if (on == TeOn.None || TcEnum.HasFlag(on, TeOn.Install))
            {
                return true;
            }

            logger.Info("Skipping execution of {0} because On={1}", GetActionElementInfo(element), TcXmlExtensions.AsString(element.Attribute("On")));
            return false;
        }

        /// <summary>
        /// Custom and Exec actions are selected by their Commit flag. Any other action qualifies
        /// exactly when it implements the committable interface, which Commit has already filtered
        /// for.
        /// </summary>
        internal bool IsValidForCommit(TiAction action)
        {
            var element = action.Self;

            if (action is TcCustomAction)
            {
                var customType = TcXmlExtensions.AsEnum<TeCustomActionType>(element.Attribute("Type"));
                if (customType == TeCustomActionType.None)
                {
                    return true;
                }
                return TcEnum.HasFlag(customType, TeCustomActionType.Commit);
            }

            if (action is TcExec)
            {
                var execType = TcXmlExtensions.AsEnum<TeCustomActionType>(TcXmlExtensions.RequiredAttribute(element, "Type"));
                if (execType == TeCustomActionType.None)
                {
                    throw new TcConfigurationError("The required attribute 'Type' for the Exec action is missing.");
                }
                return TcEnum.HasFlag(execType, TeCustomActionType.Commit);
            }

            return action is TiCommittableAction;
        }

        /// <summary>
        /// Lists the action classes whose Type attribute is read by the install and uninstall
        /// checks; an action class not listed here is judged by On instead.
        /// </summary>
        private static bool IsTypedAction(TiAction action)
        {
            return action is TcExecuteSql
                || action is TcCreateShares
                || action is TcConfigureFirewall
                || action is TcCreateUsers
                || action is TcDelete
                || action is TcCopy
                || action is TcReplaceString
                || action is TcReplaceStringDirectory
                || action is TcStopProcess
                || action is TcPatchXml
                || action is TcPatchIni;
        }

        /// <summary>
        /// Reads IsPatch from the PatchInfo element in the inventory item's additional info; a
        /// missing info list, PatchInfo or IsPatch element gives false.
        /// </summary>
        private bool CheckIfPatch()
        {
            var additionalInfo = InventoryItem.AdditionalInfo;
            XElement isPatchElement;
            if (additionalInfo == null)
            {
                isPatchElement = null;
            }
            else
            {
                var patchInfo = additionalInfo.FirstOrDefault(e => e.Name == "PatchInfo");
                isPatchElement = patchInfo?.Elements("IsPatch").FirstOrDefault();
            }
            return TcXmlExtensions.AsBoolean(isPatchElement, false);
        }

        /// <summary>
        /// Returns the PatchBaseVersion text under PatchInfo, or null when additional info or
        /// PatchInfo is missing; CheckPatchBaseVersion passes it to the version matcher as the
        /// required range.
        /// </summary>
        private string GetPatchBaseVersion()
        {
            var additionalInfo = InventoryItem.AdditionalInfo;
            if (additionalInfo == null)
            {
                return null;
            }

            var patchInfo = additionalInfo.FirstOrDefault(e => e.Name == "PatchInfo");
            if (patchInfo == null)
            {
                return null;
            }

            return TcXmlExtensions.AsString(patchInfo.Elements("PatchBaseVersion").FirstOrDefault());
        }

        /// <summary>
        /// Reads the IsSelfUpdate element from the inventory item's additional info and defaults to
        /// false. Note that the folder cleanup methods read the self-update flag from the
        /// configuration summary instead.
        /// </summary>
        private bool CheckIfSelfupdate()
        {
            var additionalInfo = InventoryItem.AdditionalInfo;
            string isSelfUpdate;
            if (additionalInfo == null)
            {
                isSelfUpdate = null;
            }
            else
            {
                isSelfUpdate = additionalInfo.FirstOrDefault(e => e.Name == "IsSelfUpdate")?.Value;
            }
            return TcXmlExtensions.AsBoolean(isSelfUpdate, false);
        }

        private Stream GetMetadataStream()
        {
            return GetMetadataStream(Package);
        }

        private static Stream GetMetadataStream(TiPackage package)
        {
            return package.GetStream(GetMetadataFilename(package));
        }

        /// <summary>
        /// Zip packages always keep their metadata in "component.tcix". Any other package reads the
        /// file named like its original file; for example "C:\pkg\setup.tcix" gives "setup.tcix".
        /// </summary>
        private static string GetMetadataFilename(TiPackage package)
        {
            if (!(package is TcZipPackage))
            {
                return Path.GetFileName(package.OriginalFileName);
            }
            return "component.tcix";
        }

        /// <summary>
        /// Runs Prepare, then costs and executes every Execute action while abort support is on. A
        /// failure during execution rolls back from the failing index down to 0 and saves error
        /// state. RebootRequired is remembered but the run continues, while Reboot stops the run
        /// without rollback. The final action result is mapped to an exit code.
        /// </summary>
        private TeExitCode RunInstallSequence()
        {
            var preparableElements = GetPreparableActionElements();
            // The Execute elements are read before preparation, so Execute children added by
            // prepare actions are not part of this run; CreateExecuteActions can still add its
            // own.
            var executableElements = GetExecutableActionElements();
            // A maximum of 1 with current 0 shows an indeterminate start until the real cost total
            // is known.
            ProgressMax = 1;
            ProgressCurrent = 0;
            ProgressMessage = "Preparing installation...";
            logger.Info("Preparing actions...");
            // Built outside the try and outside HandleExceptions, so an action the factory cannot
            // create escapes Install as an exception instead of becoming an exit code.
            var preparableActions = CreateActions<TiPreparableAction>(preparableElements, e => actionFactory.CreatePreparableAction(e.Name.LocalName, this, e));
            installationAbortSupport.Enable();
            try
            {
                foreach (var preparableAction in preparableActions)
                {
                    if (installationAbortSupport.CheckAbortRequested())
                    {
                        // An abort before or between preparations returns at once; no error state
                        // is saved and nothing is rolled back, because no Execute action has run
                        // yet.
                        return TeExitCode.Aborted;
                    }

                    var action = preparableAction;
                    var prepareResult = HandleExceptions(() => PrepareInstallation(action));
                    if (prepareResult != TeActionResult.Success)
                    {
                        installationAbortSupport.Disable();
                        if (prepareResult == TeActionResult.Aborted)
                        {
                            return TeExitCode.Aborted;
                        }
                        // A failed preparation writes the error state file for diagnosis, and no
                        // rollback follows because execution never started.
                        SaveErrorState();
                        return TeExitCode.Error;
                    }
                }

                // Saved again after preparation so the temporary install state holds the
                // properties that prepare actions set.
                SaveInstallationState(true);
                logger.Info("Costing actions...");
                executeActions = CreateExecuteActions(executableElements);
                var executeCost = 0;
                foreach (var executableAction in executeActions)
                {
                    if (installationAbortSupport.CheckAbortRequested())
                    {
                        return TeExitCode.Aborted;
                    }

                    var action = executableAction;
                    // Sums the cost of each action that passes its condition; for example costs
                    // 10, 0 and 30 give a progress maximum of 40.
                    var costResult = HandleExceptions(() => executeCost += CostInstallation(action));
                    if (costResult != TeActionResult.Success)
                    {
                        installationAbortSupport.Disable();
                        if (costResult == TeActionResult.Aborted)
                        {
                            return TeExitCode.Aborted;
                        }
                        SaveErrorState();
                        return TeExitCode.Error;
                    }
                }

                ProgressCurrent = 0;
                ProgressMax = executeCost;
                ProgressMessage = "Installing...";

                // Minus one means no rollback. An abort before action i, or a failure of action i,
                // sets it to i.
                var failedIndex = -1;
                var result = TeActionResult.Success;
                var rebootRequired = false;
                for (var index = 0; index < executeActions.Length; index++)
                {
                    if (installationAbortSupport.CheckAbortRequested())
                    {
                        failedIndex = index;
                        result = TeActionResult.Aborted;
                        break;
                    }

                    var action = executeActions[index];
                    result = HandleExceptions(() => ExecuteInstallation(action));
                    if (result == TeActionResult.Success)
                    {
                        // Actions can report a non-success outcome, such as a reboot request,
                        // through Result instead of throwing, so this value replaces a plain
                        // Success.
                        var tcAction = action as TcAction;
                        if (tcAction != null)
                        {
                            result = tcAction.Result;
                        }
                    }

                    if (result == TeActionResult.Success)
                    {
                        continue;
                    }

                    // RebootRequired counts as success so later actions still run; the flag turns
                    // the final exit code into RebootRequired.
                    if (result == TeActionResult.RebootRequired)
                    {
                        result = TeActionResult.Success;
                        rebootRequired = true;
                        continue;
                    }

                    // A Reboot result stops the loop but leaves failedIndex at -1, so the actions
                    // already done are kept, not rolled back.
                    if (result == TeActionResult.Reboot)
                    {
                        break;
                    }

                    failedIndex = index;
                    break;
                }

                // Always persists the configuration under the package and version key, whatever
                // the outcome, so the resuming constructor can reload it after a restart.
                SaveRebootState();
                // Disabled before any rollback starts, so a user abort request cannot interrupt
                // the rollback below.
                installationAbortSupport.Disable();

                if (failedIndex >= 0)
                {
                    SaveErrorState();
                    logger.Info("Initiating rollback");
                    // Walks back from failedIndex to 0. For actions [A, B, C] with B failing this
                    // rolls back B, then A. The action at failedIndex is included, and for an
                    // abort it has not run yet.
                    for (var index = failedIndex; index >= 0; index--)
                    {
                        var action = executeActions[index];
                        HandleExceptions(() => ExecuteRollback(action));
                    }
                    DeleteRollbackFolder();
                    DeleteTemporaryFolder();
                }

                switch (result)
                {
                    case TeActionResult.Success:
                        return rebootRequired ? TeExitCode.RebootRequired : TeExitCode.Success;
                    case TeActionResult.Aborted:
                        return TeExitCode.Aborted;
                    case TeActionResult.Reboot:
                        return TeExitCode.Reboot;
                    default:
                        // Failure and any other result not listed become Error.
                        return TeExitCode.Error;
                }
            }
            finally
            {
                // Also runs on the early returns above, so abort support never stays enabled after
                // this method.
                installationAbortSupport.Disable();
            }
        }

        /// <summary>
        /// Rolls back every Execute action in reverse order, with progress counting down from the
        /// total cost. If any costing throws, Error is returned before any action is rolled back.
        /// Once rollback has started, each action's error is handled on its own and Success is
        /// returned.
        /// </summary>
        private TeExitCode RunRollbackSequence()
        {
            var executableElements = GetExecutableActionElements();
            ProgressMax = 100;
            ProgressCurrent = 100;
            ProgressMessage = "Rolling back...";
            logger.Info("Costing actions for rollback...");
            var actions = CreateExecuteActions(executableElements);
            var totalCost = 0;
            foreach (var executableAction in actions)
            {
                var action = executableAction;
                if (HandleExceptions(() => totalCost += CostRollback(action)) != TeActionResult.Success)
                {
                    return TeExitCode.Error;
                }
            }

            // Current starts at the total and ExecuteRollback subtracts each action's cost; with
            // costs 10 and 30 the bar goes 40, 10, 0 in reverse order.
            ProgressMax = totalCost;
            ProgressCurrent = totalCost;
            logger.Info("Initiating rollback");
            for (var index = actions.Length - 1; index >= 0; index--)
            {
                var action = actions[index];
                HandleExceptions(() => ExecuteRollback(action));
            }
            return TeExitCode.Success;
        }

        /// <summary>
        /// Uninstalls every Execute action in reverse order with progress counting up. A failing
        /// costing adds nothing for that action, and the sequence goes on. Errors from single
        /// actions are shown through HandleError, and the method always returns Success.
        /// </summary>
        private TeExitCode RunUninstallSequence()
        {
            var executableElements = GetExecutableActionElements();
            ProgressMax = 100;
            ProgressCurrent = 100;
            ProgressMessage = "Uninstalling...";
            logger.Info("Costing actions for uninstallation...");
            var actions = CreateExecuteActions(executableElements);
            var totalCost = 0;
            foreach (var executableAction in actions)
            {
                var action = executableAction;
                HandleExceptions(() => totalCost += CostUninstallation(action));
            }

            ProgressCurrent = 0;
            ProgressMax = totalCost;
            logger.Info("Initiating uninstallation");
            for (var index = actions.Length - 1; index >= 0; index--)
            {
                var action = actions[index];
                HandleExceptions(() => ExecuteUninstallation(action));
            }
            return TeExitCode.Success;
        }

        /// <summary>
        /// A self-update leaves the inventory unchanged; any other uninstall marks the item as
        /// uninstalled whatever the exit code.
        /// </summary>
        private void FinalizeUninstallation(TeExitCode exitCode)
        {
            logger.Info("Uninstallation finished with status {0}", exitCode);
            if (CheckIfSelfupdate())
            {
                logger.Info("Selfupdate started");
                return;
            }

            var uninstalledItem = new TcInventoryItem(InventoryItem, TeInventoryItemStatus.Uninstalled);
            MarkPackageAsUninstalled(uninstalledItem, TeInventoryAction.Uninstall, inventoryService);
        }

        /// <summary>
        /// Takes the child elements of every Prepare element, in document order.
        /// </summary>
        private XElement[] GetPreparableActionElements()
        {
            return Configuration.Element.Elements("Prepare").Elements().ToArray();
        }

        private XElement[] GetExecutableActionElements()
        {
            return Configuration.Element.Elements("Execute").Elements().ToArray();
        }

        /// <summary>
        /// Creates one action per element in order. If the factory throws, the element name is
        /// logged and the exception is rethrown, so no partial list is ever returned.
        /// </summary>
        private List<T> CreateActions<T>(IEnumerable<XElement> elements, Func<XElement, T> factoryFunc)
        {
            var actions = new List<T>();
            foreach (var element in elements)
            {
                try
                {
                    actions.Add(factoryFunc(element));
                }
                catch (Exception)
                {
                    logger.Error("Could not create action {0}", element.Name.LocalName);
                    throw;
                }
            }
            return actions;
        }

        /// <summary>
        /// On an upgrade or downgrade, each of the four install actions that is missing from the
        /// Execute list has its matching definition section emptied. The action is then inserted at
        /// the front of the list and of the Execute element. The new action therefore acts on an
        /// emptied definition during this run, and the change stays in the saved state.
        /// </summary>
        private TiExecutableAction[] CreateExecuteActions(IEnumerable<XElement> elements)
        {
            var elementList = elements.ToList();
            if (SystemProperties.IsUpgrade || SystemProperties.IsDowngrade)
            {
                var definitionsByAction = new Dictionary<string, string>
                {
                    ["InstallRegistry"] = "Registry",
                    ["InstallFiles"] = "Directories",
                    ["InstallServices"] = "Services",
                    ["InstallEnvironmentVariables"] = "EnvironmentVariables"
                };

                foreach (var action in definitionsByAction)
                {
                    // The action is already listed when any element has its name, and then nothing
                    // is changed for that pair.
                    if (!elementList.All(e => e.Name.LocalName != action.Key))
                    {
                        continue;
                    }

                    logger.Warn("\"" + action.Value + "\" definition will be cleaned due to missing \"" + action.Key + "\" action");

                    if (action.Value.Equals("Directories"))
                    {
                        // Directory elements are cleared one at a time, but any element with a
                        // descendant whose Id is "TEMP_FILES" keeps its children, so that entry
                        // and its ancestors survive.
                        foreach (var directory in Configuration.Element.Elements(action.Value).DescendantsAndSelf())
                        {
                            if (!directory.Descendants().Any(x => string.Equals(x.Attribute("Id")?.Value.ToString(), "TEMP_FILES", StringComparison.Ordinal)))
                            {
                                directory.Descendants().Remove();
                            }
                        }
                    }
                    else
                    {
                        // The other definition types are emptied as a whole; RemoveAll drops both
                        // child nodes and attributes of each section.
                        foreach (var definition in Configuration.Element.Elements(action.Value))
                        {
                            definition.RemoveAll();
                        }
                    }

                    var actionElement = new XElement(action.Key);
                    var executeElement = Configuration.Element.Element("Execute");
                    if (executeElement == null)
                    {
                        // Created when the configuration has no Execute element at all, so the
                        // inserted action is still saved with the configuration.
                        executeElement = new XElement("Execute");
                        Configuration.Element.Add(executeElement);
                    }
                    executeElement.AddFirst(actionElement);
                    // The list receives the element now heading the Execute element, so the
                    // created action's Self refers to the node inside the configuration tree.
                    actionElement = executeElement.Elements().First();
                    elementList.Insert(0, actionElement);
                }
            }

            return CreateActions<TiExecutableAction>(elementList, e => actionFactory.CreateExecutableAction(e.Name.LocalName, this, e)).ToArray();
        }

        /// <summary>
        /// Runs a step and turns its exception into an action result. A rollback exception becomes
        /// Failure silently, and a user abort becomes Aborted. Any other exception is logged and
        /// shown through HandleError without a retry choice, and the user's answer is ignored: the
        /// result is Failure.
        /// </summary>
        private TeActionResult HandleExceptions(Action action)
        {
            try
            {
                action();
                return TeActionResult.Success;
            }
            catch (TcRollbackException)
            {
                logger.Error("Rollback requested by TcRollbackException.");
                return TeActionResult.Failure;
            }
            catch (TcInstallationAbortedException abortedException)
            {
                logger.Error(abortedException, "Installation aborted by user.");
                return TeActionResult.Aborted;
            }
            catch (ReflectionTypeLoadException typeLoadException)
            {
                logger.Error(typeLoadException, "Could not load a type");
                // Loader exceptions carry the real reasons a type failed to load, so each one is
                // logged on its own line before the dialog.
                foreach (var loaderException in typeLoadException.LoaderExceptions)
                {
                    logger.Error(loaderException, "  LoaderException");
                }
                HandleError(typeLoadException, false);
                return TeActionResult.Failure;
            }
            catch (Exception exception)
            {
                logger.Error(exception, "An exception occurred");
                HandleError(exception, false);
                return TeActionResult.Failure;
            }
        }

        /// <summary>
        /// Prepares the folders and properties each phase needs. The installer folder must come
        /// first because the rollback and custom action folders are paths inside it. Rollback keeps
        /// the current properties instead of loading them from the script again.
        /// </summary>
        private void InitializeInstallation(Mode mode)
        {
            // Turns the compatibility switch on only for the package and version pairs listed in
            // the nested class; both values can be null here, which yields false.
            backwardCompatibility.IsTrailingBackslashCompatibilityEnabled = TcTrailingBackslashCompatibility.UseCompatibility(InventoryItem?.Id, InventoryItem?.SemanticVersion);
            CreateInstallerFolder();
            CreateRollbackFolder();
            CreateTemporaryFolder();
            CreateCustomActionFolder();
            if (mode != Mode.Rollback)
            {
                ProcessProperties(Configuration);
            }
            // PackageRoot is the folder that holds the package file, so relative paths in the
            // script resolve next to the package.
            SystemProperties.PackageRoot = Path.GetDirectoryName(Package.OriginalFileName);
        }

        /// <summary>
        /// Sets the upgrade or downgrade flags and the previous version data. All four values are
        /// reset first so a second run does not keep old results. A missing installed item or a
        /// self-update counts as a new install, and a non-UIF item with the same Id throws.
        /// </summary>
        private void DetectPreviousVersions()
        {
            SystemProperties.IsUpgrade = false;
            SystemProperties.IsDowngrade = false;
            SystemProperties.PreviousVersion = null;
            SystemProperties.PreviousMetadata = null;

            var installedItem = inventoryService.GetInstalledVersion(Configuration.Summary.Id);
            if (installedItem == null || CheckIfSelfupdate())
            {
                return;
            }

            logger.Info("Other installed versions of this package were found: {0}", installedItem);
            if (installedItem.ItemType != TeInventoryItemType.UifPackage)
            {
                logger.Error("A non-UIF package with the same ID is already installed. This is not supported. Aborting installation.");
                throw new InvalidOperationException("A non-UIF package with the same ID is already installed.");
            }

            logger.Info("Upgrade/Downgrade from version {0} detected.", installedItem.SemanticVersion);
            // PreviousVersion stays set even when the previous install state is missing below;
            // Commit then passes it to the inventory while both flags are false.
            SystemProperties.PreviousVersion = installedItem.SemanticVersion;

            var previousInstallState = installStateReader.GetInstallStateXml(installedItem.Id);
            if (previousInstallState == null)
            {
                logger.Warn("Installstate file of previous version was not found. Canceling upgrade/downgrade and proceeding with new installation.");
                return;
            }

            SystemProperties.PreviousMetadata = previousInstallState.Root;
            // Equal versions count as an upgrade; for example installed 1.2.0 against new 1.2.0 or
            // 1.3.0 sets IsUpgrade.
            if (installedItem.SemanticVersion.IsLessThanOrEqualTo(Configuration.Summary.SemanticVersion))
            {
                SystemProperties.IsUpgrade = true;
                return;
            }

            // For example installed 2.0.0 against new 1.0.0 is a downgrade: allowed when the
            // inventory item permits it, otherwise the installation throws with both versions.
            if (InventoryItem.DowngradeAllowed)
            {
                logger.Info("a higher version of this package is already installed. But Downgrade is allowed, so this is ok.");
                SystemProperties.IsDowngrade = true;
                return;
            }

            logger.Error("A higher version of this package is already installed.");
            throw new TcNewerVersionAlreadyInstalledException(Configuration.Summary.SemanticVersion, installedItem.SemanticVersion);
        }

        /// <summary>
        /// Only patch packages are checked. The installed version of the same Id must satisfy the
        /// PatchBaseVersion range, or a TcInstallationAbortedException is thrown; Install does not
        /// catch it.
        /// </summary>
        private void CheckPatchBaseVersion()
        {
            if (!CheckIfPatch())
            {
                return;
            }

            var patchBaseVersion = GetPatchBaseVersion();
            logger.Info("This is a patch package for {0}. Checking if a supported base version is present.", patchBaseVersion);

            var installedItem = inventoryService.GetInstalledVersion(Configuration.Summary.Id);
            if (installedItem?.SemanticVersion == null)
            {
                logger.Error("No previous version of this package was found");
                throw new TcInstallationAbortedException("This patch package cannot be installed because no previous version is installed.");
            }

            logger.Info("Found version {0} of this package already installed", installedItem.SemanticVersion);
            if (!versionMatcher.Satisfies(installedItem.SemanticVersion, patchBaseVersion))
            {
                logger.Error("Installed version does not satisfy required version range");
                throw new TcInstallationAbortedException("This patch package cannot be installed because the required base version (" + patchBaseVersion + ") is not installed.");
            }
        }

        /// <summary>
        /// Prepares the action only when its condition holds; a skipped action is logged with its
        /// condition text, or "(NULL)" when no Condition attribute exists.
        /// </summary>
        private void PrepareInstallation(TiPreparableAction action)
        {
            var element = action.Self;
            if (action.CheckCondition())
            {
                logger.Info("Preparing action {0}", GetActionElementInfo(element));
                action.Prepare();
                return;
            }

            var condition = element.Attribute("Condition")?.Value ?? "(NULL)";
            logger.Info("Skipping preparation of {0} due to condition {1}", GetActionElementInfo(element), condition);
        }

        /// <summary>
        /// Asks the action to compute its cost and returns it; an action whose condition fails
        /// costs 0, so it adds nothing to the progress maximum.
        /// </summary>
        private int CostInstallation(TiExecutableAction action)
        {
            var cost = 0;
            var element = action.Self;
            if (action.CheckCondition())
            {
                logger.Info("Costing action {0}", GetActionElementInfo(element));
                action.PerformCosting();
                cost = action.Cost;
            }
            else
            {
                var condition = element.Attribute("Condition")?.Value ?? "(NULL)";
                logger.Info("Skipping costing of {0} due to condition {1}", GetActionElementInfo(element), condition);
            }
            return cost;
        }

        /// <summary>
        /// Unlike CostInstallation, this does not call PerformCosting; it reads Cost as the action
        /// holds it. The same is true for CostUninstallation.
        /// </summary>
        private int CostRollback(TiExecutableAction action)
        {
            if (!action.CheckCondition())
            {
                return 0;
            }
            return action.Cost;
        }

        private int CostUninstallation(TiExecutableAction action)
        {
            if (!action.CheckCondition())
            {
                return 0;
            }
            return action.Cost;
        }

        /// <summary>
        /// Runs one action when its condition and IsValidForInstallation both pass, forwarding its
        /// progress reports. The reports add fractional steps that are capped at ProgressMax. The
        /// finally block then sets progress to the start value plus the action's cost, even if the
        /// action throws.
        /// </summary>
        private void ExecuteInstallation(TiExecutableAction action)
        {
            var element = action.Self;
            if (action.CheckCondition())
            {
                if (!IsValidForInstallation(action))
                {
                    return;
                }

                logger.Info("Executing action: {0}", GetActionElementInfo(element));
                var progressBefore = ProgressCurrent;
                // Kept as a double so small reported steps add up; for a start of 40 and reports
                // of 3.5, 3.5 and 3, progress shows 43, 47 and 50.
                double fractionalProgress = ProgressCurrent;
                Action<double, string> reportProgress = (progress, message) =>
                {
                    if (progress > 0d)
                    {
                        fractionalProgress += progress;
                        if (fractionalProgress > ProgressMax)
                        {
                            fractionalProgress = ProgressMax;
                        }
                        ProgressCurrent = (int)fractionalProgress;
                    }
                    if (message != null)
                    {
                        ProgressMessage = message;
                    }
                };

                try
                {
                    action.Execute(reportProgress);
                }
                finally
                {
                    // Resets progress to exactly the start plus cost, so an action that reports
                    // more or less than its cost does not shift later actions' positions.
                    ProgressCurrent = progressBefore + action.Cost;
                }
            }
            else
            {
                var condition = element.Attribute("Condition")?.Value ?? "(NULL)";
                logger.Info("Skipping execution of {0} due to condition {1}", GetActionElementInfo(element), condition);
            }
        }

        /// <summary>
        /// Rolls back one action when its condition and IsValidForRollback pass. Progress runs
        /// downward, floored at 0, and after the call it is set to the start value minus the cost;
        /// for a start of 50 and cost 10 it ends at 40.
        /// </summary>
        private void ExecuteRollback(TiExecutableAction action)
        {
            var element = action.Self;
            if (action.CheckCondition())
            {
                if (!IsValidForRollback(action))
                {
                    return;
                }

                logger.Info("Rolling back action: {0}", GetActionElementInfo(element));
                var progressBefore = ProgressCurrent;
                double fractionalProgress = ProgressCurrent;
                Action<double, string> reportProgress = (progress, message) =>
                {
                    if (progress > 0d)
                    {
                        fractionalProgress -= progress;
                        if (fractionalProgress < 0d)
                        {
                            fractionalProgress = 0d;
                        }
                        ProgressCurrent = (int)fractionalProgress;
                    }
                    if (message != null)
                    {
                        ProgressMessage = message;
                    }
                };

                action.Rollback(reportProgress);
                ProgressCurrent = progressBefore - action.Cost;
                return;
            }

            var condition = element.Attribute("Condition")?.Value ?? "(NULL)";
            logger.Info("Skipping rollback of {0} due to condition {1}", GetActionElementInfo(element), condition);
        }

        /// <summary>
        /// Uninstalls one action when its condition and IsValidForUninstallation pass.
        /// Uninstallable actions get Uninstall; any other action that qualified through Type or On
        /// is simply executed again. Progress counts up the same way as during installation.
        /// </summary>
        private void ExecuteUninstallation(TiExecutableAction action)
        {
            var element = action.Self;
            if (action.CheckCondition())
            {
                if (!IsValidForUninstallation(action))
                {
                    return;
                }

                var uninstallableAction = action as TiUninstallableAction;
                var progressBefore = ProgressCurrent;
                double fractionalProgress = ProgressCurrent;
                Action<double, string> reportProgress = (progress, message) =>
                {
                    if (progress > 0d)
                    {
                        fractionalProgress += progress;
                        if (fractionalProgress > ProgressMax)
                        {
                            fractionalProgress = ProgressMax;
                        }
                        ProgressCurrent = (int)fractionalProgress;
                    }
                    if (message != null)
                    {
                        ProgressMessage = message;
                    }
                };

                if (uninstallableAction != null)
                {
                    logger.Info("Uninstalling action: {0}", GetActionElementInfo(element));
                    uninstallableAction.Uninstall(reportProgress);
                }
                else
                {
                    logger.Info("Executing action: {0}", GetActionElementInfo(element));
                    action.Execute(reportProgress);
                }
                ProgressCurrent = progressBefore + action.Cost;
                return;
            }

            var condition = element.Attribute("Condition")?.Value ?? "(NULL)";
            logger.Info("Skipping uninstallation of {0} due to condition {1}", GetActionElementInfo(element), condition);
        }

        [Localizable(false)]
        private string GetActionElementInfo(XElement element)
        {
            IXmlLineInfo lineInfo = element;
            if (!lineInfo.HasLineInfo())
            {
                return element.Name.LocalName;
            }
            return string.Format("{0} (Line {1})", element.Name.LocalName, lineInfo.LineNumber);
        }

        /// <summary>
        /// Copies each Properties/Property element into the property service. The Value attribute
        /// wins; without it the element text is used, so &amp;lt;Property
        /// Name="X"&amp;gt;abc&amp;lt;/Property&amp;gt; sets X to "abc".
        /// </summary>
        private void ProcessProperties(TiComponentConfiguration conf)
        {
            logger.Info("Setting properties from installation script");
            var properties = conf.Element.Elements("Properties").Elements("Property")
                .Select(e => new { Name = (string)e.Attribute("Name"), Value = (string)e.Attribute("Value") ?? (string)e });
            foreach (var property in properties)
            {
                string value = property.Value;
                Properties.Set(property.Name, value);
            }
        }

        /// <summary>
        /// Writes the whole configuration, with current properties, to the log folder; for Id "A"
        /// the file is "A_errorstate.xml".
        /// </summary>
        private void SaveErrorState()
        {
            PersistProperties();
            var errorStatePath = Path.Combine(SystemProperties.LogPath, Configuration.Summary.Id + "_errorstate.xml");
            Configuration.Element.Save(errorStatePath);
        }

        /// <summary>
        /// Stores the configuration as one string under the same key the resuming constructor
        /// reads, so a later run can rebuild actions and properties after a reboot.
        /// </summary>
        private void SaveRebootState()
        {
            PersistProperties();
            using (var writer = new StringWriter())
            {
                Configuration.Element.Save(writer);
                var stateKey = string.Format("UifPackage.{0}_{1}", InventoryItem.Id, InventoryItem.SemanticVersion);
                persistenceManager.PutData<string>(stateKey, writer.ToString());
            }
        }

        /// <summary>
        /// Writes the configuration as install state for the package Id. When saving for good, each
        /// package this one replaces by dependency has its own stored install state read and
        /// written back as well.
        /// </summary>
        private void SaveInstallationState(bool onlyTemporary = false)
        {
            PersistProperties();
            var installState = new XDocument(Configuration.Element);
            installStateWriter.SetInstallStateXml(Configuration.Summary.Id, installState, onlyTemporary);
            if (onlyTemporary)
            {
                return;
            }

            foreach (var dependency in InventoryItem.Dependencies.Where(dep => dep.Kind.Equals(TeDependencyKind.Replaces)))
            {
                var replacedInstallState = installStateReader.GetInstallStateXml(dependency.Package);
                if (replacedInstallState != null)
                {
                    logger.Info("Saving InstallState of package '" + dependency.Package + "' because of installation with Replaces Dependency (" + InventoryItem.Id + ")");
                    installStateWriter.SetInstallStateXml(dependency.Package, replacedInstallState);
                }
            }
        }

        /// <summary>
        /// Keeps a single Properties element holding the current property values. An existing one
        /// is replaced. Otherwise the new element goes before Prepare, or becomes the first child
        /// when there is no Prepare either.
        /// </summary>
        private void PersistProperties()
        {
            var propertiesElement = Configuration.Element.Element("Properties");
            if (propertiesElement != null)
            {
                propertiesElement.ReplaceWith(Properties.ToXElement());
                return;
            }

            var prepareElement = Configuration.Element.Element("Prepare");
            if (prepareElement != null)
            {
                prepareElement.AddBeforeSelf(Properties.ToXElement());
                return;
            }

            Configuration.Element.AddFirst(Properties.ToXElement());
        }

        /// <summary>
        /// The installer folder is the package's cache directory; Directory.CreateDirectory does
        /// nothing if it already exists.
        /// </summary>
        private void CreateInstallerFolder()
        {
            var installerFolder = inventoryService.GetCacheDirectory(Configuration.Summary.Id);
            Directory.CreateDirectory(installerFolder);
            SystemProperties.InstallerFolder = installerFolder;
        }

        private void CreateCustomActionFolder()
        {
            SystemProperties.CustomActionsFolder = Path.Combine(SystemProperties.InstallerFolder, "CustomActions");
            if (!Directory.Exists(SystemProperties.CustomActionsFolder))
            {
                Directory.CreateDirectory(SystemProperties.CustomActionsFolder);
            }
        }

        /// <summary>
        /// Removes the temporary folder and its contents. A self-update per the configuration
        /// summary keeps it, and a missing folder or a failed delete only logs.
        /// </summary>
        private void DeleteTemporaryFolder()
        {
            if (Configuration.Summary.IsSelfUpdate)
            {
                logger.Info("Detected self-update. Not deleting temporary folder.");
                return;
            }

            try
            {
                var temporaryFolder = new DirectoryInfo(SystemProperties.TemporaryFolder);
                if (!temporaryFolder.Exists)
                {
                    logger.Debug("Temporay folder does not exist.");
                    return;
                }
                DeleteDirectoryRecursive(temporaryFolder, false);
            }
            catch (Exception exception)
            {
                logger.WarnException("Error while cleaning up the temporary folder. Continuing anyway.", exception);
            }
        }

        /// <summary>
        /// Removes the rollback folder unless this is a self-update or a fix package; both keep
        /// their rollback data. Errors are logged and otherwise ignored.
        /// </summary>
        private void DeleteRollbackFolder()
        {
            if (Configuration.Summary.IsSelfUpdate)
            {
                logger.Info("Detected self-update. Not deleting rollback folder.");
                return;
            }

            if (InventoryItem.IsFixPackage)
            {
                logger.Info("This is a Fix Package. Not deleting rollback folder.");
                return;
            }

            try
            {
                var rollbackFolder = new DirectoryInfo(SystemProperties.RollbackFolder);
                if (!rollbackFolder.Exists)
                {
                    logger.Debug("Rollback folder does not exist.");
                    return;
                }
                DeleteDirectoryRecursive(rollbackFolder, false);
            }
            catch (Exception exception)
            {
                logger.WarnException("Error while cleaning up the rollback folder. Continuing anyway.", exception);
            }
        }

        /// <summary>
        /// With onlyContents true, files and subfolders go but the folder itself stays; errors
        /// while opening the folder are logged and ignored.
        /// </summary>
        private void DeleteCustomActionFolder(bool onlyContents)
        {
            try
            {
                var customActionsFolder = new DirectoryInfo(SystemProperties.CustomActionsFolder);
                if (!customActionsFolder.Exists)
                {
                    logger.Debug("Cache Directory for CustomActions does not exist.");
                    return;
                }
                logger.Debug("Deleting old Cache Directory for CustomActions.");
                DeleteDirectoryRecursive(customActionsFolder, onlyContents);
            }
            catch (Exception exception)
            {
                logger.WarnException("Error while cleaning up old CustomActions. Continuing anyway.", exception);
            }
        }

        /// <summary>
        /// Deletes files and subfolders one by one, logging each failure and carrying on. Read-only
        /// files have the flag cleared first. The final recursive Delete then removes the folder
        /// itself unless only the contents were asked for.
        /// </summary>
        private void DeleteDirectoryRecursive(DirectoryInfo dir, bool onlyContents)
        {
            foreach (var file in dir.GetFiles())
            {
                try
                {
                    file.IsReadOnly = false;
                    file.Delete();
                }
                catch (Exception exception)
                {
                    logger.WarnException("Error while deleting file " + file.FullName + ". Continuing anyway.", exception);
                }
            }

            foreach (var subDirectory in dir.GetDirectories())
            {
                try
                {
                    DeleteDirectoryRecursive(subDirectory, false);
                }
                catch (Exception exception)
                {
                    logger.WarnException("Error while deleting directory " + subDirectory.FullName + ". Continuing anyway.", exception);
                }
            }

            if (onlyContents)
            {
                return;
            }

            try
            {
                dir.Delete(true);
            }
            catch (Exception exception)
            {
                logger.WarnException("Error while deleting directory " + dir.FullName + ". Continuing anyway.", exception);
            }
        }

        /// <summary>
        /// Extracts the package's CustomActions folder into the cache. A failure only logs a
        /// warning, so a commit can finish with custom actions missing for a later uninstall.
        /// </summary>
        private void CopyCustomActions()
        {
            CreateCustomActionFolder();
            if (Package.DirectoryExists("CustomActions"))
            {
                try
                {
                    logger.Info("Extracting custom action dll's to {0}", SystemProperties.CustomActionsFolder);
                    Package.Extract("CustomActions", SystemProperties.CustomActionsFolder);
                }
                catch (Exception exception)
                {
                    logger.WarnException("Error while copying CustomAction to Cache Folder. Uninstallation of this package might fail.", exception);
                }
            }
        }

        private void CreateRollbackFolder()
        {
            var rollbackFolder = Path.Combine(SystemProperties.InstallerFolder, "Rollback");
            Directory.CreateDirectory(rollbackFolder);
            SystemProperties.RollbackFolder = rollbackFolder;
        }

        /// <summary>
        /// Creates a folder with a random name under the system temp path only when none is set
        /// yet, so repeated initializations reuse the same folder.
        /// </summary>
        private void CreateTemporaryFolder()
        {
            if (string.IsNullOrEmpty(SystemProperties.TemporaryFolder))
            {
                var temporaryFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                Directory.CreateDirectory(temporaryFolder);
                SystemProperties.TemporaryFolder = temporaryFolder;
            }
        }

        /// <summary>
        /// Wraps the property service once so file path properties can resolve against the
        /// configuration's Directories; it is skipped when already wrapped or when no Directories
        /// exist.
        /// </summary>
        private void WrapFilePathPropertyService(TiStringExpander stringExpander)
        {
            if (!(Properties is TcFilePathPropertyService))
            {
                if (Configuration?.Directories != null)
                {
                    Properties = new TcFilePathPropertyService(Configuration.Directories, Properties, stringExpander);
                }
            }
        }

        /// <summary>
        /// Logs every progress change at trace level, then raises Progress when handlers exist.
        /// </summary>
        private void OnProgress(int current, int max, string message)
        {
            logger.Trace("Progress: {0}/{1} {2}", ProgressCurrent, ProgressMax, ProgressMessage);
            Progress?.Invoke(current, max, message);
        }

        /// <summary>
        /// Publishes summary values as properties for the script. Id, DisplayName and Version are
        /// read through RequiredElement, while the other elements may be absent. IS_PATCH and
        /// IS_SELF_UPDATE are left null when their element is missing, so "absent" stays distinct
        /// from false.
        /// </summary>
        private void SetPropertiesFromSummary()
        {
            var summary = Configuration.Summary.Element;
            Properties.Set("ID", TcXmlExtensions.AsString(TcXmlExtensions.RequiredElement(summary, "Id")));
            Properties.Set("DISPLAY_NAME", TcXmlExtensions.AsLocalizedString(TcXmlExtensions.RequiredElement(summary, "DisplayName")));
            Properties.Set("VERSION", TcXmlExtensions.AsString(TcXmlExtensions.RequiredElement(summary, "Version")));
            Properties.Set("DESCRIPTION", TcXmlExtensions.AsLocalizedString(summary.Element("Description")));
            Properties.Set("COPYRIGHT", TcXmlExtensions.AsString(summary.Element("Copyright")));
            Properties.Set("COMPANY", TcXmlExtensions.AsString(summary.Element("Company")));
            Properties.Set("GROUP", TcXmlExtensions.AsString(summary.Element("Group")));

            var isPatchElement = summary.Element("IsPatch");
            bool? isPatch = isPatchElement == null ? (bool?)null : TcXmlExtensions.AsBoolean(isPatchElement, false);
            Properties.Set("IS_PATCH", isPatch);

            Properties.Set("PATCH_BASE_VERSION", TcXmlExtensions.AsString(summary.Element("PatchBaseVersion")));

            var isSelfUpdateElement = summary.Element("IsSelfUpdate");
            bool? isSelfUpdate = isSelfUpdateElement == null ? (bool?)null : TcXmlExtensions.AsBoolean(isSelfUpdateElement, false);
            Properties.Set("IS_SELF_UPDATE", isSelfUpdate);
        }

        /// <summary>
        /// Matches a package Id and version against a fixed list of pairs. A null Id never matches.
        /// The key joins Id, an underscore and the version's string form, and it must match an
        /// entry exactly in case and format.
        /// </summary>
        internal static class TcTrailingBackslashCompatibility
        {
            public static bool UseCompatibility(string id, TcSemanticVersion semVer)
            {
                if (id == null)
                {
                    return false;
                }
                return trailingBackslashSpecialPackages.Contains(string.Format("{0}_{1}", id, semVer));
            }

            private static readonly HashSet<string> trailingBackslashSpecialPackages = new HashSet<string>
            {
                "JavaRE_8.0.40.1",
                "JavaRE_8.0.40.2",
                "NTPD_4.2.8.100",
                "NTPD_4.2.8.104",
                "SiemensOperate_4.7.50.7",
                "SQLServerExpress_20.5.4.6",
                "SQLServerExpress_20.5.4.7",
                "SQLServerExpress2005_x64_1.0.0.2",
                "SQLServerExpress2014_x64_1.0.0.1",
                "Touch_Beckhoff_2.2.1.0",
                "TSI_StatusMonitor_1.2.0.1",
                "TSI4_Updates_1.0.0.1",
                "VisionLineRemoteInstaller_1.30.0.0",
                "PylonCameraSoftwareSuite_5.0.5.1",
                "GigECameraDriver_2.3.1.0",
                "LaserMMC_1.40.2.79",
                "LaserMMC_1.40.2.80",
                "Plugin_HMI_Base_L60_2.9.0.0",
                "Plugin_HMI_Base_L60_2.10.0.0",
                "Plugin_HMI_Base_L60_2.11.0.0",
                "PlugIn_MachineConditionMeter_2.1.0.0",
                "PlugIn_MachineConditionMeter_2.2.0.0",
                "PlugIn_MachineConditionMeter_2.3.0.0",
                "PVI_B23_4.3.3.77",
                "PVI_G02_4.2.4.103",
                "SiemensOperate_4.7.44.3",
                "SiemensOperate_4.7.44.2",
                "SiemensOperate_4.7.44.4",
                "SiemensOperate_4.7.44.5",
                "SiemensOperate_4.7.50.1",
                "SiemensOperate_4.7.50.2",
                "SiemensOperate_4.7.50.4",
                "SiemensOperate_4.7.50.5",
                "SiemensOperate_4.8.20.1",
                "SiemensOperate_4.7.60.1",
                "SQLManagementStudioExpress_10.0.0.3",
                "SQLServerExpress_20.14.1.6",
                "SQLServerExpress2005_x64_1.0.0.1",
                "SQLServerExpress2014_x64_1.0.0.1",
                "SRV_3.5.0.0",
                "SRV_3.6.0.0",
                "SRV_3.7.0.0"
            };
        }

        /// <summary>
        /// Install and Uninstall reload properties from the script during initialization, while
        /// Rollback keeps the current ones.
        /// </summary>
        private enum Mode
        {
            Install = 1,
            Uninstall = 2,
            Rollback = 3,
        }
    }
}
