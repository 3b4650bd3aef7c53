/*
 * Contract that receives inventory change events and answers whether a fix may be installed or
 * uninstalled for a given package.
 */
namespace Valdano.Installation.Component
{
    public interface TiFixPackageInstallationOrderService
    {
        void InventoryItemChangedEvent(object sender, InventoryItemChangedEventArgs e);
        bool CanUninstallFix(string fixName, string packageName);
        bool CanInstallFix(string fixName, string packageName);
    }
}
