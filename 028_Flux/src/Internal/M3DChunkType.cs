namespace Flux.Internal {
	/// <summary>Block types of the U3D file format (ECMA-363).</summary>
	internal static class M3DChunkType {
		public const uint FILE_HEADER = 0x00443355;
		public const uint PRIORITY_UPDATE = 0xFFFFFFF2;
		public const uint MODIFIER_CHAIN = 0xFFFFFF14;
		public const uint GROUP_NODE = 0xFFFFFF21;
		public const uint MODEL_NODE = 0xFFFFFF22;
		public const uint LIGHT_NODE = 0xFFFFFF23;
		public const uint VIEW_NODE = 0xFFFFFF24;
		public const uint CLOD_MESH_DECLARATION = 0xFFFFFF31;
		public const uint CLOD_BASE_MESH_CONTINUATION = 0xFFFFFF3B;
		public const uint SHADING_MODIFIER = 0xFFFFFF45;
		public const uint LIGHT_RESOURCE = 0xFFFFFF51;
		public const uint VIEW_RESOURCE = 0xFFFFFF52;
		public const uint LIT_TEXTURE_SHADER = 0xFFFFFF53;
		public const uint MATERIAL_RESOURCE = 0xFFFFFF54;
	}
}
