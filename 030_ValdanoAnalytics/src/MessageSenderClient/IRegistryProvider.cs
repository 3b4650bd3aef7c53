/*
 * Registry read abstraction taken by TcProxyProvider.CheckRegistryForProxy instead of Registry
 * directly.
 */
using Microsoft.Win32;

namespace Valdano.Analytics.MessageSenderClient
{
    public interface IRegistryProvider
    {
        object GetValue(string keyName, string valueName, RegistryValueKind valueKind);
    }
}
