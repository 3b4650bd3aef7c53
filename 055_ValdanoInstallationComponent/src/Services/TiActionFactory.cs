/*
 * Contract for creating an action by name for a given installer, returning either a preparable or
 * an executable action bound to its configuration element.
 */
using Valdano.Installation.Component.Configuration;
using Valdano.Installation.Component.Interface;
using Valdano.Installation.Component.Interface.Actions;
using Valdano.Installation.Component.Interface.Services;
using Valdano.Installation.Interfaces.Exceptions;
using Valdano.Installation.Log;
using System.Xml.Linq;

namespace Valdano.Installation.Component.Services
{
    public interface TiActionFactory
    {
        TiPreparableAction CreatePreparableAction(string name, TiPackageInstaller installationController, XElement self);
        TiExecutableAction CreateExecutableAction(string name, TiPackageInstaller installationController, XElement self);
    }
}
