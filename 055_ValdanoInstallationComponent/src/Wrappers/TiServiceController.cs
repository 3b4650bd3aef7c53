/*
 * Looks up a service by name as a TiServiceControl handle.
 */
using System.ServiceProcess;

namespace Valdano.Installation.Component.Wrappers
{
    public interface TiServiceController
    {
        TiServiceControl GetService(string name);
    }
}
