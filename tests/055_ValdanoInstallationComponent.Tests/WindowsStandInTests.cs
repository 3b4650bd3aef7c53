using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Valdano.Installation.Component.Interface.Services;
using Valdano.Installation.Component.Wrappers;
using Valdano.Installation.Interfaces;
using Xunit;

// Services, MSI packages, firewall rules, shares and SQL scripts run through the stand-ins for the
// service control manager, the Windows Installer, the firewall, the file server and SQL Server.
[Collection("machine")]
public class WindowsStandInTests
{
	[Fact]
	public void ServiceIsInstalledAndRemovedAgain()
	{
		using (var m = new Machine())
		{
			var package = m.Package("svc", Machine.Component("Svc", "1.0.0",
				new XElement("Services", new XElement("Service", new XAttribute("Name", "PrintSpool"), new XAttribute("Exe", "[PackageRoot]/spool.exe"),
					new XAttribute("Install", "Install"), new XAttribute("Remove", "Uninstall"),
					new XAttribute("StartType", "Manual"), new XAttribute("Description", "Spools [ID]"))),
				new XElement("Execute", new XElement("InstallServices"))));
			var services = m.Container.Get<TiServiceInstaller2>();

			Assert.True(m.Install(package) == TeExitCode.Success, m.Log);
			Assert.True(services.ServiceIsInstalled("PrintSpool"));
			Assert.Equal("Spools Svc", services.GetServiceDescription("PrintSpool"));

			Assert.Equal(TeExitCode.Success, m.Uninstall("Svc"));
			Assert.False(services.ServiceIsInstalled("PrintSpool"), m.Log);
		}
	}

	[Fact]
	public void MsiPackageIsInstalledAndUninstalled()
	{
		using (var m = new Machine())
		{
			Environment.SetEnvironmentVariable("MSI_STANDIN_DIR", Path.Combine(m.Root, "msi"));
			var folder = Path.Combine(m.Root, "packages", "msi");
			Directory.CreateDirectory(folder);
			File.WriteAllText(Path.Combine(folder, "setup.msi"), "msi");
			new XElement("Package",
				new XElement("Summary", new XElement("Id", "Viewer"), new XElement("Version", "3.0.0"), new XElement("DisplayName", "Viewer")),
				new XElement("Msi", new XAttribute("Source", "setup.msi"), new XAttribute("ProductCode", "{VIEWER}"),
					new XAttribute("InstallCommandLine", "ProductCode={VIEWER}"))).Save(Path.Combine(folder, "metadata.xml"));

			Assert.True(m.Install(folder) == TeExitCode.Success, m.Log);
			Assert.Contains("{VIEWER}", File.ReadAllText(Path.Combine(m.Root, "msi", "products.xml")));
			Assert.NotNull(m.Inventory.GetInstalledVersion("Viewer"));

			Assert.True(m.Uninstall("Viewer") == TeExitCode.Success, m.Log);
			Assert.DoesNotContain("{VIEWER}", File.ReadAllText(Path.Combine(m.Root, "msi", "products.xml")));
			Assert.Null(m.Inventory.GetInstalledVersion("Viewer"));
			Environment.SetEnvironmentVariable("MSI_STANDIN_DIR", null);
		}
	}

	[Fact]
	public void AbortInThePrepareSequenceStopsTheInstallation()
	{
		using (var m = new Machine())
		{
			var package = m.Package("abort", Machine.Component("Stop", "1.0.0",
				new XElement("Prepare", new XElement("Abort", new XElement("Message", "not on this machine")))));

			var result = m.Install(package);

			Assert.True(result.HasFlag(TeExitCode.InstallationAborted), result.ToString());
			Assert.Null(m.Inventory.GetInstalledVersion("Stop"));
		}
	}
	[Fact]
	public void FirewallRuleReplacesTheRuleOfItsNameAndDropsTheBackupOnCommit()
	{
		using (var m = new Machine())
		{
			Environment.SetEnvironmentVariable("FIREWALL_STANDIN_DIR", Path.Combine(m.Root, "firewall"));
			var services = m.Container.Get<TiServiceInstaller2>();
			services.Install2("MpsSvc", "Windows Firewall", "svchost.exe", "", "", "", "", TeServiceBootFlag.AutoStart, 0, "", "", 0, IntPtr.Zero, false, false);
			m.Container.Get<TiServiceController>().GetService("MpsSvc").Start();
			var rules = new HNetCfg.FwPolicy2();
			var old = new HNetCfg.FWRule();
			old.Name = "Viewer";
			old.LocalPorts = "80";
			rules.Rules.Add(old);
			var package = m.Package("fw", Machine.Component("Fw", "1.0.0",
				new XElement("Execute", new XElement("ConfigureFirewall",
					new XElement("Port", new XAttribute("Name", "Viewer"), new XAttribute("Numbers", "8080"), new XAttribute("Description", "[ID] port"))))));

			Assert.True(m.Install(package) == TeExitCode.Success, m.Log);

			var rule = Assert.Single(rules.Rules.Cast<NetFwTypeLib.INetFwRule>());
			Assert.Equal(("Viewer", "8080", "Fw port", 6), (rule.Name, rule.LocalPorts, rule.Description, rule.Protocol));
			Environment.SetEnvironmentVariable("FIREWALL_STANDIN_DIR", null);
		}
	}
	[Fact]
	public void ShareOverwrittenByAFailedInstallationIsRestored()
	{
		using (var m = new Machine())
		{
			Environment.SetEnvironmentVariable("NETAPI_STANDIN_DIR", Path.Combine(m.Root, "netapi"));
			Directory.CreateDirectory(Path.Combine(m.Target, "old"));
			Directory.CreateDirectory(Path.Combine(m.Target, "new"));
			// Share paths are Windows paths: backslashes.
			XElement Share(string folder) => new XElement("CreateShares", new XElement("Share", new XAttribute("Name", "Drawings"),
				new XAttribute("Path", Path.Combine(m.Target, folder).Replace('/', '\\')), new XAttribute("Description", "[ID]"), new XAttribute("Overwrite", "true")));
			var first = m.Package("share1", Machine.Component("Share1", "1.0.0", new XElement("Execute", Share("old"))));
			var second = m.Package("share2", Machine.Component("Share2", "1.0.0",
				new XElement("Execute", Share("new"), new XElement("Error", new XElement("Message", "stop")))));
			var shares = Path.Combine(m.Root, "netapi", "shares.txt");

			Assert.True(m.Install(first) == TeExitCode.Success, m.Log);
			Assert.NotEqual(TeExitCode.Success, m.Install(second));

			var share = Assert.Single(File.ReadAllLines(shares)).Split('\t');
			Assert.Equal(("Drawings", "Share1"), (share[0], share[2]));
			Assert.EndsWith("\\target\\old", share[5]);
			Environment.SetEnvironmentVariable("NETAPI_STANDIN_DIR", null);
		}
	}
	[Fact]
	public void SqlScriptRunsItsBatchesInTheDatabaseItUses()
	{
		using (var m = new Machine())
		{
			var instance = SqlServer.TcSqlServer.InstanceFolder(@"DBHOST\SQLEXPRESS");
			Directory.CreateDirectory(instance);
			File.WriteAllBytes(Path.Combine(instance, "Parts.db"), new byte[0]);
			var package = m.Package("sql", Machine.Component("Sql", "1.0.0",
				new XElement("Execute", new XElement("ExecuteSql", new XAttribute("Server", "DBHOST"), new XAttribute("Instance", "SQLEXPRESS"),
					new XElement("Script", new XAttribute("Source", "[PackageRoot]/db/setup.sql"))))),
				("db/setup.sql", "USE [Parts]\nCREATE TABLE Setting (Name TEXT, Value TEXT)\nGO\nINSERT INTO Setting VALUES ('owner', '[ID]')\nGO\n"));

			Assert.True(m.Install(package) == TeExitCode.Success, m.Log);

			using (var db = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + Path.Combine(instance, "Parts.db")))
			{
				db.Open();
				var query = db.CreateCommand();
				query.CommandText = "SELECT Value FROM Setting WHERE Name = 'owner'";
				Assert.Equal("Sql", query.ExecuteScalar());
			}
		}
	}
}
