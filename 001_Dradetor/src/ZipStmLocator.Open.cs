using System.IO.Compression;

namespace Dradetor {

  public sealed partial class ZipStmLocator {
    /// <summary>
    /// Opens an entry of the archive for reading: "prefix:dir/file" names the entry "dir/file"
    /// (backslashes count as slashes). The archive is opened on first use. Write access and names of
    /// other prefixes give null.
    /// </summary>
    public Stream Open(string name, FileAccess access) {
      if (access != FileAccess.Read || !name.StartsWith(mPrefix, StringComparison.OrdinalIgnoreCase)) return null;
      if (mArchive == null) {
        if (!File.Exists(mZipFile)) return null;
        mArchive = ZipFile.OpenRead(mZipFile);
      }
      var ename = name.Substring(mPrefix.Length).Replace('\\', '/').TrimStart('/');
      var entry = mArchive.GetEntry(ename)
        ?? mArchive.Entries.FirstOrDefault(a => a.FullName.Equals(ename, StringComparison.OrdinalIgnoreCase));
      if (entry == null) return null;
      var ms = new MemoryStream();
      using (var s = entry.Open()) s.CopyTo(ms);
      ms.Position = 0;
      return ms;
    }
  }
}
