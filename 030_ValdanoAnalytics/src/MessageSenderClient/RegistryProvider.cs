using Microsoft.Win32;

namespace Valdano.Analytics.MessageSenderClient
{
    /// <summary>
    /// Reads from the machine's registry; valueKind is handed on as the value returned when the value is
    /// absent.
    /// </summary>
    internal class RegistryProvider : IRegistryProvider
    {
        public object GetValue(string keyName, string valueName, RegistryValueKind valueKind)
        {
            return Registry.GetValue(keyName, valueName, valueKind);
        }
    }
}
