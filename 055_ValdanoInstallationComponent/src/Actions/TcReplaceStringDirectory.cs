/*
 * Applies placeholder replacement to every file in a directory that matches a search pattern.
 * Execute lists the matching files, optionally through all subdirectories. For each file it clears
 * the attributes, rewrites the content through the Replace child elements and restores the
 * attributes. Each write first backs the file up into the rollback folder and appends a File
 * record with the file name and backup name under a Files element in the action's XML. Rollback
 * walks those records and copies every backup back over its file.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using CompatibilityHelpers;
using SystemWrapper.IO;
using Valdano.Installation.Component.Interface;
using Valdano.Installation.Component.Interface.Actions;
using Valdano.Installation.Component.Interface.Services;
using Valdano.Installation.Component.Services;
using Valdano.Installation.Interfaces.Exceptions;
using Valdano.Installation.Interfaces.Services;
using Valdano.Installation.Interfaces.XmlHelpers;
using Valdano.Installation.Log;

namespace Valdano.Installation.Component.Actions
{
    [TcAction("ReplaceStringDirectory")]
    public class TcReplaceStringDirectory : TcExecutableAction
    {
        private readonly TiPackageInstaller _installationController;
        private readonly IFileWrap _fileWrap;
        private readonly IDirectoryWrap _directoryWrap;
        private readonly TiUserDialogMediator _userDialogMediator;

        public TcReplaceStringDirectory(
            TiLogger logger,
            TiPackageInstaller installationController,
            TiStringExpander stringExpander,
            IFileWrap fileWrap,
            IDirectoryWrap directoryWrap,
            XElement self,
            TiUserDialogMediator userDialogMediator)
            : base (logger, installationController, stringExpander, self)
        {
            _installationController = installationController;
            _fileWrap = fileWrap;
            _directoryWrap = directoryWrap;
            _userDialogMediator = userDialogMediator;
        }

        public override void Execute(Action<double, string> progressCallback)
        {
            var destination = GetExpandedAttribute("Destination");
            // Pattern defaults to "*.*", and Recursive, after expansion, chooses all subfolders
            // instead of the top folder only; it defaults to false.
            var pattern = GetExpandedAttribute("Pattern", false) ?? "*.*";
            var isRecursive = GetExpandedAttribute("Recursive", false).AsBoolean(false);
            var isIgnoreReadOnly = GetAttribute("IgnoreReadOnly", false).AsBoolean(false);

            var searchOption = isRecursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;

            // Files are handled one at a time, so if one throws, the earlier files are already
            // rewritten and recorded in Files for Rollback.
            foreach (var file in _directoryWrap.GetFiles(destination, pattern, searchOption))
            {
                var attributeBackup = new TcFileAttributesBackup(Path.Combine(destination, file), _userDialogMediator, isIgnoreReadOnly);
                attributeBackup.QueryOverwriteReadonlyFlag();
                attributeBackup.SetNormal();
                ReplaceInFile(file);
                attributeBackup.RestoreAttributes();
            }
        }

        private void ReplaceInFile(string destination)
        {
            string fileContent = null;
            // When Try reports failure only this file is skipped, and no File record is added for
            // it.
            if (!Try(() => { fileContent = ReadFile(destination); }, TeIgnoreErrors.ReadFile))
            {
                Logger.Info("The file {0} could not be read, but the error was ignored.", destination);
                return;
            }

            Logger.Info("ReplaceStringDirectory: Replacing string in file {0}", destination);

            // As in a single-file replace, each Replace element works on the output of the one
            // before it.
            fileContent = Self.Elements("Replace")
                              .Aggregate(fileContent, (current, operation) => ApplyReplace(operation, current));

            WriteFile(destination, fileContent);
        }

        public override void Rollback(Action<double, string> progressCallback)
        {
            var destination = GetExpandedAttribute("Destination");

            // Without a Files element, Execute wrote no file, so there is nothing to restore.
            var files = Self.Element("Files");
            if (files == null)
            {
                Logger.Debug("For Directory {0} was no backup created. Skip Rollback", destination);
                return;
            }

            // Records are restored in the order they were written, each with its attributes
            // cleared around the copy.
            foreach (var xFile in files.Elements("File"))
            {
                var attributeBackup = new TcFileAttributesBackup(xFile.Attribute("Name").Value, _userDialogMediator, true);
                attributeBackup.QueryOverwriteReadonlyFlag();
                attributeBackup.SetNormal();
                RollbackFile(xFile);
                attributeBackup.RestoreAttributes();
            }
        }

        private void RollbackFile(XElement fileBackup)
        {
            var file = fileBackup.Attribute("Name").Value;
            var backupFileName = fileBackup.Attribute("Backup").Value;
            // A record missing either value is a configuration error rather than a skip, so it
            // stops the remaining records from being restored.
            if (TcString.IsNullOrWhiteSpace(backupFileName) || TcString.IsNullOrWhiteSpace(file))
            {
                throw new TcConfigurationError("When backup element is available, Name and Backup has to be set.");
            }

            var backupFilePath = Path.Combine(_installationController.SystemProperties.RollbackFolder, backupFileName);
            if (!_fileWrap.Exists(backupFilePath))
            {
                Logger.Warn("Backup {0} is missing! No rollback possible", backupFilePath);
                return;
            }

            Logger.Debug("Rollback File: {0} => {1}", backupFilePath, file);
            // The outcome of Try is not checked, so the caller's attribute restore runs whenever
            // Try returns.
            Try(() => _fileWrap.Copy(backupFilePath, file, true));
        }

        private string ApplyReplace(XElement operation, string fileContent)
        {
            if (!CheckCondition(operation))
            {
                Logger.Info("ReplaceString: Skipping Replace due to unfulfilled condition.");
                return fileContent;
            }

            // The placeholder is used verbatim and only the value is expanded; a missing
            // PlaceHolder leaves the content unchanged.
            var position = operation.Attribute("PlaceHolder").AsString();
            var value = StringExpander.ExpandString(operation.Value, Properties);

            Logger.Info("ReplaceString: Replacing: '{0}' => '{1}'", position, value);

            if (position == null)
                return fileContent;

            return fileContent.Replace(position, value);
        }

        private string ReadFile(string fileName)
        {
            return _fileWrap.ReadAllText(fileName);
        }

        private void WriteFile(string destination, string content)
        {
            // Each written file gets its own record, and Name is the same path used for reading,
            // so Rollback copies back to exactly that path.
            var xFile = new XElement("File");
            xFile.SetAttributeValue("Name", destination);
            xFile.SetAttributeValue("Backup", CreateBackupCopy(destination));

            // The Files container is created on the first write only, so its absence tells
            // Rollback that nothing was changed.
            var files = Self.Element("Files");
            if (files == null)
            {
                Self.Add(new XElement("Files"));
                files = Self.Element("Files");
            }

            files.Add(xFile);
            // The content is overwritten only after the backup copy exists and is recorded.
            _fileWrap.WriteAllText(destination, content);
        }

        private string CreateBackupCopy(string file)
        {
            if (!_fileWrap.Exists(file))
                return null;

            // Only the GUID name is stored in the record; RollbackFile rejoins it with
            // RollbackFolder.
            var guid = Guid.NewGuid().ToString();
            var backupFile = Path.Combine(_installationController.SystemProperties.RollbackFolder, guid);
            _fileWrap.Copy(file, backupFile, true);
            return guid;
        }
    }
}
