using System.Collections.Generic;
using System.IO;
using SystemWrapper.IO;
using Valdano.Installation.Configuration;
using Valdano.Installation.Log;
using Valdano.Annotations;
using Valdano.Installation.Interfaces.Services.Inventory;
using Valdano.Installation.Interfaces.XmlHelpers;
using System.Linq;
using System.Xml.Linq;
using System;
using System.Text;
using Valdano.Annotations.Code;

namespace Valdano.Installation.Component
{
    /// <summary>
    /// This class is intend to be the install-order service for fix packages on a machine
    /// </summary>
    [UsedImplicitly, Singleton]
    public class TcFixPackageInstallationOrderService : TiFixPackageInstallationOrderService
    {
        // Filename of file to store the fix order information in
        private const string fixesXml = "fixes.xml";
        /// <summary>
        /// Logger instance to log to
        /// </summary>
        private readonly TiLogger logger;
        /// <summary>
        /// Save loading and saving with the ability to mock it.
        /// </summary>
        private readonly IFileWrap fileWrap;
        /// <summary>
        /// Save creating missings directory with the ability to mock it.
        /// </summary>
        private readonly IDirectoryWrap directoryWrap;

        /// <summary>
        /// Holds the installed fixes per package
        /// </summary>
        private Dictionary<string, Stack<string>> installedFixes;

        /// <summary>
        /// Returns the installed fixes per package
        /// </summary>
        private Dictionary<string, Stack<string>> InstalledFixes
        {
            get
            {
                // The dictionary is created before LoadData so the loader can fill it through this
                // same property without recursing.
                if (installedFixes == null)
                {
                    installedFixes = new Dictionary<string, Stack<string>>();
                    // If loading fails, the stacks stay empty and every fix counts as unknown.
                    LoadData();
                }
                return installedFixes;
            }
        }

        /// <summary>
        /// Returns the path of the fixes-file
        /// </summary>
        private string FixesStackFile
        {
            get
            {
                // The path is resolved on every access, so a changed data directory takes effect
                // on the next load or save.
                var dataDirectoryPathService = TcDataDirectoryPathService.GetInstance();      
                return Path.Combine(dataDirectoryPathService.GetDataDirectory(true), fixesXml);
            }
        }

        /// <summary>
        /// The fix stacks are not read here; they load lazily on first access to InstalledFixes.
        /// </summary>
        public TcFixPackageInstallationOrderService(TiLogger logger, IFileWrap fileWrap, IDirectoryWrap directoryWrap)
            : base()
        {
            this.logger = logger;
            this.fileWrap = fileWrap;
            this.directoryWrap = directoryWrap;
        }

        /// <summary>
        /// Called when an item changes in the inventory, e.g. when an item is installed or uninstalled.
        /// Checks whether the item is a fix package. Updates the fix package info by reinstalling, uninstalling or applying actions
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Args</param>
        public void InventoryItemChangedEvent(object sender, InventoryItemChangedEventArgs e)
        {
            // Install and Uninstall are checked separately; a combined flag runs the uninstall
            // branch first, then the install branch.
            if (e.Action.HasFlag(TeInventoryAction.Uninstall))
            {
                if (e.Item.IsFixPackage)
                {
                    UninstallFix(e.Item.Id, e.Item.FixesPackageId);
                }
                else
                {
                    // Uninstalling a base package empties its fix stack as well.
                    ResetFixPackages(e.Item.Id);
                }
            }
            if (e.Action.HasFlag(TeInventoryAction.Install))
            {
                if (e.Item.IsFixPackage)
                {
                    ApplyFixPackage(e.Item.Id, e.Item.FixesPackageId);
                }
                else
                {
                    ResetFixPackages(e.Item.Id);
                }
            }
        }

        /// <summary>
        /// This function checks whether the passed fixName is already installed and if it is on the top of the stack.
        /// </summary>
        /// <param name="fixName">Name of fix package</param>
        /// <param name="packageName">Name of package which fix belongs to</param>
        /// <returns>True, if the fix package can be uninstalled. False, otherwise.</returns>
        public bool CanUninstallFix(string fixName, string packageName)
        {
            // Fixes must be removed in reverse install order: only the top of the package's stack
            // may go.
            if (InstalledFixes.ContainsKey(packageName) && InstalledFixes[packageName].Contains(fixName))
            {
                // Package keys use the default, case-sensitive comparer, while the top-of-stack
                // match ignores case.
                string topMostFix = InstalledFixes[packageName].Peek() ?? string.Empty; // Stack.Peek can return null, set an empty string to avoid possible errors
                bool canUninstallFix = topMostFix.Equals(fixName, StringComparison.OrdinalIgnoreCase);
                logger.Debug($"Is fix \"{topMostFix}\" uninstallable? {canUninstallFix}");

                return canUninstallFix;
            }
            logger.Error("There is requested to uninstall a fix which is not listed in FixPackageInstallationOrderService. Returning true anyway");
            // Unknown fixes are allowed, so a lost or reset fixes file never blocks uninstalling.
            return true; // In the end if the given fix seems to be unknown, then it can be uninstalled, otherwise systems gets stuck
        }

        /// <summary>
        /// This function checks whether the passed fixName is already installed and if it is on the top of the stack.
        /// </summary>
        /// <param name="fixName">Name of fix package</param>
        /// <param name="packageName">Name of package which fix belongs to</param>
        /// <returns>True, if the fix package can be installed. False, otherwise.</returns>
        public bool CanInstallFix(string fixName, string packageName)
        {
            // A fix that is unknown for the package may always be installed.
            if (!InstalledFixes.ContainsKey(packageName))
            {
                return true;
            }
            if (!InstalledFixes[packageName].Contains(fixName))
            {
                return true;
            }
            // An already recorded fix may only be installed again if it is the topmost one; Peek
            // is safe because Contains just succeeded on a non-empty stack.
            string topMostFix = InstalledFixes[packageName].Peek();
            bool canInstallFix = topMostFix.Equals(fixName, StringComparison.OrdinalIgnoreCase);
            logger.Debug($"Is fix \"{topMostFix}\" installable? {canInstallFix}");
            return canInstallFix;
        }

        /// <summary>
        /// When a fix is uninstalled this method removes it from the fix stack,
        /// if it is the last installed fix of the package.
        /// If the fix is unknown an error is logged.
        /// In all cases the fix stack is saved.
        /// </summary>
        /// <param name="fixName">Name of the fix.</param>
        /// <param name="packageName">Name of package which fix belongs to</param>
        internal void UninstallFix(string fixName, string packageName)
        {
            if (InstalledFixes.ContainsKey(packageName) && InstalledFixes[packageName].Contains(fixName))
            {
                string topMostFix = InstalledFixes[packageName].Peek() ?? string.Empty; // Stack.Peek can return null, set an empty string to avoid possible errors
                // A recorded fix that is not on top is left in place, and nothing is logged for
                // it.
                if (topMostFix.Equals(fixName, StringComparison.OrdinalIgnoreCase))
                {
                    string removedFix = InstalledFixes[packageName].Pop();
                    logger.Info("Removed {0} from stack of fixes.", removedFix);
                }
            }
            else
            {
                logger.Error("There was uninstalled a fix which is not listed in FixPackageInstallationOrderService. Continuing anyway");
            }
            // The file is saved even when nothing changed.
            Save();
        }

        /// <summary>
        /// When a fix is installed by the user, this function can be used to record the installation
        /// in the fix stack.
        /// </summary>
        /// <param name="fixName">Name of the fix.</param>
        /// <param name="packageName">Name of package which fix belongs to</param>
        internal void ApplyFixPackage(string fixName, string packageName)
        {
            if (!InstalledFixes.ContainsKey(packageName))
            {
                InstalledFixes.Add(packageName, new Stack<string>());
            }
            // Duplicates are never pushed, so a reinstalled fix keeps its original place in the
            // stack.
            if (!InstalledFixes[packageName].Contains(fixName))
            {
                InstalledFixes[packageName].Push(fixName);
            }            
            Save();
        }

        /// <summary>
        /// This function is called when a new package is added to the system.
        /// Therefore all installed fixes of the previously installed package
        /// are removed from the fix stack.
        /// The fixes needs to be reinstalled if they are still applicable.
        /// </summary>
        internal void ResetFixPackages(string packageName)
        {
            if (InstalledFixes.ContainsKey(packageName))
            {
                // The key stays with an empty stack, so it is written as an empty Package element.
                InstalledFixes[packageName].Clear();
            }
            Save();
        }

        /// <summary>
        /// Loads the data from the xml-file.
        /// If the file doesn't exists no exception is thrown.
        /// </summary>
        protected virtual void LoadData()
        {
            // With no file, all stacks start empty and nothing is logged.
            if (!fileWrap.Exists(FixesStackFile))
            {
                return;
            }
            try
            {
                string fileContent = fileWrap.ReadAllText(FixesStackFile, Encoding.UTF8);

                // A parse or format error lands in the catch below; entries read before the error
                // stay in memory.
                this.FillFixPackageOrderStackFromXml(XDocument.Parse(fileContent, LoadOptions.PreserveWhitespace));
            }
            catch (Exception ex)
            {
                logger.ErrorException("Error while reading the fixes", ex);

                try
                {
                    logger.Info("Fixes file will be deleted to start up from a new empty one. Fixes will be uninstallable in any order which may cause errors!");
                    // The broken file is deleted rather than kept, so its order information is
                    // lost for good.
                    fileWrap.Delete(this.FixesStackFile);
                }
                catch (Exception deletingException)
                {
                    logger.ErrorException("Error while deleting corrupted fixes file", deletingException);
                }
            }
        }

        private void FillFixPackageOrderStackFromXml(XDocument parsedFixesXml)
        {
            foreach (var packageElement in parsedFixesXml.RequiredElement("InstalledFixes").Elements("Package"))
            {
                var packageId = packageElement.RequiredAttribute("Id").AsString();

                // Every child element counts as a fix, whatever its name.
                foreach (var fixElement in packageElement.Elements())
                {
                    var fixName = fixElement.RequiredAttribute("Id").AsString();
                    if (!InstalledFixes.ContainsKey(packageId))
                    {
                        InstalledFixes.Add(packageId, new Stack<string>());
                    }
                    // The file lists fixes bottom to top, so pushing in file order rebuilds the
                    // original stack.
                    InstalledFixes[packageId].Push(fixName);
                }
            }
        }

        /// <summary>
        /// Saves the fix stack file
        /// </summary>
        internal virtual void Save()
        {
            var directoryName = Path.GetDirectoryName(this.FixesStackFile);
            if (directoryName == null)
            {
                // Path.GetDirectoryName gives null only for a root or null path.
                throw new DirectoryNotFoundException("Could not get the directory name from " + this.FixesStackFile + ".");
            }
            // CreateDirectory does nothing when the directory already exists.
            directoryWrap.CreateDirectory(directoryName);
            this.PackageHistoryToXDocument().SafeSave(this.FixesStackFile, this.logger, fileWrap);
        }

        private XDocument PackageHistoryToXDocument()
        {
            var resultingDocument = new XDocument();
            var topLevelItem = new XElement("InstalledFixes",
                                    from packageId in InstalledFixes.Keys
                                    select new XElement("Package",
                                        new XAttribute("Id", packageId),
                                        from fix in InstalledFixes[packageId].Reverse()
                                        select new XElement("Fix",
                                            new XAttribute("Id", fix))));

            resultingDocument.Add(topLevelItem);

            return resultingDocument;
        }

    }
}
