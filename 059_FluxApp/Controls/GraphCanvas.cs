using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Flux.Controls
{
	/// <summary>
	/// A canvas for plots in graph units: Y grows upwards, and the content is offset by Border
	/// pixels from the canvas edges.
	/// </summary>
	public class GraphCanvas : Canvas
	{
		/// <summary>Margin, in pixels, between the edge and the graph.</summary>
		public double Border { get; set; }

		double mYMax;

		/// <summary>The mouse position in graph units.</summary>
		public Point2 MousePos => ToGraph(Mouse.GetPosition(this));

		Point ToScreen(Point2 p) => new Point(p.X + Border, Border + mYMax - p.Y);

		Point2 ToGraph(Point p) => new Point2(p.X - Border, Border + mYMax - p.Y);

		void Grow(IEnumerable<Point2> pts)
		{
			double y = pts.Max(a => a.Y);
			if (y > mYMax)
				mYMax = y;
			foreach (var p in pts)
			{
				Width = double.IsNaN(Width) ? p.X + 2 * Border : System.Math.Max(Width, p.X + 2 * Border);
				Height = double.IsNaN(Height) ? mYMax + 2 * Border : System.Math.Max(Height, mYMax - p.Y + 2 * Border);
			}
		}

		public UIElement AddLine(Point2 a, Point2 b, Brush brush, double thick = 1, ELType type = ELType.Continuous)
		{
			Grow(new[] { a, b });
			Point pa = ToScreen(a), pb = ToScreen(b);
			var line = new Line { X1 = pa.X, Y1 = pa.Y, X2 = pb.X, Y2 = pb.Y, Stroke = brush, StrokeThickness = thick };
			if (type != ELType.Continuous)
				line.StrokeDashArray = new DoubleCollection { 4, 3 };
			Children.Add(line);
			return line;
		}

		public UIElement AddTrace(List<Point2> pts, Brush brush, double thick = 1)
		{
			Grow(pts);
			var pl = new Polyline { Stroke = brush, StrokeThickness = thick, Points = new PointCollection(pts.Select(ToScreen)) };
			Children.Add(pl);
			return pl;
		}

		public UIElement AddDot(Point2 at, Brush brush, double radius)
		{
			Grow(new[] { at });
			Point p = ToScreen(at);
			var dot = new Ellipse { Width = 2 * radius, Height = 2 * radius, Fill = brush };
			SetLeft(dot, p.X - radius);
			SetTop(dot, p.Y - radius);
			Children.Add(dot);
			return dot;
		}

		public UIElement AddText(string text, Point2 at, double size, Brush brush, ETextAlign align)
		{
			var tb = new TextBlock { Text = text, FontSize = size, Foreground = brush };
			tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
			Point p = ToScreen(at);
			double w = tb.DesiredSize.Width, h = tb.DesiredSize.Height;
			string n = align.ToString();
			double x = n.Contains("Right") || n.StartsWith("R") ? p.X - w : n.Contains("Center") || n.StartsWith("C") && n.Length == 3 || n.StartsWith("B") && n.EndsWith("CM") ? p.X - w / 2 : p.X;
			double y = n.StartsWith("Top") || n.StartsWith("T") ? p.Y : n.StartsWith("Bot") || n.StartsWith("B") ? p.Y - h : p.Y - h / 2;
			SetLeft(tb, x);
			SetTop(tb, y);
			Children.Add(tb);
			return tb;
		}

		public void Remove(UIElement e)
		{
			if (e != null)
				Children.Remove(e);
		}
	}
}
