// Stand-in for WPF's PresentationCore, for Mono only (see Media.cs): the bitmap members the engine calls to turn its
// pictures (Flux.Base's Figure) into PNG data, as the fold program embeds them: a WriteableBitmap filled through its
// back buffer, image drawings a RenderTargetBitmap scales, and a PngBitmapEncoder that writes PNG files through
// System.Drawing.
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace System.Windows.Media {
	public abstract class ImageSource { }

	public abstract class Drawing : DependencyObject { }

	public sealed class DrawingCollection : List<Drawing> {
		public new void Add(Drawing value) => base.Add(value);
	}

	public sealed class DrawingGroup : Drawing {
		public DrawingCollection Children { get; set; } = new DrawingCollection();
	}

	public sealed class ImageDrawing : Drawing {
		internal readonly Imaging.BitmapSource Source;
		internal readonly Rect Rect;
		public ImageDrawing(ImageSource imageSource, Rect rect) { Source = (Imaging.BitmapSource)imageSource; Rect = rect; }
	}

	public enum BitmapScalingMode { Unspecified = 0, LowQuality = 1, HighQuality = 2, Linear = 1, Fant = 2, NearestNeighbor = 3 }

	/// <summary>The scaling mode is a hint: the stand-in always takes the nearest pixel.</summary>
	public static class RenderOptions {
		public static void SetBitmapScalingMode(DependencyObject target, BitmapScalingMode bitmapScalingMode) { }
	}
}

namespace System.Windows.Media.Imaging {
	public sealed class BitmapPalette { }

	/// <summary>Pixels written through the back buffer (Bgra32 or Bgr24 rows) are taken in on Unlock.</summary>
	public sealed class WriteableBitmap : BitmapSource {
		readonly int mBytes;
		IntPtr mBuffer;

		public WriteableBitmap(int pixelWidth, int pixelHeight, double dpiX, double dpiY, PixelFormat pixelFormat, BitmapPalette palette) {
			Width = pixelWidth;
			Height = pixelHeight;
			Pixels = new uint[pixelWidth * pixelHeight];
			mBytes = pixelFormat.Bits / 8;
		}

		public IntPtr BackBuffer => mBuffer;
		public int BackBufferStride => (Width * mBytes + 3) / 4 * 4;

		public void Lock() {
			if (mBuffer == IntPtr.Zero)
				mBuffer = Marshal.AllocHGlobal(BackBufferStride * Height);
		}

		public void AddDirtyRect(Int32Rect dirtyRect) { }

		public void Unlock() {
			if (mBuffer == IntPtr.Zero)
				return;
			var row = new byte[BackBufferStride];
			for (int y = 0; y < Height; y++) {
				Marshal.Copy(IntPtr.Add(mBuffer, y * row.Length), row, 0, row.Length);
				for (int x = 0; x < Width; x++) {
					int i = x * mBytes;
					uint a = mBytes == 4 ? row[i + 3] : 255u;
					Pixels[y * Width + x] = a << 24 | (uint)row[i + 2] << 16 | (uint)row[i + 1] << 8 | row[i];
				}
			}
			Marshal.FreeHGlobal(mBuffer);
			mBuffer = IntPtr.Zero;
		}
	}

	public sealed class BitmapFrame : BitmapSource {
		public static BitmapFrame Create(BitmapSource source) =>
			new BitmapFrame { Width = source.Width, Height = source.Height, Pixels = source.Pixels };
	}

	public abstract class BitmapEncoder {
		public IList<BitmapFrame> Frames { get; set; } = new List<BitmapFrame>();

		public abstract void Save(Stream stream);
	}

	public sealed class PngBitmapEncoder : BitmapEncoder {
		/// <summary>Writes the first frame, through System.Drawing's PNG encoder.</summary>
		public override void Save(Stream stream) {
			var frame = Frames[0];
			using (var bmp = new System.Drawing.Bitmap(frame.Width, frame.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb)) {
				var bits = bmp.LockBits(new System.Drawing.Rectangle(0, 0, frame.Width, frame.Height), System.Drawing.Imaging.ImageLockMode.WriteOnly, bmp.PixelFormat);
				var row = new int[frame.Width];
				for (int y = 0; y < frame.Height; y++) {
					Buffer.BlockCopy(frame.Pixels, y * frame.Width * 4, row, 0, frame.Width * 4);
					Marshal.Copy(row, 0, IntPtr.Add(bits.Scan0, y * bits.Stride), frame.Width);
				}
				bmp.UnlockBits(bits);
				bmp.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
			}
		}
	}
}
