namespace Flux {
	/// <summary>
	/// The TrimCutTechVM draws the pierce peg mesh at the ComputeApproachStance
	///  of every TrimCut.
	/// 5/12/2023 Now uses .ComputeApproachStartStance for accurate location
	/// </summary>
	internal class TrimCutTechVM : VModel {
		/// <summary>
		/// Draws a yellow pierce peg at the approach start stance of its TrimCut.
		/// </summary>
		public TrimCutTechVM(TrimCutCAM cut) : base(cut) { }

		public override void Draw() { 
			Lux.Color = Color32.Yellow;
			using(new LuxShading(EShading.Flat)) {
				Lux.DrawMesh(PiercePegMesh);
			}
		}

		public override Matrix3 GetXFM() {
			// Recomputed on every transform request, so the peg follows cut attribute changes once
			// XfmChanged is raised.
			var stance = Trimcut.ComputeApproachStartStance();
			return TrimUtil.CreateArbitraryMatrix(stance.Position, stance.Attitude);
		}

		protected override void OnPropChanged(object ent, EProp prop) {
			switch(prop) {
				// An attribute change moves the peg without changing its mesh, so only the
				// transform is invalidated.
				case EProp.TrimCut_AttrsChanged:
					XfmChanged();
					break;
				default:
					base.OnPropChanged(ent, prop);
					break;
			}
		}

		// OVS-R3.103BR added accestor to provide the internal mesh
		private Mesh3 PiercePegMesh => _piercePegMesh ??= TrimUtil.CreateBeamMesh(0.2, 6d);
		/// <summary>
		/// Built once, on first draw, and shared by every later draw of this view model.
		/// </summary>
		private Mesh3 _piercePegMesh = null;

		private TrimTech Tech => Trimcut.Tech;
		private TrimCutCAM Trimcut => (TrimCutCAM)Obj;
	}
}
