using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Dradetor.Internal
{
	/// <summary>
	/// A drawing scene rendered with WPF: the geometry of each layer is drawn with the layer's brush
	/// and pen, through the scene transform (strokes keep their width).
	/// </summary>
	internal class WPFScene : DwgScene
	{
		readonly List<(Geometry G, ELayer Lyr, Transform T)> mItems = new();
		readonly Host mHost;
		MatrixTransform mXform;

		public WPFScene(MatrixTransform xform)
		{
			mXform = xform;
			mHost = new Host(this);
		}

		public override void Add(Geometry data, ELayer lyr, Transform T = null) => mItems.Add((data, lyr, T));
		public override UIElement GetPanel() => mHost;
		public override void Prepare() { }
		public override void Redraw() => mHost.InvalidateVisual();
		public override void Remove(ELayer lyr) => mItems.RemoveAll(x => x.Lyr == lyr);
		public override void SetTransform(MatrixTransform xform, bool redraw = true)
		{
			mXform = xform;
			if (redraw) Redraw();
		}

		public override BitmapSource RenderImage(int cx, int cy)
		{
			var dv = new DrawingVisual();
			using (var dc = dv.RenderOpen())
				Draw(dc);
			var bmp = new RenderTargetBitmap(Math.Max(1, cx), Math.Max(1, cy), 96, 96, PixelFormats.Pbgra32);
			bmp.Render(dv);
			return bmp;
		}

		public override Figure RenderFigure(int cx, int cy) => RenderImage(cx, cy).ToFigure();

		void Draw(DrawingContext dc)
		{
			var m0 = mXform?.Matrix ?? Matrix.Identity;
			foreach (var (g, lyr, t) in mItems.OrderBy(x => x.Lyr))
			{
				var L = Layers[(int)lyr];
				var m = t == null ? m0 : t.Value * m0;
				var geo = m.IsIdentity ? g : new GeometryGroup { Children = { g }, Transform = new MatrixTransform(m) };
				dc.DrawGeometry(L.Brush, L.Pen, geo);
			}
		}

		sealed class Host : FrameworkElement
		{
			readonly WPFScene mScene;
			public Host(WPFScene scene) { mScene = scene; ClipToBounds = true; }
			protected override void OnRender(DrawingContext dc) => mScene.Draw(dc);
		}
	}

	/// <summary>
	/// A drawing scene rendered with Direct2D (D2D.DrawingScene) into a bitmap shown in an image.
	/// diag makes an off-screen scene, rendered only by RenderImage / RenderFigure.
	/// </summary>
	internal sealed class D2DScene : DwgScene
	{
		readonly D2D.DrawingScene mScene = new();
		readonly Grid mPanel = new() { ClipToBounds = true };
		readonly Image mImage = new() { Stretch = Stretch.None };
		readonly bool mDiag;
		MatrixTransform mXform;
		D2D.Drawing mDwg;

		public D2DScene(MatrixTransform xform, bool diag)
		{
			mXform = xform;
			mDiag = diag;
			mPanel.Children.Add(mImage);
			mPanel.SizeChanged += (a, b) => Redraw();
		}

		D2D.Drawing Dwg => mDwg ??= mScene.NewDrawing(1, 1);

		public override void Add(Geometry data, ELayer lyr, Transform T = null) => Dwg.Add(data, Layers[(int)lyr], T ?? Transform.Identity);
		public override UIElement GetPanel() => mPanel;
		public override void Prepare() => mScene.SetLayers(Layers);
		public override void Remove(ELayer lyr) => Dwg.Remove(lyr);

		public override void Redraw()
		{
			if (mDiag || mPanel.ActualWidth < 1 || mPanel.ActualHeight < 1) return;
			mImage.Source = RenderImage((int)mPanel.ActualWidth, (int)mPanel.ActualHeight);
		}

		public override void SetTransform(MatrixTransform xform, bool redraw = true)
		{
			mXform = xform;
			if (redraw) Redraw();
		}

		public override BitmapSource RenderImage(int cx, int cy)
		{
			var dwg = Dwg;
			// A new size needs a new bitmap.
			if (dwg.Width != cx || dwg.Height != cy) dwg.ImgSrc = null;
			dwg.Width = Math.Max(1, cx);
			dwg.Height = Math.Max(1, cy);
			dwg.Xform = mXform?.Matrix ?? Matrix.Identity;
			mScene.Render(dwg);
			return dwg.ImgSrc;
		}

		public override Figure RenderFigure(int cx, int cy) => RenderImage(cx, cy).ToFigure();
	}
}
