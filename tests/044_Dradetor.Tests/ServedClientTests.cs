using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Aegis;
using Dradetor.Net;
using Tests.Common;
using Xunit;

// The server's service and the client's settings are one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dradetor.Server.Tests
{
	/// <summary>
	/// The server's service running in-process past the start's licence gate (what StartService does
	/// after CheckAndActivateLicense); the client talks to it over net.tcp on the port of its settings,
	/// and installs the schema as a new user's first start does.
	/// </summary>
	public class ServedClientFixture : IDisposable
	{
		public ServedClientFixture()
		{
			BA.Ini.Filename = ServerJobTests.Ini;
			IPC.ResetConnection();
			DBEvents.Init();
			IPC.StartServer();
			PX.Init();
			// An empty database (the server's other tests may have used it), installed as on a first start.
			DB.ResetDatabase(true);
			Fennoza.InstallDB();
		}

		public void Dispose()
		{
			IPC.StopServer();
			// The lock server keeps its licence and the refused sign-ons (until they expire) after it
			// stops: both dropped, so that the tests after these see a process where it never ran.
			var ls = typeof(Locking.API.LockServer).Assembly.GetType("Locking.Net.LocalService");
			((System.Collections.IDictionary)ls.GetField("sSessions", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
			ls.GetField("L", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
		}
	}

	public class ServedClientTests : IClassFixture<ServedClientFixture>
	{
		[Fact]
		public void SavedJobsPartsAndJobItems_ReadBackOneRowEach()
		{
			Assert.True(Fennoza.DatabaseOK);
			var jobs = new[] { 101, 102 }.Select(n => DB.Save(new Job { Name = "J" + n, JobNumber = n, JobRef = "R" + n, Customer = "C" + n, AuthorName = "jo" })).ToList();
			var parts = new[] { "P1", "P2", "P3", "" }.Select(n => DB.Save(new Part { Name = n, Material = "S235" + n, AuthorName = "jo" })).ToList();
			var items = new[] { 0, 1 }.Select(i => DB.Save(new JobItem { JobID = jobs[i].ID, PartID = parts[i].ID, PartName = parts[i].Name, Qty = 3 + i })).ToList();

			var j = DB.Fetch<Job>(jobs.Select(x => x.ID)).OrderBy(x => x.ID).ToList();
			Assert.Equal(new[] { (101, "J101", "R101", "C101"), (102, "J102", "R102", "C102") }, j.Select(x => (x.JobNumber, x.Name, x.JobRef, x.Customer)));
			var p = DB.Fetch<Part>(parts.Select(x => x.ID)).OrderBy(x => x.ID).ToList();
			Assert.Equal(new[] { ("P1", "S235P1"), ("P2", "S235P2"), ("P3", "S235P3"), ("", "S235") }, p.Select(x => (x.Name, x.Material)));
			var ji = DB.Fetch<JobItem>(items.Select(x => x.ID)).OrderBy(x => x.ID).ToList();
			Assert.Equal(new[] { (jobs[0].ID, parts[0].ID, "P1", 3), (jobs[1].ID, parts[1].ID, "P2", 4) }, ji.Select(x => (x.JobID, x.PartID, x.PartName, x.Qty)));
		}

		[Fact]
		public void Workflow_CompleteJobMovesTheLoggedInOperatorsJob()
		{
			Assert.True(User.Add(new User { Login = "op", Password = "pw", FullName = "Op", Roles = ERole.Operator }));
			Assert.True(DB.Login("op", "pw"));
			Assert.True(EPermit.RunMachine.CheckPermissions());
			var job = DB.Save(new Job { Name = "JW", JobNumber = 7, JobRef = "RW", Customer = "CW", AuthorName = "op" });
			Assert.True(T.CompleteJob.Apply(job, silent: true));
			Assert.Equal(S.MarkedCompleted, DB.FetchOne<Job>(job.ID).StateID);
		}

		[Fact]
		public void AddedUser_LogsInFromASecondClientProcess()
		{
			Assert.True(User.Add(new User { Login = "insp", Password = "pw2", FullName = "Insp", Roles = ERole.Inspection }));
			// The users' catalog is in the data folder (home:, beside the settings' Flux data folder).
			Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(ServerJobTests.Ini), "Fennoza", "system", "users.curl")));
			// Another client on the same settings, in a process of its own.
			var (code, output, error) = ExeRunner.Run("LoginClient.exe", new[] { ServerJobTests.Ini, "insp", "pw2" }, timeoutMs: 60000);
			Assert.True(code == 0, output + error);
		}

		[Fact]
		public void AddedUser_LogsInAtAnotherWorkstation()
		{
			// Users are added from the factory settings, by a user logged in (the first one with nobody logged in).
			User.Add(new User { Login = "adm", Password = "pw0", FullName = "Adm", Roles = ERole.Admin });
			Assert.True(DB.Login("adm", "pw0"));
			Assert.True(User.Add(new User { Login = "sup", Password = "pw3", FullName = "Sup", Roles = ERole.Supervisor }));
			// Another workstation: settings and data folder of its own (an empty home:), the same server.
			var dir = Path.Combine(Path.GetTempPath(), "PServerJobs", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(dir, "Flux"));
			var ini = Path.Combine(dir, "Dradetor.ini");
			File.WriteAllText(ini, File.ReadAllText(ServerJobTests.Ini).Replace(Path.Combine(Path.GetDirectoryName(ServerJobTests.Ini), "Flux"), Path.Combine(dir, "Flux")));
			var (code, output, error) = ExeRunner.Run("LoginClient.exe", new[] { ini, "sup", "pw3" }, timeoutMs: 60000);
			Assert.True(code == 0, output + error);
		}

		[Fact]
		public void ServiceBinding_SignsAndEncryptsWithTheCallersWindowsAccount()
		{
			// Server and clients both take this binding, so every call travels secured and authenticated.
			Assert.Contains(IPC.GetBinding().CreateBindingElements(), e => e is System.ServiceModel.Channels.WindowsStreamSecurityBindingElement);
		}

		[Fact]
		public void NCDelivery_RefusedAtTheCutLicence()
		{
			var nc = Path.Combine(Path.GetTempPath(), "PServerClient", Guid.NewGuid().ToString("N"));
			Machine.All.Add(new CutMachine(9001, "Laser") { CodeSender = "CinCodeMerger", CSArgs = new() { ["NCPath"] = nc, ["CreatePkg"] = "true" } });
			Assert.NotNull(Applets.ByName("CinCodeMerger.Cmd.CS.exe"));
			var lyts = new[] { "L1.lyt", "L2.lyt" }.Select(n => DB.Save(new Layout { Name = n, MachineID = 9001, Material = "S235", AuthorName = "jo" })).ToList();

			lyts.DoExportAndCodeSend(null);

			// The server's licence session has no licence file: no cutting, and nothing delivered.
			Assert.Equal(ERes.MissingLicenseFile, Lic.Status);
			Assert.False(Lic.Cutting);
			Assert.False(Directory.Exists(nc));
		}
	}
}
