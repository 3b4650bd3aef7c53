// Stands in for the Windows Firewall's COM classes HNetCfg.FwPolicy2 and HNetCfg.FWRule, which
// Windows creates by their ProgIDs; here the class of the ProgID's name is created instead. There
// is no firewall here: its rules are records in rules.xml of the folder named by the environment
// variable FIREWALL_STANDIN_DIR (else a folder in the temp directory). Adding, renaming and
// removing a rule change the records.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using NetFwTypeLib;

namespace HNetCfg
{
	public class FwPolicy2 : INetFwPolicy2
	{
		public INetFwRules Rules { get; } = new FwRules();
	}

	/// <summary>A rule: new ones live in memory until added; ones read from the rules write each change back.</summary>
	public class FWRule : INetFwRule
	{
		internal XElement Element = new XElement("Rule");
		internal int Index = -1;

		private string Get(string name) => (string)Element.Attribute(name);

		private void Set(string name, object value)
		{
			Element.SetAttributeValue(name, value);
			if (Index >= 0)
				FwRules.Change(Index, name, value);
		}

		public string Name { get => Get("Name"); set => Set("Name", value); }
		public string Description { get => Get("Description"); set => Set("Description", value); }
		public string ApplicationName { get => Get("ApplicationName"); set => Set("ApplicationName", value); }
		public string serviceName { get => Get("ServiceName"); set => Set("ServiceName", value); }
		public int Protocol { get => (int?)Element.Attribute("Protocol") ?? (int)NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_ANY; set => Set("Protocol", value); }
		public string LocalPorts { get => Get("LocalPorts"); set => Set("LocalPorts", value); }
		public NET_FW_ACTION_ Action { get => (NET_FW_ACTION_)((int?)Element.Attribute("Action") ?? 1); set => Set("Action", (int)value); }
		public bool Enabled { get => (bool?)Element.Attribute("Enabled") ?? false; set => Set("Enabled", value); }
		public int Profiles { get => (int?)Element.Attribute("Profiles") ?? (int)NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_ALL; set => Set("Profiles", value); }
	}

	internal class FwRules : INetFwRules
	{
		private static string Folder => Environment.GetEnvironmentVariable("FIREWALL_STANDIN_DIR") ?? Path.Combine(Path.GetTempPath(), "firewall-stand-in");
		private static string Database => Path.Combine(Folder, "rules.xml");

		private static XDocument Load() => File.Exists(Database) ? XDocument.Load(Database) : new XDocument(new XElement("Rules"));

		private static void Save(XDocument document)
		{
			Directory.CreateDirectory(Folder);
			document.Save(Database);
		}

		internal static void Change(int index, string name, object value)
		{
			var document = Load();
			document.Root.Elements().ElementAt(index).SetAttributeValue(name, value);
			Save(document);
		}

		private static int IndexOf(XDocument document, string name) =>
			document.Root.Elements().Select((rule, index) => (string)rule.Attribute("Name") == name ? index : -1).FirstOrDefault(index => index >= 0, -1);

		public int Count => Load().Root.Elements().Count();

		public void Add(INetFwRule rule)
		{
			var document = Load();
			document.Root.Add(new XElement(((FWRule)rule).Element));
			Save(document);
		}

		/// <summary>Removes the first rule of that name, if there is one.</summary>
		public void Remove(string name)
		{
			var document = Load();
			var index = IndexOf(document, name);
			if (index < 0)
				return;
			document.Root.Elements().ElementAt(index).Remove();
			Save(document);
		}

		/// <summary>The first rule of that name; none is an error, as on Windows (file not found).</summary>
		public INetFwRule Item(string name)
		{
			var document = Load();
			var index = IndexOf(document, name);
			if (index < 0)
				throw new COMException("The rule " + name + " was not found", unchecked((int)0x80070002));
			return new FWRule { Element = document.Root.Elements().ElementAt(index), Index = index };
		}

		public IEnumerator GetEnumerator() => Load().Root.Elements().Select((rule, index) => new FWRule { Element = rule, Index = index }).ToList().GetEnumerator();
	}
}
