using System;
using System.IO;
using System.IO.Compression;

namespace Locking
{
	/// <summary>
	/// Additions of this library to the shared DataLib: request framing at a chosen compression level.
	/// </summary>
	internal static partial class DataLib
	{
		/// <summary>
		/// Compression level of a framed request; the values are those of System.IO.Compression.CompressionLevel.
		/// </summary>
		public enum LEVEL
		{
			Optimal = 0,
			Fastest = 1,
			NoCompression = 2,
		}

		/// <summary>
		/// Frames a request as EncodeC does (client sign, version 2, file time, Deflate), compressed at the given
		/// LEVEL. Null or empty data goes out unframed.
		/// </summary>
		public static byte[] EncodeC(this byte[] data, int level)
		{
			if (data.IsNullOrEmpty())
				return data;
			using (var stream = new MemoryStream())
			{
				stream.Write(ClientSign.ToB(), 0, 4);
				stream.Write(((UInt16)2).ToB(), 0, 2);
				stream.Write(DateTime.Now.ToFileTime().ToB(), 0, 8);
				using (var compressor = new DeflateStream(stream, (CompressionLevel)level, true))
					compressor.Write(data, 0, data.Length);
				return stream.ToArray();
			}
		}
	}
}
