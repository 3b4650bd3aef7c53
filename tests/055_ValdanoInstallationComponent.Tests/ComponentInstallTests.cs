using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;
using Valdano.Installation.Interfaces;
using Valdano.Installation.Interfaces.Services.Inventory;
using Xunit;

[Collection("machine")]
public class ComponentInstallTests
{
	private static XElement Property(string name, string value) => new XElement("Property", new XAttribute("Name", name), new XAttribute("Value", value));

	[Fact]
	public void InstallsAndUninstallsTheFilesOfAComponentPackage()
	{
		using (var m = new Machine())
		{
			var target = Path.Combine(m.Target, "app");
			var package = m.Package("app", Machine.Component("App", "1.0.0",
				new XElement("Properties", Property("TARGET", target)),
				new XElement("Directories",
					new XElement("Directory", new XAttribute("Name", "[TARGET]"),
						new XElement("File", new XAttribute("Name", "app.exe"), new XAttribute("Source", "files/app.exe")),
						new XElement("Directory", new XAttribute("Name", "lib"), new XAttribute("Source", "files/lib")))),
				new XElement("Execute", new XElement("InstallFiles"))),
				("files/app.exe", "binary"), ("files/lib/a.dll", "a"), ("files/lib/sub/b.dll", "b"));

			var result = m.Install(package);

			Assert.True(result == TeExitCode.Success, result + "\n" + m.Log);
			Assert.True(File.Exists(Path.Combine(target, "app.exe")), m.Log);
			Assert.Equal("binary", File.ReadAllText(Path.Combine(target, "app.exe")));
			Assert.Equal("b", File.ReadAllText(Path.Combine(target, "lib", "sub", "b.dll")));
			Assert.Equal(TeInventoryItemStatus.Uninstallable, m.Inventory.GetInstalledVersion("App").Status);

			Assert.Equal(TeExitCode.Success, m.Uninstall("App"));
			Assert.False(File.Exists(Path.Combine(target, "app.exe")), m.Log);
			Assert.False(File.Exists(Path.Combine(target, "lib", "sub", "b.dll")));
			Assert.Null(m.Inventory.GetInstalledVersion("App"));
		}
	}

	[Fact]
	public void PreparedPropertiesReachTheExecutedActions()
	{
		using (var m = new Machine())
		{
			var target = Path.Combine(m.Target, "cfg");
			var package = m.Package("cfg", Machine.Component("Cfg", "1.0.0",
				new XElement("Properties", Property("TARGET", target)),
				new XElement("Prepare",
					new XElement("Set", new XAttribute("Property", "GREETING"), new XAttribute("Value", "hello [ID]")),
					new XElement("CheckFile", new XAttribute("Source", "[PackageRoot]/files/app.cfg"), new XAttribute("Property", "HAS_CFG"))),
				new XElement("Execute",
					new XElement("Copy", new XAttribute("Source", "[PackageRoot]/files/app.cfg"), new XAttribute("Destination", "[TARGET]/app.cfg")),
					new XElement("ReplaceString", new XAttribute("Destination", "[TARGET]/app.cfg"),
						new XElement("Replace", new XAttribute("PlaceHolder", "NAME"), "[GREETING] [HAS_CFG]")))),
				("files/app.cfg", "greeting=NAME"));

			Assert.Equal(TeExitCode.Success, m.Install(package));
			Assert.Equal("greeting=hello Cfg True", File.ReadAllText(Path.Combine(target, "app.cfg")));
		}
	}

	[Fact]
	public void FailingActionRollsBackTheActionsBefore()
	{
		using (var m = new Machine())
		{
			var target = Path.Combine(m.Target, "bad");
			var package = m.Package("bad", Machine.Component("Bad", "1.0.0",
				new XElement("Properties", Property("TARGET", target)),
				new XElement("Directories",
					new XElement("Directory", new XAttribute("Name", "[TARGET]"),
						new XElement("File", new XAttribute("Name", "app.exe"), new XAttribute("Source", "files/app.exe")))),
				new XElement("Execute",
					new XElement("InstallFiles"),
					new XElement("Error", new XElement("Message", "stop here")))),
				("files/app.exe", "binary"));

			var result = m.Install(package);

			Assert.True(result.HasFlag(TeExitCode.Error), result.ToString());
			Assert.False(File.Exists(Path.Combine(target, "app.exe")), m.Log);
			Assert.Null(m.Inventory.GetInstalledVersion("Bad"));
		}
	}

	[Fact]
	public void FileReplacedByAFailedCopyIsRestored()
	{
		using (var m = new Machine())
		{
			var dest = Path.Combine(m.Target, "app.cfg");
			File.WriteAllText(dest, "mine");
			var package = m.Package("copy", Machine.Component("Copy", "1.0.0",
				new XElement("Properties", Property("DEST", dest)),
				new XElement("Execute",
					new XElement("Exec", new XAttribute("Type", "Install"), new XAttribute("Command", "/bin/sh"), new XAttribute("Arguments", "-c \"rm [PackageRoot]/app.cfg\"")),
					new XElement("Copy", new XAttribute("Source", "[PackageRoot]/app.cfg"), new XAttribute("Destination", "[DEST]")))),
				("app.cfg", "theirs"));

			Assert.NotEqual(TeExitCode.Success, m.Install(package));
			Assert.True(File.Exists(dest), m.Log);
			Assert.Equal("mine", File.ReadAllText(dest));
		}
	}

	[Fact]
	public void ExecRunsACommandAndJudgesItsExitCode()
	{
		using (var m = new Machine())
		{
			var marker = Path.Combine(m.Target, "ran.txt");
			var package = m.Package("exec", Machine.Component("Exec", "1.0.0",
				new XElement("Properties", Property("MARKER", marker)),
				new XElement("Execute",
					new XElement("Exec", new XAttribute("Type", "Install"), new XAttribute("Command", "/bin/sh"),
						new XAttribute("Arguments", "-c \"echo [ID] > [MARKER]; exit 3\""),
						new XElement("ExitCode", new XAttribute("Value", "3"), new XAttribute("IsError", "False"))),
					new XElement("Exec", new XAttribute("Type", "Install"), new XAttribute("Command", "/bin/sh"), new XAttribute("Arguments", "-c \"exit 4\"")))));

			var result = m.Install(package);

			Assert.Equal("Exec", File.ReadAllText(marker).Trim());
			Assert.True(result.HasFlag(TeExitCode.Error), m.Log);
		}
	}
	[Fact]
	public void RegistryValueIsWrittenAndRemovedAgain()
	{
		using (var m = new Machine())
		{
			var package = m.Package("reg", Machine.Component("Reg", "1.0.0",
				new XElement("Properties", Property("TARGET", m.Target)),
				new XElement("Registry", new XElement("Root", new XAttribute("Hive", "HKLM"),
					new XElement("Key", new XAttribute("Path", "SOFTWARE"), new XElement("Key", new XAttribute("Path", "Viewer"),
						new XElement("Value", new XAttribute("Name", "InstallDir"), new XAttribute("Type", "String"), new XAttribute("Value", "[TARGET]")))))),
				new XElement("Execute", new XElement("InstallRegistry"))));

			Assert.True(m.Install(package) == TeExitCode.Success, m.Log);
			using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Viewer"))
				Assert.Equal(m.Target, key?.GetValue("InstallDir"));

			Assert.True(m.Uninstall("Reg") == TeExitCode.Success, m.Log);
			Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Viewer"));
		}
	}

	[Fact]
	public void EnvironmentVariableIsSetAndRemovedAgain()
	{
		using (var m = new Machine())
		{
			var package = m.Package("env", Machine.Component("Env", "1.0.0",
				new XElement("Properties", Property("TARGET", m.Target)),
				new XElement("EnvironmentVariables", new XElement("EnvironmentVariable", new XAttribute("Name", "VIEWER_HOME"),
					new XAttribute("Value", "[TARGET]"), new XAttribute("Target", "Process"), new XAttribute("Type", "Set"))),
				new XElement("Execute", new XElement("InstallEnvironmentVariables"))));

			Assert.True(m.Install(package) == TeExitCode.Success, m.Log);
			Assert.Equal(m.Target, Environment.GetEnvironmentVariable("VIEWER_HOME"));

			Assert.True(m.Uninstall("Env") == TeExitCode.Success, m.Log);
			Assert.Null(Environment.GetEnvironmentVariable("VIEWER_HOME"));
		}
	}

	[Fact]
	public void VariableNotReachedByAFailedInstallationIsLeftAlone()
	{
		using (var m = new Machine())
		{
			Environment.SetEnvironmentVariable("VIEWER_DRAWINGS", "mine");
			try
			{
				var package = m.Package("env", Machine.Component("Env", "1.0.0",
					new XElement("EnvironmentVariables",
						new XElement("EnvironmentVariable", new XAttribute("Name", "windir"), new XAttribute("Value", "x"), new XAttribute("Target", "Process"), new XAttribute("Type", "Set")),
						new XElement("EnvironmentVariable", new XAttribute("Name", "VIEWER_DRAWINGS"), new XAttribute("Value", "x"), new XAttribute("Target", "Process"), new XAttribute("Type", "Add"))),
					new XElement("Execute", new XElement("InstallEnvironmentVariables"))));

				Assert.NotEqual(TeExitCode.Success, m.Install(package));
				Assert.Equal("mine", Environment.GetEnvironmentVariable("VIEWER_DRAWINGS"));
			}
			finally
			{
				Environment.SetEnvironmentVariable("VIEWER_DRAWINGS", null);
			}
		}
	}

	[Fact]
	public void Uninstall_AfterAnUpgradeDroppedAnAddedEntry_KeepsTheRestOfTheList()
	{
		using (var m = new Machine())
		{
			Environment.SetEnvironmentVariable("VIEWER_PATHS", "mine");
			try
			{
				var execute = new XElement("Execute", new XElement("InstallEnvironmentVariables"));
				var v1 = m.Package("env1", Machine.Component("Env", "1.0.0",
					new XElement("EnvironmentVariables", new XElement("EnvironmentVariable", new XAttribute("Name", "VIEWER_PATHS"),
						new XAttribute("Value", "x"), new XAttribute("Target", "Process"), new XAttribute("Type", "Add"))), execute));
				var v2 = m.Package("env2", Machine.Component("Env", "2.0.0", new XElement("EnvironmentVariables"), execute));

				Assert.True(m.Install(v1) == TeExitCode.Success, m.Log);
				Assert.Equal("mine;x", Environment.GetEnvironmentVariable("VIEWER_PATHS"));
				Assert.True(m.Install(v2) == TeExitCode.Success, m.Log);
				Assert.True(m.Uninstall("Env") == TeExitCode.Success, m.Log);
				Assert.Equal("mine", Environment.GetEnvironmentVariable("VIEWER_PATHS")?.TrimEnd(';'));
			}
			finally
			{
				Environment.SetEnvironmentVariable("VIEWER_PATHS", null);
			}
		}
	}

	[Fact]
	public void FilesInsideANestedApplyAreInstalled()
	{
		using (var m = new Machine())
		{
			var package = m.Package("apply", Machine.Component("Apply", "1.0.0",
				new XElement("Properties", Property("TARGET", m.Target)),
				new XElement("Directories",
					new XElement("Directory", new XAttribute("Name", "[TARGET]"),
						new XElement("Apply", new XAttribute("Overwrite", "True"),
							new XElement("File", new XAttribute("Name", "a.txt"), new XAttribute("Source", "a.txt")),
							new XElement("Apply", new XAttribute("Condition", "True"),
								new XElement("File", new XAttribute("Name", "b.txt"), new XAttribute("Source", "b.txt")))))),
				new XElement("Execute", new XElement("InstallFiles"))),
				("a.txt", "a"), ("b.txt", "b"));

			Assert.True(m.Install(package) == TeExitCode.Success, m.Log);
			Assert.Equal("b", File.ReadAllText(Path.Combine(m.Target, "b.txt")));
		}
	}

	[Fact]
	public void MultiStringValueReplacedByAFailedInstallationIsRestored()
	{
		using (var m = new Machine())
		{
			using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Drawings"))
				key.SetValue("Folders", new[] { "a", "b" }, RegistryValueKind.MultiString);
			var package = m.Package("reg", Machine.Component("Reg", "1.0.0",
				new XElement("Registry", new XElement("Root", new XAttribute("Hive", "HKLM"),
					new XElement("Key", new XAttribute("Path", "SOFTWARE"), new XElement("Key", new XAttribute("Path", "Drawings"),
						new XElement("Value", new XAttribute("Name", "Folders"), new XAttribute("Type", "MultiString"), new XAttribute("Value", "c")))))),
				new XElement("Execute", new XElement("InstallRegistry"), new XElement("Error", new XElement("Message", "stop")))));

			Assert.NotEqual(TeExitCode.Success, m.Install(package));

			using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Drawings"))
				Assert.Equal(new[] { "a", "b" }, key.GetValue("Folders"));
		}
	}
}
