/*
 * Starts or stops the Windows services listed as Service elements under the document root's
 * ServiceControl element, with the action element's local name, StartServices or StopServices,
 * choosing the direction. Execute and Uninstall select services by the Install or Uninstall flags
 * in their Start and Stop attributes. Rollback selects by the Started and Stopped markers that
 * StartServices and StopServices write back onto each Service element, so it reverses only changes
 * this run made. Each service is looked up by name through TiServiceController, skipped when its
 * condition fails, and waited on until it reaches the target state within its timeout. Before
 * starting, advapi32 is also queried to see whether the service is disabled, using the P/Invoke
 * declarations and structure defined here.
 */
using Valdano.Installation.Log;
using Valdano.Installation.Interfaces.XmlHelpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using CompatibilityHelpers;
using Valdano.Wrappers;
using ServiceController = System.ServiceProcess.ServiceController;
using TimeoutException = System.ServiceProcess.TimeoutException;
using Valdano.Installation.Interfaces.Exceptions;
using Valdano.Installation.Component.Configuration;
using Valdano.Installation.Component.Interface;
using Valdano.Installation.Component.Interface.Actions;
using Valdano.Installation.Component.Interface.Services;
using Valdano.Installation.Component.Wrappers;
using Valdano.Installation.Interfaces.Services;

namespace Valdano.Installation.Component.Actions
{
    /// <summary>
    /// Registered under the StartServices action name; all behaviour comes from the base class,
    /// which switches on the element name.
    /// </summary>
    [TcAction( "StartServices" )]
    public class TcStartServices : TcStartStopServices
    {
        public TcStartServices( TiLogger logger, TiPackageInstaller installationController, TiStringExpander stringExpander, XElement self, TiServiceController serviceController )
            : base( logger, installationController, stringExpander, self, serviceController )
        {
        }
    }

    /// <summary>
    /// Registered as StopServices; like TcStartServices it only forwards its dependencies to the
    /// base class.
    /// </summary>
    [TcAction( "StopServices" )]
    public class TcStopServices : TcStartStopServices
    {
        public TcStopServices( TiLogger logger, TiPackageInstaller installationController, TiStringExpander stringExpander, XElement self, TiServiceController serviceController )
            : base( logger, installationController, stringExpander, self, serviceController )
        {
        }
    }

    public abstract class TcStartStopServices : TcExecutableAction, TiUninstallableAction
    {
        /// <summary>
        /// Called with only QueryConfig rights, which is what QueryServiceConfig needs.
        /// </summary>
        [DllImport( "advapi32.dll", EntryPoint = "OpenService", CharSet = CharSet.Auto, SetLastError = true )]
        static extern IntPtr OpenService( IntPtr hSCManager, string lpServiceName, ServiceAccessRights dwDesiredAccess );

        /// <summary>
        /// With CharSet.Unicode and no ExactSpelling the runtime binds to the wide-character
        /// QueryServiceConfigW export; the caller supplies the raw buffer and its size.
        /// </summary>
        [DllImport( "advapi32.dll", EntryPoint = "QueryServiceConfig", CharSet = CharSet.Unicode, SetLastError = true )]
        public static extern bool QueryServiceConfig( IntPtr hService, IntPtr intPtrQueryConfig, uint cbBufSize, out uint pcbBytesNeeded );

        /// <summary>
        /// Null machine and database names select the local machine's default service database.
        /// </summary>
        [DllImport( "advapi32.dll", EntryPoint = "OpenSCManagerW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true )]
        static extern IntPtr OpenSCManager( string machineName, string databaseName, ScmAccessRights dwDesiredAccess );

        /// <summary>
        /// Bit-flag rights for OpenSCManager; AllAccess combines every listed right with the
        /// standard required rights.
        /// </summary>
        [Flags]
        public enum ScmAccessRights
        {
            Connect = 0x0001,
            CreateService = 0x0002,
            EnumerateService = 0x0004,
            Lock = 0x0008,
            QueryLockStatus = 0x0010,
            ModifyBootConfig = 0x0020,
            StandardRightsRequired = 0xF0000,
            AllAccess = (StandardRightsRequired | Connect | CreateService | EnumerateService | Lock | QueryLockStatus | ModifyBootConfig)
        }

        /// <summary>
        /// Bit-flag rights for OpenService, combinable with the | operator.
        /// </summary>
        [Flags]
        public enum ServiceAccessRights
        {
            QueryConfig = 0x0001,           // Required to call the QueryServiceConfig and QueryServiceConfig2 functions to query the service configuration.
            ChangeConfig = 0x0002,          // Required to call the ChangeServiceConfig or ChangeServiceConfig2 function to change the service configuration. Because this grants the caller the right to change the executable file that the system runs, it should be granted only to administrators.
            QueryStatus = 0x0004,           // Required to call the QueryServiceStatusEx function to ask the service control manager about the status of the service.
            EnumerateDependants = 0x0008,   // Required to call the EnumDependentServices function to enumerate all the services dependent on the service.
            Start = 0x0010,                 // Required to call the StartService function to start the service.
            Stop = 0x0020,                  // Required to call the ControlService function to stop the service.
            PauseContinue = 0x0040,         // Required to call the ControlService function to pause or continue the service.
            Interrogate = 0x0080,           // Required to call the ControlService function to ask the service to report its status immediately.
            UserDefinedControl = 0x0100,    // Required to call the ControlService function to specify a user-defined control code.
            Delete = 0x10000,               // Required to call the DeleteService function to delete the service.

            StandardRightsRequired = 0xF0000,
            AllAccess = (StandardRightsRequired | QueryConfig | ChangeConfig | QueryStatus | EnumerateDependants | Start | Stop | PauseContinue | Interrogate | UserDefinedControl),
        }
        
        #region Nested type: QUERY_SERVICE_CONFIG

        /// <summary>
        /// Managed mirror of the Win32 QUERY_SERVICE_CONFIG layout. It is a class so that
        /// Marshal.PtrToStructure can fill an existing instance, and its string fields are copied
        /// from pointers stored in the same native buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class QUERY_SERVICE_CONFIG
        {
            [MarshalAs(UnmanagedType.U4)]
            public uint dwServiceType;
            [MarshalAs(UnmanagedType.U4)]
            public uint dwStartType;
            [MarshalAs(UnmanagedType.U4)]
            public uint dwErrorControl;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpBinaryPathName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpLoadOrderGroup;
            [MarshalAs(UnmanagedType.U4)]
            public uint dwTagID;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpDependencies;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpServiceStartName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpDisplayName;
        }
        #endregion

        #region Nested type: TeStartStopOperation

        /// <summary>
        /// Flags held in a Service element's Start and Stop attributes: Install selects the service
        /// during Execute, Uninstall selects it during Uninstall, Both (3) selects it in both, and
        /// Never (0) in neither.
        /// </summary>
        [Annotations.Code.UsedImplicitly(Annotations.Code.ImplicitUseTargetFlags.Members)]
        enum TeStartStopOperation
        {
            Never = 0,
            Install = 1,
            Uninstall = 2,
            Both = Install | Uninstall
        }
        #endregion

        /// <summary>
        /// Resolves services by name; both loops treat a null result as a missing service.
        /// </summary>
        readonly TiServiceController serviceController;
        readonly XElement services;

        protected TcStartStopServices( TiLogger logger, TiPackageInstaller installationController, TiStringExpander stringExpander, XElement self, TiServiceController serviceController )
            : base( logger, installationController, stringExpander, self )
        {
            this.serviceController = serviceController;
            // Read from the document root rather than from this action's element, so every service
            // action in a document shares one Service list. If the root has no ServiceControl
            // element, the field is null and the action methods throw when they enumerate it.
            services = Self.Document.Root.Element( "ServiceControl" );
        }

        public override void Execute( Action< double, string > progressCallback )
        {
            switch( Self.Name.LocalName )
            {
                case "StartServices":
                {
                    // Starts only the services whose Start attribute contains Install; a missing
                    // service is an error unless IgnoreErrors allows it.
                    var servicesToStart = services.Elements( "Service" ).Where( e => e.Attribute( "Start" ).HasFlag( TeStartStopOperation.Install ) );
                    StartServices( servicesToStart, false );

                    break;
                }
                case "StopServices":
                {
                    // Execute of a stop action stops the services whose Stop attribute contains
                    // Install.
                    var servicesToStop = services.Elements( "Service" ).Where( e => e.Attribute( "Stop" ).HasFlag( TeStartStopOperation.Install ) );
                    StopServices( servicesToStop );

                    break;
                }
                default:
                    throw new TcConfigurationError( "Unknown name " + Self.Name.LocalName + " for action StartStopServices" );
            }
        }

        /// <summary>
        /// Uninstall inverts the action's direction and selects by the Uninstall flag; missing
        /// services are tolerated when starting.
        /// </summary>
        public void Uninstall( Action< double, string > progressCallback )
        {
            switch( Self.Name.LocalName )
            {
                case "StartServices":
                {
                    var servicesToStop = services.Elements( "Service" ).Where( e => e.Attribute( "Stop" ).HasFlag( TeStartStopOperation.Uninstall ) );
                    StopServices( servicesToStop );

                    break;
                }
                case "StopServices":
                {
                    var servicesToStart = services.Elements( "Service" ).Where( e => e.Attribute( "Start" ).HasFlag( TeStartStopOperation.Uninstall ) );
                    StartServices( servicesToStart, true );

                    break;
                }
                default:
                    throw new TcConfigurationError( "Unknown name " + Self.Name.LocalName + " for action StartStopServices" );
            }
        }

        /// <summary>
        /// Undoes Execute only for the services marked Started or Stopped during it; elements
        /// without the marker are read as false and skipped.
        /// </summary>
        public override void Rollback( Action< double, string > progressCallback )
        {
            switch( Self.Name.LocalName )
            {
                case "StartServices":
                {
                    var servicesToStop = services.Elements( "Service" ).Where( e => e.Attribute( "Started" ).AsBoolean( false ) );
                    StopServices( servicesToStop );

                    break;
                }
                case "StopServices":
                {
                    var servicesToStart = services.Elements( "Service" ).Where( e => e.Attribute( "Stopped" ).AsBoolean( false ) );
                    StartServices( servicesToStart, true );
                    break;
                }
                default:
                    throw new TcConfigurationError( "Unknown name " + Self.Name.LocalName + " for action StartStopServices" );
            }
        }

        /// <summary>
        /// Opens the service control manager and the service, queries the configuration into a
        /// 4096-byte native buffer, and compares the start type with 4, the value this method
        /// counts as disabled. When the query fails it returns false, so the service is then
        /// treated as enabled and goes on to the normal start path.
        /// </summary>
        bool IsServiceDisabled( string serviceName )
        {
            var scmHandle = OpenSCManager( null, null, ScmAccessRights.AllAccess );
            var serviceHandle = OpenService( scmHandle, serviceName, ServiceAccessRights.QueryConfig );
            IntPtr intPtrConfig = Marshal.AllocHGlobal( 4096 );
            uint bufSize;
            if( !QueryServiceConfig( serviceHandle, intPtrConfig, 4096, out bufSize ) )
            {
                return false;
            }
            var config = new QUERY_SERVICE_CONFIG();
            // The structure, strings included, is copied before the buffer is freed, because the
            // string pointers point into that buffer.
            Marshal.PtrToStructure( intPtrConfig, config );
            Marshal.FreeHGlobal( intPtrConfig );
            return 0x00000004 == config.dwStartType;
        }

        /// <summary>
        /// For each selected service, expands Name, Timeout and IgnoreErrors, checks the condition,
        /// starts the service unless it is already running or starting, records in Started whether
        /// this call started it, then waits for Running. ignoreMissing is true on the uninstall and
        /// rollback paths, so an absent or disabled service is then only logged.
        /// </summary>
        void StartServices( IEnumerable< XElement > services, bool ignoreMissing )
        {
            foreach( var service in services )
            {
                var serviceName = GetExpandedAttribute( service, "Name", true );
                // Timeout is given in seconds and defaults to 120; Timeout="30" waits at most 30
                // seconds.
                var timeout = new TimeSpan( 0, 0, GetExpandedAttribute( service, "Timeout", false ).AsInt32( 120 ) );
                // Per-service IgnoreErrors flags are OR-ed onto the action-wide flags, so a
                // service can only add ignored error kinds and never remove the action's own.
                var ignore = IgnoreErrors | GetExpandedAttribute( service, "IgnoreErrors", false ).AsEnum< TeIgnoreErrors >();

                if( !CheckCondition( service ) )
                {
                    Logger.Debug( "Skipping service {0} due to condition {1}", serviceName, (string)service.Attribute( "Condition" ) );
                    continue;
                }

                var serviceControl = serviceController.GetService( serviceName );

                // A disabled service is handled like a missing one: it either raises
                // TcServiceNotFoundException or is skipped with the not-found message.
                if( serviceControl == null || IsServiceDisabled(serviceName) )
                {
                    if( !ignoreMissing && !CompatibilityHelpers.TcEnum.HasFlag( ignore, TeIgnoreErrors.OnlyMissingServices ) )
                    {
                        throw new TcServiceNotFoundException( serviceName );
                    }
                    Logger.Info( "Service {0} not found, will not start it.", serviceName );
                    continue;
                }

                // A running or start-pending service is not started again but is still waited on
                // below; its Started marker is False, so rollback leaves it running.
                var state = serviceControl.Status;
                if( state == ServiceControllerStatus.StartPending || state == ServiceControllerStatus.Running )
                {
                    Logger.Info( "Service {0} is already {1}", serviceName, state );
                    service.SetAttributeValue( "Started", "False" );
                }
                else
                {
                    Logger.Info( "Starting service {0} (current status: {1})", serviceName, state );
                    // The marker is written before Start is called, so a failed start that is
                    // ignored still counts as started for rollback.
                    service.SetAttributeValue( "Started", "True" );
                    try
                    {
                        serviceControl.Start();
                    }
                    catch( Exception )
                    {
                        if( !CompatibilityHelpers.TcEnum.HasFlag( ignore, TeIgnoreErrors.ServiceFailed ) )
                        {
                            throw;
                        }
                        Logger.Error( "Service {0} did not start. Ignoring the error as requested.", serviceName );
                    }
                }

                // The wait runs for every service that got this far, including services already
                // running and services whose failed start was ignored. WaitForStatus throws
                // System.ServiceProcess.TimeoutException when the time runs out.
                try
                {
                    Logger.Info( string.Format( "Waiting {0} seconds for service {1} to be started...", timeout.TotalSeconds, serviceName ) );
                    serviceControl.WaitForStatus( ServiceControllerStatus.Running, timeout );
                    Logger.Info( "Service {0} is running.", serviceName );
                }
                catch( TimeoutException )
                {
                    // A timeout is rethrown unless ServiceTimedOut is among the ignore flags;
                    // other failures during the wait depend on ServiceFailed instead.
                    if( !CompatibilityHelpers.TcEnum.HasFlag( ignore, TeIgnoreErrors.ServiceTimedOut ) )
                    {
                        Logger.Error( "Service {0} did not start within the set timeout of {1} seconds.", serviceName, timeout.TotalSeconds );
                        throw;
                    }
                    Logger.Error( "Service {0} did not start within the set timeout of {1} seconds. Ignoring the timeout as requested.", serviceName, timeout.TotalSeconds );
                }
                catch( Exception )
                {
                    if( !CompatibilityHelpers.TcEnum.HasFlag( ignore, TeIgnoreErrors.ServiceFailed ) )
                    {
                        throw;
                    }
                    Logger.Error( "Service {0} did not start. Ignoring the error as requested.", serviceName );
                }
            }
        }

        /// <summary>
        /// Mirrors StartServices for stopping, but a missing service is always skipped whatever the
        /// flags, and errors from Stop itself are only logged as warnings, leaving the wait below
        /// to decide the outcome.
        /// </summary>
        void StopServices( IEnumerable< XElement > services )
        {
            foreach( var service in services )
            {
                var serviceName = GetExpandedAttribute( service, "Name", true );
                var timeout = new TimeSpan( 0, 0, GetExpandedAttribute( service, "Timeout", false ).AsInt32( 120 ) );
                var ignore = IgnoreErrors | GetExpandedAttribute( service, "IgnoreErrors", false ).AsEnum< TeIgnoreErrors >();

                if( !CheckCondition( service ) )
                {
                    Logger.Debug( "Skipping service {0} due to condition {1}", serviceName, (string)service.Attribute( "Condition" ) );
                    continue;
                }

                var serviceControl = serviceController.GetService( serviceName );

                if( serviceControl == null )
                {
                    Logger.Info( "Service {0} not found, will not try to stop it.", serviceName );
                    continue;
                }

                var state = serviceControl.Status;
                try
                {
                    // Stopped or StopPending counts as already stopping, and the False marker
                    // keeps rollback from starting the service.
                    if( state == ServiceControllerStatus.Stopped || state == ServiceControllerStatus.StopPending )
                    {
                        Logger.Info( "Service {0} is already {1}", serviceName, state );
                        service.SetAttributeValue( "Stopped", "False" );
                    }
                    else
                    {
                        Logger.Info( "Stopping service {0} (current status: {1})", serviceName, state );
                        // Marked before Stop is called, so a Stop that throws still makes rollback
                        // try to start the service again.
                        service.SetAttributeValue( "Stopped", "True" );
                        serviceControl.Stop();
                    }
                }
                catch( System.ComponentModel.Win32Exception x )
                {
                    Logger.Warn( "Error while stopping service {0}: {1}. Win32 error code {2}", serviceName, x.Message, x.NativeErrorCode );
                }
                catch( Exception x )
                {
                    Logger.Warn( "Error while stopping service {0}: {1}: {2}", serviceName, x.GetType().Name, x.Message );
                }

                // Only a timeout is handled here; any other exception from the wait propagates,
                // because ServiceFailed is not consulted when stopping.
                try
                {
                    Logger.Info( string.Format( "Waiting {0} seconds for service {1} to stop...", timeout.TotalSeconds, serviceName ) );
                    serviceControl.WaitForStatus( ServiceControllerStatus.Stopped, timeout );
                    Logger.Info( "Service " + serviceName + " is stopped." );
                }
                catch( TimeoutException )
                {
                    if( !CompatibilityHelpers.TcEnum.HasFlag( ignore, TeIgnoreErrors.ServiceTimedOut ) )
                    {
                        Logger.Error( "Service {0} did not stop within the set timeout of {1} seconds.", serviceName, timeout.TotalSeconds );
                        throw;
                    }
                    Logger.Error( "Service {0} did not stop within the set timeout of {1} seconds. Ignoring the timeout as requested.", serviceName, timeout.TotalSeconds );
                }
            }
        }
    }
}
