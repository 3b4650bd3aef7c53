using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Dradetor.Net;
using Xunit;

namespace Dradetor.Server.Tests
{
	/// <summary>
	/// The server's jobs past the start's licence gate: the classes the console and the service hand
	/// them to, on a local (Compact) database in a temp folder. There is no licence, so the jobs that
	/// ask for one refuse.
	/// </summary>
	public class ServerJobTests
	{
		static readonly object sLock = new object();
		static bool sReady;

		/// <summary>
		/// The settings of the tests' server, one for the process (it reads its data folder once): a blank
		/// DBServer picks the local (Compact) database; the server system is this computer, its service on
		/// a port of its own.
		/// </summary>
		internal static readonly string Ini = NewIni();

		static string NewIni()
		{
			var dir = Path.Combine(Path.GetTempPath(), "PServerJobs", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(dir, "Flux"));
			var ini = Path.Combine(dir, "Dradetor.ini");
			File.WriteAllText(ini, "[Database]\nDataDir=" + Path.Combine(dir, "DB") + "\nDBServer=\n[Flux]\nDataDir=" + Path.Combine(dir, "Flux") + "\n[Service]\nAutoStart=1\nHost=localhost\nPort=7381\n");
			return ini;
		}

		/// <summary>A server instance, as the service host makes one per client session.</summary>
		static IPXService Svc()
		{
			lock (sLock)
			{
				if (!sReady)
				{
					BA.Ini.Filename = Ini;
					// The console's printer, as Main installs it.
					var print = Type.GetType("Dradetor.Server.Program, PServer").GetMethod("Out");
					BA.OutPrinter = (Action<EOut, string, object[]>)Delegate.CreateDelegate(typeof(Action<EOut, string, object[]>), print);
					var svc = New();
					svc.ResetDatabase(true);
					svc.Exec(new QueryData("CREATE TABLE Vars (Name nvarchar(64), StrVal nvarchar(64))"));
					sReady = true;
				}
				return New();
			}
		}

		static IPXService New() => (IPXService)Activator.CreateInstance(typeof(Net.Server).Assembly.GetType("Dradetor.Net.PServer"), true);

		static string ConsoleOf(Action a)
		{
			var old = Console.Out;
			var sw = new StringWriter();
			// The server's own threads may still be writing to the console: read it under their lock.
			var sync = TextWriter.Synchronized(sw);
			Console.SetOut(sync);
			try { a(); } finally { Console.SetOut(old); }
			lock (sync) return sw.ToString();
		}

		[Fact]
		public void Service_SqlPassThrough()
		{
			var svc = Svc();
			svc.Exec(new QueryData("CREATE TABLE Parts (Name nvarchar(20), Qty int)"));
			svc.Exec(new QueryData("INSERT INTO Parts (Name, Qty) VALUES (@n, @q)", new() { new("n", "Bracket"), new("q", 4) }));
			var t = svc.Query(new QueryMsg(new QueryData("SELECT Name, Qty FROM Parts"))).Deserialize();
			Assert.Equal("Bracket", t.Rows.Cast<System.Data.DataRow>().Single()["Name"]);
		}

		[Fact]
		public void Console_Select()
		{
			Svc().Exec(new QueryData("INSERT INTO Vars (Name, StrVal) VALUES ('Shop', 'North')"));
			var output = ConsoleOf(() => Net.Server.RunQuery("SELECT Name, StrVal FROM Vars WHERE Name='Shop'"));
			Assert.Contains("Shop,North", output);
			Assert.Contains("Total: 1 rows", output);
		}

		[Fact]
		public void Console_EchoSqlAndCls()
		{
			var svc = Svc();
			try
			{
				Net.Server.EchoSQL = true;
				var q = new QueryData("SELECT COUNT(*) FROM Vars");
				var first = ConsoleOf(() => { svc.QueryOne(q); svc.QueryOne(q); });
				Assert.Contains("2: SELECT COUNT(*) FROM Vars", first);
				// CLS restarts the numbering.
				Net.Server.ResetCounters();
				Assert.Contains("1: SELECT COUNT(*) FROM Vars", ConsoleOf(() => svc.QueryOne(q)));
				Net.Server.EchoSQL = false;
				Assert.DoesNotContain("SELECT", ConsoleOf(() => svc.QueryOne(q)));
			}
			finally { Net.Server.EchoSQL = false; }
		}

		[Fact]
		public void Console_MkAdmin()
		{
			var svc = Svc();
			svc.Exec(new QueryData("CREATE TABLE Users (ID integer, Login nvarchar(32), Roles bigint)"));
			svc.Exec(new QueryData("INSERT INTO Users (ID, Login, Roles) VALUES (7, 'jo', 0)"));
			var e = Assert.ThrowsAny<Exception>(() => Net.Server.MakeAdmin("nobody"));
			Assert.Equal("'nobody' is not a valid Fennoza user", e.Message);
			Assert.True(Net.Server.MakeAdmin("jo"));
			var t = svc.Query(new QueryMsg(new QueryData("SELECT Roles FROM Users WHERE ID=7"))).Deserialize();
			Assert.Equal((long)ERole.SiteAdmin, Convert.ToInt64(t.Rows[0][0]));
		}

		[Fact]
		public void Service_DocumentStore()
		{
			var svc = Svc();
			svc.Exec(new QueryData("CREATE TABLE Contents (ID integer not null primary key identity, DocID integer, Url nvarchar(64), " +
				"Revision smallint, Version smallint, UserID integer, TStamp integer, Bytes integer, RV bigint, UID uniqueidentifier)"));
			svc.Exec(new QueryData("CREATE TABLE ContentHashes (ID integer, Hash nvarchar(64))"));
			svc.Exec(new QueryData("CREATE TABLE Blobs (ID integer, Data image)"));
			var data = System.Text.Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("bend 90; ", 50)));
			((Internal.IVFSCallback)svc).SetContent((Id)5, 1, "_.pdg", data.Length, "h1", data);
			Assert.Equal(data, ((Internal.IVFSCallback)svc).GetContent((Id)5, 1, "_.pdg"));
			Assert.Null(((Internal.IVFSCallback)svc).GetContent((Id)5, 2, "_.pdg"));
			// A document first saved without data or hash keeps both once it is saved again with them.
			((Internal.IVFSCallback)svc).SetContent((Id)6, 1, "_.pdg", 0, "", null);
			var (id, _) = ((Internal.IVFSCallback)svc).SetContent((Id)6, 1, "_.pdg", data.Length, "h2", data);
			Assert.Equal(data, ((Internal.IVFSCallback)svc).GetContent((Id)6, 1, "_.pdg"));
			Assert.Equal("h2", svc.QueryOne(new QueryData("SELECT Hash FROM ContentHashes WHERE ID=@i", new() { new("i", (int)id) })));
		}

		[Fact]
		public void Switch_CheckInstalledSchemaSame()
		{
			var svc = Svc();
			svc.Exec(new QueryData("DELETE FROM Vars WHERE Name='PXSchemaVersion'"));
			Assert.Equal(2, Net.Server.CheckInstalledSchemaSame());
			svc.Exec(new QueryData("INSERT INTO Vars (Name, StrVal) VALUES ('PXSchemaVersion', @v)", new() { new("v", BA.SchemaVersion) }));
			Assert.Equal(1, Net.Server.CheckInstalledSchemaSame());
		}

		[Fact]
		public void Service_Backup()
		{
			Svc();
			var zip = Path.Combine(Path.GetTempPath(), "PServerJobs", Guid.NewGuid().ToString("N") + ".zip");
			Net.Server.BackupDatabase(zip);
			using var a = ZipFile.OpenRead(zip);
			Assert.Contains("DBName=DradetorDB", new StreamReader(a.GetEntry("Backup.ini").Open()).ReadToEnd());
			Assert.True(a.GetEntry("DradetorDB.sdf").Length > 0);
		}

		[Fact]
		public void Service_RestoreTestBackupNeedsASession()
		{
			var svc = Svc();
			svc.Exec(new QueryData("INSERT INTO Vars (Name, StrVal) VALUES ('Kept', 'yes')"));
			var zip = Path.Combine(Path.GetTempPath(), "PServerJobs", Guid.NewGuid().ToString("N") + ".zip");
			Net.Server.BackupDatabase(zip);
			var sdf = Path.ChangeExtension(zip, "sdf");
			using (var a = ZipFile.OpenRead(zip)) a.GetEntry("DradetorDB.sdf").ExtractToFile(sdf);
			svc.Exec(new QueryData("DELETE FROM Vars WHERE Name='Kept'"));
			BA.Testing = true;
			try { Assert.Equal(ERes.AuthorizationError, svc.Do(EDo.RestoreTestBackup, sdf.ToB()).Item1); }
			finally { BA.Testing = false; }
			Assert.Null(svc.QueryOne(new QueryData("SELECT StrVal FROM Vars WHERE Name='Kept'")));
		}

		[Fact]
		public void Service_IniValueKeepsTheDatabasePasswordBack()
		{
			var svc = Svc();
			var db = new INI(Ini, "Database");
			db.Set("Password", "secret");
			try { Assert.Null(svc.GetINIValue("Database", "Password")); }
			finally { db.Set("Password", null); }
		}

		[Fact]
		public void Console_Help()
		{
			var help = Type.GetType("Dradetor.Server.Program, PServer").GetMethod("PrintHelp", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
			var output = ConsoleOf(() => help.Invoke(null, null));
			Assert.Contains("EchoSql [0/1]", output);
			Assert.Contains("Stops the server.", output);
		}

		[Fact]
		public void Service_TaskLockNeedsASession()
		{
			var (res, _) = Svc().Do(EDo.AcquireTaskLock, 42L.ToB().Add(60.ToB()));
			Assert.Equal(ERes.AuthorizationError, res);
		}

		[Fact]
		public void Service_NoLicenceNoSeats()
		{
			var (res, seats) = Svc().Do(EDo.GetSeats, EProduct.Core.ToB().Add(EApp.Fennoza.ToB()).Add(1.ToB()));
			Assert.Equal(ERes.OK, res);
			Assert.Equal(0, seats.ToN(0));
		}

		[Fact]
		public void Console_SessionsAndLicNoLicence()
		{
			Assert.Contains("No active sessions", ConsoleOf(Net.Server.DumpLicSessions));
			Assert.Equal("", ConsoleOf(Net.Server.ShowLicense));
		}

		class Sink : IPXCallback
		{
			public EventData[] Got;
			public void OnEvent(EventData[] data) => Got = data;
		}

		[Fact]
		public void Service_EventsReachTheWatcher()
		{
			var watcher = Svc();
			var sink = new Sink();
			// The callback channel a client's session brings.
			watcher.GetType().GetField("mCallback", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(watcher, sink);
			watcher.WatchEvent(new EventFilter { Event = EventID.DBReset });
			New().FireEvent(new EventData { Event = EventID.DBReset });
			for (int i = 0; i < 100 && sink.Got == null; i++) Thread.Sleep(50);
			Assert.Equal(EventID.DBReset, sink.Got.Single().Event);
		}
	}
}
