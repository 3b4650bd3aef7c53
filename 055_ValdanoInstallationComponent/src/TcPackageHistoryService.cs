using System.Collections.Generic;
using System.Xml.Linq;
using SystemWrapper.IO;
using Valdano.Annotations;
using Valdano.Installation.Configuration;
using Valdano.Installation.Interfaces.Services.Inventory;
using Valdano.Installation.Interfaces.XmlHelpers;
using Valdano.Installation.Log;
using Valdano.SemanticVersioning;

namespace Valdano.Installation.Component
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Xml;

    /// <summary>
    /// This class is intend to be the package history service for a machine
    /// </summary>
    [Singleton]
    public class TcPackageHistoryService : TiPackageHistoryService
    {
        // Filename of file to store the history information in
        private const string historyXml = "history.xml";
        /// <summary>
        /// Logger to log with
        /// </summary>
        private readonly TiLogger logger;
        /// <summary>
        /// Mockable FileLoader service
        /// </summary>
        private readonly IFileWrap fileWrap;
        /// <summary>
        /// Mockable DirectoryCreator service
        /// </summary>
        private readonly IDirectoryWrap directoryWrap;
        /// <summary>
        /// Holds the information how the package's history
        /// Using a ordinal & case insensitive comparer
        /// </summary>
        private Dictionary<string, List<TsHistoryEntry>> packageHistory;
        /// <summary>
        /// Package ids in the history are matched ignoring case, e.g. "Pkg.A" and "pkg.a" share one
        /// list.
        /// </summary>
        private readonly StringComparer comparer = StringComparer.OrdinalIgnoreCase;

        /// <summary>
        /// Returns the path of the history-file
        /// </summary>
        private string HistoryFile
        {
            get
            {
                var dataDirectoryPathService = TcDataDirectoryPathService.GetInstance();
                return Path.Combine(dataDirectoryPathService.GetDataDirectory(true), historyXml);
            }
        }

        /// <summary>
        /// Returns the history per package
        /// </summary>
        public Dictionary<string, List<TsHistoryEntry>> PackageHistory
        {
            get
            {
                if (packageHistory == null)
                {
                    // Package History for Machine will be initialized with case insensitive(!) comparer: System.StringComparer.OrdinalIgnoreCase
                    packageHistory = new Dictionary<string, List<TsHistoryEntry>>(comparer);
                    
                    // Created before LoadData so that AddEntryToHistory can use this property
                    // while loading without starting another load.
                    LoadData();
                }
                return packageHistory;
            }
        }

        /// <summary>
        /// To track the installation source in the package history
        /// </summary>
        public string InstallationSource { get; set; }

        public TcPackageHistoryService(TiLogger logger, IFileWrap fileWrap, IDirectoryWrap directoryWrap)
        : base()
        {
            this.logger = logger;
            this.fileWrap = fileWrap;
            this.directoryWrap = directoryWrap;
            // Null marks the history as not yet loaded for the lazy PackageHistory getter.
            packageHistory = null;
            InstallationSource = null;
        }

        /// <summary>
        /// Returns a path to backup the history-file.
        /// </summary>
        /// <returns>The history-file-path</returns>
        private string GetHistoryFileBackupPath()
        {
            // Takes the first free name history_1.xml, history_2.xml and so on, so earlier backups
            // are never overwritten.
            int i = 1;
            string path;
            var dataDirectoryService = TcDataDirectoryPathService.GetInstance();
            // GetDataDirectory is called with false here, unlike the history file path, which
            // passes true.
            var dataDirectory = dataDirectoryService.GetDataDirectory(false);
            do
            {
                path = Path.Combine(dataDirectory, $"history_{i++}.xml");
            } while (fileWrap.Exists(path));

            return path;
        }

        /// <summary>
        /// Called when an item changes in the inventory, e.g. when an item is installed or uninstalled.
        /// Writes the information from the raised event, to the PackageHistory
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Args</param>
        public void InventoryItemChangedEvent(object sender, InventoryItemChangedEventArgs e)
        {
            AddEntryToHistory(e.Item, e.Action, e.UpgradeVersion);
        }

        /// <summary>
        /// Returns the history entries of the item's id which have the item's version.
        /// </summary>
        public List<TsHistoryEntry> GetHistoryItems(TcInventoryItem item)
        {
            // The version match keeps only entries for this exact version of the item.
            return GetHistoryItems(item.Id).Where(x => x.Version.Equals(item.SemanticVersion)).ToList();
        }

        /// <summary>
        /// Returns the history entries of the passed ID, or an empty list if there are none.
        /// </summary>
        public List<TsHistoryEntry> GetHistoryItems(string item)
        {
            if (PackageHistory.ContainsKey(item))
            {
                // The live list is returned, so callers that change it change the history in
                // memory.
                return PackageHistory[item];
            }

            return new List<TsHistoryEntry>();
        }

        /// <summary>
        /// Gathers the info for the historyEntry, which now is equal to install-time, and appends the entry to the package history
        /// </summary>
        /// <param name="item">The given TcInventoryItem to supply the information for the HistoryEntry</param>
        /// <param name="action">The Action, what is done with the given Package</param>
        /// <param name="upgradeVersion">The Version, which the package will update the machne to</param>
        /// <param name="timestamp">A timestamp of the action, if none is set, DateTime.Now will be entered.</param>
        internal void AddEntryToHistory(TcInventoryItem item, TeInventoryAction action, TcSemanticVersion upgradeVersion, DateTime? timestamp = null)
        {
            // Local time is used by default; RoundtripKind keeps its kind when saved.
            DateTime time = timestamp ?? DateTime.Now;
            var historyEntry = new TsHistoryEntry
            {
                Action = action,
                Timestamp = time,
                Version = item.SemanticVersion,
                UpgradeVersion = upgradeVersion,
                InstallSource = InstallationSource
            };
            // Every event-driven entry is saved at once, so the whole file is rewritten on each
            // change.
            AddEntryToHistory(item.Id, historyEntry, false);
        }

        /// <summary>
        /// Adds the entry to the package history, saves if not initialized from the file
        /// </summary>
        /// <param name="id">The id of the entry</param>
        /// <param name="historyEntry">The HistoryEntry containing info like timestamp, actions, version of a package</param>
        /// <param name="isLoading">if set to true, the package will not be saved within adding</param>
        internal void AddEntryToHistory(string id, TsHistoryEntry historyEntry, bool isLoading = false)
        {
            if (PackageHistory.ContainsKey(id))
            {
                PackageHistory[id].Add(historyEntry);
            }
            else
            {
                PackageHistory.Add(id, new List<TsHistoryEntry> {historyEntry});
            }

            // While loading, saving is skipped so the file being read is not rewritten partway
            // through.
            if (!isLoading)
            {
                Save();
            }
        }

        /// <summary>
        /// Converts a TsHistoryEntry to an XElement.
        /// </summary>
        /// <param name="timestamp">The timestamp to convert into an XAttribute</param>
        /// <param name="action">The action to convert into an XAttribute</param>
        /// <param name="version">The version to convert into an XAttribute</param>
        /// <param name="upgradeVersion">The upgradeVersion to convert into an XAttribute</param>
        /// <param name="installSource">The install source to convert into an XAttribute</param>
        /// <returns>The converted element</returns>
        internal XElement XElementFromHistory(DateTime timestamp, TeInventoryAction action, TcSemanticVersion version, TcSemanticVersion upgradeVersion, string installSource)
        {
            var xhistoryEntry = new XElement("Action",
                new XAttribute("Type", action.ToString()),
                new XAttribute("Timestamp", XmlConvert.ToString(timestamp, XmlDateTimeSerializationMode.RoundtripKind)),
                new XAttribute("Version", version)
                );

            // Optional attributes are left out when null, and parsing then gives null again.
            if (upgradeVersion != null)
            {
                // The invariant culture keeps the stored text the same whatever the machine
                // culture.
                xhistoryEntry.Add(new XAttribute("UpgradeVersion", upgradeVersion.ToString(CultureInfo.InvariantCulture)));
            }

            if (installSource != null)
            {
                xhistoryEntry.Add(new XAttribute("InstallSource", installSource));
            }
            return xhistoryEntry;
        }

        /// <summary>
        /// Converts the packageHistory Dictionary to a XDocument.
        /// </summary>
        /// <returns>The XDocument containing all entries from the packageHistory</returns>
        private XDocument AsXDocument()
        {
            var resultingDocument = new XDocument();
            var topLevelItem = new XElement("History",
                                    from item in PackageHistory.Keys
                                    select new XElement("Item",
                                        new XAttribute("Id", item),
                                        from h in PackageHistory[item]
                                        select this.XElementFromHistory(h.Timestamp, h.Action, h.Version, h.UpgradeVersion, h.InstallSource)
                                        )
                                    );
            resultingDocument.Add(topLevelItem);

            return resultingDocument;
        }

        /// <summary>
        /// Loads the data from the xml-file.
        /// </summary>
        protected virtual void LoadData()
        {
            // With no file, the history starts empty.
            if (!fileWrap.Exists(HistoryFile))
            {
                return;
            }
            try
            {
                var fileContent = fileWrap.ReadAllText(HistoryFile, Encoding.UTF8);

                ParseHistoryFromXml(XDocument.Parse(fileContent, LoadOptions.PreserveWhitespace));
            }
            catch (Exception ex)
            {
                var exceptionWithErrorNotes = new Exception("An error occurred while reading the package history!" + Environment.NewLine
                        + "The history file is corrupted." + Environment.NewLine
                        + "Please contact the service to solve this error. (" + this.HistoryFile + ")"
                        + Environment.NewLine + Environment.NewLine + "See log file for detailed error information.", ex);
                // Logged twice so the message and the original exception both appear in the log.
                logger.ErrorException("Error while reading the history", exceptionWithErrorNotes);
                logger.ErrorException("InnerException", ex);
                try
                {
                    var backupPath = this.GetHistoryFileBackupPath();
                    logger.Info("Moving corrupted history file to {0}. Starting over with new history.", backupPath);
                    // After the move, the next Save writes a new file holding only what loaded
                    // before the error and new entries.
                    fileWrap.Move(this.HistoryFile, backupPath);
                }
                catch (Exception movingException)
                {
                    // If the move fails, the corrupted file stays and the next Save overwrites it.
                    logger.ErrorException("Error while moving corrupted backup file", movingException);
                }
            }
        }

        /// <summary>
        /// Parse the history from XML.
        /// </summary>
        /// <param name="xmlDoc">The parsed history document</param>
        internal void ParseHistoryFromXml(XDocument xmlDoc)
        {
            foreach (var packageElement in xmlDoc.RequiredElement("History").Elements("Item"))
            {
                var packageId = packageElement.RequiredAttribute("Id").AsString();
                // A package-level Version attribute, when present, overrides the version on every
                // action; without it each action must carry its own.
                var packageSemanticVersion = packageElement.Attribute("Version").AsSemanticVersion(false);
                foreach (var actionElement in packageElement.Elements())
                {
                    var historyEntry = new TsHistoryEntry
                    {
                        Timestamp = XmlConvert.ToDateTime(actionElement.RequiredAttribute("Timestamp").Value, XmlDateTimeSerializationMode.RoundtripKind),
                        Action = actionElement.RequiredAttribute("Type").AsEnum<TeInventoryAction>(),
                        Version = packageSemanticVersion ?? actionElement.RequiredAttribute("Version").AsSemanticVersion(false),
                        UpgradeVersion = actionElement.Attribute("UpgradeVersion").AsSemanticVersion(false),
                        InstallSource = actionElement.Attribute("InstallSource").AsString()
                    };
                    // Ids that differ only in case are merged into one list by the
                    // case-insensitive comparer.
                    this.AddEntryToHistory(packageId, historyEntry, true);
                }
            }
        }

        /// <summary>
        /// Saves a history entry to the history.xml file
        /// </summary>
        internal virtual void Save()
        {
            var directoryName = Path.GetDirectoryName(HistoryFile);
            if (directoryName == null)
            {
                throw new DirectoryNotFoundException("Could not get the directory name from " + HistoryFile + ".");
            }
            // The directory is created before saving so a first save on a fresh machine does not
            // fail.
            directoryWrap.CreateDirectory(directoryName);
            this.AsXDocument().SafeSave(this.HistoryFile, this.logger, fileWrap);
        }
    }
}
