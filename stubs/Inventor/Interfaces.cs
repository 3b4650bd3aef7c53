// Stand-in for Autodesk Inventor's interop library (Autodesk.Inventor.Interop, namespace Inventor), which ships with
// Inventor and can't be had here. It declares, with Inventor's signatures, the members the add-in calls: the add-in
// server interface, the ribbon, button definitions and their OnExecute event, the active document, material library
// and translator add-ins; plus the document members an add-in reads to save parts (file name, sub type, iProperties,
// sheet thickness, assembly occurrences, SaveAs and a translator's SaveCopyAs) and the host-side calls through which
// a host example plays Inventor's part (Documents.Open/Add, ApplicationAddIn.Activate, ButtonDefinition.Execute).
// The objects behind them (Application.cs, Documents.cs, UserInterface.cs) hold plain state.
using System.Collections;

namespace Inventor
{
	public enum CommandTypesEnum
	{
		kShapeEditCmdType,
		kQueryOnlyCmdType,
		kFilePropertyEditCmdType,
		kNonShapeEditCmdType,
		kEditMaskCmdType
	}

	public enum ButtonDisplayEnum
	{
		kDisplayTextInLearningMode,
		kAlwaysDisplayText,
		kNoTextWithIcon
	}

	public enum DocumentTypeEnum
	{
		kUnknownDocumentObject = 12289,
		kPartDocumentObject = 12290,
		kAssemblyDocumentObject = 12291,
		kDrawingDocumentObject = 12292
	}

	public enum IOMechanismEnum
	{
		kFileBrowseIOMechanism = 13059
	}

	public delegate void ButtonDefinitionSink_OnExecuteEventHandler(NameValueMap Context);

	/// <summary>What Inventor calls on an add-in.</summary>
	public interface ApplicationAddInServer
	{
		void Activate(ApplicationAddInSite AddInSiteObject, bool FirstTime);
		void Deactivate();
		void ExecuteCommand(int CommandID);
		object Automation { get; }
	}

	public interface ApplicationAddInSite
	{
		Application Application { get; }
	}

	public interface Application
	{
		Document ActiveDocument { get; }
		AssetLibrary ActiveMaterialLibrary { get; }
		/// <summary>The window handle of Inventor's main frame.</summary>
		int MainFrameHWND { get; }
		ApplicationAddIns ApplicationAddIns { get; }
		UserInterfaceManager UserInterfaceManager { get; }
		CommandManager CommandManager { get; }
		Documents Documents { get; }
		TransientObjects TransientObjects { get; }
	}

	public interface ApplicationAddIns : IEnumerable
	{
		int Count { get; }
		/// <summary>The add-in with a client id, as ItemById["{...}"].</summary>
		ItemByIdProperty ItemById { get; }
	}

	/// <summary>The indexed property ItemById of ApplicationAddIns (an indexed COM property in the interop library).</summary>
	public interface ItemByIdProperty
	{
		ApplicationAddIn this[string ClientId] { get; }
	}

	public interface ApplicationAddIn
	{
		string ClientId { get; }
		string DisplayName { get; }
		bool Activated { get; }
		object Automation { get; }
		void Activate();
		void Deactivate();
	}

	public interface TranslatorAddIn : ApplicationAddIn
	{
		bool get_HasSaveCopyAsOptions(object SourceObject, TranslationContext Context, NameValueMap Options);
		void SaveCopyAs(object SourceObject, TranslationContext Context, NameValueMap Options, DataMedium TargetData);
	}

	public interface TransientObjects
	{
		TranslationContext CreateTranslationContext();
		NameValueMap CreateNameValueMap();
		DataMedium CreateDataMedium();
	}

	public interface TranslationContext
	{
		IOMechanismEnum Type { get; set; }
	}

	public interface DataMedium
	{
		string FileName { get; set; }
	}

	public interface NameValueMap
	{
		int Count { get; }
		/// <summary>A value by name, or by 1-based index.</summary>
		object this[object Index] { get; set; }
		void Add(string Name, object Value);
	}

	public interface Asset
	{
		string DisplayName { get; }
		string Name { get; }
	}

	public interface MaterialAsset : Asset { }

	public interface AssetLibrary
	{
		string DisplayName { get; }
		/// <summary>The library's materials (MaterialAsset items).</summary>
		AssetsEnumerator MaterialAssets { get; }
	}

	public interface AssetsEnumerator : IEnumerable
	{
		int Count { get; }
		Asset this[object Index] { get; }
	}

	public interface Documents : IEnumerable
	{
		int Count { get; }
		Document Open(string FullDocumentName, bool OpenVisible = true);
		Document Add(DocumentTypeEnum DocumentType, string TemplateFileName = "", bool CreateVisible = true);
	}

	public interface Document
	{
		string DisplayName { get; set; }
		string FullFileName { get; }
		DocumentTypeEnum DocumentType { get; }
		/// <summary>The document sub type id, e.g. the sheet-metal part's.</summary>
		string SubType { get; }
		PropertySets PropertySets { get; }
		void Save();
		void SaveAs(string FileName, bool SaveCopyAs);
		void Close(bool SkipSave = false);
	}

	public interface PartDocument : Document
	{
		Asset ActiveMaterial { get; }
		PartComponentDefinition ComponentDefinition { get; }
	}

	public interface AssemblyDocument : Document
	{
		AssemblyComponentDefinition ComponentDefinition { get; }
	}

	public interface ComponentDefinition
	{
		object Document { get; }
	}

	public interface PartComponentDefinition : ComponentDefinition { }

	/// <summary>The component definition of a sheet-metal part.</summary>
	public interface SheetMetalComponentDefinition : PartComponentDefinition
	{
		Parameter Thickness { get; }
	}

	public interface Parameter
	{
		string Name { get; }
		/// <summary>In Inventor's internal length unit, centimetres.</summary>
		object Value { get; set; }
	}

	public interface AssemblyComponentDefinition : ComponentDefinition
	{
		ComponentOccurrences Occurrences { get; }
	}

	public interface ComponentOccurrences : IEnumerable
	{
		int Count { get; }
		/// <summary>1-based.</summary>
		ComponentOccurrence this[int Index] { get; }
	}

	public interface ComponentOccurrence
	{
		string Name { get; set; }
		bool Suppressed { get; }
		ComponentDefinition Definition { get; }
		DocumentTypeEnum DefinitionDocumentType { get; }
		ComponentOccurrencesEnumerator SubOccurrences { get; }
	}

	public interface ComponentOccurrencesEnumerator : IEnumerable
	{
		int Count { get; }
	}

	public interface PropertySets : IEnumerable
	{
		int Count { get; }
		/// <summary>A set by name (e.g. "Design Tracking Properties") or by 1-based index.</summary>
		PropertySet this[object Index] { get; }
	}

	public interface PropertySet : IEnumerable
	{
		string Name { get; }
		string DisplayName { get; }
		int Count { get; }
		/// <summary>A property by name or by 1-based index.</summary>
		Property this[object Index] { get; }
		Property Add(object PropValue, object Name = null, object PropId = null);
	}

	public interface Property
	{
		string Name { get; }
		string DisplayName { get; }
		object Value { get; set; }
	}

	public interface CommandManager
	{
		ControlDefinitions ControlDefinitions { get; }
	}

	public interface ControlDefinitions : IEnumerable
	{
		int Count { get; }
		/// <summary>A definition by internal name or by 1-based index.</summary>
		ControlDefinition this[object Index] { get; }
		ButtonDefinition AddButtonDefinition(string DisplayName, string InternalName, CommandTypesEnum Classification, object ClientId = null,
			string DescriptionText = "", string ToolTipText = "", object StandardIcon = null, object LargeIcon = null,
			ButtonDisplayEnum ButtonDisplay = ButtonDisplayEnum.kDisplayTextInLearningMode);
	}

	public interface ControlDefinition
	{
		string DisplayName { get; set; }
		string InternalName { get; }
		string ClientId { get; }
		bool Enabled { get; set; }
		void Execute();
	}

	public interface ButtonDefinition : ControlDefinition
	{
		event ButtonDefinitionSink_OnExecuteEventHandler OnExecute;
	}

	public interface UserInterfaceManager
	{
		/// <summary>The ribbons by name: "ZeroDoc", "Part", "Assembly", "Drawing", "Presentation".</summary>
		Ribbons Ribbons { get; }
	}

	public interface Ribbons : IEnumerable
	{
		Ribbon this[object Index] { get; }
	}

	public interface Ribbon
	{
		string InternalName { get; }
		RibbonTabs RibbonTabs { get; }
	}

	public interface RibbonTabs : IEnumerable
	{
		int Count { get; }
		RibbonTab this[object Index] { get; }
		RibbonTab Add(string DisplayName, string InternalName, string ClientId, string TargetTabInternalName = "", bool InsertBeforeTargetTab = false, bool Contextual = false);
	}

	public interface RibbonTab
	{
		string DisplayName { get; }
		string InternalName { get; }
		RibbonPanels RibbonPanels { get; }
	}

	public interface RibbonPanels : IEnumerable
	{
		int Count { get; }
		RibbonPanel this[object Index] { get; }
		RibbonPanel Add(string DisplayName, string InternalName, string ClientId, string TargetPanelInternalName = "", bool InsertBeforeTargetPanel = false);
	}

	public interface RibbonPanel
	{
		string DisplayName { get; }
		string InternalName { get; }
		CommandControls CommandControls { get; }
	}

	public interface CommandControls : IEnumerable
	{
		int Count { get; }
		CommandControl this[object Index] { get; }
		CommandControl AddButton(ButtonDefinition ButtonDefinition, bool UseLargeIcon = false, bool ShowText = true, string TargetControlInternalName = "", bool InsertBeforeTargetControl = false);
	}

	public interface CommandControl
	{
		string InternalName { get; }
		ControlDefinition ControlDefinition { get; }
	}
}
