// Stand-in for WPF's PresentationCore, for Mono only (see Media.cs): the bitmap members the engine calls to turn its
// pictures (Flux.Base's Figure) into PNG data, as the fold program embeds them: a WriteableBitmap filled through its
// back buffer, image drawings a RenderTargetBitmap scales, and a PngBitmapEncoder that writes 8-bit RGBA PNG files
// (one IDAT chunk, zlib-wrapped deflate, no row filter).
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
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
		/// <summary>Writes the first frame.</summary>
		public override void Save(Stream stream) {
			var frame = Frames[0];
			var raw = new MemoryStream();
			for (int y = 0; y < frame.Height; y++) {
				raw.WriteByte(0);
				for (int x = 0; x < frame.Width; x++) {
					uint p = frame.Pixels[y * frame.Width + x];
					raw.Write(new[] { (byte)(p >> 16), (byte)(p >> 8), (byte)p, (byte)(p >> 24) }, 0, 4);
				}
			}
			var data = raw.ToArray();
			var z = new MemoryStream();
			z.WriteByte(0x78);
			z.WriteByte(0x01);
			using (var d = new DeflateStream(z, CompressionMode.Compress, true))
				d.Write(data, 0, data.Length);
			uint s1 = 1, s2 = 0;
			foreach (var b in data) {
				s1 = (s1 + b) % 65521;
				s2 = (s2 + s1) % 65521;
			}
			WriteBE(z, s2 << 16 | s1);

			stream.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
			var head = new MemoryStream();
			WriteBE(head, (uint)frame.Width);
			WriteBE(head, (uint)frame.Height);
			head.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5);
			Chunk(stream, "IHDR", head.ToArray());
			Chunk(stream, "IDAT", z.ToArray());
			Chunk(stream, "IEND", new byte[0]);
		}

		static void Chunk(Stream stream, string type, byte[] data) {
			var body = new byte[4 + data.Length];
			for (int i = 0; i < 4; i++)
				body[i] = (byte)type[i];
			Buffer.BlockCopy(data, 0, body, 4, data.Length);
			WriteBE(stream, (uint)data.Length);
			stream.Write(body, 0, body.Length);
			uint crc = 0xFFFFFFFF;
			foreach (var b in body) {
				crc ^= b;
				for (int k = 0; k < 8; k++)
					crc = (crc & 1) != 0 ? 0xEDB88320 ^ crc >> 1 : crc >> 1;
			}
			WriteBE(stream, ~crc);
		}

		static void WriteBE(Stream stream, uint v) => stream.Write(new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v }, 0, 4);
	}
}
