/*
 * Geometry helpers: dash patterns per line type, angle normalization, short factories for WPF
 * points, thicknesses, Point2 and NPoint2, distance, and transforms that leave points unchanged
 * when the transform is null.
 */
using System;
using Flux.API;
using System.Windows;
using System.Windows.Media;

namespace Dradetor
{
	// Some geometry helper functions
	//
	public static partial class Geo
	{
		/// <summary>
		/// The numeric line type indexes the table, and any value outside it falls back to entry 0,
		/// the solid pattern {1.0}. The shared array itself is returned, so changing it affects
		/// later callers.
		/// </summary>
		public static double[] GetDashArray(ELType ltype) {
			int i=(int)ltype;
			if (i<0 || i>=sDash.Length)
				i = 0;
			return sDash[i];
		}

		static readonly double[][] sDash = new double[][]{
			new[] {1.0},
			new[] {1.0, 1.0},
			new[] {4.0, 2.0},
			new[] {5.0, 2.0, 1.0, 2.0},
			new[] {5.0, 2.0, 5.0, 2.0, 1.0, 2.0 },
			new[] {4.0, 1.0, 1.0, 1.0},
			new[] {6.0, 6.0},
			new[] {10.0, 8.0},
			new[] {5.0, 2.0, 1.0, 2.0, 1.0, 2.0},
			new[] {8.0, 2.0, 3.0, 2.0, 3.0, 2.0 }
		};

		/// <summary>
		/// Whole turns are added or removed, e.g. -30 gives 330 and 725 gives 5; exactly 360 stays
		/// 360.
		/// </summary>
		public static double NormalizeAngle(double angle) {
			while (angle<0)
				angle += 360;
			while (angle>360)
				angle -= 360;
			return angle;
		}

		public static System.Windows.Point Pt(double xy=0) => new System.Windows.Point(xy,xy);
		public static System.Windows.Point Pt(double x, double y) => new System.Windows.Point(x,y);
		public static System.Windows.Point ToPt(this Point2 pt) => new System.Windows.Point(pt.X,pt.Y);
		/// <summary>
		/// Values are read as x,y pairs, e.g. Pts(0,0,10,5) gives two points.
		/// </summary>
		public static System.Windows.Point[] Pts(params double[] vals) {
			var pts = new System.Windows.Point[vals.Length/2];
			for (int i=0; i<vals.Length; i+=2)
				pts[i/2] = new System.Windows.Point(vals[i],vals[i+1]);
			return pts;
		}
		public static Point2 Pt2(double xy=0) => new Point2(xy,xy);
		public static Point2 Pt2(double x, double y) => new Point2(x,y);
		public static NPoint2 NPt(int xy=0) => new NPoint2(xy,xy);
		public static NPoint2 NPt(int x, int y) => new NPoint2(x,y);
		public static NPoint2 NPt(float x, float y) => Geo.NPt(x.RoundN(), y.RoundN());
		public static NPoint2 ToNPt(this Size2 size) => Geo.NPt(size.X.RoundN(), size.Y.RoundN());

		public static System.Windows.Media.PointCollection ToPoints(this System.Collections.Generic.IEnumerable<System.Windows.Point> pts)
			=> new PointCollection(pts);

		public static Thickness Thk(double a) => new Thickness(a);
		public static Thickness Thk(double l, double t, double r, double b) => new Thickness(l,t,r,b);
		public static Thickness Thk(double lr, double tb) => new Thickness(lr,tb,lr,tb);

		public static double DistTo(this Point2 a, Point2 b) {
			double dx = (a.X - b.X);
			double dy = (a.Y - b.Y);
			return Math.Sqrt(dx*dx + dy*dy);
		}
		/// <summary>
		/// A null transform returns the point as converted.
		/// </summary>
		public static System.Windows.Point ToPt(this Point2 pt, System.Windows.Media.Transform xform) {
			var p = new System.Windows.Point(pt.X, pt.Y);
			if (xform != null)
				p = xform.Transform(p);
			return p;
		}

		public static System.Windows.Point Xform(this System.Windows.Media.Transform xform, System.Windows.Point pt) {
			if (xform == null)
				return pt;
			return xform.Transform(pt);
		}

		/// <summary>
		/// Every layer other than Feed and Text can be transformed.
		/// </summary>
		public static bool CanXform(this ELayer lyr) => lyr != ELayer.Feed && lyr != ELayer.Text;

		public static readonly System.Windows.Point PtZero = Pt(0);
	}
}
