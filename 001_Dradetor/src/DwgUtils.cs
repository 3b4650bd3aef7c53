namespace Dradetor {
  using Flux.API;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Media;
  using System.Windows.Media.Imaging;

  public static partial class DwgUtils {
    public static Point Center(this Rect rc) {
      var pt1 = rc.BottomLeft;
      var pt2 = rc.TopRight;
      // Midpoint of opposite corners, e.g. (0,0)-(10,4) gives (5,2).
      return new Point((pt1.X + pt2.X)/ 2, (pt1.Y + pt2.Y)/ 2);
    }
    public static bool IsCCW(this ArcSegment arc) {
      return arc.SweepDirection == SweepDirection.Counterclockwise;
    }
    public static PathGeometry GetPathGeometry(this Geometry g) {
      // An existing PathGeometry is returned itself, not copied.
      return (g as PathGeometry) ?? PathGeometry.CreateFromGeometry(g);
    }
    public static PathGeometry GetXformedPath(this Geometry g) {
      var pg = g.GetPathGeometry();
      if ((g.Transform == null) || (g.Transform == Transform.Identity)) {
        return pg;
      } else {
        return CopyXformed(pg);
      }
    }
    /// <summary>
    /// Finds the matrix tfm which translates and scales (uniformly) the
    /// object in geoms to be placed in the middle of viewport preserving
    /// padding. Matrix is post mirrored in the y-axis.
    /// </summary>
    public static Matrix ComputeViewMatrix(
      this Rect rcGeo, Size2 viewport, double padding = 2.0) {
      return ComputeViewMatrix(rcGeo, viewport, true, padding);
    }

    /// <summary>
    /// Finds the matrix tfm which translates and scales (uniformly) the
    /// object in geoms to be placed in the middle of viewport preserving
    /// padding.
    /// </summary>
    public static Matrix ComputeViewMatrix(
      this Rect rcGeo, Size2 viewport, bool mirrorInY, double padding = 2.0) {
      // The view rectangle is inset by padding on each side; its width and height never drop below
      // padding. With a 100x50 viewport and padding 2, the rectangle is (2,2,96,46).
      return ComputeViewMatrix(rcGeo, new Rect(padding, padding, System.Math.Max(viewport.X - 2 * padding, padding), System.Math.Max(viewport.Y - 2 * padding, padding)), mirrorInY);
    }
    
    /// <summary>
    /// Finds the matrix tfm which translates and scales (uniformly) the
    /// object in geoms to be placed in the middle of viewport preserving
    /// padding.
    /// </summary>
    public static Matrix ComputeViewMatrix(
      this Rect rcGeo, Rect rcView, bool iMirrorInY = true) {
      var tfm = Matrix.Identity;
      var pcView = rcView.Center();
      var pcGeo = rcGeo.Center();
      // Translation is applied first, moving the geometry's center onto the view's center.
      var offset = pcView - pcGeo;
      tfm.Translate(offset.X, offset.Y);

      var scalex = rcView.Width / rcGeo.Width;
      var scaley = rcView.Height / rcGeo.Height;
      // The smaller ratio keeps the aspect ratio and fits both axes. A zero-width or zero-height
      // bound gives infinity, and the other axis wins.
      var scale = System.Math.Min(scalex, scaley);
      var scale2 = scale;
      if (iMirrorInY) scale2 = -scale2;
      // Scaling about the view center keeps the geometry centered. A negative Y scale flips Y up.
      tfm.ScaleAt(scale, scale2, pcView.X, pcView.Y);

      return tfm;
    }

    /// <summary>
    /// Computes the view matrix which will fit the geometry entirely into the viewport.
    /// </summary>  
    public static Matrix ComputeViewMatrix(
      this IEnumerable<Geometry> geoms, Size2 viewport) {
        return ComputeViewMatrix(geoms.GetBounds(), viewport);
    }

    public static Rect GetBounds(this IEnumerable<Geometry> geoms) {
      // Throws on an empty sequence, because FirstOrDefault yields null.
      var rc = geoms.FirstOrDefault().Bounds;
      geoms.Skip(1).ForEach(x => rc.Union(x.Bounds));
      return rc;
    }

    public static byte[] GetImage(this Layout L, int width, int height) {
      var geoms = Dwg.GetLayoutGeometry(L);
      var target = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Default);
      // must transform geoms to paint to fit on 'width x height' viewport.
      var rc = geoms.First().Item2.Bounds;
      var mat = ComputeViewMatrix(rc, new Size2(width, height));
      foreach (var tup in geoms) {
        var mt = ((MatrixTransform)tup.Item2.Transform);
        // Reference comparison: only the shared Identity instance gets a new transform. Any other
        // transform is changed in place by multiplying in the view matrix.
        if (mt == Transform.Identity) {
          mt = new MatrixTransform(mat);
        } else {
          mt.Matrix *= mat;
        }
        tup.Item2.Transform = mt;
      }
      var dg = new DrawingGroup();
      RenderOptions.SetBitmapScalingMode(dg, BitmapScalingMode.HighQuality);
      using (var dc = dg.Open()) {
        var brush1 = Theme.SheetBgrdColor.ToBrush();
        var pen = Color32.Black.ToPen(0.75);
        bool first = true;
        var brush2 = Theme.PartBgrdColor.ToBrush();
        foreach (var geom in geoms) {
          // The first geometry, the sheet, gets the sheet brush; every later one gets the part
          // brush.
          dc.DrawGeometry(first ? brush1 : brush2, pen, geom.Item2);
          first = false;
        }
      }     
      var he = new DrawingImage(dg);
      var im = new Image { Source = he };
      im.Arrange(new Rect(new Size(he.Width, he.Height)));
      target.Render(im);
      var jpeg = new JpegBitmapEncoder();
      jpeg.Frames.Add(BitmapFrame.Create(target));
      using (var ms = new MemoryStream()) {
        jpeg.Save(ms);
        return ms.ToArray();
      }
    }

    internal static void TransformPoints(PointCollection pc, ref Matrix m) {
      for (int i = 0, n = pc.Count; i < n; i++) {
        pc[i] = m.Transform(pc[i]);
      }
    }
  }
}
