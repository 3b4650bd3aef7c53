namespace Valdano.Installation.UpdateChecker
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    using CommandLine;
    using Valdano.Installation.Component.Interface;
    using Valdano.Installation.Component.Interface.Services;
    using Valdano.Installation.Configuration;
    using Valdano.Installation.Interfaces;
    using Valdano.Installation.Interfaces.Package;
    using Valdano.Installation.Interfaces.Services.Inventory;
    using Valdano.Installation.Interfaces.XmlHelpers;
    using Valdano.Installation.Log;
    using Valdano.SemanticVersioning;

    /// <summary>
    /// Finds newer versions of the installed packages in the update sources (folders holding
    /// .tciz files or package folders), plans their installation with the dependency resolver
    /// and runs the plan with the package installer.
    /// </summary>
    public class TcUpdateChecker : TiUpdateChecker
    {
        /// <summary>The setting (appSettings or environment) with more update source folders, separated by ';'.</summary>
        public const string SourcesSetting = "UpdateChecker.Sources";

        private readonly TiInventoryService inventoryService;
        private readonly TiPackageFactory packageFactory;
        private readonly TiDependencyResolver dependencyResolver;
        private readonly TiMultiPackageInstaller4 installer;
        private readonly TiConfigurationManager configurationManager;
        private readonly TiLogger logger;
        private readonly List<TcInventoryItem> updates = new List<TcInventoryItem>();
        private List<TcInventoryPlanItem> plan;

        public TcUpdateChecker(TiInventoryService inventoryService, TiPackageFactory packageFactory, TiDependencyResolver dependencyResolver,
            TiMultiPackageInstaller4 installer, TiConfigurationManager configurationManager, TiLogger logger)
        {
            this.inventoryService = inventoryService;
            this.packageFactory = packageFactory;
            this.dependencyResolver = dependencyResolver;
            this.installer = installer;
            this.configurationManager = configurationManager;
            this.logger = logger;
            UpdateState = TeUpdateState.Successful;
        }

        public TeUpdateState UpdateState { get; private set; }

        /// <summary>The parsed command line, or null when it is not valid (the parser has printed why).</summary>
        public TcOptions GetOptions(string[] args)
        {
            return Parser.Default.ParseArguments<TcOptions>(args).MapResult(o => o, errors => null);
        }

        public List<string> CollectUpdateSources(TcOptions options)
        {
            var configured = configurationManager.GetSetting(SourcesSetting, string.Empty)
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            return (options.Sources ?? Enumerable.Empty<string>()).Concat(configured)
                .Select(s => s.Trim()).Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Makes every package of the sources known to the inventory as available and keeps those
        /// that are newer than an installed version as updates. True when there is an update.
        /// </summary>
        public bool CheckUpdateSources(IEnumerable<string> sources)
        {
            updates.Clear();
            plan = null;
            var inventory = inventoryService.GetInventory().ToList();
            foreach (var source in sources)
            {
                if (!Directory.Exists(source))
                {
                    logger.Warn("Update source {0} does not exist", source);
                    continue;
                }

                foreach (var path in Directory.GetFiles(source, "*.tciz").Concat(Directory.GetDirectories(source)))
                {
                    TcInventoryItem item;
                    try
                    {
                        item = inventoryService.GetMetadata(packageFactory.OpenPackage(path));
                    }
                    catch (Exception e)
                    {
                        logger.Warn(e, "{0} is no package", path);
                        continue;
                    }

                    if (!inventory.Any(i => i.IsSamePackage(item)))
                        inventoryService.Add(new TcInventoryItem(item, TeInventoryItemStatus.UpdateAvailable));

                    var installed = inventoryService.GetInstalledVersion(item.Id);
                    if (installed != null && installed.SemanticVersion < item.SemanticVersion)
                    {
                        updates.RemoveAll(u => u.EqualsId(item.Id, true) && u.SemanticVersion < item.SemanticVersion);
                        if (!updates.Any(u => u.EqualsId(item.Id, true)))
                            updates.Add(item);
                    }
                }
            }

            logger.Info("{0} update(s) found: {1}", updates.Count, string.Join(", ", updates.Select(u => u.ToString()).ToArray()));
            return updates.Any();
        }

        public IEnumerable<TcInventoryPlanItem> GetInstallationPlan()
        {
            if (plan == null)
            {
                plan = updates.Any()
                    ? dependencyResolver.GetPlanFor(updates.Select(u => new TcInventoryPlanItem(TeInventoryAction.Install, u)).ToList()).ToList()
                    : new List<TcInventoryPlanItem>();
            }
            return plan;
        }

        public TeUpdateState DoUpdate()
        {
            var currentPlan = GetInstallationPlan().ToList();
            UpdateState = ToState(installer.Execute(currentPlan, TeDependencyHandling.AutoSolve, false), currentPlan);
            return UpdateState;
        }

        public TeUpdateState ResumeUpdate()
        {
            UpdateState = ToState(installer.ResumeExecute(), GetInstallationPlan().ToList());
            return UpdateState;
        }

        public TcSemanticVersion GetInstalledVersion(TcInventoryItem item)
        {
            return inventoryService.GetInstalledVersion(item.Id)?.SemanticVersion;
        }

        private static TeUpdateState ToState(TeExitCode exitCode, List<TcInventoryPlanItem> executed)
        {
            if (exitCode.HasFlag(TeExitCode.Error))
                return TeUpdateState.Failed;
            if (exitCode.HasFlag(TeExitCode.Rebooting) || exitCode.HasFlag(TeExitCode.RebootRequired))
                return TeUpdateState.RebootRequired;
            if (executed.Any(p => p.Item.AdditionalInfo.Any(e => e.Name.LocalName == "IsSelfUpdate" && e.AsBoolean(false))))
                return TeUpdateState.Selfupdate;
            return TeUpdateState.Successful;
        }
    }
}
