/*
 * Contract for creating a custom action from its runtime Type, given the installer that runs it
 * and its configuration element.
 */
using System;
using System.Xml.Linq;
using Valdano.Installation.Component.Configuration;
using Valdano.Installation.Component.Interface;
using Valdano.Installation.Component.Interface.Actions;
using Valdano.Installation.Component.Interface.Services;
using Valdano.Installation.Log;

namespace Valdano.Installation.Component.Services
{
    public interface TiCustomActionFactory
    {
        TiCustomAction CreateCustomAction(Type customActionType, TiPackageInstaller installationController, XElement self);
    }
}
