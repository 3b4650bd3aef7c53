/*
 * Restart-manager contract. When stopping, TcStartStopProcesses calls StartManagerSession,
 * RegisterFiles, GetProcessList and ShutDown; when starting, it calls Restart and then
 * EndManagerSession with the saved handle.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Valdano.Installation.Component.Services
{
    public interface TiRestartManager
    {
        uint StartManagerSession();
        void RegisterFiles( IEnumerable< string > files );
        void ShutDown( Action< uint > progressCallback );
        IEnumerable< System.Diagnostics.Process > GetProcessList();
        void Restart( Action< uint > progressCallback );
        void EndManagerSession( uint sessionHandle );
    }
}
