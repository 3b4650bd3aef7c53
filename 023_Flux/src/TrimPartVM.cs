/*
 * Draws a trim part's surfaces at its placement transform, preferring each surface's HMesh over
 * its Mesh3 and skipping surfaces with neither; while shown, it watches the tech and redraws on
 * probe or job blank changes.
 */
namespace Flux {
	internal class TrimPartVM : VModel {
		public TrimPartVM(TrimPartCAM subpart) : base(subpart) { }

		public override void Draw() {
			Lux.Color = Model3.ClrSurfaces;
			EShading shading = Tech.GotJobBlank ? EShading.Hand : EShading.Flat;
			using(new LuxShading(shading)) {
				foreach(var surface in TrimPart.GSurfaces) {
					if(surface.HMesh != null) {
						Lux.DrawMesh(surface.HMesh);
					} else if(surface.Mesh3 != null) {
						Lux.DrawMesh(surface.Mesh3);
					}
				}
			}
		}

		public override Matrix3 GetXFM() => TrimPart.PlacementXfm;

		protected override void OnHide() => Tech.PUnwatch(OnTechChanged);

		/// <summary>
		/// Paired with OnHide so that the tech subscription exists only while this view is visible.
		/// </summary>
		protected override void OnShow() => Tech.PWatch(OnTechChanged);

		public override EMood Mood => EMood.Normal;

		private void OnTechChanged(object sender, EProp prop) {
			switch(prop) {
				case EProp.TrimTech_ProbeChanged:
				case EProp.TrimTech_JobBlank:
					Redraw();
					break;
			}
		}

		private TrimTech Tech => TrimPart.Tech;
		private TrimPartCAM TrimPart => (TrimPartCAM)Obj;
	}
}
