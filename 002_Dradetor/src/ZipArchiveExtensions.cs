/*
 * Helpers over ZipArchive for adding entries from bytes or a stream and reading entries back by
 * name. Open finds an entry even when separators or letter case differ, and GetData reads that
 * entry whole.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Dradetor;

public static partial class ZipArchiveExtensions
{
	// Open streams on an archive.
	public static ZipArchive OpenZip(this Stream stm, bool leaveopen = false)
	=>
	new(stm, ZipArchiveMode.Read, leaveopen);

	public static void AddEntry(this ZipArchive zar, string name, byte[] data)
	{
		using var stmOut = zar.CreateEntry(name, CompressionLevel.Optimal).Open();
		stmOut.Write(data, 0, data.Length);
	}

	public static void AddEntry(this ZipArchive zar, string name, Stream stmSrc)
	{
		ZipArchiveEntry arcEntry = zar.CreateEntry(name, CompressionLevel.Optimal);
		// The source stream is disposed here along with the entry stream, so callers cannot reuse
		// it afterwards.
		using (stmSrc)
		using (Stream stmOut = arcEntry.Open())
		{
			stmSrc.CopyTo(stmOut);
		}
	}

	public static void AddEntry(this ZipArchive zar, string name, byte[] data, DateTime dt)
	{
		ZipArchiveEntry arcEntry = zar.CreateEntry(name, CompressionLevel.Optimal);
		arcEntry.LastWriteTime = dt;
		using var stmOut = arcEntry.Open();
		stmOut.Write(data, 0, data.Length);
	}

	public static byte[] GetData(this ZipArchive zar, string name)
	{
		// A null archive or a missing entry gives null.
		if(zar==null) { return null; }
		using (var stm = zar.Open(name)) {
			if (stm != null) {
				// Length is the uncompressed size of the entry. A single Read may return fewer
				// bytes than that, so ReadBytes reads until the array is full.
				return stm.ReadBytes((int)stm.Length);
			}
		}
		return null;
	}

	public static Stream Open(this ZipArchive zar, string name)
	{
		// Lookup tries the exact name, then the name with backslashes turned into slashes, then a
		// case-insensitive match that calls BA.WarnOnce.
		ZipArchiveEntry zae = zar.GetEntry(name);
		if (zae == null)
		{ zae = zar.GetEntry(name = name.Replace('\\', '/')); }
		if (zae == null) {
			name = name.ToUpper();
			zae = zar.Entries.FirstOrDefault(a => a.FullName.Replace('\\', '/').ToUpper() == name);
			if (zae != null) { BA.WarnOnce("ZipArchive.Open: case mismatch: {0}", name); }
		}

		if(zae==null) { return null; }
		// The entry stream is wrapped with its uncompressed Length, which GetData uses to size its
		// buffer.
		return new ZipReadStream(zae.Open(), zae.Length);
	}
}
