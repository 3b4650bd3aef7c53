using System;
using System.IO;
using System.Xml.Linq;
using Valdano.Installation.Component.Interface.Services;
using Valdano.Installation.Interfaces;
using Xunit;

// Services and MSI packages run through the stand-ins for the service control manager and the
// Windows Installer.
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
}
