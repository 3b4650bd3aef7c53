// Stand-in for WPF's PresentationCore, for Mono only, which has no WPF. It holds the drawing members that the engine
// calls to turn outlines into a monochrome bitmap (Flux.Base's ToMonoBitmap, used by the nesting's pixel maps): a
// StreamGeometry of lines and circular arcs, a DrawingVisual that records DrawGeometry calls, and a RenderTargetBitmap
// that rasterizes them. A pixel is painted when its centre lies inside the filled figure (even-odd or non-zero rule) or
// within half the pen's thickness of the outline; joins and caps are therefore round, and there is no anti-aliasing.
// Images drawn into it (Flux.Base's Resize) are scaled by nearest pixel; Imaging.cs holds the bitmaps and the PNG writer.
// A geometry widens (the band a pen strokes along its figures: Flux.Base's GetWidenedPline, which nesting uses around
// cut paths), outlines and flattens into a PathGeometry of polylines, through Clipper2's offsetting and union.
// On Windows the real assembly in the GAC is loaded instead; no project compiles against this one.
using System.Collections.Generic;
using Clipper2Lib;

namespace System.Windows.Media {
	public abstract class Brush { internal uint Argb; }
	public sealed class SolidColorBrush : Brush { internal SolidColorBrush(uint argb) { Argb = argb; } }
	public static class Brushes { public static SolidColorBrush Black => new SolidColorBrush(0xFF000000); }

	public enum PenLineCap { Flat, Square, Round, Triangle }
	public enum FillRule { EvenOdd, Nonzero }
	public enum SweepDirection { Counterclockwise, Clockwise }

	public enum ToleranceType { Absolute, Relative }

	public sealed class Pen {
		public Pen() { }
		public Pen(Brush brush, double thickness) { Brush = brush; Thickness = thickness; }
		public Brush Brush { get; set; }
		public double Thickness { get; set; } = 1;
		public PenLineCap StartLineCap { get; set; }
		public PenLineCap EndLineCap { get; set; }
	}

	/// <summary>A figure flattened to points: arcs become chords no farther than 0.05 from the arc.</summary>
	internal sealed class Figure {
		public readonly List<Point> Pts = new List<Point>();
		public bool Filled, Closed;
	}

	public abstract class Geometry : Freezable {
		internal readonly List<Figure> Figures = new List<Figure>();
		internal FillRule Rule;
		protected override Freezable CreateInstanceCore() => (Freezable)Activator.CreateInstance(GetType());
		/// <summary>Mono's Freezable.Freeze is not implemented: a geometry here stays unfrozen.</summary>
		protected override bool FreezeCore(bool isChecking) => false;

		// Clipper2 rounds to this many decimals.
		const int Precision = 6;

		static PathD Path(Figure f) => new PathD(f.Pts.ConvertAll(p => new PointD(p.X, p.Y)));

		/// <summary>The band the pen strokes along each figure (a closed one all round, an open one with the start cap at
		/// both ends), joins mitred as WPF's default pen's (limit 10); arcs keep within the tolerance, taken as absolute.</summary>
		public PathGeometry GetWidenedPathGeometry(Pen pen, double tolerance, ToleranceType type) {
			var caps = pen.StartLineCap == PenLineCap.Round ? EndType.Round : pen.StartLineCap == PenLineCap.Flat ? EndType.Butt : EndType.Square;
			var band = new PathsD();
			foreach (var f in Figures) {
				var stroke = Clipper.InflatePaths(new PathsD { Path(f) }, pen.Thickness / 2,
					JoinType.Miter, f.Closed ? EndType.Joined : caps, 10, Precision, tolerance);
				band = Clipper.Union(band, stroke, Clipper2Lib.FillRule.NonZero, Precision);
			}
			return new PathGeometry(band);
		}

		/// <summary>The outline of the area the figures fill (by the geometry's fill rule), overlaps merged.</summary>
		public PathGeometry GetOutlinedPathGeometry(double tolerance, ToleranceType type) =>
			new PathGeometry(Clipper.Union(new PathsD(Figures.ConvertAll(Path)), new PathsD(), Rule == FillRule.EvenOdd ? Clipper2Lib.FillRule.EvenOdd : Clipper2Lib.FillRule.NonZero, Precision));

		/// <summary>The same figures as polylines (arcs are already chords here).</summary>
		public PathGeometry GetFlattenedPathGeometry(double tolerance, ToleranceType type) {
			var flat = new PathGeometry(new PathsD()) { Rule = Rule };
			((Geometry)flat).Figures.AddRange(Figures);
			return flat;
		}
	}

	/// <summary>Closed polylines, each a figure of one PolyLineSegment.</summary>
	public sealed class PathGeometry : Geometry {
		internal PathGeometry(PathsD paths) {
			Rule = FillRule.Nonzero;
			foreach (var path in paths) {
				var fig = new Figure { Filled = true, Closed = true };
				fig.Pts.AddRange(path.ConvertAll(p => new Point(p.x, p.y)));
				base.Figures.Add(fig);
			}
		}

		public new PathFigureCollection Figures {
			get {
				var figs = new PathFigureCollection();
				foreach (var f in base.Figures) {
					var fig = new PathFigure { StartPoint = f.Pts[0], IsClosed = f.Closed };
					var line = new PolyLineSegment();
					line.Points.AddRange(f.Pts.GetRange(1, f.Pts.Count - 1));
					fig.Segments.Add(line);
					figs.Add(fig);
				}
				return figs;
			}
		}
	}

	public sealed class PathFigureCollection : List<PathFigure> { }

	public sealed class PathFigure {
		public Point StartPoint { get; set; }
		public bool IsClosed { get; set; }
		public PathSegmentCollection Segments { get; } = new PathSegmentCollection();
	}

	public abstract class PathSegment { }
	public sealed class LineSegment : PathSegment { public Point Point { get; set; } }
	public sealed class PolyLineSegment : PathSegment { public PointCollection Points { get; } = new PointCollection(); }
	public sealed class PointCollection : List<Point> { }

	public sealed class PathSegmentCollection {
		readonly List<PathSegment> mItems = new List<PathSegment>();
		public int Count => mItems.Count;
		public void Add(PathSegment segment) => mItems.Add(segment);
		public Enumerator GetEnumerator() => new Enumerator(mItems.GetEnumerator());

		public struct Enumerator : IDisposable {
			List<PathSegment>.Enumerator mItr;
			internal Enumerator(List<PathSegment>.Enumerator itr) { mItr = itr; }
			public PathSegment Current => mItr.Current;
			public bool MoveNext() => mItr.MoveNext();
			public void Dispose() => mItr.Dispose();
		}
	}

	public sealed class StreamGeometry : Geometry {
		public FillRule FillRule { get => Rule; set => Rule = value; }
		public StreamGeometryContext Open() => new StreamGeometryContext(this);
	}

	public class StreamGeometryContext : IDisposable {
		readonly StreamGeometry mGeo;
		Figure mFig;
		internal StreamGeometryContext(StreamGeometry geo) { mGeo = geo; }

		public void BeginFigure(Point startPoint, bool isFilled, bool isClosed) {
			mFig = new Figure { Filled = isFilled, Closed = isClosed };
			mFig.Pts.Add(startPoint);
			mGeo.Figures.Add(mFig);
		}

		public void LineTo(Point point, bool isStroked, bool isSmoothJoin) => mFig.Pts.Add(point);

		/// <summary>A circular arc (the radius is size.Width) to point, chosen as SVG's elliptical arc is: Clockwise
		/// sweeps towards positive angles.</summary>
		public void ArcTo(Point point, Size size, double rotationAngle, bool isLargeArc, SweepDirection sweepDirection, bool isStroked, bool isSmoothJoin) {
			var a = mFig.Pts[mFig.Pts.Count - 1];
			double r = Math.Abs(size.Width), hx = (a.X - point.X) / 2, hy = (a.Y - point.Y) / 2, d2 = hx * hx + hy * hy;
			if (d2 == 0)
				return;
			if (r * r < d2)
				r = Math.Sqrt(d2);
			bool cw = sweepDirection == SweepDirection.Clockwise;
			double k = (isLargeArc == cw ? -1 : 1) * Math.Sqrt(Math.Max(0, (r * r - d2) / d2));
			double cx = k * hy + (a.X + point.X) / 2, cy = -k * hx + (a.Y + point.Y) / 2;
			double t1 = Math.Atan2(a.Y - cy, a.X - cx), dt = Math.Atan2(point.Y - cy, point.X - cx) - t1;
			if (cw && dt < 0) dt += 2 * Math.PI;
			if (!cw && dt > 0) dt -= 2 * Math.PI;
			var step = 2 * Math.Acos(Math.Max(-1, 1 - 0.05 / r));
			int n = Math.Max(1, (int)Math.Ceiling(Math.Abs(dt) / step));
			for (int i = 1; i < n; i++)
				mFig.Pts.Add(new Point(cx + r * Math.Cos(t1 + dt * i / n), cy + r * Math.Sin(t1 + dt * i / n)));
			mFig.Pts.Add(point);
		}

		public void Close() { }
		public void Dispose() { }
	}

	public struct PixelFormat { internal int Bits; }
	public static class PixelFormats {
		public static PixelFormat Pbgra32 => new PixelFormat { Bits = 32 };
		public static PixelFormat Bgra32 => new PixelFormat { Bits = 32 };
		public static PixelFormat Bgr24 => new PixelFormat { Bits = 24 };
		public static PixelFormat Default => new PixelFormat { Bits = 32 };
	}

	public abstract class CompositionTarget { public abstract Matrix TransformToDevice { get; } }
	public abstract class Visual {
		internal readonly List<(Brush Brush, Pen Pen, Geometry Geo)> Drawing = new List<(Brush, Pen, Geometry)>();
		internal readonly List<ImageDrawing> Images = new List<ImageDrawing>();
	}
	public class ContainerVisual : Visual { }
	public class DrawingVisual : ContainerVisual {
		/// <summary>Opens the visual's content anew, as WPF does.</summary>
		public DrawingContext RenderOpen() {
			Drawing.Clear();
			Images.Clear();
			return new DrawingContext(this);
		}
	}

	public class DrawingContext : IDisposable {
		readonly Visual mVisual;
		internal DrawingContext(Visual visual) { mVisual = visual; }
		public void DrawGeometry(Brush brush, Pen pen, Geometry geometry) => mVisual.Drawing.Add((brush, pen, geometry));
		/// <summary>Keeps the images of the drawing (a group's in its order); they are painted under the geometries.</summary>
		public void DrawDrawing(Drawing drawing) {
			if (drawing is ImageDrawing image)
				mVisual.Images.Add(image);
			else if (drawing is DrawingGroup group)
				foreach (var child in group.Children)
					DrawDrawing(child);
		}
		public void Close() { }
		public void Dispose() { }
	}
}

namespace System.Windows.Media.Imaging {
	public abstract class BitmapSource : ImageSource {
		internal uint[] Pixels;
		internal int Width, Height;

		public int PixelWidth => Width;
		public int PixelHeight => Height;

		/// <summary>Copies the pixels row by row (32 bits each) into pixels, stride bytes apart, from offset on.</summary>
		public void CopyPixels(Array pixels, int stride, int offset) {
			for (int y = 0; y < Height; y++)
				Buffer.BlockCopy(Pixels, y * Width * 4, pixels, offset + y * stride, Width * 4);
		}
	}

	public sealed class RenderTargetBitmap : BitmapSource {
		readonly double mScale;

		public RenderTargetBitmap(int pixelWidth, int pixelHeight, double dpiX, double dpiY, PixelFormat pixelFormat) {
			Width = pixelWidth;
			Height = pixelHeight;
			Pixels = new uint[pixelWidth * pixelHeight];
			mScale = dpiX / 96;
		}

		/// <summary>Draws the visual's geometries over what is there: the fill with the brush, then the outline
		/// with the pen.</summary>
		public void Render(Visual visual) {
			// Images first, each scaled to its rectangle by taking the nearest source pixel.
			foreach (var image in visual.Images) {
				var src = image.Source;
				var r = image.Rect;
				int x0 = Math.Max(0, (int)Math.Round(r.X * mScale)), y0 = Math.Max(0, (int)Math.Round(r.Y * mScale));
				int x1 = Math.Min(Width, (int)Math.Round(r.Right * mScale)), y1 = Math.Min(Height, (int)Math.Round(r.Bottom * mScale));
				for (int y = y0; y < y1; y++)
					for (int x = x0; x < x1; x++) {
						int sx = Math.Min(src.Width - 1, (int)((x - x0 + 0.5) * src.Width / (x1 - x0)));
						int sy = Math.Min(src.Height - 1, (int)((y - y0 + 0.5) * src.Height / (y1 - y0)));
						Pixels[y * Width + x] = src.Pixels[sy * src.Width + sx];
					}
			}
			foreach (var (brush, pen, geo) in visual.Drawing) {
				var figs = new List<(Point[] Pts, bool Filled, bool Closed)>();
				foreach (var f in geo.Figures)
					figs.Add((f.Pts.ConvertAll(p => new Point(p.X * mScale, p.Y * mScale)).ToArray(), f.Filled, f.Closed));
				if (brush != null)
					Fill(figs, geo.Rule, brush.Argb);
				if (pen?.Brush != null)
					foreach (var (pts, _, closed) in figs)
						for (int i = 0, n = closed ? pts.Length : pts.Length - 1; i < Math.Max(n, 1); i++)
							Stroke(pts[i], pts[(i + 1) % pts.Length], pen.Thickness * mScale / 2, pen.Brush.Argb);
			}
		}

		void Fill(List<(Point[] Pts, bool Filled, bool Closed)> figs, FillRule rule, uint argb) {
			// The crossings of each pixel row's centre line with the edges, and the edges' directions.
			var rows = new List<(double X, int Dir)>[Height];
			foreach (var (pts, filled, _) in figs) {
				if (!filled)
					continue;
				for (int i = 0; i < pts.Length; i++) {
					Point p = pts[i], q = pts[(i + 1) % pts.Length];
					if (p.Y == q.Y)
						continue;
					int dir = q.Y > p.Y ? 1 : -1;
					double y0 = Math.Min(p.Y, q.Y), y1 = Math.Max(p.Y, q.Y);
					for (int y = Math.Max(0, (int)Math.Ceiling(y0 - 0.5)); y < Height && y + 0.5 < y1; y++) {
						var x = p.X + (y + 0.5 - p.Y) * (q.X - p.X) / (q.Y - p.Y);
						(rows[y] ??= new List<(double, int)>()).Add((x, dir));
					}
				}
			}
			for (int y = 0; y < Height; y++) {
				if (rows[y] == null)
					continue;
				rows[y].Sort((a, b) => a.X.CompareTo(b.X));
				int wind = 0;
				for (int i = 0; i < rows[y].Count - 1; i++) {
					wind += rule == FillRule.EvenOdd ? 1 : rows[y][i].Dir;
					if (rule == FillRule.EvenOdd ? wind % 2 == 1 : wind != 0)
						for (int x = Math.Max(0, (int)Math.Ceiling(rows[y][i].X - 0.5)); x < Width && x + 0.5 < rows[y][i + 1].X; x++)
							Pixels[y * Width + x] = argb;
				}
			}
		}

		void Stroke(Point p, Point q, double half, uint argb) {
			double dx = q.X - p.X, dy = q.Y - p.Y, len2 = dx * dx + dy * dy;
			int x0 = Math.Max(0, (int)Math.Floor(Math.Min(p.X, q.X) - half)), x1 = Math.Min(Width - 1, (int)Math.Ceiling(Math.Max(p.X, q.X) + half));
			int y0 = Math.Max(0, (int)Math.Floor(Math.Min(p.Y, q.Y) - half)), y1 = Math.Min(Height - 1, (int)Math.Ceiling(Math.Max(p.Y, q.Y) + half));
			for (int y = y0; y <= y1; y++)
				for (int x = x0; x <= x1; x++) {
					double cx = x + 0.5 - p.X, cy = y + 0.5 - p.Y;
					double t = len2 == 0 ? 0 : Math.Max(0, Math.Min(1, (cx * dx + cy * dy) / len2));
					double ex = cx - t * dx, ey = cy - t * dy;
					if (ex * ex + ey * ey <= half * half)
						Pixels[y * Width + x] = argb;
				}
		}
	}
}
