using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Valdano.Installation.Log;

namespace Valdano.Installation.MachineDocumentation
{
	/// <summary>Records which packages were installed on a machine.</summary>
	public interface TiMachineDocumentationHandler
	{
		void Install(string id, Version version, string group);
		void Uninstall(string id, Version version, string group = null);
		void Rollback(string id, string group);
	}

	/// <summary>
	/// The machine settings folder (CommonApplicationData\VALDANO\Machine) of a machine
	/// installation: it holds the files What, Serie.txt and Serie.xml.
	/// </summary>
	public class TcMachineSettingFiles
	{
		public static string MachineFolder =>
			Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VALDANO"), "Machine");

		public TcMachineSettingFiles(TiLogger logger)
		{
		}

		public bool IsWhatFilesAvailable => File.Exists(Path.Combine(MachineFolder, "What"));
		public bool IsSerieTxtAvailable => File.Exists(Path.Combine(MachineFolder, "Serie.txt"));
		public bool IsSerieXmlAvailable => File.Exists(Path.Combine(MachineFolder, "Serie.xml"));
	}

	/// <summary>
	/// Keeps the machine documentation in MachineDocumentation.xml of the machine settings
	/// folder: one Package element per installed package with the install kind and the machine
	/// series attribute/value it was installed for.
	/// </summary>
	public class TcMachineDocumentationHandler : TiMachineDocumentationHandler
	{
		private readonly TiLogger logger;
		private readonly string loadDescriptor;
		private readonly string kind;
		private readonly string attribute;
		private readonly string value;
		private readonly bool isMainPackage;
		private readonly string packageName;

		public TcMachineDocumentationHandler(TiLogger logger, string loadDescriptor, string kind, string attribute, string value, bool isMainPackage, string packageName)
		{
			this.logger = logger;
			this.loadDescriptor = loadDescriptor;
			this.kind = kind;
			this.attribute = attribute;
			this.value = value;
			this.isMainPackage = isMainPackage;
			this.packageName = packageName;
		}

		private static string DocumentFile => Path.Combine(TcMachineSettingFiles.MachineFolder, "MachineDocumentation.xml");

		private static XDocument Load()
		{
			return File.Exists(DocumentFile) ? XDocument.Load(DocumentFile) : new XDocument(new XElement("MachineDocumentation"));
		}

		private static void Remove(XDocument document, string id, string group)
		{
			document.Root.Elements("Package").Where(e => (string)e.Attribute("Id") == id && (string)e.Attribute("Group") == group).Remove();
		}

		public void Install(string id, Version version, string group)
		{
			var document = Load();
			Remove(document, id, group);
			var entry = new XElement("Package",
				new XAttribute("Id", id ?? string.Empty),
				new XAttribute("Version", version),
				new XAttribute("Source", loadDescriptor ?? string.Empty),
				new XAttribute("Kind", kind ?? string.Empty),
				new XAttribute("MainPackage", isMainPackage),
				new XAttribute("Installed", DateTime.Now.ToString("s")));
			if (group != null)
				entry.Add(new XAttribute("Group", group));
			if (attribute != null)
				entry.Add(new XAttribute("Attribute", attribute), new XAttribute("Value", value ?? string.Empty));
			if (packageName != null)
				entry.Add(new XAttribute("Name", packageName));
			document.Root.Add(entry);
			Directory.CreateDirectory(TcMachineSettingFiles.MachineFolder);
			document.Save(DocumentFile);
			logger.Info("Machine documentation: {0} {1} installed", id, version);
		}

		public void Uninstall(string id, Version version, string group = null)
		{
			var document = Load();
			Remove(document, id, group);
			document.Save(DocumentFile);
			logger.Info("Machine documentation: {0} {1} uninstalled", id, version);
		}

		public void Rollback(string id, string group)
		{
			Uninstall(id, null, group);
		}
	}
}
