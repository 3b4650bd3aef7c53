/*
 * Draws a part's 3D model into the picture bound. When the device can render U3D and the settings
 * allow it, the meshes of the model's E3Thick entities are packed into a U3D figure; otherwise a
 * thumbnail is rendered at a pixel size from the DPI clamped to 72 to 576. Nothing is drawn if the
 * part or its model is null.
 */
using System.Linq;
using static Flux.RIPicture;

namespace Flux {
	public class PartModelPicture: IPictureSource {
		readonly Part mPart;

		public PartModelPicture(Part p) {
			mPart = p;
		}

		public object MakePropertySet() => null;

		public ERender Flags => ERender.GLRender;

		public void Render(IPageDevice dev, RIPicture pic, object propsObj) {
			if(mPart?.Model == null) return;
			int dpi = ((int)pic.Settings.DPI).Clamp(72, 72*8);
			int w = (int)(pic.Bound.Width*dpi/72.0);
			int h = (int)(pic.Bound.Height*dpi/72.0);

			if(dev.CanRenderU3D && !pic.Settings.No3DPDF) {
				dev.FillColor = pic.Settings.BgrdColor;
				var u3d = new U3DWriter();
				mPart.Model.Entities.OfType<E3Thick>().ForEach(e => {
					u3d.AddMesh(e.ThickMesh, Color32.White, "E", Matrix3.Identity);
				});
				var f = new Figure(Figure.EFmt.U3D, u3d.Encode(), w, h, w*4);
				dev.DrawFigure(f, pic.Bound);
			} else {
				var f = mPart.MakeThumbnail(
					Geo.P2N(w, h), 
					pic.Settings.BgrdColor, 
					false);
				dev.DrawFigure(f, pic.Bound);
			}
		}
		public override string ToString() => "Model";
	}
}
