/*
 * Draws a bend tool's shapes scaled to fit the picture bound, with fill and stroke colours from
 * the picture settings and the line width from Props.
 */
using static Flux.RIPicture;

namespace Flux {
	public class BendToolPicture: IPictureSource {
		readonly BTool mTool;

		public BendToolPicture(BTool tool) {
			mTool = tool;
		}

		public object MakePropertySet() => new Props();

		public ERender Flags => ERender.Default;

		public void Render(IPageDevice dev, RIPicture pic, object props) {
			var bnd = new Bound2(mTool.Shape);

			// The tool's bound is inflated by 1.08 for a margin, and the pushed mapping lets
			// DrawShapes work in tool coordinates until it is popped.
			dev.PushMatrix(Matrix2.Map(bnd.InflatedF(1.08), pic.Bound, true));
			dev.FillColor = pic.Settings.FillColor;
			dev.StrokeColor = pic.Settings.StrokeColor;
			dev.StrokeWidth = ((Props)props).GeometryLW;
			dev.DrawShapes(mTool.Shape);
			dev.PopMatrix();
		}
		public override string ToString() => mTool.ShortName;

		[HubModify]
		public class Props {
			public float GeometryLW = 0.5f;
		}
	}
}
