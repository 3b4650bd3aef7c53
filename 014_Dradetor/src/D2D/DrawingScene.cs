using System;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Threading.Tasks;

using Microsoft.WindowsAPICodePack.DirectX;
using Microsoft.WindowsAPICodePack.DirectX.Direct2D1;
using Microsoft.WindowsAPICodePack.DirectX.Direct3D10;

using Matrix = System.Windows.Media.Matrix;
using PixelFormats = System.Windows.Media.PixelFormats;

namespace Dradetor.D2D
{
   /// <summary>
   /// Scenes
   /// </summary>
   sealed class DrawingScene : Scene
   {
      /// <summary>
      /// Erasing color
      /// </summary>
      static readonly ColorF ClrErase = new ColorF(1, 1, 1, 0);

      /// <summary>
      /// synch
      /// </summary>
      readonly object _sync = new();

      /// <summary>
      /// layer brushes and pens
      /// </summary>
      LyrData[] mLyrData = [];

      /// <summary>
      /// Drawing layers
      /// </summary>
      DwgScene.Layer[] mLayers;

      /// <summary>
      /// Drawing layers length
      /// </summary>
      int mLyrCnt;

      /// <summary>
      /// drawing
      /// </summary>
      Drawing mDrawing;

      /// <summary>
      /// Drawing
      /// </summary>
      public Drawing Drawing { get => mDrawing ??= new Drawing(Factory)
         {
            Width = (int)mBuffer.Description.Width,
            Height = (int)mBuffer.Description.Height,
         }; 
         set 
         { 
            lock(_sync)
            {
               // Setting the same drawing again skips the resize.
               if (value == mDrawing) return;
               // The target is resized to the new drawing's pixel size before it becomes current,
               // so later renders use matching buffers.
               if (value != null)
                  Resize(value.Width, value.Height);
               mDrawing = value;
            }
         }
      }

      /// <summary>A new empty drawing of the given size for this scene's factory.</summary>
      public Drawing NewDrawing(int width, int height) => new Drawing(Factory) { Width = width, Height = height };

      public void Render(Drawing dwg)
      {
         lock (_sync)
         {
            Drawing = dwg;
            if (dwg.ImgSrc is null)
            {
               // The first render creates the bitmap; later renders refill the existing one.
               dwg.ImgSrc = base.RenderImage();
            }
            else
               base.Render(dwg.ImgSrc);
         }
      }

      public async Task RenderAsync(Drawing dwg)
      {
         // Drawing and the copy to a staging texture run on a worker thread under the lock; the
         // bitmap update happens on the calling thread, since a WriteableBitmap belongs to its own
         // thread.
         var copy = await Task.Run(RenderToCopy);
         if (copy == null || dwg == null) return;
         var bitmap = dwg.ImgSrc;
         // Logical size is scaled to device pixels; e.g. 800 wide at 144 DPI gives 800 × 144 / 96
         // = 1200.
         var w = DoubleExtensions.RoundN(dwg.Width * Dpi.X / 96d);
         var h = DoubleExtensions.RoundN(dwg.Height * Dpi.Y / 96d);
         // The bitmap is rebuilt only when missing or when its pixel size no longer matches.
         if (bitmap == null || bitmap.PixelWidth != w || bitmap.PixelHeight != h)
            bitmap = dwg.ImgSrc = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);

         // The staging copy is disposed once its pixels have been copied out.
         using var ig = copy;
         copy.GPUToMemory(bitmap);

         Texture2D RenderToCopy()
         {
            lock (_sync)
            {
               Drawing = dwg;
               Render();
               // A staging copy is taken so the buffer can be drawn again while this copy is read
               // back.
               return mBuffer.MakeCopy();
            }
         }
      }
    
      protected override void Dispose(bool disposing)
      {
         base.Dispose(disposing);
         if (disposing)
         {
            for (int i = 0; i <mLyrData.Length; i++)
            {
               mLyrData[i].Dispose();
               mLyrData[i] = null;
            }
            Drawing?.Dispose();
         }
      }

      /// <summary>
      /// Update the buffer display bitmap
      /// </summary>
      protected override void OnRender()
      {
         if (mDrawing != null)
         {
            // Resized on every render so the buffer follows the drawing's current Width and
            // Height.
            Resize(mDrawing.Width, mDrawing.Height);
         }
         if (mBuffer == null)
            return;

         RenderTarget.BeginDraw();
         // Clears to fully transparent white so areas with no entities show through.
         RenderTarget.Clear(ClrErase);
         RenderEntities();

         RenderTarget.EndDraw();
      }

      /// <summary>
      /// Render entities
      /// </summary>
      void RenderEntities ()
      {
         if (mDrawing == null) return;
         var m0 = Drawing.Xform;
         // m3 is the base transform, put back after any entity that changes it; xsc is its scale,
         // used to keep stroke widths constant on screen.
         var m3 = RenderTarget.Transform = m0.D2DXform(out var xsc);
         var ents = mDrawing.Ents;
         var chged = false;
         // Computed once per frame; while anything is selected, entities on layers from AI upward
         // draw with their base layer's brushes.
         var anySel = ents.Any(x => x.IsSelected);
         for (int i = 0; i < ents.Count; i++)
         {
            var ent = ents[i];
            if (ent.G is null) 
               continue;
            var geo = ent.G;
            Matrix m1 = ent.Xform;

            int iLyr = (int)(ent.Lyr.ID);
            if (ent.IsSelected)
            {
               // Selected entities take the Selected layer's style in place of their own layer's.
               iLyr = (int)ELayer.Selected;
            }
            // The layer is looked up before the base-layer override, so stroke width and CanXform
            // still come from the entity's own layer.
            var lyr = mLayers[iLyr];
            if (anySel && ent.Lyr.ID >= ELayer.AI)
               iLyr = (int)lyr.BaseLyr;
            var ld = mLyrData[iLyr];
            var wd = lyr.StrokeThk;
            if (lyr.CanXform)
            {
               if (!m1.IsIdentity)
               {
                  RenderTarget.Transform = m0.D2DXform(m1, out var sc);
                  chged = true;
               }
               // Dividing by the view scale keeps strokes the same pixel width at any zoom; e.g.
               // width 2 at scale 4 gives 0.5 drawing units.
               wd /= xsc;
            }
            else
            {
               // Layers that do not transform are drawn straight in pixel coordinates.
               RenderTarget.Transform = Matrix3x2F.Identity;
               chged = true;
            }
           
            var psB = ld.Brush;
            if (psB != null)
               RenderTarget.FillGeometry(geo, psB);
            var psP = ld.Pen;
            if (psP != null)
            {
               var ss = ld.Dash;
               if (ss == null)
                  RenderTarget.DrawGeometry(geo, psP, wd);
               else
                  RenderTarget.DrawGeometry(geo, psP, wd, ss);
            }
            // The base transform is put back after each change so later entities don't inherit
            // this one's matrix.
            if (chged) 
            {
               RenderTarget.Transform = m3;
               chged = false; 
            }
         }
      }

      private class LyrData : IDisposable
      {
         public LyrData(SolidColorBrush br, SolidColorBrush pen, StrokeStyle dash)
         {
            Brush = br;
            Pen = pen;
            Dash = dash;
         }
         public readonly SolidColorBrush Brush;
         public readonly SolidColorBrush Pen;
         public readonly StrokeStyle Dash;
         public object Owner;
         bool mDisposed;

         public void Dispose ()
         {
            // Guards against a second dispose, since SetLayers and Dispose can both reach the same
            // instance.
            if (mDisposed) 
               return;
            mDisposed = true;
            Brush.Dispose();
            Pen.Dispose();
            Dash?.Dispose();
         }
      }

      /// <summary>
      /// DPI
      /// </summary>
      /// <param name="dpi"></param>
      public void SetDpi(float dpi) { Dpi = new DpiF(dpi, dpi); }

      /// <summary>
      /// Set the layers and corresponding data and refreshes them
      /// </summary>
      /// <param name="lyrs">drawing layers</param>
      public void SetLayers(DwgScene.Layer[] lyrs)
      {
         // The same array with the same length needs no rebuild.
         if (mLayers == lyrs && lyrs.Length == mLyrCnt)
            return;

         // A new layer array frees all old brushes; with the same array only the new length is
         // rebuilt.
         if (mLayers != lyrs)
         {
            for (int i = 0; i < mLyrData.Length; i++)
            {
               mLyrData[i].Dispose();
               mLyrData[i] = null;
            }
         }

         mLayers = lyrs;
         mLyrCnt = lyrs.Length;

         Array.Resize(ref mLyrData, mLyrCnt);
         for (int i = 0; i <mLyrData.Length; i++ )
         {
            var l2 = mLyrData[i];
            if (l2 != null)
            {
               // Entries this scene already created are kept, so only the missing slots are built.
               if (l2.Owner == (object)this)
                  continue;
               l2.Dispose();
            }
            var ly = mLayers[i];
            var sk = ly.Stroke;
            var fl = ly.Fill;
            switch (ly.ID)
            {
               // These layers ignore their own colors and take fixed theme or highlight colors.
               case ELayer.KPGUI:
                  sk = Theme.ToolBorderColor;
                  fl = Theme.ToolBgrdColor;
                  break;
               case ELayer.Grips:
                  sk = Color32.Red;
                  fl = Color32.DarkOrange;
                  break;
               default: break;
            }

            SolidColorBrush B = RenderTarget.CreateSolidColorBrush(sk.D2DColor());
            SolidColorBrush P = RenderTarget.CreateSolidColorBrush(fl.D2DColor());
            StrokeStyle S = null;
            // Dashes give a custom flat-capped, mitered dash style; layers with no dashes draw
            // solid lines.
            if (ly.Dashes != null)
               S = Factory.CreateStrokeStyle(new StrokeStyleProperties(
                  CapStyle.Flat,
                  CapStyle.Flat,
                  CapStyle.Flat,
                  LineJoin.Miter,
                  1,
                  DashStyle.Custom,
                  1), ly.Dashes);
            // Argument order is swapped, so Brush gets the fill color and Pen the stroke color.
            mLyrData[i] = new LyrData(P, B, S){ Owner = this };
         }
      }
   }

   /// <summary>
   /// Extensions
   /// </summary>
   static class D2DExtensions
   {
      /// <summary>
      /// Convert color to D2D color
      /// </summary>
      /// <param name="clr">native color</param>
      /// <returns>D2D color</returns>
      public static ColorF D2DColor(this Color32 clr)
      {
         // Each 0–255 channel maps to 0–1, e.g. 128 becomes about 0.502.
         float r = clr.R / 255f;
         float g = clr.G / 255f;
         float b = clr.B / 255f;
         float a = clr.A / 255f;
         return new ColorF(r, g, b, a);
      }

      /// <summary>
      /// Convert dir
      /// </summary>
      /// <param name="dir">arg dir</param>
      /// <returns>D2d dir</returns>
      public static SweepDirection D2DDir(this System.Windows.Media.SweepDirection dir) { return (SweepDirection)dir;  }

      /// <summary>
      /// Convert point
      /// </summary>
      /// <param name="pt">Native point(double)</param>
      /// <returns>D2D point(float)</returns>
      public static Point2F D2DPt(this Point pt) { return new Point2F((float)pt.X, (float)pt.Y); }

      /// <summary>
      /// Convert native point collection
      /// </summary>
      /// <param name="pts">collection of native points</param>
      /// <returns>Array of D2D points</returns>
      public static Point2F[] D2DPts(this System.Windows.Media.PointCollection pts)
      {
         Point2F[] ret = new Point2F[pts.Count];
         for (int i = 0; i < pts.Count; i++)
         {
            var pt = pts[i];
            ret[i].X = (float)pt.X;
            ret[i].Y = (float)pt.Y;
         }
         return ret;
      }

      /// <summary>
      /// Convert native size to D2D size
      /// </summary>
      /// <param name="size">window's size</param>
      /// <returns>D2D size</returns>
      public static SizeF D2DSize(this Size size) { return new SizeF((float)size.Width, (float)size.Height); }

      /// <summary>
      /// convert native transform to D2D transform
      /// </summary>
      /// <param name="M">native transform</param>
      /// <returns>D2D transform grows row based, d2d's is column based</returns>
      public static Matrix3x2F D2DXform(this Matrix M) { return M.D2DXform(Matrix.Identity, out _); }

      /// <summary>
      /// convert native transform to D2D transform
      /// </summary>
      /// <param name="M">native transform</param>
      /// <returns>D2D transform grows row based, d2d's is column based</returns>
      public static Matrix3x2F D2DXform(this Matrix M, out float scale) { return M.D2DXform(Matrix.Identity, out scale); }

      /// <summary>
      /// convert native transform to D2D transform
      /// </summary>
      /// <param name="M1">transform</param>
      /// <param name="M2">further</param>
      /// <param name="scale">scale</param>
      /// <returns>D2D transform grows row based, d2d's is column based</returns>
      public static Matrix3x2F D2DXform(this Matrix M1, Matrix M2, out float scale)
      {
         // Without this, the result stays identity when the combined matrix is identity.
         var ret = Matrix3x2F.Identity; 
         if (!M2.IsIdentity)
         {
            if (M1.IsIdentity)
               M1 = M2;
            else
               M1 = Matrix.Multiply(M2, M1);
         }
         // The scale is taken from the combined matrix.
         scale = (float)DwgUtils.GetScale(ref M1);
         if (!M1.IsIdentity)
         {
            ret.M11 = (float)M1.M11;
            ret.M12 = (float)M1.M12;
            ret.M21 = (float)M1.M21;
            ret.M22 = (float)M1.M22;
            ret.M31 = (float)M1.OffsetX;
            ret.M32 = (float)M1.OffsetY;
         }
         return ret;
      }

      /// <summary>
      /// Convert Texture2D to bitmap. expensive needs memory copy, recopies some memory
      /// </summary>
      /// <param name="tex">texture2d</param>
      /// <returns>2D bitmap</returns>
      public static WriteableBitmap ToBitmap(this Texture2D tex, WriteableBitmap bmp = null)
      {
         if (bmp == null)
         {
            bmp = new WriteableBitmap((int)tex.Description.Width, (int)tex.Description.Height, 96, 96, PixelFormats.Bgra32, null);
         }
         // The read goes through a staging copy, since a GPU-only texture cannot be mapped for
         // reading.
         using var t2 = tex.MakeCopy();
         t2.GPUToMemory(bmp);
         return bmp;
      }

      /// <summary>
      /// Convert Texture2D to a figure. expensive needs memory copy, recopies some memory
      /// </summary>
      /// <param name="tex">texture</param>
      /// <returns>figure</returns>
      public static unsafe Figure ToFigure(this Texture2D tex)
      {
         var w = (int)tex.Description.Width;
         var h = (int)tex.Description.Height;
         // Tightly packed BGRA: 4 bytes per pixel, so 100 pixels wide gives a 400-byte row.
         var stride = w * 4;
         var bytes = new byte[stride * h];
         var ret = new Figure(Figure.EFmt.BGRA, bytes, w, h, stride);
         using var t2 = tex.MakeCopy();
         fixed (byte* ptr = &bytes[0])
         {
            t2.GPUToMemory(ptr, h, stride);
         }
         return ret;
      }

      /// <summary>
      /// Copy Tex2D data into WriteableBitmap (slow)
      /// </summary>
      /// <param name="tex">texture to render to WriteableBitmap</param>
      /// <param name="bmp">bitmap to be rendered on</param>
      internal static unsafe void GPUToMemory(this Texture2D tex, WriteableBitmap bmp)
      {
         var w = bmp.PixelWidth;
         var h = bmp.PixelHeight;
         // The back buffer is written only while locked; the dirty rect makes WPF show the whole
         // frame.
         bmp.Lock();
         tex.GPUToMemory((byte*)bmp.BackBuffer, h, bmp.BackBufferStride);
         bmp.AddDirtyRect(new Int32Rect(0, 0, w, h));
         bmp.Unlock();
      }

      /// <summary>
      /// Retrieving the image from gpu requires memory sens so slowest scenario
      /// </summary>
      /// <param name="tex">d2d texture/staging purpose only</param>
      /// <param name="pMem">memory to fill with</param>
      /// <param name="h">buffer height</param>
      /// <param name="stride">stride w/o any padding</param>
      internal static unsafe void GPUToMemory (this Texture2D tex, byte* pMem, int h, int stride)
      {
         // The texture must have CPU read access, as the copies from MakeCopy do.
         var mt = tex.Map(0, Map.Read, MapOptions.None);
         var pData = (byte*)mt.Data;
         // RowPitch may exceed stride because of GPU row padding, so each row is copied
         // separately.
         var rowDelta = mt.RowPitch;
         for (int i = 0 ; i < h; i++)
         {
            Buffer.MemoryCopy(pData, pMem, stride, stride);
            pData += rowDelta;
            pMem += stride;
         }
         tex.Unmap(0);
      }

      /// <summary>
      /// Make a duplicate
      /// </summary>
      /// <param name="tex">source</param>
      /// <returns>a copy for safe data extraction</returns>
      public static Texture2D MakeCopy(this Texture2D tex)
      {
         var copyDesc = tex.Description;
         // Multisampled textures cannot be staged, so the copy is single-sampled.
         copyDesc.SampleDescription = new Microsoft.WindowsAPICodePack.DirectX.Graphics.SampleDescription(1, 0);
         copyDesc.Usage = Usage.Staging;
         // Staging resources cannot be bound to the pipeline, so all bind flags are cleared.
         copyDesc.BindingOptions = default;
         copyDesc.CpuAccessOptions = CpuAccessOptions.Read;

         var copy = tex.Device.CreateTexture2D(copyDesc);
         copy.Device.CopyResource(copy, tex);
         return copy;
      }
   }
}
