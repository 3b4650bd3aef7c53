/*
 * Adapts a System.ServiceProcess.ServiceController to TiServiceControl, forwarding each member
 * unchanged.
 */
namespace Valdano.Installation.Component.Wrappers
{
    using System;
    using System.ServiceProcess;

    public class TcServiceControl : TiServiceControl
    {
        private readonly ServiceController control;

        public TcServiceControl(ServiceController control)
        {
            this.control = control;
        }

        #region Implementation of TiServiceControl

        public ServiceControllerStatus Status => control.Status;

        public void Start()
        {
            control.Start();
        }

        public void Stop()
        {
            control.Stop();
        }

        public void WaitForStatus(ServiceControllerStatus status, TimeSpan timeout)
        {
            // On timeout ServiceController.WaitForStatus throws
            // System.ServiceProcess.TimeoutException; nothing here catches it, so it reaches the
            // caller.
            control.WaitForStatus(status, timeout);
        }

        #endregion
    }
}
