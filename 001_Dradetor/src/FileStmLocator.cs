/*
 * Maps prefixed names onto files under a base directory by replacing the prefix with the directory
 * path, for opening, listing and timestamp queries. Setting SpecificFile narrows Open to names
 * ending with that file name and switches Enum off, while GetTime ignores it.
 */
using System;
using SIO=System.IO;
using System.Collections.Generic;
using System.Linq;
using BA=Dradetor.BA; using PX=Dradetor.PX;

namespace Dradetor {

  public class FileStmLocator : IStmLocator {

    public FileStmLocator(string prefix, string basedir) {
      mPrefix=prefix; mBaseDir=basedir;
      // The trailing separator makes the prefix replacement and the Substring in Enum line up.
      if (!mBaseDir.EndsWith(PX.DirChar)) mBaseDir+=PX.DirChar;
    }

    public int Priority { get=>mPriority; set=>mPriority=value; }
    public string Prefix { get => mPrefix; }
    public void Dispose() { }

    public string SpecificFile { set => mSpecificFile=value; }
    public IList<string> Enum(string spec) {
      if (!spec.StartsWith(mPrefix) || mSpecificFile!=null) return null;
      spec = mBaseDir + spec.Substring(mPrefix.Length);
      string dir = SIO.Path.GetDirectoryName(spec);
      spec = SIO.Path.GetFileName(spec);
      // Only the file-name part may hold wildcards, and the search is not recursive. Full paths
      // are turned back into prefixed names by cutting off the base directory.
      return SIO.Directory.GetFiles(dir, spec, SIO.SearchOption.TopDirectoryOnly)
        .Select(a => mPrefix + a.Substring(mBaseDir.Length))
        .ToList();
    }
    public SIO.Stream Open(string name, SIO.FileAccess access) {
      if (!name.StartsWith(mPrefix)) return null;
      if (mSpecificFile!=null && !name.EndsWith(mSpecificFile,StringComparison.OrdinalIgnoreCase)) 
        return null;

      string full = mBaseDir + name.Substring(mPrefix.Length);
      if (access==SIO.FileAccess.Write) {
        SIO.Directory.CreateDirectory(SIO.Path.GetDirectoryName(full));
        // Write access creates missing directories and creates or truncates the file. Any other
        // access mode checks that the file exists and opens it for reading.
        return new SIO.FileStream(full, SIO.FileMode.Create, SIO.FileAccess.Write, SIO.FileShare.ReadWrite);
      } else {
        if (!SIO.File.Exists(full)) return null;
        return PX.OpenRead(full);
      }
    }
    public DateTime? GetTime(string name) {
      if (!name.StartsWith(mPrefix)) return null;
      var f = new SIO.FileInfo(mBaseDir+name.Substring(mPrefix.Length));
      if (!f.Exists) return null;
      return f.LastWriteTime;
    }

    string mSpecificFile = null;
    private readonly string mPrefix;
    private readonly string mBaseDir;
    private int mPriority = 20;

  } 
}
