/*
 * Serves command requests from an external caller: Run reads a request IniFile, sends its Type to
 * one Do handler, and writes a matching .fxresp response IniFile beside the request, then starts
 * the program named by FLUXFILEMEDIATOR on it. Handlers either fill mOut directly or queue
 * messages through Error, Warning and Message. WriteErrorsAndWarnings turns that queue into Error
 * and Warning sections with text in every language, while GenerateOutputs and
 * WriteBendResponseFile add the produced files as Output sections. Running jobs are recorded in a
 * shared named memory map of fixed-size slots, each kept alive by a per-process named mutex, so
 * DoProcessStatus in any process can list them. A second constructor builds an already completed
 * Interactive response that can be sent later through CallMediator.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using System.Text;

namespace Flux;
public class FBoost {
	/// <summary>
	/// Codes reported as ErrorID. Numbering starts at 1 and follows declaration order, so inserting
	/// or moving a member renumbers every later one for the caller. WriteBendResponseFile finds
	/// members by name when they match an EBStatus, EBCStatus or EFStatus flag; a flag with no
	/// member of the same name falls back to Other.
	/// </summary>
	public enum E {
		FileMissing = 1,
		CantLoadPart,
		CantConvertTo3D,
		BadWorkplace,
		BadMachineID,
		CantSwitchToBending,
		BadToolList,
		UnknownCommand,
		BadJobId,
		NoLicense,
		FlangeTooNarrow,
		BGSingle,
		ACBFlange,
		ACBOffRange,
		PunchMissing,
		PunchCrash,
		PunchDieCrash,
		PunchSpan,
		DieMissing,
		DieCrash,
		DieSpan,
		ACBHole,
		BGStroke,
		RamCrash,
		BendTooLong,
		BendTooAcute,
		ToolTooShort,
		BGMissing,
		BGPunchCrash,
		BGDieCrash,
		BGCrash,
		BendGuardCrash,
		PunchOverload,
		DieOverload,
		PunchProcess,
		SensorOnEdge,
		SensorsTooClose,
		BedCrash,
		MCOverload,
		FloorCrash,
		FrameCrash,
		BGPoor,
		BGVeryPoor,
		OverbendCrash,
		TippingBack,
		Fractured,
		SelfCrash,
		ACBReference,
		BGACBCrash,
		ACBCrash,
		ClampCrash,
		ToolNotClamped,
		BACrash,
		BAMissing,
		BAPoor,
		Other,
		NoMCLicense,
		NoBendLines,
		BadOpenGL,
		NoHemmingBar,
		DifferentMachines,
		NotReadyForTSO,
		ACBLaserCrash,
		ACBLengthLow,
		ACBLengthVeryLow,
		ACBOneLaserUsed,
		PartPartCrash,
		UJawCrash,
		LJawCrash,
		ENWCrash,
		ENWPlateCrash,
		BladeCrash,
		ZBWBladeCrash,
		TableCrash,
		NoGripper,
		SpanTooShort,
		ZBWTooShort,
		CFrameCrash,
		GripperOverrun,
		BGDisengaged,
		BladeOverload,
		JawOverload,
		ZBWFrameCrash,
		GripperCrash,
		GripLJCrash,
		GripUJCrash,
		GripENWCrash,
		RotorCrash,
		FGDisengaged,
		NoPlier,
		ZBWGaugingCrash,
		HornCrash,
		RotorSlip,
		ZBWOverrun,
		RotateOverflow,
		FGCrash,
		RFrameCrash,
		ErrOffCenter,
		PartTooThin,
		PartTooThick,
		PartTooSmall,
		ManualExtract,
		ENWCrashOverbend,
		ENWPlateCrashOverbend,
		UJawCrashOverbend,
		LJawCrashOverbend,
		SpanShort,
		ZBWShort,
		WeakGripper,
		WeakPlier,
		ReverseMove,
		WarnOffCenter,
		HoleNearFlex,
		AdapterGap,
		BGDieWingCrash,
		DieMissing2,
		PunchMissing2,
		DieProcess,
		DieExcess,
		PunchExcess,
		RobotPart,
		RobotFrame,
		RobotPunch,
		RobotDie,
		RobotCell,
		RobotTable,
		RobotRam,
		GripperPart,
		GripperFrame,
		GripperPunch,
		GripperDie,
		GripperCell,
		GripperTable,
		GripperRam,
		CellCell,
		CellFrame,
		CellRail,
		CellTable,
		GripperFloor,
		GripperRobot,
		GripperRegrip,
		PartRegrip,
		RobotRegrip,
		RegripRegrip,
		GripperDispenser,
		RobotDispenser,
		GripperWeak,
		RobotStroke,
		CupLeaking,
		ImpossibleIK,
		RGStnLeaking,
		DepositUnstable,
		GripperNearDie,
		CupNearHole,
		DepositNearRail,
		RGStnFlimsy,
		RobotACBLaser,
		GripperACBLaser,
		PunchOverhang,
		DieOverhang,
		SSCrash,
		SSBGCrash,
		HoleUnderJaw,
		RobotOverload,
		WidePunchOB,
		WideDieOB,
		BGSwivelUnit,
		OldBeldavex,
		PartChanged,
		SeqChanged,
		PartTooBig,
		GripperSelf,
		GripperDeposit,
		GripperDepositSim,
		BendSkipped,
	};
	/// <summary>
	/// One queued error or warning. EB or EC is nonzero only for messages made by Message, whose
	/// Args[0] is the simulation stage and whose remaining Args are extra values; for other
	/// messages Args are written exactly as given.
	/// </summary>
	private class Msg {
		public bool Error;
		public E E;
		public EBStatus EB;
		public EBCStatus EC;
		public object[] Args;
	}

	/// <summary>
	/// Folder that receives the response file, generated outputs and copied machine files; it is
	/// taken from the request path or the response path.
	/// </summary>
	private string mDir;
	private readonly IniFile mIni;
	private string mJobId;
	/// <summary>
	/// Fixed identifiers reported for the &lt;Catalog&gt;, &lt;Default&gt; and &lt;Inventory&gt;
	/// pseudo tool lists by DoListToolLists and DoDescribeToolList, so callers can tell these apart
	/// from real lists, which carry their own Guid.
	/// </summary>
	private readonly Guid mGCatalog = Guid.Parse("{DE16D2D8-54DC-4CCF-A4B2-5A99E3FB38ED}");
	private readonly Guid mGDefault = Guid.Parse("{68409E4D-B3DD-41F9-A602-2E0C40512A75}");
	public  readonly Guid mGInventory = Guid.Parse("{990AA665-CACD-45BA-A86C-D6CC97E4D95E}");

	/// <summary>
	/// Used for request processing: Run needs this IniFile because it supplies JobId, Type and
	/// every handler's parameters.
	/// </summary>
	public FBoost(IniFile ini) { mIni = ini; }

	/// <summary>
	/// Builds a response already marked Completed, with Command Interactive and the given Action,
	/// for a job whose id comes from the response file name. mIni stays null here, so Run, which
	/// reads it, does not apply to an object built this way.
	/// </summary>
	public FBoost(string respFile, string action) {
		mOut = new IniFile(respFile, "Header");
		mOut.Set("Type", "FluxResponseFile").Set("Completed", 1);
		mDir = Path.GetDirectoryName(respFile);
		string id = Path.GetFileNameWithoutExtension(respFile);
		// For example, job42.1.fxresp, the second response name built in DoInteractive, gives
		// job42.1 once the extension is removed, and job42 after the split.
		if (id.Contains('.')) id = id.Split('.')[0]; //Extension pollution happens with files saved on Mac
		mOut["Response"].Set("JobId", id).Set("Command", "Interactive").Set("Action", action);
	}
	/// <summary>
	/// Passes the response file path, quoted so spaces survive, to the program named by the
	/// FLUXFILEMEDIATOR environment variable; nothing happens when that variable is unset or blank.
	/// </summary>
	public void CallMediator() {
		string m = Environment.GetEnvironmentVariable("FLUXFILEMEDIATOR");
		if (!m.IsBlank())
			Process.Start(m, '\"' + mOut.Filename + '\"'); //won't wait
	}

	/// <summary>
	/// Returns false without writing anything when JobId is missing. Otherwise it always writes a
	/// response and returns true, whatever the handler reports.
	/// </summary>
	public bool Run() {
		mJobId = mIni.GetS("JobId"); if (mJobId.IsBlank()) return false;
		// Admin can only switch admin mode on; a request never turns it off.
		FX.AdminMode |= mIni.GetB("Admin");
		mDir = Path.GetDirectoryName(mIni.Filename);
		// Any older response for this job is removed first, so the caller cannot read stale
		// results.
		string responseFile = Path.Combine(mDir, mJobId + ".fxresp"); BA.DeleteFile(responseFile);
		// Code such as MatlNames reads BA.BoostCmd while the handler runs; the previous value is
		// restored afterwards.
		string oldCmd = BA.BoostCmd; BA.BoostCmd = mIni.GetS("Type");
		bool handled = false;
		// With DelayedWrite, sets are batched. The response is written when the using block
		// disposes it, which happens before CallMediator tells the mediator to read it.
		using (mOut = new IniFile(responseFile, "Header") { DelayedWrite = true }) {
			// Completed starts at 0 and becomes 1 only when the handler reports Handled, so an
			// unhandled or failing command leaves it at 0.
			mOut.Set("Type", "FluxResponseFile").Set("Completed", 0);
			mOut["Response"].Set("JobId", mJobId).Set("Command", BA.BoostCmd);
			// Commands match case-insensitively through ToUpper. Without a valid license no
			// handler runs, and NoLicense counts as a handled outcome, so Completed still becomes
			// 1.
			if (Permit.Valid) switch (BA.BoostCmd.ToUpper()) {
				case "AUTOCOMPUTE": handled = DoAutoCompute(); break;
				case "APPLYJUPIDUCORRECTIONS": handled = DoApplyBeldavexCorrections(); break;
				case "CHANGEMACHINE": handled = DoChangeMachine(); break;
				case "LISTWORKPLACES": handled = DoListWorkplaces(); break;
				case "LISTBENDTOOLS": handled = DoListBendTools(); break;
				case "LISTALLMACHINES": handled = DoListAllMachines(); break;
				case "GETFLUXCONFIG": handled = DoGetFluxConfig(); break;
				case "SETFLUXCONFIG": handled = DoSetFluxConfig(); break;
				case "SETMACHINECONFIG": handled = DoSetMachineConfig(); break;
				case "GETMACHINECONFIG": handled = DoGetMachineConfig(); break;
				case "DELETEMACHINE": handled = DoDeleteMachine(); break;
				case "PROCESSSTATUS": handled = DoProcessStatus(); break;
				case "LISTTOOLLISTS": handled = DoListToolLists(); break;
				case "DESCRIBETOOLLIST": handled = DoDescribeToolList(); break;
				case "DESCRIBEALLTOOLLISTS": handled = DoDescribeAllToolLists(); break;
				case "INTERACTIVE": handled = DoInteractive(); break;
				case "TSOINTERACTIVE": handled = DoTSOInteractive(); break;
				case "TSOBATCH": handled = DoTSOBatch(); break;
				case "CONFIGUREMACHINE": handled = DoConfigureMachine(); break;
				case "DATAMANAGEMENT": handled = DoDataManagement(); break;
				case "CLOSEINTERACTIVE": handled = DoCloseInteractive(); break;
				case "LISTINTERFACEVERSION": handled = DoListInterfaceVersion(); break;
				case "IMPORTTOOLARV": handled = DoImportToolARV(); break;
				case "DISPLAYMESSAGE": handled = DoDisplayMessage(); break;
				case "SETMATERIALS": handled = DoSetMaterials(); break;
				case "EDITGARNISHDB": handled = DoEditGarnishDB(); break;
				case "IMPORTVACUUMGRIPPER": handled = DoImportVacuumGripper(); break;
				default: Error(E.UnknownCommand, BA.BoostCmd); break;
			} else { Error(E.NoLicense); handled = true; }
			if (handled) mOut["Header"].Set("Completed", 1);
			// Runs even when the handler returned false, so queued errors always reach the caller.
			WriteErrorsAndWarnings();
			BA.BoostCmd = oldCmd;
		}
		CallMediator();
		// This check runs only after the response is written and the mediator started, so the
		// caller already has its answer when enforcement runs for an unlicensed interactive
		// command.
		if (!Permit.Valid && IsInteractiveCommand(mIni.GetS("Type")))
			Permit.Enforce(true); //throws if not able to trial
		return true;
	}

	public string Dir => mDir;
	public IniFile Ini => mIni;
	public string JobId => mJobId;

	/// <summary>
	/// While a command runs, a non-empty boost-materials.txt written by DoSetMaterials overrides
	/// the material list; entries are trimmed and blank lines dropped. With no command running, no
	/// file, or only blank lines, the names of all known materials are used.
	/// </summary>
	public static string[] MatlNames {
		get {
			if (!BA.BoostCmd.IsBlank()) {
				string file = FX.DataDir + "/Recent/boost-materials.txt";
				if (File.Exists(file)) {
					string[] mats = BA.ReadAllLines(file).Select(a => a.Trim()).Where(a => !a.IsBlank()).ToArray();
					if (mats.Length > 0) return mats;
				}
			}
			return Material.All.Select(a => a.Name).ToArray();
		}
	}

	public static bool IsInteractiveCommand(string cmd) => IsInteractiveCommand(cmd, out bool _);
	/// <summary>
	/// Case-insensitive. Only the first group sets dialog. For example, CONFIGUREMACHINE gives true
	/// with dialog true, TSOINTERACTIVE gives true with dialog false, and a blank command gives
	/// false with dialog false.
	/// </summary>
	public static bool IsInteractiveCommand(string cmd, out bool dialog) {
		dialog = false; if (cmd.IsBlank()) return false;
		cmd = cmd.ToUpper(); 
		return (dialog = cmd == "CONFIGUREMACHINE" || cmd == "EDITGARNISHDB" || cmd == "DATAMANAGEMENT") ||
			cmd == "INTERACTIVE" || cmd == "DISPLAYMESSAGE" || cmd == "TSOINTERACTIVE";
	}
	/// <summary>
	/// Lazily loaded set of DataDir-relative paths recorded as deleted. It is mirrored to
	/// Recent/deleted.txt and reported by DoGetFluxConfig.
	/// </summary>
	static HashSet<string> _deleted = null;
	public static bool OwnsThisSession = false; //a higher second layer is instantiating Flux and will delete files from different disk location later on; for Flux-Cloud Batch Data Management
	/// <summary>
	/// Does nothing in testing. Marking adds a path only when the file still exists under DataDir;
	/// an existing path already in the set returns without rewriting. If the file is gone, nothing
	/// is added but the list is still rewritten. Unmarking a path that is not in the set returns
	/// early. Each rewrite saves the whole set, and a failed write is ignored.
	/// </summary>
	public static void SetDeleted(string file, bool value = true) {
		if (BA.Testing) return;
		if (value) { if (File.Exists(FX.DataDir + "/" + file) && !Deleted.Add(file)) return; } else if (!Deleted.Remove(file)) return;
		try { File.WriteAllLines(FX.DataDir + "/Recent/deleted.txt", Deleted); } catch { }
	}
	/// <summary>
	/// Clears the deleted mark of a machine's settings.curl once new settings for that machine id
	/// are in place.
	/// </summary>
	public static void MCUpdated(string id) { SetDeleted("Machine/" + id + "/settings.curl", false); }
	/// <summary>
	/// Created on first access from Recent/deleted.txt when that file exists, otherwise empty; the
	/// set then stays in memory for the life of the process.
	/// </summary>
	private static HashSet<string> Deleted {
		get {
			if (_deleted == null) { _deleted = new HashSet<string>(); string file = FX.DataDir + "/Recent/deleted.txt"; if (File.Exists(file)) _deleted.AddRange(BA.ReadAllLines(file)); }
			return _deleted;
		}
	}

	/// <summary>
	/// Response being built. Handlers write through it, and the IniFile indexer selects the section
	/// that the following Set calls fill, a pattern every handler relies on.
	/// </summary>
	private IniFile mOut;
	public IniFile Out => mOut;

	/// <summary>
	/// Runs with the job registered as non-interactive, and the finally block unregisters it even
	/// if loading or output generation throws. Returns false only when LoadAndToolupForBend failed
	/// and queued its own error. NoOutputs skips generating files but still writes the bend
	/// response details.
	/// </summary>
	private bool DoAutoCompute() {
		try {
			Register(mJobId, false);
			Part part = LoadAndToolupForBend();
			if (part == null) return false;
			if (!mIni.GetB("NoOutputs")) GenerateOutputs(part, true, mDocLanguage, mDocUnit, mIni.GetB("ForceGenerateBNC"));
			WriteBendResponseFile(part);
		} finally { Unregister(mJobId); }
		return true;
	}

	/// <summary>
	/// Reloads an existing part, drops its bend technology and rebuilds it for the machine matching
	/// Workplace. It then re-tools the part from the chosen tool list and saves it, with fresh
	/// outputs, under the name of NewPartFile.
	/// </summary>
	private bool DoChangeMachine() { //returns Handled
		try {
			Register(mJobId, false);
			string pFile = mIni.GetS("PartFile");
			if (!pFile.IsFile()) { Error(E.FileMissing, pFile); return false; }
			string newFile = mIni.GetS("NewPartFile"); if (newFile.IsBlank()) { Error(E.Other); return false; }

			FX.SetLanguage(mUILanguage = GetLanguage(mIni.GetS("UILanguage")));
			Hub.SetUIUnit(mUIUnit = GetUnit(mIni.GetS("UIUnit")));

			// Only parts that already carry bend technology are accepted.
			Part part = FX.TryLoadPart(pFile); if (part?.BendTech == null) { Error(E.CantLoadPart, pFile); return false; }
			string ncPath = mIni.GetS("NCReleasePath"); if (!ncPath.IsBlank()) part.Info.Dict["NCReleasePath"] = ncPath; //cloud passes batch-specific folder
			BendMachine newMC = null; string wplace = mIni.GetS("Workplace");
			var newMCI = MCIndex.Installed.FirstOrDefault(a => a.Matches(wplace)); if (newMCI != null) newMC = BendMachine.Get(newMCI.Id);
			if (newMC == null) { Error(E.BadWorkplace, wplace); return false; }
			// BendTech must be cleared before Make builds technology for the new machine.
			part.BendTech = null; if (BendTech.Make(part, newMC, EDoFlags.Default) != EResult.OK) { Error(E.CantSwitchToBending, pFile); return false; }
			string bded = mIni.GetS("BendDeductionCalculation").ToUpper();
			mDocLanguage = part.Info.BoostLanguage = GetLanguage(mIni.GetS("SetupPlanLanguage"));
			mDocUnit = part.Info.BoostUnit = GetUnit(mIni.GetS("SetupPlanUnit"));

			part.Flags |= GetGAPFlags(mIni.GetS("GeometryAdapt"));
			BendTech technology = part.BendTech;
			string tls = mIni.GetS("ToolList");
			switch (tls) {
				// <Default> and <Inventory> both use the machine inventory. Any other name must
				// match a saved tool list, or the command fails with BadToolList.
				case "<Default>": case "<Inventory>": technology.Inventory = newMC.Inventory; break;
				case "<Catalog>": technology.Inventory = newMC.Catalog; break;
				default: var tl = BToolLists.Find(tls); if (tl == null) { Error(E.BadToolList, tls); return false; } else technology.Inventory = tl; break;
			}
			// Tooling runs after Inventory is set, because it picks tools from that inventory.
			BendTooler.Process(technology, EDoFlags.FirstCut);
			// Name and FileName change after tooling, so GenerateOutputs saves under the new name,
			// using only its file-name part inside mDir.
			part.Info.Name = Path.GetFileNameWithoutExtension(newFile);
			part.Info.FileName = newFile;
			GenerateOutputs(part, true, mDocLanguage, mDocUnit, false);
			WriteBendResponseFile(part);
		} finally { Unregister(mJobId); }
		return true;
	}
	/// <summary>
	/// Applies an archive of corrections to a saved part and saves the result as NewPartFile. Only
	/// a reader status of OK saves the file and reports Handled; every other status, and any
	/// exception, queues an error and returns false.
	/// </summary>
	private bool DoApplyBeldavexCorrections() { //returns Handled
		try {
			Register(mJobId, false);
			string pFile = mIni.GetS("PartFile");
			string jFile = mIni.GetS("BeldavexFile");
			if (!pFile.IsFile()) { Error(E.FileMissing, pFile); return false; }
			if (!jFile.IsFile()) { Error(E.FileMissing, jFile); return false; }
			string newFile = mIni.GetS("NewPartFile"); if (newFile.IsBlank()) { Error(E.Other); return false; }
			// The target is removed first, so after a failed run no older file remains under that
			// name.
			BA.DeleteFile(newFile);
			
			Part part = FX.TryLoadPart(pFile); if (part == null || part.BendTech == null) { Error(E.CantLoadPart, pFile); return false; }
			using (FileStream stream = File.OpenRead(jFile))
			using (ZipArchive zipArchive = new ZipArchive(stream)) {
				LuxPanel.Create(true);
				switch (new BeldavexReader(part.BendTech, zipArchive).Update()) {
					case BeldavexReader.EStatus.OldBeldavex: Error(E.OldBeldavex); break;
					case BeldavexReader.EStatus.PartChanged: Error(E.PartChanged); break;
					case BeldavexReader.EStatus.SeqChanged: Error(E.SeqChanged); break;
					case BeldavexReader.EStatus.OK: part.SaveFX(newFile); return true;
					default: Error(E.Other); break;
				}
			}
		} catch { Error(E.Other); } finally { Unregister(mJobId); }
		return false;
	}

	/// <summary>
	/// Asks the host, through the Hub.ClosePartByJobID callback, to close the interactive session
	/// of JobToClose, passing Force along. A result of 0 means no such job; a result of 3 is
	/// reported as UserCancelled=1, and any other nonzero result as 0.
	/// </summary>
	private bool DoCloseInteractive() { //returns Handled
		string jobId = mIni.GetS("JobToClose");
		bool condDel = mIni.GetB("Force");
		if (jobId.IsBlank() || Hub.ClosePartByJobID == null) { Error(E.BadJobId, jobId); return false; }
		int ret = Hub.ClosePartByJobID(jobId, condDel);
		if (ret == 0) { Error(E.BadJobId, jobId); return false; } else mOut.Set("UserCancelled", ret == 3 ? 1 : 0);
		mOut.Set("Completed", 1); return true;
	}

	/// <summary>
	/// Registers as interactive while the machine dialog is open and unregisters when
	/// Hub.ConfigureMachine returns; a false return becomes BadMachineID.
	/// </summary>
	private bool DoConfigureMachine() { //returns Handled
		Register(mJobId, true);
		FX.SetLanguage(mUILanguage = GetLanguage(mIni.GetS("UILanguage")));
		Hub.SetUIUnit(mUIUnit = GetUnit(mIni.GetS("UIUnit")));
		string machineId = mIni.GetS("MachineID");
		bool handled = Hub.ConfigureMachine(machineId, null);
		Unregister(mJobId);
		if (!handled) { Error(E.BadMachineID, machineId); return false; } else return true;
	}

	/// <summary>
	/// Opens the data management dialog named by Page. Matching is case-insensitive, and an unknown
	/// page opens nothing but still counts as handled. BoostSession is true only while the dialog
	/// runs, and ConfigChanged is hooked so that edits notify the mediator.
	/// </summary>
	private bool DoDataManagement() { //returns Handled always
		Register(mJobId, true);
		Hub.ConfigChanged = OnConfigChanged;
		FX.Env.MatlNames = MatlNames;
		FX.SetLanguage(mUILanguage = GetLanguage(mIni.GetS("UILanguage")));
		Hub.SetUIUnit(mUIUnit = GetUnit(mIni.GetS("UIUnit")));
		bool ret = true;

		string page = mIni.GetS("Page");
		FX.BoostSession = true;
		switch (page.ToUpper()) {
			// Four page names share the bend tools dialog.
			case "BTOOLLISTS": case "BTOOLINVENTORY":  case "BTOOLCATALOGS": case "BENDTOOLS": Hub.RunDialog(EDlg.BTools, null); break;
			case "CUSTOMBENDDB": Hub.RunDialog(EDlg.CustomBendDB, null); break;
			case "APPSETTINGS": Hub.RunDialog(EDlg.AppSettings, null); break;
			case "MATERIALDB": Hub.RunDialog(EDlg.MaterialDB, null); break;
			// Only the fold tools page receives the Workplace value.
			case "FOLDTOOLS": Hub.RunDialog(EDlg.FTools, mIni.GetS("Workplace")); break;
			case "GRIPPERDB": Hub.RunDialog(EDlg.GripperDB, null); break;
		}
		FX.BoostSession = false;

		Unregister(mJobId);
		return ret;
	}
	/// <summary>
	/// Opens the garnish database editor as an interactive job, with ItemKind and ItemKey
	/// defaulting to Forming and Form-. With no Forming entries it returns false before opening
	/// anything.
	/// </summary>
	private bool DoEditGarnishDB() {
		Register(mJobId, true);
		FX.SetLanguage(mUILanguage = GetLanguage(mIni.GetS("UILanguage")));
		Hub.SetUIUnit(mUIUnit = GetUnit(mIni.GetS("UIUnit")));
		if (Forming.All.Count == 0) return false;
		var pars = new string[2];
		pars[0] = mIni.GetS("ItemKind", "Forming");
		pars[1] = mIni.GetS("ItemKey", "Form-");
		Hub.RunDialog(EDlg.GarnishDB, pars);
		Unregister(mJobId);
		return true;
	}
	/// <summary>
	/// Reads File1 to FileN, where N is FileCount, so a count below 1 gives an empty list. Reports
	/// counts of updated and newly imported grippers; any exception during load or save makes the
	/// command unhandled.
	/// </summary>
	private bool DoImportVacuumGripper() {
		List<string> files = new List<string>(); int n = mIni.GetN("FileCount");
		for (int i = 1; i <= n; i++) files.Add(mIni.GetS("File" + i));
		try {
			BGripperImporter impr = new BGripperImporter();
			impr.Load(files.ToArray()); impr.Save();
			mOut.Set("UpdatedCount", impr.Updated.Count);
			mOut.Set("ImportedCount", impr.Imported.Count);
			return true;
		} catch { return false; }
	}
	/// <summary>
	/// Imports tool files into library 0, then unloads that library and flushes the library index
	/// so later reads see the saved bendtools.curl. The response lists each outcome group as a
	/// count plus numbered names, for example SkippedCount=2 with Skipped1 and Skipped2.
	/// </summary>
	private bool DoImportToolARV() {
		List<string> files = new List<string>(); int n = mIni.GetN("FileCount");
		for (int i = 1; i <= n; i++) files.Add(mIni.GetS("File" + i));
		try {
			TBendLibImport impr = new TBendLibImport();
			impr.Load(files.ToArray(), true, true, false); impr.Save("btool:0/bendtools.curl");
			BToolLibrary.Unload(0); BTLIndex.Flush(true);
			// FailedCount is the first key written after selecting Status, so all result keys land
			// in that section.
			mOut["Status"].Set("FailedCount", impr.Failed.Count);
			// Failed entries are reported by their keys, not by tool names.
			List<string> failed = impr.Failed.Keys.ToList();
			for (int i = 0; i < failed.Count; i++) mOut.Set("Failed" + (i + 1), failed[i]);
			mOut.Set("UnsupportedCount", impr.Unsupported.Count); WriteToolNames(impr.Unsupported, "Unsupported");
			mOut.Set("SkippedCount", impr.Skipped.Count); WriteToolNames(impr.Skipped, "Skipped");
			mOut.Set("UpdatedCount", impr.Updated.Count); WriteToolNames(impr.Updated, "Updated");
			mOut.Set("DuplicateCount", impr.Duplicate.Count); WriteToolNames(impr.Duplicate, "Duplicate");
			mOut.Set("SameNameCount", impr.SameName.Count); WriteToolNames(impr.SameName, "SameName");
			mOut.Set("ImportedCount", impr.Imported.Count); WriteToolNames(impr.Imported, "Imported");
			OnConfigChanged();
			return true;
		} catch { return false; }
	}
	/// <summary>
	/// Numbers entries from 1 under the given prefix in the current section.
	/// </summary>
	private void WriteToolNames(List<BTool> tools, string prefix) {
		for (int i = 0; i < tools.Count; i++) mOut.Set(prefix + (i + 1), tools[i].Name);
	}
	/// <summary>
	/// Opens a part for interactive editing in the host. It fails with FileMissing, BadOpenGL or
	/// CantLoadPart before registering, and the part must carry either bend or fold technology.
	/// </summary>
	private bool DoInteractive() { //returns Handled always
		string pFile = mIni.GetS("PartFile");
		if (!pFile.IsFile()) { Error(E.FileMissing, pFile); return false; }
		FX.Env.MatlNames = MatlNames;
		FX.SetLanguage(mUILanguage = GetLanguage(mIni.GetS("UILanguage")));
		Hub.SetUIUnit(mUIUnit = GetUnit(mIni.GetS("UIUnit")));
		Part part = FX.TryLoadPart(pFile);
		if (Lux.Ready && Lux.BadOpenGL) { Error(E.BadOpenGL, pFile); return false; }
		if (part == null || (part.BendTech == null && part.FoldTech == null)) { Error(E.CantLoadPart, pFile); return false; }
		BA.BoostFoldMC = part.FoldTech != null; if (BA.BoostFoldMC) Material.Flush(); //reload of materials based on base machine is needed

		mOut.Set("Action", "PartOpened");
		part.Flags &= ~(Part.EFlags.NoCrash | Part.EFlags.NoCollision);
		Register(mJobId, true);
		// The session's later response goes to a second file: job42.fxresp becomes job42.1.fxresp,
		// which the response-file constructor maps back to job42.
		string respFile2 = Path.ChangeExtension(mOut.Filename, null);
		respFile2 = respFile2 + ".1" + Path.GetExtension(mOut.Filename);
		if (part.BendTech != null) {
			part.BendTech.CodeDirty = part.BendTech.ErrorCount > 0;
			// Outputs produced during the session are sent to the request folder, next to the
			// response.
			part.BendTech.Settings.Outputs.BendCodeDestination = mDir;
			part.BendTech.Settings.Outputs.BendRepDestination = mDir;
		} else if (part.FoldTech != null) {
			part.FoldTech.CodeDirty = part.FoldTech.ErrorCount > 0;
			part.FoldTech.Settings.Outputs.FoldCodeDestination = mDir;
			part.FoldTech.Settings.Outputs.FoldRepDestination = mDir;
		}
		part.Info.BoostResp = respFile2;
		part.Info.BoostLanguage = mDocLanguage = GetLanguage(mIni.GetS("SetupPlanLanguage"));
		part.Info.BoostJobId = mJobId;
		part.Info.BoostUnit = mDocUnit = GetUnit(mIni.GetS("SetupPlanUnit"));
		part.Info.Unit = mUIUnit;

		// Values stored in the part's Dict by an earlier AutoCompute override its material; zero,
		// blank or unparsable values leave the material unchanged.
		float tensile = part.Info.Dict.SafeGet("TensileStrength", "").ToFloat(0);
		if (tensile > 0) part.Info.Material.Tensile = tensile;
		float density = part.Info.Dict.SafeGet("Density", "").ToFloat(0);
		if (density>0) part.Info.Material.Density = density;
		string bned = part.Info.Dict.SafeGet("BendMaterial", "");
		if (bned != "") {
			// A named bend material is applied only when it is found and is not itself an alias,
			// that is, when its BendAlias is 0.
			Material m = Material.Find(bned, true);
			if (m != null && m.BendAlias == 0) part.Info.Material.BendAlias = m.Id;
		}
		string ncPath = mIni.GetS("NCReleasePath"); if (!ncPath.IsBlank()) part.Info.Dict["NCReleasePath"] = ncPath; //cloud passes batch-specific folder

		// ConfigChanged is hooked before Hub.Edit, so configuration edits during the session
		// notify the mediator.
		Hub.ConfigChanged = OnConfigChanged;
		Hub.Edit(part);
		return true;
	}

	/// <summary>
	/// Without the TSO license, a message is posted to the host's display callback and the command
	/// stays unhandled. With the license, every part of the batch is opened in the host before the
	/// batch itself.
	/// </summary>
	private bool DoTSOInteractive() { //returns Handled always
		if (!Permit.BendTSO) { //display message in a parasitic mode
			if (Hub.DisplayMessage == null) return false;
			string msg = "No license found for this feature (Tool Setup Optimizer)";
			BA.Post(() => { try { Hub.DisplayMessage!(msg.Trim()); } catch { } });
			return false;
		}
		FX.Env.MatlNames = MatlNames;
		FX.SetLanguage(mUILanguage = GetLanguage(mIni.GetS("UILanguage")));
		Hub.SetUIUnit(mUIUnit = GetUnit(mIni.GetS("UIUnit")));
		TSOBatch batch = LoadTSOBatch();
		if (batch == null) return false;
		foreach (TSOBatch.PartData partData in batch.Data) Hub.Edit(partData.Part);
		Hub.ConfigChanged = OnConfigChanged;
		Hub.Edit(batch);
		return true;
    }
	/// <summary>
	/// Optimizes and saves a TSO batch without user interaction; the SaveResults callback ignores
	/// each result.
	/// </summary>
	private bool DoTSOBatch() { //returns Handled always
		if (!Permit.BendTSO) { Error(E.NoLicense); return false; }
		LuxPanel.Create(true); //hidden - used for crash analysis, which uses key state
		TSOBatch batch = LoadTSOBatch();
		if (batch == null) return false;
		batch.Optimize();
		batch.SaveResults(e => { });
		return true;
	}
	/// <summary>
	/// A failure to start the mediator is ignored, so configuration edits never interrupt the
	/// session.
	/// </summary>
	private void OnConfigChanged() {
		string m= Environment.GetEnvironmentVariable("FLUXFILEMEDIATOR"); /* needed here since we are not returning to Boost caller */
		if (!m.IsBlank()) { try { Process.Start(m, "-configupdated"); } catch { } }
	}

	/// <summary>
	/// Reports INTERFACEVERSION so the caller can compare it with the version it expects.
	/// </summary>
	private bool DoListInterfaceVersion() { //always Handled
		mOut.Set("InterfaceVersion", INTERFACEVERSION); return true;
	}
	
	/// <summary>
	/// Lists machines from the mc:manifest.txt CSV. A line with at least four fields describes a
	/// machine: id, conventional name and nickname. With 15 or more fields it also carries
	/// capacities and, in field 14, a post type that must be installable under the license. Without
	/// IncludeAll, only ids in the four ranges are listed. Shorter lines are family headings,
	/// tracked only with IncludeAll, which give each following machine a Family path.
	/// </summary>
	private bool DoListAllMachines() {
		// MachineCount starts as 0 in Header. The real count goes to Response at the end, once
		// numbering is known.
		List<string> manifest = BA.OpenRead("mc:manifest.txt").ReadAllLines(); mOut.DelayedWrite = true; mOut.Set("MachineCount", 0);
		bool includeAll = mIni.GetN("IncludeAll", 0) == 1; int mcIndex = 0;
		string family = "";
		foreach (string inf in manifest) {
			string[] tokens = inf.Trim().SplitCSV(','); //id / conventional name / nickname are always first three
			if (tokens.Length >= 4) {
				int id = tokens[0].ToInt(); string convName = tokens[1]; string nickname = tokens[2];
				// For example, id 120500 is listed, while id 130000 needs IncludeAll.
				bool toinc = (id.Between(120000, 121999) || id.Between(220001, 220999) || id.Between(110001, 112999) || id.Between(320000, 320999)) || includeAll;
				// Lines with fewer than 15 fields skip the post type and license check.
				if (toinc && (tokens.Length < 15 || (Enum.TryParse<EPost>(tokens[14], out EPost post) && Permit.IsMCInstallable(id, post)))) {
					mOut[$"Machine {++mcIndex}"].Set("ID", id).Set("Name", convName).Set("Nickname", nickname);
					if (!family.IsBlank()) mOut.Set("Family", family);
					if (tokens.Length >= 15) {
						mOut.Set("PunchValency", tokens[3]).Set("DieValency", tokens[4]).Set("TableLength", tokens[5]);
						mOut.Set("OpenHeight", tokens[6]).Set("ClosedHeight", tokens[7]).Set("Tonnage", tokens[8]);
						mOut.Set("ACBClassic", tokens[9]).Set("ACBLaser", tokens[10]).Set("ACBWireless", tokens[11]);
						mOut.Set("ControlType", tokens[12]);
						mOut.Set("BGSystem", tokens[13]);
						// A nickname containing BM marks a bend cell.
						mOut.Set("Technology", nickname.Contains("BM") ? "BendCell" : "Bend");
					} else if (convName.ContainsIC("TruBend Center")) mOut.Set("Technology", "Fold");
					else if (convName.ContainsIC("TruLaser")) mOut.Set("Technology", "Cut");
				}
			} else if (includeAll) { //Data Management needs this info, even if useless in Boost
				// Leading spaces set the heading depth. With family A/B, a line "  C" keeps two
				// parts and yields A/B/C, a line " C" yields A/C, and an unindented line starts
				// again with just its own name.
				if (inf.StartsWith(" ")) {
					string [] parts = family.Split('/'); family = "";
					if (parts.Length > 0) for (int j = 0; j < inf.Length; j++) {
						if (inf[j] != ' ') break;
						if (j > 0) family += "/";
						family += parts[j];
					}
					family += "/";
				} else family = "";
				family += tokens[0].Trim();
			}
		}
		mOut.DelayedWrite = false; mOut["Response"].Set("MachineCount", mcIndex);
		return true;
	}

	/// <summary>
	/// Lists only installed workplaces of type Bend, numbered from 1, with id, name and NC name.
	/// </summary>
	private bool DoListWorkplaces() {
		List<MCIndex> workplaces = MCIndex.Installed.Where(a => a.Type == "Bend").ToList(); mOut.Set("WorkplaceCount", workplaces.Count);
		for (int i = 0; i < workplaces.Count; i++) {
			MCIndex workplace = workplaces[i]; var section = mOut[$"Workplace {i+1}"].Set("Technology", workplace.Type).Set("ID", workplace.Id);
			mOut.Set("Name", workplace.Name).Set("NCName", workplace.NCName);
		}
		return true;
	}

	/// <summary>
	/// Lists every tool of every library, with libraries in Id order and tools numbered from 1
	/// across all libraries. Punch, die and adapter fields are added by runtime type; optional keys
	/// are left out when blank, NaN or off.
	/// </summary>
	private bool DoListBendTools() {
		List<BTool> tools = new List<BTool>();
		// DelayedWrite is on only for the loop over the possibly many tools.
		foreach (BToolLibrary lib in BToolLibrary.LoadAllLibraries().OrderBy(a=>a.Id)) tools.AddRange(lib.Tools); mOut.DelayedWrite = true;
		mOut.Set("ToolCount", tools.Count);
		for (int i = 0; i < tools.Count; i++) {
			BTool t = tools[i];
			mOut[$"Tool {i+1}"].Set("Name", t.Name).Set("Catalog", t.Owner.Name);
			mOut.Set("Kind", t.Kind).Set("Height", t.Height).Set("Shape", t.Group);
			if (!t.AltToolGroup.IsBlank()) mOut.Set("Group", t.AltToolGroup);
			if (!t.ToolGroup.IsBlank()) mOut.Set("LegacyGroup", t.ToolGroup); //Data Management & whiteboard might need this, too
			mOut.Set("MaxLoad", t.MaxLoad).Set("CanFlip", t.CanFlip).Set("ShortName", t.ShortName);
			if(t.SplFlavor != BTool.ESplFlavor.None) { mOut.Set("SplFlavor", t.SplFlavor); mOut.Set("SplParams", t.SplParams.ToCSV()); }
			if (t is BPunch P) {
				mOut.Set("Radius", P.Radius).Set("Angle", P.Angle).Set("TopValency", P.TopValency);
				if (P.IsCoining) mOut.Set("Coining", 1);
			}
			if (t is BDie D) {
				// VWidthBase is rounded to three decimals.
				mOut.Set("Radius", D.Radius).Set("Angle", D.Angle).Set("VWidth", D.VWidthBase.Round(3)).Set("BottomValency", D.BottomValency); //VWidthBase for DIN is just for consistency
				if (D.BottomValency == EBValency.Custom) mOut.Set("CustomHolder", D.CustomHolder); //key for retrieving it
				if (D.IsCoining) mOut.Set("Coining", 1);
				// A mount position within 0.1 of zero counts as having no hem block mount.
				if (Math.Abs(D.HemBlockMountPos) > 0.1) mOut.Set("CanAttachFlatteningBar", 1); //Data Management & whiteboard might need this, too
				if (!D.TBSAngle.IsNaN()) mOut.Set("TBSAngle", D.TBSAngle);
			}
			if(t is BAdapter A) {
				mOut.Set("TopValency", A.TopValency).Set("BottomValency", A.BottomValency);
			}
		}
		mOut.DelayedWrite = false; return true;
	}

	/// <summary>
	/// Drops cached materials, laser data, machines, tool libraries and lists, components, forming
	/// and gripper data and settings, so the next access loads them again, for example after
	/// DoSetFluxConfig has replaced files.
	/// </summary>
	public static void RefreshConfig() {
		Material.Flush(); LaserDBBook.UnloadAll();
		Machine.UnloadAll(); MCIndex.Flush();
		BToolLibrary.Unload(-1); BToolLists.Flush(); TBSBendCalc.It.FlushCache();
		Component.Flush(); Forming.Flush(); BCupGrip.Flush(); BJawGrip.Flush(); BGripConfig.Flush();
		FX.Settings = null; FX.Notes = null; //reload them
	}

	/// <summary>
	/// Describes each saved tool list in a section ToolList i, and each of its tools in a section
	/// Tool i.j; for example, Tool 2.3 is the third tool of the second list. Optional filters
	/// appear only when set, and Priority is the list's penalty for that tool.
	/// </summary>
	private bool DoDescribeAllToolLists() { //returns Handled always
		var tls = BToolLists.All;
		mOut.Set("ToolListCount", tls.Length);
		for (int i = 1; i <= tls.Length; i++) {
			BToolList tl = tls[i - 1];
			mOut[$"ToolList {i}"].Set("Name", tl.Name).Set("Guid", tl.Guid);
			if (tl.Machines != null) mOut.Set("Machines", tl.Machines.ToCSV());
			if (tl.Materials != null) mOut.Set("Materials", tl.Materials.ToCSV());
			// The thickness limits go out together as min,max, but only MinThick decides whether
			// they appear.
			if (!tl.MinThick.IsNaN()) mOut.Set("Thickness", $"{tl.MinThick},{tl.MaxThick}");
			if (!tl.MinRadius.IsNaN()) mOut.Set("Radius", $"{tl.MinRadius},{tl.MaxRadius}");
			if (tl.Surfaces != null) mOut.Set("Surfaces", tl.Surfaces.ToCSV());
			if (tl.Treatments != null) mOut.Set("Treatments", tl.Treatments.ToCSV());
			if (tl.Films != null) mOut.Set("Films", tl.Films.ToCSV());
			if (!tl.Tags.IsBlank()) mOut.Set("Tags", tl.Tags);
			mOut.Set("ToolCount", tl.ToolCount);
			var tools = tl.Tools.ToList();
			for (int j = 1; j <= tools.Count; j++) {
				BTool tool = tools[j - 1]; //for children tool lists, tl.Contains(tool) is false; GetPenalty works for all, though
				mOut[$"Tool {i}.{j}"].Set("Name", tool.Name).Set("Priority", tl.GetPenalty(tool));
			}
		}
		return true;
	}

	/// <summary>
	/// Describes one list for the tool systems of the Workplace's machine, falling back to library
	/// 1 when no installed machine matches. Pseudo lists gather inventory or catalog tools and
	/// report their fixed Guid. A real list is found by case-insensitive name and also reports its
	/// filters. Any exception makes the command unhandled.
	/// </summary>
	private bool DoDescribeToolList() { //returns Handled always
		try {
			Guid tlGuid = Guid.Empty;
			var ptns = new Dictionary<BTool, int>();
			string wpname = mIni.GetS("Workplace"), tlname = mIni.GetS("ToolList");
			MCIndex mci = MCIndex.Installed.FirstOrDefault(a => a.Matches(wpname));
			BendMachine mc = Machine.SafeGet<BendMachine>(mci?.Id);
			BToolLibrary[] libs;
			if (mc != null) libs = mc.ToolSystems; else libs = new[] { BToolLibrary.Get(1) };
			List<BTool> tools = new List<BTool>(); string[] mat = null, mcs = null, surf = null, trt = null, flim = null;
			DRange th = DRange.Empty, rg = DRange.Empty; string tags = null;
			switch(tlname) {
				case "<Default>": tools.AddRange(libs.SelectMany(a => a.Inventory.Tools)); tlGuid = mGDefault; break;
				case "<Inventory>": tools.AddRange(libs.SelectMany(a => a.Inventory.Tools)); tlGuid = mGInventory; break;
				case "<Catalog>": tools.AddRange(libs.SelectMany(a => a.Tools)); tlGuid = mGCatalog; break;
				default:
					BToolList tl = BToolLists.All.FirstOrDefault(a => a.Name.EqualsIC(tlname));
					if (tl == null) { Error(E.BadToolList, tlname); return false; }
					tlGuid = tl.Guid; tools.AddRange(tl.Tools); foreach (var t in tools) ptns[t] = tl.GetPenalty(t);
					mcs = tl.Machines;
					if (tl.Materials != null) mat = tl.Materials.ToArray();
					if (!tl.MinThick.IsNaN()) th = new DRange(tl.MinThick, tl.MaxThick);
					if (!tl.MinRadius.IsNaN()) rg = new DRange(tl.MinRadius, tl.MaxRadius);
					if (tl.Surfaces != null) surf = tl.Surfaces.Select(a => a.ToString()).ToArray();
					if (tl.Treatments != null) trt = tl.Treatments.Select(a => a.ToString()).ToArray();
					if (tl.Films != null) flim = tl.Films.Select(a => a.ToString()).ToArray();
					tags = tl.Tags;
					break;
			}
			mOut.Set("Workplace", wpname).Set("ToolList", tlname);
			mOut.Set("ToolCount", tools.Count).Set("Guid", tlGuid);
			if (mcs != null) mOut.Set("Machines", mcs.ToCSV());
			if (mat != null) mOut.Set("Materials", mat.ToCSV());
			if (!th.IsEmpty) mOut.Set("Thickness", $"{th.Min},{th.Max}");
			if (!rg.IsEmpty) mOut.Set("Radius", $"{rg.Min},{rg.Max}");
			if (surf != null) mOut.Set("Surfaces", surf.ToCSV());
			if (trt != null) mOut.Set("Treatments", trt.ToCSV());
			if (flim != null) mOut.Set("Films", flim.ToCSV());
			if (!tags.IsBlank()) mOut.Set("Tags", tags);
			for (int ti = 0; ti < tools.Count; ti++) {
				BTool t = tools[ti];
				// Tools from pseudo lists have no penalty entry and are reported with priority 2.
				if (!ptns.TryGetValue(t, out int ptn)) ptn = 2; //(scheduling) priority / penalty
				mOut[$"Tool {ti + 1}"].Set("Name", t.Name).Set("Priority", ptn);
			}
			return true;
		} catch { return false; }
	}

	/// <summary>
	/// The three pseudo lists always come first as 1 to 3, and real lists follow from 4; with two
	/// saved lists, ToolListCount is 5.
	/// </summary>
	private bool DoListToolLists() { //return Handled always
		var tls = BToolLists.All;
		mOut.Set("ToolListCount", 3 + tls.Length);
		mOut["ToolList 1"].Set("Name", "<Default>").Set("Guid", mGDefault);
		mOut["ToolList 2"].Set("Name", "<Inventory>").Set("Guid", mGInventory);
		mOut["ToolList 3"].Set("Name", "<Catalog>").Set("Guid", mGCatalog);
		for (int i = 0; i < tls.Length; i++) mOut["ToolList " + (i + 4)].Set("Name", tls[i].Name).Set("Guid", tls[i].Guid);
		return true;
	}

	/// <summary>
	/// Lists every occupied whiteboard slot. GetInstance already reports a slot as free when its
	/// owner's mutex is gone, so processes that ended without unregistering are left out.
	/// </summary>
	private bool DoProcessStatus() {
		var instances = new List<Instance>();
		using (var access = GetWhiteboard().CreateViewAccessor()) {
			for (int i = 0; i < MAXINSTANCES; i++) { Instance inst = GetInstance(access, i); if (inst.PID != 0) instances.Add(inst); }
		}
		mOut.Set("ProcessCount", instances.Count);
		for (int i = 0; i < instances.Count; i++) {
			Instance inst = instances[i];
			mOut[$"Process {i + 1}"].Set("PID", inst.PID);
			mOut.Set("JobID", inst.JobId).Set("Interactive", inst.Interactive);
		}
		return true;
	}

	/// <summary>
	/// No error is queued here; the command is always reported as handled.
	/// </summary>
	private bool DoDeleteMachine() { Machine.Uninstall(mIni.GetS("MachineID")); return true; }

	/// <summary>
	/// Joins Line1 to LineN with blank lines between them and trims the ends, so two lines A and B
	/// give "A\n\nB". The text is posted to the host's display callback to run later, so the
	/// response does not wait for it, and an exception from the callback is ignored. Without a
	/// callback the command is unhandled.
	/// </summary>
	private bool DoDisplayMessage() {
		string msg = "";
		if (Hub.DisplayMessage == null) return false;
		int n = mIni.GetN("LineCount");
		for (int i = 1; i <= n; i++) msg += mIni.GetS("Line" + i) + "\n\n";
		BA.Post(() => { try { Hub.DisplayMessage!(msg.Trim()); } catch { } });
		return true;
	}

	/// <summary>
	/// Stores Material1 to MaterialN as the override list that MatlNames reads during later
	/// commands, replacing any earlier list. A count of 0 writes an empty file, which MatlNames
	/// treats as no override.
	/// </summary>
	private bool DoSetMaterials() {
		List<string> mats = new List<string>(); int n = mIni.GetN("MaterialCount");
		for (int i = 1; i <= n; i++) mats.Add(mIni.GetS("Material" + i));
		Directory.CreateDirectory(FX.DataDir + "/Recent");
		File.WriteAllLines(FX.DataDir + "/Recent/boost-materials.txt", mats.ToArray());
		return true;
	}

	/// <summary>
	/// Classifies a data file by its lower-cased path, and the first matching test wins, so order
	/// matters. A custom.curl under BGrippers is GripperDB; options.ini anywhere is
	/// MachineSettings; settings.curl under Machine becomes MachineSettings only through the final
	/// /machine test. Anything unmatched, such as System/settings.curl, is SystemSettings.
	/// </summary>
	private static string GetFileType(string file) {
		file = file.ToLower();
		if (file.EndsWith("material.curl") || file.EndsWith("fabcontainer.ini")) return "SystemSettings";
		if (file.EndsWith("custom.sdb")) return "BendDeductionDB";
		if (file.Contains("/bgrippers") || file.Contains("\\bgrippers")) return "GripperDB";
		if (file.Contains("/cellcomponents") || file.Contains("\\cellcomponents")) return "CellComponent";
		if (file.EndsWith("inventory.curl")) return "ToolInventory";
		if (file.EndsWith("bendtools.curl") || file.EndsWith("marker.bin") || file.EndsWith("updated.curl")) return "ToolCatalog";
		if (file.EndsWith("options.ini")) return "MachineSettings";
		if (file.EndsWith(".ftrep")) return "ReportTemplate";
		if (file.EndsWith(".btools")) return "ToolLists";
		if (file.EndsWith(".form") || file.EndsWith(".comp")) return "FormingDB";
		if (file.Contains("/machine") || file.Contains("\\machine")) return "MachineSettings";
		return "SystemSettings";
	}

	/// <summary>
	/// Reports every configuration file under DataDir as a File section with absolute Name,
	/// DataDir-relative Target, revision stamp and type, and reports the deleted list as Delete
	/// sections. GetInstalledItems adds the installed machine ids and catalog ids, and missing
	/// folders are skipped.
	/// </summary>
	private bool DoGetFluxConfig() {
		string dir = FX.DataDir;
		List<string> files = new List<string>(), types = new List<string>();
		// Adds matches of spec in DataDir plus path, recursing when asked, and keeps files and
		// types index-aligned.
		void Collect(string path, string spec, bool recurse) {
			string folder = dir + path; if (!Directory.Exists(folder)) return;
			foreach (string file in Directory.GetFiles(folder, spec, recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)) {
				files.Add(file); types.Add(GetFileType(file));
			}
		}
		Collect("/System", "settings.curl", false);
		Collect("/System", "material.curl", false);
		Collect("/System", "fabcontainer.ini", false);
		Collect("/System", "custom.sdb", false);
		Collect("/BendTools", "inventory.curl", true);
		Collect("/BendTools", "updated.curl", true);
		Collect("/BendTools", "bendtools.curl", true);
		Collect("/BendTools", "marker.bin", true);
		// Each name in Machine.LocalFiles is searched in all machine folders.
		foreach (string file in Machine.LocalFiles) Collect("/Machine", file, true);
		Collect("/Lib/Report", "*.ftrep", true);
		Collect("/BendTools/Lists", "*.btools", true);
		Collect("/Forming", "*.form", false);
		Collect("/Components", "*.comp", false);
		Collect("/CellComponents", "*.mesh", false);
		Collect("/CellComponents", "*.mesh2", false);
		Collect("/BGrippers", "custom.curl", false);
		Collect("/BGrippers", "priority.csv", false);
		Collect("/BGrippers/Models", "*.mesh", false);
		Collect("/BGrippers/Configs", "*.fxbgripcfg", true);
		Collect("/BGrippers/BuildPlan", "*.pdf", false);
		Collect("/BCups", "*.fxbcup", false);
		Collect("/FoldTools", "*.tdata", false);
		mOut.Set("FileCount", files.Count);
		List<string> deleted = Deleted.ToList();
		mOut.Set("DeleteCount", deleted.Count);
		if (mIni.GetN("GetInstalledItems") > 0) {
			mOut.Set("InstalledMachines", MCIndex.Installed.Select(x => x.Id).OrderBy(x => x).ToCSV());
			mOut.Set("InstalledBendToolCatalogs", BTLIndex.Installed.Select(x => x.Id).OrderBy(x => x).ToCSV());
		}
		for (int i = 0; i < files.Count; i++) {
			mOut[$"File {i + 1}"].Set("Name", files[i].Replace('\\', '/'));
			// Target strips DataDir and one separator. For example, DataDir D:/Data and file
			// D:/Data/System\settings.curl give System/settings.curl.
			mOut.Set("Target", files[i][(dir.Length + 1)..].Replace('\\', '/'));
			mOut.Set("Revision", BA.GetFileTS(files[i]));
			mOut.Set("Type", types[i]);
		}
		for (int i = 0; i < deleted.Count; i++) {
			// Deleted entries are stored relative to DataDir, so the absolute name is rebuilt
			// here.
			string name = (FX.DataDir + "/" + deleted[i]).Replace('\\', '/');
			mOut[$"Delete {i + 1}"].Set("Name", name).Set("Target", deleted[i].Replace('\\', '/'));
			mOut.Set("Type", GetFileType(deleted[i]));
		}
		return true;
	}

	/// <summary>
	/// Applies, in order, installation changes, then Delete sections, then File sections from the
	/// request. Each target is taken relative to DataDir and skipped when it resolves outside it,
	/// and every touched path loses its deleted mark. Copy failures are ignored, so the command
	/// always reports handled.
	/// </summary>
	private bool DoSetFluxConfig() {
		// Installed items change only when UpdateInstalledItems is set and the new list is
		// non-empty, so an empty list never uninstalls everything.
		if (mIni.GetN("UpdateInstalledItems") > 0) {
			List<string> oldMCs = MCIndex.Installed.Select(x => x.Id).ToList();
			List<string> newMCs = mIni.GetSs("InstalledMachines");
			if (newMCs.Count > 0) UpdateItemInstallation(newMCs, oldMCs, "Machine");
			List<int> oldLibs = BTLIndex.Installed.Select(x => x.Id).ToList();
			List<int> newLibs = mIni.GetNs("InstalledBendToolCatalogs", 0);
			if (newLibs.Count > 0) UpdateItemInstallation(newLibs.Select(a => a.ToString()), oldLibs.Select(a => a.ToString()), "BendTools");
		}
		// Markers follow the set difference: old 1,2,3 and new 2,3,4 clear 1 and set 4, while
		// equal sets change nothing. Removals run before additions.
		bool UpdateItemInstallation(IEnumerable<string> newList, IEnumerable<string> oldList, string dir) {
			List<string> added = newList.Except(oldList).ToList(), removed = oldList.Except(newList).ToList();
			if (added.Count == 0 && removed.Count == 0) return false;
			removed.ForEach(id => FX.SetMarker(FX.DataDir + "/" + dir + "/" + id, false));
			added.ForEach(id => FX.SetMarker(FX.DataDir + "/" + dir + "/" + id, true));
			return true;
		}
		int delCount = mIni.GetN("DeleteCount"), fileCount = mIni.GetN("FileCount");
		for (int i = 1; i <= delCount; i++) {
			string target = mIni[$"Delete {i}"].GetS("Target");
			// For example, with DataDir C:\Flux, a target ..\Other\a resolves to C:\Other\a and is
			// skipped.
			if (!IsInDataDir(FX.DataDir + "\\" + target)) continue;
			SetDeleted(target, false);
			BA.DeleteFile(FX.DataDir + "\\" + target);
		}
		for (int i = 1; i <= fileCount; i++) {
			string source = mIni[$"File {i}"].GetS("Source");
			string target = mIni.GetS("Target");
			if (!IsInDataDir(FX.DataDir + "\\" + target)) continue;
			SetDeleted(target, false);
			target = FX.DataDir + "\\" + target;
			// The request's Revision is stamped with BA.SetFileTS, the counterpart of the
			// BA.GetFileTS value that DoGetFluxConfig reports.
			uint rev = (uint)mIni.GetN("Revision");
			try {
				Directory.CreateDirectory(Path.GetDirectoryName(target));
				File.Copy(source, target, true);
				BA.SetFileTS(target, rev);
			} catch { }
		}
		return true;
	}

	/// <summary>
	/// A separator is appended to the root, so a sibling such as C:\FluxOld does not count as
	/// inside C:\Flux. Comparison ignores case, a blank DataDir means the current directory, and a
	/// path that cannot be resolved counts as outside.
	/// </summary>
	private static bool IsInDataDir(string path) {
		try {
			string root = Path.GetFullPath(FX.DataDir.IsBlank() ? "." : FX.DataDir);
			root = Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar;
			return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
		} catch { return false; }
	}

	/// <summary>
	/// Copies each existing local machine file into the request folder and reports its path under a
	/// key made from its capitalized base name, so settings.curl gives Settings. A missing file is
	/// reported with an empty value.
	/// </summary>
	private bool DoGetMachineConfig() {
		string id = mIni.GetS("MachineID");
		if (!Machine.Install(id, false)) { Error(E.BadMachineID, id); return false; }
		foreach (string file in Machine.LocalFiles) {
			string src = $"{FX.DataDir}/Machine/{id}/{file}", dest = "";
			if (src.IsFile()) File.Copy(src, dest = mDir + "\\" + file, true);
			string key = Path.GetFileNameWithoutExtension(file);
			key = key[0].ToUpper() + key[1..];
			mOut.Set(key, dest);
		}
		return true;
	}

	/// <summary>
	/// Replaces a machine's settings, options and cell configuration from the given files. A
	/// missing named file stops the command, but files copied before that point stay in place. A
	/// Nickname alone creates a fresh options.ini with fixed defaults; together with an Options
	/// file it only renames. The machine is then reloaded and the index flushed.
	/// </summary>
	private bool DoSetMachineConfig() {
		string id = mIni.GetS("MachineID");
		if (!Machine.Install(id, false)) { Error(E.BadMachineID, id); return false; }
		string mcDir = FX.DataDir + "/Machine/" + id;
		string file = mIni.GetS("Settings"); bool updated = false;
		if (!file.IsBlank()) {
			if (!file.IsFile()) { Error(E.FileMissing, file); return false; }
			File.Copy(file, mcDir + "/settings.curl", true);
			SetDeleted("Machine/" + id + "/settings.curl", false);
			updated = true;
		}
		file = mIni.GetS("Options");
		string nickname = mIni.GetS("Nickname");
		string options = mcDir + "/options.ini";
		if (!file.IsBlank()) {
			if (!file.IsFile()) { Error(E.FileMissing, file); return false; }
			File.Copy(file, options, true);
			SetDeleted("Machine/" + id + "/options.ini", false);
			if (!nickname.IsBlank()) using (IniFile ini = new IniFile(options, "Data")) ini.Set("Name", nickname);
		} else if (!nickname.IsBlank()) {
			using (IniFile ini = new IniFile(options, "Data")) {
				ini.Set("Version", 4).Set("Name", nickname);
				ini.Set("BendGuard", 1).Set("ACBClassic", 1).Set("ACBWireless", 1);
				ini.Set("FastPressSpeed", 1).Set("IAxis", 2);
			}
		}
		file = mIni.GetS("CellConfig");
		if (!file.IsBlank()) {
			if (!file.IsFile()) { Error(E.FileMissing, file); return false; }
			File.Copy(file, mcDir + "/cellconfig.curl", true);
			SetDeleted("Machine/" + id + "/cellconfig.curl", false);
			updated = true;
		}
		// Only settings or cell configuration changes clear the settings deleted mark again
		// through MCUpdated; options alone do not.
		if (updated) MCUpdated(id);
		Machine.Reload(id);
		MCIndex.Flush();
		return true;
	}

	/// <summary>
	/// One whiteboard slot of INSTANCESIZE bytes: PID at offset 0, Interactive at 4, the length of
	/// the UTF-8 job id at 8, and the id bytes from 12, which leaves 116 bytes for the id inside
	/// the slot.
	/// </summary>
	private struct Instance {
		public int PID; public int Interactive; public string JobId;
	}

	/// <summary>
	/// Takes the first free slot. A named mutex per process id marks this process as alive for
	/// GetInstance in every process, and the static mMutex keeps that mutex open. When all
	/// MAXINSTANCES slots are taken, nothing is recorded.
	/// </summary>
	public static void Register(string jobid, bool interactive) {
		int pid = Environment.ProcessId;
		using (var access = GetWhiteboard().CreateViewAccessor()) {
			for (int i = 0; i < MAXINSTANCES; i++) {
				Instance inst = GetInstance(access, i);
				if (inst.PID == 0) {
					inst.PID = pid; inst.JobId = jobid; inst.Interactive = interactive ? 1 : 0;
					string mx = $"Flux-Boost-Mutex-{pid}"; if (!Mutex.TryOpenExisting(mx, out mMutex)) mMutex = new Mutex(false, mx);
					SetInstance(access, inst, i); return;
				}
			}
		}
	}
	/// <summary>
	/// Frees only the first slot matching this process and job id; with no match, nothing changes.
	/// </summary>
	public static void Unregister(string jobid) {
		int pid = Environment.ProcessId;
		using (var access = GetWhiteboard().CreateViewAccessor()) {
			for (int i = 0; i < MAXINSTANCES; i++) {
				Instance inst =	GetInstance(access, i);
				if (inst.PID == pid && inst.JobId == jobid) {
					inst.PID = 0; inst.JobId = "";
					SetInstance(access, inst, i);
					if (inst.Interactive == 0 && mMutex != null) { mMutex.Dispose(); mMutex = null; } //noninteractive, release it to allow quick exit
					return;
				}
			}
		}
	}

	/// <summary>
	/// Writes the slot at n times INSTANCESIZE; slot 3 starts at byte 384, with its id length at
	/// 392 and its id bytes from 396. An empty id writes length 0.
	/// </summary>
	static void SetInstance(MemoryMappedViewAccessor access, Instance inst, int n) {
		int off = n * INSTANCESIZE;
		access.Write(off, inst.PID); access.Write(off + 4, inst.Interactive);
		byte[] tmp = Encoding.UTF8.GetBytes(inst.JobId); access.Write(off + 8, tmp.Length);
		for (int i = 0; i < tmp.Length; i++) access.Write(off + i + 12, tmp[i]);
	}
	/// <summary>
	/// Reads a slot written by SetInstance. A nonzero PID whose named mutex cannot be opened is
	/// reported as 0. This makes a slot left by an ended process look free to Register and
	/// DoProcessStatus without the slot being rewritten.
	/// </summary>
	static Instance GetInstance(MemoryMappedViewAccessor access, int n) {
		int off = n * INSTANCESIZE; Instance inst = new Instance();
		access.Read(off, out inst.PID); access.Read(off + 4, out inst.Interactive);
		access.Read(off + 8, out int jobSize);
		byte[] tmp = new byte[jobSize];
		for (int i = 0; i < jobSize; i++) tmp[i] = access.ReadByte(off + i + 12);
		inst.JobId = Encoding.UTF8.GetString(tmp);
		if (inst.PID != 0 && !Mutex.TryOpenExisting($"Flux-Boost-Mutex-{inst.PID}", out Mutex unused)) inst.PID = 0; //self-clean
		return inst;
	}

	/// <summary>
	/// Opens the shared map by name, or creates it with MAXTOTALSIZE bytes when it does not exist
	/// yet, trying up to four times 10 ms apart. If another process creates the map between the two
	/// calls, the next open picks it up. The map is cached in mMMI for the process.
	/// </summary>
	static MemoryMappedFile GetWhiteboard() {
		for (int tries = 0; tries < 4; tries++) {
			if (mMMI != null) break;
			try { mMMI = MemoryMappedFile.OpenExisting(MMIID); } catch { }
			if (mMMI == null) try { mMMI = MemoryMappedFile.CreateNew(MMIID, MAXTOTALSIZE); } catch { }
			Thread.Sleep(10);
		}
		return mMMI;
	}

	/// <summary>
	/// Writes outputs in the requested language and unit, restoring the previous ones afterwards
	/// even on failure. Bend code and reports are made only without errors, when forced, or when
	/// overbend BNC is on; fold outputs only without errors or when forced. The part is always
	/// saved as .fx (except in testing) with a matching .out, and both are added to the output
	/// list.
	/// </summary>
	public void GenerateOutputs(Part part, bool console, ELanguage lang, EUnit unit, bool forceSave) {
		ELanguage oldLang = FX.Env.Language;
		EUnit oldUnit = Hub.GetUIUnit();
		try {
			FX.SetLanguage(lang); Hub.SetUIUnit(unit);
			if (console) LuxPanel.Create(true);
			if (part.BendTech != null) {
				BendTech tech = part.BendTech;
				tech.Settings.Outputs.BendCodeDestination = mDir; tech.Settings.Outputs.BendRepDestination = mDir;
				if (tech.ErrorCount == 0 || forceSave || tech.OverbendBNC) { tech.GenAllOutputs(true); mTechOutputs.AddRange(tech.Outputs); }
				// BOOSTBENDDUMP is read once per process; the value 1 writes a text dump named
				// after the part's root file name.
				if (mOutBendDump ?? (mOutBendDump = Environment.GetEnvironmentVariable("BOOSTBENDDUMP") == "1").Value) using (StreamWriter dmp = new StreamWriter(mDir + "\\" + part.Info.RootFileName + ".txt"))
					tech.Dump(dmp);
			} else if (part.FoldTech != null) {
				FoldTech tech = part.FoldTech;
				tech.Settings.Outputs.FoldCodeDestination = mDir;
				tech.Settings.Outputs.FoldRepDestination = mDir;
				if (tech.ErrorCount == 0 || forceSave) { tech.GenAllOutputs(s => true); mTechOutputs.AddRange(tech.Outputs); }
			}
			string respFile, resp;
			if (mIni != null) {
				resp = mIni.GetS("GeometryFile");
				// For GeometryFile C:\in\part.fx the saved part becomes part-out.fx in mDir, while
				// C:\in\part.dxf gives part.fx. The .out file then takes the same base name, for
				// example part-out.out.
				if (!resp.IsBlank()) { if (resp.ToUpper().EndsWith(".FX")) { string tmp = resp; resp = tmp[0..^3] + "-out"; } resp = Path.ChangeExtension(resp, ".fx"); resp = Path.Combine(mDir, Path.GetFileName(resp)); } //.fx & .out of Boost over Cloud need to have same name as GEOMETRYFILE-based resp
				else resp = Path.Combine(mDir, Path.GetFileName(part.Info.FileName));
			} else resp = Path.Combine(mDir, Path.GetFileName(part.Info.FileName));
			// In testing no .fx file is written, but it is still listed as an output.
			if (!mTesting) part.SaveFX(resp);
			respFile = Path.ChangeExtension(resp, ".out"); 
			part.Model.GenOutFileForBoost(respFile);
			mTechOutputs.Add(new ProgOutput(ProgOutput.EKind.FXPart) { OutputFile = resp });
			mTechOutputs.Add(new ProgOutput(ProgOutput.EKind.BendAdapt) { OutputFile = respFile });
		} finally {
			FX.SetLanguage(oldLang); Hub.SetUIUnit(oldUnit);
		}
	}
	/// <summary>
	/// Turns every status bit of every stage into a queued message, then writes Completed, the
	/// output list and setup details. Each of the 64 bits is tested: the flag name picks the E
	/// member, and the AllErrors and AllWarnings masks decide the kind.
	/// </summary>
	public void WriteBendResponseFile(Part part) {
		if (part.BendTech != null) {
			BendTech tech = part.BendTech;
			foreach (IBSimStage stg in tech.Stages) {
				BendOp op = stg as BendOp;
				for (int i = 0; i < 64; i++) {
					EBStatus flag = (EBStatus)(1L << i);
					if ((stg.State & flag) != 0) {
						if (!Enum.TryParse(flag.ToString(), out E e)) e = E.Other;
						// op is null for stages that are not BendOp, and only these four flags
						// read it. Overloads are percentages: LinearForce 120 against PunchMaxLoad
						// 100 gives 120, formatted by ToS(1). ACBReference turns a stored 0 into
						// 1.
						object extraArg = flag switch {
							EBStatus.PunchOverload => (100 * op.LinearForce / op.PunchMaxLoad).ToS(1),
							EBStatus.DieOverload => (100 * op.LinearForce / op.DieMaxLoad).ToS(1),
							EBStatus.MCOverload => (100 * op.MCLoadFactor).ToS(1),
							EBStatus.ACBReference => op.ACB.RefBend + 1, //use 1-based numbering
							_ => null
						};
						if ((flag & EBStatus.AllErrors) != 0) Message(e, flag, 0, stg, true, extraArg);
						if ((flag & EBStatus.AllWarnings) != 0) Message(e, flag, 0, stg, false, extraArg);
					}
				}
				for (int i = 0; i < 64; i++) {
					EBCStatus flag = (EBCStatus)(1L << i);
					if ((stg.CState & flag) != 0) {
						if (!Enum.TryParse(flag.ToString(), out E e)) e = E.Other;
						// RobotOverload reports part weight plus gripper weight as a percentage of
						// payload: 30 and 10 against 50 give 80.
						object extraArg = flag == EBCStatus.RobotOverload ? ((100 * (tech.Cell.PartWeight + tech.Cell.Gripper.Weight) / tech.Cell.Payload).ToS(1)) : null;
						if ((flag & EBCStatus.AllWarnings) != 0) Message(e, 0, flag, stg, false, extraArg);
						if ((flag & EBCStatus.AllErrors) != 0) Message(e, 0, flag, stg, true, extraArg);
					}
				}
			}
			// Missing NC permission for the machine is reported after the stage messages.
			if (!part.BendTech.BMachine.IsNCAllowed) Error(E.NoMCLicense);
		} else if (part.FoldTech != null) {
			FoldTech tech = part.FoldTech;
			foreach (FoldOp op in tech.Ops) {
				for (int i = 0; i < 64; i++) {
					EFStatus flag = (EFStatus)(1L << i);
					if ((op.State & flag) != 0) {
						if (!Enum.TryParse(flag.ToString(), out E e)) e = E.Other;
						// A fold flag found in both masks counts only as a warning; its argument
						// is the 1-based sequence number.
						if ((flag & EFStatus.AllWarnings) != 0) Warning(e, op.SeqNo + 1);
						else if ((flag & EFStatus.AllErrors) != 0) Error(e, op.SeqNo + 1);
					}
				}
			}
			if (!part.FoldTech.FMachine.IsNCAllowed) Error(E.NoMCLicense);
		}
		if (part.BendTech != null && part.BendTech.BMachine.NoCode) { //no NC code on this machine: the part file stands in as the code output
			ProgOutput fxOut = mTechOutputs.FirstOrDefault(x => x.Kind == ProgOutput.EKind.FXPart);
			if (fxOut != null) mTechOutputs.Add(new ProgOutput(ProgOutput.EKind.BendCode) { OutputFile = fxOut.OutputFile });
		}
		// OutputCount covers the outputs collected by GenerateOutputs plus any BendCode entry
		// added above, and is 0 when nothing was generated.
		mOut["Header"].Set("Completed", 1).Set("OutputCount", mTechOutputs.Count);
		mOut.Set("UnfoldedPartChanged", (part.Flags & (Part.EFlags.GAPAdjusted)) != 0 ? 1 : 0); //This could have been part of setup plan, too (but it's already created)
		if (part.BendTech != null) {
			mOut.Set("DINComputation", part.BendTech.Ops.Any(a => a.DINDeduction) ? 1 : 0);
			var setup = part.BendTech.Setups.FirstOrDefault();
			if (setup != null) {
				int sd = setup.OptimizeID;
				// An OptimizeID of 5 is reported as SetupID TSOSetup5.
				if (sd > 0) mOut.Set("TSOOptimized", 1).Set("SetupID", $"TSOSetup{sd}");
				// The hash of the first setup is written in uppercase hex.
				mOut.Set("SetupHash", setup.ComputeHash().ToString("X"));
			}
		}
		// Each output gets its own section. Report maps to SetupSheet, FXPart to PartWithTech,
		// BendAdapt to BendAdaptation, and every other kind to NCCode.
		for (int i = 0; i < mTechOutputs.Count; i++) {
			mOut.Section = "Output " + (i + 1);
			ProgOutput o = mTechOutputs[i]; mOut.Set("Type", o.Kind == ProgOutput.EKind.Report ? "SetupSheet" : o.Kind == ProgOutput.EKind.FXPart ? "PartWithTech" : o.Kind == ProgOutput.EKind.BendAdapt ? "BendAdaptation" : "NCCode").Set("File", o.OutputFile);
		}
		// Marks that the counts must be written even when no messages were queued.
		mOutErrors = true;
	}
	/// <summary>
	/// Writes queued messages as Error n and Warning n sections after putting the counts in Header.
	/// Each section carries ErrorID and one text for each language 1 to 24, produced by switching
	/// the global language and restoring it at the end. Nothing is written when no message was
	/// queued and no bend response was written.
	/// </summary>
	public void WriteErrorsAndWarnings() {
		if (mMsgs.Count == 0 && !mOutErrors) return;
		var errs = mMsgs.Where(a => a.Error).ToList(); var warns = mMsgs.Where(a => !a.Error).ToList();
		void Output(string section, Msg m) { //error or warning, do all languages
			mOut.Section = section;
			ELanguage e = FX.Env.Language;
			mOut.Set("ErrorID", (int)m.E);
			// Stage messages print "stage: text", using the simulator's numbered text when one
			// exists for the flag, and leave the stage out of the argument count: Args {stage,
			// 120} gives Args=1 and Arg1=120.
			if (m.EB != 0 || m.EC != 0) { //BSC error
				for (int i = 1; i < 25; i++) {
					ELanguage l = (ELanguage)i;
					FX.SetLanguage(l);
					string stage = ((IBSimStage)m.Args[0]).Name;
					string err = null;
					if (m.EB != 0) {
						if (BSimCell.ErrId.TryGetValue(m.EB, out int n)) err = n.XL();
						else err = ((Enum)m.EB).XL();
					} else if (m.EC != 0) {
						if (BSimCell.CErrId.TryGetValue(m.EC, out int n)) err = n.XL();
						else err = ((Enum)m.EC).XL();
					}
					mOut.Set(l.ToString(), stage + ": " + err);
				}
				mOut.Set("Args", m.Args.Length - 1);
				for (int i = 1; i < m.Args.Length; i++)
					mOut.Set("Arg" + i, m.Args[i]);
			} else { //regular error/warning
				// Other messages write all their Args, starting from Arg1.
				for (int i = 1; i < 25; i++) {
					ELanguage l = (ELanguage)i;
					FX.SetLanguage(l);
					mOut.Set(l.ToString(), ((Enum)m.E).XL());
				}
				mOut.Set("Args", m.Args.Length);
				for (int i = 0; i < m.Args.Length; i++)
					mOut.Set("Arg" + (i + 1), m.Args[i]);
			}
			FX.SetLanguage(e);
		}
		mOut["Header"].Set("ErrorCount", errs.Count).Set("WarningCount", warns.Count);
		for (int i = 0; i < errs.Count; i++) Output($"Error {i+1}", errs[i]);
		for (int i = 0; i < warns.Count; i++) Output($"Warning {i+1}", warns[i]);
	}

	/// <summary>
	/// mTechOutputs gathers outputs from GenerateOutputs and WriteBendResponseFile for one
	/// response; mOutBendDump caches the environment variable check.
	/// </summary>
	private List<ProgOutput> mTechOutputs = new List<ProgOutput>(); bool mOutErrors; static bool? mOutBendDump;

	/// <summary>
	/// Queues an error whose args fill Arg1 onward.
	/// </summary>
	private void Error(E e, params object[] args) => mMsgs.Add(new Msg() { E = e, Error = true, Args = args });
	/// <summary>
	/// Queues a stage message whose Args start with the stage, followed by extraArg when one is
	/// given.
	/// </summary>
	private void Message(E code, EBStatus eb, EBCStatus ec, IBSimStage stage, bool error, object extraArg = null) {
		var args = new object[] { stage }; if (extraArg != null) args = args.Concat(extraArg).ToArray();
		mMsgs.Add(new Msg() { E = code, EB = eb, EC = ec, Args = args, Error = error });
	}
	/// <summary>
	/// Queues a warning; Error stays false.
	/// </summary>
	private void Warning(E e, params object[] args) => mMsgs.Add(new Msg() { E = e, Args = args });
	private List<Msg> mMsgs = new List<Msg>();

	/// <summary>
	/// Parses case-insensitively, so numeric strings also parse as enum values. JA maps to JP;
	/// anything else, including blank, gives EN on developer machines and Unk elsewhere.
	/// </summary>
	private ELanguage GetLanguage(string str) => 
		Enum.TryParse<ELanguage>(str, true, out ELanguage lang) ? lang : str.ToUpper() == "JA" ? ELanguage.JP : BA.DeveloperMC ? ELanguage.EN : ELanguage.Unk;
	/// <summary>
	/// Only INCH, in any case, gives inches; blank or unknown text gives millimetres.
	/// </summary>
	private EUnit GetUnit(string str) => str.ToUpper() == "INCH" ? EUnit.Inch : EUnit.MM;
	/// <summary>
	/// Blank or unknown text means GAPNoAdjust, while APPSETTING adds no flag.
	/// </summary>
	private Part.EFlags GetGAPFlags(string str) => str.ToUpper() switch {
		"KEEP2D" => Part.EFlags.GAPHonorFlat,
		"KEEP3D" => Part.EFlags.GAPHonor3D,
		"APPSETTING" => 0,
		_ => Part.EFlags.GAPNoAdjust
	};

	/// <summary>
	/// Loads every .stl entry of a zip archive, lifted by the thickness along Z and keyed by entry
	/// name without its folder. Any failure returns null rather than a partial set, including two
	/// entries with the same name in different folders.
	/// </summary>
	public static Dictionary<string, Mesh3> LoadBoostMeshes(string file, double thickness) {
		Dictionary<string, Mesh3> meshes;
		try {
			meshes = new Dictionary<string, Mesh3>();
			using (var stream = File.OpenRead(file))
			using (var archive = new ZipArchive(stream, ZipArchiveMode.Read, false))
				foreach (var entry in archive.Entries) if (entry.Name.EndsWithIC(".stl")) {
					Mesh3 mesh = STLReader.Load(archive.GetData(entry.FullName)); mesh.Xform(Matrix3.Translation(0, 0, thickness));
					meshes.Add(entry.Name, mesh);
				}
		} catch { return null; }
		return meshes;
	}

	/// <summary>
	/// Loads File1 to FileN into one batch. Every part must carry bend technology on the same
	/// machine object as the first part and be ready for TSO; the first failing file aborts with
	/// null and its error. Setup plan language, unit, output folder and material overrides are
	/// applied to each part before it is added.
	/// </summary>
	private TSOBatch LoadTSOBatch() { //error messages take the file as extra arg
		List<Part> parts = new List<Part>();
		int n = mIni.GetN("FileCount");
		ELanguage boostLang = GetLanguage(mIni.GetS("SetupPlanLanguage"));
		EUnit boostUnit = GetUnit(mIni.GetS("SetupPlanUnit"));
		string destFolder = mIni.GetS("OutputFolder");
		if (!destFolder.IsBlank()) Directory.CreateDirectory(destFolder);
		BendMachine bmc = null;
		for (int i = 1; i <= n; i++) {
			string file = mIni.GetS("File" + i); Part part = FX.TryLoadPart(file);
			if (part == null || part.BendTech == null) { Error(E.CantLoadPart, file); return null; }
			BendTech tech = part.BendTech;
			if (bmc == null) bmc = tech.BMachine;
			if (tech.BMachine != bmc) { Error(E.DifferentMachines, file); return null; }
			if (!tech.ReadyForTSO) { Error(E.NotReadyForTSO, file); return null; }
			if (!destFolder.IsBlank()) { tech.Settings.Outputs.BendCodeDestination = destFolder; tech.Settings.Outputs.BendRepDestination = destFolder; }
			part.Info.BoostLanguage = mDocLanguage = boostLang;
			part.Info.BoostUnit = mDocUnit = boostUnit;
			part.Info.BoostJobId = mJobId;
			float tensile = part.Info.Dict.SafeGet("TensileStrength", "").ToFloat(0);
			if (tensile > 0) part.Info.Material.Tensile = tensile;
			float density = part.Info.Dict.SafeGet("Density", "").ToFloat(0);
			if (density > 0) part.Info.Material.Density = density;
			string bned = part.Info.Dict.SafeGet("BendMaterial", "");
			if (bned != "") {
				Material m = Material.Find(bned, true);
				if (m != null && m.BendAlias == 0) part.Info.Material.BendAlias = m.Id;
			}
			parts.Add(part);
		}
		// The batch file is boost.tso inside OutputFolder.
		TSOBatch batch = new TSOBatch() { Boost = this, Filename = destFolder + "\\boost.tso" };
		batch.Settings.CopyPartsToInput = false; //occupying HDD space needlessly
		foreach (Part part in parts) batch.AddPart(part);
		return batch;
	}
	/// <summary>
	/// Loads GeometryFile, applies request overrides and converts the part to 3D, then either hands
	/// off to fold tooling or builds and tools bend technology. A part that already has bend
	/// technology keeps it and only takes BNCWithOverbending. Every failure queues an error naming
	/// the file and returns null.
	/// </summary>
	private Part LoadAndToolupForBend() { //error messages take one extra arg (file)
		string pFile = mIni.GetS("GeometryFile");
		// Testing is set globally before loading, so it also affects SetDeleted, while mTesting
		// controls the save in GenerateOutputs.
		BA.Testing = mTesting = mIni.GetN("Testing") == 1;
		if (!pFile.IsFile()) { Error(E.FileMissing, pFile); return null; }
		BendMachine kba = null; FoldMachine kfa = null; string wplace = mIni.GetS("Workplace");
		var mci = MCIndex.Installed.FirstOrDefault(a => a.Matches(wplace));
		if (mci != null) kba = BendMachine.Get(mci.Id);
		// Without an installed bend workplace, a fold machine is looked up by the index id or,
		// when nothing matched, by the raw Workplace text.
		if (kba == null) kfa = FoldMachine.Get(mci?.Id ?? wplace); BA.BoostFoldMC = kfa != null;
		Part part;
		// Both an exception and a null result from loading become CantLoadPart.
		try { part = FX.LoadPart(pFile, Part.EFXLoadFlags.Full); } catch { Error(E.CantLoadPart, pFile); return null; }
		if (part == null) { Error(E.CantLoadPart, pFile); return null; }
		string mf = mIni.GetS("MeshesFile");
		if (!mf.IsBlank()) {
			if (!mf.IsFile()) { Error(E.FileMissing, mf); return null; }
			var boostMeshes = LoadBoostMeshes(mf, part.Thickness);
			if (boostMeshes == null) { Error(E.CantLoadPart, mf); return null; }
			part.BoostMeshes = boostMeshes.Values.ToArray();
		}
		string mat = mIni.GetS("Material"); if (!mat.IsBlank()) part.MatlName = mat;
		// Tensile strength and density apply only above 0.01. They are also stored in Dict, where
		// DoInteractive and LoadTSOBatch read them back.
		float ten = mIni.GetF("TensileStrength"); if (ten > 0.01) { part.Info.Dict["TensileStrength"] = ten.ToS(); part.Info.Material.Tensile = ten; }
		string ncn = mIni.GetS("NCMaterialName"); if (!ncn.IsBlank()) part.Info.Dict["NCMaterialName"] = ncn;
		float den = mIni.GetF("Density"); if (den > 0.01) { part.Info.Dict["Density"] = den.ToS(); part.Info.Material.Density = den; }
		string bed = mIni.GetS("BendMaterial"); part.Info.Material.BendAlias = 0; //this command could be a repetition in Data Management; bend properties could have changed meanwhile
		if (!bed.IsBlank()) {
			part.Info.Dict["BendMaterial"] = bed;
			Material m = Material.Find(bed, true);
			if (m != null && m.BendAlias == 0) part.Info.Material.BendAlias = m.Id;
		}
		string ncPath = mIni.GetS("NCReleasePath"); if (!ncPath.IsBlank()) part.Info.Dict["NCReleasePath"] = ncPath;
		EResult e = part.DoSwitchTo3D(EDoFlags.Default);
		// NoBendlines gets its own code; every other failure becomes CantConvertTo3D.
		if (e != EResult.OK) { Error(e == EResult.NoBendlines ? E.NoBendLines : E.CantConvertTo3D, pFile); return null; }
		// A fold machine can only be set when no bend machine matched, so this branch never
		// competes with the bend path.
		if (kfa != null) return ToolUpForFold(part, kfa, pFile);
		if (kba == null) { Error(E.BadWorkplace, wplace); return null; }
		if (part.BendTech != null) { //keep current inventories and outputs
			part.BendTech.OverbendBNC = mIni.GetB("BNCWithOverbending"); return part;
		}
		if (BendTech.Make(part, kba, EDoFlags.Default) != EResult.OK) { Error(E.CantSwitchToBending, pFile); return null; }
		string bded = mIni.GetS("BendDeductionCalculation").ToUpper();
		Hub.SetUIUnit(FX.DefaultUnit); //let model be converted to UI-unit
		FX.SetLanguage(mUILanguage = GetLanguage(mIni.GetS("UILanguage")));
		Hub.SetUIUnit(mUIUnit = GetUnit(mIni.GetS("UIUnit")));
		mDocLanguage = GetLanguage(mIni.GetS("SetupPlanLanguage"));
		part.Info.Unit = mDocUnit = GetUnit(mIni.GetS("SetupPlanUnit"));

		part.Flags |= GetGAPFlags(mIni.GetS("GeometryAdapt"));
		var technology = part.BendTech;
		technology.OverbendBNC = mIni.GetB("BNCWithOverbending");
		// The loop body always returns on its first pass.
		for (; ; ) { //scope
			string tls = mIni.GetS("ToolList");
			switch (tls) {
				case "<Default>": case "<Inventory>": technology.Inventory = kba.Inventory; break;
				case "<Catalog>": technology.Inventory = kba.Catalog; break;
				default: var tl2 = BToolLists.Find(tls); if (tl2 == null) { Error(E.BadToolList, tls); return null; } else technology.Inventory = tl2; break;
			}
			BendTooler.Process(technology, EDoFlags.FirstCut);
			return part;
		}
	}
	/// <summary>
	/// Maps the part's adaptation flags to switch options: GAPHonorFlat to HonorFlatSize,
	/// GAPHonor3D to Honor3DSize and GAPNoAdjust to NoGAPAdjust. Failures map to a specific code
	/// where one exists, otherwise to CantSwitchToBending, with the file as argument.
	/// </summary>
	private Part ToolUpForFold(Part part, FoldMachine fmc, string file) {
		EDoFlags flags = EDoFlags.Default;
		part.Flags |= GetGAPFlags(mIni.GetS("GeometryAdapt"));
		if (part.Flags.HasFlag(Part.EFlags.GAPHonorFlat)) flags |= EDoFlags.HonorFlatSize;
		if (part.Flags.HasFlag(Part.EFlags.GAPHonor3D)) flags |= EDoFlags.Honor3DSize;
		if (part.Flags.HasFlag(Part.EFlags.GAPNoAdjust)) flags |= EDoFlags.NoGAPAdjust;
		EResult r = part.DoSwitchToFolding(flags, fmc);
		if (r != EResult.OK) {
			E e = E.CantSwitchToBending;
            e = r switch {
                EResult.NoLicense => E.NoLicense,
                EResult.NoMachines => E.NoMCLicense,
                EResult.PartTooThin => E.PartTooThin,
                EResult.PartTooThick => E.PartTooThick,
                EResult.PartTooSmall => E.PartTooSmall,
                EResult.PartTooBig => E.PartTooBig,
                _ => E.CantSwitchToBending
            };
            Error(e, file); return null;
		}
		return part;
	}

	//CAUTION: Keep sync'ed with the file mediator
	private const int INTERFACEVERSION = 27;
	/// <summary>
	/// Slot count and slot size fix the map size, and GetInstance and SetInstance index slots by
	/// INSTANCESIZE.
	/// </summary>
	private const int MAXINSTANCES = 128, INSTANCESIZE = 128, MAXTOTALSIZE = INSTANCESIZE * MAXINSTANCES; //16kB
	/// <summary>
	/// Name under which all processes share the whiteboard map.
	/// </summary>
	private const string MMIID = "Flux-Boost-MMF";

	/// <summary>
	/// Both are static, so there is one mutex and one map per process, shared by every FBoost
	/// object.
	/// </summary>
	private static Mutex mMutex = null; static MemoryMappedFile mMMI = null;
	private bool mTesting;
	/// <summary>
	/// UI language and unit apply while dialogs or tooling run; document language and unit go into
	/// setup plans through part info and GenerateOutputs.
	/// </summary>
	ELanguage mUILanguage, mDocLanguage; EUnit mUIUnit, mDocUnit;
}
