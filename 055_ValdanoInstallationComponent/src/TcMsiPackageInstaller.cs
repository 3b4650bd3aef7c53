using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using CompatibilityHelpers;
using Microsoft.Deployment.WindowsInstaller;
using Valdano.Annotations;
using Valdano.Installation.Component.Interface.Services;
using Valdano.Installation.Interfaces;
using Valdano.Installation.Interfaces.Package;
using Valdano.Installation.Interfaces.Services;
using Valdano.Installation.Interfaces.Services.Inventory;
using Valdano.Installation.Interfaces.XmlHelpers;
using Valdano.Installation.Log;
#if !NETCOREAPP
using Valdano.Installation.MachineDocumentation;
#endif


namespace Valdano.Installation.Component
{
    [DefinesNamedScope("InstallationController")]
    [Named("MsiInstaller")]
    public class TcMsiPackageInstaller : TcAbstractPackageInstaller, TiPackageInstaller
    {
        const int invalidProgress = 0;

        const string MSI_PROGRESS_MESSAGE_REGEX = @"^(1: (?<1>\d+) )?(2: (?<2>\d+) )?(3: (?<3>\d+) )?(4: (?<4>\d+) )?$";
        const string MSI_ACTION_START_MESSAGE_REGEX = @"^Action (?<time>\S*?): (?<action>\S+?)\. (?<message>.*)?$";
        const string MSI_COMMONDATA_MESSAGE_REGEX_1 = @"^Message type: (?<1>\d+), Argument: (?<2>.+)$";
        const string MSI_COMMONDATA_MESSAGE_REGEX_2 = @"^(1: (?<1>\d+) )?(2: (?<2>\d+) )?(3: (?<3>\d+) )?$";

        readonly Regex msiProgressMessageRegex = new Regex(MSI_PROGRESS_MESSAGE_REGEX, RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant);
        readonly Regex msiActionStartMessageRegex = new Regex(MSI_ACTION_START_MESSAGE_REGEX, RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant);
        readonly Regex msiCommonDataMessageRegex1 = new Regex(MSI_COMMONDATA_MESSAGE_REGEX_1, RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant);
        readonly Regex msiCommonDataMessageRegex2 = new Regex(MSI_COMMONDATA_MESSAGE_REGEX_2, RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant);
        readonly TiLogger logger;

        bool initializing;
        bool canceling;

        int progressCurrent;
        int progressMax;

        string progressMessage;

        int actionDataProgress;

        #region TiPackageInstaller
        public event Action<int, int, string> Progress;

        /// <summary>
        /// Constructor for managed using, for example in Test code
        /// </summary>
        public TcMsiPackageInstaller(TiLogger logger, TcInventoryItem item, TiInventoryService inventoryService, TiStringExpander stringExpander,
                                     TiPropertyService properties, TiSystemProperties systemProperties, TiInstallationAbortSupport installationAbortSupport, TiPackageHistoryService packageHistoryService, TiFixPackageInstallationOrderService fixPackageInstallationOrderService)
            : base(packageHistoryService, fixPackageInstallationOrderService)
        {
            this.logger = logger;
            this.inventoryService = inventoryService;
            this.installationAbortSupport = installationAbortSupport;
            Package = null;
            InventoryItem = item;
            StringExpander = stringExpander;
            Properties = properties;

            SystemProperties = systemProperties;
            SystemProperties.Initialize(false);
            SystemProperties.LogPath = this.logger.GetLogPath();

            Initializing = true;
            ProgressCurrent = ProgressMax = actionDataProgress = invalidProgress;
        }

        /// <summary>
        /// Constructor for managed using, for example in Test code
        /// </summary>
        public TcMsiPackageInstaller(TiLogger logger, TiPackage package, TiInventoryService inventoryService, TiStringExpander stringExpander,
                                     TiPropertyService properties, TiSystemProperties systemProperties, TiInstallationAbortSupport installationAbortSupport, TiPackageHistoryService packageHistoryService, TiFixPackageInstallationOrderService fixPackageInstallationOrderService)
            : base(packageHistoryService, fixPackageInstallationOrderService)
        {
            this.logger = logger;
            this.inventoryService = inventoryService;
            this.installationAbortSupport = installationAbortSupport;
            Package = package;
            InventoryItem =  this.inventoryService.GetDirectPackageMetadata(package);
            StringExpander = stringExpander;
            Properties = properties;

            SystemProperties = systemProperties;
            SystemProperties.Initialize(false);
            SystemProperties.LogPath = this.logger.GetLogPath();

            Initializing = true;
            ProgressCurrent = ProgressMax = actionDataProgress = invalidProgress;
        }

        public TcInventoryItem InventoryItem { get; private set; }
        #endregion

        #region Properties
        readonly TiInventoryService inventoryService;
        readonly TiInstallationAbortSupport installationAbortSupport;

        TiStringExpander StringExpander { get; set; }

        int ProgressCurrent
        {
            get => progressCurrent;
            set
            {
                progressCurrent = value;
                ReportProgress();
            }
        }

        int ProgressMax
        {
            get => progressMax;
            set
            {
                progressMax = value;
                ReportProgress();
            }
        }

        int ProgressPercentage
        {
            get
            {
                int progressPercentage = ProgressMax <= 0 || ProgressCurrent <= 0 ? invalidProgress :
                                         ProgressCurrent >= ProgressMax ? ForwardProgress ? 50 : 100 :
                                         ForwardProgress ? (int)Math.Round((ProgressCurrent * 50.0f) / ProgressMax) :
                                                           (int)Math.Round((ProgressCurrent * 100.0f) / ProgressMax);
                return ForwardProgress ? progressPercentage + (Initializing ? 0 : 50) : progressPercentage;
            }
        }

        string ProgressMessage
        {
            get
            {
                if (Initializing)
                {
                    return "Initializing installation...";
                }

                string message = progressMessage;
                return message == null ? "Installing..." : message;
            }
            set
            {
                progressMessage = value;
                ReportProgress();
            }
        }

        bool Initializing
        {
            get => initializing;
            set
            {
                if (initializing == value)
                    return;
                initializing = value;
                ReportProgress();
            }
        }

        bool ForwardProgress { get; set; }


        bool enableCancel;
        bool isCancelEnabled;

        public TiSystemProperties SystemProperties { get; private set; }

        public TiPropertyService Properties { get; private set; }

        public TiPackage Package { get; internal set; }

        public TeOperationMode OperationMode { get; internal set; }

        public bool IsRestarted { get; internal set; }

        #endregion

#region Methods
 
        public TeExitCode Install()
        {
            logger.Info($"Starting installation of MSI package: {InventoryItem}");

            XElement metadataElement;
            using (Stream stream = Package.GetStream("metadata.xml"))
            {
                metadataElement = XDocument.Load(System.Xml.XmlReader.Create(stream)).Root;
            }

            ProcessProperties(metadataElement);
            XElement msiElement = metadataElement.RequiredElement("Msi");

            string commandLine = StringExpander.ExpandString(msiElement.Attribute("InstallCommandLine").AsString(), Properties) ?? string.Empty;
            string logFile = StringExpander.ExpandString(msiElement.Attribute("LogFile").AsString(), Properties);
            InstallLogModes logMode = StringExpander.ExpandString(msiElement.Attribute("LogMode").AsString(), Properties).AsEnum<InstallLogModes>();
            string reboot = StringExpander.ExpandString(msiElement.Attribute("Reboot").AsString(), Properties) ?? "No";

            ProgressCurrent = 0;
            ProgressMax = 0;

            IEnumerable<string> products = from e in msiElement.Elements("Remove").Elements("ProductCode")
                                           select e.Value;
            
            TeExitCode removeExitCode = RemoveProducts(products);
            if (TcEnum.HasFlag(removeExitCode, TeExitCode.Error))
                return removeExitCode;

            string source = msiElement.RequiredAttribute("Source").AsString();
            string fileName = Path.Combine(Package.ExtractToTempDir(""), source);
            logger.Debug("MSI file: " + fileName);

            try
            {
                SetAbortEnabled(true);
                ForwardProgress = true;
                ProgressCurrent = 0;
                ProgressMax = 0;

                if (!string.IsNullOrEmpty(logFile))
                {
                    Installer.EnableLog(logMode, logFile);
                }
                Installer.SetExternalUI(
                    (t, m, b, i, d) => UiHandler(t, m),
                    InstallLogModes.Error | InstallLogModes.ActionStart | InstallLogModes.ActionData | InstallLogModes.Progress |
                    InstallLogModes.CommonData | InstallLogModes.Initialize | InstallLogModes.Terminate | InstallLogModes.ShowDialog
                );
                Installer.SetInternalUI(InstallUIOptions.Silent);
                Installer.InstallProduct(fileName, commandLine);
            }
            catch (InstallCanceledException)
            {
                logger.Info("Installation of MSI was cancelled.");
                return TeExitCode.Abort;
            }
            catch (InstallerException ex)
            {
                if (ex.ErrorCode == 1638)
                    logger.Info("Installation of MSI returned exit code 1638, continuing... (another version of this product is already installed)");
                else
                {
                    logger.ErrorException("Installation of MSI failed.", ex);
                    return TeExitCode.Error;
                }
            }
            finally
            {
                installationAbortSupport.Disable();
            }

            TeInventoryAction action = this.Properties.Get<TeInventoryAction>(@"Action");

            var inventoryItem = inventoryService.GetDirectPackageMetadata(Package);
            AddPackageToInventory(inventoryItem, action, inventoryService, SystemProperties.PreviousVersion);

            HandleMachineDocumentation(msiElement, metadataElement);

            TeExitCode result = TeExitCode.Success;

            if (reboot.Equals("Yes", StringComparison.OrdinalIgnoreCase))
            {
                result = TeExitCode.Reboot;
            }
            else if (reboot.Equals("Delay", StringComparison.OrdinalIgnoreCase))
            {
                result = TeExitCode.DelayReboot;
            }
            else if (reboot.Equals("Auto", StringComparison.OrdinalIgnoreCase))
            {
                if (Installer.RebootRequired)
                {
                    result = TeExitCode.Reboot;
                }
            }
            else if (reboot.Equals("AutoDelay", StringComparison.OrdinalIgnoreCase))
            {
                if (Installer.RebootRequired)
                {
                    result = TeExitCode.DelayReboot;
                }
            }

            return result;
        }

        internal void ProcessProperties(XElement metadataElement)
        {
            logger.Info("Setting properties from installation script");
            foreach (var prop in from e in metadataElement.Elements("Properties").Elements("Property")
                                 select new
                                 {
                                     Name = e.RequiredAttribute("Name").AsString(),
                                     Value = e.RequiredAttribute("Value").AsString(),
                                     Import = e.Attribute("Import").AsBoolean(),
                                     Evaluate = e.Attribute("Evaluate").AsBoolean()
                                 })
            {
                if (prop.Evaluate)
                {
                    string value = StringExpander.ExpandString(prop.Value, Properties);
                    logger.Info("Evaluating Property because of set 'Evaluate'-Attribute: {0} => {1}", prop.Value, value);
                    Properties.Set(prop.Name, value);
                }
                else
                {
                    Properties.Set(prop.Name, prop.Value);
                }
                
                if (prop.Import)
                    Properties.Import(prop.Name);
            }
        }

        private void HandleMachineDocumentation(XElement msiElement, XElement metadataElement)
        {
            var machineDocumentationElement = msiElement.Element("MachineDocumentation");
            if(machineDocumentationElement != null)
            {
                var summaryElement = metadataElement.RequiredElement("Summary");
                logger.Debug($"Tcix: {Package.OriginalFileName}");
                string attribute = string.Empty;
                string value = string.Empty;
                string kind = string.Empty;
                bool IsMainPackage = false;
                string packagename = string.Empty;
                foreach (XAttribute elem in machineDocumentationElement.Attributes())
                {
                    if (elem.Name.ToString().Equals(@"Attribute"))
                    {
                        attribute = elem.Value;
                    }
                    if (elem.Name.ToString().Equals(@"Value"))
                    {
                        value = elem.Value;
                    }
                    if (elem.Name.ToString().Equals(@"Kind"))
                    {
                        kind = elem.Value;
                    }
                    if (elem.Name.ToString().Equals(@"IsMainPackage"))
                    {
                        IsMainPackage = elem.Value.AsBoolean();
                    }
                    if (elem.Name.ToString().Equals(@"PackageName"))
                    {
                        packagename = elem.Value;
                    }
                }
#if !NETCOREAPP
                TiMachineDocumentationHandler mdhandler = new TcMachineDocumentationHandler(logger, Package.OriginalFileName, kind, attribute, value, IsMainPackage, packagename);
                CreateMachineDocumentation(mdhandler, summaryElement);
#endif
            }
        }
        
        public TeExitCode Commit()
        {
            Package.DeleteTempDir();
            return TeExitCode.Success;
        }

        public TeExitCode Rollback()
        {
            return TeExitCode.Success;
        }

        public TeExitCode Uninstall()
        {
            XElement product = InventoryItem.AdditionalInfo.RequiredElement("Msi");
            if (product.Attribute("Permanent").AsBoolean())
            {
                logger.Info("Package {0} is permanent. Skipping uninstallation.", Package);
                return TeExitCode.Success;
            }
            string productCode = product.RequiredAttribute("ProductCode").AsString();
            string commandLine = StringExpander.ExpandString(product.Attribute("UninstallCommandLine").AsString(), Properties) ?? string.Empty;
            string logFile = StringExpander.ExpandString(product.Attribute("UninstallLogFile").AsString(), Properties);
            InstallLogModes logMode = StringExpander.ExpandString(product.Attribute("UninstallLogMode").AsString(), Properties).AsEnum<InstallLogModes>();

            ForwardProgress = true;
            ProgressCurrent = 0;
            ProgressMax = 0;

            try
            {
                Session session = Installer.OpenProduct(productCode);
                if (session != null)
                {
                    session.Dispose();
                    if (!string.IsNullOrEmpty(logFile))
                    {
                        Installer.EnableLog(logMode, logFile);
                    }
                    Installer.SetExternalUI(
                        (t, m, b, i, d) => UiHandler(t, m),
                        InstallLogModes.Error | InstallLogModes.ActionStart | InstallLogModes.ActionData | InstallLogModes.Progress |
                        InstallLogModes.CommonData | InstallLogModes.Initialize | InstallLogModes.Terminate
                    );
                    Installer.SetInternalUI(InstallUIOptions.Silent);
                    Installer.ConfigureProduct(productCode, 0x0, InstallState.Absent, commandLine);
                }
            }
            catch (InstallerException ex)
            {
                logger.ErrorException("Removing MSI failed.", ex);
                return TeExitCode.Error;
            }
            catch (Exception ex)
            {
                logger.ErrorException("Removing MSI failed.", ex);
                return TeExitCode.Error;
            }
            var item = new TcInventoryItem(InventoryItem, TeInventoryItemStatus.Uninstalled);
            MarkPackageAsUninstalled(item, TeInventoryAction.Uninstall, inventoryService);

            var machineDocumentationElement = product.Element("MachineDocumentation");
            if (machineDocumentationElement != null)
            {
                logger.Debug($"Tcix: {Package?.OriginalFileName}");
                string attribute = string.Empty;
                string value = string.Empty;
                string kind = string.Empty;
                foreach (XAttribute elem in machineDocumentationElement.Attributes())
                {
                    if (elem.Name.ToString().Equals(@"Attribute"))
                    {
                        attribute = elem.Value;
                    }
                    if (elem.Name.ToString().Equals(@"Value"))
                    {
                        value = elem.Value;
                    }
                    if (elem.Name.ToString().Equals(@"Kind"))
                    {
                        kind = elem.Value;
                    }
                }
#if !NETCOREAPP
                TiMachineDocumentationHandler mdhandler = new TcMachineDocumentationHandler(logger, Package?.OriginalFileName, kind, attribute, value, false, null);
                mdhandler.Uninstall(InventoryItem.Id, InventoryItem.Version);
#endif
            }
            return TeExitCode.Success;
        }

        private TeExitCode RemoveProducts(IEnumerable<string> productCodes)
        {
            foreach (string productCode in productCodes)
            {
                try
                {
                    logger.Info("Removing product {0}", productCode);
                    using (Session session = Installer.OpenProduct(productCode))
                    {
                        if (session != null)
                        {
                            string logFile = Path.Combine(Properties.Get<string>(@"LogPath"), @"Remove_" + productCode + ".log");
                            session.Dispose();
                            Installer.EnableLog(InstallLogModes.Verbose, logFile);
                            Installer.ConfigureProduct(productCode, 0x0, InstallState.Absent, string.Empty);
                        }
                        else
                        {
                            logger.Info("Product {0} is not present, skipping.", productCode);
                        }
                    }
                }
                catch (InstallerException ex)
                {
                    logger.ErrorException("Removing MSI failed.", ex);
                    return TeExitCode.Error;
                }
            }
            return TeExitCode.Success;
        }
#endregion

#region MSI Handling
        MessageResult UiHandler(InstallMessage messageType, string message)
        {
            logger.Trace("InstallMessage: {0} ({1})", messageType, message);
            // abort the MSI installation if requested
            if(!canceling && installationAbortSupport.CheckAbortRequested())
            {
                canceling = true;
                return MessageResult.Cancel;
            }

            switch (messageType)
            {
                case InstallMessage.Initialize:
                    HandleInitializeMessage();
                    break;
                case InstallMessage.Terminate:
                    HandleTerminateMessage();
                    break;
                case InstallMessage.Progress:
                    HandleProgressMessage(message);
                    break;
                case InstallMessage.ActionStart:
                    HandleActionStartMessage(message);
                    break;
                case InstallMessage.ActionData:
                    HandleActionDataMessage();
                    break;
                case InstallMessage.CommonData:
                    HandleCommonDataMessage(message);
                    break;
                default:
                    // ignore all other messages
                    logger.Info("Ignoring gratuitous InstallMessage of type {0} (message: \"{1}\")", messageType, message);
                    break;
            }

            return MessageResult.None;
        }

        void HandleInitializeMessage()
        {
            Initializing = true;
        }

        void HandleTerminateMessage()
        {
            ProgressCurrent = ProgressMax = 100;
            ProgressMessage = "Terminating...";
        }

        void HandleActionStartMessage(string message)
        {
            EnableDisableAbort();
            try
            {
                // reset progress data
                actionDataProgress = 0;

                // find message in message
                Match match = msiActionStartMessageRegex.Match(message);

                // extract progress message
                string actionMessage = match.Groups[@"message"].Value;

                ProgressMessage = actionMessage;
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Error parsing ActionStart message \"{0}\", ignoring", message);
            }
        }

        void HandleActionDataMessage()
        {
            EnableDisableAbort();
            if (ProgressMax == 0)
                return;

            if (ForwardProgress)
                ProgressCurrent += actionDataProgress;
            else
                ProgressCurrent -= actionDataProgress;
        }

        void HandleProgressMessage(string message)
        {
            EnableDisableAbort();
            try
            {
                // find progress in message
                Match match = msiProgressMessageRegex.Match(message);

                // extract progress values
                string m = match.Groups[@"1"].Value;  //progress message type
                string v1 = match.Groups[@"2"].Value; //progress value 1
                string v2 = match.Groups[@"3"].Value; //progress value 2
                string v3 = match.Groups[@"4"].Value; //progress value 3

                // convert progress values
                int progressMessageType = !string.IsNullOrEmpty(m) ? int.Parse(m) : -1;
                int progress1 = !string.IsNullOrEmpty(v1) ? int.Parse(v1) : 0;
                int progress2 = !string.IsNullOrEmpty(v2) ? int.Parse(v2) : 0;
                int progress3 = !string.IsNullOrEmpty(v3) ? int.Parse(v3) : 0;

                if (progressMessageType < 0)
                {
                    logger.Trace("Message is empty or message format not recognized. Ignoring.");
                    return;
                }

                switch (progressMessageType)
                {
                    case 0: //progress message
                        ProgressMax = progress1;
                        ForwardProgress = progress2 == 0;
                        ProgressCurrent = ForwardProgress ? 0 : progress1;
                        Initializing = progress3 == 1;
                        break;

                    case 1: //action data increment
                        if (ProgressMax == 0 || progress2 == 0)
                            break;
                        actionDataProgress = progress1;
                        break;

                    case 2: //progress increment
                        if (ProgressMax == 0)
                            break;
                        else if (ForwardProgress)
                            ProgressCurrent += progress1;
                        else
                            ProgressCurrent -= progress1;
                        break;

                    case 3: //progress total change
                        if (ProgressMax == 0)
                            break;
                        ProgressMax += progress1;
                        break;

                    default: //message type unknown
                        logger.Info(@"Ignoring progess message ""{0}""", message);
                        break;
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, @"Error parsing progress message ""{0}"", ignoring", message);
            }
        }

        private void SetAbortEnabled(bool value)
        {
            this.enableCancel = isCancelEnabled = value;

            if (value)
                installationAbortSupport.Enable();
            else
                installationAbortSupport.Disable();
        }

        private void EnableDisableAbort()
        {
            if (this.enableCancel == this.isCancelEnabled)
                return;

            this.isCancelEnabled = this.enableCancel;
            if (this.isCancelEnabled)
            {
                logger.Info("MSI requested to show the Cancel button");
                installationAbortSupport.Enable();
            }
            else
            {
                logger.Info("MSI requested to hide the Cancel button");
                installationAbortSupport.Disable();
            }
        }

        /// <summary>
        /// Just for outside accessibility for Unit-Tests. Could be private.
        /// </summary>
        internal void HandleCommonDataMessage(string message)
        {
            try
            {
                // find common data in message
                int dataType = 1;
                Match match = msiCommonDataMessageRegex1.Match(message);
                if (!match.Success)
                {
                    dataType = 2;
                    match = msiCommonDataMessageRegex2.Match(message);
                    if (!match.Success)
                    {
                        logger.Debug(@"Ignoring MSI common data message of unknown format: ""{0}""", message);
                        return;
                    }
                }

                // extract common data member values
                string m1 = match.Groups[@"1"].Value;   //data type/language
                string m2 = match.Groups[@"2"].Value;   //argument/language value
                string m3 = dataType == 2 ? match.Groups[@"3"].Value : null; //codepage/empty

                // convert common data values
                int commonDataType = !string.IsNullOrEmpty(m1) ? int.Parse(m1) : -1;

                switch (commonDataType)
                {
                    case 0: //language/codepage
                    {
                        int language, codePage;
                        if (dataType==1)
                        { // Message of type 1
                            List<int> languages = m2.Split(',').Select(s => int.Parse(s.Trim(), System.Globalization.CultureInfo.InvariantCulture)).ToList();
                            language = languages[0];
                            codePage = languages.Count > 1 ? languages[1] : 0;
                        }
                        else
                        { // Message of type 2 or higher
                            language = int.Parse(m2);
                            codePage = int.Parse(m3);
                        }
                        logger.Trace(@"Ignoring language message: Language {0}, Codepage {1}", language, codePage);
                    }
                    break;

                    case 1: //caption
                        logger.Trace(@"Ignoring caption message: {0}", m2);
                        break;

                    case 2: //cancel
                        enableCancel = int.Parse(m2) != 0;
                        break;
                    default: //gratuitous message
                        logger.Debug(@"Ignoring MSI common data message of unknown format: ""{0}""", message);
                        break;
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, @"Error handling MSI common data message ""{0}"", ignoring", message);
            }

        }
#endregion

        void ReportProgress()
        {
            int progress = ProgressPercentage;
            int total = ProgressMax != 0 ? 100 : 0;

            logger.Trace("Progress: {0}/{1} ({2}/{3}) {4}", progress, total, ProgressCurrent, ProgressMax, ProgressMessage);
            Progress?.Invoke(progress, total, ProgressMessage);
        }
    }
}
