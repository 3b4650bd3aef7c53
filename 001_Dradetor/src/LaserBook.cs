using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Dradetor {
  using Aegis;

  public class LaserBook {

    //--------------------------------------------------------------------------------------------------
    #region LaserBook3 (203 .. 464)

    /// <summary> A <see cref="PageData"/> blob is the same as a PAGE object in an MDB book. We need to model the actual data that lives in the pages
    /// in order to handle data verification and line updates due to added features or hole details.
    /// </summary>
    public class PageData {
      private int mId;
      private int mMetal;
      private int mThk;
      private string mDesc;

      public string[] Header;
      public List<string[]> Data;

      public PageData() { }

      public PageData(int mtl, int thk, string[] info) {
        mMetal = mtl;
        mThk = thk;
        mDesc = info[3].Trim('"');
        Header = info;
        Data = null;
      }
      /// <summary> Gets/sets the page id field (also in <see cref="Header"/>)
      /// </summary>
      public int ID {
        get {
          if (mId == 0 && Header != null)
            int.TryParse(Header.Last(), out mId);
          return mId;
        }
        internal set {
          mId = value;
          if (Header != null)
            Header[4] = mId.ToString();
        }
      }
      /// <summary> Gets/sets the metal data (ID within Materials). Updates <see cref="Header"/> if present. </summary>
      public int Material {
        get => mMetal;
        set {
          if (mMetal == value)
            return;
          mMetal = value;
          if (Header != null)
            Header[0] = mMetal.ToString();
        }
      }
      /// <summary> The thickness in this page, in 10,000's of an inch (.030 == 300; 14 Ga (.0711") = 711).  </summary>
      public int Thickness {
        get => mThk;
        set {
          if (mThk == value)
            return;
          mThk = value;
          if (Header != null)
            Header[1] = (mThk / 10).ToString();
        }
      }
      /// <summary> The Custom name (and description of page). Updates <see cref="Header"/> if present. </summary>
      public string Desc {
        get => mDesc;
        set {
          if (mDesc == value)
            return;
          mDesc = value;
          if (Header != null)
            Header[3] = $"\"{mDesc}\"";
        }
      }
      /// <summary>Makes a copy of this page with all-new strings. </summary>
      /// <returns></returns>
      public PageData Copy() => new PageData(Material, Thickness, Header?.ToArray()) {
        Data = Data?.ToList()
      };
      /// <summary> (Develop/Verification) - checks other page against self to see if they're essentially the same page
      /// at what level. Not a guarantee they are tho, there could be hidden fields we don't mirror. </summary>
      public bool SameAs(PageData other) {
        // Compares only material, thickness and header fields 2 and 3; the Data rows are ignored.
        return Material == other.Material && Thickness == other.Thickness
          && Header[2] == other.Header[2] && Header[3] == other.Header[3];
      }

      public override string ToString() {
        if (!Desc.IsBlank())
          return $"{mMetal},{mThk},{Desc}";
        return $"{mMetal},{mThk}";
      }
    }

    public int MachineID;

    public List<string> Materials;

    private string mDbFile;

    private Dictionary<int, List<PageData>> Chapters;

    private HashSet<int> mModified = new HashSet<int>();

    /// <summary> For looking up old names like "Stainless" => Stainless Steel, "Steel" => Cold Rolled Steel 
    /// (These get swapped over internally by MetalCut-AM) </summary>
    private static Dictionary<string, string> sAltNames = new (StringComparer.OrdinalIgnoreCase) {
      ["Steel"] = "Cold Rolled Steel",
      ["Stainless"] = "Stainless Steel",
    };

    /// <summary> Scales the thickness of pages from .030 to 300, or .0711 to 711 for internal operations.  </summary>
    internal const float ThkScale = 10000f;

    public LaserBook(string metalin) {
      Materials = ReadMetals(metalin);
    }

    public LaserBook(List<string> mtls) {
      Materials = mtls;
    }

    private LaserBook() { }

    public bool ContainsDB(int idMC) => Chapters?.ContainsKey(idMC) == true;

    public IEnumerable<int> EnumMachines() => ((IEnumerable<int>)Chapters?.Keys) ?? [];

    public IEnumerable<(int ID, string Material, float Thickness)> EnumMaterials(int mcid = 0) {
      if (mcid == 0)
        mcid = MachineID;
      if (Chapters is null || !Chapters.TryGetValue(mcid, out var pages))
        return [];
      // Material IDs are 1-based, hence the -1. An ID outside the list throws.
      return pages.Select(p => (p.Material, Materials[p.Material - 1], p.Thickness / ThkScale)).Distinct();
    }

    /// <summary> Does the active page book have at least 1 page of material. </summary>
    public bool HasPage(int mtl) {
      if (Chapters is null || !Chapters.TryGetValue(MachineID, out var pages))
        return false;
      return pages.Any(x => x.Material == mtl);
    }

    /// <summary> Does the active page book have at least 1 page with given material AND thickness </summary>
    public bool HasPage(int mtl, float thick) {
      if (Chapters is null || !Chapters.TryGetValue(MachineID, out var pages))
        return false;
      // Rounds to the nearest unit, so 0.0711f times 10000 gives 711.
      var thk = (int)Math.Round(ThkScale * thick);
      return pages.Any(x => x.Material == mtl && x.Thickness == thk);
    }

    public bool HasPage(string mtl, float thick) {
      var mid = MtlID(mtl);
      if (mid == 0)
        return false;
      return HasPage(mid, thick);
    }

    /// <summary> Gets the ID of the given metal; 1-based, not 0-based. </summary>
    private int MtlID(string name) {
      var mtl = Materials.FindIndex(x => x.EqualsIC(name));
      // Falls back to the alternate name only when no direct match is found; returns 0 when
      // neither matches.
      if (mtl < 0 && sAltNames.TryGetValue(name, out var alt))
        return MtlID(alt);
      return mtl + 1;
    }

    /// <summary> Sync page-data and push changes to MetalCut's DB format. </summary>
    public void ApplyChanges(bool savemtls) {
      // Nothing is exported unless a machine was marked modified.
      if (mModified.IsBlank())
        return;

      // Save config so we have a backup before the new db's are loaded.
      File.Copy(Path.Combine(MCAM.Dir, "config.dat"), Path.Combine(MCAM.Dir, "config-px.dat"), true);

      if (savemtls && SaveMetals())
        Material.SaveAll();
      // MachineID is left at the last exported machine after this loop.
      foreach (var idx in mModified) {
        MachineID = idx;
        Save("export2.dat");
        MCAM.ExecApp("dbimport", "export2.dat");
      }
      MCAM.SaveConfig();
    }

    internal static void ExtractPageSummary(int idMC) {
      var lbook = MCAM.LoadLaserDB(idMC);
      var ufile =  $"Machine/{idMC}/pages.txt";
      lbook.SavePageSummary(PX.OpenWrite("home:"+ufile));
    }

    public void CancelChanges() => mModified.Clear();

    /// <summary> "Cleanup" the current MachineID's dat file by scanning for duplicate pages.
    /// <para>A list of pages, any page that has an earlier instance of itself is removed. Returns
    /// the total number of pages removed on cleanup.</para> </summary>
    public int Cleanup() {
      if (Chapters.IsBlank() || !Chapters.TryGetValue(MachineID, out var pages))
        return 0;
      var removed = 0;
      // Walks backwards so RemoveAt(i) never shifts an index still to be visited; the first
      // occurrence of each page is kept.
      for (var i = pages.Count - 1; i >= 1; i--) {
        var page = pages[i];
        for (var j = i - 1; j >= 0; j--) {
          var pref0 = pages[j];
          if (page.SameAs(pref0)) {
            pages.RemoveAt(i);
            removed++;
            break;
          }
        }
      }

      return removed;
    }

    public void Copy(string[] args, bool iMove = false) {
      if (args.Length < 2)
        return;
      if (Chapters is null || !Chapters.TryGetValue(MachineID, out var pages))
        return;

      var mtl1 = MtlID(args[0]);
      if (mtl1 == 0)
        return;
      // With three or more arguments the middle one is skipped, and only the two-argument form
      // acts below.
      var smtl = args.Length == 2 ? args[1] : args[2];
      var mtl2 = MtlID(smtl);
      if (mtl2 == 0)
        return;
      if (pages is null)
        return;

      if (args.Length == 2) {
        if (iMove) {
          pages.For(i => {
            var page = pages[i];
            if (page.Material == mtl1) {
              page.Material = mtl2;
              pages[i] = page;
            }
          });
        }else {
          var copy = pages.Where(x => x.Material == mtl1).Select(x => x.Copy()).ToArray();
          copy.For(i => copy[i].Material = mtl2);
          pages.AddRange(copy);
        }
        mModified.Add(MachineID);
      }
    }

    public List<PageRef> CopyTo(PageRef from, (int, int, float, string) to, bool iMove = false) {
      if (Chapters is null || !Chapters.TryGetValue(MachineID, out var pages))
        return null;

      var pgFrom = pages;
      var pref0 = pages.FirstOrDefault(x => x.ID == from.ID);
      if (pref0 is null) {
        //Can happen when previously remapped from can find the original id again
        var thk = (int)Math.Round(from.Thickness * ThkScale);
        pref0 = pages.FirstOrDefault(x => x.Material == from.Material && x.Thickness == thk && x.Desc.EqualsIC(from.Desc));
      }
      if (pref0 is null)
        return null;

      var mtl1 = pref0.Material;
      if (mtl1 <= 0)
        return null;
      var mtl2 = to.Item2;
      if (mtl2 <= 0)
        return null;

      List<PageRef> ret;

      if (to.Item1 != MachineID) {
        //We need to target a different chapter..
        var idx = MachineID;
        // Loading another machine may change MachineID, so it is restored afterwards. pages still
        // refers to the source chapter.
        MCAM.LoadMachine(this, to.Item1);
        if (!Chapters.TryGetValue(to.Item1, out pgFrom))
          return null;
        MachineID = idx;
      }
      ret = [];
      // New pages get IDs above the target chapter's current maximum. Max throws on an empty
      // chapter.
      var nextid = pgFrom.Max(x => x.ID);
      var list = new List<PageData>();
      //We support moving or copying pages in either of two ways..

      if (to.Item3 == 0) {
        if (iMove) {
          //Move the entire material, in place, (all pages with material) 
          //And, if from a different db, offload pages from our db too
          for (var i = pages.Count - 1; i >= 0; i--) {
            var page = pages[i];
            if (page.Material == mtl1) {
              page.Material = mtl2;
              // Pages get new IDs only when they leave for another chapter. Within the same
              // chapter they are edited in place and keep their ID.
              if (pages != pgFrom) {
                page.ID = ++nextid;
                pages.Remove(page);
                list.Add(page);
              }
              ret.Add(new PageRef(page));
            }
          }
          list.Reverse();
          ret.Reverse();
        } else { 
          //Copy all pages to the new material and return the list
          var copy = (from x in pages where x.Material == mtl1 select x.Copy()).ToArray();
          copy.For(i => { copy[i].Material = mtl2; copy[i].ID = ++nextid; });
          list.AddRange(copy);
          ret.AddRange(from page in copy select new PageRef(page));
        }
      } else if (iMove) {
        //Move the data as given, if different d-book, offload our
        pref0.Material   = mtl2;
        pref0.Thickness  = (int)Math.Round(to.Item3 * ThkScale);
        pref0.Desc       = to.Item4;
        if (pages != pgFrom) {
          pages.Remove(pref0);
          pref0.ID = ++nextid;
          list.Add(pref0);
        }
        ret.Add(new PageRef(pref0));
      }else {
        var pref1 = pref0.Copy();
        pref1.Material = mtl2;
        pref1.Thickness = (int)Math.Round(to.Item3 * ThkScale);
        pref1.Desc = to.Item4;
        pref1.ID = ++nextid;
        list.Add(pref1);
        ret.Add(new PageRef(pref1));
      }
      if (list.Count > 0) 
        pgFrom.AddRange(list);
      // The target chapter is marked modified, and the source chapter too when pages were moved
      // out of it.
      if (ret.Count > 0) {
        mModified.Add(to.Item1);
        if (iMove)
          mModified.Add(MachineID);
      }
      return ret;
    }
    
    public bool Remove(int pageid, bool all) {
      if (Chapters is null || !Chapters.TryGetValue(MachineID, out var pages))
        return false;
      var page = pages.FirstOrDefault(x => x.ID == pageid);
      if (page is null)
        return false;
      var found = false;
      // all=true removes every page sharing the found page's material, the found page included.
      if (all) {
        for (var i = pages.Count - 1; i >= 0; i--)
          if (page.Material == pages[i].Material) {
            pages.RemoveAt(i);
            found = true;
          }
      }else {
        found = pages.Remove(page);
      }
      if (found)
        mModified.Add(MachineID);
      return found;
    }

    public int FillPages(string[] materials) {
      if (Chapters is null || !Chapters.TryGetValue(MachineID, out var pages))
        return 0;
      // New page IDs start above the current maximum.
      var nextid = pages.Max(x => x.ID);
      var sel = new List<PageData>();
      foreach (var pattern in materials) {
        //Pattern is MTL, THK
        var parts = pattern.Split(',');
        if (parts.Length < 2)
          continue;
        var base1 = 0;
        var target = MtlID(parts[0]);
        if (target == 0)
          continue;
        var obj = 0;
        if (pages.Any(x => x.Material == target))
          base1 = target;
        // The source material falls back in order: the target itself, then "Steel", then
        // "Stainless" (through the alternate names), then the first page's material.
        if (base1 == 0 && pages.Any(x => x.Material == (obj = MtlID("Steel"))))
          base1 = obj;
        if (base1 == 0 && pages.Any(x => x.Material == (obj = MtlID("Stainless"))))
          base1 = obj;
        if (base1 == 0)
          base1 = pages.First().Material;
        if (float.TryParse(parts[1], out var thk)) {
          //We are either matching base, thickness exactly (paste into)
          //or pasting into base, with thickness converted/matched
          var thkAdj = (int)Math.Round(thk * ThkScale);
          //Get a page at the same material, that is closest to our thickness
          var idx = int.MaxValue;
          var page = -1;
          for (var p = 0; p < pages.Count; p++) {
            var pgspan = pages[p];
            if (pgspan.Material != base1)
              continue;
            if ((obj = Math.Abs(pgspan.Thickness - thkAdj)) < idx) {
              page = p;
              idx = obj;
            }
          }
          if (page < 0)
            continue;
          // Skipped when the target already has a page at exactly this thickness.
          if (base1 == target && idx == 0)
            continue;
          //Create a copy at new material, set new thickness
          var pgspan2 = pages[page].Copy();
          pgspan2.Material = target;
          pgspan2.Thickness = thkAdj;
          pgspan2.ID = ++nextid;
          sel.Add(pgspan2);
        }
      }
      pages.AddRange(sel);
      if (sel.Count > 0)
        mModified.Add(MachineID);
      return sel.Count;
    }

    public void Load(string dbfile) {
      var all = File.ReadAllLines(mDbFile = dbfile);
      MachineID = int.Parse(all[0].Trim());
      var page = new PageData();
      var list = new List<string>();
      for (var n = 0; n < all.Length; n++) {
        // Indentation depth by spaces: 3 starts a page header, 6 starts a data block, 9 is a data
        // row.
        var level = CountTabs(all[n]);
        switch (level) {
          case 3: {
              if (list.Count > 0) {
                page.Data.Add(list.ToArray());
                list.Clear();
              }
              // The first call receives the empty initial page, and AddPage ignores it because its
              // Data is null.
              AddPage(page);
              var split = all[n].TrimStart().Split(' ');
              if (split.IsBlank())
                break;
              var material = int.Parse(split[0]);
              // The header thickness is in thousandths; multiplying by 10 gives internal units,
              // e.g. 71.1 becomes 711.
              var thk = (int)(float.Parse(split[1]) * 10);
              page = new PageData(material, thk, split) {
                Data = new List<string[]>()
              };
              break;
            }
          case 6:
            if (list.Count > 0)
              page.Data.Add(list.ToArray());
            list.Clear();
            break;
          case 9:
            list.Add(all[n]);
            break;
        }
      }
      if (list.Count > 0)
        page.Data.Add(list.ToArray());
      AddPage(page);

      return;

      int CountTabs(string str) {
        if (str.IsBlank())
          return 0;
        var i = 0;
        // On an all-space line that is not blank this would run past the end; IsBlank is relied on
        // to catch it.
        while (str[i] == ' ')
          i++;
        return i;
      }
    }

    public void SavePageSummary(string path) {
      using var stm = BA.OpenWrite(path);
      SavePageSummary(stm);
    }

    public void SavePageSummary(Stream stm) {
      if (stm is null)
        return;
      using (stm) {
        if (!Chapters.TryGetValue(MachineID, out var pages))
          return;
        stm.WriteAllLines(pages.Select(p => $"{p.Material} {p.Thickness / ThkScale} {p.Header[3]} {p.Header.Last()}"));
      }
    }

    public bool Save(string name = null) {
      if (!Chapters.TryGetValue(MachineID, out var pages))
        return false;
      var list = new List<string> {
        $"{MachineID}",
        "",
        $"{pages.Count}"
      };
      foreach (var page in pages) {
        var hdr = page.Header;
        //Reflect page metal and thk - these are all bound to caches so
        //they must be synced for a file save
        hdr[0] = page.Material.ToString();
        hdr[1] = ((float)page.Thickness/10f).ToString();
        list.Add("   " + string.Join(" ", hdr));
        foreach (var row in page.Data) {
          list.Add($"      {row.Length}");
          list.AddRange(row);
        }
        // Every page is padded to at least three data blocks, writing a count of 0 for each
        // missing block.
        for (var i = page.Data.Count; i < 3; i++)
          list.Add($"      0");
      }
#pragma warning disable CA1416
      if (name.IsBlank())
        name = "export2.dat";
      File.WriteAllLines(Path.Combine(Path.GetDirectoryName(mDbFile), name), list);
#pragma warning restore CA1416

      return true;
    }

    private void AddPage(PageData page) {
      if (page.Data.IsBlank())
        return;
      if (Chapters is null)
        Chapters = new Dictionary<int, List<PageData>>();
      // Chapters receives pages only for the MachineID read from the file's first line.
      if (Chapters.Count == 0 || !Chapters.TryGetValue(MachineID, out var arr))
        arr = Chapters[MachineID] = [];
      arr.Add(page);
    }

    /// <summary> Load the METAL.IN file from MetalCut, extracting the list of material names.
    /// </summary>
    private static List<string> ReadMetals(string mtlfile) {
      var all = File.ReadAllLines(mtlfile);
      if (all.IsBlank())
        return [];
      //Parse all MTL lines, starting at 1
      return all.Skip(1)
        .Select(line => line.Split('=').Skip(1).FirstOrDefault().SplitCSV().FirstOrDefault()) // Mtl is the first name value
        .ToList();
    }

    /// <summary> Save new materials that came from MetalCut's METAL.IN file, which is updated independently.
    /// Uses "expmetal/impmetal" within MetalCut to sync the copies.
    /// </summary>
    internal static bool SaveMetals() {
      try {
        //Assume success for expmetal. Pull in the materials and see if we need more
        MCAM.ExecApp("expmetal");
        var minpath = Path.Combine(MCAM.Dir, "metal.in");
        if (!minpath.IsFile())
          return false;
        var lines = File.ReadAllLines(minpath).ToList();
        int.TryParse(lines[0].Split('=')[1], out var oldcount);
        var mtls = Material.MCAM;
        lines[0] = $"Count={mtls.Count}";
        // Appends only the materials beyond the count already present in metal.in, numbered from
        // 1.
        for (var i = oldcount; i < mtls.Count; i++)
          lines.Add($"{i+1}={mtls[i]},1,5,0");
        File.WriteAllLines(minpath, lines);
        MCAM.ExecApp("impmetal");
        return true;
      } catch {
        return false;
      }
    }

    #endregion

  }

}
