// Stand-in for the Inventor application object, its add-in list (translator add-ins and add-ins found through their
// .addin manifests), the active material library and the transient-object factory. Inventor can't be had here, so
// these hold plain state: ApplicationAddIn.Activate creates an add-in's server class from its manifest (or takes the
// server object it was registered with) and calls Activate(site, true) as Inventor does when it loads the add-in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace Inventor
{
	public class ApplicationClass : Application
	{
		internal readonly InvDocuments Docs;
		readonly InvAddIns mAddIns;
		readonly InvAssetLibrary mLibrary = new InvAssetLibrary("Inventor Material Library");

		public ApplicationClass()
		{
			Docs = new InvDocuments(this);
			mAddIns = new InvAddIns(this);
			// The translator add-in an add-in may use to export documents.
			mAddIns.List.Add(new InvTranslatorAddIn(this, "{90AF7F44-0C01-11D5-8E83-0010B541CD80}", "Translator"));
		}

		/// <summary>The names of the materials in this installation's material library.</summary>
		public List<string> LibraryMaterials => mLibrary.Names;

		/// <summary>Adds the add-in described by an .addin manifest (ClassId, ClientId, DisplayName, Assembly), as Inventor
		/// does for the manifests in its add-in folders; it is loaded when activated.</summary>
		public ApplicationAddIn RegisterAddIn(string manifestPath)
		{
			var root = XDocument.Load(manifestPath).Root;
			string Get(string name) => root.Elements().FirstOrDefault(e => e.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value.Trim();
			var asm = Get("Assembly");
			if (!Path.IsPathRooted(asm))
				asm = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(manifestPath)), asm);
			var addIn = new InvAddIn(this, Get("ClientId") ?? Get("ClassId"), Get("DisplayName")) { AssemblyPath = asm, ClassId = Get("ClassId") };
			mAddIns.List.Add(addIn);
			return addIn;
		}

		/// <summary>Adds an add-in whose server object the host already holds.</summary>
		public ApplicationAddIn RegisterAddIn(ApplicationAddInServer server, string clientId, string displayName = "")
		{
			var addIn = new InvAddIn(this, clientId, displayName) { Server = server };
			mAddIns.List.Add(addIn);
			return addIn;
		}

		public Document ActiveDocument => Docs.Active;
		public AssetLibrary ActiveMaterialLibrary => mLibrary;
		public int MainFrameHWND => 0;
		public ApplicationAddIns ApplicationAddIns => mAddIns;
		public UserInterfaceManager UserInterfaceManager { get; } = new InvUserInterfaceManager();
		public CommandManager CommandManager { get; } = new InvCommandManager();
		public Documents Documents => Docs;
		public TransientObjects TransientObjects { get; } = new InvTransientObjects();
	}

	internal sealed class InvAddInSite : ApplicationAddInSite
	{
		internal InvAddInSite(Application app) { Application = app; }
		public Application Application { get; }
	}

	internal sealed class InvAddIns : ApplicationAddIns, ItemByIdProperty
	{
		readonly ApplicationClass mApp;
		internal readonly List<ApplicationAddIn> List = new List<ApplicationAddIn>();
		internal InvAddIns(ApplicationClass app) { mApp = app; }

		public int Count => List.Count;
		public ItemByIdProperty ItemById => this;

		/// <summary>An unknown id fails as in Inventor, with E_INVALIDARG.</summary>
		public ApplicationAddIn this[string ClientId] =>
			List.FirstOrDefault(a => string.Equals(a.ClientId, ClientId, StringComparison.OrdinalIgnoreCase))
			?? throw new COMException("The parameter is incorrect.", unchecked((int)0x80070057));

		public IEnumerator GetEnumerator() => List.GetEnumerator();
	}

	internal class InvAddIn : ApplicationAddIn
	{
		protected readonly ApplicationClass App;
		internal string AssemblyPath, ClassId;
		internal ApplicationAddInServer Server;

		internal InvAddIn(ApplicationClass app, string clientId, string name)
		{
			App = app;
			ClientId = clientId;
			DisplayName = name ?? "";
		}

		public string ClientId { get; }
		public string DisplayName { get; }
		public bool Activated { get; private set; }
		public object Automation => Server?.Automation;

		public virtual void Activate()
		{
			if (Activated)
				return;
			if (Server == null)
			{
				var guid = new Guid(ClassId);
				var type = Assembly.LoadFrom(AssemblyPath).GetTypes().FirstOrDefault(t => t.IsClass && !t.IsAbstract && t.GUID == guid && typeof(ApplicationAddInServer).IsAssignableFrom(t))
					?? throw new COMException("Class not registered: " + ClassId, unchecked((int)0x80040154));
				Server = (ApplicationAddInServer)Activator.CreateInstance(type);
			}
			Server.Activate(new InvAddInSite(App), true);
			Activated = true;
		}

		public virtual void Deactivate()
		{
			if (!Activated)
				return;
			Activated = false;
			Server.Deactivate();
		}
	}

	/// <summary>A translator add-in: SaveCopyAs writes the document to the target file in the stand-in document format.</summary>
	internal sealed class InvTranslatorAddIn : InvAddIn, TranslatorAddIn
	{
		internal InvTranslatorAddIn(ApplicationClass app, string clientId, string name) : base(app, clientId, name) { }

		public override void Activate() { }
		public override void Deactivate() { }

		public bool get_HasSaveCopyAsOptions(object SourceObject, TranslationContext Context, NameValueMap Options) => SourceObject is InvDocument;

		public void SaveCopyAs(object SourceObject, TranslationContext Context, NameValueMap Options, DataMedium TargetData)
		{
			if (!(SourceObject is InvDocument doc) || string.IsNullOrEmpty(TargetData?.FileName))
				throw new COMException("The parameter is incorrect.", unchecked((int)0x80070057));
			DocumentFile.Write(doc, TargetData.FileName);
		}
	}

	internal sealed class InvTransientObjects : TransientObjects
	{
		public TranslationContext CreateTranslationContext() => new InvTranslationContext();
		public NameValueMap CreateNameValueMap() => new InvNameValueMap();
		public DataMedium CreateDataMedium() => new InvDataMedium();
	}

	internal sealed class InvTranslationContext : TranslationContext
	{
		public IOMechanismEnum Type { get; set; }
	}

	internal sealed class InvDataMedium : DataMedium
	{
		public string FileName { get; set; }
	}

	internal sealed class InvNameValueMap : NameValueMap
	{
		readonly List<KeyValuePair<string, object>> mItems = new List<KeyValuePair<string, object>>();

		public int Count => mItems.Count;

		int IndexOf(object index) =>
			index is string name ? mItems.FindIndex(kv => string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)) : Convert.ToInt32(index) - 1;

		public object this[object Index]
		{
			get
			{
				int i = IndexOf(Index);
				return i >= 0 && i < mItems.Count ? mItems[i].Value : throw new COMException("The parameter is incorrect.", unchecked((int)0x80070057));
			}
			set
			{
				int i = IndexOf(Index);
				if (i >= 0 && i < mItems.Count)
					mItems[i] = new KeyValuePair<string, object>(mItems[i].Key, value);
				else if (Index is string name)
					mItems.Add(new KeyValuePair<string, object>(name, value));
			}
		}

		public void Add(string Name, object Value) => mItems.Add(new KeyValuePair<string, object>(Name, Value));
	}

	internal sealed class InvAsset : MaterialAsset
	{
		internal InvAsset(string name) { Name = DisplayName = name; }
		public string DisplayName { get; }
		public string Name { get; }
	}

	internal sealed class InvAssetLibrary : AssetLibrary, AssetsEnumerator
	{
		internal readonly List<string> Names = new List<string>();
		internal InvAssetLibrary(string name) { DisplayName = name; }

		public string DisplayName { get; }
		public AssetsEnumerator MaterialAssets => this;
		public int Count => Names.Count;

		public Asset this[object Index]
		{
			get
			{
				var name = Index is string s ? Names.FirstOrDefault(n => string.Equals(n, s, StringComparison.OrdinalIgnoreCase)) : Names.ElementAtOrDefault(Convert.ToInt32(Index) - 1);
				return name != null ? new InvAsset(name) : throw new COMException("The parameter is incorrect.", unchecked((int)0x80070057));
			}
		}

		public IEnumerator GetEnumerator() => Names.Select(n => (Asset)new InvAsset(n)).GetEnumerator();
	}
}
