/*
 * Server-side administration for the Fennoza deployment: license checks and activation,
 * schema-version comparison, database backup and restore, SQL Server service restarts, SQL echo
 * logging, and starting or stopping PServer either as a child process or as the FennozaServer
 * Windows service. Backup writes a zip holding a Backup.ini manifest plus either a SQL Server .bak
 * or a SQL CE .sdf copy. Restore reads that zip back and restarts the server. ServiceProcess holds
 * the process this class launched; it decides whether Kill ends that process by name or goes
 * through the service controller. EchoSQL and QCounter control and number the query output of the
 * Out helpers.
 */
using Locking.API;
using Lock = Locking.API.Lock;
using Dradetor.Internal;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace Dradetor.Net
{
	///<summary>Provides common routines mostly informational related to a server deployment</summary>
	public class Server
	{
		#region Licensing

		/// <summary>
		/// Product identity passed to every Lock created here, so CanRestart and
		/// CheckAndActivateLicense query the same license.
		/// </summary>
		public static readonly Product Product = new Product(1000, nameof(EProduct.Fennoza));

		///<summary>Check if server can be restarted.</summary>
		public static bool CanRestart()
		{
			// Non-server machines can never restart. A running service needs admin rights.
			// Otherwise a restart is allowed on developer machines or when the license is not OK.
			if (!BA.IsServerSystem())
				return false;
			if (IsRunningAsWindowsService)
				return BA.IsInWindowsAdminRole();
			return BA.DeveloperMC || !Lib.IsOK(new Lock(Product));
		}

		public static bool CheckDatabaseConnection() => PServer.GetDbInfo().DAL.CheckDataServerConnection();

		public static (string, string) CreateSQLAccount()
		{
			return Internal.SMO.CreateFennozaAccount(PServer.GetDbInfo().DBServer, PServer.GetDbInfo().DBName);
		}

		/// <summary>
		/// Returns true when the license is OK or was registered. Without admin rights, a missing
		/// lock file throws, and a changed signature only blocks when servicehost is true. Any
		/// status other than MissingLicenseFile shows the license UI and returns false.
		/// </summary>
		public static bool CheckAndActivateLicense(bool servicehost = true)
		{
			if (BA.DeveloperMC)
				return true;

			// The lock file sits beside the ini file, with its extension changed to "lock".
			var lk = new LockFile(BA.IniPath.ChangePathExtn("lock"));
			Lib.InitSession(lk, ELockSession.Fennoza);

			Lock l = new Lock(Product);
			try
			{
				if (Lib.IsOK(l))
					return true;

				var res = (ERes)l.Status;
				if (!BA.IsInWindowsAdminRole())
				{
					if (!lk.Exists)
						throw new LicenseException(ERes.MissingLicenseFile);
					else if (res == ERes.SignatureChanged && !servicehost)
						return true; //just warn, don't stop user
				}

				// Register replaces l, so the finally block ends the session of whichever lock is
				// current.
				if (res == ERes.MissingLicenseFile)
					l = Lib.Register(Product);
				else
				{
					Lib.ShowUI(l);
					return false;
				}

				return Lib.IsOK(l);
			}
			finally { l?.EndSession(); }
		}

		#endregion Licensing

		/// <summary>
		/// Returns 2 when no PXSchemaVersion row value exists (first install), 1 when it equals
		/// BA.SchemaVersion, and 0 otherwise.
		/// </summary>
		public static int CheckInstalledSchemaSame()
		{
			if (!BA.IsServerSystem())
				throw new DradetorException("This operation is not supported from a non-admin computer");

			string SchemaVersion = BA.SchemaVersion;
			var svr = new PServer();
			var DBSchemaVersion = svr.Query<string>("SELECT StrVal FROM Vars WHERE Name='PXSchemaVersion'");
			if (String.IsNullOrEmpty(DBSchemaVersion))
				return 2; //first time

			if (BA.DeveloperMC)
				Console.WriteLine("Current schema: " + SchemaVersion + "\nInstalled schema: " + DBSchemaVersion);

			return DBSchemaVersion == SchemaVersion ? 1 : 0;
		}

		public static bool EchoSQL = false;
		public static int QCounter = 0;

		/// <summary>
		/// True if any process named PServer exists on this machine, whoever started it.
		/// </summary>
		public static bool Running => Process.GetProcessesByName(nameof(PServer)).IsNotBlank();

		public static bool IsRunningAsWindowsService
		{
			get
			{
				// When this class launched PServer itself, it is not treated as a service, even if
				// the service also exists.
				if (IsSvrProcess || !Running)
					return false;
				var PXAS = ServiceController.GetServices().FirstOrDefault(x => x.ServiceName == "FennozaServer");
				return PXAS != null && PXAS.Status == ServiceControllerStatus.Running;
			}
		}

		/// <summary>
		/// If the SQL Server BACKUP produces no file, the method returns without writing the output
		/// archive.
		/// </summary>
		public static void BackupDatabase(string file)
		{
			var db = new PServer();
			using (var tmpdir = TmpDir.New())
			{
				// DelayedWrite keeps the manifest in memory; ToRawData later puts its contents
				// into the zip entry.
				var manifest = new IniFile(BA.NoStrings, "Header") { DelayedWrite = true };
				manifest.Set("Version", 1);
				manifest.Set("DBName", db.DBName);
				manifest.Set("DBLocation", db.DBLocation);
				manifest.Set("SQLStd", PServer.IsStd ? 1 : 0);

				// The entry name depends on the engine: for example, DBName "Main" gives
				// "Main.bak" on SQL Server and "Main.sdf" on SQL CE, where the database file is
				// copied directly from DBLocation.
				string bakname = db.DBName + (PServer.IsStd ? ".bak" : ".sdf");
				var bakfile = tmpdir.Combine(bakname);
				manifest.Set("BackupFile", bakname);

				if (PServer.IsStd)
				{
					manifest.Set("DatabaseFile", db.Query<string>("SELECT physical_name FROM sys.database_files where name='" + SqlStr(db.DBName) + "'"));
					db.Exec(Q("BACKUP DATABASE " + db.DBName + " TO DISK='" + SqlStr(bakfile) + "' WITH FORMAT"));
					if (!bakfile.IsFile())
						return;
				}
				else
					File.Copy(Path.Combine(db.DBLocation, bakname), bakfile, true);

				using (var outstream = BA.OpenWrite(file))
				{
					using (var archive = new ZipArchive(outstream, ZipArchiveMode.Create))
					{
						archive.AddEntry("Backup.ini", manifest.ToRawData());
						archive.AddEntry(bakname, BA.OpenRead(bakfile));
					}
				}
			}
		}

		/// <summary>
		/// Stops the server first so its database files are free, and always starts it again from
		/// the inner finally, including when Fatal throws. Returns false only when the backup entry
		/// cannot be extracted or RestoreBak declines.
		/// </summary>
		public static bool RestoreDatabase(string file)
		{
			void Fatal()
			{
				throw new DradetorException(BA.Xlate("Str.BackupIncompatible"));
			}

			Kill();
			BackupContext b = default;
			var tmpdir = TmpDir.New();
			try
			{
				b.db = new PServer();
				using (var instream = BA.OpenRead(file))
				{
					b.bakname = b.db.DBName + (PServer.IsStd ? ".bak" : ".sdf");
					string bakfile = tmpdir.Combine(b.bakname);

					try
					{
						// A bare .bak file skips the manifest and is only accepted on SQL Server.
						if (file.EndsWithIC(".bak"))
						{
							if (!PServer.IsStd) Fatal();
							File.Copy(file, bakfile, true);
							return RestoreBak(bakfile, 0, false, ref b);
						}

						using (var archive = new ZipArchive(instream, ZipArchiveMode.Read))
						{
							var manifest = new IniFile(
								archive.Open("Backup.ini").ReadAllLines(),
								"Header");

							b.bakname = manifest.GetS("BackupFile");
							// BackupFile must be a plain file name with no directory part, so the
							// extracted file stays inside the temporary directory.
							if (String.IsNullOrEmpty(b.bakname) || b.bakname == "." || b.bakname == ".."
								|| b.bakname.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
								|| Path.GetFileName(b.bakname) != b.bakname)
								Fatal();
							bakfile = tmpdir.Combine(b.bakname);
							if (!archive.Open(b.bakname).SaveAs(bakfile))
								return false;

							// The SQLStd flag recorded at backup time must match the current
							// engine; a SQL CE archive cannot be restored into SQL Server, or the
							// reverse.
							bool issqlbak = manifest.GetN("SQLStd") > 0;
							if (PServer.IsStd != issqlbak)
								Fatal();

							if (!issqlbak)
							{
								File.Copy(bakfile, Path.Combine(b.db.DBLocation, b.db.DBName + ".sdf"), true);
								return true;
							}

							return RestoreBak(bakfile, 0, false, ref b);
						}
					}
					finally
					{
						try
						{
							// Undoes the SINGLE_USER mode that RestoreBak may leave behind if the
							// restore batch failed. Errors here are ignored so that Start still
							// runs.
							if (PServer.IsStd)
								SqlExec("ALTER DATABASE " + b.db.DBName + " SET MULTI_USER", ref b);
						}
						catch (Exception)
						{
						}
						Start();
					}
				}
			}
			finally
			{
				tmpdir.Dispose();
			}
		}

		static QueryData Q(string query) => new QueryData { S = query };

		static QueryData Q(string query, params object[] args)
		{
			var margs = new List<string>();
			var qd = new QueryData();
			for (int i = 0; i < args.Length; i++)
			{
				string p = string.Format("p{0}", i);
				margs.Add("@" + p);
				qd.AddArg(p, args[i]);
			}

			qd.S = query.Fmt(margs.ToArray());
			return qd;
		}

		/// <summary>
		/// Doubles single quotes so a value can sit inside a quoted SQL literal; null stays null.
		/// </summary>
		static string SqlStr(string value) => value?.Replace("'", "''");

		public static void RunQuery(string cmd)
		{
			// EchoSQL is off while the query runs and is restored afterwards, even on error. A
			// failure is therefore printed only on developer machines.
			bool e = EchoSQL;
			try
			{
				EchoSQL = false;
				Out(PServer.QueryTable(new QueryData(cmd)));
			}
			catch (Exception ex)
			{
				Out(ex, cmd);
			}
			finally { EchoSQL = e; }
		}

		/// <summary>
		/// Consistent suggested numbers between executions
		/// </summary>
		public static void ResetCounters()
		{
			QCounter = 0;
			ChunkManager.ResetCounters();
		}

		public static bool RestartSQLService(string sqlInstanceName)
		{
			void Warn(string code, params object[] args) => OutXlate(EOut.Warning, code, args);
			void Info(string code, params object[] args) => OutXlate(EOut.Info, code, args);
			void Err(string msg) => OutXlate(EOut.Error, msg);
			void OutException(Exception ex) => BA.Out(EOut.Error, ex.Message);

			if (String.IsNullOrEmpty(sqlInstanceName))
				return false;

			string hostName = sqlInstanceName;
			string instanceName = "MSSQLSERVER";

			// "HOST\INST" gives host HOST and service MSSQL$INST. A name without a backslash names
			// the host of a default instance.
			if (hostName.Contains(@"\"))
			{
				var p = hostName.IndexOf(@"\");
				hostName = hostName.Substring(0, p);
				instanceName = sqlInstanceName.Substring(p + 1);
			}

			// A blank host, as in "\INST", later falls back to localhost.
			string serviceName = instanceName.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase) ? "MSSQLSERVER" : @"MSSQL$" + instanceName;
			try
			{
				if (hostName.IsBlank())
					hostName = "localhost";

				var svcController = new ServiceController(serviceName, hostName);
				Info(nameof(Str.StoppingSQLService), serviceName);
				svcController.Stop();
				svcController.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
				Info(nameof(Str.StartingSQLService), serviceName);
				svcController.Start();
				svcController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));

				return true;
			}
			catch (Exception ex)
			{
				// Remote failures are only reported. The local checks below exist because
				// permission problems can surface as misleading errors.
				if (!hostName.IsLocalComputer())
				{
					OutException(ex);
					return false;
				}

				//in case there is permissions problem with the ServiceController class it give misleading error like:
				// An instance of the service is already running.
				var svc = ServiceController.GetServices().Any(x => x.ServiceName == serviceName);
				if (!svc)
				{
					OutException(ex);
					return false;
				}

				if (!BA.IsInWindowsAdminRole())
				{
					Warn(nameof(Str.RetryingDatabaseRestart));
					try
					{
						// A nonzero exit code logs a failure and the method reports failure.
						if (BA.RunAsAdmin("PServer.exe", "-RestartSQLInstance " + sqlInstanceName) != 0)
						{
							Err(nameof(Str.DatabaseRestartFailed));
							return false;
						}
						Info(nameof(Str.DatabaseRestarted), serviceName);
						return true;
					}
					catch (Exception ex2) { OutException(ex2); }
				}
				else
					OutException(ex);
			}

			return false;
		}

		///<summary>Writes exception using the logging tools</summary>
		protected static void Out(Exception ex, QueryData query = null)
		{
			// Prints nothing unless SQL echo is on or this is a developer machine.
			if (!EchoSQL && !BA.DeveloperMC)
				return;

			Console.WriteLine();
			BA.Out(EOut.Error, ex.Message);
			if (query != null)
			{
				var TemplatedQuery = query.S.PrintQ(query.Args);
				ex.LogToFile(TemplatedQuery);
				BA.Out(EOut.Warning, TemplatedQuery);
			}
		}

		///<summary>Writes exception using the logging tools</summary>
		protected static void Out(Exception ex, string query)
		{
			if (!EchoSQL && !BA.DeveloperMC)
				return;

			Console.WriteLine();
			BA.Out(EOut.Error, ex.Message);

			if (query != null)
			{
				ex.LogToFile(query);
				BA.Out(EOut.Warning, query);
			}
		}

		/// <summary>
		/// Counted queries advance QCounter and get a tag like "`3`:". Uncounted ones get blanks
		/// instead; for example, tag length 4 becomes 2 spaces, so continuation lines stand out.
		/// </summary>
		private static void Out(QueryData query, bool count)
		{
			if (count)
			{
				Console.WriteLine();
				++QCounter;
			}

			string tag = string.Format("`{0}`:", QCounter);
			if (!count)
				tag = "".PadRight(tag.Length - 2); //-2 for brackets

			BA.Out(EOut.Warning, tag + " " + query.S.PrintQ(query.Args));
		}

		protected static void OutExec(QueryData query, bool count = true)
		{
			if (EchoSQL)
				Out(query, count);
		}

		protected static void OutQuery(QueryData query, bool count = true)
		{
			if (!EchoSQL)
				return;
			Out(query, count);
		}

		private static void Out(DataTable dt)
		{
			Console.WriteLine();
			BA.Out(EOut.Warning, dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToCSV(quote: "\""));

			int count = 0;
			foreach (DataRow row in dt.Rows)
			{
				++count;
				BA.Out(EOut.Info, row.ItemArray.ToCSV(quote: "\""));
			}
			Console.WriteLine($"\nTotal: {count} rows");
		}

		/// <summary>
		/// Test and developer runs always launch PServer.exe directly. Otherwise the FennozaServer
		/// service is used when installed. An already running service is left as is, and if the
		/// service cannot be started, PServer.exe is launched instead.
		/// </summary>
		internal static void Start()
		{
			// Copied to a local so the Launch closure captures this value.
			bool testing = BA.Testing; //closure (see below)
			void Launch() => ServiceProcess = LaunchProcess("PServer.exe", testing ? "-Testing" : "");
			ServiceProcess = null;

			if (testing || BA.DeveloperMC)
			{
				Launch();
				return;
			}

			var PXAS = ServiceController.GetServices().FirstOrDefault(x => x.ServiceName == "FennozaServer");
			if (PXAS == null)
			{
				Launch();
				return;
			}

			//Wait for the service to start reporting status
			if (PXAS.Status == ServiceControllerStatus.StartPending)
				PXAS.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));

			if (PXAS.Status == ServiceControllerStatus.Stopped || PXAS.Status == ServiceControllerStatus.StopPending)
			{
				try
				{
					PXAS.Start();
					PXAS.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
				}
				catch (InvalidOperationException)
				{
					Launch(); //try PServer
				}
			}
		}

		/// <summary>
		/// Null until a launched PServer process has exited.
		/// </summary>
		public static int? ExitCode => ServiceProcess?.HasExited == true ? ServiceProcess.ExitCode : default(int?);

		/// <summary>
		/// Stops PServer either as a process or through the FennozaServer service. If the service
		/// has not stopped after 90 seconds, the process is killed. ServiceProcess is always
		/// cleared.
		/// </summary>
		public static bool Kill()
		{
			try
			{
				// A self-launched PServer is killed by process name; null from KillProc counts as
				// failure.
				if (IsSvrProcess)
					return BA.KillProc(nameof(PServer)) ?? false;

				var PXAS = ServiceController.GetServices().FirstOrDefault(x => x.ServiceName == "FennozaServer");
				if (PXAS == null)
					return BA.KillProc(nameof(PServer)) ?? false;

				// A stop already in progress gets up to 30 seconds before the status is checked
				// again.
				if (PXAS.Status == ServiceControllerStatus.StopPending)
					PXAS.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
				if (PXAS.Status != ServiceControllerStatus.Stopped && PXAS.Status != ServiceControllerStatus.StopPending)
				{
					PXAS.Stop();
					PXAS.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(90));
					if (PXAS.Status == ServiceControllerStatus.Stopped)
						return true;
					//if failed, kill it
				}

				return BA.KillProc("PServer") ?? false;
			}
			finally { ServiceProcess = null; }
		}

		static Process ServiceProcess = null;

		internal static bool IsSvrProcess => ServiceProcess != null;

		/// <summary>
		/// Returns null when the executable is not a local file, which leaves ServiceProcess null.
		/// </summary>
		private static Process LaunchProcess(string exe, string args = null)
		{
			//check exe existance
			if (!(exe = BA.GetLocalFile(exe)).IsFile())
				return null;

			var psi = new ProcessStartInfo
			{
				FileName = exe,
				UseShellExecute = true, //support .bat files to be debugged
				WindowStyle = ProcWindowStyle()
			};

			if (!args.IsBlank())
				psi.Arguments = args;
			return Process.Start(psi);
		}
		/// <summary>
		/// Release builds hide child windows; developer machines use devStyle.
		/// </summary>
		internal static ProcessWindowStyle ProcWindowStyle(ProcessWindowStyle devStyle = ProcessWindowStyle.Minimized)
			=> BA.DeveloperMC ? devStyle : ProcessWindowStyle.Hidden; //for release

		#region bak
		/// <summary>
		/// Kills all known fennoza apps
		/// </summary>
		public static void KillAllFennozaApps()
		{
			// Up to 10 attempts per app, 100 ms apart. A KillProc result of true or null ends the
			// retries for that app.
			foreach (string s in Consts.PXApps)
				for (int i = 0; i < 10; i++)
				{
					if (BA.KillProc(s) != false)
						break;
					Thread.Sleep(100);
				}

			//standard
			Kill();
		}

		[StructLayout(LayoutKind.Auto)]
		struct BackupContext //backup context for callbacks functions
		{
			public PServer db;

			/// <summary>file name inside the zip file (it's not a path)</summary>
			public string bakname;
		}
		#endregion bak

		/// <summary>
		/// mToday is the local date when the network date was last fetched; mNetToday is that
		/// fetched date.
		/// </summary>
		static DateTime mToday, mNetToday;

		/// <summary>
		/// Adjusted today value against the lock server's network time
		/// </summary>
		public static DateTime Today
		{
			get
			{
				// The lock server is asked again only when the local date changes, so at most once
				// per local day.
				if (mToday != DateTime.Today)
				{
					mToday = DateTime.Today;
					mNetToday = LockServer.NetTime.Date;
				}
				return mNetToday;
			}
		}

		/// <summary>
		/// replace selects the attempt. 0 is a plain RESTORE. 1 and 2 use WITH REPLACE and MOVE the
		/// data and log files onto the current database's paths, after asking the user once unless
		/// silent. Each failure handled below retries at a higher level, which bounds the
		/// recursion.
		/// </summary>
		static bool RestoreBak(string bakfile, int replace, bool silent, ref BackupContext a)
		{
			try
			{
				var sb = new StringBuilder("use master;").AppendLine();
				//disconnect users
				sb.AppendLine("ALTER DATABASE " + a.db.DBName + " SET SINGLE_USER WITH ROLLBACK IMMEDIATE;");

				if (replace == 0)
				{//first time attempt
					sb.AppendLine("RESTORE DATABASE " + a.db.DBName + " FROM DISK='" + SqlStr(bakfile) + "';");
				}
				else
				{
					if (!silent)
					{	//ask on GUI only once
						if (!Hook.Ask(BA.Xlate("Str.ReplaceDatabase"), BA.Xlate("Str.ReplaceDatabasePrompt")))
							return false; //user replies no
						silent = true;
					}

					string mdfpath = a.db.Query<string>("RESTORE FILELISTONLY FROM Disk='" + SqlStr(bakfile) + "'");
					string dbfilepath = a.db.Query<string>("SELECT physical_name FROM sys.database_files");
					// The log path is derived from the data file path: for example,
					// "D:\Data\Main.mdf" gives "D:\Data\Main_log.ldf".
					string logfilepath = dbfilepath.GetPathWOExtn() + "_log.ldf";

					sb.AppendLine("RESTORE DATABASE " + a.db.DBName + " FROM DISK='" + SqlStr(bakfile) + "' WITH REPLACE" +
						", MOVE '" + SqlStr(mdfpath) + "' TO '" + SqlStr(dbfilepath) + "'" +
						", MOVE '" + SqlStr(mdfpath) + "_log" + "' TO '" + SqlStr(logfilepath) + "'" +
					";");

				}
				//enable users
				sb.AppendLine("ALTER DATABASE " + a.db.DBName + " SET MULTI_USER;");

				SqlExec(sb.ToString(), ref a);
				return true;
			}
			catch (DBException ex)
			{	//Exception: SQL: Mssql: The database was not restored because the existing database differs from the database that was backed up.
				if (replace == 0 && (ex.ErrorCode == EDbError.BackupDiffersDB || ex.ErrorCode == EDbError.LogNotBackedUp))
					return RestoreBak(bakfile, 1, silent, ref a); //try again with replace
				if (replace < 2 && ex.ErrorCode == EDbError.DifferntBackupNameOrDir)
				{
					// Takes the file name that ends in ".mdf" from the error text. For
					// "C:\D\Foo.mdf", maxlen=8 and the separator is at i=4, so Substring(5, 7)
					// gives "Foo.mdf".
					var maxlen = ex.Message.IndexOf(".mdf");
					if (maxlen < 0)
						throw;

					for (int i = maxlen; i >= 0; i--)
					{
						if (ex.Message[i] == Path.DirectorySeparatorChar)
						{	//from sqlserver detail backup file may contain part of orginal database path
							a.bakname = ex.Message.Substring(i + 1, maxlen - i + 3);
							return RestoreBak(bakfile, 2, silent, ref a);
						}
					}
				}
				throw; //dunno what to do about this error
			}
		}

		static int SqlExec(string query, ref BackupContext a) => a.db.Exec(new QueryData { S = query });

		/// <summary>
		/// If translating "Str."+code throws, the raw code is printed with the same arguments.
		/// </summary>
		internal static void OutXlate(EOut eo, string code, params object[] args)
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

		public static void ShowLicense()
		{
			var l = LockServer.Lock;
			if (l != null)
				Lib.ShowUI(l);
		}

		/// <summary>
		/// Only server systems may run this; an unknown login throws. Roles is overwritten with
		/// SiteAdmin rather than combined with existing roles, and the result is true when at least
		/// one row was updated.
		/// </summary>
		public static bool MakeAdmin(string login)
		{
			if (!BA.IsServerSystem())
				throw new DradetorException("This operation is not supported from a non-admin computer");

			var svr = new PServer();
			Id Uid = svr.Query<Id>("SELECT ID FROM Users WHERE Login={0}", login);
			if (Uid.IsNil())
				throw new DradetorException("'" + login + "' is not a valid Fennoza user");

			return 0 < svr.Exec(Q("UPDATE Users SET Roles={1} WHERE ID={0}", Uid.Box(), ERole.SiteAdmin.Box()));
		}

		public static void DumpLicSessions() => LockServer.DumpSessions();
	}
}
