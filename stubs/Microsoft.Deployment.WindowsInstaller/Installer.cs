// Stands in for the Windows Installer wrapper. There is no Windows Installer service here: the
// stand-in keeps a product list (products.xml in the folder named by the environment variable
// MSI_STANDIN_DIR, else a folder in the temp directory). InstallProduct registers the package
// under its ProductCode (read from the ProductCode property of the command line, else the
// package file name), reports start, progress and end to the external UI handler, and
// ConfigureProduct with InstallState.Absent removes the product again.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Microsoft.Deployment.WindowsInstaller
{
	[Flags]
	public enum InstallLogModes
	{
		None = 0,
		FatalExit = 1,
		Error = 2,
		Warning = 4,
		User = 8,
		Info = 16,
		ResolveSource = 64,
		OutOfDiskSpace = 128,
		ActionStart = 256,
		ActionData = 512,
		CommonData = 2048,
		PropertyDump = 1024,
		Verbose = 4096,
		ExtraDebug = 8192,
		Progress = 1024 * 16,
		Initialize = 1024 * 32,
		Terminate = 1024 * 64,
		ShowDialog = 1024 * 128,
	}

	public enum InstallMessage
	{
		FatalExit = 0,
		Error = 0x01000000,
		Warning = 0x02000000,
		User = 0x03000000,
		Info = 0x04000000,
		ActionStart = 0x08000000,
		ActionData = 0x09000000,
		Progress = 0x0A000000,
		CommonData = 0x0B000000,
		Initialize = 0x0C000000,
		Terminate = 0x0D000000,
		ShowDialog = 0x0E000000,
	}

	public enum MessageResult
	{
		Error = -1,
		None = 0,
		OK = 1,
		Cancel = 2,
		Abort = 3,
		Retry = 4,
		Ignore = 5,
		Yes = 6,
		No = 7,
	}

	public enum MessageButtons { OK = 0 }
	public enum MessageIcon { None = 0 }
	public enum MessageDefaultButton { Button1 = 0 }

	[Flags]
	public enum InstallUIOptions
	{
		NoChange = 0,
		Default = 1,
		Silent = 2,
		Basic = 3,
		Reduced = 4,
		Full = 5,
	}

	public enum InstallState
	{
		Unknown = -1,
		Absent = 2,
		Local = 3,
		Default = 5,
	}

	public delegate MessageResult ExternalUIRecordHandler(InstallMessage messageType, string message, MessageButtons buttons, MessageIcon icon, MessageDefaultButton defaultButton);

	public class InstallerException : SystemException
	{
		public InstallerException(int errorCode, string message) : base(message)
		{
			ErrorCode = errorCode;
		}

		public int ErrorCode { get; }
	}

	public class InstallCanceledException : InstallerException
	{
		public InstallCanceledException() : base(1602, "The installation was canceled.") { }
	}

	/// <summary>An open installed product.</summary>
	public class Session : IDisposable
	{
		internal Session(string productCode)
		{
			ProductCode = productCode;
		}

		public string ProductCode { get; }

		public void Dispose()
		{
		}
	}

	public static class Installer
	{
		private static ExternalUIRecordHandler handler;
		private static string logFile;

		private static string Folder => Environment.GetEnvironmentVariable("MSI_STANDIN_DIR") ?? Path.Combine(Path.GetTempPath(), "msi-stand-in");
		private static string Database => Path.Combine(Folder, "products.xml");

		public static bool RebootRequired { get; private set; }

		private static XDocument Load() => File.Exists(Database) ? XDocument.Load(Database) : new XDocument(new XElement("Products"));

		private static void Save(XDocument document)
		{
			Directory.CreateDirectory(Folder);
			document.Save(Database);
		}

		public static void EnableLog(InstallLogModes logModes, string logFileName)
		{
			logFile = logFileName;
		}

		public static ExternalUIRecordHandler SetExternalUI(ExternalUIRecordHandler uiHandler, InstallLogModes messageFilter)
		{
			var previous = handler;
			handler = uiHandler;
			return previous;
		}

		public static InstallUIOptions SetInternalUI(InstallUIOptions uiOptions) => InstallUIOptions.Default;

		private static void Report(InstallMessage type, string message)
		{
			if (logFile != null)
				File.AppendAllText(logFile, type + ": " + message + Environment.NewLine);
			if (handler != null && handler(type, message, MessageButtons.OK, MessageIcon.None, MessageDefaultButton.Button1) == MessageResult.Cancel)
				throw new InstallCanceledException();
		}

		private static string GetProperty(string commandLine, string name)
		{
			var match = Regex.Match(commandLine ?? string.Empty, name + "=(\"[^\"]*\"|\\S+)", RegexOptions.IgnoreCase);
			return match.Success ? match.Groups[1].Value.Trim('"') : null;
		}

		public static void InstallProduct(string packagePath, string commandLine)
		{
			if (!File.Exists(packagePath))
				throw new InstallerException(1619, "The installation package could not be opened: " + packagePath);

			var productCode = GetProperty(commandLine, "ProductCode") ?? Path.GetFileNameWithoutExtension(packagePath);
			Report(InstallMessage.Initialize, string.Empty);
			Report(InstallMessage.ActionStart, "InstallFiles");
			Report(InstallMessage.Progress, "1: 0 2: 100");
			var document = Load();
			document.Root.Elements("Product").Where(p => (string)p.Attribute("Code") == productCode).Remove();
			document.Root.Add(new XElement("Product", new XAttribute("Code", productCode), new XAttribute("Package", Path.GetFullPath(packagePath)), new XAttribute("CommandLine", commandLine ?? string.Empty)));
			Save(document);
			Report(InstallMessage.Terminate, string.Empty);
		}

		public static Session OpenProduct(string productCode)
		{
			if (!Load().Root.Elements("Product").Any(p => (string)p.Attribute("Code") == productCode))
				throw new InstallerException(1605, "This action is only valid for products that are currently installed: " + productCode);
			return new Session(productCode);
		}

		public static void ConfigureProduct(string productCode, int installLevel, InstallState installState, string commandLine)
		{
			var document = Load();
			var product = document.Root.Elements("Product").FirstOrDefault(p => (string)p.Attribute("Code") == productCode);
			if (product == null)
				throw new InstallerException(1605, "This action is only valid for products that are currently installed: " + productCode);
			Report(InstallMessage.Initialize, string.Empty);
			if (installState == InstallState.Absent)
			{
				Report(InstallMessage.ActionStart, "RemoveFiles");
				product.Remove();
				Save(document);
			}
			Report(InstallMessage.Terminate, string.Empty);
		}
	}
}
