/*
 * Controls the PServer database server and its SQL Server database from the host side: licence and
 * schema checks, starting and stopping the server, restarting SQL Server, and backing up and
 * restoring the database. The server runs either as a Windows service or as a PServer.exe that
 * Start launches itself. Start and Kill share the ServiceProcess field, which holds a value only
 * for a directly launched process; IsSvrProcess and IsRunningAsWindowsService read that field to
 * decide which path applies. RestoreDatabase calls Kill before restoring and Start afterwards,
 * even when the restore fails. Echoing of SQL is switched by EchoSQL, and each echoed query is
 * numbered with QCounter.
 */
namespace Dradetor.Net;

using System;
using System.IO;
using System.Data;
using System.Text;
using System.Linq;
using System.Threading;
using System.IO.Compression;
using System.Diagnostics;
using System.ServiceProcess;
using System.Collections.Generic;

using Dradetor.Internal;

using static Dradetor.Net.Consts;
using static API.Shared.Constants;
using Locking;
using Locking.API;

using Product = Locking.API.Product;

public class Server
{
    /// <summary>
    /// When true, OutExec and OutQuery print each query. When this or DeveloperMC is true, the Out
    /// overloads also print exception messages.
    /// </summary>
    public static bool EchoSQL = false;
    /// <summary>
    /// Running number shown before echoed queries. Out(QueryData, true) increments it, and
    /// ResetCounters sets it back to zero.
    /// </summary>
    public static int QCounter = 0;
    public static readonly Product Product = new(1000, EProduct.Fennoza.ToString());

    /// <summary>
    /// Returns false on a non-server system. Under a running service, it returns true only for a
    /// Windows admin. Otherwise it returns false when the licence check passes on a non-developer
    /// machine, and true in every other case.
    /// </summary>
    public static bool CanRestart(){
        // Cannot restart from a client system
        if (!BA.IsServerSystem()) return false;

        if (IsRunningAsWindowsService)
            // Running as service: Only admin can restart
            return BA.IsInWindowsAdminRole();
        else
            if (!BA.DeveloperMC && Lib.IsOK(new(Product))) return false;

        return true;
    }

    public static bool CheckDatabaseConnection()
    {
        // The connection details come from PServer.GetDbInfo, not from a new PServer instance.
        var pserver = PServer.GetDbInfo();
        return pserver.DAL.CheckDataServerConnection();
    }

    public static (string user, string password) CreateSQLAccount()
    {
        var pserver = PServer.GetDbInfo();
        // Creates the account through the master database on the configured database server and
        // returns its user name and password.
        return SMO.CreateFennozaAccount(pserver.DBServer, "master");
    }

    public static bool CheckAndActivateLicense(bool servicehost = true)
    {
        // Developer machines skip licensing entirely.
        if (BA.DeveloperMC) return true;

        // The lock file sits next to the ini file with its extension changed to "lock". The
        // session runs silently when that file already exists and shows the default UI when it
        // does not.
        var lf = new LockFile(BA.IniPath.ChangePathExtn("lock"));
        Lib.InitSession(lf, lf.Exists ? ELockSession.Silent: ELockSession.DefaultUI);

        Lock l = new(Product);
        try
        {
            if (Lib.IsOK(l)) return true;

            var r = l.Status;

            // A non-admin user cannot register or repair a licence. A missing lock file therefore
            // throws, and a changed signature is accepted only when the caller is not the service
            // host.
            if (!BA.IsInWindowsAdminRole())
            {
                if (!lf.Exists) throw new LicenseException(ERes.MissingLicenseFile);
                if (r == ERes.SignatureChanged && !servicehost) return true;
            }

            // A missing licence file leads to registration, which replaces l with the newly
            // registered lock. Any other status shows the licence UI so the user can resolve it.
            if (r == ERes.MissingLicenseFile)
                l = Lib.Register(Product);
            else
                Lib.ShowUI(l);

            return Lib.IsOK(l);
        }
        finally
        {
            // l may be the lock returned by Register, so the session that gets ended is the one
            // last checked.
            l?.EndSession();
        }
    }

    /// <summary>
    /// Returns 2 when the Vars table has no PXSchemaVersion value, 1 when it equals
    /// BA.SchemaVersion, and 0 when the two differ.
    /// </summary>
    public static int CheckInstalledSchemaSame()
    {
        if (!BA.IsServerSystem())
            throw new DradetorException("This operation is not supported from a non-admin computer");

        var schemaver = BA.SchemaVersion;
        var pserver = new PServer();
        var installedSchema = pserver.Query<string>("SELECT StrVal FROM Vars WHERE Name='PXSchemaVersion'");
        if (string.IsNullOrEmpty(installedSchema)) return 2;

        if (BA.DeveloperMC) Console.WriteLine($"Current schema: {schemaver}\nInstalled schema: {installedSchema}");

        return installedSchema == schemaver ? 1 : 0;
    }

    /// <summary>
    /// True when any process named PServer exists, whether it was launched here, started as the
    /// service, or started by something else.
    /// </summary>
    public static bool Running => !Process.GetProcessesByName("PServer").IsBlank();

    public static bool IsRunningAsWindowsService
    {
        get
        {
            // A process this class launched itself is never counted as the service, and nothing
            // counts when no PServer process runs.
            if (IsSvrProcess || !Running) return false;

            var ps = ServiceController.GetServices().FirstOrDefault(x => x.ServiceName == "FennozaServer");

            return (ps?.Status == ServiceControllerStatus.Running);
        }
    }

    /// <summary>
    /// Writes a zip holding a Backup.ini header and the database file. RestoreDatabase reads the
    /// BackupFile and SQLStd keys of that header back. Full SQL Server uses a native .bak backup;
    /// otherwise the .sdf file is copied.
    /// </summary>
    public static void BackupDatabase(string file)
    {
        var pserver = new PServer();
        // The temporary directory is declared first, so it is disposed last, after the zip archive
        // and file stream have been closed.
        using var td = TmpDir.New();

        var dict = new IniFile(BA.NoStrings, "Header") {DelayedWrite = true} ;
        dict.Set("Version", 1);
        dict.Set("DBName", pserver.DBName);
        dict.Set("DBLocation", pserver.DBLocation);
        dict.Set("SQLStd", PServer.IsStd ? 1 : 0);

        var bakname = pserver.DBName + (PServer.IsStd ? ".bak" : ".sdf");
        var f = td.Combine(bakname);
        dict.Set("BackupFile", bakname);
        if (PServer.IsStd)
        {
            dict.Set("DatabaseFile", pserver.Query<string>($"SELECT physical_name FROM sys.database_files where name='{pserver.DBName}'"));
            // Single quotes in the path are doubled so the DISK literal stays intact.
            pserver.Exec(Q($@"BACKUP DATABASE {pserver.DBName} TO DISK='{f.Replace("'", "''")}' WITH FORMAT"));
            // If SQL Server produced no backup file, the method returns without creating the
            // output zip.
            if (!f.IsFile()) return;
        }
        else
            File.Copy(Path.Combine(pserver.DBLocation, bakname), f, true);

        using var fs = BA.OpenWrite(file);
        using var zf = new ZipArchive(fs, ZipArchiveMode.Create);
        zf.AddEntry("Backup.ini", dict.ToRawData());
        zf.AddEntry(bakname, BA.OpenRead(f));
    }

    static QueryData Q(string query) => new() { S = query };
    static QueryData Q(string query, params object[] args) 
    {
        var qArgs = new List<string>();
        var qdata = new QueryData();
        for (var i=0; i<args.Length; ++i)
        {
            var tkn = $"p{i}";
            qArgs.Add($"@{tkn}");
            qdata.AddArg(tkn, args[i]);
        }
        qdata.S = query.Fmt(qArgs.ToArray());

        return qdata;
    }

    public static void RunQuery(string cmd)
    {
        // Echo is switched off so the query itself is not printed around the result table. The
        // finally block restores the caller's setting even when the query throws.
        bool oldvalEchoSQL = EchoSQL;
        try
        {
            EchoSQL = false;
            var dt = PServer.QueryTable(new QueryData(cmd, null));
            Out(dt);
        }
        catch (Exception ex)
        {
            Out(ex, cmd);
        }
        finally
        {
            EchoSQL = oldvalEchoSQL;
        }
    }

    public static void ResetCounters()
    {
        QCounter = 0;
        ChunkManager.ResetCounters();
    }

    /// <param name="sqlInstanceName">e.g., "server\SQLEXPRESS" </param>
    public static bool RestartSQLService(string sqlInstanceName)
    {
        // Parses "server\instance". For "srv\SQLEXPRESS" the service is "MSSQL$SQLEXPRESS" on srv;
        // for "srv" alone it is the default MSSQLSERVER service. An empty server part such as
        // "\SQLEXPRESS" becomes localhost.
        if (string.IsNullOrEmpty(sqlInstanceName)) return false;

        var serverName = sqlInstanceName;
        string instanceName = "MSSQLSERVER";
        if (serverName.Contains(@"\"))
        {
                var i = serverName.IndexOf(@"\");
                serverName = serverName.Substring(0, i);
                instanceName = sqlInstanceName.Substring(i + 1);
        } else
        {
            serverName = sqlInstanceName;
        }

        var serviceName = instanceName.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase) ? "MSSQLSERVER" : $@"MSSQL${instanceName}";
        void Warn(string code, object[] args) => OutXlated(EOut.Warning, code, args);
        void Info(string code, object[] args) => OutXlated(EOut.Info, code, args);
        void Err(string msg) => OutXlated(EOut.Error, msg, []);
        void OutException(Exception ex) => BA.Out(EOut.Error, ex.Message);
        try
        {
            if(serverName.IsBlank())
                serverName = "localhost";
            var sc = new ServiceController(serviceName, serverName);
            Info(nameof(Str.StoppingSQLService), [serviceName]);
            sc.Stop();
            // Each wait allows 30 seconds. WaitForStatus throws on timeout, which sends control to
            // the fallback below.
            sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            Info(nameof(Str.StartingSQLService), [serviceName]);
            sc.Start();
            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            return true;
        }
        catch (Exception ex)
        {
            // A remote failure is only reported. The elevated retry below applies only to a local
            // machine that actually has this service installed.
            if (!Network.IsLocalComputer(serverName))
            {
                OutException(ex);
                return false;
            }

            bool isSqlServer()
            {
                var services = ServiceController.GetServices();
                return services.Any(x => x.ServiceName == serviceName);
            }

            if (!isSqlServer())
            {
                OutException(ex);
                return false;
            }

            if (!BA.IsInWindowsAdminRole())
            {
                Warn(nameof(Str.RetryingDatabaseRestart), []);
                try
                {
                    // A non-admin user is retried by running PServer.exe elevated with
                    // -RestartSQLInstance. Any exit code other than 0 counts as failure.
                    if (BA.RunAsAdmin("PServer.exe", $"-RestartSQLInstance {sqlInstanceName}") != 0)
                    {
                        Err(nameof(Str.DatabaseRestartFailed));
                        return false;
                    }
                    Info(nameof(Str.DatabaseRestarted), [serviceName]);
                    return true;
                }
                catch (Exception ex2)
                {
                    OutException(ex2);
                }
            }
            else
                OutException(ex);
        }
        return false;
    }
    
    protected static void Out(Exception ex, QueryData? query = null)
    {
        // Stays silent unless echo or developer mode is on. When a query is given, it is written
        // to the log file along with the exception.
        if (!EchoSQL && !BA.DeveloperMC) return;

        Console.WriteLine();
        BA.Out(EOut.Error, ex.Message);
        if (query != null) 
        {
            var s = query.S.PrintQ(query.Args, true);
            ex.LogToFile(s);
            BA.Out(EOut.Warning, s);
        }
    }

    protected static void Out(Exception ex, string query)
    {
        if (!EchoSQL && !BA.DeveloperMC) return;

        Console.WriteLine();
        BA.Out(EOut.Error, ex.Message);
        if (query != null)
        {
            ex.LogToFile(query);
            BA.Out(EOut.Warning, query);
        }
    }

    /// <summary>
    /// Counted queries start a new line and get a prefix such as "`3`:". Uncounted ones are
    /// indented by the prefix length minus two, so with counter 3 they get two spaces.
    /// </summary>
    static void Out(QueryData query, bool count) 
    {
        if (count) 
        {
            Console.WriteLine();
            QCounter++;
        }
        var qs = $"`{QCounter}`:";
        if (!count) qs = "".PadRight(qs.Length - 2);
        var pq = query.S.PrintQ(query.Args, true);
        BA.Out(EOut.Warning, $"{qs} {pq}");
    }

    protected static void OutExec(QueryData query, bool count = true)
    {
        if (!EchoSQL) return;
        Out(query, count);
    }
    protected static void OutQuery(QueryData query, bool count = true)
    {
        if (!EchoSQL) return;
        Out(query, count);
    }

    /// <summary>
    /// Prints the column names as a CSV header, then one CSV line per row, then the row count.
    /// </summary>
    static void Out(DataTable dt)
    {
        Console.WriteLine();
        BA.Out(EOut.Warning, dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToCSV(","));
        int cnt = 0;
        foreach (var dr in dt.Rows)
        {
            cnt++;
            BA.Out(EOut.Info, ((DataRow)dr).ItemArray.ToCSV(","));
        }
        Console.WriteLine($"\nTotal: {cnt} rows");
    }

    public static bool RestoreDatabase(string file)
    {
        void Fatal() => throw new DradetorException(BA.Xlate("Str.BackupIncompatible"));

        // The server process is stopped before the restore and restarted in the finally block,
        // whatever the outcome.
        Kill();
        var db = new PServer();
        var bakname = db.DBName + (PServer.IsStd ? ".bak" : ".sdf");

        using var td = TmpDir.New();
        using var fs = BA.OpenRead(file);
        var f = td.Combine(bakname);
        try
        {
            // A bare .bak file is accepted only on full SQL Server; other files are read as zips
            // made by BackupDatabase.
            if (file.EndsWithIC(".bak"))
            {
                if (!PServer.IsStd) Fatal();
                File.Copy(file, f, true);
                return Restore(f);
            }
            else
            {
                using var zf = new ZipArchive(fs, ZipArchiveMode.Read);
                var dict = new IniFile(zf.Open("Backup.ini").ReadAllLines(), "Header");
                bakname = dict.GetS("BackupFile");
                // BackupFile must be a plain file name, with no directory part and not "." or
                // "..", so the extracted file stays inside the temporary directory.
                if (bakname.IsBlank() || bakname is "." or ".." || Path.GetFileName(bakname) != bakname) Fatal();
                f = td.Combine(bakname);
                if (!zf.Open(bakname).SaveAs(f)) return false;

                var isSqlStd = dict.GetN("SQLStd", 0) > 0;
                // A backup made with a different database engine type is rejected as incompatible.
                if (PServer.IsStd != isSqlStd) Fatal();

                if (!isSqlStd)
                {
                    File.Copy(f, Path.Combine(db.DBLocation, db.DBName + ".sdf"), true);
                    return true;
                }
                else
                    return Restore(f);
            }
        }
        finally
        {
            // Failure to switch back to multi-user mode is ignored, so Start still runs.
            try
            {
                if (PServer.IsStd) ExecSql("ALTER DATABASE " + db.DBName + " SET MULTI_USER");
            }
            catch (Exception)
            {
            }
            Start();
        }

        // replace is 0 for a plain restore, 1 for a restore WITH REPLACE after asking the user,
        // and 2 after a file name was taken from an error. silent is set once the user has agreed,
        // so later retries do not ask again.
        bool Restore(string bakfile, int replace = 0, bool silent = false)
        {
            try
            {
                var disk = bakfile.Replace("'", "''");
                var q = new StringBuilder("use master;").AppendLine();
                // Single-user mode with immediate rollback disconnects other sessions, so the
                // restore can take the database.
                q.AppendLine($"ALTER DATABASE {db.DBName} SET SINGLE_USER WITH ROLLBACK IMMEDIATE;");
                if (replace == 0)
                    q.AppendLine($"RESTORE DATABASE {db.DBName} FROM DISK='{disk}';");
                else
                {
                    if (!silent)
                    {
                        if (!Hook.Ask(BA.Xlate("Str.ReplaceDatabase"), BA.Xlate("Str.ReplaceDatabasePrompt"))) return false;
                        silent = true;
                    }

                    // Replace
                    var filename = db.Query<string>($"RESTORE FILELISTONLY FROM Disk='{disk}'");
                    // In the replace case, the backup's logical data and log names are moved onto
                    // the current database's physical file and a matching "_log.ldf" beside it.
                    var dbfile = db.Query<string>("SELECT physical_name FROM sys.database_files");
                    var dblog = dbfile.GetPathWOExtn() + "_log.ldf";
                    q.AppendLine($"RESTORE DATABASE {db.DBName} FROM DISK='{disk}' WITH REPLACE, MOVE '{filename}' TO '{dbfile}', MOVE '{filename}_log' TO '{dblog}';");
                }
                q.AppendLine($"ALTER DATABASE {db.DBName} SET MULTI_USER;");
                ExecSql(q.ToString());
                return true;
            }
            catch (DBException ex)
            {
                // These two errors are retried once with replace 1. A failure at replace 2 passes
                // both checks and is rethrown, which ends the recursion.
                if (replace == 0)
                    if (ex.ErrorCode == EDbError.BackupDiffersDB ||
                        ex.ErrorCode == EDbError.LogNotBackedUp)
                            return Restore(bakfile, 1, silent);
                if (replace < 2)
                {
                    if (ex.ErrorCode == EDbError.DifferntBackupNameOrDir)
                    {
                        // Takes the .mdf file name from the error message. It scans back from
                        // ".mdf" to the nearest directory separator j and keeps i-j+3 characters,
                        // so "...\data\Old.mdf" yields "Old.mdf". If no ".mdf" appears, the error
                        // is rethrown.
                        var i = ex.Message.IndexOf(".mdf");
                        if (i < 0) throw;

                        for (var j = i; j >= 0; --j)
                        {
                            if (ex.Message[j] == Path.DirectorySeparatorChar)
                            {
                                bakname = ex.Message.Substring(j + 1, i - j + 3);
                                return Restore(bakfile, 2, silent);
                            }
                        }
                    }
                }

                throw;
            }
        }

        int ExecSql(string query) => db.Exec(Q(query));
    }

    /// <summary>
    /// Looks up the translation of "Str." + code. If that lookup throws, the raw code is printed
    /// with the same arguments.
    /// </summary>
    internal static void OutXlated(EOut eo, string code, object[] args)
    {
        try
        {
            BA.Out(eo, BA.Xlate("Str." + code), args);
        }
        catch
        {
            BA.Out(eo, code, args);
        }
    }

    /// <summary>
    /// Set only when Start launches PServer.exe itself. Kill clears it.
    /// </summary>
    private static Process? ServiceProcess = null;
    internal static ProcessWindowStyle GetWindowStyle(ProcessWindowStyle devStyle = ProcessWindowStyle.Minimized)
    {
        // Developer machines use the requested style, minimized by default. All others run hidden.
        return BA.DeveloperMC ? devStyle : ProcessWindowStyle.Hidden;
    }
    internal static void Start()
    {
        bool testing = BA.Testing;
        void Launch()
        {
            ServiceProcess = LaunchProcess("PServer.exe", testing ? "-Testing": "");
        }

        ServiceProcess = null;
        // Testing and developer runs always launch the executable directly, bypassing the service.
        if (testing || BA.DeveloperMC)
        {
            Launch();
            return;
        }

        var ps = ServiceController.GetServices().FirstOrDefault(x => x.ServiceName == "FennozaServer");
        if (ps == null)
        {
            Launch();
            return;
        }

        // A service that is still starting is given 30 seconds, then re-checked below.
        if (ps.Status == ServiceControllerStatus.StartPending)
            ps.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));

        if (ps.Status == ServiceControllerStatus.Stopped ||
            ps.Status == ServiceControllerStatus.StopPending)
        {
            try
            {
                ps.Start();
                ps.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            }
            catch(InvalidOperationException)
            {
                // If the service cannot be started, for example for lack of rights, the executable
                // is launched directly instead.
                Launch();
            }
        }
    }

    /// <summary>
    /// Null until a directly launched process has exited.
    /// </summary>
    public static int? ExitCode => (ServiceProcess?.HasExited ?? false) ? ServiceProcess.ExitCode : null;

    public static bool Kill()
    {
        try
        {
            // A directly launched process, or a machine without the service, is stopped by killing
            // PServer processes by name. A null result from KillProc counts as failure.
            if (IsSvrProcess)
                return BA.KillProc("PServer") ?? false;

            var ctlr = ServiceController.GetServices().FirstOrDefault(x => x.ServiceName == "FennozaServer");
            if (ctlr == null)
                return BA.KillProc("PServer") ?? false;
            if (ctlr.Status == ServiceControllerStatus.StopPending)
                ctlr.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));

            // A running service gets up to 90 seconds to stop. If it does not report Stopped, the
            // processes are killed by name as a last resort.
            if (ctlr.Status != ServiceControllerStatus.Stopped && ctlr.Status != ServiceControllerStatus.StopPending)
            {
                ctlr.Stop();
                ctlr.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(90));
                if (ctlr.Status == ServiceControllerStatus.Stopped)
                    return true;
            }

            return BA.KillProc("PServer") ?? false;
        }
        finally
        {
            ServiceProcess = null;
        }
    }

    internal static bool IsSvrProcess => ServiceProcess != null;

    static Process? LaunchProcess(string exe, string? args = null)
    {
        // Returns null when the executable is not found beside the application. Arguments are set
        // only when non-blank.
        if (!(exe = BA.GetLocalFile(exe)).IsFile()) return null;
        var pi = new ProcessStartInfo { FileName = exe, UseShellExecute = true, WindowStyle = GetWindowStyle() };
        if (!args.IsBlank()) pi.Arguments = args;
        return Process.Start(pi);
    }

    public static void KillAllFennozaApps()
    {
        foreach (var app in PXApps) 
        {
            for (int i = 0; i < 10; ++i)
            {
                // Each app gets up to 10 kill attempts 100 ms apart. Only a false result retries;
                // true or null moves on to the next app. The server is stopped last.
                if (BA.KillProc(app) != false) break;
                Thread.Sleep(100);
            }
        }
        Kill();
    }

}
