using System.IO;
using System.IO.Compression;

namespace Flux;

public static class BZipArchiveExtensions
{
    public static void AddEntry(this ZipArchive zar, string name, byte[] data)
    {
        ZipArchiveEntry zae = zar.CreateEntry(name, CompressionLevel.Optimal);
        using (Stream s = zae.Open()) {
            s.Write(data, 0, data.Length);
        }
    }

    public static void AddEntry(this ZipArchive zar, string name, byte[] data, DateTime dt)
    {
        ZipArchiveEntry zae = zar.CreateEntry(name, CompressionLevel.Optimal);
        zae.LastWriteTime = dt;
        using (Stream s = zae.Open()) {
            s.Write(data, 0, data.Length);
        }
    }

    public static byte[] GetData(this ZipArchive zar, string name)
    {
        using (Stream s = zar.Open(name)) {
            if (s != null) {
                // Uses the entry length from ZipReadStream. A single Read may return fewer bytes,
                // so ReadBytes reads until the buffer is full.
                return s.ReadBytes((int)s.Length);
            }
        }
        return null;
    }

    /// <summary>Open file named <paramref name="name"/> in a ZipArchive.</summary>
    /// <remarks>ZipArchives are case-sensitive, so this rewlyl allows "./dir/file" == "dir/file".</remarks>
    public static Stream Open(this ZipArchive zar, string name)
    {
        ZipArchiveEntry zae = zar.GetEntry(name);
        if (zae == null) {
            // The fallback ignores case and slash direction. If more than one entry matches, the
            // first one is used.
            name = name.Replace('\\', '/').ToUpper();
            zae  = zar.Entries.FirstOrDefault(a => a.FullName.Replace('\\', '/').ToUpper() == name);
            if (zae != null)  // Complain for a cleaner programs
                BA.WarnOnce("ZipArchive.Open: case mismatch: {0}", name);
        }
        if (zae == null)
            return null;
        // We need to read the data from the stream accessor before closing the ZipArchive or it'll croak.
        return new ZipReadStream(zae.Open(), zae.Length);
    }
}
