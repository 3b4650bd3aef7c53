// Stand-in for SolidWorks documents (part, assembly, drawing), their configurations, custom properties, bodies,
// sheet-metal feature and assembly components, as SolidWorks.Interop.sldworks exposes them. No geometry is modelled:
// a document is the plain state that DocumentFile.cs reads and writes, and the calls read back what was set.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SldWorks
{
	internal abstract class SwDocument : ModelDoc2
	{
		internal readonly SldWorksClass App;
		internal string PathName;
		internal readonly int DocType;
		internal readonly List<SwConfiguration> Configurations = new List<SwConfiguration>();
		internal SwConfiguration Active;
		/// <summary>Document-level custom properties (the "Custom" tab), in the order they were added.</summary>
		internal readonly List<KeyValuePair<string, string>> CustomInfo = new List<KeyValuePair<string, string>>();
		/// <summary>Shown in a window; a document loaded only as an assembly component is not, until activated.</summary>
		internal bool Visible;
		internal readonly HashSet<string> Selection = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		protected SwDocument(SldWorksClass app, int type, string path)
		{
			App = app;
			DocType = type;
			PathName = path ?? "";
		}

		internal static SwDocument Create(SldWorksClass app, int type, string path) =>
			type == SldWorksClass.swDocASSEMBLY ? new SwAssembly(app, path)
			: type == SldWorksClass.swDocDRAWING ? (SwDocument)new SwDrawing(app, path)
			: new SwPart(app, path);

		internal SwConfiguration Config(string name, bool create = false)
		{
			var cfg = Configurations.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
			if (cfg == null && create)
			{
				Configurations.Add(cfg = new SwConfiguration { Name = name });
				Active ??= cfg;
			}
			return cfg;
		}

		/// <summary>A document has at least the configuration "Default".</summary>
		internal SwConfiguration ActiveConfig => Active ?? Config("Default", true);

		internal abstract void RaiseDestroy();

		int ModelDoc2.GetType() => DocType;
		public object GetNext() => App.NextDocument(this);
		public string GetPathName() => PathName;

		public void Save()
		{
			if (!string.IsNullOrEmpty(PathName))
				DocumentFile.Write(this, PathName);
		}

		/// <returns>0 when written; 1 (a generic save error) when the file can't be written</returns>
		public int SaveAsSilent(string NewName, bool saveAsCopy)
		{
			try
			{
				DocumentFile.Write(this, NewName);
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
			{
				return 1;
			}
			if (!saveAsCopy)
				PathName = Path.GetFullPath(NewName);
			return 0;
		}

		public bool ShowConfiguration2(string ConfigurationName)
		{
			var cfg = ConfigurationName == null ? null : Config(ConfigurationName);
			if (cfg == null)
				return false;
			Active = cfg;
			return true;
		}

		public object GetConfigurationNames()
		{
			_ = ActiveConfig;
			return Configurations.Select(c => c.Name).ToArray();
		}

		public Configuration IGetActiveConfiguration() => ActiveConfig;

		public ConfigurationManager ConfigurationManager => new SwConfigurationManager(this);

		public string get_CustomInfo(string FieldName) =>
			CustomInfo.FirstOrDefault(kv => string.Equals(kv.Key, FieldName, StringComparison.OrdinalIgnoreCase)).Value ?? "";

		public object GetCustomInfoNames() => CustomInfo.Select(kv => kv.Key).ToArray();

		public virtual bool SelectByName(int Mark, string Name)
		{
			if (string.IsNullOrEmpty(Name))
				return false;
			Selection.Add(Name);
			return true;
		}

		public virtual object FirstFeature() => null;
	}

	internal sealed class SwPart : SwDocument, PartDoc
	{
		internal bool SheetMetal;
		/// <summary>Sheet thickness in metres (sheet-metal parts).</summary>
		internal double Thickness;
		internal int BodyCount = 1;

		internal SwPart(SldWorksClass app, string path) : base(app, SldWorksClass.swDocPART, path) { }

		public event DPartDocEvents_DestroyNotifyEventHandler DestroyNotify;
		internal override void RaiseDestroy() => DestroyNotify?.Invoke();

		public object GetBodies(int BodyType) =>
			Enumerable.Range(0, BodyCount).Select(_ => (object)new SwBody(SheetMetal)).ToArray();

		/// <summary>The material name of a configuration (of the active one for an empty name), with its database.</summary>
		public string GetMaterialPropertyName2(string ConfigName, out string Database)
		{
			var cfg = string.IsNullOrEmpty(ConfigName) ? ActiveConfig : Config(ConfigName);
			Database = cfg?.MaterialDatabase ?? "";
			return cfg?.Material ?? "";
		}

		/// <summary>"database|material" of the active configuration, empty without a material.</summary>
		public string MaterialIdName
		{
			get
			{
				var cfg = ActiveConfig;
				return string.IsNullOrEmpty(cfg.Material) ? "" : cfg.MaterialDatabase + "|" + cfg.Material;
			}
		}

		public string MaterialUserName => ActiveConfig.Material ?? "";

		public override object FirstFeature() => SheetMetal ? new SwFeature("Sheet-Metal1", "SheetMetal", this) : null;
	}

	internal sealed class SwAssembly : SwDocument, AssemblyDoc
	{
		internal readonly List<SwComponent> Components = new List<SwComponent>();

		internal SwAssembly(SldWorksClass app, string path) : base(app, SldWorksClass.swDocASSEMBLY, path) { }

		public event DAssemblyDocEvents_DestroyNotifyEventHandler DestroyNotify;
		internal override void RaiseDestroy() => DestroyNotify?.Invoke();

		internal SwComponent AddComponent(string path, string config, bool suppressed)
		{
			var stem = Path.GetFileNameWithoutExtension(path);
			int n = Components.Count(c => string.Equals(c.Stem, stem, StringComparison.OrdinalIgnoreCase)) + 1;
			var comp = new SwComponent(this, path, stem, stem + "-" + n) { ReferencedConfiguration = config ?? "Default", Suppressed = suppressed };
			Components.Add(comp);
			return comp;
		}

		/// <summary>Top-level components, or all of them with those of sub-assemblies ("Sub-1/Part-1").</summary>
		internal IEnumerable<SwComponent> All(bool topLevelOnly)
		{
			foreach (var c in Components)
			{
				yield return c;
				if (topLevelOnly || c.Suppressed || !(c.GetModelDoc2() is SwAssembly sub))
					continue;
				foreach (var child in sub.All(false))
					yield return new SwComponent(this, child.Path, child.Stem, c.Name2 + "/" + child.Name2)
					{
						ReferencedConfiguration = child.ReferencedConfiguration,
						Suppressed = child.Suppressed
					};
			}
		}

		public int GetComponentCount(bool TopLevelOnly) => All(TopLevelOnly).Count();

		public object GetComponents(bool ToplevelOnly) => All(ToplevelOnly).Cast<object>().ToArray();

		public override bool SelectByName(int Mark, string Name) =>
			Components.Any(c => string.Equals(c.Name2, Name, StringComparison.OrdinalIgnoreCase)) && base.SelectByName(Mark, Name);
	}

	internal sealed class SwDrawing : SwDocument, DrawingDoc
	{
		internal SwDrawing(SldWorksClass app, string path) : base(app, SldWorksClass.swDocDRAWING, path) { }

		public event DDrawingDocEvents_DestroyNotifyEventHandler DestroyNotify;
		internal override void RaiseDestroy() => DestroyNotify?.Invoke();
	}

	internal sealed class SwConfiguration : Configuration, CustomPropertyManager
	{
		public string Name { get; set; }
		internal string Material;
		internal string MaterialDatabase;
		internal readonly List<KeyValuePair<string, string>> Props = new List<KeyValuePair<string, string>>();

		public CustomPropertyManager CustomPropertyManager => this;

		public string Get(string FieldName) =>
			Props.FirstOrDefault(kv => string.Equals(kv.Key, FieldName, StringComparison.OrdinalIgnoreCase)).Value ?? "";

		public object GetNames() => Props.Select(kv => kv.Key).ToArray();
	}

	internal sealed class SwConfigurationManager : ConfigurationManager
	{
		readonly SwDocument mDoc;
		internal SwConfigurationManager(SwDocument doc) { mDoc = doc; }
		public Configuration ActiveConfiguration => mDoc.ActiveConfig;
	}

	internal sealed class SwComponent : Component2
	{
		readonly SwAssembly mOwner;
		internal readonly string Path;
		internal readonly string Stem;
		internal bool Suppressed;

		internal SwComponent(SwAssembly owner, string path, string stem, string name)
		{
			mOwner = owner;
			Path = path;
			Stem = stem;
			Name2 = name;
		}

		public string Name2 { get; set; }
		public string ReferencedConfiguration { get; set; }
		public string GetPathName() => Path;
		public bool IsSuppressed() => Suppressed;

		/// <summary>The component's document, loaded on first use; none for a suppressed component or a missing file.</summary>
		public object GetModelDoc2() => Suppressed ? null : mOwner.App.Reference(Path);

		public bool Select2(bool Append, int Mark)
		{
			if (!Append)
				mOwner.Selection.Clear();
			mOwner.Selection.Add(Name2);
			return true;
		}

		public bool DeSelect() => mOwner.Selection.Remove(Name2);
	}

	internal sealed class SwBody : Body2
	{
		readonly bool mSheetMetal;
		internal SwBody(bool sheetMetal) { mSheetMetal = sheetMetal; }
		public bool IsSheetMetal() => mSheetMetal;
	}

	internal sealed class SwFeature : Feature, SheetMetalFeatureData
	{
		readonly string mType;
		readonly SwPart mPart;

		internal SwFeature(string name, string type, SwPart part)
		{
			Name = name;
			mType = type;
			mPart = part;
		}

		public string Name { get; set; }
		public string GetTypeName2() => mType;
		public object GetNextFeature() => null;
		public object GetDefinition() => this;

		public double Thickness
		{
			get => mPart.Thickness;
			set => mPart.Thickness = value;
		}
	}
}
