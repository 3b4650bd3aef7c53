/*
 * Resolves prefixed names against entries of a ZIP archive to report their modification times. It
 * ranks at priority 10 and offers no listing.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;

namespace Dradetor {

  public sealed partial class ZipStmLocator : IStmLocator, IDisposable {
    public ZipStmLocator(string prefix, string zipfile) {
      mPrefix = prefix; mZipFile = zipfile;
    }

    public int Priority => 10;
    public string Prefix => mPrefix;
    public IList<string> Enum(string spec) => null;

    public DateTime? GetTime(string name) {
      if (!name.StartsWith(mPrefix, StringComparison.OrdinalIgnoreCase)) return null;
      // For example, with prefix z: the name z:\dir\a.txt becomes the entry name dir/a.txt. An
      // exact lookup comes first, then a case-insensitive search that logs a warning.
      name = name.Substring(mPrefix.Length).Replace('\\', '/').TrimStart('/');
      var entry = mArchive.GetEntry(name);
      if (entry==null) {
        entry = mArchive.Entries
          .FirstOrDefault(a => a.FullName.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (entry!=null) 
          Debug.WarnOnce("ZipArchive.Open: case mismatch: {0}", name);
      }
      if (entry==null) return null;
      return entry.LastWriteTime.LocalDateTime;
    }

    /// <summary>
    /// Clearing the field makes a second Dispose do nothing.
    /// </summary>
    public void Dispose() {
      if (mArchive!=null) {
        mArchive.Dispose();
        mArchive = null;
      }
    }

    private readonly string mPrefix;
    private readonly string mZipFile;
    private ZipArchive mArchive;
  }
}
