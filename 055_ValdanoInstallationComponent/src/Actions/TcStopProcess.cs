/*
 * Kills the process named by the required Name attribute through the injected TiProcessKiller,
 * both when the action is prepared and again when it is executed.
 */
using System;
using System.Xml.Linq;
using Valdano.Installation.Component.Configuration;
using Valdano.Installation.Component.Interface;
using Valdano.Installation.Component.Interface.Actions;
using Valdano.Installation.Component.Interface.Services;
using Valdano.Installation.Component.Services;
using Valdano.Installation.Interfaces.Services;
using Valdano.Installation.Log;
using Valdano.Installation.Interfaces.XmlHelpers;

namespace Valdano.Installation.Component.Actions
{
    [TcAction( "StopProcess" )]
    public class TcStopProcess : TcAction, TiExecutableAction, TiPreparableAction
    {
        readonly TiProcessKiller processKiller;

        public TcStopProcess( TiLogger logger, TiPackageInstaller installationController, TiStringExpander stringExpander, TiProcessKiller processKiller, XElement self )
            : base( logger, installationController, stringExpander, self )
        {
            this.processKiller = processKiller;
        }

        /// <summary>
        /// Fixed cost of 100, which Execute reports in full before the kill starts.
        /// </summary>
        public int Cost => 100;

        public void Prepare()
        {
            var name = Self.RequiredAttribute( "Name" ).AsString();
            processKiller.KillProcess( name );
        }

        public void Execute( Action< double, string > progressCallback )
        {
            var name = Self.RequiredAttribute( "Name" ).AsString();
            progressCallback( Cost, "Killing Process " + name );
            processKiller.KillProcess( name );
        }

        /// <summary>
        /// Nothing is restored on rollback, so a killed process stays stopped.
        /// </summary>
        public void Rollback( Action< double, string > progressCallback )
        {
        }

        /// <summary>
        /// The cost is constant, so costing has nothing to compute.
        /// </summary>
        public void PerformCosting()
        {
        }
    }
}
