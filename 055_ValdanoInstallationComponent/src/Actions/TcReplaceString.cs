/*
 * Replaces literal placeholders in a text file with property-expanded values. Execute reads the
 * whole Destination file and passes its content through every Replace child element in order. It
 * then writes the content back, clearing the file's attributes beforehand and restoring them
 * afterwards. Before the write, a copy of the old file goes into the rollback folder and its name
 * is stored in the action's Backup attribute. Rollback later uses that attribute to copy the
 * original back.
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
    [TcAction("ReplaceString")]
    public class TcReplaceString : TcExecutableAction
    {
        private readonly TiPackageInstaller _installationController;
        private readonly IFileWrap _fileWrap;
        private readonly TiUserDialogMediator _userDialogMediator;

        public TcReplaceString(
            TiLogger logger,
            TiPackageInstaller installationController,
            TiStringExpander stringExpander,
            XElement self,
            IFileWrap fileWrap,
            TiUserDialogMediator userDialogMediator)
            : base (logger, installationController, stringExpander, self)
        {
            _installationController = installationController;
            _fileWrap = fileWrap;
            _userDialogMediator = userDialogMediator;
        }

        public override void Execute(Action<double, string> progressCallback)
        {
            var destination = GetExpandedAttribute("Destination");
            var isIgnoreReadOnly = GetAttribute("IgnoreReadOnly", false).AsBoolean(false);

            string fileContent = null;
            // When Try reports failure, nothing is written and no Backup attribute is set, so
            // Rollback later skips this action.
            if (!Try(() => { fileContent = ReadFile(destination); }, TeIgnoreErrors.ReadFile))
            {
                Logger.Info("The file {0} could not be read, but the error was ignored.", destination);
                return;
            }

            Logger.Info("ReplaceString: Replacing string in file {0}", destination);

            // Each Replace element sees the output of the previous one, so order matters:
            // replacing "{A}" with "{B}" and then "{B}" with "x" turns every "{A}" into "x".
            fileContent = Self.Elements("Replace")
                .Aggregate(fileContent, (current, operation) => ApplyReplace(operation, current));

            // Attributes are cleared only around the write, so a read-only file can be overwritten
            // and keeps its flags afterwards.
            var attributeBackup = new TcFileAttributesBackup(destination, _userDialogMediator, isIgnoreReadOnly);
            attributeBackup.QueryOverwriteReadonlyFlag();
            attributeBackup.SetNormal();
            WriteFile(destination, fileContent);
            attributeBackup.RestoreAttributes();

        }

        public override void Rollback(Action<double, string> progressCallback)
        {
            var destination = GetExpandedAttribute("Destination");
            var backupFileName = GetExpandedAttribute("Backup", false);
            // A blank Backup means Execute never wrote the file, or Destination did not exist
            // before the write.
            if (TcString.IsNullOrWhiteSpace(backupFileName))
            {
                Logger.Debug("For File {0} was no backup created. Skip Rollback", destination);
                return;
            }

            var backupFilePath = Path.Combine(_installationController.SystemProperties.RollbackFolder, backupFileName);
            if (!_fileWrap.Exists(backupFilePath))
            {
                Logger.Warn("Backup {0} is missing! No rollback possible", backupFilePath);
                return;
            }

            Logger.Debug("Rollback File: {0} => {1}", backupFilePath, destination);

            // This passes true where Execute passes the IgnoreReadOnly setting; the outcome of the
            // Try below is not checked, so the attribute restore runs whenever Try returns.
            var attributeBackup = new TcFileAttributesBackup(destination, _userDialogMediator, true);
            attributeBackup.QueryOverwriteReadonlyFlag();
            attributeBackup.SetNormal();
            Try(() => _fileWrap.Copy(backupFilePath, destination, true));
            attributeBackup.RestoreAttributes();
        }

        private string ApplyReplace(XElement operation, string fileContent)
        {
            if (!CheckCondition(operation))
            {
                Logger.Info("ReplaceString: Skipping Replace due to unfulfilled condition.");
                return fileContent;
            }

            // The placeholder is used verbatim and only the replacement value is expanded. A
            // missing PlaceHolder attribute leaves the content unchanged, although the log line is
            // still written.
            var position = operation.Attribute("PlaceHolder").AsString();
            var value = StringExpander.ExpandString(operation.Value, Properties);

            Logger.Info("ReplaceString: Replacing: '{0}' => '{1}'", position, value);

            if (position == null)
                return fileContent;

            // string.Replace matches ordinally and case-sensitively and replaces every occurrence;
            // an empty placeholder makes it throw ArgumentException.
            return fileContent.Replace(position, value);
        }

        private string ReadFile(string fileName)
        {
            return _fileWrap.ReadAllText(fileName);
        }

        private void WriteFile(string destination, string content)
        {
            // The backup is taken before WriteAllText overwrites the file. A null name, when the
            // file did not exist, removes the Backup attribute, so Rollback skips it.
            Self.SetAttributeValue("Backup", CreateBackupCopy(destination));
            _fileWrap.WriteAllText(destination, content);
        }

        private string CreateBackupCopy(string file)
        {
            if (!_fileWrap.Exists(file))
                return null;

            // The GUID in default format serves as the backup's file name; only this name is
            // stored, and Rollback rejoins it with RollbackFolder.
            var guid = Guid.NewGuid().ToString();
            var backupFile = Path.Combine(_installationController.SystemProperties.RollbackFolder, guid);
            _fileWrap.Copy(file, backupFile, true);
            return guid;
        }
    }
}
