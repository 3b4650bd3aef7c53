/*
 * Installs a package that ships an executable installer: Install reads the package's metadata.xml,
 * extracts the package to a temporary directory, runs the named executable with an expanded
 * command line and waits for it to exit. It then maps the exit code and the Reboot setting to a
 * TeExitCode. On a result that is not failed, it records the package in the inventory and, when
 * the Exe element carries a MachineDocumentation child, passes a documentation handler and the
 * Summary element to the base class. Progress values go through three private properties whose
 * setters log the progress and raise the Progress event. Commit removes the temporary directory
 * that Install extracts to. The constructor that takes an inventory item leaves Package null, so
 * Install and Commit depend on Package being assigned through its internal setter.
 */
namespace Valdano.Installation.Component
{
    using Annotations;

    using Log;

    using Valdano.Installation.Interfaces;
    using Valdano.Installation.Interfaces.Exceptions;
    using Valdano.Installation.Interfaces.Package;
    using Valdano.Installation.Interfaces.Services;
    using Valdano.Installation.Interfaces.Services.Inventory;
    using Valdano.Installation.Interfaces.XmlHelpers;
    using Valdano.Installation.MachineDocumentation;

    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Xml;
    using System.Xml.Linq;

    [DefinesNamedScope("InstallationController")]
    [Named("ExeInstaller")]
    public class TcExePackageInstaller : TcAbstractPackageInstaller , Interface.Services.TiPackageInstaller
    {
        #region Constants

        /// <summary>
        /// Represents an invalid value for the package installation progress.
        /// </summary>
        private const int invalidProgress = 0;

        #endregion

        #region Fields

        #region Private

        /// <summary>
        /// Contains the logger which is used in this class.
        /// </summary>
        private readonly TiLogger logger;

        /// <summary>
        /// Contains the current progress val
        /// </summary>
        private int progressCurrent;

        /// <summary>
        /// Upper bound of the reported progress; like progressCurrent, it is only written through
        /// its property so that every change is reported.
        /// </summary>
        private int progressMax;

        /// <summary>
        /// Text shown with the progress, either the package file name or the executable being run.
        /// </summary>
        private string progressMessage;

        /// <summary>
        /// Possible needed inventory service.
        /// </summary>
        private readonly TiInventoryService inventoryService;

        #endregion

        #endregion

        #region Properties

        #region Private

        private TiStringExpander StringExpander { get; set; }

        /// <summary>
        /// Each setter stores the value and then calls ReportProgress, so setting current, max and
        /// message one after another produces three reports, each showing a partly updated state.
        /// </summary>
        private int ProgressCurrent
        {
            get
            {
                return progressCurrent;
            }
            set
            {
                progressCurrent = value;
                ReportProgress();
            }
        }
        private int ProgressMax
        {
            get
            {
                return progressMax;
            }
            set
            {
                progressMax = value;
                ReportProgress();
            }
        }
        private string ProgressMessage
        {
            get
            {
                return progressMessage;
            }
            set
            {
                progressMessage = value;
                ReportProgress();
            }
        }
        #endregion

        #region Public
        /// <summary>
        /// The package this installer is responsible for
        /// </summary>
        public TiPackage Package { get; internal set; }

        public TiSystemProperties SystemProperties { get; private set; }

        public TiPropertyService Properties { get; private set; }

        public TeOperationMode OperationMode { get; internal set; }

        public Boolean IsRestarted { get; internal set; }

        public TcInventoryItem InventoryItem { get; private set; }
        #endregion

        #endregion

        #region Constructors

        /// <summary>Initializes a new instance of the <see cref="TcExePackageInstaller"/> class.</summary>
        /// <param name="logger">The logger.</param>
        /// <param name="item">The current Inventory-Item</param>
        /// <param name="inventoryService">The service to manage the inventory.</param>
        /// <param name="stringExpander">The string expander to use for variables</param>
        /// <param name="properties">The properties for the installation</param>
        public TcExePackageInstaller(
            TiLogger logger,
            TcInventoryItem item,
            TiInventoryService inventoryService,
            TiStringExpander stringExpander,
            TiPropertyService properties,
            TiSystemProperties systemProperties,
            TiPackageHistoryService packageHistoryService,
            TiFixPackageInstallationOrderService fixPackageInstallationOrderService)
            :base(packageHistoryService, fixPackageInstallationOrderService)
        {
            this.logger = logger;
            this.inventoryService = inventoryService;
            // Package stays null for this constructor, so the null-conditional below gives
            // Path.GetFileName a null, which returns null and is replaced by an empty message.
            this.Package = null;
            this.InventoryItem = item;
            this.StringExpander = stringExpander;
            this.Properties = properties;
            this.SystemProperties = systemProperties;
            // LogPath is assigned after Initialize runs.
            this.SystemProperties.Initialize();
            this.SystemProperties.LogPath = this.logger.GetLogPath();
            ProgressMessage = Path.GetFileName(this.Package?.OriginalFileName) ?? string.Empty;
            // The chained assignment sets ProgressMax first and ProgressCurrent second, so both
            // report 0; no handler can be subscribed yet, so these reports only reach the trace
            // log.
            this.ProgressCurrent = this.ProgressMax = invalidProgress;
        }

        /// <summary>Initializes a new instance of the <see cref="TcExePackageInstaller"/> class.</summary>
        /// <param name="logger">The logger.</param>
        /// <param name="package">The package.</param>
        /// <param name="inventoryService">The service to manage the inventory.</param>
        /// <param name="stringExpander">The string expander to use for variables</param>
        /// <param name="properties">The properties for the installation</param>
        public TcExePackageInstaller(
            TiLogger logger,
            TiPackage package,
            TiInventoryService inventoryService,
            TiStringExpander stringExpander,
            TiPropertyService properties,
            TiSystemProperties systemProperties,
            TiPackageHistoryService packageHistoryService,
            TiFixPackageInstallationOrderService fixPackageInstallationOrderService)
            : base(packageHistoryService, fixPackageInstallationOrderService)
        {
            this.logger = logger;
            this.inventoryService = inventoryService;
            this.Package = package;
            // Unlike the other constructor, the inventory item here is looked up from the package
            // itself.
            this.InventoryItem = this.inventoryService.GetDirectPackageMetadata(package);
            this.StringExpander = stringExpander;
            this.Properties = properties;
            this.SystemProperties = systemProperties;
            this.SystemProperties.Initialize();
            this.SystemProperties.LogPath = this.logger.GetLogPath();
            ProgressMessage = Path.GetFileName(this.Package.OriginalFileName) ?? string.Empty;
            this.ProgressCurrent = this.ProgressMax = invalidProgress;
        }

        #endregion

        #region Methods

        #region Interface Implementation
        #region TiPackageInstaller

        /// <summary>
        /// Handle the installation of the package.
        /// </summary>
        /// <returns>Information-, warning- or error-code the installer needs to inform InstallationController about.</returns>
        public TeExitCode Install()
        {
            this.logger.Info($"Starting installation of EXE-Package: {InventoryItem}");

            XElement root;
            // The stream and reader are disposed as soon as the document is loaded, so only the
            // parsed root outlives this block.
            using ( Stream stream = this.Package.GetStream(@"metadata.xml") )
                using ( XmlReader reader = XmlReader.Create(stream) )
                    root = XDocument.Load(reader).Root;

            if ( null == root ) {
                throw new TcConfigurationError( $"Metadata of package {InventoryItem} is invalid. Installation not possible!" );
            }

            XElement installationInfo = root.RequiredElement("Exe");

            // A missing InstallCommandLine attribute or a null expansion result becomes an empty
            // argument string, so the executable is started without arguments.
            string cmdLine = this.StringExpander.ExpandString(installationInfo?.Attribute("InstallCommandLine")?.AsString(), this.Properties) ?? string.Empty;

            // The handling mode decides which branch of the switch below turns the process exit
            // code into a result.
            TeExitCodeHandling exitCodeHandling = installationInfo.Attribute("ExitCodeHandling").AsEnum<TeExitCodeHandling>();
            // The expected exit code applies only in Default handling, and 0 is passed to AsInt32
            // for a missing attribute.
            int checkedExitCode = installationInfo.Attribute("ExitCode").AsInt32(0);
            // Without a Reboot attribute the value "No" matches none of the comparisons below, so
            // a successful run maps to ok.
            string reboot = installationInfo.Attribute("Reboot")?.AsString() ?? "No";

            var sourceFileName = installationInfo.RequiredAttribute("Source").AsString();
            // Progress is reset before running the executable, and the message is switched to the
            // source file name.
            this.ProgressCurrent = invalidProgress;
            this.ProgressMax = invalidProgress;
            this.ProgressMessage = sourceFileName;
            // ExtractToTempDir supplies the directory, and the executable path is the Source
            // attribute joined to it; Commit deletes this directory later.
            string target = Path.Combine(this.Package.ExtractToTempDir(), sourceFileName);

            this.logger.Debug("Running extracted EXE file {0} ", target);
            this.logger.Debug("Command Line: {0}", cmdLine);
            Process process = new Process();
            process.StartInfo.FileName = target;
            process.StartInfo.Arguments = cmdLine;
            // With shell execute off, FileName is started directly as a process.
            process.StartInfo.UseShellExecute = false;

            int returnValue;
            using ( process )
            {
                bool startResult = process.Start();
                this.logger.Info("Process started. StartResult {0}", startResult);
                // WaitForExit has no timeout, so Install blocks until the executable ends.
                process.WaitForExit();
                this.logger.Info("Process finished. ExitCode {0}", process.ExitCode);

                // The exit code is copied out before the using block disposes the process.
                returnValue = process.ExitCode;
            }

            TeExitCode result;
            // For example, with WindowsInstaller handling, exit code 3010 and Reboot "Auto" give
            // rebootPending, while exit code 0 with "Auto" gives ok, because Auto and AutoDelay
            // are honoured only for 1641 and 3010.
            switch (exitCodeHandling)
            {
                case TeExitCodeHandling.WindowsInstaller:
                    switch (returnValue)
                    {
                        // Codes 0 and 1638 count as success, and only Yes and Delay request a
                        // reboot for them.
                        case 0:
                        case 1638:
                            if( reboot.Equals("Yes", StringComparison.OrdinalIgnoreCase) )
                                result = TeExitCode.rebootPending;
                            else if ( reboot.Equals("Delay", StringComparison.OrdinalIgnoreCase) )
                                result = TeExitCode.rebootPendingDelayed;
                            else
                                result = TeExitCode.ok;
                            break;

                        // Codes 1641 and 3010 also count as success, and they additionally accept
                        // Auto and AutoDelay as reboot requests.
                        case 1641:
                        case 3010:
                            if ( reboot.Equals("Yes", StringComparison.OrdinalIgnoreCase) || reboot.Equals("Auto", StringComparison.OrdinalIgnoreCase))
                                result = TeExitCode.rebootPending;
                            else if ( reboot.Equals("Delay", StringComparison.OrdinalIgnoreCase) || reboot.Equals("AutoDelay", StringComparison.OrdinalIgnoreCase))
                                result = TeExitCode.rebootPendingDelayed;
                            else
                                result = TeExitCode.ok;
                            break;

                        // Any other code fails the installation in WindowsInstaller mode.
                        default:
                            result = TeExitCode.failed;
                            break;
                    }
                    break;

                // Ignore mode never fails on the exit code; only the Reboot setting shapes the
                // result.
                case TeExitCodeHandling.Ignore:
                    if ( reboot.Equals("Yes", StringComparison.OrdinalIgnoreCase) )
                        result = TeExitCode.rebootPending;
                    else if ( reboot.Equals("Delay", StringComparison.OrdinalIgnoreCase) )
                        result = TeExitCode.rebootPendingDelayed;
                    else
                        result = TeExitCode.ok;
                    break;

                // The default label shares the Default branch, so an unrecognised handling value
                // is also compared against the expected exit code.
                default:
                case TeExitCodeHandling.Default:
                    // For example, with ExitCode "0" in the metadata and a process that returns 1,
                    // the result is failed.
                    if ( returnValue == checkedExitCode)
                    {
                        if ( reboot.Equals("Yes", StringComparison.OrdinalIgnoreCase) )
                            result = TeExitCode.rebootPending;
                        else if ( reboot.Equals("Delay", StringComparison.OrdinalIgnoreCase) )
                            result = TeExitCode.rebootPendingDelayed;
                        else
                            result = TeExitCode.ok;
                    }
                    else
                    {
                        result = TeExitCode.failed;
                    }
                    break;
            }

            #region Update Actions
            // Inventory and machine documentation are updated only when the result does not carry
            // the failed flag, so reboot-pending results still update them.
            if (!result.HasFlag(TeExitCode.failed))
            {
                // The inventory action comes from the installation properties, and the previous
                // version comes from the system properties.
                var action = this.Properties.Get<TeInventoryAction>("Action");
                // Package metadata is read again here and used in place of the InventoryItem
                // captured by the constructor.
                var newInventoryItem = this.inventoryService.GetDirectPackageMetadata(this.Package);
                this.AddPackageToInventory(newInventoryItem, action, this.inventoryService, SystemProperties.PreviousVersion);


                // MachineDocumentation
                var mdInfo = installationInfo.Element("MachineDocumentation");

                if(mdInfo != null)
                {
                    var summary = root.RequiredElement("Summary");
                    logger.Debug("Tcix: " + Package.OriginalFileName);
                    string which = string.Empty;
                    string value = string.Empty;
                    string kind = string.Empty;
                    bool isMainPackage = false;
                    string packageName = string.Empty;
                    // Attribute names are matched exactly and case-sensitively; unknown attributes
                    // are ignored, and any attribute that is missing keeps its empty or false
                    // default.
                    foreach (XAttribute attribute in mdInfo.Attributes())
                    {
                        if (attribute.Name.ToString().Equals("Attribute"))
                        {
                            which = attribute.Value;
                        }
                        if (attribute.Name.ToString().Equals("Value"))
                        {
                            value = attribute.Value;
                        }
                        if (attribute.Name.ToString().Equals("Kind"))
                        {
                            kind = attribute.Value;
                        }
                        if(attribute.Name.ToString().Equals("IsMainPackage"))
                        {
                            // IsMainPackage is the only attribute converted, through AsBoolean;
                            // the others are kept as raw strings.
                            isMainPackage = attribute.Value.AsBoolean();
                        }
                        if(attribute.Name.ToString().Equals("PackageName"))
                        {
                            packageName = attribute.Value;
                        }
                    }

                    var mdHandler = new TcMachineDocumentationHandler(this.logger, Package.OriginalFileName, kind, which, value, isMainPackage, packageName);

                    // The handler and the package's Summary element are passed to the base class;
                    // Summary is required only when MachineDocumentation is present.
                    CreateMachineDocumentation(mdHandler, summary);
                }
            }
            #endregion

            return result;
        }

        /// <summary>
        /// Finalize the installation of the package.
        /// </summary>
        /// <returns>Information-, warning- or error-code the installer needs to inform InstallationController about.</returns>
        public TeExitCode Commit()
        {
            // Deletes the temporary directory filled by Install, then always reports ok.
            this.Package.DeleteTempDir();
            return TeExitCode.ok;
        }

        /// <summary>
        /// Rollback the installation of the package in case of errors.
        /// </summary>
        /// <returns>Information-, warning- or error-code the installer needs to inform InstallationController about.</returns>
        public TeExitCode Rollback()
        {
            // Returns ok without undoing anything; the extracted files stay until Commit runs.
            return TeExitCode.ok;
        } // of function Rollback

        /// <summary>
        /// Uninstall performs no action and returns ok.
        /// </summary>
        public TeExitCode Uninstall()
        {
            return TeExitCode.ok;
        }
        #endregion
        #endregion

        #region Private

        /// <summary>
        /// Every change to current, max or message comes here, writes a trace line and raises
        /// Progress with the current values.
        /// </summary>
        private void ReportProgress()
        {
            this.logger.Trace("Progress: {0}/{1} {2}", ProgressCurrent, ProgressMax, ProgressMessage);
            // The null-conditional skips raising the event when no handler is subscribed.
            this.Progress?.Invoke(ProgressCurrent, ProgressMax, ProgressMessage);
        }

        /// <summary>
        /// Handlers receive the current value, the maximum and the message, in that order.
        /// </summary>
        public event Action<int, int, string> Progress;

        #endregion

        #endregion
    } // of class TcExePackageInstaller
} // of namespase ...
