namespace Dradetor;


using Flux.API;
using System.Windows;
using System.Windows.Media;

public static class PlineExtensions {
	/// <summary>Create Geometry (+Freeze) from a single Pline</summary>
	public static Geometry ToGeometry(this Pline pline) 
		=> ToGeometry( new[]{ pline });

	/// <summary>Create Geometry (+Freeze) from a list of Plines</summary>
	public static Geometry ToGeometry(this IList<Pline> plines) {
		var sg = new StreamGeometry();
		using (var context = sg.Open()) {
			foreach( Pline pline in plines) {
				// Each pline starts its own figure at P1, and fill is always requested.
				context.BeginFigure( Geo.ToPt( pline.P1), isFilled: true, pline.IsClosed);

				foreach( Segment seg in pline.Segs) {
					if ( seg.IsCurved) {
						double radius = seg.Center.DistTo( seg.A);
						// IsCCW turns the positive-angle way, which WPF (its y axis downwards) calls Clockwise.
						Vector2 r;
						// A full circle cannot be drawn as a single arc because its start and end
						// points match. It is drawn as two half arcs, first to the point opposite
						// A and then back to B.
						if ( seg.IsCircle) {
							r = seg.Center-seg.A; 
							context.ArcTo( Geo.ToPt(seg.Center+r), new Size( radius, radius), 0.0, seg.IsMajorArc, seg.IsCCW ? SweepDirection.Clockwise : SweepDirection.Counterclockwise, isStroked: true, isSmoothJoin: true);
							}
						context.ArcTo( Geo.ToPt(seg.B), new Size( radius, radius), 0.0, seg.IsMajorArc, seg.IsCCW ? SweepDirection.Clockwise : SweepDirection.Counterclockwise, isStroked: true, isSmoothJoin: true);
						}
					else
						context.LineTo( Geo.ToPt(seg.B), isStroked: true, isSmoothJoin: true);
					}
				}
			};
		// Freezing makes the geometry read-only, so it can be shared across threads and rendering
		// is cheaper.
		sg.Freeze();
		return sg;
		}
	}
