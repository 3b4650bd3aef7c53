using System;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Valdano.Installation.Application;
using Valdano.Installation.Component.Configuration;
using Valdano.Installation.Component.Interface;
using Valdano.Installation.Component.Interface.Actions;
using Valdano.Installation.Component.Interface.Services;
using Valdano.Installation.Component.Services;
using Valdano.Installation.Interfaces.Exceptions;
using Valdano.Installation.Interfaces.Package;
using Valdano.Installation.Interfaces.Services;
using Valdano.Installation.Interfaces.Services.Inventory;

namespace Valdano.Installation.Component
{
    /// <summary>Creates the action class marked [TcAction(name)] for a script element.</summary>
    internal class TcActionFactory : TiActionFactory
    {
        private readonly TcContainer container;

        public TcActionFactory(TcContainer container)
        {
            this.container = container;
        }

        private T Create<T>(string name, TiPackageInstaller installationController, XElement self)
        {
            var type = typeof(TcActionFactory).Assembly.GetTypes()
                .FirstOrDefault(t => !t.IsAbstract && typeof(T).IsAssignableFrom(t)
                    && t.GetCustomAttributes(typeof(TcActionAttribute), false).OfType<TcActionAttribute>().Any(a => a.Name == name));
            if (type == null)
                throw new TcConfigurationError(string.Format("Unknown action {0} (line {1})", name, ((System.Xml.IXmlLineInfo)self).LineNumber));
            // The installer's own system properties and properties are the ones of its scope.
            return (T)container.Create(type, installationController, self, installationController.SystemProperties, installationController.Properties);
        }

        public TiPreparableAction CreatePreparableAction(string name, TiPackageInstaller installationController, XElement self)
        {
            return Create<TiPreparableAction>(name, installationController, self);
        }

        public TiExecutableAction CreateExecutableAction(string name, TiPackageInstaller installationController, XElement self)
        {
            return Create<TiExecutableAction>(name, installationController, self);
        }
    }

    /// <summary>Creates a custom action class from a package with the installer's services.</summary>
    internal class TcCustomActionFactory : TiCustomActionFactory
    {
        private readonly TcContainer container;

        public TcCustomActionFactory(TcContainer container)
        {
            this.container = container;
        }

        public TiCustomAction CreateCustomAction(Type customActionType, TiPackageInstaller installationController, XElement self)
        {
            return (TiCustomAction)container.Create(customActionType, installationController, self, installationController.SystemProperties, installationController.Properties);
        }
    }

    internal class TcConfigurationFactory : TiConfigurationFactory
    {
        public TcConfiguration CreateConfiguration(XElement element)
        {
            return new TcConfiguration(element);
        }
    }

    /// <summary>Creates the installer for a package kind, each with its own properties.</summary>
    internal class TcInstallerFactory : TiInstallerFactory
    {
        private readonly TcContainer container;

        public TcInstallerFactory(TcContainer container)
        {
            this.container = container;
        }

        private TiPackageInstaller Create(Type type, params object[] arguments)
        {
            var properties = new TcPropertyService();
            var systemProperties = new TcSystemProperties(properties);
            return (TiPackageInstaller)container.Create(type, arguments.Concat(new object[] { properties, systemProperties }).ToArray());
        }

        public TiPackageInstaller GetUifInstaller(TiPackage package, bool resuming = false) => Create(typeof(TcUifPackageInstaller), package, resuming);
        public TiPackageInstaller GetUifInstaller(TcInventoryItem item) => Create(typeof(TcUifPackageInstaller), item);
        public TiPackageInstaller GetMsiInstaller(TiPackage package) => Create(typeof(TcMsiPackageInstaller), package);
        public TiPackageInstaller GetMsiInstaller(TcInventoryItem item) => Create(typeof(TcMsiPackageInstaller), item);
        public TiPackageInstaller GetExeInstaller(TiPackage package) => Create(typeof(TcExePackageInstaller), package);
        public TiPackageInstaller GetExeInstaller(TcInventoryItem item) => Create(typeof(TcExePackageInstaller), item);
    }
}
