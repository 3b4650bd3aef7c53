/*
 * Contract for changing firewall rules by name: opening ports, authorizing applications and
 * removing entries. BackupRule returns a backup name through its out parameter, which RestoreRule
 * takes to restore the rule under its original name.
 */
using System.Net.Sockets;
using System.Security;
using CompatibilityHelpers;
using NetFwTypeLib;
using Valdano.Installation.Log;
using Valdano.Installation.Interfaces.Services;

namespace Valdano.Installation.Component.Services
{
    public interface TiFirewall
    {
        void OpenPort( TiLogger logger, string name, string numbers, string description );
        void AuthorizeApplication( TiLogger logger, string name, string path, string description );
        void RemoveServiceOrApplicationOrPort( TiLogger logger, string name );
        void BackupRule( TiLogger logger, string name, out string backupedName );
        void RestoreRule( TiLogger logger, string backupedName, string name );
    }

}
