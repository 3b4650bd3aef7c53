/*
 * Draws a punch step: its outlines filled and stroked, the tool geometry placed at each hit, the
 * hit points, and its start point on its own layer; LinePunchVM adds nothing.
 */
using System.Collections.Generic;

namespace Flux {
	class PunchStepVM: CutStepVM {
		PunchStep mPunch;

		public PunchStepVM(PunchStep step) : base(step) {
			mPunch = step;
		}

		public override void Draw() {
			var outlines = mPunch.Outline;
			// Outlines are walked in reverse, so the outer one at index 0 is drawn last, on the
			// outer and cut layers, with the others on the inner and mark layers.
			for(int ii = outlines.Count-1; ii>=0; --ii) {
				bool isOuter = ii==0;
				Lux.Layer = isOuter ? ELayer.PunchOuter : ELayer.PunchInner;
				Lux.FillPline(outlines[ii]);

				Lux.Layer = isOuter ? ELayer.Cut : ELayer.Mark;
				Lux.DrawPline(outlines[ii]);
			}

			Lux.Layer = ELayer.ToolInner;
			List<Point2> ptsStack = new List<Point2>();
			var geometry = mPunch.Tool.Geometry;
			foreach(var ht in mPunch.RawHits) {
				Point2 ptC = ht.Pos;
				foreach(var pl in geometry) {
					// A NaN tool angle is drawn with no rotation.
					var p = pl.Clone().Rotate(double.IsNaN(mPunch.ToolAngle) ? 0 : mPunch.ToolAngle).Move(ptC.X, ptC.Y);
					Lux.DrawPline(p);
					ptsStack.Add(ptC);
				}
			}
			// Drops the first hit because it is drawn separately on the Stitch1 layer. Nothing is
			// dropped if there are no hits.
			if(ptsStack.Count > 0) ptsStack.RemoveAt(0);
			Lux.Layer = ELayer.ToolHits;
			Lux.Draw(EDraw.Default, ptsStack);

			Lux.Layer = ELayer.Stitch1;
			Lux.Draw(EDraw.Default, new[] { mPunch.Start });
		}
	}

	class LinePunchVM:PunchStepVM {
		public LinePunchVM(LinePunch lp):base(lp) { }
	}

}
