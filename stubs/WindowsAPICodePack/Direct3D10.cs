// Stand-in for the DirectX library of the Windows API Code Pack (Microsoft.WindowsAPICodePack.DirectX), managed
// wrappers of Direct2D, Direct3D 10 and DXGI. Those are Windows-only native renderers that can't be had here, so this is
// a plain stand-in with the members the drawing code calls: a device's textures are blocks of BGRA memory that can be
// copied and mapped, and a render target drawing on a texture clears it to a colour but does not rasterize geometry.
// This file: the common base types, the DXGI types (Graphics) and the Direct3D 10 device and textures.
using System;
using System.Runtime.InteropServices;

namespace Microsoft.WindowsAPICodePack.DirectX
{
	/// <summary>Base of the wrapped objects.</summary>
	public abstract class DirectObject : IDisposable
	{
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing) { }
	}

	/// <summary>Base of the wrapped COM objects.</summary>
	public abstract class DirectUnknown : DirectObject
	{
		/// <summary>Another interface of the same object; a texture also is a DXGI surface.</summary>
		public T QueryInterface<T>() where T : DirectUnknown =>
			this as T ?? (typeof(T) == typeof(Graphics.Surface) && this is Direct3D10.Texture2D tex ? (T)(DirectUnknown)new Graphics.Surface(tex)
				: throw new InvalidCastException("No such interface: " + typeof(T).Name));
	}
}

namespace Microsoft.WindowsAPICodePack.DirectX.Controls
{
	// The drawing code imports this namespace (the library's host controls) but uses none of its types.
	internal static class NamespaceMarker { }
}

namespace Microsoft.WindowsAPICodePack.DirectX.Graphics
{
	public enum Format
	{
		Unknown = 0,
		R8G8B8A8UNorm = 28,
		B8G8R8A8UNorm = 87
	}

	public struct SampleDescription
	{
		public SampleDescription(uint count, uint quality)
		{
			Count = count;
			Quality = quality;
		}

		public uint Count { get; set; }
		public uint Quality { get; set; }
	}

	/// <summary>A display adapter; none is enumerated here, callers pass null for the default one.</summary>
	public sealed class Adapter { }

	/// <summary>The DXGI surface of a texture, which a Direct2D render target can draw on.</summary>
	public class Surface : DirectUnknown
	{
		internal readonly Direct3D10.Texture2D Texture;
		internal Surface(Direct3D10.Texture2D texture) { Texture = texture; }
	}
}

namespace Microsoft.WindowsAPICodePack.DirectX.Direct3D10
{
	using Microsoft.WindowsAPICodePack.DirectX.Graphics;

	public enum DriverType { Hardware, Reference, Null, Software, Warp }

	[Flags]
	public enum CreateDeviceOptions { None = 0, SingleThreaded = 0x1, Debug = 0x2, SupportBgra = 0x20 }

	public enum FeatureLevel { NinePointOne = 0x9100, NinePointTwo = 0x9200, NinePointThree = 0x9300, Ten = 0xa000, TenPointOne = 0xa100 }

	public enum Usage { Default, Immutable, Dynamic, Staging }

	[Flags]
	public enum BindingOptions { None = 0, ShaderResource = 0x8, RenderTarget = 0x20 }

	[Flags]
	public enum CpuAccessOptions { None = 0, Write = 0x10000, Read = 0x20000 }

	[Flags]
	public enum ResourceMiscellaneousOptions { None = 0, Shared = 0x2 }

	public enum Map { Read = 1, Write = 2, ReadWrite = 3, WriteDiscard = 4, WriteNoOverwrite = 5 }

	[Flags]
	public enum MapOptions { None = 0, DoNotWait = 0x100000 }

	public struct Texture2DDescription
	{
		public uint Width { get; set; }
		public uint Height { get; set; }
		public uint MipLevels { get; set; }
		public uint ArraySize { get; set; }
		public Format Format { get; set; }
		public SampleDescription SampleDescription { get; set; }
		public Usage Usage { get; set; }
		public BindingOptions BindingOptions { get; set; }
		public CpuAccessOptions CpuAccessOptions { get; set; }
		public ResourceMiscellaneousOptions MiscellaneousResourceOptions { get; set; }
	}

	public struct MappedTexture2D
	{
		public IntPtr Data { get; internal set; }
		public uint RowPitch { get; internal set; }
	}

	public class D3DDevice : DirectUnknown
	{
		internal D3DDevice() { }

		public static D3DDevice CreateDevice() => new D3DDevice1();

		/// <summary>A texture of 4 bytes a pixel, cleared to zero.</summary>
		public Texture2D CreateTexture2D(Texture2DDescription description) => new Texture2D(this, description);

		/// <summary>Copies the pixels of one texture into another of the same size.</summary>
		public void CopyResource(D3DResource destination, D3DResource source)
		{
			var dst = (Texture2D)destination;
			var src = (Texture2D)source;
			if (dst.Size != src.Size)
				throw new ArgumentException("The resources differ in size.");
			unsafe
			{
				Buffer.MemoryCopy((void*)src.Memory, (void*)dst.Memory, dst.Size, src.Size);
			}
		}
	}

	public class D3DDevice1 : D3DDevice
	{
		internal D3DDevice1() { }

		public static D3DDevice1 CreateDevice1(Adapter adapter, DriverType driverType, string softwareRasterizerLibrary, CreateDeviceOptions options, FeatureLevel featureLevel) =>
			new D3DDevice1();
	}

	public abstract class D3DResource : DirectUnknown
	{
		internal D3DResource(D3DDevice device) { Device = device; }
		public D3DDevice Device { get; }
	}

	public class Texture2D : D3DResource
	{
		internal IntPtr Memory;
		internal readonly long Size;

		internal Texture2D(D3DDevice device, Texture2DDescription description) : base(device)
		{
			Description = description;
			Size = (long)description.Width * description.Height * 4;
			Memory = Marshal.AllocHGlobal(new IntPtr(Math.Max(Size, 1)));
			unsafe
			{
				var p = (byte*)Memory;
				for (long i = 0; i < Size; i++)
					p[i] = 0;
			}
		}

		public Texture2DDescription Description { get; }

		/// <summary>The texture's memory, rows of Width × 4 bytes; the texture must allow CPU access.</summary>
		public MappedTexture2D Map(uint subresource, Map mapType, MapOptions mapOptions)
		{
			if (Memory == IntPtr.Zero)
				throw new ObjectDisposedException(nameof(Texture2D));
			if (Description.CpuAccessOptions == CpuAccessOptions.None)
				throw new InvalidOperationException("The texture was not created with CPU access.");
			return new MappedTexture2D { Data = Memory, RowPitch = Description.Width * 4 };
		}

		public void Unmap(uint subresource) { }

		protected override void Dispose(bool disposing)
		{
			if (Memory != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(Memory);
				Memory = IntPtr.Zero;
			}
		}

		~Texture2D() => Dispose(false);
	}
}
