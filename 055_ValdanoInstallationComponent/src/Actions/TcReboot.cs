/*
 * Requests a system restart by setting the action result, without rebooting anything itself. With
 * the RebootSupport feature enabled, Execute reports Success_Reboot, or Success_Reboot_Delayed
 * when the Delayed attribute is true. With the feature disabled it only logs a warning. Rollback
 * changes nothing in either case, since Execute only sets a result.
 */
using System;
using System.Xml.Linq;
using Valdano.Installation.Component.Features;
using Valdano.Installation.Component.Interface;
using Valdano.Installation.Component.Interface.Actions;
using Valdano.Installation.Component.Interface.Services;
using Valdano.Installation.Interfaces;
using Valdano.Installation.Interfaces.Services;
using Valdano.Installation.Log;

namespace Valdano.Installation.Component.Actions
{
    [TcAction("Reboot")]
    public class TcReboot : TcExecutableAction
    {
        private readonly TcRebootFeature rebootFeature;
        private readonly TiSystemProperties systemProperties;

        [TcixAttribute]
        public bool Delayed
        {
            get { return GetAttributeFromTcix<bool>("Delayed"); }
        }

        public TcReboot(TiLogger logger, TiPackageInstaller installationController, TiStringExpander stringExpander,
                        TcRebootFeature rebootFeature, XElement self)
            : base(logger, installationController, stringExpander, self)
        {
            this.rebootFeature = rebootFeature;
        }

        public override void Execute(Action<double, string> progressCallback)
        {
            if (rebootFeature.IsEnabled)
            {
                // Only Result is set here; the reboot itself is carried out by whatever reads that
                // result.
                Result = Delayed ? TeActionResult.Success_Reboot_Delayed : TeActionResult.Success_Reboot;
            }
            else
            {
                Logger.Warn("The RebootSupport feature is disabled. Ignoring the Reboot action.");
            }
        }

        /// <summary>
        /// A requested reboot is not withdrawn during rollback; the method only logs which case
        /// applies.
        /// </summary>
        public override void Rollback(Action<double, string> progressCallback)
        {
            if (rebootFeature.IsEnabled)
            {
                Logger.Info("The action \"Reboot\" is ignored during rollback");
            }
            else
            {
                Logger.Warn("The RebootSupport feature is disabled. Ignoring the Reboot action.");
            }
        }
    }
}
