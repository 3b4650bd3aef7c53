namespace Flux.Hula
{
	public partial struct TessFace
	{
		/// <summary>Names of the usage flags in the upper-case API.</summary>
		public static class Usage
		{
			public const EUsed Tris = EUsed.Triangle;
			public const EUsed TriFans = EUsed.TriangleFan;
			public const EUsed Strips = EUsed.TriangleStrip;
		}
	}

	public partial struct Transform
	{
		/// <summary>Bits of Behavior: which parts of the transform are set.</summary>
		public static class Option
		{
			public const byte Origin = 0x01;
			public const byte Rotate = 0x02;
			public const byte Mirror = 0x04;
			public const byte Scale = 0x08;
			public const byte DiffScale = 0x10;
		}
	}
}
