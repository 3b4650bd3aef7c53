/*
 * Draws a report item as a simple geometric figure chosen by Kind, or as stored polylines scaled
 * to fit the item's bound.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Documents;

namespace Flux;

public sealed class RIShape : RItem {
	public enum EKind {
		Ellipse, Rectangle, HLine, VLine, SWNEDiagonal, SENWDiagonal, Plines, _Last
	}
	[Used]
	RIShape()
	{
	}
	/// <summary>
	/// New shapes start with a 0.5 stroke width.
	/// </summary>
	public RIShape(Report rep)
		: base(rep)
	{
		Settings.StrokeWidth = 0.5f;
	}
	private EKind mKind;
	public EKind Kind {
		get { return mKind; }
		set { mKind = value; }
	}
	private Pline[] mPlines;
	public Pline[] Plines {
		get { return mPlines; }
		set { mPlines = value; }
	}
	public override float Render(IPageDevice dev,Report.EView view)
	{
		Bound2 bound = Bound;
		SetProps(dev,Settings,false);
		// The bound rectangle is drawn with zero stroke, so it has no outline. The stroke width
		// from Settings is restored before the shape itself is drawn.
		dev.StrokeWidth = 0;
		dev.DrawRectangle(bound);
		Point2 midp = (Point2)bound.Midpoint;
		// Plines and _Last give null here, which sends rendering to the stored mPlines below.
		Pline box = Kind switch
		{
			EKind.Ellipse => ShapeMaker.Make(new StdShapeDesc(ShapeId.Disk,midp,0,
				new double[] { bound.Width/2, bound.Height/2 })),
			EKind.Rectangle => Pline.MakeRectangle(bound),
			EKind.HLine => Pline.MakeLine(Geo.P2(bound.XMin,midp.Y),Geo.P2(bound.XMax,midp.Y)),
			EKind.VLine => Pline.MakeLine(Geo.P2(midp.X,bound.YMin),Geo.P2(midp.X,bound.YMax)),
			EKind.SWNEDiagonal => Pline.MakeLine(Geo.P2(bound.XMin,bound.YMax),Geo.P2(bound.XMax,bound.YMin)),
			EKind.SENWDiagonal => Pline.MakeLine(Geo.P2(bound.XMin,bound.YMin),Geo.P2(bound.XMax,bound.YMax)),
			_ => null
		};
		dev.StrokeWidth = Settings.StrokeWidth;
		List<Pline> shape = new List<Pline>();   // output shape(s)
		if (box != null) {
			shape.Add(box);
		} else if (mPlines != null) {
			// Map fits the polylines' combined bound onto the item bound. Clone keeps Xform off
			// the stored mPlines.
			Matrix2 xfm = Matrix2.Map(new Bound2(mPlines),bound,false);
			shape.AddRange(mPlines.Select((Pline a) => a.Clone().Xform(xfm)));
		}
		if (shape.Count > 0) {
			dev.FillColor = Settings.FillColor;
			dev.DrawShapes(shape);
		}
		return Bound.YMax;
	}
}
