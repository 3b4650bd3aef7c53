/*
 * Contract for getting a package installer of one of three kinds, UIF, MSI or EXE, each either for
 * a package or for an inventory item. The UIF package overload also takes a resuming flag, which
 * defaults to false.
 */
using Valdano.Installation.Component.Configuration;
using Valdano.Installation.Component.Interface;
using Valdano.Installation.Component.Interface.Services;
using Valdano.Installation.Component.Services;
using Valdano.Installation.Interfaces.Exceptions;
using Valdano.Installation.Interfaces.Package;
using Valdano.Installation.Interfaces.Services;
using Valdano.Installation.Interfaces.Services.Inventory;
using Valdano.Installation.Log;
using Valdano.Installation.Interfaces.XmlHelpers;

namespace Valdano.Installation.Component
{
    public interface TiInstallerFactory
    {
        TiPackageInstaller GetUifInstaller(TiPackage package, bool resuming = false);
        TiPackageInstaller GetUifInstaller(TcInventoryItem item);
        TiPackageInstaller GetMsiInstaller(TiPackage package);
        TiPackageInstaller GetMsiInstaller(TcInventoryItem item);
        TiPackageInstaller GetExeInstaller(TiPackage package);
        TiPackageInstaller GetExeInstaller(TcInventoryItem item);
    }
}
