/*
 * Keeps the attributes a file had when the object was created so they can be cleared and later put
 * back around a write. When the file did not exist at construction the path stays null, and
 * File.Exists(null) is false, so every method then does nothing. SetNormal and RestoreAttributes
 * act only while ignoring read-only files is enabled, which the constructor or
 * QueryOverwriteReadonlyFlag sets.
 */
using System.IO;
using Valdano.Installation.Interfaces;
using Valdano.Installation.Interfaces.Services;
using Valdano.Installation.UserInterface.Properties;

namespace Valdano.Installation.Component.Services
{
    internal class TcFileAttributesBackup
    {

        readonly TiUserDialogMediator userDialogMediator;
        readonly FileAttributes attributes;
        readonly string filePath;
        bool isIgnoreReadOnlyEnabled;

        public TcFileAttributesBackup(string filePath, TiUserDialogMediator userDialogMediator, bool isIgnoreReadOnlyEnabled)
        {
            this.userDialogMediator = userDialogMediator;
            this.isIgnoreReadOnlyEnabled = isIgnoreReadOnlyEnabled;
            if (File.Exists(filePath))
            {
                this.filePath = filePath;
                attributes = File.GetAttributes(filePath);
            }
        }

        public void SetNormal()
        {
            if (File.Exists(filePath) && isIgnoreReadOnlyEnabled)
            {                
                File.SetAttributes(filePath, FileAttributes.Normal);
            }
        }

        public void RestoreAttributes()
        {
            if (File.Exists(filePath) && isIgnoreReadOnlyEnabled)
            {
                // Writes back the attributes captured in the constructor, overwriting any
                // attribute changes made since then.
                File.SetAttributes(filePath, attributes);
            }
        }

        public void QueryOverwriteReadonlyFlag()
        {
            if (File.Exists(filePath) && (new FileInfo(filePath)).IsReadOnly && !isIgnoreReadOnlyEnabled)
            {
                TeUserInteractionResult resultState = userDialogMediator.MessageBox(Resources.Access_Denied, string.Format(Resources.ReadOnly_Message, filePath), filePath, TeUserInteractionChoices.NoToAll, TeMessageBoxIcons.Question);
                // Only a NoToAll answer turns the flag on; any other answer leaves it off.
                isIgnoreReadOnlyEnabled = resultState == TeUserInteractionResult.NoToAll;
            }
        }
    }
}
