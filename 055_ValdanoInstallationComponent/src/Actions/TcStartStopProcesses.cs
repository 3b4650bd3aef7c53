/*
 * Stops the processes that hold the package's files through a restart-manager service and later
 * restarts them, with the action element's local name choosing the direction: StartProcesses
 * starts on Execute and stops on Rollback, StopProcesses does the reverse, and Uninstall runs
 * Rollback. Stopping opens a session, registers every File path found under the document's
 * Directories tree, asks the service to shut down the processes it reports, and stores the session
 * handle in the RESTART_MANAGER_SESSION_HANDLE property. Starting reads that handle back, restarts
 * the processes and ends the session, so a stop must have stored the handle first. On Windows
 * older than Vista both directions only log a warning.
 */
using Valdano.Installation.Component.Services;
using Valdano.Installation.Log;
using Valdano.Installation.Interfaces.XmlHelpers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Xml.Linq;
using CompatibilityHelpers;
using Valdano.Wrappers;
using ServiceController = System.ServiceProcess.ServiceController;
using Valdano.Installation.Interfaces.Exceptions;
using Valdano.Installation.Component.Configuration;
using Valdano.Installation.Component.Interface;
using Valdano.Installation.Component.Interface.Actions;
using Valdano.Installation.Component.Interface.Services;
using Valdano.Installation.Component.Wrappers;
using Valdano.Installation.Interfaces.Services;

namespace Valdano.Installation.Component.Actions
{
    public abstract class TcStartStopProcesses : TcExecutableAction, TiUninstallableAction
    {
        readonly TiRestartManager restartManager;
        /// <summary>
        /// Root of the whole configuration document, not of this action's element; StopProcesses
        /// looks up Directories here, and the field is null when the element belongs to no
        /// document.
        /// </summary>
        readonly XElement root;
        /// <summary>
        /// Last percentage reported by the restart manager, shared by the stop and start callbacks
        /// so that each report adds only the increase since the previous one.
        /// </summary>
        uint lastRestartManagerProgress;
        /// <summary>
        /// Set by Execute and Rollback before any work, so that the progress callbacks handed to
        /// the restart manager can forward to it.
        /// </summary>
        Action< double, string > progressCallback;

        protected TcStartStopProcesses( TiLogger logger, TiPackageInstaller installationController, TiStringExpander stringExpander, TiRestartManager restartManager, XElement self )
            : base( logger, installationController, stringExpander, self )
        {
            this.restartManager = restartManager;
            root = self.Document?.Root;
            lastRestartManagerProgress = 0;
        }

        /// <summary>
        /// Uninstalling undoes the action in the same way as a rollback.
        /// </summary>
        public void Uninstall( Action< double, string > progressCallback )
        {
            Rollback( progressCallback );
        }

        public override void Execute( Action< double, string > progressCallback )
        {
            this.progressCallback = progressCallback;
            // The action element's local name picks the direction, and any other name is a
            // configuration error.
            switch( Self.Name.LocalName )
            {
                case "StartProcesses":
                    StartProcesses();
                    break;
                case "StopProcesses":
                    StopProcesses();
                    break;
                default:
                    throw new TcConfigurationError( "Unknown name " + Self.Name.LocalName + " for action StartStopProcesses" );
            }
        }

        /// <summary>
        /// Inverts Execute: a start action is undone by stopping, and a stop action is undone by
        /// starting again.
        /// </summary>
        public override void Rollback( Action< double, string > progressCallback )
        {
            this.progressCallback = progressCallback;
            switch( Self.Name.LocalName )
            {
                case "StartProcesses":
                    StopProcesses();
                    break;
                case "StopProcesses":
                    StartProcesses();
                    break;
                default:
                    throw new TcConfigurationError( "Unknown name " + Self.Name.LocalName + " for action StartStopProcesses" );
            }
        }

        void StopProcesses()
        {
            if( !TcOperatingSystem.IsWindowsVistaOrGreater() )
            {
                Logger.Warn( "The Action StopProcesses is NOT SUPPORTED in Windows XP. No processes will be stopped." );
                return;
            }
            var sessionHandle = restartManager.StartManagerSession();

            // Only the Directories element of the document root is searched; without it nothing is
            // registered or shut down.
            var filesElement = root.Element( "Directories" );
            if( filesElement == null )
            {
                Logger.Debug( "No Directories tag, no files could be in use." );
                return;
            }
            RegisterFiles( filesElement.Elements() );

            // The process list is only logged, and a null list is tolerated.
            var list = restartManager.GetProcessList();
            if( list != null )
            {
                foreach( var process in list )
                {
                    Logger.Debug( "Process {0} will be stopped by the RestartManager.", process.ProcessName );
                }
            }

            // ShutDown reports percentages through RestartManagerStopProgress, which turns them
            // into shares of this action's Cost.
            restartManager.ShutDown( RestartManagerStopProgress );

            // Saved as a property so that StartProcesses, run by this action or a later one, can
            // end the same session.
            InstallationController.Properties.Set( "RESTART_MANAGER_SESSION_HANDLE", sessionHandle );
        }

        /// <summary>
        /// Reports the growth since the last callback, scaled to Cost. With Cost 200 and progress
        /// moving from 30 to 50, it reports 200 * 20 / 100 = 40 with the message Stopping Processes
        /// 50%.
        /// </summary>
        private void RestartManagerStopProgress( uint currentProgress )
        {
            var diffProgress = currentProgress - lastRestartManagerProgress;
            lastRestartManagerProgress = currentProgress;

            progressCallback( Cost * diffProgress / 100, "Stopping Processes " + currentProgress + "%" );
        }

        /// <summary>
        /// Same scaling as RestartManagerStopProgress but with a starting message; both callbacks
        /// update the shared lastRestartManagerProgress.
        /// </summary>
        private void RestartManagerStartProgress( uint currentProgress )
        {
            var diffProgress = currentProgress - lastRestartManagerProgress;
            lastRestartManagerProgress = currentProgress;

            progressCallback( Cost * diffProgress / 100, "Starting Processes " + currentProgress + "%" );
        }

        void StartProcesses()
        {
            if( !TcOperatingSystem.IsWindowsVistaOrGreater() )
            {
                Logger.Warn( "The Action StartProcesses is NOT SUPPORTED in Windows XP. No processes will be restarted." );
                return;
            }

            // Needs the handle stored by StopProcesses; it is read before Restart so the same
            // session can be ended afterwards.
            var sessionHandle = InstallationController.Properties.Get<uint>( "RESTART_MANAGER_SESSION_HANDLE" );

            restartManager.Restart( RestartManagerStartProgress );

            restartManager.EndManagerSession( sessionHandle );
        }

        #region Helper Methods

        void RegisterFiles( IEnumerable<XElement> item )
        {
            restartManager.RegisterFiles( CreateFileList( item ) );
        }

        /// <summary>
        /// Walks the tree depth first. A Directory adds its children's paths recursively, a File
        /// adds its expanded full path, and elements with any other name are ignored together with
        /// their contents.
        /// </summary>
        IEnumerable<string> CreateFileList( IEnumerable<XElement> item )
        {
            var fileList = new List<string>();

            foreach( var element in item )
            {
                switch( element.Name.LocalName )
                {
                    case "Directory":
                        fileList.AddRange( CreateFileList( element.Elements() ) );
                        break;
                    case "File":
                        fileList.Add( GetExpandedItemPath( element ) );
                        break;
                }
            }

            return fileList;
        }

        string GetExpandedItemPath( XElement item )
        {
            // Collects the Name of each enclosing Directory nearest first, reverses them to
            // outermost first and joins them, then appends the file's own Name. A File app.exe
            // inside Directory bin inside Directory root gives root\bin\app.exe before expansion.
            // The Aggregate seed is empty, so the first Combine just returns the outermost name,
            // and a File without a Name attribute throws.
            var path =
                Path.Combine(
                    item.Ancestors( "Directory" )
                        .Attributes( "Name" )
                        .Select( a => a.Value )
                        .Reverse()
                        .Aggregate( string.Empty, Path.Combine ), item.Attribute( "Name" ).Value );

            // Property references are expanded only after all path segments have been combined.
            return StringExpander.ExpandString( path, Properties );
        }

        #endregion
    }
}
