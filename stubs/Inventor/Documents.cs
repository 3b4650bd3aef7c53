// Stand-in for Inventor documents (parts, sheet-metal parts, assemblies) with their iProperties, material, sheet
// thickness and assembly occurrences. No geometry is modelled: a document is plain state that DocumentFile reads and
// writes, and the calls read back what was set.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Inventor
{
	internal sealed class InvDocuments : Documents
	{
		readonly ApplicationClass mApp;
		readonly List<InvDocument> mDocs = new List<InvDocument>();
		internal InvDocument Active;
		int mNewCount;

		internal InvDocuments(ApplicationClass app) { mApp = app; }

		public int Count => mDocs.Count;

		InvDocument Find(string path) =>
			mDocs.FirstOrDefault(d => d.FullFileName != "" && string.Equals(Path.GetFullPath(d.FullFileName), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase));

		/// <summary>Opens a document file (or returns it when already open); a visible one becomes active.</summary>
		public Document Open(string FullDocumentName, bool OpenVisible = true)
		{
			var doc = Reference(FullDocumentName);
			if (OpenVisible)
			{
				doc.Visible = true;
				Active = doc;
			}
			return doc;
		}

		/// <summary>A document referenced by an assembly: loaded once, kept open, not made active.</summary>
		internal InvDocument Reference(string path)
		{
			var doc = Find(path);
			if (doc != null)
				return doc;
			if (!File.Exists(path))
				throw new COMException("Unable to open " + path, unchecked((int)0x80004005));
			var type = DocumentFile.ReadType(path)
				?? (Path.GetExtension(path).Equals(".iam", StringComparison.OrdinalIgnoreCase) ? DocumentTypeEnum.kAssemblyDocumentObject : DocumentTypeEnum.kPartDocumentObject);
			doc = InvDocument.Create(this, type, Path.GetFullPath(path));
			DocumentFile.Read(doc, path);
			mDocs.Add(doc);
			return doc;
		}

		public Document Add(DocumentTypeEnum DocumentType, string TemplateFileName = "", bool CreateVisible = true)
		{
			var doc = InvDocument.Create(this, DocumentType, "");
			if (!string.IsNullOrEmpty(TemplateFileName) && File.Exists(TemplateFileName))
				DocumentFile.Read(doc, TemplateFileName);
			doc.NewName = (DocumentType == DocumentTypeEnum.kAssemblyDocumentObject ? "Assembly" : "Part") + ++mNewCount;
			mDocs.Add(doc);
			if (CreateVisible)
			{
				doc.Visible = true;
				Active = doc;
			}
			return doc;
		}

		internal void Close(InvDocument doc)
		{
			mDocs.Remove(doc);
			if (Active == doc)
				Active = mDocs.LastOrDefault(d => d.Visible);
		}

		public IEnumerator GetEnumerator() => mDocs.GetEnumerator();
	}

	internal abstract class InvDocument : Document
	{
		internal const string PartSubType = "{4D29B490-49B2-11D0-93C3-7E0706000000}";
		internal const string SheetMetalSubType = "{9C464203-9BAE-11D3-8BAD-0060B0CE6BB4}";
		internal const string AssemblySubType = "{E60F81E1-49B3-11D0-93C3-7E0706000000}";

		internal readonly InvDocuments Docs;
		internal bool Visible;
		internal string NewName;
		string mDisplayName;
		internal readonly InvPropertySets Props = new InvPropertySets();

		protected InvDocument(InvDocuments docs, string path)
		{
			Docs = docs;
			FullFileName = path ?? "";
		}

		internal static InvDocument Create(InvDocuments docs, DocumentTypeEnum type, string path) =>
			type == DocumentTypeEnum.kAssemblyDocumentObject ? new InvAssembly(docs, path) : (InvDocument)new InvPart(docs, path);

		/// <summary>The file name without its extension (Inventor's default display), or the new document's name.</summary>
		public string DisplayName
		{
			get => mDisplayName ?? (FullFileName != "" ? Path.GetFileNameWithoutExtension(FullFileName) : NewName);
			set => mDisplayName = value;
		}

		public string FullFileName { get; private set; }
		public abstract DocumentTypeEnum DocumentType { get; }
		public abstract string SubType { get; }
		public PropertySets PropertySets => Props;

		public void Save()
		{
			if (FullFileName == "")
				throw new COMException("The document has no file name.", unchecked((int)0x80004005));
			DocumentFile.Write(this, FullFileName);
		}

		public void SaveAs(string FileName, bool SaveCopyAs)
		{
			DocumentFile.Write(this, FileName);
			if (!SaveCopyAs)
				FullFileName = Path.GetFullPath(FileName);
		}

		public void Close(bool SkipSave = false) => Docs.Close(this);
	}

	internal sealed class InvPart : InvDocument, PartDocument, SheetMetalComponentDefinition, Parameter
	{
		internal bool SheetMetal;
		/// <summary>Sheet thickness in centimetres.</summary>
		internal double Thickness;
		internal string Material = "";

		internal InvPart(InvDocuments docs, string path) : base(docs, path) { }

		public override DocumentTypeEnum DocumentType => DocumentTypeEnum.kPartDocumentObject;
		public override string SubType => SheetMetal ? SheetMetalSubType : PartSubType;
		public Asset ActiveMaterial => new InvAsset(Material);

		/// <summary>For a sheet-metal part it is also the SheetMetalComponentDefinition.</summary>
		public PartComponentDefinition ComponentDefinition => SheetMetal ? this : new InvPartDefinition(this);

		object ComponentDefinition.Document => this;
		Parameter SheetMetalComponentDefinition.Thickness => this;
		string Parameter.Name => "Thickness";
		object Parameter.Value
		{
			get => Thickness;
			set => Thickness = Convert.ToDouble(value);
		}
	}

	internal sealed class InvPartDefinition : PartComponentDefinition
	{
		internal InvPartDefinition(InvPart part) { Document = part; }
		public object Document { get; }
	}

	internal sealed class InvAssembly : InvDocument, AssemblyDocument, AssemblyComponentDefinition, ComponentOccurrences
	{
		internal readonly List<InvOccurrence> Occurrences = new List<InvOccurrence>();

		internal InvAssembly(InvDocuments docs, string path) : base(docs, path) { }

		public override DocumentTypeEnum DocumentType => DocumentTypeEnum.kAssemblyDocumentObject;
		public override string SubType => AssemblySubType;
		public AssemblyComponentDefinition ComponentDefinition => this;
		object ComponentDefinition.Document => this;
		ComponentOccurrences AssemblyComponentDefinition.Occurrences => this;

		internal void AddOccurrence(string path, bool suppressed)
		{
			var stem = Path.GetFileNameWithoutExtension(path);
			int n = Occurrences.Count(o => string.Equals(o.Stem, stem, StringComparison.OrdinalIgnoreCase)) + 1;
			Occurrences.Add(new InvOccurrence(this, path, stem, stem + ":" + n, suppressed));
		}

		public int Count => Occurrences.Count;
		public ComponentOccurrence this[int Index] => Index >= 1 && Index <= Occurrences.Count ? Occurrences[Index - 1] : throw Named<InvOccurrence>.Invalid();
		public IEnumerator GetEnumerator() => Occurrences.GetEnumerator();
	}

	internal sealed class InvOccurrence : ComponentOccurrence, ComponentOccurrencesEnumerator
	{
		readonly InvAssembly mOwner;
		internal readonly string Path, Stem;

		internal InvOccurrence(InvAssembly owner, string path, string stem, string name, bool suppressed)
		{
			mOwner = owner;
			Path = path;
			Stem = stem;
			Name = name;
			Suppressed = suppressed;
		}

		public string Name { get; set; }
		public bool Suppressed { get; }

		/// <summary>The referenced document's definition, loaded on first use; none for a suppressed occurrence.</summary>
		public ComponentDefinition Definition
		{
			get
			{
				if (Suppressed)
					return null;
				var doc = mOwner.Docs.Reference(Path);
				return doc is InvAssembly a ? a : ((InvPart)doc).ComponentDefinition;
			}
		}

		public DocumentTypeEnum DefinitionDocumentType =>
			System.IO.Path.GetExtension(Path).Equals(".iam", StringComparison.OrdinalIgnoreCase) ? DocumentTypeEnum.kAssemblyDocumentObject : DocumentTypeEnum.kPartDocumentObject;

		/// <summary>The occurrences inside a sub-assembly; empty for a part.</summary>
		public ComponentOccurrencesEnumerator SubOccurrences => this;

		IEnumerable<InvOccurrence> Subs => Definition is InvAssembly a ? a.Occurrences : Enumerable.Empty<InvOccurrence>();
		int ComponentOccurrencesEnumerator.Count => Subs.Count();
		IEnumerator IEnumerable.GetEnumerator() => Subs.GetEnumerator();
	}

	internal sealed class InvPropertySets : PropertySets
	{
		internal const string Summary = "Inventor Summary Information", DocSummary = "Inventor Document Summary Information",
			DesignTracking = "Design Tracking Properties", UserDefined = "Inventor User Defined Properties";

		readonly Named<InvPropertySet> mSets = new Named<InvPropertySet>(s => s.Name);

		internal InvPropertySets()
		{
			foreach (var (name, display) in new[] { (Summary, "Summary"), (DocSummary, "Document Summary"), (DesignTracking, "Project"), (UserDefined, "Custom") })
				mSets.Add(new InvPropertySet(name, display));
		}

		internal InvPropertySet Set(string name) => mSets.Find(name);
		public int Count => mSets.Count;
		public PropertySet this[object Index] => mSets[Index];
		public IEnumerator GetEnumerator() => mSets.GetEnumerator();
	}

	internal sealed class InvPropertySet : PropertySet
	{
		readonly Named<InvProperty> mProps = new Named<InvProperty>(p => p.Name);

		internal InvPropertySet(string name, string display)
		{
			Name = name;
			DisplayName = display;
		}

		public string Name { get; }
		public string DisplayName { get; }
		public int Count => mProps.Count;
		public Property this[object Index] => mProps[Index];
		internal InvProperty Find(string name) => mProps.Find(name);

		/// <summary>Sets a property, adding it when the set doesn't have it yet.</summary>
		internal void Set(string name, object value)
		{
			var p = mProps.Find(name);
			if (p != null)
				p.Value = value;
			else
				mProps.Add(new InvProperty(name) { Value = value });
		}

		public Property Add(object PropValue, object Name = null, object PropId = null) =>
			mProps.Add(new InvProperty(Convert.ToString(Name ?? PropId)) { Value = PropValue });

		public IEnumerator GetEnumerator() => mProps.GetEnumerator();
	}

	internal sealed class InvProperty : Property
	{
		internal InvProperty(string name) { Name = DisplayName = name; }
		public string Name { get; }
		public string DisplayName { get; }
		public object Value { get; set; }
	}
}
