using System.IO.Compression;

namespace Dradetor
{
	public static partial class PEngine
	{
		/// <summary>
		/// The geometry sections of a saved Flux part (a zip): its drawing entities, its part
		/// attributes and its tool paths (cut tech); each null when the part has none.
		/// </summary>
		static (Stream? entities, Stream? attributes, Stream? toolpaths) SplitGeometryStreams(this Stream stm)
		{
			using var zip = new ZipArchive(stm, ZipArchiveMode.Read, true);
			Stream? Get(string name) => zip.GetData(name) is { } data ? new MemoryStream(data) : null;
			return (Get("Data\\Dwg"), Get("Data\\Info"), Get("Data\\CutTech"));
		}
	}
}
