/*
 * Adds Windows Firewall rules listed as Application, Service and Port child elements. Before each
 * rule is added, any existing rule with the same name is backed up. Execute waits for the firewall
 * service (MpsSvc) to run, then installs each item and writes per-item state, the backup name and
 * an Installed flag, back into the item's tcix attributes. Rollback uses that state to remove what
 * was added and restore the backup, while Commit deletes the backups. Each firewall call is
 * wrapped in Try, and state is recorded only when Try reports success.
 */
using System;
using System.Collections.Generic;
using SystemWrapper.Microsoft.Win32;
using Valdano.Installation.Component.Interface;
using Valdano.Installation.Component.Interface.Actions;
using Valdano.Installation.Component.Interface.Services;
using Valdano.Installation.Component.Services;
using Valdano.Installation.Interfaces;
using Valdano.Installation.Interfaces.Exceptions;
using Valdano.Installation.Interfaces.Services;
using Valdano.Installation.Log;
using System.Xml.Linq;

namespace Valdano.Installation.Component.Actions
{
    [TcAction("ConfigureFirewall")]
    public class TcConfigureFirewall : TcExecutableAction, TiCommittableAction
    {
        public TcConfigureFirewall(TiLogger logger,
            TiPackageInstaller installationController,
            TiStringExpander stringExpander,
            XElement self,
            TiFirewall firewall,
            IRegistryWrap registry,
            TiServiceInstaller serviceInstaller)
            : base(logger, installationController, stringExpander, self)
        {
            this.firewall = firewall;
            this.registry = registry;
            this.serviceInstaller = serviceInstaller;
        }

        /// <summary>
        /// Rollback and Commit depend on BackupedName and Installed having been written into these
        /// items' tcix attributes during Execute.
        /// </summary>
        [TcixChildElement]
        public List<RuleItem> Rules => GetElementsFromTcix<RuleItem, ApplicationRuleItem, ServiceRuleItem, PortRuleItem>();

        #region TiExecutableAction implementation

        public override void Execute(Action<double, string> progressCallback)
        {
            progressCallback(0.0, "Configuring firewall");

            // Loops until the service reports Running. Retry checks again, Ignore returns without
            // configuring any rule, and any other answer throws TcRollbackException.
            while (serviceInstaller.GetServiceStatus("MpsSvc") != TeServiceState.Running)
            {
                TeHandleErrorResult result = InstallationController.HandleWarning("Windows Firewall Service is not running.\nWould you start it manually so that the setup can configure it?", true);
                Logger.Warn("Result from HandleWarning(): {0}", result);

                switch (result)
                {
                    case TeHandleErrorResult.Ignore:
                        return;
                    case TeHandleErrorResult.Retry:
                        continue;
                    default:
                        throw new TcRollbackException();
                }
            }

            // Items are installed in the order they appear in the tcix element.
            foreach (RuleItem item in Rules)
                InstallItem(item);
        }

        public override void Rollback(Action<double, string> progressCallback)
        {
            progressCallback(0.0, "Configuring firewall");

            // Each item is rolled back independently, according to the state Execute recorded for
            // it.
            foreach (RuleItem item in Rules)
                RollbackItem(item);
        }

        #endregion TiExecutableAction implementation

        #region TiCommittableAction implementation

        public void Commit()
        {
            foreach (RuleItem item in Rules)
                RemoveBackupedItem(item);
        }

        #endregion TiCommittableAction implementation

        private void InstallItem(RuleItem item)
        {
            // Dispatches on the concrete element type. A RuleItem subclass without a case here
            // ends in TcConfigurationError.
            switch (item as RuleItem)
            {
                case ApplicationRuleItem ruleItem:
                    InstallApplication(ruleItem);
                    break;
                case ServiceRuleItem ruleItem:
                    InstallService(ruleItem);
                    break;
                case PortRuleItem ruleItem:
                    InstallPort(ruleItem);
                    break;
                default:
                    throw new TcConfigurationError("Unexpected element found under ConfigureFirewall");
            }
        }

        /// <summary>
        /// Removes the rule only if Execute marked it Installed, and clears the flag afterwards. It
        /// then restores the saved copy under the original name. When no backup name was recorded,
        /// only the removal happens and a warning is logged.
        /// </summary>
        private void RollbackItem(RuleItem item)
        {
            string name = item.Name ?? throw new InvalidOperationException("Name attribute is missing");

            if (item.Installed)
            {
                Try(() => { firewall.RemoveServiceOrApplicationOrPort(Logger, name); });
                item.Installed = false;
            }

            if (string.IsNullOrEmpty(item.BackupedName))
            {
                Logger.Warn("BackupedName for a firewall item not defined, cannot restore it");
                return;
            }

            Try(() => { firewall.RestoreRule(Logger, item.BackupedName, name); });
        }

        /// <summary>
        /// Run by Commit: the newly added rule stays, and only the backup copy made by BackupRule
        /// is removed.
        /// </summary>
        void RemoveBackupedItem(RuleItem item)
        {
            if (string.IsNullOrEmpty(item.BackupedName))
            {
                Logger.Info("BackupedName for a firewall item not defined, cannot remove it");
                return;
            }

            Try(() => { firewall.RemoveServiceOrApplicationOrPort(Logger, item.BackupedName); });
        }

        private void InstallApplication(ApplicationRuleItem item)
        {
            string name = item.Name ?? throw new InvalidOperationException("Name attribute is missing");
            string path = item.Path ?? throw new InvalidOperationException("Path attribute is missing");

            // The backup comes before authorization so that an existing rule with this name can be
            // brought back on rollback. BackupedName is stored only when the backup call succeeds.
            string backupedName = string.Empty;
            if (Try(() =>
                    {
                        firewall.BackupRule(Logger, name, out backupedName);
                    }))
                item.BackupedName = backupedName;

            // Installed is set only after authorization succeeds, so Rollback never removes a rule
            // this action did not add.
            if (Try(() =>
                    {
                        firewall.AuthorizeApplication(Logger, name, path, item.Description);
                    }))
                item.Installed = true;
        }

        private void InstallService(ServiceRuleItem item)
        {
            string name = item.Name ?? throw new InvalidOperationException("Name attribute is missing");
            // Service rules authorize the service's executable, which is found in the registry,
            // rather than a path given in tcix.
            string path = GetServiceExePath(item.Name) ?? throw new InvalidOperationException("Service '" + item.Name + "' was not found");

            string backupedName = string.Empty;
            if (Try(() =>
                    {
                        firewall.BackupRule(Logger, name, out backupedName);
                    }))
                item.BackupedName = backupedName;

            if (Try(() =>
                    {
                        firewall.AuthorizeApplication(Logger, name, path, item.Description);
                    }))
                item.Installed = true;
        }

        private void InstallPort(PortRuleItem item)
        {
            string name = item.Name ?? throw new InvalidOperationException("Name attribute is missing");
            string numbers = item.Numbers ?? throw new InvalidOperationException("Numbers attribute is missing");

            string backupedName = string.Empty;
            if (Try(() =>
                    {
                        firewall.BackupRule(Logger, name, out backupedName);
                    }))
                item.BackupedName = backupedName;

            // Numbers is passed to OpenPort as text, unchanged.
            if (Try(() =>
                    {
                        firewall.OpenPort(Logger, name, numbers, item.Description);
                    }))
                item.Installed = true;
        }

        /// <summary>
        /// Reads ImagePath under HKLM\SYSTEM\CurrentControlSet\Services\&lt;service&gt; and keeps
        /// the text up to and including the last ".exe", then trims it and strips quotes. For
        /// example, "\"C:\Svc\a.exe\" -k x" is cut to "\"C:\Svc\a.exe" and returned as
        /// C:\Svc\a.exe. Returns null when the service key is absent.
        /// </summary>
        private string GetServiceExePath(string service)
        {
            var rootKeyName = @"SYSTEM\CurrentControlSet\Services\" + service;
            IRegistryKeyWrap rootKey = registry.LocalMachine.OpenSubKey(rootKeyName);
            if (rootKey == null)
                return null;
            try
            {
                string path = rootKey.GetValue("ImagePath").ToString();
                path = path.Substring(0, path.LastIndexOf(".exe", StringComparison.OrdinalIgnoreCase) + 4).Trim().Replace("\"", "");
                return path;
            }
            finally
            {
                // The key is closed even when reading or cutting the value throws.
                rootKey.Close();
            }
        }

        #region Tcix attribute wrappers

        public abstract class RuleItem : TcixChildElement
        {
            /// <summary>
            /// Internal state written by this action through the setter: the name that BackupRule
            /// reported for the saved copy.
            /// </summary>
            [TcixAttribute(Internal = true, Expand = false)]
            public string BackupedName
            {
                get { return GetAttributeFromTcix<string>("BackupedName"); }
                set { SetAttributeInTcix(value, "BackupedName"); }
            }

            /// <summary>
            /// Becomes true only after the call that adds the rule succeeds. Rollback removes the
            /// rule only while this is true.
            /// </summary>
            [TcixAttribute(Internal = true, Expand = false)]
            public bool Installed
            {
                get { return GetAttributeFromTcix<bool>("Installed"); }
                set { SetAttributeInTcix(value, "Installed"); }
            }

            /// <summary>
            /// Not expanded, so the name is used literally as the firewall key for backup, add,
            /// remove and restore.
            /// </summary>
            [TcixAttribute(Required = true, Expand = false)]
            public string Name => GetAttributeFromTcix<string>("Name");

            [TcixAttribute]
            public string Description => GetAttributeFromTcix<string>("Description");
            [TcixAttribute]
            public string Condition => GetAttributeFromTcix<string>("Condition");
        }

        [TcixChildElement("Application")]
        public class ApplicationRuleItem : RuleItem
        {
            [TcixAttribute(Required = true)]
            public string Path => GetAttributeFromTcix<string>("Path");
        }

        [TcixChildElement("Service")]
        public class ServiceRuleItem : RuleItem
        {
        }

        [TcixChildElement("Port")]
        public class PortRuleItem : RuleItem
        {
            [TcixAttribute(Required = true)]
            public string Numbers => GetAttributeFromTcix<string>("Numbers");
        }
        #endregion

        /// <summary>
        /// Injected in the constructor: the firewall wrapper, registry access for service
        /// executable paths, and service status queries.
        /// </summary>
        private readonly TiFirewall firewall;
        private readonly IRegistryWrap registry;
        private readonly TiServiceInstaller serviceInstaller;
    }
}
