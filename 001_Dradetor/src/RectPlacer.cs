/*
 * Turns a part's geometry into a one-bit-per-pixel mask and searches it for a spot where a
 * rectangle lies wholly on material. Init fills the first geometry as the outline, cuts its inner
 * closed figures out with strokes of width Thk, and keeps that mask. On request the remaining
 * geometries are stroked onto the image as a second mask. FindPlacement scans row bands downward
 * and lets FindPlacementInX slide the rectangle right past blocking pixels. It remembers the mask
 * used, so SaveImage can show the found rectangle cleared out of a copy.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Dradetor
{
//RectPlacer -- a class that wraps image-based routines for:
//  a. rendering part geometry to a monochrome figure (optionally with bends)
//  b. simulation tests for placing a rectangle in a bitmap (image)
//
public class RectPlacer
{
    #region === Public Interface ==========================================
    public RectPlacer(string partfile) { Init(partfile); }
    public RectPlacer(Part part) { Init(Local.GetFile(part)); }

    private string DbgOut;

    public enum EFlag { None, AvoidBends }

    /// <summary>
    /// Half the stroke width that widens holes and bends, and so the margin kept from them; zero or
    /// less gives a 3-pixel stroke. Init runs in the constructor, so changing this later affects
    /// only the bends mask.
    /// </summary>
    public double          BridgeGap            = 1.5;
    /// <summary>
    /// rc's bounds are used as mask pixels. Bands start at offset 0 and move down 2 rows at a time,
    /// and the first band with a free x wins. Only M's translation is undone, so x 40 with OffsetX
    /// 10 returns 30.
    /// </summary>
    public (double, double) FindPlacement(Bound2 rc, EFlag flags=EFlag.None)
    {
      var f1 = mFigures.FirstOrDefault();
      if (flags == EFlag.AvoidBends)
      {
        MakeFigureWithBends();
        f1 = mFigures.LastOrDefault() ?? f1;
      }
      if (f1 == null)
        return (double.NaN, double.NaN);
      for (var y1=0; y1 + rc.Height < f1.Height; y1 += 2)
      {
        var x = FindPlacementInX(f1, rc.Translated(0, y1));
        if (x >= 0)
        {
          var y = y1 + rc.YMin;
          mFigure = f1;
          if (!M.IsIdentity)
            return (x - M.OffsetX, y - M.OffsetY);
          return (x, y);
        }
      }
      return (double.NaN, double.NaN);
    }
    public void       SaveImage(string imagefile)
    {
      this.Figure.Save(imagefile);
    }
    /// <summary>
    /// A zero rect saves the mask unchanged. Otherwise the rect is cleared out of a copy, so the
    /// file shows where it sits.
    /// </summary>
    public void SaveImage(string imagefile, Bound2 rc)
    {
      if (rc.IsZero)
      {
        this.Figure.Save(imagefile);
        return;
      }
      var f1 = DoPlacement(this.Figure, rc);
      f1.Save(imagefile);
    }
    #endregion === Public Interface ==========================================

    #region === Private members ===================
    private Figure Figure => mFigure ?? mFigures.FirstOrDefault();
    /// <summary>
    /// Bits are MSB first: pixel x is bit 7 - x % 8 of byte x / 8 in its row. Each byte is written
    /// back when its last bit is cleared, and the partial byte is written at the end of the row.
    /// Only the copied array is changed.
    /// </summary>
    private Figure DoPlacement(Figure figure, Bound2 rc)
    {
      if (!M.IsIdentity)
        rc = rc.Translated(M.OffsetX, M.OffsetY);
      figure = new Figure(      figure.Fmt,
                           figure.Data.ToArray(),
                                 figure.Width,
                                 figure.Height,
                                 figure.Stride);
      var src = figure.Data;
      for (int y = (int)rc.YMin; y < (int)rc.YMax; y++)
      {
        int x = (int)rc.XMin;
        var index = y * figure.Stride + x / 8;
        if (index >= src.Length)
          break;
        int srcValue = src[index];
        for (; x < (int)rc.XMax; x++)
        {
          var shift = 7 - x % 8;
          srcValue &= ~(1 << shift);
          if (shift == 0)
          {
            src[index++] = (byte)srcValue;
            if (index >= src.Length)
              break;
            srcValue = src[index];
          }
        }
        if (index < src.Length)
          src[index] = (byte)srcValue;
      }
      return figure;
    }
    private void Init(string partfile)
    {
      DbgOut = null;
      var mainGeo = (mGeos = Dwg.GetPartGeometry(partfile)).FirstOrDefault();
      var sizePart = new Rect(mainGeo.Bounds.Size);
      M    = DwgUtils.ComputeViewMatrix(mainGeo.Bounds, sizePart);
      var bmp = Render(mainGeo, sizePart, new MatrixTransform(M), Thk);

      mPartImage = bmp;
      mFigures.Add(ToMonoFigure(bmp));
    }
    /// <summary>
    /// Built at most once, and only when there are geometries after the first.
    /// </summary>
    private void MakeFigureWithBends()
    {
      if (mGeos.Count > 1 && mFigures.Count == 1)
      {
        mFigures.Add(
         ToMonoFigure(
          Render(mPartImage,
                  mGeos.Skip(1),
                  new MatrixTransform(M),
                  Thk)));
      }
    }
    private double Thk => BridgeGap > 0
                                    ? 2 * BridgeGap
                                    : 3;
    /// <summary>
    /// Returns the leftmost XMin at which every row of rc0 is free, or -1. A 0xFF byte is all
    /// material. Any zero bit is a blocker, and the pixel after the rightmost blocker becomes
    /// xShift. For example, a span 0–20 with a blocker at pixel 10 gives 11, so 11–31 is tried
    /// next.
    /// </summary>
    private int FindPlacementInX(Figure figure, Bound2 rc0)
    {
      int result = -1;
      var data = figure.Data;
      for (int x1 = 0; x1 + rc0.Width < figure.Width;)
      {
        var rc = result > 0 ? rc0.Translated(result - rc0.XMin, 0) : rc0;
        var xShift = -1;
        var isclear = true;
        // A blocker counts only if the position after it lies within XMin..XMax. Positions past
        // the mask are clamped to its width. A blocker right before XMin marks the span as not
        // clear without moving it.
        bool UpdateShift(int xPix)
        {
          if (xPix > figure.Width)
            xPix = figure.Width;
          if (xPix >= rc.XMin && xPix <= rc.XMax)
          {
            isclear = false;
            if (xPix > rc.XMin && xPix > xShift)
              xShift = xPix;
            return true;
          }
          return false;
        }
        for (int y = (int)rc.YMin; y < (int)rc.YMax; y++)
        {
          if (xShift > 0 && xShift + rc.Width > figure.Width)
            return -1;
          int x = (int)rc.XMin;
          int iLine = y * figure.Stride;
          if (xShift > x)
            x = xShift;
          x = x / 8 * 8;
          int start = iLine + x / 8;
          int end = iLine + ((int)rc.XMax + 8) / 8;
          if (end > data.Length)
            end = data.Length;
          for (int i = start; i < end && x < rc.XMax; i++, x += 8)
          {
            var value = data[i];
            if (value == 0xFF || value == 0xFF)
              ;
            else if (value == 0x00 && UpdateShift(x + 8))
              break;
            else
            {
              // Bits are tested from the low end, so the first zero found is the rightmost blocker
              // in the byte, at pixel x + shift.
              for (int shift = 7; shift >= 0; shift--)
              {
                if ((value & 0x01) == 0x01)
                  value >>= 1;
                else if (UpdateShift(x + shift + 1))
                  break;
                else
                  value >>= 1;
              }
            }
          }
        }
        if (xShift < 0)
          return isclear && result < 0
                 ? (int)rc.XMin
                 : result;
        if (xShift > 0)
        {
          result = xShift;
          if (DbgOut != null)
            DoPlacement(figure, rc0.Translated(xShift - rc.XMin - M.OffsetX, -M.OffsetY))
             .Save(DbgOut + $"\\{++mIterations}.png");
        }
        x1 = result > 0 ? result : x1+1;
      }
      return -1;
    }
    /// <summary>
    /// Only closed figures are kept. The largest by area is filled black, and the others are filled
    /// and stroked white, so holes grow by half the stroke on each side. Width is rounded up to a
    /// multiple of 32 (100 becomes 128), keeping rows whole bytes in ToMonoFigure.
    /// </summary>
    private static RenderTargetBitmap Render(Geometry geom, Rect rc, Transform T, double thickness)
    {
      var apg = PathGeometry.CreateFromGeometry(geom);
      var geos = apg.Figures.Where(x => x.IsClosed)
                            .Select(x => new PathGeometry{ Figures = { x } })
                            .ToList();
      if (T != null)
        geos.ForEach(x => x.Transform = T);
      var biggest = geos.MaxBy(x => x.GetArea());

      int pixelWidth  = ((int)rc.Width + 31) / 32 * 32;
      int pixelHeight = (int)rc.Height;
      var dv          = new DrawingVisual();
      var thick = new Pen(Brushes.White, thickness);
      geos.Remove(biggest);
      var rcClip = new Rect(0, 0, pixelWidth, pixelHeight);
      using (var dc = dv.RenderOpen())
      {
        dc.DrawRectangle(Brushes.White, null, rcClip);
        dc.DrawGeometry(Brushes.Black, null, biggest);
        geos.ForEach(g => dc.DrawGeometry(Brushes.White, thick, g));
      }
      var bitmap = new RenderTargetBitmap(pixelWidth, pixelHeight, 96, 96, PixelFormats.Pbgra32);
      bitmap.Render(dv);
      return bitmap;
    }
    /// <summary>
    /// Keeps the pixel size of the image it draws over, so both masks line up.
    /// </summary>
    private static RenderTargetBitmap Render(BitmapSource bmp, IEnumerable<Geometry> bends, Transform T, double thickness)
    {
      var geos = bends.Select(PathGeometry.CreateFromGeometry).ToList();
      if (T != null)
        geos.ForEach(x => x.Transform = T);
      int width  = bmp.PixelWidth;
      int height = bmp.PixelHeight;
      var dv     = new DrawingVisual();
      var thick  = new Pen(Brushes.White, thickness);
      var rc     = new Rect(0, 0, width, height);
      using (var dc = dv.RenderOpen())
      {
        dc.DrawImage(bmp, rc);
        geos.ForEach(g => dc.DrawGeometry(Brushes.White, thick, g));
      }
      var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
      bitmap.Render(dv);
      return bitmap;
    }
    /// <summary>
    /// A pixel whose red byte (bits 16–23 of a Pbgra32 value) is below 0x80 counts as dark and sets
    /// its bit. The stride is width / 8, which the widths from Render always divide.
    /// </summary>
    private static Figure ToMonoFigure(BitmapSource bmpMono)
    {
      int width       = bmpMono.PixelWidth;
      int height      = bmpMono.PixelHeight;
      var pixels      = new uint[width * height];
      bmpMono.CopyPixels(pixels, width * 4, 0);
      int figureWidth = width  / 8;
      int index       = 0;
      var figure = new byte[figureWidth * height];
      for (int y = 0; y < height; y++)
      {
        for (int x = 0; x < figureWidth; x++)
        {
          int value = 0;
          for (int shift = 7; shift >= 0; shift--)
          {
            if ((pixels[index++] & 0xFF0000) < 0x800000)
              value |= 1 << shift;
          }
          figure[y * figureWidth + x] = (byte)value;
        }
      }
      return new Figure(Figure.EFmt.PixelMono, figure, width, height, figureWidth);
    }
  #endregion === Private members ===================
  #region === Private Fields =============
    private readonly List<Figure> mFigures = new List<Figure>();
    private IList<Geometry>   mGeos;
    private BitmapSource      mPartImage;
    private Matrix            M;
    private Figure            mFigure;
    private int               mIterations;
  #endregion === Private Fields =============
  }
}
