/*
 * Installs, removes, rolls back and commits the directories, files and shortcuts listed under the
 * Directories element of the action document, and records each step as attributes on those XML
 * elements. PerformCosting prepares that tree for the later passes: it merges the previous
 * version's entries on upgrade or downgrade, expands names and conditions, lets helper services
 * enumerate and settle entries, and stores a size-based Cost. Execute, Uninstall and Rollback each
 * make a removal pass in reverse document order and then an install pass in document order, with
 * ShouldRemove and ShouldInstall choosing items per mode. Uncommitted changes carry the InThisRun
 * flags, and copies saved in the rollback folder are named by Backup or FixBackup, so Rollback can
 * undo a run and Commit can turn the flags into lasting Created and Installed marks and drop the
 * backups. Fix packages take their own path, which records ownership entries and restores earlier
 * content when the fix is removed.
 */
namespace Valdano.Installation.Component.Actions
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Xml;
    using System.Xml.Linq;
    using Interface;
    using Interface.Actions;
    using Interface.Services;
    using Interfaces;
    using Interfaces.Exceptions;
    using Interfaces.Package;
    using Interfaces.Services;
    using Interfaces.Services.Inventory;
    using Interfaces.XmlHelpers;
    using Log;
    using Services;
    using SystemWrapper.IO;
    using CompatibilityHelpers;
    using com.valdano.de.Utilities.IO.ShellLink;

    /// <summary>
    /// Registered under the action name InstallFiles. Besides Execute and Rollback from the base
    /// action, it implements Uninstall and Commit, and all four work on the same Directories tree
    /// reached through Root.
    /// </summary>
    [TcAction("InstallFiles")]
    public class TcInstallFiles : TcExecutableAction, TiUninstallableAction, TiCommittableAction
    {
        /// <summary>
        /// Supplies RollbackFolder, where backups are kept under GUID names, plus the upgrade and
        /// downgrade flags and the previous version's metadata read by MergeUpgradeItems.
        /// </summary>
        private readonly TiSystemProperties systemProperties;
        /// <summary>
        /// Taken from the installation controller at construction; files are extracted from it by
        /// the value of their Source attribute.
        /// </summary>
        private readonly TiPackage package;
        /// <summary>
        /// Wraps each file operation that can fail; every call in this class offers the abort,
        /// retry and ignore choices.
        /// </summary>
        private readonly TiRetryService retryService;
        /// <summary>
        /// Called at the end of PerformCosting, after MergeUpgradeItems has placed the previous
        /// version's entries ahead of the new ones.
        /// </summary>
        private readonly TiFileDuplicateResolver duplicateResolver;
        private readonly TiFileAttributePropagator attributePropagator;
        private readonly TiDirectoryExpander directoryExpander;
        private readonly TiFileEnumerator fileEnumerator;
        /// <summary>
        /// Enabled only while Execute runs; the progress wrapper there asks it to throw when an
        /// abort was requested.
        /// </summary>
        private readonly TiInstallationAbortSupport installationAbortSupport;
        /// <summary>
        /// Maps target paths to the inventory item that owns them; used for take-over on normal
        /// installs and for the ownership entries of fix packages.
        /// </summary>
        private readonly TiFileOwnerService fileOwnerService;
        /// <summary>
        /// File system access goes through these wrappers, except the leftover scan and reboot
        /// deletion that follow a replace in InstallFile.
        /// </summary>
        private readonly IFileWrap fileWrap;
        private readonly IDirectoryWrap directoryWrap;
        /// <summary>
        /// Only its trailing-backslash flag is used, passed to the file enumerator during costing.
        /// </summary>
        private readonly TcBackwardCompatibility backwardCompatibility;

        /// <summary>
        /// Created and Installed are the lasting flags written by Commit; a missing attribute reads
        /// as false.
        /// </summary>
        bool WasCreated(XElement item) =>
            item.Attribute("Created").AsBoolean(false);

        bool WasInstalled(XElement item) =>
            item.Attribute("Installed").AsBoolean(false);

        /// <summary>
        /// The InThisRun flags mark changes that are not yet committed. Install and Uninstall set
        /// them, Rollback never does, and Rollback only undoes items that carry them.
        /// </summary>
        bool WasCreatedInThisRun(XElement item) =>
            item.Attribute("CreatedInThisRun").AsBoolean(false);

        bool WasInstalledInThisRun(XElement item) =>
            item.Attribute("InstalledInThisRun").AsBoolean(false);

        bool WasRemovedInThisRun(XElement item) =>
            item.Attribute("RemovedInThisRun").AsBoolean(false);

        /// <summary>
        /// An empty Source counts as none, so such File entries are never chosen for installation.
        /// </summary>
        bool HasSource(XElement item) =>
            !string.IsNullOrEmpty(item.Attribute("Source").AsString());

        /// <summary>
        /// With a null new name and MOVEFILE_DELAY_UNTIL_REBOOT, this Win32 call marks the existing
        /// file for deletion at the next restart instead of moving it.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, MoveFileFlags dwFlags);

        /// <summary>
        /// Mirrors the Win32 MoveFileEx flag values; only the delay-until-reboot flag is used here.
        /// </summary>
        [Flags]
        enum MoveFileFlags
        {
            MOVEFILE_REPLACE_EXISTING = 0x00000001,
            MOVEFILE_COPY_ALLOWED = 0x00000002,
            MOVEFILE_DELAY_UNTIL_REBOOT = 0x00000004,
            MOVEFILE_WRITE_THROUGH = 0x00000008,
            MOVEFILE_CREATE_HARDLINK = 0x00000010,
            MOVEFILE_FAIL_IF_NOT_TRACKABLE = 0x00000020
        }

        /// <summary>
        /// A directory that already exists is left unmarked, so an install never claims it and a
        /// later uninstall, which removes only Created directories, leaves it alone. In Rollback
        /// mode a recreated directory is not marked either.
        /// </summary>
        void InstallDirectory(XElement item, Mode mode)
        {
            var path = GetExpandedItemPath(item);

            if (directoryWrap.Exists(path))
            {
                Logger.Debug($"InstallDirectory: Directory already exists: '{path}'");
                return;
            }

            Logger.Debug($"InstallDirectory: '{path}'");
            directoryWrap.CreateDirectory(path);

            if (mode != Mode.Rollback)
            {
                item.SetAttributeValue("CreatedInThisRun", "True");
            }
        }

        /// <summary>
        /// Only an empty directory is deleted; any entry still inside keeps it. Because RemoveItems
        /// walks in reverse order, the files inside have already been handled when this runs.
        /// </summary>
        void RemoveDirectory(XElement item, Mode mode)
        {
            var path = GetExpandedItemPath(item);

            if (directoryWrap.Exists(path))
            {
                if (directoryWrap.GetFileSystemEntries(path).Any())
                {
                    Logger.Info($"RemoveDirectory: Directory not empty: '{path}'");
                    return;
                }

                Logger.Info($"RemoveDirectory: '{path}'");
                // How a failed delete is treated is left to Try with NoException; RemovedInThisRun
                // is set once this call returns.
                Try(() => directoryWrap.Delete(path), TeIgnoreErrors.NoException);

                if (mode != Mode.Rollback)
                {
                    item.SetAttributeValue("RemovedInThisRun", "True");
                }
            }
            else
            {
                Logger.Debug($"RemoveDirectory: Directory does not exist: '{path}'");
            }
        }

        /// <summary>
        /// Places one File entry at its target. Only the Install pass reaches this, and
        /// isFixInstallation marks files that did not exist before a fix package placed them.
        /// </summary>
        void InstallFile(XElement item, Mode mode, bool isFixInstallation)
        {
            var path = GetExpandedItemPath(item);
            var source = item.Attribute("Source").AsString();

            // Without a Source nothing is extracted and the item is not marked as installed in
            // this run.
            if (source == null)
            {
                Logger.Debug($"InstallFile: No source specified: '{path}'");
                return;
            }

            // Relative targets are refused before anything is touched, since the temp file
            // location and the extraction both depend on the full path.
            if (!Path.IsPathRooted(path))
            {
                throw new TcConfigurationError($"The target path '{path}' cannot be interpreted as a valid absolute path.");
            }

            if (fileWrap.Exists(path))
            {
                // The nearest element carrying Overwrite decides, the item itself first and then
                // each ancestor outward; its value is property-expanded before it is parsed.
                var ancestor = item.AncestorsAndSelf().FirstOrDefault(a => a.Attribute("Overwrite") != null);
                var overwrite = ancestor != null ? GetExpandedAttribute(ancestor, "Overwrite", false).AsEnum<TeOverwrite>() : default;

                // The enum's default value, which is also used when no element sets Overwrite,
                // behaves like Always. Any other value keeps the existing file and skips the
                // InstalledInThisRun mark, so a rollback neither removes nor restores it.
                if (overwrite == TeOverwrite.Always || overwrite == default)
                {
                    Logger.Debug($"InstallFile: '{path}'");

                    // The new content is first extracted next to the target under a random name,
                    // so it lies in the same directory and the target is only swapped after
                    // extraction succeeded.
                    var tempFile = Path.Combine(Path.GetDirectoryName(path), Path.GetRandomFileName());
                    Logger.Debug($"TempFile: '{tempFile}'");
                    retryService.TryAgainOrThrow(
                        () => package.Extract(source, tempFile),
                        TeUserInteractionChoices.AbortRetryIgnore);
                    // Both the temp file and the current target are set to Normal, clearing
                    // read-only and similar attributes before the replace.
                    retryService.TryAgainOrThrow(
                        () => fileWrap.SetAttributes(tempFile, FileAttributes.Normal),
                        TeUserInteractionChoices.AbortRetryIgnore);
                    retryService.TryAgainOrThrow(
                        () => fileWrap.SetAttributes(path, FileAttributes.Normal),
                        TeUserInteractionChoices.AbortRetryIgnore);

                    var fileName = Path.GetFileName(path);

                    // Replace moves the temp file into the target's place with no backup name, so
                    // the temp file is gone afterwards.
                    retryService.TryAgainOrThrow(
                        () => fileWrap.Replace(tempFile, path, null),
                        TeUserInteractionChoices.AbortRetryIgnore);

                    // A replace of a file in use may leave the old content beside it as
                    // name~something.tmp. Exactly one match is taken to be that leftover and
                    // scheduled for deletion at reboot; with zero or several matches only the
                    // count is logged.
                    var pathDir = Path.GetDirectoryName(path);
                    if (Directory.Exists(pathDir))
                    {
                        var list = new DirectoryInfo(pathDir).GetFiles($"{fileName}~*.tmp");
                        Logger.Debug($@"Replace operation created TMP files: {list.Length}");
                        if (list.Length == 1)
                        {
                            var changedPath = list[0].FullName;
                            Logger.Debug($@"File {fileName} is in use. Original file was renamed to {changedPath} by Windows Replace operation. The file will be deleted on system start.");
                            MoveFileEx(changedPath, null, MoveFileFlags.MOVEFILE_DELAY_UNTIL_REBOOT);
                        }
                    }

                } else
                {
                    Logger.Debug($"InstallFile: Should not overwrite: '{path}'");
                    return;
                }
            }
            else
            {
                if (directoryWrap.Exists(path))
                {
                    throw new IOException($"Cannot create file {path}, because a directory with the same name already exists.");
                }

                Logger.Debug($"InstallFile: '{path}'");

                retryService.TryAgainOrThrow(
                    () => package.Extract(source, path),
                    TeUserInteractionChoices.AbortRetryIgnore);

                // InitiallyInstalledByFix is set only on this branch, where the target did not
                // exist before; RestoreFile later deletes such files when the fix is taken back.
                if (isFixInstallation)
                {
                    item.SetAttributeValue("InitiallyInstalledByFix", "True");
                }

            }

            if (mode != Mode.Rollback)
            {
                item.SetAttributeValue("InstalledInThisRun", "True");
            }

            // This last reset to Normal applies both to a replaced file and to a newly extracted
            // one.
            retryService.TryAgainOrThrow(
                () => fileWrap.SetAttributes(path, FileAttributes.Normal),
                TeUserInteractionChoices.AbortRetryIgnore);
        }

        /// <summary>
        /// Creates or recreates one shortcut. Every text attribute is property-expanded, and
        /// IconIndex, when present, must parse as an integer through the explicit cast.
        /// </summary>
        void InstallShortcut(XElement item, Mode mode)
        {
            var path = GetExpandedItemPath(item);
            var target = StringExpander.ExpandString(item.Attribute("Target").AsString(), Properties);
            var arguments = StringExpander.ExpandString(item.Attribute("Arguments").AsString(), Properties);
            var workingDirectory = StringExpander.ExpandString(item.Attribute("WorkingDirectory").AsString(), Properties);
            var description = StringExpander.ExpandString(item.Attribute("Description").AsString(), Properties);
            var runAsAdmin = StringExpander.ExpandBool(item.Attribute("RunAsAdmin").AsString(), Properties);
            var iconPath = StringExpander.ExpandString(item.Attribute("IconPath").AsString(), Properties);
            var iconIndex = (int?)item.Attribute("IconIndex");

            // For example Target C:\App\run.exe with no WorkingDirectory gives C:\App.
            if (string.IsNullOrEmpty(workingDirectory) && !string.IsNullOrEmpty(target))
            {
                workingDirectory = Path.GetDirectoryName(target); // When unspecified, we can make a sensible default
            }

            if (fileWrap.Exists(path))
            {
                // Unlike InstallFile, the Overwrite value is read without expansion, and a missing
                // one maps to NotSpecified, which, like Always, lets the old shortcut be deleted
                // and recreated.
                var ancestor = item.AncestorsAndSelf().FirstOrDefault(a => a.Attribute("Overwrite") != null);
                var overwrite = ancestor == null ? TeOverwrite.NotSpecified : ancestor.Attribute("Overwrite").AsEnum<TeOverwrite>();

                if (overwrite == TeOverwrite.Always || overwrite == TeOverwrite.NotSpecified)
                {
                    // The old link is deleted rather than saved over, after clearing its
                    // attributes so that a read-only link can be removed.
                    retryService.TryAgainOrThrow(
                        () => fileWrap.SetAttributes(path, FileAttributes.Normal),
                        TeUserInteractionChoices.AbortRetryIgnore);
                    retryService.TryAgainOrThrow(
                        () => fileWrap.Delete(path),
                        TeUserInteractionChoices.AbortRetryIgnore);
                }
                else
                {
                    Logger.Debug($"InstallShortcut: Should not overwrite: '{path}'");
                    return;
                }
            }

            Logger.Debug($"InstallShortcut: '{path}'");

            retryService.TryAgainOrThrow(
                () => CreateShortcut(path, arguments, target, workingDirectory, description, runAsAdmin, iconPath, iconIndex),
                TeUserInteractionChoices.AbortRetryIgnore);

            if (mode != Mode.Rollback)
            {
                item.SetAttributeValue("InstalledInThisRun", "True");
            }
        }

        /// <summary>
        /// Deletes one file or shortcut when it exists; a missing file is only logged and leaves
        /// the item's flags unchanged.
        /// </summary>
        void RemoveFile(XElement item, Mode mode)
        {
            var path = GetExpandedItemPath(item);

            if (fileWrap.Exists(path))
            {
                Logger.Debug($"RemoveFile: '{path}'");
                // Casting uint.MaxValue sets every flag of TeIgnoreErrors, so Uninstall asks Try
                // to ignore all error kinds, while Install and Rollback ignore only FileNotFound.
                var ignoreErrors = mode == Mode.Uninstall ? (TeIgnoreErrors)uint.MaxValue : TeIgnoreErrors.FileNotFound;

                // Supress errors while removing files as far as we can
                Try(() => fileWrap.SetAttributes(path, FileAttributes.Normal), ignoreErrors);
                Try(() => fileWrap.Delete(path), ignoreErrors);

                // Once the calls return the item is flagged, so Commit will clear its Installed
                // and Created marks.
                if (mode != Mode.Rollback)
                {
                    item.SetAttributeValue("RemovedInThisRun", "True");
                }
            }
            else
            {
                Logger.Debug($"RemoveFile: File does not exist: '{path}'");
            }
        }

        /// <summary>
        /// For a normal package, a file already owned by another inventory item is handed over by
        /// passing that owner's id and the path to the owner service. Unowned files and files owned
        /// by this package's own ID are left alone, and fix packages skip this and use
        /// SetFileEntryOwner instead.
        /// </summary>
        private void TakeOverFile(XElement item)
        {
            if (InventoryItem?.IsFixPackage == true)
            {
                return;
            }
            var filePath = GetExpandedItemPath(item);
            var inventoryItem = this.fileOwnerService.GetOwnerOfFile(filePath);
            if (inventoryItem == null || inventoryItem.EqualsId(Properties.Get<string>("ID"), true))
            {
                return;
            }
            this.fileOwnerService.TakeFileOwnership(inventoryItem.Id, filePath);
        }

        /// <summary>
        /// Copies an existing target into the rollback folder under a fresh GUID name in 32-digit
        /// hex form before it is replaced or deleted. If the item already holds a Backup name, the
        /// new copy is recorded as FixBackup, so the earlier Backup stays untouched. With no file
        /// at the target, no attribute is written.
        /// </summary>
        void BackupFile(XElement item, Mode mode)
        {
            var path = GetExpandedItemPath(item);
            if (fileWrap.Exists(path))
            {
                if (ExistsBackupEntry(item))
                {
                    Logger.Debug($"BackupFile for Fix-Reinstallation: '{path}'");

                    var backupFile = Guid.NewGuid().ToString("N");
                    var backupFilePath = Path.Combine(systemProperties.RollbackFolder, backupFile);

                    retryService.TryAgainOrThrow(
                        () => fileWrap.Copy(path, backupFilePath, true),
                        TeUserInteractionChoices.AbortRetryIgnore);
                    item.SetAttributeValue("FixBackup", backupFile);
                }
                else
                {
                    Logger.Debug($"BackupFile: '{path}'");

                    var backupFile = Guid.NewGuid().ToString("N");
                    var backupFilePath = Path.Combine(systemProperties.RollbackFolder, backupFile);

                    retryService.TryAgainOrThrow(
                        () => fileWrap.Copy(path, backupFilePath, true),
                        TeUserInteractionChoices.AbortRetryIgnore);
                    item.SetAttributeValue("Backup", backupFile);
                }
            }
        }

        /// <summary>
        /// Checks only for the attribute; whether the named file still exists is tested later by
        /// RestoreFile and DeleteBackupFile.
        /// </summary>
        private static bool ExistsBackupEntry(XElement item)
        {
            return item.Attribute("Backup") != null;
        }

        /// <summary>
        /// Puts back the content saved by BackupFile. With restoreForFixPackage it prefers
        /// FixBackup and falls back to Backup when FixBackup is missing or empty; otherwise only
        /// Backup is used.
        /// </summary>
        void RestoreFile(XElement item, Mode mode, bool restoreForFixPackage = false)
        {
            var path = GetExpandedItemPath(item);
            Logger.Debug($"RestoreFile: '{path}'");

            string backup = null;
            // Starts as FixBackup and is switched whenever the fallback is taken, so the attribute
            // cleared below is the one whose file was copied.
            var backupAttribute = "FixBackup";
            if (restoreForFixPackage)
            {
                backup = item.Attribute("FixBackup").AsString();
            }
            if (string.IsNullOrEmpty(backup))
            {
                backupAttribute = "Backup";
                backup = item.Attribute("Backup").AsString();
            }

            if (backup != null)
            {
                string backupFilePath = Path.Combine(systemProperties.RollbackFolder, backup);
                // A missing backup file ends the method here, before the InitiallyInstalledByFix
                // check, so the current file is left as it is.
                if (!fileWrap.Exists(backupFilePath))
                {
                    Logger.Warn("Backup file not found: {0}", backupFilePath);
                    return;
                }

                retryService.TryAgainOrThrow(
                    () => fileWrap.Copy(backupFilePath, path, true),
                    TeUserInteractionChoices.AbortRetryIgnore);
                // The backup attribute that was used is cleared once the file is copied back, even
                // if deleting the backup file then fails, so the same backup is not restored twice.
                item.SetAttributeValue(backupAttribute, null);
                // Any exception that still escapes Try is only logged, because the restore itself
                // has already succeeded.
                try
                {
                    Try(() => fileWrap.Delete(backupFilePath), TeIgnoreErrors.NoException);
                }
                catch (Exception e)
                {
                    Logger.WarnException("Backup File could not be deleted: " + backupFilePath + ".", e);
                }
            }
            else if (restoreForFixPackage)
            {
                // No backup means the target did not exist when BackupFile ran, so taking the fix
                // back deletes it.
                RemoveFile(item, mode);
            }

            // Runs after any restore, so a file first placed by a fix is deleted even if a backup
            // was just copied over it; when the branch above already removed it, RemoveFile only
            // logs that it is missing.
            if (item.Attribute("InitiallyInstalledByFix").AsBoolean(false))
            {
                RemoveFile(item, mode);
            }

        }

        /// <summary>
        /// Builds the link through TcShellShortcut and writes it with Save; the using block
        /// disposes it even when a setter or Save throws.
        /// </summary>
        private static void CreateShortcut(
            string path,
            string arguments,
            string target,
            string workingDirectory,
            string description,
            bool runAsAdmin,
            string iconPath,
            int? iconIndex)
        {
            using (var shortcut = new TcShellShortcut(path))
            {
                // These throw if provided null, so we need to make sure they have a value before passing them.
                if (arguments != null)
                {
                    shortcut.Arguments = arguments;
                }

                if (description != null)
                {
                    shortcut.Description = description;
                }

                if (iconPath != null)
                {
                    shortcut.IconPath = iconPath;
                }

                if (iconIndex != null)
                {
                    shortcut.IconIndex = iconIndex.Value;
                }

                if (target != null)
                {
                    shortcut.Path = target;
                }

                // The run-as-admin flag is set only on Windows Vista or later, as
                // TcOperatingSystem reports; on older systems the request is dropped.
                if (runAsAdmin && TcOperatingSystem.IsWindowsVistaOrGreater())
                {
                    shortcut.Flags |= (uint)TcShellShortcut.ShortcutFlags.RunAsAdmin;
                }

                if (workingDirectory != null)
                {
                    shortcut.WorkingDirectory = workingDirectory;
                }

                shortcut.Save();
            }
        }

        /// <summary>
        /// Records or drops a fix package's ownership entry, keyed by InventoryItem.FixesPackageId
        /// and the path the owner service derives from the element, not by GetExpandedItemPath.
        /// </summary>
        private void SetFileEntryOwner(XElement item, bool isInstall)
        {
            var path = fileOwnerService.GetItemPath(item);
            if (isInstall)
            {
                fileOwnerService.SetFileOwner(InventoryItem.FixesPackageId, path, item);
            }
            else
            {
                fileOwnerService.RemoveFileOwnerEntry(InventoryItem.FixesPackageId, path, item);
            }
        }

        /// <summary>
        /// Root is the root of the document holding self and stays null when self belongs to no
        /// document. The package and inventory item are read from the installation controller once,
        /// here.
        /// </summary>
        public TcInstallFiles(
            TiLogger logger,
            TiPackageInstaller installationController,
            TiStringExpander stringExpander,
            TiSystemProperties systemProperties,
            TiRetryService retryService,
            TiFileDuplicateResolver duplicateResolver,
            TiFileAttributePropagator attributePropagator,
            TiDirectoryExpander directoryExpander,
            TiFileEnumerator fileEnumerator,
            TiInstallationAbortSupport installationAbortSupport,
            TiFileOwnerService fileOwnerService,
            XElement self,
            IFileWrap fileWrap,
            IDirectoryWrap directoryWrap,
            TcBackwardCompatibility backwardCompatibility)
            : base(logger, installationController, stringExpander, self)
        {
            this.systemProperties = systemProperties;
            this.retryService = retryService;
            this.duplicateResolver = duplicateResolver;
            this.attributePropagator = attributePropagator;
            this.directoryExpander = directoryExpander;
            this.fileEnumerator = fileEnumerator;
            this.installationAbortSupport = installationAbortSupport;
            this.fileOwnerService = fileOwnerService;
            Root = self.Document?.Root;
            this.fileWrap = fileWrap;
            this.directoryWrap = directoryWrap;
            this.package = InstallationController.Package;
            this.InventoryItem = installationController.InventoryItem;
            this.backwardCompatibility = backwardCompatibility;
        }

        /// <summary>
        /// Root of the action document; every pass looks up its Directories child.
        /// </summary>
        private XElement Root { get; }

        /// <summary>
        /// Its IsFixPackage value decides whether the fix package paths are taken in each pass.
        /// </summary>
        private TcInventoryItem InventoryItem { get; set; }

        /// <summary>
        /// Runs the removal pass and then the install pass in Install mode. The wrapped callback
        /// checks for an abort before forwarding each progress report, so an abort surfaces as an
        /// exception between items; abort support is switched off in finally either way.
        /// </summary>
        public override void Execute(Action<double, string> progressCallback)
        {
            var handleAbort = new Action<double, string>(
                (d, s) =>
                    {
                        this.installationAbortSupport.ThrowIfAborted();
                        progressCallback(d, s);
                    });
            this.installationAbortSupport.Enable();
            try
            {
                RemoveItems(Mode.Install, handleAbort);
                InstallItems(Mode.Install, handleAbort);
            }
            finally
            {
                this.installationAbortSupport.Disable();
            }
        }

        /// <summary>
        /// Turns this run's flags into lasting state on every element under Directories and deletes
        /// backups no longer needed. Because the removal check runs last, an element flagged both
        /// as installed and as removed in this run ends with neither Installed nor Created.
        /// </summary>
        public void Commit()
        {
            Logger.Info("Running commit actions");

            // ReSharper disable once PossibleNullReferenceException
            var directoryElement = Root.Element("Directories");

            if (directoryElement == null)
            {
                Logger.Debug("No Directories tag, nothing to commit.");
                return;
            }

            foreach (var item in directoryElement.Descendants())
            {
                if (item.Attribute("InstalledInThisRun").AsBoolean(false))
                {
                    item.SetAttributeValue("Installed", "True");
                    item.SetAttributeValue("InstalledInThisRun", null);
                }

                if (item.Attribute("CreatedInThisRun").AsBoolean(false))
                {
                    item.SetAttributeValue("Created", "True");
                    item.SetAttributeValue("CreatedInThisRun", null);
                }

                if (item.Attribute("RemovedInThisRun").AsBoolean(false))
                {
                    item.SetAttributeValue("Installed", null);
                    item.SetAttributeValue("Created", null);
                    item.SetAttributeValue("RemovedInThisRun", null);
                }

                // For a fix package only the FixBackup file is deleted and any Backup attribute
                // stays; for other packages the Backup file goes.
                DeleteBackupFile(item, InventoryItem.IsFixPackage);
            }
        }

        /// <summary>
        /// Same two passes as Execute in Uninstall mode: committed items are removed, and for fix
        /// packages backed-up files are restored. No abort wrapper is used here.
        /// </summary>
        public void Uninstall(Action<double, string> progressCallback)
        {
            RemoveItems(Mode.Uninstall, progressCallback);
            InstallItems(Mode.Uninstall, progressCallback);
        }

        /// <summary>
        /// Undoes the current run: items created or installed in this run are removed first, then
        /// removed items are restored from backup or recreated.
        /// </summary>
        public override void Rollback(Action<double, string> progressCallback)
        {
            RemoveItems(Mode.Rollback, progressCallback);
            InstallItems(Mode.Rollback, progressCallback);
        }

        /// <summary>
        /// Prepares the Directories tree for the later passes; each step reads what the one before
        /// it wrote. A missing Directories element is created so the remaining steps always have a
        /// tree to work on.
        /// </summary>
        public override void PerformCosting()
        {
            var isPatch = CheckIfPatch();

            var directoryElement = Root.Element("Directories");
            if (directoryElement == null)
            {
                directoryElement = new XElement("Directories");
                Root.Add(directoryElement);
            }

            var costingStartTime = DateTime.UtcNow;

            Logger.Trace("Performing file costing");

            // If this is an upgrade, make sure all things removed in the old version are also removed in the new one.
            if (systemProperties.IsUpgrade || systemProperties.IsDowngrade)
            {
                // With isPatch the previous version's entries keep their own conditions instead of
                // being forced to False.
                MergeUpgradeItems(directoryElement, isPatch);
            }

            // Names are expanded first, so the services called next see resolved paths.
            ExpandPropertiesInPaths(directoryElement);
            directoryExpander.ExpandDirectories(directoryElement);

            Logger.Debug($"Use trailing Backslash Compatibility mode: {backwardCompatibility.IsTrailingBackslashCompatibilityEnabled}");
            fileEnumerator.EnumerateFiles(
                directoryElement,
                InstallationController.Package,
                StringExpander,
                Properties,
                backwardCompatibility.IsTrailingBackslashCompatibilityEnabled);

            // Conditions are reduced to True or False before attributes are propagated and
            // duplicates resolved, and before sizes are summed, since CalculateTotalSize skips
            // elements whose condition fails.
            EvaluateConditions(directoryElement);
            attributePropagator.PropagateAttributes(directoryElement);
            duplicateResolver.ResolveDuplicates(directoryElement);

            // For example a total of 1 GiB keeps 16 bits, so a 1,000,000-byte file costs 1,000,000
            // >> 16, which is 15, plus 1, giving 16.
            var totalSize = CalculateTotalSize(directoryElement);
            var costFactorBits = CalculateCostFactorBits(totalSize);
            Logger.Trace("Size-to-cost bits: {0}", costFactorBits);

            CalculateFileCosts(directoryElement, costFactorBits);
            // The total sums every Cost attribute in the tree, conditional or not.
            Cost = CalculateTotalCost(directoryElement);

            var costingEndTime = DateTime.UtcNow;

            var costingTime = costingEndTime - costingStartTime;
            Logger.Trace("File costing complete. Elapsed time {0} ms.", costingTime.TotalMilliseconds);
        }

        /// <summary>
        /// Runs once per tree: the Expanded mark on Directories stops a second run, and the mark on
        /// each element skips entries merged from the previous version that were expanded back
        /// then.
        /// </summary>
        private void ExpandPropertiesInPaths(XElement directoriesElement)
        {
            if (directoriesElement.Attribute("Expanded").AsBoolean())
            {
                return;
            }

            bool IsExpandableAttribute(XElement x)
            {
                return x.Attributes("Name").Any() && !x.Attribute("Expanded").AsBoolean();
            }

            foreach (var nameAttribute in directoriesElement.Descendants().Where(IsExpandableAttribute))
            {
                var expandedName = StringExpander.ExpandString(nameAttribute.RequiredAttribute("Name").Value, Properties);
                // An empty expansion would drop a path segment, so it is treated as a
                // configuration error.
                if (string.IsNullOrEmpty(expandedName))
                {
                    throw new TcConfigurationError("Path resolves to empty value");
                }

                nameAttribute.RequiredAttribute("Name").Value = expandedName;
                nameAttribute.SetAttributeValue("Expanded", "True");
            }

            directoriesElement.SetAttributeValue("Expanded", "True");
        }

        /// <summary>
        /// A missing Summary element throws through RequiredElement.
        /// </summary>
        private bool CheckIfPatch() => Root.RequiredElement("Summary").Element("IsPatch").AsBoolean();

        /// <summary>
        /// Resolves every Condition that is not already the literal True or False in any case,
        /// writes back True or False and keeps the expression in OriginalCondition. A second run
        /// leaves the tree unchanged because the results are literals.
        /// </summary>
        void EvaluateConditions(XElement root)
        {
            // Make a copy because we can't modify the attribute list during iteration
            foreach (var item in root.Descendants().ToList())
            {
                var condition = (string)item.Attribute("Condition");
                if (condition == null ||
                    string.Equals(condition, "False", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(condition, "True", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                item.SetAttributeValue("OriginalCondition", condition);
                item.SetAttributeValue("Condition", StringExpander.ExpandBool(condition, Properties).ToString(CultureInfo.InvariantCulture));
            }
        }


        /// <summary>
        /// If something existed in the previous setup but this version isn't installing anything to that location,
        /// this'll cause it to be removed.
        /// </summary>
        void MergeUpgradeItems(XElement parentElement, bool isPatch)

        {
            Logger.Info("Upgrade detected. Merging the previous version's files into ours.");

            // Copies each top-level entry of the previous Directories so the previous metadata
            // itself is not changed; a copy without its own Expanded mark takes the one from the
            // previous Directories element, which may be absent.
            var previousDirectories = systemProperties.PreviousMetadata.Elements("Directories").Elements().Select(
                e =>
                    {
                        var copy = new XElement(e);
                        if (copy.Attribute("Expanded") == null)
                        {
                            copy.SetAttributeValue("Expanded", e.Parent.Attribute("Expanded")?.Value);
                        }
                        return copy;
                    }).ToList();

            // Removes TEMP_FILES element in previous file entry for update (fileOwnerService saves it internally but
            // this compensates transplant of file item to the actual update version)
            bool removed;
            // Each removal changes the collection being walked, so the walk stops and starts again
            // until a full pass finds no TEMP_FILES entry. A top-level match is dropped from the
            // list and a nested one is detached from its parent copy.
            do
            {
                removed = false;
                foreach (var directory in previousDirectories.DescendantsAndSelf())
                {
                    if (string.Equals(directory.Attribute("Id").AsString(), "TEMP_FILES", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!previousDirectories.Remove(directory))
                        {
                            directory.Remove();
                        }
                        removed = true;
                        break;
                    }
                }
            } while (removed);

            foreach (var directory in previousDirectories.DescendantsAndSelf())
            {
                // Stuff disappears
                if (!isPatch)
                {
                    // An old entry the new version no longer lists thus carries Condition False,
                    // so if it was Installed and stays in the tree, the Install pass removes it.
                    directory.SetAttributeValue("Condition", "False");
                }

                // Stuff is installed from the new package, not the old one.
                directory.SetAttributeValue("Source", null);
                directory.SetAttributeValue("Overwrite", null);
            }

            // Every descendant takes its top-level copy's Expanded value, which
            // ExpandPropertiesInPaths then uses to skip or expand it; a null value removes the
            // attribute.
            foreach (var item in previousDirectories)
            {
                foreach (var d in item.Descendants())
                {
                    d.SetAttributeValue("Expanded", item.Attribute("Expanded")?.Value);
                }
            }

            // Conflicts will be resolved later, in FileDuplicateResolver
            parentElement.AddFirst(previousDirectories);
        }

        /// <summary>
        /// Sums Size over the subtree, skipping any subtree whose element fails CheckCondition; a
        /// missing Size counts as zero.
        /// </summary>
        ulong CalculateTotalSize(XElement element)
        {
            if (!CheckCondition(element))
            {
                return 0;
            }

            var total = element.Attribute("Size").AsUInt64(0UL);

            return element.Elements().Aggregate(total, (current, child) => current + CalculateTotalSize(child));
        }

        /// <summary>
        /// Adds up every Cost attribute with no condition check, so excluded entries still count
        /// once CalculateFileCosts gave them a cost.
        /// </summary>
        int CalculateTotalCost(XElement element)
        {
            var total = element.Attribute("Cost").AsInt32(0);
            return element.Elements().Aggregate(total, (current, child) => current + CalculateTotalCost(child));
        }

        /// <summary>
        /// Picks the smallest shift, at least 16, for which totalSize &gt;&gt; (bits - 1) fits in
        /// int.MaxValue, so the shifted total stays at most about half of int.MaxValue and leaves
        /// room for the 1 added per file. For 2^50 bytes this gives 21.
        /// </summary>
        int CalculateCostFactorBits(ulong totalSize)
        {
            var bits = 16;
            while ((totalSize >> (bits - 1)) > int.MaxValue)
            {
                ++bits;
            }
            return bits;
        }

        /// <summary>
        /// Writes a Cost only on elements that have a Size attribute, so a Size of 0 still costs 1
        /// while an element with no Size gets no Cost.
        /// </summary>
        void CalculateFileCosts(XElement element, int costFactorBits)
        {
            var sizeAttribute = element.Attribute("Size");
            var cost = SizeToCost(sizeAttribute.AsUInt64(0UL), costFactorBits);
            if (sizeAttribute != null)
            {
                element.SetAttributeValue("Cost", cost.ToString(CultureInfo.InvariantCulture));
            }

            foreach (var child in element.Elements())
            {
                CalculateFileCosts(child, costFactorBits);
            }
        }

        /// <summary>
        /// Adding 1 keeps every sized entry at a cost of at least 1; with 16 bits any file below
        /// 65,536 bytes costs 1.
        /// </summary>
        int SizeToCost(ulong size, int costFactorBits)
        {
            return (int)((size >> costFactorBits) + 1UL);
        }

        /// <summary>
        /// Joins the Name values of the enclosing Directory elements from outermost to innermost,
        /// then the item's own Name. For Directory C: holding Directory App holding File a.dll the
        /// result is C:\App\a.dll.
        /// </summary>
        string GetExpandedItemPath(XElement item)
        {
            return MyPathCombine(
                item.Ancestors("Directory").Attributes("Name").Select(a => a.Value).Reverse().Aggregate(string.Empty, MyPathCombine),
                item.RequiredAttribute("Name").Value);
        }

        /// <summary>
        /// A bare drive such as C: gets a backslash first, since Path.Combine("C:", "App") gives
        /// the drive-relative C:App. An empty path1 or a rooted path2 is left to Path.Combine,
        /// which then returns path2.
        /// </summary>
        internal static string MyPathCombine(string path1, string path2)
        {
            if (path1.Length == 2 && path1[1] == ':')
            {
                path1 += "\\";
            }

            return Path.Combine(path1, path2);
        }

        /// <summary>
        /// Walks in reverse document order so files and subdirectories come before the directory
        /// holding them, letting RemoveDirectory find it empty. Elements inside a TEMP_FILES entry
        /// are skipped.
        /// </summary>
        void RemoveItems(Mode mode, Action<double, string> progressCallback)
        {
            progressCallback(0, "Removing files");

            var directoryElement = Root.Element("Directories");

            if (directoryElement == null)
            {
                Logger.Debug("No Directories tag, no files to remove.");
                return;
            }

            foreach (var item in directoryElement.Descendants().Where(x => !ShouldIgnore(x)).Reverse())
            {
                if (ShouldRemove(item, mode))
                {
                    switch (GetElementType(item))
                    {
                        case ElementType.Directory:
                            RemoveDirectory(item, mode);
                            // continue skips the progress report, so directories add nothing to
                            // progress.
                            continue;

                        case ElementType.File:
                        case ElementType.Shortcut:
                            // Fix packages back up and delete on install and restore on uninstall;
                            // in Rollback they do nothing here and are restored by the install
                            // pass.
                            if (InventoryItem.IsFixPackage)
                            {
                                if (mode == Mode.Install)
                                {
                                    Logger.Info("Deleting file because of explicitly specified in fix-installation.");
                                    BackupFile(item, mode);
                                    RemoveFile(item, mode);
                                } else if(mode == Mode.Uninstall)
                                {
                                    Logger.Info("Restoring files because of fix-uninstallation.");
                                    SetFileEntryOwner(item, false);
                                    RestoreFile(item, mode, true);
                                }
                            } else
                            {
                                // A normal package takes over ownership and backs up before
                                // deleting only in Install mode; Uninstall and Rollback simply
                                // delete.
                                if (mode == Mode.Install)
                                {
                                    TakeOverFile(item);
                                }
                                if (mode == Mode.Install)
                                {
                                    BackupFile(item, mode);
                                }
                                RemoveFile(item, mode);
                            }
                            break;

                        default:
                            throw new InvalidEnumArgumentException("type");
                    }

                    // The item's Cost is reported as the progress amount; entries without Cost
                    // report 0.
                    progressCallback(item.Attribute("Cost").AsInt32(0), null);
                }
            }
        }

        /// <summary>
        /// Walks in document order so each directory is created before its contents. Install places
        /// content, Rollback restores it, and Uninstall only restores backed-up files for fix
        /// packages.
        /// </summary>
        void InstallItems(Mode mode, Action<double, string> progressCallback)
        {
            progressCallback(0, "Installing new files");

            var directoryElement = Root.Element("Directories");

            if (directoryElement == null)
            {
                Logger.Debug("No Directories tag, no files to install.");
                return;
            }

            foreach (var item in directoryElement.Descendants().Where(x => !ShouldIgnore(x)))
            {
                if (ShouldInstall(item, mode))
                {
                    switch (GetElementType(item))
                    {
                        case ElementType.Directory:
                            // In Rollback this recreates directories removed in this run, without
                            // marking them.
                            InstallDirectory(item, mode);
                            break;

                        case ElementType.File:
                            switch (mode)
                            {
                                case Mode.Install:
                                    // Ownership is settled and the old content backed up before
                                    // InstallFile overwrites it, so a rollback can copy the backup
                                    // back.
                                    bool? isFixPackage = InventoryItem?.IsFixPackage;
                                    if (isFixPackage != null && isFixPackage.Value)
                                    {
                                        SetFileEntryOwner(item, true);
                                    } else
                                    {
                                        TakeOverFile(item);
                                    }
                                    BackupFile(item, mode);
                                    InstallFile(item, mode, InventoryItem?.IsFixPackage ?? false);
                                    break;
                                case Mode.Rollback:
                                    // For a fix package the restore prefers FixBackup and deletes
                                    // files that had no backup; the ownership entry is dropped
                                    // afterwards.
                                    if (InventoryItem?.IsFixPackage ?? false)
                                    {
                                        RestoreFile(item, mode, true);
                                        SetFileEntryOwner(item, false);
                                    } else
                                    {
                                        // A normal package restores only from Backup; a file first
                                        // installed in this run was already deleted by the removal
                                        // pass.
                                        RestoreFile(item, mode, false);
                                    }
                                    
                                    break;
                                case Mode.Uninstall:
                                    // Reached only when ShouldInstall found a Backup attribute on
                                    // an item of a fix package.
                                    if (InventoryItem?.IsFixPackage ?? false) 
                                    {
                                        RestoreFile(item, mode, true);
                                    }
                                    break;
                            }
                            progressCallback(item.Attribute("Cost").AsInt32(0), null);
                            break;

                        // Shortcuts follow the file steps, but InstallShortcut takes no fix flag
                        // and Rollback restores from Backup only, whatever the package type.
                        case ElementType.Shortcut:
                            switch (mode)
                            {
                                case Mode.Install:
                                    bool? isFixPackage = InventoryItem?.IsFixPackage;
                                    if(isFixPackage != null && isFixPackage.Value)
                                    {
                                        SetFileEntryOwner(item, true);
                                    }
                                    else
                                    {
                                        TakeOverFile(item);
                                    }
                                    
                                    if (mode == Mode.Install)
                                    {
                                        BackupFile(item, mode);
                                    }
                                    InstallShortcut(item, mode);
                                    break;
                                case Mode.Rollback:
                                    RestoreFile(item, mode, false);
                                    if (InventoryItem?.IsFixPackage ?? false)
                                    {
                                        SetFileEntryOwner(item, false);
                                    }
                                    break;
                                case Mode.Uninstall:
                                    if (InventoryItem?.IsFixPackage ?? false)
                                    {
                                        RestoreFile(item, mode, true);
                                    }
                                    break;
                            }
                            
                            progressCallback(item.Attribute("Cost").AsInt32(0), null);
                            break;

                        default:
                            throw new InvalidEnumArgumentException("type");
                    }
                }
            }
        }

        /// <summary>
        /// True for an element that is, or lies inside, an entry whose Id is exactly TEMP_FILES;
        /// this comparison is case-sensitive.
        /// </summary>
        bool ShouldIgnore(XElement item) => item.AncestorsAndSelf().Any(x => string.Equals(x.Attribute("Id").AsString(), "TEMP_FILES", StringComparison.Ordinal));

        /// <summary>
        /// Install removes committed items whose condition now fails, Uninstall removes every
        /// committed item, and Rollback removes only what this run created or installed.
        /// </summary>
        bool ShouldRemove(XElement item, Mode mode)
        {
            var type = GetElementType(item);
            switch (mode)
            {
                case Mode.Install:
                    switch (type)
                    {
                        case ElementType.Directory:
                            return WasCreated(item) && !CheckConditionRecursive(item);

                        case ElementType.File:
                        case ElementType.Shortcut:
                            return WasInstalled(item) && !CheckConditionRecursive(item);

                        default:
                            throw new InvalidEnumArgumentException("type");
                    }

                case Mode.Uninstall:
                    switch (type)
                    {
                        case ElementType.Directory:
                            return WasCreated(item);

                        case ElementType.File:
                        case ElementType.Shortcut:
                            return WasInstalled(item);

                        default:
                            throw new InvalidEnumArgumentException("type");
                    }

                case Mode.Rollback:
                    switch (type)
                    {
                        case ElementType.Directory:
                            return WasCreatedInThisRun(item);

                        case ElementType.File:
                        case ElementType.Shortcut:
                            return WasInstalledInThisRun(item);

                        default:
                            throw new InvalidEnumArgumentException("type");
                    }

                default:
                    throw new InvalidEnumArgumentException("mode");
            }
        }

        /// <summary>
        /// Install places items whose condition holds, and files only when they have a Source.
        /// Rollback reinstates directories removed in this run and files or shortcuts installed or
        /// removed in this run. Uninstall returns true only for fix packages on items with a Backup
        /// attribute.
        /// </summary>
        bool ShouldInstall(XElement item, Mode mode)
        {
            var type = GetElementType(item);

            switch (mode)
            {
                case Mode.Install:
                    switch (type)
                    {
                        case ElementType.Directory:
                        case ElementType.Shortcut:
                            return CheckConditionRecursive(item);

                        case ElementType.File:
                            return HasSource(item) && CheckConditionRecursive(item);

                        default:
                            throw new InvalidEnumArgumentException("type");
                    }

                case Mode.Rollback:
                    switch (type)
                    {
                        case ElementType.Directory:
                            return WasRemovedInThisRun(item);

                        case ElementType.File:
                        case ElementType.Shortcut:
                            return WasInstalledInThisRun(item) || WasRemovedInThisRun(item);

                        default:
                            throw new InvalidEnumArgumentException("type");
                    }

                case Mode.Uninstall:
                    if (ExistsBackupEntry(item)) {
                        if (InventoryItem?.IsFixPackage ?? false) {
                            return true;
                        }
                    }
                    return false;
            }
            return false;
        }

        /// <summary>
        /// The element name must match a member of ElementType; any other name is a configuration
        /// error, with the line number when the document was loaded with line info.
        /// </summary>
        ElementType GetElementType(XElement element)
        {
            var name = element.Name.LocalName;

            try
            {
                return name.AsEnum<ElementType>();
            }
            catch (FormatException)
            {
                var lineInfo = (IXmlLineInfo)element;

                throw new TcConfigurationError(
                    lineInfo.HasLineInfo()
                        ? $"Unsupported element found under Directories: {name} (line {lineInfo.LineNumber})"
                        : "Unsupported element found under Directories: " + name);
            }
        }

        /// <summary>
        /// Uses FixBackup for a fix package and Backup otherwise. A missing file returns early and
        /// keeps the attribute; a failed delete is only logged and the attribute is cleared anyway.
        /// </summary>
        private void DeleteBackupFile(XElement item, bool isFixPackage)
        {
            var attributeName = "Backup";
            if (isFixPackage)
            {
                attributeName = "FixBackup";
            }

            var backupFile = item.Attribute(attributeName).AsString();
            if (backupFile == null)
            {
                return;
            }

            var backupFilePath = Path.Combine(systemProperties.RollbackFolder, backupFile);
            if (!fileWrap.Exists(backupFilePath))
            {
                return;
            }

            Logger.Debug("DeleteBackupFile: {0}", backupFilePath);

            try
            {
                fileWrap.Delete(backupFilePath);
            }
            catch (Exception)
            {
                Logger.Warn("Could not delete Backup File {0}", backupFilePath);
            }

            item.SetAttributeValue(attributeName, null);
        }

        /// <summary>
        /// Starts at 1, so the default value 0 is not a mode: ShouldRemove throws for it and
        /// ShouldInstall returns false.
        /// </summary>
        enum Mode
        {
            Install = 1,
            Uninstall = 2,
            Rollback = 3
        }

        /// <summary>
        /// Member names match the XML element names that GetElementType parses.
        /// </summary>
        enum ElementType
        {
            Directory = 1,
            File = 2,
            Shortcut = 3
        }
    }
}
