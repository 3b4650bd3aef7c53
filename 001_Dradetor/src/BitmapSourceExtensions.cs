using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Color=Dradetor.Color32;

namespace Dradetor
{
	public static class BitmapSourceExtensions
	{
		/// <summary>
		/// This method will take an input <see cref="BitmapSource"/>, convert it to
		/// Bgra32 if it is not already in that format, and remove all pixels of a
		/// specified color, replacing them with transparent pixels.
		/// </summary>
		/// <param name="input">The input bitmap to remove the color from.</param>
		/// <param name="mask">
		/// The color to remove from the image and replace with transparency.
		/// </param>
		/// <returns>
		/// The input image with all pixels matching the mask color replaced with
		/// transparency, returned as a <see cref="BitmapSource"/>.
		/// </returns>
		public static unsafe BitmapSource ChromaKey(this BitmapSource input, Color mask) {
			// The pixel loop assumes 4-byte BGRA pixels, so other formats are converted first.
			if (input.Format != PixelFormats.Bgra32)
				input = new FormatConvertedBitmap(input, PixelFormats.Bgra32, null, 0.5);
			var writable = new WriteableBitmap(input);
			writable.Lock();
			int width = writable.PixelWidth;
			int height = writable.PixelHeight;
			// The mask is compared as fully opaque ARGB, so only pixels with alpha 255 are keyed
			// out. They become 0, which is transparent black.
			uint mask32 = (uint)(0xff000000 + (mask.R << 16) + (mask.G << 8) + mask.B);

			for (int y = 0; y < height; ++y) {
				// We're directly manipulating bits of ints is easier in some ways than
				// manipulating bits of bytes, and sidesteps any endian bugs that might
				// creep into the code.
				uint* pixels32 = (uint*)((int*)writable.BackBuffer + y * writable.BackBufferStride / 4);
				for (int x = 0; x < width; ++x) {
					if (*pixels32 == mask32) {
						*pixels32 = 0;
					}
					pixels32++;
				}
			}

			writable.Unlock();
			writable.Freeze();

			return writable;
		}

		public static BitmapSource Resize(this BitmapSource input, int cx, int cy, EImgInterp scale=EImgInterp.Smooth) {
			Rect rect = new Rect(0, 0, cx, cy);
			DrawingGroup drawingGroup = new DrawingGroup();
			if (scale == EImgInterp.Pixelated) {
				RenderOptions.SetBitmapScalingMode(drawingGroup, BitmapScalingMode.NearestNeighbor);
				RenderOptions.SetEdgeMode(drawingGroup, EdgeMode.Aliased);
			}
            drawingGroup.Children.Add(new ImageDrawing(input, rect));
			var drawingVisual = new DrawingVisual();
			using (DrawingContext drawingContext = drawingVisual.RenderOpen())
				drawingContext.DrawDrawing(drawingGroup);
			// The output is rendered at 96 DPI, so cx and cy are both pixels and
			// device-independent units.
			var result = new RenderTargetBitmap(cx, cy, 96, 96, PixelFormats.Default);
			result.Render(drawingVisual);
			return result;
		}

		public static Figure ToFigure(this BitmapSource bmp) {
			int cx = bmp.PixelWidth;
			int cy = bmp.PixelHeight;
			// This assumes whole-byte pixels and no row padding. The Figure is labelled RGBA,
			// whatever the byte order of the source.
			int stride = (bmp.Format.BitsPerPixel/8)*cx;
			var buf = new byte[cy*stride];
			bmp.CopyPixels(buf, stride, 0);
			return new Figure(Figure.EFmt.PixelRGBA,buf,cx,cy,stride);
		}

		public static byte[] ToBMP(this BitmapSource input) {
			var encoder = new BmpBitmapEncoder { };
			encoder.Frames.Add(BitmapFrame.Create(input));
			using (var stm = new System.IO.MemoryStream()) {
				encoder.Save(stm);
				return stm.ToArray();
			}
		}
		public static byte[] ToGIF(this BitmapSource input) {
			var encoder = new GifBitmapEncoder { };
			encoder.Frames.Add(BitmapFrame.Create(input));
			using (var stm = new System.IO.MemoryStream()) {
				encoder.Save(stm);
				return stm.ToArray();
			}
		}
		public static byte[] ToGIF(this IList<Figure> frames, Color32[] colors=null) => ToGIF(frames,false,colors);
		public static byte[] ToGIF(this IList<Figure> frames, bool loopmode, Color32[] colors=null) {
			using (var stm = new System.IO.MemoryStream()) {
				using (var gifEncoder = new GifEncoder(stm, 120, loopmode ? -1 : 0, EGifFmt.Default, colors)) {
					for (int i=0; i<frames.Count; ++i) {
						var f = frames[i];
						// Each frame except the last uses the encoder's default delay, and the
						// last one is held for 3000.
						gifEncoder.AddFrame(f,i==frames.Count-1 ? 3000 : -1);
					}
				}
				return stm.ToArray();
			}
		}
		public static byte[] ToGIF(this IEnumerable<BitmapSource> frames) {
			var encoder = new GifBitmapEncoder { };
			frames.ForEach(f => encoder.Frames.Add(BitmapFrame.Create(f)));
			using (var stm = new System.IO.MemoryStream()) {
				encoder.Save(stm);
				return stm.ToArray();
			}
		}

		public static byte[] ToJPEG(this BitmapSource input) {
			var encoder = new JpegBitmapEncoder { };
			encoder.Frames.Add(BitmapFrame.Create(input));
			using (var stm = new System.IO.MemoryStream()) {
				encoder.Save(stm);
				return stm.ToArray();
			}
		}
		public static byte[] ToPNG(this BitmapSource input) {
			var encoder = new PngBitmapEncoder { };
			encoder.Frames.Add(BitmapFrame.Create(input));
			using (var stm = new System.IO.MemoryStream()) {
				encoder.Save(stm);
				return stm.ToArray();
			}
		}

		// Convert the given bitmap to grayscale, preserving original alpha channel.
		public static unsafe BitmapSource ToGrayScale(this BitmapSource input) {
			if (input == null)
				return null;
			if (input.Format != PixelFormats.Bgra32)
				input = new FormatConvertedBitmap(input, PixelFormats.Bgra32, null, 0.5);
			var writable = new WriteableBitmap(input);
			writable.Lock();
			int width = writable.PixelWidth;
			int height = writable.PixelHeight;

			for (int y = 0; y < height; ++y) {
				// We're directly manipulating bits of ints rather than manipulating bits of bytes.
				uint* pixels32 = (uint*)((int*)writable.BackBuffer + y * writable.BackBufferStride / 4);
				for (int x = 0; x < width; ++x) {
					uint p = *pixels32;
					uint A = p >> 24;
					// The weights add up to 1.0, so the grey level stays within 0..255; each term
					// is truncated before the terms are summed.
					uint R = (uint)((0.300) * ((p>>16)&0xff));
					uint G = (uint)((0.400) * ((p>>8)&0xff));
					uint B = (uint)((0.300) * ((p>>0)&0xff));
					p = R+B+G;
					*pixels32 = (A<<24)+(p<<16)+(p<<8)+p;
					pixels32++;
				}
			}

			writable.Unlock();
			writable.Freeze();
			return writable;
		}
	}
}
