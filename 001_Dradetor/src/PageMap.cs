using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Dradetor {
  //--------------------------------------------------------------------------------------------------
  /// <summary>
  /// Defines database setup as it was shoveled in from the legacy
  /// MetalCut and LaserCut-PC software.
  /// <para>Defines three taxonomical levels; Materials, Thickness, and Custom names.</para>
  /// <para>This structure is represented by machine/pagemap.txt. The root page will always have Children (at least the 2nd tier), which will
  /// have Page data to represent the file contents.</para>
  /// </summary>
  public class PageMap {
    /// <summary>
    /// Root holds one child per material; each material child holds one child per thickness (and
    /// optional RM) key.
    /// </summary>
    private List<PageMap> Children = new List<PageMap>();

    public string   Material;
    public float    Thickness;
    public string   RM;
    public PageRef  Page;

    /// <summary>
    /// Caches the last hit in mCurrent, so repeated lookups for the same material skip the list
    /// scan. The cache test ignores case, but the scan compares material names exactly.
    /// </summary>
    public PageMap Find(string mtl) {
      if (mCurrent is not null && mCurrent.Material.EqualsIC(mtl))
        return mCurrent;
      return mCurrent = Children.FirstOrDefault(x => x.Material == mtl);
    }

    /// <summary>
    /// A null rm matches any RM value; otherwise RM must match ignoring case. The result is cached
    /// the same way as the material lookup.
    /// </summary>
    public PageMap Find(float thk, string rm) {
      if (mCurrent is not null && mCurrent.Thickness.EQ(thk) && (rm is null || rm.EqualsIC(mCurrent.RM))) 
        return mCurrent;
      return mCurrent = Children.FirstOrDefault(x => x.Thickness.EQ(thk) && (rm is null || rm.EqualsIC(x.RM)));
    }

    //Other end of a "matched" page: find hows page we mapped and return ALL keys, walking the tree
    internal IEnumerable<PageMap> Find(PageRef pref) {
      foreach (var child in Children) {
        if (child.Page.ID == pref.ID)
          yield return child;
        foreach (var c in child.Find(pref))
          yield return c;
      }
    }

    public void Add(PageMap child) => Children.Add(child);

    private DateTime TStamp;
    private PageMap mCurrent;

    private static Dictionary<int, PageMap> sMapping = new Dictionary<int, PageMap>();

    /// <summary>
    /// Returns null when the file is missing or cannot be opened. A cached map is reused only while
    /// its stored file time equals the current one.
    /// </summary>
    public static PageMap GetFor(int mcid) {
      var ufile = $"Machine/{mcid}/pagemap.txt";
      Config.SyncLocal(ufile);
      var rpath = "home:" + ufile;

      //Get file, time compare cached page maps to avoid re-reading
      var tt = PX.GetTime(rpath);
      if (tt is null)
        return null; // no file exists, page map not created yet

      PageMap root = null;
      // The lock covers only the cache lookup and store. Two callers may both parse the file, and
      // the last one to finish wins the cache slot.
      lock (sMapping) {
        if (sMapping.TryGetValue(mcid, out root) && root.TStamp == tt)
          return root;
      }
      using var stm = PX.OpenRead(rpath);
      if (stm is null)
        return null;
      root = new PageMap{ TStamp = tt.Value };
      var lines = stm.ReadAllLines();
      PageMap child1 = null;
      foreach (var line in lines) {
        if (line.IsBlank())
          continue;
        var ln = line.Trim();
        var kv = ln.Split('=');
        if (kv.Length != 2)
          continue;
        // Lines without a leading space start a new material ("name=id"). Indented lines are
        // "thk[,rm]=material,thickness,desc,id" entries under the last material seen. An indented
        // line before any material line leaves child1 null.
        if (line[0] != ' ') {
          child1 = new PageMap{
            Material = kv[0],
            Page     = new PageRef(int.Parse(kv[1]), 0, "", 0)
          };
          root.Children.Add(child1);
        }else {
          var mtls = kv[0].Split(',');
          var data = kv[1].SplitCSV();
          var dref = new PageRef(int.Parse(data[0]), float.Parse(data[1]), data[2], int.Parse(data[3]));
          child1.Children.Add(new() {
            Material    = child1.Material,
            Thickness   = float.Parse(mtls[0], CultureInfo.InvariantCulture),
            RM          = mtls.Length > 1 ? mtls[1] : null,
            Page        = dref
          });
        }
      }
      lock (sMapping) {
        sMapping[mcid] = root;
      }
      return root;
    }

    internal void SaveFor(int mcid) {
      var lines = new List<string>();
      foreach (var child1 in Children) {
        lines.Add($"{child1.Material}={child1.Page.Material}");
        foreach (PageMap child in child1.Children) {
          // The field order here must match the PageRef constructor arguments that GetFor parses:
          // material, thickness, desc, id.
          object[] args = [ child.Page.Material, child.Page.Thickness, child.Page.Desc, child.Page.ID ];
          var thkText = child.Thickness.ToString(CultureInfo.InvariantCulture);
          object thk = child.RM is null ? thkText : $"{thkText},{child.RM}";
          lines.Add($" {thk}={args.ToCSV(",", "\"")}");
        }
      }
      var ufile = $"Machine/{mcid}/pagemap.txt";
      var stm = PX.OpenWrite("home:" + ufile);
      if (stm is not null) {
        stm.WriteAllLines(lines);
        var path = stm.GetFilename();
        stm.Dispose();
        // Keeps the in-memory stamp equal to the written file's time, so the next GetFor returns
        // this instance instead of re-reading.
        TStamp = PX.GetFileTime(path).GetValueOrDefault();
      }
      Config.Save(ufile);
      lock (sMapping) {
        sMapping[mcid] = this;
      }
    }

    internal static void Remove(int mcid) {
      var ufile = $"Machine/{mcid}/pagemap.txt";
      // The stream is opened only to resolve the real path, and is disposed before the delete.
      var stm = PX.OpenRead("home:" + ufile);
      if (stm is not null) {
        var path = stm.GetFilename();
        stm.Dispose();
        if (path.IsFile())
          path.DeletePath();
        Config.Sync();
      }
      lock(sMapping) {
        sMapping.Remove(mcid);
      }
    }

  }
}
