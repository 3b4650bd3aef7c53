using SystemWrapper.IO;
using SystemWrapper.Microsoft.Win32;
using Valdano.Installation.Application;
using Valdano.Installation.Component.Configuration;
using Valdano.Installation.Component.Features;
using Valdano.Installation.Component.Interface.Services;
using Valdano.Installation.Component.Services;
using Valdano.Installation.Component.Wrappers;
using Valdano.Installation.Configuration;
using Valdano.Installation.DependencyResolver;
using Valdano.Installation.Interfaces.Package;
using Valdano.Installation.Interfaces.Services;
using Valdano.Installation.Interfaces.Services.Inventory;
using Valdano.Installation.Log;
using Valdano.Installation.Package;
using Valdano.Wrappers.System.Win32;

namespace Valdano.Installation.Component
{
    /// <summary>
    /// Binds the services of the package installer in the host's container. The host binds
    /// its TiLogger first; services that only Windows has (the service control manager) are
    /// bound by the host for its platform.
    /// </summary>
    public static class TcComponentModule
    {
        public static TcContainer Register(TcContainer container)
        {
            var inventory = new TcInventoryService();
            var owners = new TcOwnerService(inventory);
            container
                .BindInstance<TiInventoryService>(inventory)
                .BindInstance<TiInstallStateReader>(inventory)
                .BindInstance<TiInstallStateWriter>(inventory)
                .BindInstance<TiUifPackageSizeCalculator>(inventory)
                .BindInstance<TiFileOwnerService>(owners)
                .BindInstance<TiRegistryOwnerService>(owners)
                .BindInstance<TiServiceOwnerService>(owners)
                .BindInstance<TiEnvironmentVariableOwnerService>(owners)
                .Bind<TiDependencyResolver, TcDependencyResolver>(true)
                .Bind<TiVersionMatcher, TcVersionMatcher>(true)
                .Bind<TiStringExpander, TcStringExpander>(true)
                .Bind<TiUserDialogMediator, TcUserDialogMediator>(true)
                .Bind<TiSourceResolver, TcSourceResolver>(true)
                .Bind<TiAssemblyResolver, TcAssemblyResolver>(true)
                .Bind<TiPackageFactory, TcPackageFactory>(true)
                .Bind<TiConfigurationManager, TcConfigurationManager>(true)
                .Bind<TiPropertyService, TcPropertyService>()
                .BindFactory<TiSystemProperties>(() => new TcSystemProperties(new TcPropertyService()))
                .Bind<IFileWrap, FileWrap>(true)
                .Bind<IDirectoryWrap, DirectoryWrap>(true)
                .Bind<IRegistryWrap, RegistryWrap>(true)
                .Bind<IRegistryKey, TcRegistryKey>(true)
                .Bind<TiPersistenceManager, TcPersistenceManager>(true)
                .Bind<TiPackageHistoryService, TcPackageHistoryService>(true)
                .Bind<TiFixPackageInstallationOrderService, TcFixPackageInstallationOrderService>(true)
                .Bind<TiPropertyFromFileLoader, TcPropertyFromFileLoader>(true)
                .Bind<TiInstallationAbortSignal, TcInstallationAbortSignal>(true)
                .Bind<TiInstallationAbortSupport, TcInstallationAbortSupport>()
                .Bind<TiRetryService, TcRetryService>(true)
                .Bind<TiFileEnumerator, TcFileEnumerator>(true)
                .Bind<TiDirectoryExpander, TcDirectoryExpander>(true)
                .Bind<TiProcessKiller, TcProcessKiller>(true)
                .Bind<TiFirewall, TcFirewall>(true)
                .Bind<TiNetwork, TcNetwork>(true)
                .Bind<TiRestartManager, TcRestartManager>()
                .Bind<TiFileDuplicateResolver, TcFileDuplicateResolver>(true)
                .Bind<TiRegistryDuplicateResolver, TcRegistryDuplicateResolver>(true)
                .Bind<TiFileAttributePropagator, TcFileAttributePropagator>(true)
                .Bind<TiRegistryAttributePropagator, TcRegistryAttributePropagator>(true)
                .Bind<TiSqlWrapper, TcSqlWrapper>(true)
                .Bind<TiServiceController, TcServiceController>(true)
                .Bind<TiUserRightsUtility, TcUserRightsUtility>(true)
                .Bind<TcBackwardCompatibility, TcBackwardCompatibility>(true)
                .Bind<TcRebootFeature, TcRebootFeature>(true)
                .Bind<TiConfigurationFactory, TcConfigurationFactory>(true)
                .Bind<TiConfigurationReader, TcComponentConfigurationReader>(true)
                .Bind<TiActionFactory, TcActionFactory>(true)
                .Bind<TiCustomActionFactory, TcCustomActionFactory>(true)
                .Bind<TiInstallerFactory, TcInstallerFactory>(true)
                .Bind<TiMultiPackageInstaller4, TcDependencyResolvingInstaller>(true);
            return container;
        }
    }
}
