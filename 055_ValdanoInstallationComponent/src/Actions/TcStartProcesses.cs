/*
 * Registers the StartProcesses action without adding behavior: the constructor hands the logger,
 * installer, string expander, restart manager and action element unchanged to
 * TcStartStopProcesses, so all of its work comes from that base class.
 */
namespace Valdano.Installation.Component.Actions
{
    using System.Xml.Linq;

    using Valdano.Installation.Component.Interface;
    using Valdano.Installation.Component.Interface.Services;
    using Valdano.Installation.Component.Services;
    using Valdano.Installation.Interfaces.Services;
    using Valdano.Installation.Log;

    [TcAction("StartProcesses")]
    public class TcStartProcesses : TcStartStopProcesses
    {
        public TcStartProcesses(
            TiLogger logger,
            TiPackageInstaller installationController,
            TiStringExpander stringExpander,
            TiRestartManager restartManager,
            XElement self) : base(logger, installationController, stringExpander, restartManager, self)
        {
        }
    }
}
