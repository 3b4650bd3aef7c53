/*
 * Finds an installed Windows service by its service name and wraps it as TiServiceControl.
 */
using System.Linq;
using System.ServiceProcess;
using CompatibilityHelpers;

namespace Valdano.Installation.Component.Wrappers
{
    public class TcServiceController : TiServiceController
    {
        public TiServiceControl GetService(string serviceName)
        {
            // Matches ServiceName with EqualsIgnoreCase, not the display name; returns null when
            // no service matches.
            var controller = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName.EqualsIgnoreCase(serviceName));
            return controller == null ? null : new TcServiceControl(controller);
        }
    }
}
