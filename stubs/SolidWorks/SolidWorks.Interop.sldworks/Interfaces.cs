// Stand-in for the SolidWorks application interop library (SolidWorks.Interop.sldworks), which ships with SolidWorks
// and can't be had here. The add-in names these types through the older namespace SldWorks; it also imports
// SolidWorks.Interop.sldworks, which is declared at the end so that import resolves.
// Only the members the add-in calls, with SolidWorks' signatures, plus the application and document events an add-in
// attaches to and the host-side calls (OpenDoc6, NewDocument, ActivateDoc, CloseDoc, RunCommand) through which a host
// example plays SolidWorks' part. The objects behind them (SldWorksClass, Documents.cs) hold plain state.
namespace SldWorks
{
	public delegate int DSldWorksEvents_ActiveDocChangeNotifyEventHandler();
	public delegate int DSldWorksEvents_ActiveModelDocChangeNotifyEventHandler();
	public delegate int DSldWorksEvents_DocumentLoadNotify2EventHandler(string docTitle, string docPath);
	public delegate int DSldWorksEvents_FileNewNotify2EventHandler(object NewDoc, int DocType, string TemplateName);
	public delegate int DSldWorksEvents_FileOpenPostNotifyEventHandler(string FileName);
	public delegate int DPartDocEvents_DestroyNotifyEventHandler();
	public delegate int DAssemblyDocEvents_DestroyNotifyEventHandler();
	public delegate int DDrawingDocEvents_DestroyNotifyEventHandler();

	public interface ISldWorks
	{
		object ActiveDoc { get; }
		bool SetAddinCallbackInfo(int ModuleHandle, object AddinCallbacks, int Cookie);
		CommandManager GetCommandManager(int Cookie);
		object GetFirstDocument();
		int GetDocumentCount();
		object ActivateDoc(string Name);
		void CloseDoc(string Name);
		bool RemoveMenu(int DocType, string MenuItemString, string CallbackFcnAndModule);
		int GetMaterialDatabaseCount();
		object GetMaterialDatabases();
		ModelDoc2 OpenDoc6(string FileName, int Type, int Options, string Configuration, ref int Errors, ref int Warnings);
		object NewDocument(string TemplateName, int PaperSize, double Width, double Height);
		bool RunCommand(int CommandID, string NewTitle);
	}

	public interface DSldWorksEvents_Event
	{
		event DSldWorksEvents_ActiveDocChangeNotifyEventHandler ActiveDocChangeNotify;
		event DSldWorksEvents_ActiveModelDocChangeNotifyEventHandler ActiveModelDocChangeNotify;
		event DSldWorksEvents_DocumentLoadNotify2EventHandler DocumentLoadNotify2;
		event DSldWorksEvents_FileNewNotify2EventHandler FileNewNotify2;
		event DSldWorksEvents_FileOpenPostNotifyEventHandler FileOpenPostNotify;
	}

	/// <summary>The application object with its events (the coclass interface; SldWorksClass is the object).</summary>
	public interface SldWorks : ISldWorks, DSldWorksEvents_Event { }

	public interface ModelDoc2
	{
		/// <summary>The document type, a swDocumentTypes_e value.</summary>
		int GetType();
		object GetNext();
		string GetPathName();
		void Save();
		int SaveAsSilent(string NewName, bool saveAsCopy);
		bool ShowConfiguration2(string ConfigurationName);
		object GetConfigurationNames();
		Configuration IGetActiveConfiguration();
		ConfigurationManager ConfigurationManager { get; }
		string get_CustomInfo(string FieldName);
		object GetCustomInfoNames();
		bool SelectByName(int Mark, string Name);
		object FirstFeature();
	}

	public interface PartDoc
	{
		object GetBodies(int BodyType);
		string GetMaterialPropertyName2(string ConfigName, out string Database);
		string MaterialIdName { get; }
		string MaterialUserName { get; }
		event DPartDocEvents_DestroyNotifyEventHandler DestroyNotify;
	}

	public interface AssemblyDoc
	{
		int GetComponentCount(bool TopLevelOnly);
		object GetComponents(bool ToplevelOnly);
		event DAssemblyDocEvents_DestroyNotifyEventHandler DestroyNotify;
	}

	public interface DrawingDoc
	{
		event DDrawingDocEvents_DestroyNotifyEventHandler DestroyNotify;
	}

	public interface Component2
	{
		string Name2 { get; set; }
		string ReferencedConfiguration { get; set; }
		string GetPathName();
		bool IsSuppressed();
		object GetModelDoc2();
		bool Select2(bool Append, int Mark);
		bool DeSelect();
	}

	public interface Body2
	{
		bool IsSheetMetal();
	}

	public interface Configuration
	{
		string Name { get; set; }
		CustomPropertyManager CustomPropertyManager { get; }
	}

	public interface ConfigurationManager
	{
		Configuration ActiveConfiguration { get; }
	}

	public interface CustomPropertyManager
	{
		string Get(string FieldName);
		object GetNames();
	}

	public interface Feature
	{
		string Name { get; set; }
		string GetTypeName2();
		object GetNextFeature();
		object GetDefinition();
	}

	/// <summary>Definition of the "SheetMetal" feature of a sheet-metal part.</summary>
	public interface SheetMetalFeatureData
	{
		/// <summary>Sheet thickness in metres.</summary>
		double Thickness { get; set; }
	}

	public interface ICommandManager
	{
		CommandGroup CreateCommandGroup(int UserID, string Title, string ToolTip, string Hint, int Position);
		bool RemoveCommandGroup(int UserID);
		CommandTab GetCommandTab(int DocumentType, string Name);
		CommandTab AddCommandTab(int Type, string Name);
		bool RemoveCommandTab(CommandTab Tab);
		bool RemoveFlyoutGroup(int UserID);
	}

	public interface CommandManager : ICommandManager { }

	public interface ICommandGroup
	{
		string LargeIconList { get; set; }
		string SmallIconList { get; set; }
		string LargeMainIcon { get; set; }
		string SmallMainIcon { get; set; }
		bool HasToolbar { get; set; }
		bool HasMenu { get; set; }
		/// <returns>the index of the item in the group</returns>
		int AddCommandItem2(string Name, int Position, string HintString, string ToolTip, int ImageListIndex, string CallbackFunction, string EnableMethod, int UserID, int MenuTBOption);
		bool AddSpacer2(int Position, int MenuTBOption);
		bool Activate();
		/// <summary>The command id of the item at Index, known once the group is activated.</summary>
		int get_CommandID(int Index);
	}

	public interface CommandGroup : ICommandGroup { }

	public interface CommandTab
	{
		string Name { get; set; }
		CommandTabBox AddCommandTabBox();
		int GetCommandTabBoxCount();
		CommandTabBox IGetCommandTabBoxes(int Count);
		bool RemoveCommandTabBox(CommandTabBox Box);
	}

	public interface CommandTabBox
	{
		/// <param name="CommandIDs">int[] of command ids</param>
		/// <param name="TextType">int[] of swCommandTabButtonTextDisplay_e values, one per command</param>
		bool AddCommands(object CommandIDs, object TextType);
		/// <param name="CommandIDs">an int or an int[] of command ids</param>
		bool RemoveCommands(object CommandIDs);
	}
}

namespace SolidWorks.Interop.sldworks
{
	// The add-in imports this namespace; the types it uses live in SldWorks.
	internal static class NamespaceMarker { }
}
