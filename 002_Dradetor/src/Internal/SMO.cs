/*
 * Helpers for finding and preparing SQL Server instances. They list network instances through SMO
 * and LocalDB instances through the sqllocaldb command line. They also create a database and a SQL
 * login with server roles.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;

using System.Diagnostics;

using Microsoft.SqlServer.Management.Smo;

namespace Dradetor.Internal
{
#pragma warning disable IL2026
#pragma warning disable IL2075
    internal class SMO
    {
        /// <summary>
        /// Always returns an empty list.
        /// </summary>
        [Obsolete]
        public static async Task<List<string>> EnumerateSQLInstances(CancellationToken CT)
        {
            return new List<string>();
        }

        /// <summary>
        /// Returns an empty list when already cancelled. Failures, including a cancelled task, are
        /// swallowed into whatever was gathered. Only rows with a non-blank Instance column add
        /// their Name, so default instances are left out.
        /// </summary>
        public static async Task<List<string>> EnumerateSQLInstancesSMO(CancellationToken CT)
        {
            var names = new List<string>();
            try
            {
                if (CT.IsCancellationRequested)
                    return names;

                var table = await Task.Factory.StartNew(() => Microsoft.SqlServer.Management.Smo.SmoApplication.EnumAvailableSqlServers(false), CT);
                if (table != null && table.Rows.Count > 0)
                {
                    foreach (DataRow row in table.Rows)
                    {
                        if (!(row["Instance"]?.ToString() ?? "").IsBlank())
                            names.Add(row["Name"]?.ToString() ?? "");
                    }
                }
            }
            catch { }

            return names;
        }

        /// <summary>
        /// Creates the database if missing. If the server accepts Windows logins only, it writes
        /// LoginMode 2 to the instance registry and restarts the service, and writes 1 back when
        /// the restart fails. Then the fixed login either gets its password reset or is created as
        /// a SQL login with master as its default database, enabled and added to dbcreator and
        /// sysadmin. Returns the login name and password.
        /// </summary>
        public static (string login, string passwd) CreateFennozaAccount(string serverName, string databaseName)
        {
            var login = "praxisdbowner";
            var pw = "<DB_OWNER_PASSWORD>";
            var server = new Microsoft.SqlServer.Management.Smo.Server(serverName);
            var db = server.Databases[databaseName];

            if (db == null)
            {
                db = new Microsoft.SqlServer.Management.Smo.Database(server, databaseName);
                db.Create();
            }

            if (db == null)
                return ("", "");
            // need these lines - Mixed mode auth needed for using login and pw up above. If we dont do this, service will not start
            if (server.LoginMode == ServerLoginMode.Integrated)
            {
                db.ExecuteNonQuery(@"EXEC xp_instance_regwrite 
               N'HKEY_LOCAL_MACHINE',
               N'Software\Microsoft\MSSQLServer\MSSQLServer',
               N'LoginMode',
               REG_DWORD,
               2;");
                server.Refresh(); // attempt refresh here
                if (!Net.Server.RestartSQLService(serverName)) // restart failed, revert to integrated mode
                {
                    db.ExecuteNonQuery(@"EXEC xp_instance_regwrite 
               N'HKEY_LOCAL_MACHINE',
               N'Software\Microsoft\MSSQLServer\MSSQLServer',
               N'LoginMode',
               REG_DWORD,
               1;");
                    server.Refresh();
                }
            }

            // An existing login keeps its roles; only its password changes.
            var _login = server.Logins[login];
            if (_login != null)
            {
                _login.ChangePassword(pw);
                return (login, pw);
            }

            _login = new Microsoft.SqlServer.Management.Smo.Login(server, login);
            _login.DefaultDatabase = "master";
            _login.LoginType = LoginType.SqlLogin;
            _login.Create(pw);
            _login.Enable();
            _login.AddToRole("dbcreator");
            _login.AddToRole("sysadmin");
            return (login, pw);
        }

        /// <summary>
        /// Runs "sqllocaldb info" through cmd and reads all output before WaitForExit, so the child
        /// never blocks on a full output pipe. A non-zero exit or empty output gives an empty list.
        /// Each non-blank line becomes a server name: "MSSQLLocalDB" gives
        /// "(LocalDB)\MSSQLLocalDB". Cancellation is checked only at the start.
        /// </summary>
        public static async Task<List<string>> GetLocalDBInstances(CancellationToken CT)
        {
            var names = new List<string>();
            if (CT.IsCancellationRequested)
                return names;

            var info = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/C sqllocaldb.exe info",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true
            };
            var p = Process.Start(info);
            var ret = (await p.StandardOutput.ReadToEndAsync()) ?? "";
            p.WaitForExit();
            if (p.ExitCode != 0 || ret.IsBlank())
                return names;

            var instances = ret.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var instance in instances)
            {
                var i = instance.Trim();
                if (!i.IsBlank())
                    names.Add(@"(LocalDB)\" + i);
            }

            return names;
        }
    }
#pragma warning restore 
}
