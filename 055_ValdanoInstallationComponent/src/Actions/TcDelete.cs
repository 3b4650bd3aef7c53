/*
 * Deletes a file or a directory tree as an installer action while keeping backups, so the deletion
 * can be undone until commit. PerformCosting expands Source, walks it on disk and appends
 * Directory and File elements under Self, each File costing 1. Execute copies each file into
 * RollbackFolder under a GUID name before deleting it, deletes folders after their contents, and
 * records Deleted and BackupDelete on the elements. Rollback recreates folders and copies backups
 * back in reverse order; Commit instead removes the backup copies once the deletion is final.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using CompatibilityHelpers;
using SystemWrapper.IO;
using Valdano.Installation.Component.Interface;
using Valdano.Installation.Component.Interface.Actions;
using Valdano.Installation.Component.Interface.Services;
using Valdano.Installation.Interfaces.Exceptions;
using Valdano.Installation.Interfaces.Services;
using Valdano.Installation.Log;

namespace Valdano.Installation.Component.Actions {
    /// <summary>
    /// Delete action.
    /// </summary>
    [TcAction("Delete")]
    public class TcDelete : TcExecutableAction, TiCommittableAction {
        /// <summary>
        /// Supplies RollbackFolder, which holds a backup of every deleted file until Rollback
        /// restores it or Commit deletes it.
        /// </summary>
        private readonly TiSystemProperties systemProperties;
        private readonly IFileWrap fileWrap;
        private readonly IDirectoryWrap directoryWrap;

        /// <summary>
        /// Creates a new TcDelete.
        /// </summary>
        /// <param name="logger">Logging channel</param>
        /// <param name="installationController">System services</param>
        /// <param name="stringExpander">String Expander</param>
        /// <param name="self">Xml element of the action</param>
        /// <param name="systemProperties">System properties</param>
        /// <param name="fileWrap">FileWrap object.</param>
        /// <param name="directoryWrap">DirectoryWrap object.</param>
        public TcDelete(
            TiLogger logger,
            TiPackageInstaller installationController,
            TiStringExpander stringExpander,
            XElement self,
            TiSystemProperties systemProperties,
            IFileWrap fileWrap,
            IDirectoryWrap directoryWrap) : base(logger, installationController, stringExpander, self)
        {
            this.systemProperties = systemProperties;
            this.fileWrap = fileWrap;
            this.directoryWrap = directoryWrap;
        }

        /// <summary>
        /// See <see cref="TiExecutableAction.PerformCosting"/>.
        /// </summary>
        public override void PerformCosting() {
            DateTime startTime = DateTime.UtcNow;

            Logger.Trace("Performing file costing");

            // Must run before Execute, which walks the tree this appends under Self; each call
            // appends another tree.
            EnumerateFiles();

            // Each File carries Cost 1 and directories none, so Cost equals the number of files
            // found, e.g. 3 for a folder with two files and a subfolder holding one.
            Cost = CalculateTotalCost(Self);

            TimeSpan elapsed = DateTime.UtcNow - startTime;
            Logger.Trace("File costing complete. Elapsed time {0} ms.", elapsed.TotalMilliseconds);
        }

        /// <summary>
        /// See <see cref="TiExecutableAction.Execute"/>.
        /// </summary>
        public override void Execute(Action<double, string> progressCallback) {
            // Any child of Self other than Directory or File makes InstallItem throw
            // TcConfigurationError.
            foreach (XElement item in this.Self.Elements()) {
                this.InstallItem(item, progressCallback);
            }
        }

        /// <summary>
        /// See <see cref="TiExecutableAction.Rollback"/>.
        /// </summary>
        public override void Rollback(Action<double, string> progressCallback) {
            foreach (XElement item in this.Self.Elements().Reverse()) {
                RollbackItem(item, progressCallback);
            }
        }

        /// <summary>
        /// See <see cref="TiCommittableAction.Commit"/>.
        /// </summary>
        public void Commit() {
            // Commit only discards backups, so the deleted files stay deleted; unknown element
            // names are skipped here instead of throwing.
            foreach (XElement item in this.Self.Elements().Reverse()) {
                CleanItem(item);
            }
        }

        private void EnumerateFiles() {
            XElement self = this.Self;
            // The value is expanded and must be present; an expansion that yields an empty string
            // would make Path.GetFullPath throw, hence the check below.
            string src = base.GetExpandedAttribute("Source", requirePresent: true);

            // With IE_A_FILE_NOT_FOUND ignored, an empty Source leaves the tree empty and the
            // action deletes nothing; otherwise it is a configuration error.
            if (string.IsNullOrEmpty(src)) {
                const TeIgnoreErrors ignore = TeIgnoreErrors.IE_A_FILE_NOT_FOUND;
                if (TcEnum.HasFlag(this.IgnoreErrors, ignore)) {
                    return;
                }

                throw new TcConfigurationError("Source evaluates to an empty string");
            }

            string source = Path.GetFullPath(src);

            XElement element = this.EnumerateFiles(source);
            self.Add(element);
        }

        private XElement EnumerateFiles(string source) {
            // Directories win over files for the same path; every entry at any depth becomes a
            // child element, and nulls for vanished entries are skipped by Add.
            if (this.directoryWrap.Exists(source)) {
                XElement element = new XElement("Directory", new XAttribute("Source", source));
                element.Add(from fsi in this.directoryWrap.GetDirectoryInfo(source).GetFileSystemInfos()
                            select EnumerateFiles(Path.Combine(source, fsi.Name)));
                return element;
            } else if (this.fileWrap.Exists(source)) {
                // Size is recorded but not used for cost; every file costs a flat 1 whatever its
                // length.
                return new XElement("File",
                                    new XAttribute("Source", source),
                                    new XAttribute("Size", this.fileWrap.GetFileInfo(source).Length),
                                    new XAttribute("Cost", "1"));
            } else {
                const TeIgnoreErrors ignore = TeIgnoreErrors.IE_A_FILE_NOT_FOUND;
                if (TcEnum.HasFlag(this.IgnoreErrors, ignore)) {
                    return null;
                }

                throw new FileNotFoundException("File or directory does not exist", source);
            }
        }

        private int CalculateTotalCost(XElement element) {
            int baseCost = TryParseToInt32(element.Attribute("Cost"));

            return element.Elements().Aggregate(baseCost, (current, child) => current + this.CalculateTotalCost(child));
        }

        private static int TryParseToInt32(XAttribute a) {
            if (a == null) {
                return 0;
            }

            int i;
            // A missing or non-numeric Cost counts as 0, since TryParse leaves 0 on failure.
            int.TryParse(a.Value, out i);

            return i;
        }

        #region install/uninstall handling - private

        private void InstallItem(XElement item, Action<double, string> progressCallback) {
            switch (item.Name.LocalName) {
            case "Directory":
                this.InstallDirectory(item, progressCallback);
                break;
            case "File":
                this.InstallFile(item, progressCallback);
                break;
            default:
                IXmlLineInfo lineInfo = item;
                string message = !lineInfo.HasLineInfo()
                                     ? "Unsupported element found unter Delete: " + item.Name.LocalName
                                     : string.Format("Unsupported element found under Delete: {0} (line {1})",
                                                     item.Name.LocalName,
                                                     lineInfo.LineNumber);
                throw new TcConfigurationError(message);
            }
        }

        private void InstallDirectory(XElement item, Action<double, string> progressCallback) {
            XAttribute attributeSource = item.Attribute("Source");
            if (attributeSource == null) {
                throw new TcConfigurationError("Source attribute is missing");
            }
            string source = attributeSource.Value;

            // A folder already gone is marked Deleted=False and its children are skipped, so they
            // get no Deleted attribute.
            if (!this.directoryWrap.Exists(source)) {
                this.Logger.Debug("Missing Dir: {0}", source);
                item.SetAttributeValue("Deleted", "False");
            } else {
                // Contents are removed first, so the folder is empty when it is deleted.
                foreach (XElement child in item.Elements()) {
                    this.InstallItem(child, progressCallback);
                }

                this.Logger.Debug("Deleting Dir: {0}", source);
                this.Try(() => this.directoryWrap.Delete(source), TeIgnoreErrors.IE_NONE);
                // Set only after the Try call returns, whereas files are marked before their
                // delete attempt.
                item.SetAttributeValue("Deleted", "True");
            }
        }

        private void InstallFile(XElement item, Action<double, string> progressCallback) {
            int itemCost = TryParseToInt32(item.Attribute("Cost"));

            XAttribute attributeSource = item.Attribute("Source");
            if (attributeSource == null) {
                throw new TcConfigurationError("Source attribute is missing");
            }

            string source = attributeSource.Value;

            if (!this.fileWrap.Exists(source)) {
                this.Logger.Debug("Missing File: {0}", source);
                item.SetAttributeValue("Deleted", "False");
            } else {
                // The backup is taken while the file still exists, and its GUID name goes into
                // BackupDelete for Rollback and Commit.
                item.SetAttributeValue("BackupDelete", CreateBackupCopy(source));
                this.Logger.Debug("Deleting File: {0}", source);
                // Marked before the delete attempt, so rollback restores the backup even if the
                // delete did not go through.
                item.SetAttributeValue("Deleted", "True");

                // Clearing the attributes keeps a read-only file from blocking the delete; the
                // backup was already copied with the original attributes.
                this.Try(() => this.fileWrap.SetAttributes(source, FileAttributes.Normal), TeIgnoreErrors.IE_NONE);
                this.Try(() => this.fileWrap.Delete(source), TeIgnoreErrors.IE_NONE);
            }

            // Progress is reported for missing files too, so the reported total still equals Cost.
            progressCallback(itemCost, source);
        }

        private string CreateBackupCopy(string file) {
            if (!this.fileWrap.Exists(file)) {
                return null;
            }

            // A fresh GUID in N format keeps backups of same-named files from different folders
            // apart inside RollbackFolder.
            string backupFileName = Guid.NewGuid().ToString("N");
            string backupFilePath = Path.Combine(this.systemProperties.RollbackFolder, backupFileName);
            this.fileWrap.Copy(file, backupFilePath, true);

            return backupFileName;
        }

        #endregion install/uninstall handling - private

        #region rollback/clean handling - private

        private void RollbackItem(XElement item, Action<double, string> progressCallback) {
            switch (item.Name.LocalName) {
            case "Directory":
                this.RollbackDirectory(item, progressCallback);
                break;
            case "File":
                this.RollbackFile(item, progressCallback);
                break;
            default:
                IXmlLineInfo lineInfo = item;
                string message = !lineInfo.HasLineInfo()
                                     ? "Unsupported element found unter Delete: " + item.Name.LocalName
                                     : string.Format("Unsupported element found under Delete: {0} (line {1})",
                                                     item.Name.LocalName,
                                                     lineInfo.LineNumber);
                // Only Directory and File are valid; any other element name is a configuration
                // error, with the XML line number when available.
                throw new TcConfigurationError(message);
            }
        }

        private void CleanItem(XElement item) {
            switch (item.Name.LocalName) {
            case "Directory":
                this.CleanDirectory(item);
                break;
            case "File":
                this.CleanFile(item);
                break;
            }
        }

        private void RollbackDirectory(XElement item, Action<double, string> progressCallback) {
            XAttribute attributeSource = item.Attribute("Source");
            if (attributeSource == null) {
                throw new TcConfigurationError("Source attribute is missing");
            }

            XAttribute attributeDeleted = item.Attribute("Deleted");
            if (attributeDeleted == null) {
                // Deleted is written by InstallDirectory in both branches and must be present
                // here.
                throw new TcConfigurationError("Deleted attribute is missing");
            }
            string source = attributeSource.Value;

            // Only folders this action actually deleted are recreated and descended into; for
            // Deleted=False the children were never processed.
            if (attributeDeleted.Value == "True") {
                this.Logger.Debug("Restoring Dir: {0}", source);

                if (!this.directoryWrap.Exists(source)) {
                    // The folder is recreated before its files are copied back, and children are
                    // restored in reverse of deletion order.
                    this.Try(() => this.directoryWrap.CreateDirectory(source), TeIgnoreErrors.IE_NONE);
                }
                foreach (XElement child in item.Elements().Reverse()) {
                    this.RollbackItem(child, progressCallback);
                }
            } else {
                this.Logger.Debug("Dir didn't exist for deleting: {0}", source);
            }
        }


        private void CleanDirectory(XElement item) {
            // Folders have no backup of their own; only the files inside them are cleaned.
            foreach (XElement child in item.Elements().Reverse()) {
                this.CleanItem(child);
            }
        }

        private void RollbackFile(XElement item, Action<double, string> progressCallback) {
            int itemCost = TryParseToInt32(item.Attribute("Cost"));

            XAttribute attributeSource = item.Attribute("Source");
            if (attributeSource == null) {
                throw new TcConfigurationError("Source attribute is missing");
            }

            XAttribute attributeDeleted = item.Attribute("Deleted");
            if (attributeDeleted == null) {
                throw new TcConfigurationError("Deleted attribute is missing");
            }
            string source = attributeSource.Value;

            if (attributeDeleted.Value == "True") {
                XAttribute attributeBackupDelete = item.Attribute("BackupDelete");
                // InstallFile writes BackupDelete before setting Deleted to True.
                if (attributeBackupDelete == null) {
                    throw new TcConfigurationError("BackupDelete attribute is missing");
                }

                string backupFileName = attributeBackupDelete.Value;
                string backupFilePath = Path.Combine(this.systemProperties.RollbackFolder, backupFileName);
                this.Logger.Debug("Restore File: {0} => {1}", backupFilePath, source);
                // Overwrite is true, so a file created at the path since the deletion is replaced
                // by the backup.
                this.Try(() => this.fileWrap.Copy(backupFilePath, source, true), TeIgnoreErrors.IE_NONE);
            } else {
                this.Logger.Debug("File didn't exist for deleting: {0}", source);
            }

            progressCallback(itemCost, source);
        }

        private void CleanFile(XElement item) {
            XAttribute backupFile = item.Attribute("BackupDelete");

            // Files already missing at Execute have no backup, so there is nothing to discard.
            if (backupFile == null) {
                this.Logger.Debug("For a file was no backup created. Skip Commit");
                return;
            }

            string fileName = backupFile.Value;
            string backupFilePath = Path.Combine(this.systemProperties.RollbackFolder, fileName);

            // A backup that is already gone is only logged as a warning, so Commit continues with
            // the remaining items.
            if (!File.Exists(backupFilePath)) {
                this.Logger.Warn("Backup {0} is missing! Deleting not possible", backupFilePath);
                return;
            }

            this.Logger.Debug("Delete file: {0}", backupFilePath);
            // After this the deletion of the file can no longer be rolled back.
            this.Try(() => this.fileWrap.Delete(backupFilePath), TeIgnoreErrors.IE_NONE);
        }

        #endregion rollback/clean handling - private
    }
}
