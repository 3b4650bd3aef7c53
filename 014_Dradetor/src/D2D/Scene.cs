using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using Microsoft.WindowsAPICodePack.DirectX.Direct2D1;
using Microsoft.WindowsAPICodePack.DirectX.Direct3D10;
using Microsoft.WindowsAPICodePack.DirectX.Graphics;

using Matrix = System.Windows.Media.Matrix;
using PixelFormat = Microsoft.WindowsAPICodePack.DirectX.Direct2D1.PixelFormat;

namespace Dradetor.D2D
{
	/// <summary>
	/// An off-screen Direct2D scene: a Direct3D 10 texture (the buffer) with a Direct2D render target on
	/// its surface. A subclass draws in OnRender; the buffer's pixels are then copied into a WPF bitmap.
	/// </summary>
	abstract class Scene : IDisposable
	{
		protected Scene()
		{
			Factory = D2DFactory.CreateFactory(D2DFactoryType.MultiThreaded);
			mDevice = D3DDevice1.CreateDevice1(null, DriverType.Hardware, null, CreateDeviceOptions.SupportBgra, Microsoft.WindowsAPICodePack.DirectX.Direct3D10.FeatureLevel.Ten);
		}

		readonly D3DDevice1 mDevice;

		protected D2DFactory Factory { get; }

		/// <summary>The render target drawing on the buffer.</summary>
		protected RenderTarget RenderTarget { get; private set; }

		/// <summary>The texture drawn on; null until the first Resize.</summary>
		protected Texture2D mBuffer;

		public DpiF Dpi { get; protected set; } = new DpiF(96, 96);

		/// <summary>
		/// Makes the buffer the given size in device pixels (logical size at the scene's DPI). The same
		/// size keeps the buffer.
		/// </summary>
		protected void Resize(int width, int height)
		{
			uint w = (uint)Math.Max(1, Math.Round(width * Dpi.X / 96d));
			uint h = (uint)Math.Max(1, Math.Round(height * Dpi.Y / 96d));
			if (mBuffer != null && mBuffer.Description.Width == w && mBuffer.Description.Height == h)
				return;
			RenderTarget?.Dispose();
			mBuffer?.Dispose();
			mBuffer = mDevice.CreateTexture2D(new Texture2DDescription
			{
				Width = w,
				Height = h,
				MipLevels = 1,
				ArraySize = 1,
				Format = Format.B8G8R8A8UNorm,
				SampleDescription = new SampleDescription(1, 0),
				Usage = Usage.Default,
				BindingOptions = BindingOptions.RenderTarget | BindingOptions.ShaderResource,
			});
			RenderTarget = Factory.CreateGraphicsSurfaceRenderTarget(mBuffer.QueryInterface<Surface>(),
				new RenderTargetProperties(RenderTargetType.Default, new PixelFormat(Format.Unknown, AlphaMode.Premultiplied), Dpi.X, Dpi.Y, RenderTargetUsages.None, Microsoft.WindowsAPICodePack.DirectX.Direct2D1.FeatureLevel.Default));
		}

		/// <summary>Draws the scene into the buffer.</summary>
		public void Render() => OnRender();

		/// <summary>Draws the scene and copies it into the given bitmap.</summary>
		public void Render(WriteableBitmap bmp)
		{
			Render();
			if (mBuffer == null || bmp == null) return;
			using var copy = mBuffer.MakeCopy();
			copy.GPUToMemory(bmp);
		}

		/// <summary>Draws the scene into a new bitmap of the buffer's size.</summary>
		public WriteableBitmap RenderImage()
		{
			Render();
			if (mBuffer == null)
				return null;
			using var copy = mBuffer.MakeCopy();
			return copy.ToBitmap();
		}

		protected abstract void OnRender();

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!disposing) return;
			RenderTarget?.Dispose();
			mBuffer?.Dispose();
			mDevice.Dispose();
			Factory.Dispose();
		}
	}
}
