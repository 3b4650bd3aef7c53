namespace Flux.OpenGL {
	// OpenGL and WGL constants, with the values of the OpenGL headers.

	public enum EBufferTarget : uint {
		ArrayBuffer = 0x8892,
		ElementArrayBuffer = 0x8893,
		UniformBuffer = 0x8A11,
	}

	public enum EBufferUsageHint : uint {
		StreamDraw = 0x88E0,
		StaticDraw = 0x88E4,
		DynamicDraw = 0x88E8,
	}

	public enum EVertexAttribPointer : uint {
		Byte = 0x1400,
		UnsignedByte = 0x1401,
		Short = 0x1402,
		UnsignedShort = 0x1403,
		Int = 0x1404,
		UnsignedInt = 0x1405,
		Float = 0x1406,
		Double = 0x140A,
		HalfFloat = 0x140B,
	}

	public enum EBeginMode : uint {
		Points = 0,
		Lines = 1,
		LineLoop = 2,
		LineStrip = 3,
		Triangles = 4,
		TriangleStrip = 5,
		TriangleFan = 6,
		Quads = 7,
		QuadStrip = 8,
		Polygon = 9,
		LinesAdjacency = 0xA,
		LineStripAdjacency = 0xB,
		TrianglesAdjacency = 0xC,
		TriangleStripAdjacency = 0xD,
		Patches = 0xE,
	}

	public enum EPixelFormat : uint {
		DepthComponent = 0x1902,
		Red = 0x1903,
		Rgb = 0x1907,
		Rgba = 0x1908,
		Bgr = 0x80E0,
		Bgra = 0x80E1,
	}

	public enum EPixelType : uint {
		UnsignedByte = 0x1401,
		Float = 0x1406,
	}

	public enum EPixelInternalFormat : uint {
		Red = 0x1903,
		Rgb = 0x1907,
		Rgba = 0x1908,
	}

	public enum EPixelStoreParam : uint {
		UnpackAlignment = 0x0CF5,
		PackAlignment = 0x0D05,
	}

	public enum ETexUnit : int {
		Texture0 = 0x84C0,
		Texture1 = 0x84C1,
		Texture2 = 0x84C2,
		Texture3 = 0x84C3,
	}

	public enum EProgramParam : uint {
		DeleteStatus = 0x8B80,
		LinkStatus = 0x8B82,
		ValidateStatus = 0x8B83,
		InfoLogLength = 0x8B84,
	}

	public enum EBlendFactor : uint {
		Zero = 0,
		One = 1,
		SrcAlpha = 0x0302,
		OneMinusSrcAlpha = 0x0303,
	}

	public enum EFrameBufferStatus : uint {
		Complete = 0x8CD5,
	}

	public enum EDrawBuffer : uint {
		None = 0,
		Front = 0x0404,
		Back = 0x0405,
		ColorAttachment0 = 0x8CE0,
	}

	/// <summary>Attributes of wglCreateContextAttribsARB.</summary>
	public enum ERenderAttrib : int {
		MajorVersion = 0x2091,
		MinorVersion = 0x2092,
		Flags = 0x2094,
		Profile = 0x9126,
	}

	public enum ERenderAttribFlags : int {
		Debug = 0x0001,
		ForwardCompatible = 0x0002,
	}

	public enum ERenderProfile : int {
		Core_Profile = 0x0001,
		Compatibility_Profile = 0x0002,
	}

	/// <summary>Texture filters.</summary>
	public enum EBilin : int {
		Nearest = 0x2600,
		Linear = 0x2601,
	}

	/// <summary>Values for texture parameters (passed as int).</summary>
	public static class EParamValue {
		public const int Nearest = 0x2600;
		public const int Linear = 0x2601;
		public const int Repeat = 0x2901;
		public const int ClampToEdge = 0x812F;
	}
}
