using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux {
	class JobCmdBlockVM : VModel {
		/// <summary>
		/// The view model is bound to the offset wrist toolpath, but Tech is kept so that the tech
		/// is still reachable.
		/// </summary>
		public JobCmdBlockVM(TrimTech tech) : base(tech.OffsetWristToolpath) => Tech = tech;

		readonly TrimTech Tech;
		TrimJobCmdSeqBlock Toolpath => (TrimJobCmdSeqBlock)Obj;

		/// <summary>
		/// Children are gathered lazily on the first request and cached; any n past the end returns
		/// null, which ends the enumeration.
		/// </summary>
		public override VModel GetChildVM(int n) => n < (_childVMs ??= GatherChildren().ToList()).Count ? _childVMs[n] : null;
		List<VModel> _childVMs = null;

		/// <summary>
		/// Trim presenters come first and traversal presenters after them, so child indexes follow
		/// that order.
		/// </summary>
		private IEnumerable<VModel> GatherChildren() {
			foreach (var cmdSeqPresenter in Toolpath.TrimPresenters) {
				yield return new WristTrimCutVM(cmdSeqPresenter);
			}

			foreach (var traversalPresenter in Toolpath.TraversalPresenters) {
				yield return new WristTraversalVM(traversalPresenter);
			}
		}
	}
	/// <summary>
	/// The WristTrimCutVM displays the issue fence meshes for a waterjet trim
	/// command (TrimCmdSeqBlock).
	/// Resolved issues are drawn in green, while unresolved issues are drawn in red.
	/// </summary>
	class WristTrimCutVM : VModel {
		public WristTrimCutVM(TrimCmdSeqPresenter trimCmdSeqPresenter) : base(trimCmdSeqPresenter) { }

		public TrimCmdSeqPresenter CmdSeqPresenter => (TrimCmdSeqPresenter)Obj;

		public override void Draw() {
			var cmdSeqEdge = CmdSeqPresenter.CmdSeq;
			var layerDim = StackedFenceInfo.GetLayerInfo(StackedFenceInfo.Layers.ProximityStatus);
			double z0 = layerDim.Item1;
			double z1 = layerDim.Item2;

			// Always true, so only the issue meshes are drawn and the full fence branch below is
			// never reached.
			var showIssuesOnly = true;
			if(showIssuesOnly) {
				// Item1 holds the unresolved issues, drawn flat in red; Item2 holds the resolved
				// ones, drawn in green wireframe.
				var issueMeshes = CmdSeqPresenter.IssueMeshes;
				Lux.Color = Color32.Red;
				using(new LuxShading(EShading.Flat)) {
					Lux.DrawMesh(issueMeshes.Item1);
				}
				Lux.Color = Color32.Green;
				using(new LuxShading(EShading.Wire)) {
					Lux.DrawMesh(issueMeshes.Item2);
				}
			} else if(!HideOnNoIssues) {
				Lux.Color = Color32.Green;
				using(new LuxShading(EShading.Wire)) {
					Lux.DrawMesh(cmdSeqEdge.CreateFenceMesh(z0, z1));
				}
			}
		}

		protected override void OnPropChanged(object ent, EProp prop) {
			switch(prop) {
				case EProp.Modified:
					// A modification drops the cached children so that the next GetChildVM call
					// rebuilds them from the current presenter.
					DetachChildren();
					break;
			}
			// The base handler still runs for every property, Modified included.
			base.OnPropChanged(ent, prop);
		}

		public override VModel GetChildVM(int n) => n < (_childVMs ??= GatherChildren().ToList()).Count ? _childVMs[n] : null;
		List<VModel> _childVMs = null;

		/// <summary>
		/// Command inspections come first, followed by the pose pegs of the owning contour's
		/// correction.
		/// </summary>
		private IEnumerable<VModel> GatherChildren() {
			foreach(var cmdInfoItem in CmdSeqPresenter.CmdInfos) {
				yield return new TrimCmdInspectionVM(cmdInfoItem);
			}

			var cmdSeq = CmdSeqPresenter.CmdSeq;
			var contour = cmdSeq.Owner.Contour;
			var contourCorrection = contour.ContourCorrection;
			var posePresenters = contourCorrection.PosePresenters;

			foreach(var posePresenter in posePresenters) {
				yield return new TrimPoseVM(posePresenter);
			}
		}

		private void DetachChildren() {
			if(_childVMs != null) {
				// Every old child is told of its removal before the list is cleared; ChildAdded
				// then signals that the child set has changed.
				_childVMs.ForEach(a => a.Removed(this));
				_childVMs = null;
				ChildAdded();
			}
		}

		private static readonly bool HideOnNoIssues = false;
	}
	/// <summary>
	/// The WristTraversalVM displays the simple path and fence for a particular	TrimTech.
	/// </summary>
	class WristTraversalVM : VModel {
		public WristTraversalVM(TraversalCmdSeqPresenter traversalPresenter) : base(traversalPresenter) { }

		public TraversalCmdSeqPresenter CmdSeqPresenter => (TraversalCmdSeqPresenter)Obj;

		public override void Draw() {
			// Nothing is drawn while traversals are switched off on the tech; TechChanged redraws
			// when the switch flips.
			if(!CmdSeqPresenter.CmdSeq.Tech.ShowTraversals) return;

			var tavCmdSeqEdge = CmdSeqPresenter.CmdSeq;

			Lux.Color = Color32.DarkYellow;
			// The simple path is always drawn in dark yellow; the fence from 0 to 2.5 is drawn
			// only when ShowSimplePathOnly is false, which as set it never is.
			Lux.Draw(EDraw.LineStrip, tavCmdSeqEdge.SimplePathLineStrip());

			if(!ShowSimplePathOnly) {
				Lux.Color = Color32.Yellow;
				using(new LuxShading(EShading.Wire)) {
					Lux.DrawMesh(tavCmdSeqEdge.CreateFenceMesh(0, 2.5));
				}
			}
		}

		protected override void OnShow() => CmdSeqPresenter.CmdSeq.Tech.PWatch(TechChanged);
		protected override void OnHide() => CmdSeqPresenter.CmdSeq.Tech.PUnwatch(TechChanged);

		private void TechChanged(object sender, EProp prop) {
			switch(prop) {
				case EProp.TrimTech_ShowTraversals:
					Redraw();
					break;
			}
		}
		private static readonly bool ShowSimplePathOnly = true;
	}
	/// <summary>
	/// The CmdCoplanarityInfoVM draws the coplanarity mesh of a command in the CoplanarCmd fence layer.
	/// The mesh is cyan and flat-shaded if the angle is zero, otherwise white and wireframe.
	/// </summary>
	class CmdCoplanarityInfoVM : VModel {
		public CmdCoplanarityInfoVM(CmdCoplanarityInfoPresenter infoPresenter) : base(infoPresenter) { }

		public CmdCoplanarityInfoPresenter InfoPresenter => (CmdCoplanarityInfoPresenter)Obj;

		public override void Draw() {
			// An exact zero angle counts as vertical; a tiny nonzero angle is drawn white in
			// wireframe.
			bool allVertical = InfoPresenter.CoplanarityInfo.Angle == 0;
			if(allVertical || !HideOffVerticals) {
				Lux.Color = allVertical ? Color32.Cyan : Color32.White;
				var layerDim = StackedFenceInfo.GetLayerInfo(StackedFenceInfo.Layers.CoplanarCmd);
				double z0 = layerDim.Item1;
				double z1 = layerDim.Item2;
				using(new LuxShading(allVertical ? EShading.Flat : EShading.Wire)) {
					Lux.DrawMesh(InfoPresenter.CoplanarityInfo.CreateMesh(z0, z1));
				}
			}
		}
		private static readonly bool HideOffVerticals = false;
	}
	/// <summary>
	/// The TrimPoseVM draws the PosePegMesh in a green color (dark green when overridden), transformed by the
	/// GetPosePegStance() matrix.
	/// </summary>
	class TrimPoseVM : VModel {
		private double PosePegHeight = 5;
		private double PosePegDia = 0.1;
		public TrimPoseVM(TrimPosePresenter posePresenter) : base(posePresenter) { }

		private TrimPosePresenter PosePresenter => (TrimPosePresenter)Obj;

		public override void Draw() {
			Lux.Color = PosePresenter.IsOverridden ? Color32.DarkGreen : Color32.Green;
			using(new LuxShading(EShading.Flat)) {
				Lux.DrawMesh(PosePegMesh);
			}
			if(ShowPoseDesc) {
				Lux.Color = Color32.Black;
				var pose = PosePresenter.Pose;
				// Swivel and swing are converted from radians to degrees and shown to one decimal
				// place.
				var label = $"{pose.Swivel.R2D().ToS(1)} {pose.Swing.R2D().ToS(1)}";
				Lux.DrawBillboardText(label, GetPoseTextPosition());
			}
		}

		public override Matrix3 GetXFM() {
			var stance = PosePresenter.GetPosePegStance();
			return TrimUtil.CreateArbitraryMatrix(stance.Position, stance.Attitude);
		}

		Point3 GetPoseTextPosition() {
			var stance = PosePresenter.GetPosePegStance();
			// The label is placed along the attitude at 8 units beyond the peg tip, measured from
			// the local origin because GetXFM already places the view at the stance.
			return Point3.Zero + stance.Attitude * (PosePegHeight + 8);
		}

		Mesh3 PosePegMesh => _posePegMesh ??= TrimUtil.CreateBeamMesh(PosePegDia, PosePegHeight);
		Mesh3 _posePegMesh = null;
		static readonly bool ShowPoseDesc = false;
	}
	/// <summary>
	/// The TrimCmdInspectionVM draws a trim command CmdInfo in a color determined by the relationship
	/// of its previous and current poses.
	/// 0) Wrist Poses invariant: Green
	/// 1) polar pivot: Cyan
	/// 2) polar slerp: Blue
	/// 3) non-polar slerp: Magenta
	/// 4) polar swivel spiral: DarkRed
	/// 
	/// Alternatively, commands are colored by their path interpolation: unknown (Cyan),
	/// linear (Blue) or nonlinear (Green).
	/// With ShowNoIssueColouring, all commands are drawn in yellow wireframe.
	/// </summary>
	class TrimCmdInspectionVM : VModel {
		/// <summary>
		/// Since this is true, every command is drawn in yellow wireframe and the colouring
		/// branches below never run.
		/// </summary>
		private static readonly bool ShowNoIssueColouring = true;
		private static readonly bool ShowCmdPathIntrColor = false;

		public TrimCmdInspectionVM(TrimCmdInspection cmdInfo) : base(cmdInfo) { }

		TrimCmdInspection CmdInfo => (TrimCmdInspection)Obj;

		public override void Draw() {
			EShading shadeMode;
			if(ShowNoIssueColouring) {
				Lux.Color = Color32.Yellow;
				shadeMode = EShading.Wire;
			} else {
				if(ShowCmdPathIntrColor) {
					Lux.Color = CmdInfo.IsPathLinear == null ? Color32.Cyan : (bool)CmdInfo.IsPathLinear ? Color32.Blue : Color32.Green;
					shadeMode = EShading.Flat;
				} else {
					Lux.Color = CmdInfo.PoseIntrType switch {
						WristPoseIntr.IntrTypes.InvariantPose => Color32.Green,
						WristPoseIntr.IntrTypes.PolarPivot => Color32.Cyan,
						WristPoseIntr.IntrTypes.PolarSlerp => Color32.Blue,
						WristPoseIntr.IntrTypes.NonPolarSlerp => Color32.Magenta,
						WristPoseIntr.IntrTypes.PolarSwivelSpiral => Color32.DarkRed,
						_ => throw new IndexOutOfRangeException(),
					};
					shadeMode = EShading.Flat;
				}
			}

			using(new LuxShading(shadeMode)) {
				// Only the top of the Cmd fence layer is passed to the mesh builder.
				double z1 = StackedFenceInfo.GetLayerInfo(StackedFenceInfo.Layers.Cmd).Item2;
				Lux.DrawMesh(CmdInfo.CreateDisplayMesh(z1));
			}
		}
	}
	/// <summary>
	/// The TrimIssueVM draws the resolved (green) and unresolved (red) fence meshes of
	/// a particular issue with flat shading.
	/// </summary>
	class TrimIssueVM : VModel {
		public TrimIssueVM(TrimIssue issue) : base(issue) {
		}

		public TrimIssue Issue => (TrimIssue)Obj;

		public override void Draw() {
			using(new LuxShading(EShading.Flat)) {
				var resolvedIssueMesh = Issue.CreateResolvedFenceMesh();
				// Either mesh may be null, in which case that part is skipped; the pending mesh is
				// drawn after the resolved one.
				if(resolvedIssueMesh is not null) {
					Lux.Color = Color32.Green;
					Lux.DrawMesh(resolvedIssueMesh);
				}
				var pendingIssueMesh = Issue.CreatePendingFenceMesh();
				if(pendingIssueMesh is not null) {
					Lux.Color = Color32.Red;
					Lux.DrawMesh(pendingIssueMesh);
				}
			}
		}
	}
}
