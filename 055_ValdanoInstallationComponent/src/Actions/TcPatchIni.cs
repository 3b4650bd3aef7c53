/*
 * Writes section and key values into an INI file through the Win32 WritePrivateProfileString call,
 * with rollback based on a backup copy. Execute lets TcFileAttributesBackup handle the read-only
 * flag and then expands the text in the action's child XML. Next it copies the existing file into
 * the rollback folder under a random name stored in the Backup attribute, applies each Write child
 * whose condition holds, and restores the file attributes. Rollback copies that backup over the
 * destination and Commit deletes it. Both read the Backup attribute that Execute set, and both
 * return early when it is empty or the backup file is gone.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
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
    [TcAction("PatchIni")]
    public class TcPatchIni : TcExecutableAction, TiCommittableAction
    {
        /// <summary>
        /// Returns zero on failure; SetLastError lets ApplyWrite read the cause with
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        private static extern int WritePrivateProfileString(string section, string key, string val, string filePath);

        private readonly TiSystemProperties systemProperties;
        private readonly TiUserDialogMediator userDialogMediator;

        public TcPatchIni(TiLogger logger, TiPackageInstaller installationController, TiStringExpander stringExpander,
            TiSystemProperties systemProperties, TiUserDialogMediator userDialogMediator, XElement self)
            : base(logger, installationController, stringExpander, self)
        {
            this.systemProperties = systemProperties;
            this.userDialogMediator = userDialogMediator;
        }

        public override void Execute(Action<double, string> progressCallback)
        {
            var destination = GetExpandedAttribute("Destination", true);
            // IgnoreReadOnly is optional and read as false when absent; it is passed on to
            // TcFileAttributesBackup.
            bool ignoreReadOnly = GetAttribute("IgnoreReadOnly", false).AsBoolean(false);

            var fileAttributesBackup = new TcFileAttributesBackup(destination, userDialogMediator, ignoreReadOnly);
            fileAttributesBackup.QueryOverwriteReadonlyFlag();
            fileAttributesBackup.SetNormal();

            // Rewrites text, comments and attributes of all nodes below the action element in
            // place, before the backup and the writes. The action element's own attributes are not
            // among its descendant nodes and are expanded when read through GetExpandedAttribute.
            ExpandNode(Self);
            // CreateBackupCopy returns null when the destination does not exist yet, and setting
            // null removes the attribute, which Rollback and Commit then treat as "no backup".
            Self.SetAttributeValue("Backup", CreateBackupCopy(destination));

            // Operations run in document order, and a child whose condition fails is skipped.
            foreach (var operation in Self.Elements().Where(CheckCondition))
            {
                ApplyOperation(destination, operation);
            }

            // Reached only when every write succeeded.
            fileAttributesBackup.RestoreAttributes();
        }

        public override void Rollback(Action<double, string> progressCallback)
        {
            var destination = GetExpandedAttribute("Destination", true);
            var backup = GetExpandedAttribute("Backup", false);

            if (CompatibilityHelpers.TcString.IsNullOrWhiteSpace(backup))
            {
                Logger.Debug("For File " + destination + " was no backup created. Skip Rollback");
                return;
            }

            // The attribute holds only the file name, so the folder must match the RollbackFolder
            // used when the copy was made in CreateBackupCopy.
            string backupFilePath = Path.Combine(systemProperties.RollbackFolder, backup);
            if (!File.Exists(backupFilePath))
            {
                Logger.Warn("Backup " + backupFilePath + " is missing! No rollback possible");
                return;
            }

            // Read-only handling is forced on here, so rollback does not depend on the
            // IgnoreReadOnly setting used during Execute.
            var fileAttributesBackup = new TcFileAttributesBackup(destination, userDialogMediator, true);
            fileAttributesBackup.QueryOverwriteReadonlyFlag();
            fileAttributesBackup.SetNormal();

            Logger.Debug("Rollback File: " + backupFilePath + " => " + destination);
            // The copy overwrites the destination, which normally still exists after Execute.
            Try(() => File.Copy(backupFilePath, destination, true));

            fileAttributesBackup.RestoreAttributes();
        }

        public void Commit()
        {
            var backup = GetExpandedAttribute("Backup", false);

            if (CompatibilityHelpers.TcString.IsNullOrWhiteSpace(backup))
            {
                Logger.Debug("For an ini file was no backup created. Skip Commit");
                return;
            }

            string backupFilePath = Path.Combine(systemProperties.RollbackFolder, backup);
            if (!File.Exists(backupFilePath))
            {
                Logger.Warn("Backup " + backupFilePath + " is missing! Deleting not possible");
                return;
            }

            Logger.Debug("Delete file: " + backupFilePath);
            // Errors while deleting the backup are ignored, so a failed cleanup does not fail the
            // commit.
            Try(() => File.Delete(backupFilePath), TeIgnoreErrors.All);
        }

        private void ExpandNode(XElement node)
        {
            foreach (var n in node.DescendantNodes())
            {
                switch (n)
                {
                    case XText assignment:
                        assignment.Value = StringExpander.ExpandString(assignment.Value, Properties);
                        break;

                    case XComment comment:
                        comment.Value = StringExpander.ExpandString(comment.Value, Properties);
                        break;

                    case XElement element:
                        foreach (var attribute in element.Attributes())
                        {
                            attribute.Value = StringExpander.ExpandString(attribute.Value, Properties);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Write is the only supported operation, and any other child name is a configuration
        /// error. Because operations run in order, the error is raised only after earlier writes
        /// have already been applied.
        /// </summary>
        private void ApplyOperation(string destination, XElement operation)
        {
            switch (operation.Name.LocalName)
            {
                case "Write":
                    ApplyWrite(destination, operation);
                    break;

                default:
                    throw new TcConfigurationError("PatchIni does not support operation \"" + operation.Name.LocalName + '\"');
            }
        }

        private void ApplyWrite(string destination, XElement operation)
        {
            // Section is required, while Key and Value may be absent. WritePrivateProfileString
            // deletes the whole section when the key is null and deletes the key when the value is
            // null.
            var section = operation.Attribute("Section")?.Value;
            if (section == null)
                throw new TcConfigurationError("\"Section\" attribute is missing");

            var key = operation.Attribute("Key")?.Value;
            var value = operation.Attribute("Value")?.Value;

            Try(() => {
                // On systems older than Vista, a read-only destination is checked here first and
                // reported as an access-denied Win32Exception.
                if (!CompatibilityHelpers.TcOperatingSystem.IsWindowsVistaOrGreater())
                {
                    var fileInfo = new FileInfo(destination);
                    if (fileInfo.IsReadOnly)
                    {
                        throw new Win32Exception("Access is denied");
                    }
                }

                if (WritePrivateProfileString(section, key, value, destination) == 0)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            });
        }

        /// <summary>
        /// Returns the backup's file name inside the rollback folder, a new GUID in "N" format (32
        /// hex digits, no dashes), or null when there is no file to back up.
        /// </summary>
        private string CreateBackupCopy(string file)
        {
            if (!File.Exists(file))
            {
                return null;
            }

            string backup = Guid.NewGuid().ToString("N");
            string backupFilePath = Path.Combine(systemProperties.RollbackFolder, backup);
            File.Copy(file, backupFilePath, true);
            return backup;
        }
    }
}
