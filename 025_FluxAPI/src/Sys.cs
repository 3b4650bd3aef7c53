/*
 * Static entry point of the API over the Flux engine: it forwards settings, files, editors and
 * messages to engine calls, and converts objects crossing the boundary. Engine objects going out
 * are wrapped into API types through a reflection table, and API objects coming in are unwrapped
 * through their non-public Q field. Init must run before the engine-facing members are used: it
 * stores the host window, hooks message and trigger routing and starts the engine. The static
 * constructor hooks editor events as soon as the class is first touched, independent of Init.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.ComponentModel;
using UI=Flux.UI;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace Flux.API;

public class Sys
{
	[Rep(659)] private RIShape Shape;
	[Rep(658)] private RILabel Label;
	[Rep(657)] private RIBitmap Bitmap;
	[Rep(3029)] private RILabel PageNo;

	#region Static members

	private static Window sWin;
	private static Action<EOut,string> mOutPrinter;
	private static Dictionary<Type,MethodInfo> sWrappers;
	private static Dictionary<Type,FieldInfo> sUnwrappers;

	#endregion
	#region Internal methods

	internal Sys()
	{
	}

	/// <summary>
	/// Turns an API wrapper back into its engine object by reading the type's Q field. Types
	/// without that field, or not in the table, come back unchanged. For example, a wrapped Part
	/// yields its core part, while a string passes through as is.
	/// </summary>
	private static object Unwrap(object raw)
	{
		if(raw is null) return null;
		// The wrapper tables are built lazily inside Wrap, so this call fills them before the
		// lookup.
		if(sUnwrappers is null) Wrap(raw);
		return sUnwrappers.TryGetValue(raw.GetType(),out FieldInfo field) && field is not null ? field.GetValue(raw) : raw;
	}

	/// <summary>
	/// With no printer set, the null-conditional call skips the arguments too, so the message is
	/// never formatted and no format error can be raised.
	/// </summary>
	private static void OutPrint(EOut severity,string message,params object[] args) { mOutPrinter?.Invoke(severity,string.Format(message,args)); }

	#endregion
	#region External functions

	public static string DataDir => FX.DataDir;

	public static double DPIScale => BA.DPIScale;
	public static uint FluxConfigRevision => ConfigSync.Revision;

	public static byte[] GetFluxConfig(uint incrementalStartRevision) => ConfigSync.Get(incrementalStartRevision);

	public static void InitLibrary()
	{
		// Does nothing before Init has stored a window; otherwise it reuses the existing panel or
		// creates one.
		if(sWin is not null) sWin.Content = (Flux.LuxPanel.It ?? Flux.LuxPanel.Create());
	}

	/// <summary>
	/// Called once by Library.Init after its hooks are in place: keeps the host window, routes the
	/// engine's messages to OutPrinter and its workflow triggers to WorkFlowChanged, starts the
	/// engine and puts the GL panel into the window.
	/// </summary>
	internal static void Init(Window win,ELib flags,string datapath)
	{
		sWin = win;
		// Severities and triggers are converted through their int values, so the engine's enums
		// and these API enums must keep matching numbers.
		FX.OutPrinter = (eo,fmt,args) => OutPrint((EOut)(int)eo,fmt,args);
		Hub.TriggerExternal += (o,trigger) => TriggerExternal(o,(ETrigger)(int)trigger);
		// The hooks are attached before FX.Init and the panel is placed after it, once sWin is
		// set.
		FX.Init();
		InitLibrary();
	}

	public static void Out(EOut severity,string message) => FX.Out((Flux.EOut)severity,"{0}",message);

	public static void Out(EOut severity,int idFormat,string args) => FX.Out((Flux.EOut)severity,idFormat.XL(),args);

	// io:

	public static void SetMarker(string dir,bool on) => FX.SetMarker(dir,on);

	public static void SaveCurl(object obj,string fileName) => AuCurl.Save(obj,fileName);
	public static void SaveCurl(object obj,TextWriter tw) => AuCurl.Save(obj,tw);

	public static object LoadCurl(string filename) => AuCurl.Load(filename);
	public static object LoadCurl(Stream stm) => AuCurl.Load(stm);

	public static object Selection
	{ get
		{	object raw = BHub.Selection;
			if(raw is null) return null;
			if(raw is IList raws)
			{	object[] wraps = raws.ToObjArray();
				for(int i=0;i<wraps.Length;i++) wraps[i] = Wrap(wraps[i]);
				return wraps;
			}
			return Wrap(raw);
		}
		set
		{	if(value is IList wraps)
			{	object[] raws = wraps.ToObjArray();
				for(int i=0;i<raws.Length;i++) raws[i] = Unwrap(raws[i]);
				BHub.Selection = raws;
			}
			else BHub.Selection = Unwrap(value);
		}
	}

	public static event Action<object> SelectionChanged;

	public static Color32 ScreenBgrd
	{	get => new Color32(BA.ScreenBgrd);
		set => BA.ScreenBgrd = value.Q;
	}

	public static bool Simulating => FX.Simulating;

	public static Action<string> FatalMessage
	{	get => BA.FatalMessage;
		set => BA.FatalMessage = value;
	}

	/// <summary>
	/// In test mode both version strings are fixed, so output does not depend on the build.
	/// </summary>
	public static string FluxVersion => BA.Testing ? "108" : FX.Version;
	public static string FluxBuild => BA.Testing ? "108" : FX.BuildNo.ToString();
	public static Window MainWin => BA.MainWin;
	public static Bound2 RCMain
	{	get => new Bound2(BA.RCMain);
		set => BA.RCMain = value.Q;
	}
	/// <summary>
	/// Four-digit year, month and day separated by dots.
	/// </summary>
	[Rep(4531)] public string Date => DateTime.Now.ToString("yyyy.MM.dd");
	/// <summary>
	/// Empty string, not null, when there is no current report.
	/// </summary>
	public static string ReportFile => (Report.Current is not null) ? Report.Current.Filename : "";
	public static bool Testing => BA.Testing;

	// kludges:

	/// <summary>Force nests to execute on same thread.</summary>
	public static bool UseSingleThreadInNesting
	{	get => FX.UseSingleThreadInNesting;
		set => FX.UseSingleThreadInNesting = value;
	}

	public static void SetPrimaryScreen() => FX.IssueCmd(ECmd.PrimaryScreen);

	// editors:

	static Sys()
	{
		// Only Part, Layout and NestJob senders are forwarded; events from any other sender are
		// dropped.
		Hub.EditorClosed += (sender,e) => { if(WrapDocument(sender) is object o) EditorClosed?.Invoke(o,e); };
		Hub.EditorActivated += (sender,e) => { if(WrapDocument(sender) is object o) EditorActivated?.Invoke(o,e); };
	}

	public static event EventHandler EditorClosed;

	public static event EventHandler EditorActivated;

	public static void OpenEditor(NestJob job) => Hub.Edit(job.Q);
	public static void CloseEditor(NestJob job) => FX.IssueCmd(ECmd.Close,job.Q);
	public static void OpenEditor(Part part) => Hub.Edit(part.Q);
	public static void CloseEditor(Part part) => FX.IssueCmd(ECmd.Close,part.Q);

	public static bool RunAppSettings() => SheafEdit.Run(SheafEdit.EPreset.AppConfig);

	public static bool RunMachineSettings(string machineID)
	{	Flux.Machine mac = Flux.Machine.Get(machineID,false,false);
		return SheafEdit.Run(SheafEdit.EPreset.MachineConfig,mac);
	}

	public static bool RunLaserDBEditor(CutConfig config) => BA.RunDialog(new LaserDBEditor(config.Q,true));

	public static bool RunMachineConfiguration(string machineId,CancelEventHandler onClosingDialogHandler) => Hub.ConfigureMachine(machineId,onClosingDialogHandler);

	public static void SetFluxConfig(byte[] data,bool fullReset) => ConfigSync.Set(data,fullReset);

	public static string GetWibu(int machineID) => Permit.GetWibu(machineID);

	/// <summary>
	/// An empty sequence writes nothing and leaves any existing file in place; otherwise the file
	/// is overwritten with one name per line.
	/// </summary>
	public static void SetBoostMaterials(IEnumerable<string> materials)
	{	string[] materialNames = materials.ToArray();
		if(materialNames.Length != 0)
		{	Directory.CreateDirectory(FX.DataDir + "/Recent");
			File.WriteAllLines(FX.DataDir + "/Recent/boost-materials.txt",materialNames);
		}
	}

	public static event Action<object,ETrigger> WorkFlowChanged;

	private static void OnSelectionChanged(object sender,EventArgs e) => SelectionChanged?.Invoke(Wrap(Selection));
	private static void TriggerExternal(object o,ETrigger trigger) => WorkFlowChanged?.Invoke(Wrap(o),trigger);
	/// <summary>
	/// Returns null for anything that is not one of the three document types.
	/// </summary>
	internal static object WrapDocument(object coreObj) => coreObj is Flux.Part prt ? Part.Wrap(prt) : coreObj is Flux.Layout lay ? Layout.Wrap(lay) : coreObj is Flux.NestJob job ? NestJob.Wrap(job) : null;

	/// <summary>
	/// Converts an engine object into its API wrapper. On first use it scans every type in this
	/// assembly. A static non-public Wrap with one parameter is keyed by that parameter's type, and
	/// each type's Q field is recorded, or null if it has none. Lookup is by exact runtime type, so
	/// a subclass without its own entry passes through unwrapped. Objects without a wrapper are
	/// returned unchanged.
	/// </summary>
	private static object Wrap(object raw)
	{
		if(raw is null) return null;
		if(raw.GetType()==typeof(object)) return null; // ignore prototype object {}
		if(sWrappers is null)
		{	sWrappers = new Dictionary<Type,MethodInfo>();
			sUnwrappers = new Dictionary<Type,FieldInfo>();
			foreach(Type type in typeof(Sys).Assembly.GetTypes())
			{	MethodInfo wrap = type.GetMethod("Wrap",BindingFlags.Static | BindingFlags.NonPublic);
				if(wrap is not null && wrap.GetParameters().Length==1) sWrappers[wrap.GetParameters()[0].ParameterType] = wrap;
				FieldInfo field = type.GetField("Q",BindingFlags.Instance | BindingFlags.NonPublic); // existing types without field are OK
				sUnwrappers[type] = field;
			}
		}
		// View models are reduced to the object they hold before the lookup.
		if(raw is VModel vmw) raw = vmw.Obj;
		if(raw is not null && sWrappers.TryGetValue(raw.GetType(),out MethodInfo inner)) raw = inner.Invoke(null,[raw]);
		return raw;
	}

	public static Action<EOut,string> OutPrinter { set => mOutPrinter = value; }
	#endregion
}
