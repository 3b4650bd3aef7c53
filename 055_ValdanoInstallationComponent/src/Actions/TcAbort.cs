/*
 * Stops the installation on purpose. Whichever phase runs it (prepare, execute or uninstall), the
 * action throws TcInstallationAbortedException, carrying the expanded Message child text when one
 * is given. Rollback does nothing, because the action changes nothing that would need undoing.
 */
using System;
using Valdano.Installation.Component.Interface;
using Valdano.Installation.Component.Interface.Actions;
using Valdano.Installation.Component.Interface.Services;
using Valdano.Installation.Interfaces.Exceptions;
using Valdano.Installation.Interfaces.Services;
using Valdano.Installation.Interfaces.XmlHelpers;
using Valdano.Installation.Log;
using System.Xml.Linq;

namespace Valdano.Installation.Component.Actions
{
    [TcAction("Abort")]
    public class TcAbort : TcExecutableAction, TiUninstallableAction, TiPreparableAction
    {
        /// <summary>
        /// The value is read from the tcix element on each access. It is null when no Message child
        /// is present, and each phase then falls back to its own fixed text.
        /// </summary>
        [TcixChildElement]
        public TcLocalizedString Message => GetLocalizedStringFromTcix("Message");

        public TcAbort(TiLogger logger,
                       TiPackageInstaller installationController,
                       TiStringExpander stringExpander,
                       XElement self)
            : base(logger, installationController, stringExpander, self)
        { }

        #region TiExecutableAction implementation

        public override void Execute(Action<double, string> progressCallback)
        {
            TcLocalizedString message = Message;
            // Placeholders in the message are expanded against the current Properties before
            // throwing, so the exception text holds resolved values.
            if (message != null)
                throw new TcInstallationAbortedException(StringExpander.ExpandString(message.ToString(), Properties));
            throw new TcInstallationAbortedException("Installation aborted by TcAbort in tcix.");
        }

        #endregion TiExecutableAction implementation

        #region TiUninstallableAction implementation

        public void Uninstall(Action<double, string> progressCallback)
        {
            TcLocalizedString message = Message;
            if (message != null)
                throw new TcInstallationAbortedException(StringExpander.ExpandString(message.ToString(), Properties));
            throw new TcInstallationAbortedException("Installation aborted by TcAbort in tcix.");
        }

        /// <summary>
        /// Empty because the action changes nothing, so there is nothing to undo.
        /// </summary>
        public override void Rollback(Action<double, string> progressCallback)
        { }

        #endregion TiUninstallableAction implementation

        #region TiPreparableAction implementation

        public void Prepare()
        {
            TcLocalizedString message = Message;
            if (message != null)
                throw new TcInstallationAbortedException(StringExpander.ExpandString(message.ToString(), Properties));
            // Unlike Execute and Uninstall, the fallback here uses the exception's parameterless
            // constructor, so no message text is passed.
            throw new TcInstallationAbortedException();
        }

        #endregion
    }

}
