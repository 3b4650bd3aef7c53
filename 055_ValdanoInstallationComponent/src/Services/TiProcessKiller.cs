/*
 * Contract for killing a process identified by its name.
 */
using Valdano.Installation.Log;
using Process = System.Diagnostics.Process;

namespace Valdano.Installation.Component.Services
{
    public interface TiProcessKiller
    {
        void KillProcess( string name );
    }
}
