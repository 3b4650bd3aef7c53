/*
 * Renders a bend setup as a fixed side-view image: the picture bound, given in points, becomes a
 * pixel size at a clamped DPI, a thumbnail view model is rendered through Lux into a figure, and
 * that figure is drawn into the bound.
 */
using static Flux.RIPicture;

namespace Flux {
	public class BendSetupPicture: IPictureSource {
		readonly BendSetup mSetup;
		readonly bool mNumbers; //can't use getter 'cause drawing's on a different thread

		public BendSetupPicture(BendSetup p, bool numbers = true) {
			mSetup = p;
			mNumbers = numbers;
		}

		public object MakePropertySet() => null;

		public ERender Flags => ERender.GLRender|ERender.FixedViewpoint;

		public void Render(IPageDevice dev, RIPicture pic, object props) {
			// DPI is kept within 72 to 576, so a 144 pt wide bound at 300 dpi gives 600 pixels.
			int dpi = ((int)pic.Settings.DPI).Clamp(72, 72*8);
			int w = (int)(pic.Bound.Width*dpi/72.0);
			int h = (int)(pic.Bound.Height*dpi/72.0);
			var vm = new BendSetupThumbnailVM(mSetup, 
				mNumbers ? pic.Settings.FontSize*dpi/100.0 : 0.0);

			var b = mSetup.Bound;
			b.ZMin = 0;
			b.ZMax = (float)(mSetup.PunchHeight+mSetup.DieTop+50.0);
			var scene = new Scene(vm, b) {
				Viewpoint = new Viewpoint(-90, 0),
				BgrdColor = pic.Settings.BgrdColor,
			};
			var f = Lux.RenderToFigure(scene, Geo.P2N(w, h), true);
			dev.DrawFigure(f, pic.Bound);
		}
		public override string ToString() => $"Setup #{(mSetup.Index+1)}";
	}
}
