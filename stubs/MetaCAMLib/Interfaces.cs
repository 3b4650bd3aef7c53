// Stand-in for MetaCAM's COM type library (the MetaCAMLib interop assembly): the automation
// interfaces the suite calls on a running MetaCAM. Object-valued results are typed dynamic, as
// they are seen through an embedded COM interop library.
namespace MetaCAMLib
{
	/// <summary>The MetaCAM application or engine object (ProgIDs MetaCAM5.Application[.5], MetaCAM.Engine).</summary>
	public interface IaMetaCAM
	{
		int GetPartCount();
		dynamic GetPartByIndex(int index);
		dynamic GetActivePart();
		dynamic GetActiveLayout();
		dynamic GetSysHelper();
		dynamic OpenPart(string file);
		dynamic OpenLayout(string file);
		dynamic ImportDXF(string file);
		void OpenFile(string file, int flags);
		dynamic GetActiveModel();
		string GetBuildNumber();
		int IsReady();
		void SetErrorLog(string file, int flags);
		void Show(int show);
		void Close();
		void DoMiscOperation(string operation);
	}

	/// <summary>A part open in MetaCAM.</summary>
	public interface IaPart
	{
		int Machine { get; set; }
		string Material { get; set; }
		double thickness { get; set; }
		int Pane { get; set; }
		double GetNumericProp(int prop);
		string GetStringProp(int prop);
		string GetUsedToolProp(int tool, int prop);
		int GetEntityCount();
		int GetEntityType(int index);
		dynamic GetEntity(int index);
		dynamic GetTextEntity(int index);
		dynamic GetPline(int index);
		int PlaceTool(string toolName, double angle, int patternType, double x, double y, double patternAngle, int countX, int countY, double pitchX, double pitchY, double rotation);
		void ExplodePunchTooling(string toolName, int flags);
		void AutoTool();
		void DoSequencing(int mode);
		void CreateLayer(string name, int color, int lineType, int width, int flags);
		int EngraveText(string text, double height, string font, double x, double y, double angle, int alignment, int flags);
		void UseCAMProps(string name);
		void GenerateCode(string file);
		string GetFile();
		void Rotate(double radians);
		void MoveToOrigin();
		void ZoomExtents();
		void Save();
		void SaveAs(string file);
		void Close();
	}

	/// <summary>A nest layout open in MetaCAM.</summary>
	public interface IaLayout
	{
		string Name { get; set; }
		int Dirty { get; }
		double GetNumericProp(int prop);
		string GetUsedToolProp(int tool, int prop);
		int GetUniquePartCount();
		int GetToolingStatus();
		void InsertPart(string file, int flags);
		void IssueCommand(int command, int arg);
		void SliceTheSheet(double sizeX, double sizeY, double gapX, double gapY, int countX, int countY, int flags);
		void DoSequencing(int mode);
		void GenerateCode(string file);
		void GenerateCodeAndDisplay(int flags);
		string GetFile();
		void SaveAs(string file, int flags);
		void Close();
	}

	/// <summary>A polyline entity of a part.</summary>
	public interface IaPline
	{
		int GetSegCount();
		double GetSegProp(int seg, int prop);
	}

	/// <summary>Any entity of a part.</summary>
	public interface IaEntity
	{
		string layername { get; set; }
	}

	/// <summary>A text entity of a part.</summary>
	public interface IaTextEntity
	{
		string text { get; set; }
		double x { get; set; }
		double y { get; set; }
	}

	/// <summary>MetaCAM's helper object (INI access, idle wait).</summary>
	public interface IaSysHelper
	{
		string ReadINIString(string section, string key, string defaultValue, string file);
		void Wait();
	}
}
