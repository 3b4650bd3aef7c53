/*
 * Exposes a service's status, start and stop, and a timed wait for a target status.
 */
using System;
using System.ServiceProcess;

namespace Valdano.Installation.Component.Wrappers
{
    public interface TiServiceControl
    {
        ServiceControllerStatus Status { get; }
        void Start();
        void Stop();
        void WaitForStatus(ServiceControllerStatus status, TimeSpan timeout);
    }
}
