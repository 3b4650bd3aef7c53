/*
 * Records in the prepare phase whether a file exists, storing true or false under the property
 * named by the Property attribute. The check goes through the injected IFileWrap, and an
 * IOException during the check counts as the file being absent.
 */
using System.IO;
using System.Xml.Linq;
using SystemWrapper.IO;
using Valdano.Installation.Component.Interface;
using Valdano.Installation.Component.Interface.Actions;
using Valdano.Installation.Component.Interface.Services;
using Valdano.Installation.Interfaces.Services;
using Valdano.Installation.Log;

namespace Valdano.Installation.Component.Actions
{
    [TcAction("CheckFile")]
    public class TcCheckFile : TcAction, TiPreparableAction
    {
        public TcCheckFile(TiLogger logger, TiPackageInstaller installationController,
                           TiStringExpander stringExpander,
                           XElement self, IFileWrap fileWrap)
            : base(logger, installationController, stringExpander, self)
        {
            this.fileWrap = fileWrap;
        }

        #region TiAction members

        public void Prepare()
        {
            try
            {
                // Source is expanded before the check. Property is used literally as the property
                // name, because it is read with Expand = false.
                bool exists = fileWrap.Exists(Source);
                Logger.Info("File {0} {1}", Source, exists ? "exists" : "does not exist");
                Properties.Set(Property, exists);
            }
            catch (IOException ex)
            {
                // Logged at info level, not rethrown. Other exception types are not caught here.
                Logger.Info("Got {0} while checking for file {1}: {2}", ex.GetType().Name, Source, ex.Message);
                Properties.Set(Property, false);
            }
        }

        #endregion

        #region Tcix attribute wrappers

        [TcixAttribute(Required = true)]
        public string Source => GetAttributeFromTcix<string>("Source");

        [TcixAttribute(Required = true, Expand = false)]
        public string Property => GetAttributeFromTcix<string>("Property");

        #endregion

        /// <summary>
        /// Set once in the constructor and used only by Prepare.
        /// </summary>
        private readonly IFileWrap fileWrap;
    }
}
