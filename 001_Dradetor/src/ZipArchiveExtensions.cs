/*
 * Stores an object in a new zip entry as the OBJSTREAM marker, the byte length, then the bytes
 * produced by AuWriter; a null object adds no entry.
 */
namespace Dradetor;


using System.IO.Compression;
using static StreamExtensions;

public static partial class ZipArchiveExtensions {
	const int OBJSTREAM = 0x4BDE08A1;

	public static void AddObject( this ZipArchive zar, string name, object obj) {
		if (obj == null) return;
		var entry = zar.CreateEntry(name);
		var bs = new AuWriter(obj).Save();
		using (var s = entry.Open()) {
			s.Write(OBJSTREAM);
			s.Write(bs.Data.Length);
			s.Write(bs.Data, 0, bs.Data.Length);
			}
		}
	}
