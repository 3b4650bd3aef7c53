/*
 * Models one node of the workflow tree that a WorkflowPanel draws for the current part. Each node
 * has a fixed kind and owner, a list of children and a Parent. Its label, icon, tooltip, highlight
 * state and list of side actions are recomputed on every read from the owner's part, machines and
 * editor view. The tree is built through AddChild, and EnumTree walks it. Drawing sizes pass
 * through ToUnit, which uses the part's unit and the owner's decimal setting.
 */
namespace Flux {
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;

	/// <summary>WF Node</summary>
	sealed class WFNode {
		/// <summary>
		/// The owner is the only route to Part, the machines, Editor and Decimals, so most
		/// properties read through it. Children stays empty until AddChild is called.
		/// </summary>
		public WFNode(EWF kind, WorkflowPanel owner) {
			this.Kind = kind;
			this.mOwner = owner;
		}

		public readonly List<WFNode> Children = [];
		public readonly EWF Kind;
		/// <summary>
		/// Public layout coordinates; nothing in this class reads or writes them.
		/// </summary>
		public int X, Y;

		WorkflowPanel mOwner;

		/// <summary>補助作業データ</summary>
		internal IEnumerable<AuxAction> AuxActions { get {
			// A new list is built on each read. Kinds that have no case below get an empty list.
			var r = new List<AuxAction>();
			switch(this.Kind){
			case EWF.SrcFilename:
				r.Add(new AuxAction("refresh", EWF.AuxRefreshPart));
				r.Add(new AuxAction("deletelink", EWF.AuxDeleteSrcLink));
				break;
			case EWF.DoMakeBendTech:
				// The bend machine can only be changed when the shop floor, viewer and boost flags
				// are all off.
				if (!Permit.ShopFloor && !Permit.Viewer && !FX.BoostSession)
					r.Add(new AuxAction("stack", EWF.AuxChangeBendMachine));
				break;
			case EWF.DoMakeFoldTech:
				r.Add(new AuxAction("stack", EWF.AuxChangeFoldMachine));
				break;
			case EWF.DoMakeCutTech:
				r.Add(new AuxAction("stack", EWF.AuxChangeCutMachine));
				break;
			case EWF.DoQuickNest:
				// Reads CutTech.Config with no null check, so a DoQuickNest node expects the part
				// to already have CutTech. No sheet-size action is offered for sheared sheets.
				if (!this.mOwner.Part.CutTech.Config.Settings.ShearedSheet)
					r.Add(new AuxAction("stack", EWF.AuxChangeSheetSize));
				break;
			case EWF.CutOutputs:
				r.Add(new AuxAction("report-output", EWF.AuxViewCutReport));
				r.Add(new AuxAction("stopwatch", EWF.AuxViewCutTimestudy));
				break;
			case EWF.LayoutOutputs:
				// Adds one action per output of a matching kind and ignores other kinds. Data
				// carries the output so the handler knows which one was picked.
				foreach(var output in this.mOwner.Part.Layout.Outputs){
					switch(output.Kind){
					case ProgOutput.EKind.LayoutCode:
						r.Add(new AuxAction("code-output", EWF.AuxViewLayoutCode){ Data=output });
						break;
					case ProgOutput.EKind.LayoutReport:
						r.Add(new AuxAction("report-output", EWF.AuxViewLayoutReport){ Data=output });
						break;
					}
				}
				break;
			case EWF.BendOutputs:
				foreach(var output in this.mOwner.Part.BendTech.Outputs){
					switch(output.Kind){
					case ProgOutput.EKind.BendCode:
						// The flag is read through output.Part, not the owner's part. Code viewing
						// is offered only when that bend machine's NC is not binary.
						if(!output.Part.BendTech.BMachine.IsNCBinary)
							r.Add(new AuxAction("code-output", EWF.AuxViewBendCode){ Data=output });
						break;
					case ProgOutput.EKind.BendReport:
						r.Add(new AuxAction("report-output", EWF.AuxViewBendReport){ Data=output });
						break;
					case ProgOutput.EKind.Times:
						// Timestudy actions carry no Data, so each Times output adds an identical
						// stopwatch action.
						r.Add(new AuxAction("stopwatch", EWF.AuxViewBendTimestudy));
						break;
					}
				}
				break;
			case EWF.FoldOutputs:
				foreach(var output in this.mOwner.Part.FoldTech.Outputs){
					switch(output.Kind){
					case ProgOutput.EKind.FoldCode:
						// Instead of Data, fold code passes its own tooltip: the localized label,
						// then the output file on a second line.
						string desc = $"{"@ProgOutput.EKind.FoldCode".XL()}\n{output.OutputFile}";
						r.Add(new AuxAction("code-output", EWF.AuxViewFoldCode, desc));
						break;
					case ProgOutput.EKind.FoldReport:
						r.Add(new AuxAction("report-output", EWF.AuxViewFoldReport){ Data=output });
						break;
					case ProgOutput.EKind.Times:
						r.Add(new AuxAction("stopwatch", EWF.AuxViewFoldTimestudy));
						break;
					}
				}
				break;
			case EWF.TrimOutputs:
				foreach(var output in this.mOwner.Part.TrimTech.Outputs){
					switch(output.Kind){
					case ProgOutput.EKind.TrimCode:
						r.Add(new AuxAction("code-output", EWF.AuxViewTrimCode));
						break;
					}
				}
				break;
			}
			return r;
		}}

		/// <summary>アイコン名</summary>
		public string Icon { get {
			switch(this.Kind){
			case EWF.SrcFilename:
				return "drawing";
			case EWF.Drawing:
				return "2dpart"; //図面
			case EWF.SurfaceModel:
			case EWF.Model:
				return "3dpart";
			case EWF.Bending:
				return "bendpart";
			case EWF.Folding:
				return "foldpart";
			case EWF.TrimModel:
				return "3dpart";
			case EWF.Trimming:
				return "3dpart";
			case EWF.Layout:
				return "layout";
			case EWF.CutCAM:
				// A CutCAM node shows the punch icon when the cut machine has no Cut setup,
				// otherwise the laser icon.
				return(this.mOwner.CutMachine.Cut == null)?
					"punch" : //パンチ(タレパン/アマダFMT)
					"laser";
			case EWF.BendOutputs:
			case EWF.FoldOutputs:
			case EWF.CutOutputs:
			case EWF.LayoutOutputs:
				return "paperstack";
			case EWF.BendNotAvailable:
			case EWF.FoldNotAvailable:
			case EWF.CutNotAvailable:
				return "unavailable";
			default:
				// Transition kinds show approval once any child exists and pending while they have
				// none. Every other unlisted kind shows frame.
				if(this.IsTransitionNode){
					//子ノードが1つでもあれば「承認」
					return(this.Children.Count > 0)? "approval" : "pending";
				}
				return "frame";
			}
		}}

		/// <summary>ハイライトするか</summary>
		public bool Highlight { get {
			// True only when the editor's current skin is the view that matches this node's kind.
			switch(this.Kind){
			case EWF.Drawing:
				return (this.mOwner.Editor.Skin == EPartView.PlanView);
			case EWF.Model:
				return (this.mOwner.Editor.Skin == EPartView.WireFrame);
			case EWF.SurfaceModel:
				return (this.mOwner.Editor.Skin == EPartView.SurfaceModel);
			case EWF.Bending:
				return (this.mOwner.Editor.Skin == EPartView.BendView);
			case EWF.Folding:
				return (this.mOwner.Editor.Skin == EPartView.FoldView);
			case EWF.CutCAM:
				return (this.mOwner.Editor.Skin == EPartView.CutView);
			case EWF.Layout:
				return (this.mOwner.Editor.Skin == EPartView.LayoutView);
			case EWF.TrimModel:
				return (this.mOwner.Editor.Skin == EPartView.TrimModelView);
			case EWF.Trimming:
				return (this.mOwner.Editor.Skin == EPartView.TrimView);
			default:
				return false;
			}
		}}

		/// <summary>ユーザアクションノード(出力)</summary>
		public bool IsOutputNode { get {
			return(this.Kind == EWF.LayoutOutputs
				|| this.Kind == EWF.BendOutputs
				|| this.Kind == EWF.CutOutputs
				|| this.Kind == EWF.FoldOutputs);
		}}

		/// <summary>ユーザアクションノード(遷移)</summary>
		public bool IsTransitionNode { get {
			// Relies on the declaration order of EWF: every value from DoFoldTo3D through
			// DoMakeCutTech counts. Reordering the enum changes which kinds qualify.
			return(this.Kind >= EWF.DoFoldTo3D && this.Kind <= EWF.DoMakeCutTech);
		}}

		/// <summary>表示文字列</summary>
		public string Text { get {
			var part = this.mOwner.Part;
			switch(this.Kind){
			case EWF.SrcFilename: {
				string fullname = part.Info.SrcFilename;
				// Only the extension is lowercased, so "Part.DXF" becomes "Part.dxf". A newline
				// follows, then the status line.
				string text = $"{Path.GetFileNameWithoutExtension(fullname)}{Path.GetExtension(fullname).ToLower()}\n";
				if (FX.Diagnostic) {
					var filename = Path.GetFileName(fullname);
					// In diagnostic mode only the first entry under "src:" is checked,
					// case-insensitively. The empty fallback never matches a filename, so that
					// case falls through to NoFile.
					var src = BA.EnumFiles("src:", "").FirstOrDefault() ?? "";
					if ($"src:{filename}".EqualsIC(src)) {
						text += "@WorkflowPanel.SrcFilename.IsCurrent".XL();
					} else {
						text += "@WorkflowPanel.SrcFilename.NoFile".XL();
					}
				} else {
					var fi = new FileInfo(fullname);
					if(fi.Exists){
						// The timestamps must match exactly; any difference from the stored value
						// reports the file as old.
						if(fi.LastWriteTime == part.Info.SrcTimestamp){
							text += "@WorkflowPanel.SrcFilename.IsCurrent".XL();
						}else{
							text += "@WorkflowPanel.SrcFilename.IsOld".XL();
						}
					}else{
						text += "@WorkflowPanel.SrcFilename.NoFile".XL();
					}
				}
				return text;}
			case EWF.Drawing: {
				var rect = part.Dwg.PlineBound;
				return "@EWF.Drawing".XL(this.ToUnit(rect.Width), this.ToUnit(rect.Height)); }
			case EWF.Model: {
				var cnt = part.Model.Entities.OfType<E3Plane>().Count();
				return "@EWF.Model".XL(cnt); }
			case EWF.SurfaceModel: {
				int count = part.SurfaceModel.Entities.Count(a => a is E3Surface);
				if (count == 0) {
					// Inserts are counted only when there are no surfaces, and the insert text
					// replaces the surface text only if at least one insert exists.
					int insertCount = part.SurfaceModel.Entities.Count(a => a is E3Insert);
					if (insertCount != 0) {
						return "@SurfaceModel.Info.Insert".XL(insertCount);
					}
				}
				return "@EWF.SurfaceModel".XL(count); }
			case EWF.Folding: {
				// Skipped sections are not counted.
				var count = part.FoldTech.Sections.Count(a => !a.IsSkipped);
				return "@EWF.Folding".XL(count); }
			case EWF.Bending: {
				var text = "@EWF.Bending".XL() + "\n";
				var cnt = part.BendTech.Setups.Count;
				var err = part.BendTech.ErrorCount;
				// Examples: cnt=3, err=2 gives the count, a comma, then the errors; cnt=1, err=2
				// gives the errors with no comma; cnt=1, err=0 gives the single-part text; cnt=0,
				// err=0 leaves only the title line.
				if(cnt > 1)
					text += "@workflowEWF_BEND_CNT".XL(cnt);
				if(err > 0)
					text += ((cnt > 1)? ", " : "") + "@workflowEWF_ERR_CNT".XL(err);
				if(cnt == 1 && err == 0){
					text += "@workflowEWF_BEND_1_PART".XL();
				}
				return text; }
			case EWF.CutCAM: {
				var m = this.mOwner.CutMachine;
				var text = "@EWF.CutCAM".XL(m.TechDesc);
				// A machine with both Cut and Punch gets both lines: cut length with 2 decimals,
				// then hit count.
				if(m.Cut != null)
					text += "\n" + "@workflowEWF_CUT_CAM".XL(part.CutTech.CutLength.WithUnit(2));
				if(m.Punch != null)
					text += "\n" + "@workflowEWF_PUNCH_CAM".XL(part.CutTech.HitCount);
				return text; }
			case EWF.Layout: {
				var cnt = part.Layout.PartCount;
				return "@EWF.Layout".XL(cnt);}
			case EWF.DoFoldTo3D: {
				var cnt = part.Dwg.Bendlines.Count();
				var text = "@EWF_DoFoldTo3D_Title".XL() + "\n";
				// Chooses among the zero, one and many forms by the bendline count, for example 4
				// uses the xLines text with 4.
				text += cnt switch {
					0 => "@EWF_DoFoldTo3D_noLines".XL(),
					1 => "@EWF_DoFoldTo3D_1Line".XL(),
					_ => "@EWF_DoFoldTo3D_xLines".XL(cnt)
				};
				return text;}
			case EWF.DoMakeBendTech:
				return this.Kind.XL(this.mOwner.BMachine.Name);
			case EWF.DoMakeFoldTech:
				return this.Kind.XL() + "\n" + this.mOwner.FMachine.Name;
			case EWF.DoMakeCutTech: {
				var m = this.mOwner.CutMachine;
				return this.Kind.XL(m.TechDesc, m.Name);}
			case EWF.DoQuickNest:
				// For sheared sheets the size comes from an existing layout, or generic text is
				// shown when there is none. Otherwise the size configured for quick nesting is
				// shown.
				if(part.CutTech.Config.Settings.ShearedSheet){
					if(part.Layout != null)
						return "@EWF.DoQuickNest.Desc3".XL(this.ToUnit(part.Layout.SheetSize.X), this.ToUnit(part.Layout.SheetSize.Y));
					else
						return "@EWF.DoQuickNest.Desc2".XL();
				}else{
					var size = part.CutTech.Config.Settings.QNest.SheetSize;
					return this.Kind.XL(this.ToUnit(size.X), this.ToUnit(size.Y));}
			default:
				return this.Kind.XL();
			}
		}}

		/// <summary>ツールチップ文字列</summary>
		public string ToolTip { get {
			var part = this.mOwner.Part;
			// The viewer flag suppresses tooltips on the action nodes below by returning null.
			var v = Permit.Viewer; //閲覧権限は処理を簡単にするため
			switch(this.Kind){
			case EWF.SrcFilename: {
				string srcfullname = part.Info.SrcFilename;
				string ret = "@SrcFilename".XL() + "|" + srcfullname;
				var fi = new FileInfo(srcfullname);
				if(fi.Exists){
					ret += $"\n{"@LastWriteTime".XL()}|{fi.LastWriteTime.ToS()}\n{"@ProgOutput.FileSize".XL()}|{fi.Length}";
				}
				return ret; }
			case EWF.Drawing:
				return "@EWF.Drawing.ToolTip".XL();
			case EWF.Model:
				return "@EWF.Model.ToolTip".XL();
			case EWF.Bending:
				return v? null : "@EWF.Bending.ToolTip".XL();
			case EWF.Folding:
				return "@EWF.Folding.ToolTip".XL();
			case EWF.CutCAM:
				return "@EWF.CutCAM.ToolTip".XL(this.mOwner.CutMachine.TechDesc);
			case EWF.Layout:
				return "@EWF.Layout.ToolTip".XL();
			case EWF.SurfaceModel:
				return "@SurfaceModel.Info".XL();
			case EWF.CutOutputs:
				return "@EWF_CutOutputs_ToolTip".XL();
			case EWF.DoImportCleanup2D:
				return "@EWF_DoImportCleanup2D_ToolTip".XL();
			case EWF.DoImport:
				return "@EWF_DoImport_ToolTip".XL();
			case EWF.DoFoldTo3D:
				// Checked in order: boost session or viewer gives null, an existing model gives
				// the already-made text, otherwise the text depends on whether any bendlines
				// exist.
				if(FX.BoostSession)
					return null;
				else if(v)
					return null;
				else if(part.Model != null)
					return "@EWF_AlreadyMakeModel".XL();
				else{
					var cnt = part.Dwg.Bendlines.Count();
					return (cnt > 0)? "@EWF_DoFoldToModel_1".XL() : "@EWF_DoFoldToModel_0".XL();
				}
			case EWF.DoMakeBendTech:
				if(FX.BoostSession)
					return null;
				else if(v)
					return null;
				else if(part.BendTech != null)
					return "@EWF_AlreadyDoneMakeBend".XL();
				else
					return "@EWF_DoMakeBendTech_DoIt".XL();
			case EWF.DoMakeFoldTech:
				if(part.FoldTech != null)
					return "@EWF_AlreadyDoneMakeFold".XL();
				else
					return "@EWF_DoMakeFoldTech_DoIt".XL();
			case EWF.DoMakeCutTech: {
				var m = this.mOwner.CutMachine;
				// Both branches pass the machine's TechDesc; only the message changes depending on
				// whether CutTech exists.
				if(part.CutTech != null)
					return "@EWF_AlreadyDoneMakeCut".XL(m.TechDesc);
				else
					return "@EWF_DoMakeCutTech_DoIt".XL(m.TechDesc);}
			case EWF.LayoutOutputs:
				return "@LayoutOutputs.ToolTip".XL();
			case EWF.DoGenCutOutputs:
				return "@EWF_DoGenCutOutputs_ToolTip".XL();
			case EWF.DoGenLayoutOutputs:
				return "@EWF_DoGenLayoutOutputs_ToolTip".XL();
			case EWF.DoGenBendOutputs:
				return "@EWF_DoGenBendOutputs_ToolTip".XL();
			case EWF.DoGenFoldOutputs:
				return "@EWF.DoGenFoldOutputs".XL();
			case EWF.DoQuickNest:
				// Without a layout the hint depends on the sheared-sheet setting. With a layout it
				// depends on whether that layout is a sheared part.
				if(part.Layout == null){
					if(part.CutTech.Config.Settings.ShearedSheet)
						return "@EWF.DoQuickNest.ToolTip2".XL();
					else
						return "@EWF.DoQuickNest.ToolTip".XL();
				}else if(part.Layout.ShearedPart)
					return "@EWF.DoQuickNest.ToolTip3".XL();
				else
					return "@EWF.DoQuickNest.AgainToolTip".XL();
			case EWF.DoSheetMetalize:
				return "@EWF_DoSheetMetalize_ToolTip".XL();
			case EWF.DoUnfold:
				return "@EWF_DoUnfold_ToolTip".XL();
			case EWF.CutNotAvailable:
				return "@EWF.CutNotAvailable.ToolTip".XL();
			case EWF.FoldNotAvailable:
				return "@EWF.FoldNotAvailable.ToolTip".XL();
			case EWF.BendNotAvailable:
				return "@EWF.BendNotAvailable.ToolTip".XL();
			case EWF.DoExplodeAssembly:
				return "@EWF.DoExplodeAssembly.ToolTip".XL();
			}
			// Kinds with no case here fall back to the localized kind name, as Text does in its
			// default.
			return this.Kind.XL();
		}}



		/// <summary>このノードからの全ての子孫</summary>
		public IEnumerable<WFNode> EnumTree { get {
			// Lazy depth-first pre-order: the node itself, then each child's subtree in list
			// order. Nested iterators add one level per tree depth, and changing a Children list
			// mid-walk makes List's enumerator throw.
			yield return this;
			foreach(WFNode node in this.Children){
				foreach(WFNode subnode in node.EnumTree){
					yield return subnode;
				}
			}
		}}

		/// <summary>子要素を追加する</summary>
		/// <param name="child">子要素</param>
		/// <param name="iAtFirst">先頭にいれるか</param>
		public void AddChild(WFNode child, bool iAtFirst = false) {
			// Parent can only be set here. The child is not removed from any earlier parent's
			// Children list.
			child.Parent = this;
			if(iAtFirst){
				this.Children.Insert(0, child);
			}else{
				this.Children.Add(child);
			}
		}

		/// <summary>親ノード</summary>
		public WFNode Parent { get; private set; }

		//===========================================================================
		//【ユーティリティ】
		private string ToUnit(double v) {
			// Values are taken as millimetres. For inch parts 254 becomes 10, which is then
			// formatted with the owner's Decimals.
			if(this.mOwner.Part.Info.Unit == EUnit.Inch)
				v /= 25.4;
			//日本語：小数桁数／英語：digits after the decimal point
			return v.ToS(this.mOwner.Decimals);
		}

		//==============================================
		//【補助作業データ】
		internal class AuxAction {
			public readonly string Icon;
			public readonly string ToolTip;
			public readonly EWF Kind;
			/// <summary>
			/// Mutable so that callers can attach the related output through an object initializer.
			/// </summary>
			public object Data;
			public AuxAction(string icon, EWF kind, string tooltip = null) {
				this.Icon = icon;
				this.Kind = kind;
				// A null tooltip defaults to the localized name of the action kind.
				this.ToolTip = tooltip ?? kind.XL();
			}
		}
	}
}
