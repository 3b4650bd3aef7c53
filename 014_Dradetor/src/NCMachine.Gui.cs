/*
 * Builds the NC machine panel with sections for picking an auto-tooler, a code finisher and a code
 * sender applet, each followed by argument controls that the chosen applet describes itself. GetUI
 * copies the machine's stored argument dictionaries into bags. AddAppletArgs rebuilds each bag
 * from the applet's "GetArgs" output while keeping values already stored. OnDetach writes the bags
 * back to the machine and clears them. Applet choice lists are gathered once per instance and
 * cached, and the applet setters write to the machine and then call Glob.Refresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;

namespace Dradetor {

	internal class NCMachineGlob : MachineGlob {

		/// <summary>
		/// Working copies of the machine's applet arguments; they exist only between GetUI and
		/// OnDetach.
		/// </summary>
		Bag CFArgs;
		Bag CSArgs;
		Bag ATArgs;
		/// <summary>
		/// Choice lists cached on first read and never rebuilt within this instance.
		/// </summary>
		List<GChoiceItem> mATs;
		List<GChoiceItem> mCSs;
		List<GChoiceItem> mCFs;

		public NCMachineGlob(NCMachine obj) : base(obj) { }
		public override void GetUI(List<GElement> set) {
			var nm = NCMac; if (nm==null) return;

			// Bags are reloaded from the machine on every GetUI, so only OnDetach persists edits.
			CSArgs = nm.CSArgs.ToBag();
			CFArgs = nm.CFArgs.ToBag();
			ATArgs = nm.ATArgs.ToBag();

			using (set.Expander(EGTag.AutoTooler, 100)) {
				// The expander is still created when no applets of this kind exist; it just stays
				// empty.
				if (!AutoToolers.IsBlank()) {
					set.Add(new GChoices(EGTag.AutoTooler, this, "AutoTooler", "AutoToolers"));
					AddAppletArgs(AutoTooler, "AT", ref ATArgs, ref set);
				}
			}

			using (set.Expander(EGTag.CodeFinishing, 100)) {
				if (!CodeFinishers.IsBlank()) {
					set.Add(new GChoices(EGTag.CodeFinisher, this, "CodeFinisher", "CodeFinishers"));
					AddAppletArgs(CodeFinisher, "CF", ref CFArgs, ref set);
				}
			}

			using (set.Expander(EGTag.CodeSender, 100)) {
				if (!CodeSenders.IsBlank()) {
					set.Add(new GChoices(EGTag.CodeSender, this, "CodeSender", "CodeSenders"));
					AddAppletArgs(CodeSender, "CS", ref CSArgs, ref set);
				}
			}
		}
		public override void GetTips(List<GElement> set) {}

		/// <summary>
		/// Bounds are truncated to whole numbers, e.g. "1.7:5.2" becomes 1..5. An empty range is
		/// returned as is. A non-empty one must start at 1 or above and span at least 1.
		/// </summary>
		protected DRange ParseRange(string value) {
			if (value.IsBlank() || value=="0:0") value = "0"; //Check for blanks before parsing.
			try {
				var r = new DRange(value);
				if (r.IsEmpty) return r; //May be intentional blank.
				var min = (int)r.Min;
				var max = (int)r.Max;
				r = new DRange(min, max);
				if (!r.IsEmpty) { if (r.Min<1 || r.Max-r.Min<1) { var failed = XLator.XL(Str.CodeRange); BA.Out(EOut.Err, failed); throw new DradetorException(failed); } }
				return r;
			} catch { var failed = XLator.XL(Str.CodeRange); BA.Out(EOut.Err,  failed); throw new DradetorException(failed); }
		}
		NCMachine NCMac => Obj as NCMachine;
		/// <summary>
		/// The bags are nulled after writing back, so a second detach without a new GetUI leaves
		/// the machine's arguments untouched.
		/// </summary>
		protected override void OnDetach() {
			var NCM = NCMac;
			if (ATArgs!=null) NCM.ATArgs = ATArgs.ToDict();
			if (CFArgs!=null) NCM.CFArgs = CFArgs.ToDict();
			if (CSArgs!=null) NCM.CSArgs = CSArgs.ToDict();
			CSArgs = CFArgs = ATArgs = null;
		}

		public string AutoTooler { get=>NCMac.AutoTooler; set {NCMac.AutoTooler=value; Glob.Refresh();} }
		public string CodeFinisher { get=>NCMac.CodeFinisher; set {NCMac.CodeFinisher=value; Glob.Refresh();} }
		public string CodeSender { get=>NCMac.CodeSender; set {NCMac.CodeSender=value; Glob.Refresh();} }
		public List<GChoiceItem> AutoToolers {
			get {
				if (mATs==null) {
					var M=NCMac;
					mATs = new();
					// Auto-toolers and code senders are looked up by the machine's Process, while
					// code finishers are looked up by its Tech.
					GatherExtensions(M.Process.ToString(), Tools.CmdOp.AutoTool).ForEach(name => mATs.Add(new GChoiceItem(name, name, true, name)));
					// The leading blank entry with a null value allows choosing no applet. It is
					// added only when at least one applet exists, so an empty list keeps its
					// section empty.
					if (mATs.Count>0) mATs.Insert(0, new GChoiceItem("", "", true, null));
				}
				return mATs;
			}
		}
		public List<GChoiceItem> CodeSenders {
			get {
				if(mCSs==null) {
					var M = NCMac;
					mCSs = new();
					GatherExtensions(M.Process.ToString(), Tools.CmdOp.CodeSend).ForEach(name => mCSs.Add(new GChoiceItem(name, name, true, name)));
					if (mCSs.Count>0) mCSs.Insert(0, new GChoiceItem("", "", true, null));
				}
				return mCSs;
			}
		}
		public List<GChoiceItem> CodeFinishers {
			get {
				if(mCFs==null) {
					var M = NCMac;
					mCFs = new();
					GatherExtensions(M.Tech.ToString(), Tools.CmdOp.CodeFinish).ForEach(name => mCFs.Add(new GChoiceItem(name, name, true, name)));
					if (mCFs.Count>0) mCFs.Insert(0, new GChoiceItem("", "", true, null));
				}
				return mCFs;
			}
		}

		/// <summary>
		/// Only the applets' FName values are returned. The brand argument is never passed here.
		/// </summary>
		IEnumerable<string> GatherExtensions(string tech, Tools.CmdOp task, string brand = null) => Applets.GetApps(tech, task, brand).Select(x => x.FName);

		protected void EditConfiguration() {
			// The |= keeps mFXConfigUpdated set once any editor call has reported an update.
			mFXConfigUpdated |= FX.IssueCommand("CONFIGUREMACHINE", ("MachineID", NCMac.MachineID));
		}
		protected void EditMachineDefaults() {
			FX.SyncLocal();
			FX.SyncUnit();
			mFXConfigUpdated |= Flux.API.Sys.RunMachineSettings(NCMac.MachineID.ToString());
		}
		protected void RunLTTEditor() {
			FX.SyncLocal();
			FX.SyncUnit();
			var cfg = Flux.API.CutMachine.Get(NCMac.MachineID);
			if (cfg==null) return;
			// Prefers a page whose material is "1.0038" or "Steel", else falls back to the first
			// allowed page.
			var pg = cfg.LaserDB.AllowedPages.FirstOrDefault(x => x.MatrlName=="1.0038" || x.MatrlName=="Steel");
			if (pg==null) pg = cfg.LaserDB.AllowedPages.FirstOrDefault();
			mFXConfigUpdated |= Flux.API.Sys.RunLaserDBEditor(new Flux.API.CutConfig(cfg, pg));
		}
		/// <summary>
		/// The executable name is built as "&lt;app&gt;.Cmd.&lt;type&gt;.exe", e.g. "X.Cmd.CF.exe".
		/// If that file is missing, the method returns false and leaves both the bag and the set
		/// unchanged.
		/// </summary>
		static bool AddAppletArgs(string app, string type, ref Bag appArgs, ref List<GElement> set) {
			var exe = Applets.ByName($"{app}.Cmd.{type}.exe")?.Exe;
			if (!exe.IsFile()) return false;
			var browsable = new List<(string Name, string Label, Type Type, EGTag Tag, object Value, ESemantics Semantics, string[] Choices)>();
			// Each output line has the form "name[,label,type,tag[,semantics]]=value". Lines
			// without '=' are skipped, and the value is the text after the last '='.
			var clines = BA.RunHiddenCommandLineApp(exe, "GetArgs", out var _);
			for (int i = 0; i<clines.Length; ++i) {
				var xline = clines[i].Split('=');
				if (xline.Length<2) continue;
				var xlines = xline.FirstOrDefault().Split(',');
				var name = xlines.FirstOrDefault();
				string[] choices = null;
				// Arguments whose names start with "_DEMO" are dropped unless Lic.Demo or
				// Lic.Developer is set.
				if (name.StartsWithIC("_DEMO") && !Lic.Demo && !Lic.Developer) continue;
				var label = name;
				var valueString = (xline.LastOrDefault()??"").Trim();
				var value = (object)valueString;
				//Parse defaults and choices.
				if (valueString.Length>=2 && valueString[0]=='[' && valueString.Last()==']') {
					var raw = valueString[1..^1];
					choices = raw.Split(",").Select(x => x.Trim()).ToArray();
					value = choices.FirstOrDefault();
				}
				Type valueType = typeof(string);
				var tag = EGTag.None;
				var semantics = ESemantics.None;
				//Find valid custom descriptions.
				if (xlines.Length>=4) {
					if (!xlines[1].IsBlank()) label = xlines[1];
					var customType = PX.FindType(xlines[2]);
					if (customType!=null) {
						valueType = customType;
						value = Converter.Convert(value, valueType);
					}
					Enum.TryParse(xlines[3], true, out tag);
					if (xlines.Length>4) Enum.TryParse(xlines[4], true, out semantics);
				}
				browsable.Add((name, label, valueType, tag, value, semantics, choices));
			}
			var dict = browsable.ToDict(x => x.Name, x => x.Value);
			object val = null;
			// Stored values override applet defaults for names the applet still reports. Names it
			// no longer reports are dropped from the rebuilt bag.
			if (appArgs!=null) foreach (var name in dict.Keys.ToArray()) if (appArgs.TryGet(appArgs.GetProp(name), out val)) dict[name] = val;
			// Extra keys map each semantic name to its argument name, and store choices under
			// "<name>_Choices".
			browsable.Where(x => x.Semantics!=default).ForEach(x => dict[x.Semantics.ToString()] = x.Name);
			browsable.Where(x => x.Choices!=null).ForEach(x => dict[x.Name+"_Choices"] = x.Choices);
			appArgs = dict.ToBag();
			//Add UI elements that match value types in browsable list.
			foreach (var (Name, Label, Type, Tag, Value, Semantics, Choices) in browsable) switch (Value) {
				case bool: set.AddCheckBox(Label, Tag, appArgs, Name); break;
				case int: set.AddTextBox(Label, Tag, appArgs, Name, 0, 10000, 1); break;
				case float:
				case double: set.AddTextBox(Label, Tag, appArgs, Name, 0, 10000, 0.1); break;
				default:
					if (Semantics==ESemantics.ExeFile || Semantics==ESemantics.InputFile || Semantics==ESemantics.OutputFile) set.AddTextBox(Label, Tag, appArgs, Name, ValidatePath);
					else if (!Choices.IsBlank()) set.Add(new GChoices(Label, Tag, appArgs, Name, $"{Name}_Choices"));
					else set.AddTextBox(Label, Tag, appArgs, Name, null);
					break;
			}
			//Prohibit demo options.
			set.Where(x => x.Path?.StartsWithIC("_DEMO")??false).ForEach(x => x.Demo = x.Developer = true);
			return true;
		}
	}
}
