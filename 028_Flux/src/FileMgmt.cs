/*
 * Maps prefixed virtual names to streams from three sources: a directory on disk, compressed
 * assembly resources and a zip archive. Each locator answers only for names that start with its
 * prefix and returns null for any other name. The disk and zip locators read a redirect.map
 * through ReadRedirectionMap and use it when a direct lookup fails. The zip locator opens its
 * archive on first use and keeps it until Dispose. AList wraps a List, raising Changed for each
 * affected index and Modified once for each mutating call.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Flux;

namespace Flux
{
  /// <summary>
  /// Serves files under mBaseDir. For example, prefix ':/data/' and basedir 'C:\x' turn
  /// ':/data/a/b.txt' into 'C:/x/a/b.txt'.
  /// </summary>
  public class FileStmLocator : IStmLocator
  {
    /// <summary>
    /// When true, Open returns null for write access; reads still work.
    /// </summary>
    public bool ReadOnly;
    string mSpecificFile;   // Used when reading from Downloads and one file is downloaded.
    Dictionary<string,string> mRemap;
    string mPrefix, mBaseDir;
    int mPriority = 20;

    public FileStmLocator(string prefix, string basedir)
    {
      mPrefix = prefix;
      mBaseDir = basedir;
      // Backslashes become '/' and a trailing '/' is added, so a name with its prefix stripped can
      // be appended directly.
      mBaseDir = mBaseDir.Replace('\\', '/');
      if (!mBaseDir.EndsWith("/")) mBaseDir += "/";
      // mRemap is still null during this Open, so the lookup cannot fall back to the map. A
      // missing map file gives an empty dictionary.
      mRemap = ZipStmLocator.ReadRedirectionMap(Open(prefix+"redirect.map", FileAccess.Read));
    }

    public override string ToString() { return "FileStmLocator " + Prefix; }
    public int Priority { get { return mPriority; } set { mPriority = value; } }
    public string Prefix { get { return mPrefix; } }
    public void Dispose() {}
    /// <summary>This is the specific file in the resource to read.
    /// Used in the Downloads folder.</summary>
    public string SpecificFile { set { mSpecificFile = value; } }
    public IEnumerable<string> EnumFiles(string folder)
    {
      // Returns nothing when a SpecificFile is set, and also for folders outside the prefix.
      if (folder.StartsWith(mPrefix) && mSpecificFile == null)
      {
        folder = mBaseDir + folder.Substring(mPrefix.Length);
        if (!Directory.Exists(folder)) yield break;
        string[] fn = null;
        // IO errors are swallowed and give an empty result.
        try {
          fn = Directory.GetFiles(folder, "*.*", SearchOption.TopDirectoryOnly);
        }
        catch {}
        // Each result is mBaseDir plus the part after the base directory, so it is a disk path
        // rather than a prefixed name.
        if (fn != null) foreach (string f in fn)
          yield return mBaseDir + f.Substring(mBaseDir.Length);  
      }
    }
    public IList<string> EnumFolders(string folder)
    {
      // Answers only for the prefix root itself. For example, 'C:/x/sub' comes back as
      // ':/data/sub', with no trailing slash.
      if (folder != mPrefix || mSpecificFile != null) return null;
      
      try {
        return Directory.GetDirectories(mBaseDir)
            .Select(a => mPrefix + a.Substring(mBaseDir.Length)).ToList();
      } catch {}
      return null;
    }
    public Stream Open(string name, FileAccess access)
    {
      if (!name.StartsWith(mPrefix)) return null;
      // With SpecificFile set, only names that end in it are served, tested with EndsWithIC.
      if (mSpecificFile != null && !name.EndsWithIC(mSpecificFile)) return null;
      string fn = (mBaseDir + name.Substring(mPrefix.Length)).Replace('\\', '/');
      // Writing creates any missing directories and replaces an existing file. It never consults
      // the remap.
      if (access == FileAccess.Write)
      {
        if (ReadOnly) return null;
        string dir = Path.GetDirectoryName(fn);
        Directory.CreateDirectory(dir);
        
        return new FileStream(fn, FileMode.Create, FileAccess.Write);
      }
      // The remap applies only to reads whose direct path is not a file. Keys are prefix-stripped
      // names, matched ignoring case, and values are relative to mBaseDir.
      if (!fn.IsFile() && mRemap != null)
      {
        if (mRemap.TryGetValue(name.Substring(mPrefix.Length), out string fn1))
          fn = mBaseDir + fn1;
      }
      if (!fn.IsFile()) return null;
      return System.IO.File.OpenRead(fn);
    }
    public DateTime? GetTime(string name)
    {
      // Applies neither the remap nor SpecificFile; returns local last-write time, or null if the
      // file is missing.
      if (!name.StartsWith(mPrefix)) return null;
      string fn = mBaseDir + name.Substring(mPrefix.Length);
      var fi = new FileInfo(fn);
      if (!fi.Exists) return null;
      return fi.LastWriteTime;
    }
  }

  /// <summary>We need a way to map from a filename to a stream.
  /// The mapping sometimes has to be dynamic, so there is no a priori way to register 'all' file names, etc.</summary>
  public class ResStmLocator : IStmLocator
  {
    Assembly mAssy;
    string mPrefix;

    public ResStmLocator(Assembly assy, string prefix)
    {
      mAssy = assy;
      mPrefix = prefix;
    }
    public int Priority { get { return 20; } }
    public string Prefix { get { return mPrefix; } }
    public void Dispose() {}
    /// <summary>
    /// Resources cannot be listed: EnumFiles gives BA.NoStrings and EnumFolders gives null.
    /// </summary>
    public IEnumerable<string> EnumFiles(string spec)
    {
      return BA.NoStrings;
    }
    public IList<string> EnumFolders(string spec)
    {
      return null;
    }
    public Stream Open(string name, FileAccess access)
    {
      if (!name.StartsWith(mPrefix) || access != FileAccess.Read) return null;
      // For example, with prefix ':/res/', the name ':/res/img/a.png' maps to the resource
      // 'Flux.Res.img.a.png.z'.
      string orgname = "Flux.Res." + name.Substring(mPrefix.Length).Replace('\\', '.').Replace('/', '.') + ".z";
      using (Stream strm = mAssy.GetManifestResourceStream(orgname))
      {
        if (strm == null) return null;
        // The resource starts with the uncompressed length, read with ReadInt32, followed by a
        // deflate body.
        var origsize = strm.ReadInt32();
        var cstrm = new DeflateStream(strm, CompressionMode.Decompress);
        // The body is inflated fully into memory, so the using block can dispose the resource
        // stream while the caller keeps the MemoryStream.
        var vals = cstrm.ReadBytes(origsize);
        return new MemoryStream(vals);
      }
    }

    // Since the resources are from an application, pretend these are old.
    public DateTime? GetTime(string name)
    {
      // Returns the same fixed value for every name, even names outside the prefix.
      return new DateTime(2016,1,1);
    }
  }

  /// <summary>This implements a file locator that is based on an internal zip file.</summary> 
  public sealed class ZipStmLocator : IStmLocator, IDisposable
  {    
    Dictionary<string, string> mRemap;  // file you want to new file you need
    string mPrefix;                       // examples: ':/res/'
    string mZPrefix;                      // prefix in zip file system
    string mZipFile;
    ZipArchive mArchive;
    int mPriority = 10;

    /// <summary>Normal construction. Basedir can be the root of the archive anywhere within it.</summary>
    public ZipStmLocator(string prefix, string zipfile)
    {
      mPrefix = prefix;
      mZPrefix = "";
      mZipFile = zipfile;
      // This Open opens the archive from mZipFile, so an unreadable zip throws during
      // construction. mRemap is still null inside that call.
      mRemap = ReadRedirectionMap(Open(prefix+"redirect.map", FileAccess.Read));
    }
    /// <summary>
    /// Wraps an archive that is already open, rooted at zprefix within it, with priority 1 and no
    /// redirect map. Dispose will dispose this archive.
    /// </summary>
    public ZipStmLocator(string prefix, ZipArchive zar, string zprefix)
    {
      mPrefix = prefix;
      mArchive = zar;
      mZPrefix = zprefix;
      mPriority = 1;
    }
    public override string ToString() { return "ZipStmLocator " + mPrefix; }
    /// <summary>
    /// Parses lines of the form 'from|to' into a dictionary that ignores case, trimming both sides;
    /// for example, ' a.png | b.png ' maps a.png to b.png. Lines without exactly one '|' are
    /// skipped, later duplicates overwrite earlier ones, the stream is disposed, and null gives an
    /// empty map.
    /// </summary>
    internal static Dictionary<string,string> ReadRedirectionMap(Stream stm)
    {
      var map = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
      if (stm != null)
      {
        using (StreamReader rdr = new StreamReader(stm))
        {
          while (true)
          {
            var line = rdr.ReadLine();
            if (line == null) break;
            var kv = line.Split('|');
            if (kv.Length == 2)
              map[kv[0].Trim()] = kv[1].Trim();
          }
        }
        stm.Dispose();
      }
      return map;
    }

     #region IFileLocator
    public int Priority { get { return mPriority; } set { mPriority = value; } }
    public string Prefix { get { return mPrefix; } }
    public IEnumerable<string> EnumFiles(string spec)
    {
      if (spec.StartsWith(mPrefix))
      {
        // The HashSet removes duplicate names before anything is yielded.
        var files = new HashSet<string>();
        if (mArchive == null)
          mArchive = new ZipArchive(File.OpenRead(mZipFile));
        string subdir = spec.Substring(mPrefix.Length);
        if (subdir.Length > 0 && !subdir.EndsWith('/'))
          subdir += "/";
        int len = subdir.Length;

        // pfx is where the child name starts inside an entry. For example, with an empty mZPrefix
        // and spec ':/res/img', subdir is 'img/' and pfx is 4, so the entry 'img/a.png' gives
        // 'a.png' and then ':/res/img/a.png'.
        int pfx = mZPrefix.Length + (len > 1 ? len : 0);
        // We can't use entry.GetFolder... Starts with because there is no way to distinguish
        // between a root subdirectory, and a Zero sized entry because of a non-standard, idiosyncratic
        // storage of directories.
        foreach (var entry in mArchive.Entries)
        {
          // At the prefix root, every entry's full name is added, nested ones included, and
          // mZPrefix is not checked.
          if (subdir.Length == 0)
          {
            files.Add(entry.FullName); continue;
          }
          // Entries whose names start with "Diags" skip the subfolder test and only need to start
          // with mZPrefix.
          if (entry.FullName.StartsWith("Diags"))
          {
            if (!entry.FullName.StartsWith(mZPrefix)) continue;
          }
          else if (!entry.FullName.StartsWith(mZPrefix) || !entry.FullName.StartsWith(mZPrefix + subdir) || entry.FullName == mZPrefix + subdir) continue;
          // A '/' after pfx means the entry is inside a deeper folder, such as 'img/sub/b.png',
          // and is skipped.
          int p = entry.FullName.IndexOf('/', pfx);
          if (p == -1)
            files.Add(entry.FullName.Substring(pfx));
        }
        foreach (var file in files)
        {
          yield return mPrefix + (len > 1 ? subdir : "") + file;
        }
      }
    }
    //@ return a list of subfolders with trailing '/' to this folder.
    public IList<string> EnumFolders(string spec)
    {
      if (!spec.StartsWith(mPrefix)) return null;
      var files = new HashSet<string>();
      if (mArchive == null)
        mArchive = new ZipArchive(File.OpenRead(mZipFile));

      // The result depends only on mZPrefix, not on what spec names after the prefix. For example,
      // the entries 'img/a.png' and 'img/b.png' give a single ':/res/img'.
      int pfx = mZPrefix.Length;
      // We can't use entry.GetFolder... Starts with because there is no way to distinguish
      // between a root subdirectory, and a Zero sized entry because of a non-standard, idiosyncratic
      // storage of directories.
      foreach (var entry in mArchive.Entries)
      {
        if (entry.FullName.StartsWith(mZPrefix))
        { 
          int p = entry.FullName.IndexOf('/', pfx);
          if (p != -1)
            files.Add(entry.FullName.Substring(pfx, p - pfx));
        }
      }
      return files.Select(a => mPrefix + a).ToList();
    }
    public Stream Open(string name, FileAccess access)
    {
      // Only read access is served, and the prefix is tested with StartsWithIC.
      if (!name.StartsWithIC(mPrefix) || access != FileAccess.Read) return null;
      if (mArchive == null)
        mArchive = new ZipArchive(File.OpenRead(mZipFile));
      // A trailing '(zip)' marker is dropped before lookup, so ':/res/a.txt(zip)' opens 'a.txt'.
      if (name.EndsWith("(zip)")) name = name.Substring(0, name.Length - 5);
      string orgname = mZPrefix + name.Substring(mPrefix.Length).Replace("\\", "/");
      var strm = mArchive.Open(orgname);
      // Only the file-based constructor loads a remap. The mapped value is used as the full entry
      // name, without mZPrefix.
      if (strm == null && mRemap != null)
      {
        if (mRemap.TryGetValue(name.Substring(mPrefix.Length), out string orgname1))
          strm = mArchive.Open(orgname1);
      }
      return strm;
    }
    public DateTime? GetTime(string name)
    {
      if (!name.StartsWithIC(mPrefix)) return null;
      name = mZPrefix + name.Substring(mPrefix.Length).Replace("\\", "/");
      // GetTime does not open the archive itself, so it needs an earlier Open or enumeration, or
      // the constructor that takes an archive.
      var entry = mArchive.GetEntry(name);
      if (entry == null)
      {
        // If the exact lookup fails, a linear EqualsIC scan is tried, and the warning is issued
        // once when only that scan finds the name.
        entry = mArchive.Entries.FirstOrDefault(a => a.FullName.EqualsIC(name));
        if (entry != null)
          BA.WarnOnce("ZipArchive.Open: case mismatch: {0}", name);
      }
      if (entry == null) return null;
      return entry.LastWriteTime.LocalDateTime;
    }
    public void Dispose()
    {
      // Clears the field so a later Open or enumeration reopens the archive from mZipFile; only
      // the file-based constructor sets mZipFile.
      if (mArchive != null)
      {
        mArchive.Dispose();
        mArchive = null;
      }
    }
    #endregion
  }


  /// <summary>
  /// List wrapper that reports changes by index: Changed carries Add or Remove with the index,
  /// IAListItem elements get AddedToList and RemovingFromList, and Modified fires once for each
  /// mutating call.
  /// </summary>
  public class AList<T> : IList<T>, IList, IReadOnlyList<T>
  {
    public event EventHandler<AListEventArgs> Changed;
    public event Action<object> Modified;
    readonly List<T> mList = new List<T>();

    public AList() {}
    public AList(AList<T> other)
    {
      AddRange(other);
    }

    #region Accessors
    public void Add(T item)
    {
      mList.Add(item);
      Added(mList.Count-1);
      Modified?.Invoke(this);
    }
    public void AddRange(IEnumerable<T> items)
    {
      // Events fire after the bulk add, one per new index. For example, adding 3 items to a list
      // of 2 fires Add for 2, 3 and 4, followed by a single Modified.
      int last = mList.Count;
      mList.AddRange(items);
      for (int i=last; i < mList.Count; i++)
        Added(i);
      Modified?.Invoke(this);
    }
    public void Clear()
    {
      if (mList.Count > 0)
      {
        // Removing fires from the last index down while the items are still present. An empty list
        // fires nothing.
        for (int i=mList.Count-1;i>=0;i--) Removing(i);
        mList.Clear();
        Modified?.Invoke(this);
      }
    }
    public bool Contains(T item) { return mList.Contains(item); }
    public void CopyTo(T[] array, int arrayIndex) { mList.CopyTo(array, arrayIndex); }
    public int Count { get { return mList.Count; } }
    public bool IsReadOnly { get { return false; } }
    public int IndexOf(T item) { return mList.IndexOf(item); }
    public void Insert(int index, T item)
    {
      mList.Insert(index, item); Added(index);Modified?.Invoke(this);
    }
    public bool Remove(T item)
    {
      // An item that is not found fires nothing and returns false.
      int idx = mList.IndexOf(item);
      if (idx != -1)
      {
        Removing(idx);
        mList.RemoveAt(idx);
        Modified?.Invoke(this);
        return true;
      }
      return false;
    }
    public void RemoveAt(int index)
    {
      Removing(index);mList.RemoveAt(index);Modified?.Invoke(this);
    }
    public T this[int index]
    {
      get { return mList[index]; }
      // Replacing is reported as Remove then Add at the same index, so the old item gets
      // RemovingFromList before the new one is stored.
      set { Removing(index); mList[index] = value; Added(index); Modified?.Invoke(this); }
    }
    public void SignUp(EventHandler<AListEventArgs> handler, bool enroll)
    {
      if (enroll) Changed += handler; else Changed -= handler;
    }
    void Added(int idx)
    {
      // Runs after the item is stored, so handlers can read it at idx.
      FireEvent(AListAction.Add, idx);
      if (mList[idx] is IAListItem item) item.AddedToList();
    }
    void Removing(int idx)
    {
      // Runs before removal, so handlers and the item still see it in the list.
      FireEvent(AListAction.Remove, idx);
      if (mList[idx] is IAListItem item) item.RemovingFromList();
    }

    public void AddRaw(object obj)
    {
      Add((T)obj);
    }

    public void CopyTo(Array array, int index)
    {
      foreach (T x in mList) array.SetValue(x, index++);
    }

    void FireEvent(AListAction act, int index)
    {
      Changed?.Invoke(this, new AListEventArgs(act, index));
    }
    #endregion
    public IEnumerator<T> GetEnumerator() { return mList.GetEnumerator(); }  
    System.Collections.IEnumerator
    System.Collections.IEnumerable.GetEnumerator() { return mList.GetEnumerator(); }

    /// <summary>
    /// For example, a list of 3 items with 2 handlers on Changed gives 'AList (count:3,
    /// watchers:2)'.
    /// </summary>
    public override string ToString()
    {
      string str = $"AList (count:{Count}";
      if (Changed != null)
      {
        int i = Changed.GetInvocationList().Length;
        str += $", watchers:{i}";
      }
      return str + ")";
    }

    #region IList
    public bool IsSynchronized { get { return false; } }
    public object SyncRoot { get { return mList; } }
    /// <summary>
    /// Casts to T and returns the index of the newly appended item.
    /// </summary>
    public int Add(object value)
    {
      Add((T)value); return Count-1;
    }
    public bool Contains(object value)
    {
      return Contains((T)value);
    }
    public int IndexOf(object value)
    {
      return IndexOf((T)value);
    }
    public void Insert(int index, object value)
    {
      Insert(index,(T)value);
    }
    public bool IsFixedSize { get { return false; } }
    public void Remove(object value)
    {
      Remove((T)value);
    }

    object IList.this[int index] { 
      get { return mList[index]; }
      set { mList[index] = (T)value; }
    }
    #endregion
  }
  /// <summary>
  /// Remove is sent while the item is still in the list, and Add after it has been stored.
  /// </summary>
  public class AListEventArgs : EventArgs
  {
    public readonly AListAction Action;
    public readonly int Index;
    public AListEventArgs(AListAction act, int index)
    {
      Action = act;
      Index = index;
    }
  }
}
