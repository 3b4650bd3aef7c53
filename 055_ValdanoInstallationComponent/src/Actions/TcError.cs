/*
 * An action that always fails. Executing, uninstalling or preparing it throws an exception whose
 * text is the Message child element, expanded against the current properties, or throws an
 * Exception with no message when there is no Message child. Rollback has nothing to undo, because
 * none of these paths changes anything before it throws.
 */
using System;
using System.Xml.Linq;
using Valdano.Installation.Component.Interface;
using Valdano.Installation.Component.Interface.Actions;
using Valdano.Installation.Component.Interface.Services;
using Valdano.Installation.Interfaces.Services;
using Valdano.Installation.Interfaces.XmlHelpers;
using Valdano.Installation.Log;


namespace Valdano.Installation.Component.Actions
{
    [TcAction("Error")]
    public class TcError : TcExecutableAction, TiUninstallableAction, TiPreparableAction
    {
        public TcError(TiLogger logger, TiPackageInstaller installationController, TiStringExpander stringExpander,
                       XElement self)
            : base(logger, installationController, stringExpander, self)
        {
        }

        public override void Execute(Action<double, string> progressCallback)
        {
            TcLocalizedString message = Self.Element("Message").AsLocalizedString();
            // A Message child turns into the exception text after property expansion, so the
            // failure can report values from the installation.
            if (message != null)
            {
                throw new Exception(StringExpander.ExpandString(message.ToString(), Properties));
            }

            throw new Exception();
        }

        /// <summary>
        /// Uninstalling fails in the same way as installing, with the same message.
        /// </summary>
        public void Uninstall(Action<double, string> progressCallback)
        {
            TcLocalizedString message = Self.Element("Message").AsLocalizedString();
            if (message != null)
            {
                throw new Exception(StringExpander.ExpandString(message.ToString(), Properties));
            }

            throw new Exception();
        }

        public override void Rollback(Action<double, string> progressCallback)
        {
            // Nothing to do
        }

        /// <summary>
        /// Runs the action in the preparation step of the installation.
        /// </summary>
        public void Prepare()
        {
            TcLocalizedString message = Self.Element("Message").AsLocalizedString();
            if (message != null)
            {
                throw new Exception(StringExpander.ExpandString(message.ToString(), Properties));
            }

            throw new Exception();
        }
    }
}
