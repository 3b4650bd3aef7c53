/*
 * Copies a source file or directory tree to a destination and records each step in the action's
 * own XML element, so the work can be costed and later undone. PerformCosting walks the file
 * system from Source and appends a mirrored tree of Directory and File elements under Self. It
 * then gives each File element an integer Cost derived from its byte Size. Execute walks Self's
 * children in document order, creating directories and copying files after moving any existing
 * target into the rollback folder, and marks each element with Created, Backup and Installed.
 * Rollback walks the same tree in reverse, using those marks to delete copies, restore backups and
 * remove directories it created.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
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
using Valdano.Installation.Interfaces.XmlHelpers;
using Valdano.Installation.Log;
using Valdano.Installation.Package;

namespace Valdano.Installation.Component.Actions {
    /// <summary>
    /// Copy action.
    /// </summary>
    [TcAction("Copy")]
    public class TcCopy : TcExecutableAction {
        /// <summary>
        /// Supplies RollbackFolder, where backups of overwritten files are stored under generated
        /// names.
        /// </summary>
        private readonly TiSystemProperties systemProperties;
        /// <summary>
        /// File and directory existence checks, copies, deletes and attribute changes go through
        /// these wrappers rather than the static File and Directory classes.
        /// </summary>
        private readonly IFileWrap fileWrap;
        private readonly IDirectoryWrap directoryWrap;

        /// <summary>
        /// Creates a new TcCopy.
        /// </summary>
        /// <param name="logger">Logging channel</param>
        /// <param name="installationController">System services</param>
        /// <param name="stringExpander">String Expander</param>
        /// <param name="self">Xml element of the action</param>
        /// <param name="systemProperties">System properties</param>
        /// <param name="fileWrap">FileWrap object.</param>
        /// <param name="directoryWrap">DirectoryWrap object.</param>
        public TcCopy(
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
        /// Gets the source of the copy action.
        /// 
        /// The source can be a directory or a file.
        /// </summary>
        [TcixAttribute(Required = true)]
        public string Source {
            get {
                return base.GetAttributeFromTcix<string>("Source");
            }
        }

        /// <summary>
        /// Gets the destination directory of the copy action.
        /// </summary>
        [TcixAttribute(Required = true)]
        public string Destination {
            get {
                return base.GetAttributeFromTcix<string>("Destination");
            }
        }

        /// <summary>
        /// Gets a flag if the destination file should be overwritten when they are read only.
        /// </summary>
        [TcixAttribute(Required = false)]
        public bool OverwriteReadOnly {
            get {
                return base.GetAttributeFromTcix<bool>("OverwriteReadOnly");
            }
        }

        /// <summary>
        /// See <see cref="TiExecutableAction.PerformCosting"/>.
        /// </summary>
        public override void PerformCosting()
        {
            DateTime startTime = DateTime.UtcNow;

            Logger.Trace("Performing fileWrap costing");

            // Appends the enumerated tree under Self; each call adds a new tree, and every later
            // step reads from Self rather than from the file system.
            EnumerateFiles();

            // Sums every Size attribute found anywhere under Self, so only File elements
            // contribute bytes.
            ulong totalSize = CalculateTotalSize(Self);
            // For a 1,000,000-byte total, 1,000,000 >> 15 is 30, far below int.MaxValue, so the
            // loop keeps the minimum of 16 bits.
            int costFactorBits = CalculateCostFactorBits(totalSize);
            Logger.Trace("Size-to-cost bits: {0}", costFactorBits);

            // Writes a Cost attribute onto each sized element; the total below is then the sum of
            // those Costs.
            CalculateFileCosts(Self, costFactorBits);

            Cost = CalculateTotalCost(Self);

            var elapsed = DateTime.UtcNow - startTime;
            Logger.Trace("File costing complete. Elapsed time {0} ms.",
                                elapsed.TotalMilliseconds);
        }

        /// <summary>
        /// See <see cref="TiExecutableAction.Execute"/>.
        /// </summary>
        public override void Execute(Action<double, string> progressCallback) {
            foreach (XElement item in this.Self.Elements()) {
                this.InstallItem(item, progressCallback);
            }
        }

        /// <summary>
        /// See <see cref="TiExecutableAction.Rollback"/>.
        /// </summary>
        public override void Rollback(Action<double, string> progressCallback) {
            // Top-level items are undone in reverse order. Items that Execute never reached carry
            // no Installed, Backup or Created marks, so undoing them only logs and reports
            // progress.
            foreach (XElement item in this.Self.Elements().Reverse()) {
                RollbackItem(item, progressCallback);
            }
        }

        private void EnumerateFiles()
        {
            // GetFullPath resolves relative paths against the process's current directory, so the
            // stored tree holds absolute paths.
            string source = Path.GetFullPath(Source);
            string dest = Path.GetFullPath(Destination);

            XElement element = this.EnumerateFiles(source, dest, this.OverwriteReadOnly);
            Self.Add(element);
        }

        private XElement EnumerateFiles(string source, string dest, bool overwriteReadOnly)
        {
            // A directory is checked first; a path that is neither a directory nor a file falls
            // through to the not-found branch.
            if (this.directoryWrap.Exists(source)) {
                XElement element = new XElement("Directory",
                                                new XAttribute("Source", source),
                                                new XAttribute("Destination", dest),
                                                new XAttribute("OverwriteReadOnly", overwriteReadOnly.ToString()));
                element.Add(this.GetFileSystemInfos(source, dest, overwriteReadOnly));
                return element;
            } else if (this.fileWrap.Exists(source)) {
                return new XElement("File",
                                    new XAttribute("Source", source),
                                    new XAttribute("Destination", dest),
                                    new XAttribute("Size", this.fileWrap.GetFileInfo(source).Length),
                                    new XAttribute("OverwriteReadOnly", overwriteReadOnly.ToString()));
            } else {
                // With the file-not-found flag set, a missing path yields null, and XElement.Add
                // ignores null content, so the entry is dropped from the tree.
                const TeIgnoreErrors ignore = TeIgnoreErrors.IE_A_FILE_NOT_FOUND;
                if (TcEnum.HasFlag(IgnoreErrors, ignore)) {
                    return null;
                }

                throw new FileNotFoundException("File or directory does not exist", source);
            }
        }

        private IEnumerable<XElement> GetFileSystemInfos(string source, string dest, bool overwriteReadOnly) {
            // Recurses into each child entry. The entry name is joined to both the source and the
            // destination, so the destination tree mirrors the source. The query runs when Add
            // enumerates it.
            return from fsi in this.directoryWrap.GetDirectoryInfo(source).GetFileSystemInfos()
                   select this.EnumerateFiles(Path.Combine(source, fsi.Name), Path.Combine(dest, fsi.Name),
                                              overwriteReadOnly);
        }

        private ulong CalculateTotalSize(XElement element)
        {
            // A missing or unparsable Size counts as 0, so Directory elements add nothing
            // themselves.
            ulong baseCost = TryParseToUInt64(element.Attribute("Size"));

            return element.Elements().Aggregate(baseCost,
                                                     (current, child) => current + CalculateTotalSize(child));
        }

        private int CalculateTotalCost(XElement element)
        {
            int baseCost = TryParseToInt32(element.Attribute("Cost"));

            return element.Elements().Aggregate(baseCost,
                                                     (current, child) => current + CalculateTotalCost(child));
        }

        private static ulong TryParseToUInt64(XAttribute a)
        {
            if (a == null) {
                return 0;
            }

            ulong i;
            // TryParse leaves the out value at 0 on failure, so bad text is treated as zero
            // instead of throwing.
            ulong.TryParse(a.Value, out i);

            return i;
        }

        private static int TryParseToInt32(XAttribute a)
        {
            if (a == null) {
                return 0;
            }

            int i;
            int.TryParse(a.Value, out i);

            return i;
        }

        private int CalculateCostFactorBits(ulong totalSize)
        {            
            int shiftBits = 16;
            // Grows the shift until totalSize >> (shiftBits - 1) fits in an int. The total shifted
            // by shiftBits is then at most about half of int.MaxValue, which leaves headroom for
            // the +1 each file adds.
            while ((totalSize >> (shiftBits - 1)) > int.MaxValue) {
                ++shiftBits;
            }

            return shiftBits;
        }

        private void CalculateFileCosts(XElement element, int costFactorBits)
        {
            XAttribute a = element.Attribute("Size");
            int cost = this.SizeToCost(TryParseToUInt64(a), costFactorBits);

            // Only elements carrying a Size attribute, which means File elements, receive a Cost.
            // The cost computed for an element without Size is discarded.
            if (a != null) {
                element.SetAttributeValue("Cost", cost.ToString(CultureInfo.InvariantCulture));
            }

            foreach (XElement child in element.Elements()) {
                this.CalculateFileCosts(child, costFactorBits);
            }
        }

        private int SizeToCost(ulong size, int costFactorBits) {
            // The +1 keeps every file's cost at least 1; with 16 bits, a 10-byte file costs 1 and
            // a 100,000-byte file costs (100000 >> 16) + 1 = 2.
            return (int)((size >> costFactorBits) + 1);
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
                // Line numbers are available only when the XML was loaded with line information;
                // otherwise the shorter message is used.
                IXmlLineInfo lineInfo = item;
                string message = !lineInfo.HasLineInfo()
                                     ? "Unsupported element found under Copy: " + item.Name.LocalName
                                     : string.Format("Unsupported element found under Copy: {0} (line {1})",
                                                     item.Name.LocalName,
                                                     lineInfo.LineNumber);
                throw new TcConfigurationError(message);
            }
        }

        private void InstallDirectory(XElement item, Action<double, string> progressCallback) {
            XAttribute attributeDestination = item.Attribute("Destination");
            if (attributeDestination == null) {
                throw new TcConfigurationError("Destination attribute is missing");
            }
            string dest = attributeDestination.Value;

            // Created records whether this action made the directory. Rollback deletes only
            // directories marked True, and only when they are empty.
            if (this.directoryWrap.Exists(dest)) {
                this.Logger.Debug("Existing Dir: {0}", dest);
                item.SetAttributeValue("Created", "False");
            } else {
                this.Logger.Debug("Creating Dir: {0}", dest);
                this.Try(() => this.directoryWrap.CreateDirectory(dest), TeIgnoreErrors.IE_NONE);
                item.SetAttributeValue("Created", "True");
            }

            // Children are installed after their directory exists, in document order.
            foreach (XElement child in item.Elements()) {
                this.InstallItem(child, progressCallback);
            }
        }

        private void InstallFile(XElement item, Action<double, string> progressCallback) {
            int itemCost = TryParseToInt32(item.Attribute("Cost"));

            XAttribute attributeSource = item.Attribute("Source");
            if (attributeSource == null) {
                throw new TcConfigurationError("Source attribute is missing");
            }

            XAttribute attributeDestination = item.Attribute("Destination");
            if (attributeDestination == null) {
                throw new TcConfigurationError("Destination attribute is missing");
            }

            bool overwriteReadOnly = item.Attribute("OverwriteReadOnly").AsBoolean(false);

            string source = attributeSource.Value;
            string dest = attributeDestination.Value;
            string destDirectory = Path.GetDirectoryName(dest);

            // The existing target is backed up and deleted before copying. SetAttributeValue with
            // null removes the attribute, so Backup exists only when a prior file was saved.
            item.SetAttributeValue("Backup", this.CreateBackupCopyAndDelete(dest, overwriteReadOnly));
            // Creates the parent directory for File items whose folder is not represented by a
            // Directory element. GetDirectoryName returns null for a root path.
            if (destDirectory != null && !this.directoryWrap.Exists(destDirectory)) {
                this.directoryWrap.CreateDirectory(destDirectory);
            }

            this.Logger.Debug("Copying File: {0} => {1}", source, dest);
            this.Try(() => this.fileWrap.Copy(source, dest , true),TeIgnoreErrors.IE_NONE);
            // Installed is set only after the Try around the copy returns, so Rollback deletes
            // only files this action wrote.
            item.SetAttributeValue("Installed", "True");

            // Reports the file's Cost as progress units; directories report nothing.
            progressCallback(itemCost, dest);
        }

        private string CreateBackupCopy(string file) {
            if (!this.fileWrap.Exists(file)) {
                return null;
            }

            // The "N" format gives 32 hex digits with no hyphens. Only this name is stored, and
            // RollbackFile recombines it with RollbackFolder, so that folder must be the same at
            // rollback.
            string backupFileName = Guid.NewGuid().ToString("N");
            string backupFilePath = Path.Combine(this.systemProperties.RollbackFolder, backupFileName);
            this.fileWrap.Copy(file, backupFilePath, true);

            return backupFileName;
        }

        private string CreateBackupCopyAndDelete(string file, bool overwriteReadOnly) {
            string backupFileName = this.CreateBackupCopy(file);

            if (backupFileName != null) {
                this.Logger.Debug("Backup File: {0} => {1}", file, backupFileName);
                // The read-only flag is cleared only when OverwriteReadOnly was requested;
                // otherwise the Delete is attempted on the file as it is.
                if (overwriteReadOnly) {
                    this.Try(() => this.fileWrap.SetAttributes(file, FileAttributes.Normal), TeIgnoreErrors.IE_NONE);
                }
                this.Try(() => this.fileWrap.Delete(file), TeIgnoreErrors.IE_NONE);
            }

            return backupFileName;
        }

        #endregion install/uninstall handling - private

        #region rollback handling - private

        /// <summary>
        /// Element names are dispatched the same way as in InstallItem, so any name that install
        /// rejects is also rejected here.
        /// </summary>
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
                                     ? "Unsupported element found under Copy: " + item.Name.LocalName
                                     : string.Format("Unsupported element found under Copy: {0} (line {1})",
                                                     item.Name.LocalName,
                                                     lineInfo.LineNumber);
                throw new TcConfigurationError(message);
            }
        }

        private void RollbackDirectory(XElement item, Action<double, string> progressCallback) {
            string dest = item.RequiredAttribute("Destination").AsString();
            bool created = item.Attribute("Created").AsBoolean(false);

            // Children are undone first, in reverse, so files copied into a created directory are
            // removed before its emptiness check.
            foreach (XElement child in item.Elements().Reverse()) {
                this.RollbackItem(child, progressCallback);
            }

            if (created) {
                // A created directory that still holds any file or subdirectory, such as content
                // added by something else, is kept.
                if (this.directoryWrap.GetFiles(dest).Length + directoryWrap.GetDirectories(dest).Length > 0) {
                    this.Logger.Debug("Rollback: Directory not empty: {0}", dest);
                } else {
                    this.Logger.Debug("Rollback: Deleting empty Dir: {0}", dest);
                    this.Try(() => this.directoryWrap.Delete(dest), TeIgnoreErrors.IE_NONE);
                }
            } else {
                this.Logger.Debug("Existing Dir: {0}", dest);
            }
        }

        private void RollbackFile(XElement item, Action<double, string> progressCallback) {
            int itemCost = TryParseToInt32(item.Attribute("Cost"));
            string dest = item.RequiredAttribute("Destination").AsString();

            if (item.Attribute("Installed").AsBoolean(false)) {
                this.Logger.Debug("Delete File: {0}", dest);
                // Attributes are reset to Normal before the delete, so a copy that kept a
                // read-only flag can still be removed.
                this.Try(() => this.fileWrap.SetAttributes(dest, FileAttributes.Normal), TeIgnoreErrors.IE_NONE);
                this.Try(() => this.fileWrap.Delete(dest), TeIgnoreErrors.IE_NONE);
            }

            XAttribute backupAttribute = item.Attribute("Backup");
            // A Backup attribute means a previous file was displaced, so it is copied back over
            // the destination after the installed copy is removed.
            if (backupAttribute != null) {
                string backupFileName = backupAttribute.Value;
                string backupFilePath = Path.Combine(this.systemProperties.RollbackFolder, backupFileName);
                this.Logger.Debug("Rollback File: {0} => {1}", backupFilePath, dest);
                this.Try(() => this.fileWrap.Copy(backupFilePath, dest, true), TeIgnoreErrors.IE_NONE);
            }

            // Progress is reported even when nothing was deleted or restored, so the rollback
            // total matches the costs from costing.
            progressCallback(itemCost, dest);
        }

        #endregion
    }
}
