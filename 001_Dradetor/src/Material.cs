/*
 * Keeps the catalogue of materials and their raw materials, which is loaded and saved through one
 * ConfigDb of Materials. Lookups by name go through two case-insensitive dictionaries.
 * Material.Find and RawMaterial.Find build them on first use, from Name and AltNames. Add and the
 * AltNames setters update them only when they already exist, and ResetCache sets them back to null
 * so they are rebuilt. Calls that change data check Vault permissions first, and the Delete
 * methods remove matching sheets and remnants before removing the entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Dradetor
{
  /// <summary>
  /// Material with material raw materials
  /// </summary>
  public class Material : IMaterial
  {
    public enum EFlags
    {
      None,
      Inactive = 0x01
    };

    /// <summary>
    /// Built once by GetDB, which registers the ItemsLoaded handler on this same instance that
    /// every static member reads through.
    /// </summary>
    private static readonly ConfigDb<Materials> Cfg = GetDB();

    private string mName;
    private string mFName;

    /// <summary>
    /// The raw materials of this material; after a load, the handler in GetDB sets each entry's
    /// _Matl back to this material.
    /// </summary>
    public readonly List<RawMaterial> RawMaterials = new List<RawMaterial>();

    public string BendMaterial;

    public float Density;

    private EMtlFlag mFlags;

    /// <summary>Data source names that map to this Material<para/>
    /// Use Material.Name normally</summary>
    private string[] mAltNames;

    ///<inheritdoc/>
    public string Name
    {
      get => mName;
      set => mName = value;
    }

    /// <summary>File name safe name, M.Name as default</summary>
    public string FName
    {
      // While mFName is blank, Name is returned instead, so ToString shows Name until a file name
      // is set.
      get => mFName.IsBlank() ? Name : mFName;
      set
      {
        mFName = value;
        // The file name is also added as an alternate name, once, using a case-insensitive check,
        // so Find resolves it. Going through the AltNames setter keeps the name cache in step. A
        // null AltNames also passes this check.
        if(AltNames?.Contains(value, StringComparer.OrdinalIgnoreCase) != true)
          AltNames = AltNames.SConcat(value).ToArray();
      }
    }

    ///<inheritdoc/>
    public EMtlFlag Flags
    {
      get => mFlags;
      set {
        // Only bits inside EMtlFlag.MTL_MASK are kept, and any other bits are dropped without
        // notice.
        var flags = value & EMtlFlag.MTL_MASK;
        if(mFlags == flags)
          return;
        mFlags = flags;
      }
    }

    /// <summary>Data source name override (e.g. EML), can be null<para/>
    /// Use Material.Name normally</summary>
    public string[] AltNames
    {
      get => mAltNames;
      set
      {
        // When the cache exists, the old alternate names are removed and the new ones are mapped
        // to this material under its lock. When it is null, nothing is done here because Find
        // later rebuilds it from AltNames.
        if(sMatlByName != null)
          lock(sMatlByName) // Synchronized
          {
            mAltNames?.ForEach(x => sMatlByName.Remove(x));
            value?.ForEach(x => sMatlByName[x] = this);
          }

        mAltNames = value;
      }
    }

    internal void AddRawMaterial(RawMaterial rm)
    {
      // The static RawMaterial.Add runs first, so the permission check and the cache update happen
      // before the entry joins this list.
      RawMaterial.Add(rm); // First for cache and Vault check
      RawMaterials.Add(rm);
    }
    /// <summary>
    /// Returns true only when Find matches neither a Name nor an alternate name; the new material
    /// then has just its name set.
    /// </summary>
    public static bool AddMaterial(string mtlName)
    {
      var s = false;
      if(Material.Find(mtlName) == null)
      {
        Material.Add(new Material { Name = mtlName });
        s = true;
      }
      return s;
    }

    /// <summary>
    /// On success the whole raw material cache is cleared, because the removed entry and its
    /// alternate names would otherwise still resolve through RawMaterial.Find.
    /// </summary>
    internal bool Remove(RawMaterial rm)
    {
      Vault.AssertPermissions(EFactoryData.Material);
      if(RawMaterials.Remove(rm))
      {
        RawMaterial.ResetCache();
        return true;
      }
      return false;
    }

    /// <inheritdoc/>
    public override string ToString() => FName;

    // Statics

    /// <summary>All known Materials</summary>
    public static IEnumerable<Material> All => GetAll();

    /// <summary>
    /// The load handler clears both name caches. It then points each loaded raw material's _Matl at
    /// its owner, so Matl works for every loaded entry.
    /// </summary>
    private static ConfigDb<Materials> GetDB()
    {
      var db = new ConfigDb<Materials>(EFactoryData.Material, true);
      db.ItemsLoaded += () =>
      {
        ResetCache();
        db.DB.All?.ForEach(x =>
        {
          x.RawMaterials?.ForEach(rm => rm._Matl = x);
        });
      };
      return db;
    }

    /// <summary>
    /// Setting the dictionary to null makes the next Material.Find rebuild it. The raw material
    /// cache is cleared as well, since it is built from the same lists.
    /// </summary>
    internal static void ResetCache()
    {
      if(sMatlByName != null)
        lock(sMatlByName) // Synchronized
          sMatlByName = null;

      RawMaterial.ResetCache();
    }

    /// <summary>
    /// When the config data exists, this returns the live list stored inside it, creating and
    /// storing an empty list if it is null, so Add, Delete and Reset change the stored data
    /// directly.
    /// </summary>
    internal static List<Material> GetAll()
    {
      //                                  region Default Data
      if(Cfg.DB == null)
      {
        var a36 = new Material { Name = "STEEL", Density = 7.85f };
        a36.AddRawMaterial(new RawMaterial(a36, "St37-10", 1.0f));
        return new List<Material>();
      }
      //                                  endregion
      return Cfg.DB.All ?? (Cfg.DB.All = new List<Material>());
    }

    /// <summary>Material ID for Material by Name</summary>
    [return: NotNull]
    public static int GetColorId(string name) => GetAll().FindIndex(x => x.Name.EqualsIC(name)) + 1;

    /// <summary>
    /// Reload the Material config file
    /// </summary>
    public static void Reload()
    {
      // The caches are reset afterwards so that no lookup returns objects from before the reload.
      Cfg.Reload();
      ResetCache();
    }

    public static void SaveAll()
    {
      Vault.AssertPermissions(EFactoryData.Material);
      Cfg.Save(true);
    }

    /// <summary>Clear all Materials</summary>
    public static void Reset()
    {
      // The list is cleared in place, so references already taken from GetAll or All see it empty.
      Cfg.DB.All?.Clear();
      ResetCache();
    }

    /// <summary>Add a Material to the known Materials</summary>
    public static void Add(Material m)
    {
      // If two materials share a name, this overwrites the cache entry, so Find returns the one
      // added last. When the cache is not built yet, the next Find includes the new material
      // anyway.
      Vault.AssertPermissions(EFactoryData.Material);
      GetAll().Add(m);
      if(sMatlByName != null)
      {
        sMatlByName[m.Name] = m;
        if(!m.AltNames.IsBlank())
          foreach(var a in m.AltNames)
            sMatlByName[a] = m;
      }
    }

    /// <summary>Machine CAM aware Material names</summary>
    public static List<string> MCAM { get => Cfg.DB.CAMMetals ?? (Cfg.DB.CAMMetals = new List<string>()); }
    /// <summary>
    /// Adds each name from metals that is not already present according to ContainsIC, and returns
    /// true if anything was added. When the list is blank, every name is taken as given, duplicates
    /// included. For example, cam {"STEEL"} with metals {"STEEL","ALU"} adds only "ALU" and returns
    /// true.
    /// </summary>
    internal static bool AddToCAM(IEnumerable<string> metals)
    {
      var added = false;
      var cam = MCAM;
      if(cam.IsBlank())
      {
        cam.AddRange(metals);
        added = true;
      }
      else
      {
        metals.Where(x => !cam.ContainsIC(x)).ForEach(x =>
        {
          cam.Add(x);
          added = true;
        });
      }
      return added;
    }

    /// <summary>
    /// Returns false while the material is in use or when sheet editing cannot start. Sheets and
    /// entries of Remnant.AllRemnants with this material name are deleted before the material
    /// leaves the list. If the material was not in the list, it returns false after those
    /// deletions.
    /// </summary>
    public static bool Delete(Material mtl)
    {
      if(mtl.IsInUse())
        return false;
      if(!Sheet.StartEditing())
        return false;
      var affected = Sheet.All.Where(x => x.Material == mtl.Name).ToList();
      affected.AddRange(Remnant.AllRemnants.Where(x => x.Material == mtl.Name).ToList());
      Sheet.Delete(affected);
      if(!GetAll().Remove(mtl))
        return false;

      SaveAll();
      ResetCache();
      return true;
    }

    /// <summary>
    /// Maps Name and every alternate name to its Material; null means the map is not built.
    /// </summary>
    private static Dictionary<string, Material> sMatlByName;
    /// <summary>Find Material by Name</summary>
    /// <param name="name">Material name or alt string</param>
    /// <returns>null if not found</returns>
    public static Material Find(string name)
    {
      // While no materials exist, every name gives null and the cache is not built.
      if(GetAll().IsBlank())
        return null;

      if(sMatlByName == null)
      {
        // When two materials share a name or alternate name, the later one in the list wins.
        sMatlByName = new Dictionary<string, Material>(StringComparer.OrdinalIgnoreCase);
        foreach(var m in All)
        {
          sMatlByName[m.Name] = m;
          if(!m.AltNames.IsBlank())
            foreach(var a in m.AltNames)
              sMatlByName[a] = m;
        }
      }

      sMatlByName.TryGetValue(name, out Material matl);
      return matl;
    }

    /// <summary>Find <see cref="RawMaterial"/> by thickness</summary>
    /// <param name="thk">thickness</param>
    /// <param name="rm">raw material name (optional)</param>
    /// <returns>Matching <see cref="RawMaterial"/> or null</returns>
    public RawMaterial FindRaw(float thk, string rm = "")
      => FindRaw(thk, rm, EFilm.None, ETreatment.None, ESurface.Std);

    /// <summary>Find <see cref="RawMaterial"/> by thickness etc]<para/>
    /// If film, treatment or surface is "any" (0) an exact thickness RawMaterial will be returned if available</summary>
    public RawMaterial FindRaw(float thk, EFilm film, ETreatment treatment, ESurface surface)
      => FindRaw(thk, "", film, treatment, surface);

    /// <summary>Find <see cref="RawMaterial"/> by thickness etc]<para/>
    /// If film, treatment or surface is "any" (0) an exact thickness RawMaterial will be returned if available</summary>
    private RawMaterial FindRaw(float thk, string rm, EFilm film, ETreatment treatment, ESurface surface)
    {
      // Keeps only entries whose thickness passes EqThk, nearest first, then filters by each
      // criterion that differs from its default (blank name, None, Std) and returns the first
      // entry left or null. For example, with thk 2.0 and entries at 1.98 and 2.01 that both pass
      // EqThk, 2.01 comes first because 0.01 is less than 0.02.
      IEnumerable<RawMaterial> min = RawMaterials
        .Where(x => x.Thickness.EqThk(thk))
        .OrderBy(x => Math.Abs(thk - x.Thickness))
        ;
      if(!rm.IsBlank())
        min = min.Where(x => x.Name.EqualsIC(rm));
      if(film != EFilm.None)
        min = min.Where(x => x.Film == film);
      if(treatment != ETreatment.None)
        min = min.Where(x => x.Treatment == treatment);
      if(surface != ESurface.Std)
        min = min.Where(x => x.Surface == surface);
      return min.FirstOrDefault();
    }

    /// <summary>Find raw by Name for HandlerMetal</summary>
    public RawMaterial FindRaw(string rm) => RawMaterials.FirstOrDefault(x => x.Name.EqualsIC(rm));

    public static string ExportSchema
      => "Name=[BendMaterial],[Density],[FName]";
  }

  /// <summary>
  /// Material Raw Material, for thickness, OEM specific Name, etc. of a Material
  /// </summary>
  public class RawMaterial : IMaterial, ISheafSite, ISheafEditFilter
  {
    /// <summary>
    /// Used when deserializing; _Matl stays null until Material's load handler sets it.
    /// </summary>
    private RawMaterial(){}// for deserialize

    public RawMaterial(Material matl) : this(matl, null, 0.0f)
    { }

    /// <summary>
    /// This does not add the entry to matl.RawMaterials; AddRawMaterial does that.
    /// </summary>
    public RawMaterial(Material matl, string name, float thickness)
    {
      mName = name;
      Thickness = thickness;
      _Matl = matl;
    }

    private string mName;
    private string mFName;

    public float Thickness;

    /// <summary>Data source names that map to this Raw Material<para/>
    /// Use RawMaterial.Name normally</summary>
    private string[] mAltNames;

    /// <summary>
    /// Link back to the owning Material, set by the constructors and by the load handler, and read
    /// through Matl.
    /// </summary>
    internal Material _Matl;

    public EFilm Film;
    public ETreatment Treatment;
    public ESurface Surface;

    private EMtlFlag mFlags;

    ///<inheritdoc/>
    public string Name
    {
      get => mName;
      set => mName = value;
    }

    /// <summary>File name safe name, M.Name as default</summary>
    public string FName
    {
      get => mFName.IsBlank() ? Name : mFName;
      set => mFName = value;
    }

    public string[] AltNames
    {
      get => mAltNames;
      set
      {
        // Same rule as in Material: an existing cache is updated under its lock, and a null cache
        // is left to be rebuilt by Find.
        if(sByName != null)
          lock(sByName) // Synchronized
          {
            mAltNames?.ForEach(x => sByName.Remove(x));
            value?.ForEach(x => sByName[x] = this);
          }

        mAltNames = value;
      }
    }

    /// <inheritdoc/>
    public Material Matl => _Matl;

    /// <inheritdoc/>
    public EMtlFlag Flags
    {
      get => mFlags;
      set
      {
        // Only bits inside EMtlFlag.RM_MASK are kept.
        var flags = value & EMtlFlag.RM_MASK;
        if(mFlags == flags)
          return;
        mFlags = flags;
      }
    }

    /// <summary>CAM settings for this RawMaterial</summary>
    public MaterialSettings Settings
    {
      get {
        // Each read creates new settings. A set NoSheetSlice flag is moved into the CAM part and
        // cleared here, so only the first read after it is set carries it over.
        var ms = new MaterialSettings(this);
        if(mFlags.HasFlag(EMtlFlag.NoSheetSlice))
        {
          ms.CAM.NoSheetSlice = true;
          mFlags &= ~EMtlFlag.NoSheetSlice;
        }
        return ms;
      }
    }

    #region ISheafSite

    public string SHName => "RawMaterial";

    Dictionary<SH, object> mSHDict;
    public Dictionary<SH, object> SHDict { get => mSHDict; set => mSHDict = value; }

    public ISheafSite SHParent => PX.Settings.Site;

    public bool IsSHValid(SH sh)
      => sh == SH.RawMaterial || sh == SH.SheafSettings || sh == SH.RMCustomization || sh == SH.BendCalculation || sh == SH.BendCorrection;

    #endregion

    /// <summary>How to export a list of this type (use with ToS())</summary>
    public static string ExportSchema => "Thickness,[Name]=[Film],[Treatment],[Surface]";
    /// <summary>A line of this element to match ExportSchema</summary>
    public string ToS(EUnit unit = EUnit.Inch, int decimals = -1)
    {
      // Produces "thickness[,name][=film,treatment,surface]" in the given unit. The part after "="
      // appears only when an option differs from its default, and then it always has three fields.
      // For example, thickness t, name A and only treatment T set give "t,A=,T,Std".
      var dim = Thickness.ToUnit(unit, decimals);
      var dims = dim.ToString();
      if(!Name.IsBlank())
        dims = $"{dim},{Name}";
      var f = "";
      if(Film != EFilm.None || Treatment != ETreatment.None || Surface != ESurface.Std)
      {
        f += Film == EFilm.None ? "" : Film.ToString();
        f += "," + (Treatment == ETreatment.None ? "" : Treatment.ToString());
        f += "," + Surface.ToString();
      }
      if(!f.IsBlank())
        dims += "=" + f;
      return dims;
    }

    /// <summary>
    /// Held while a new name cache is created and filled.
    /// </summary>
    private static object _NewCacheLock = new object();
    private static Dictionary<string, RawMaterial> sByName;
    /// <summary>Find RawMaterial by name</summary>
    /// <param name="name">RawMaterial name or alt string</param>
    /// <returns>null if not found</returns>
    public static RawMaterial Find(string name)
    {
      // A blank name returns null before any cache work is done.
      if(name.IsBlank())
        return null;

      var all = Material.GetAll();
      if(sByName == null)
        lock(_NewCacheLock)
          lock((sByName = new Dictionary<string, RawMaterial>(StringComparer.OrdinalIgnoreCase)))
          {
            // The cache is filled from the raw materials of every material, with Name first and
            // then the alternate names; a later entry overwrites an earlier one with the same key.
            foreach(var m in all)
              foreach(var rm in m.RawMaterials)
              {
                sByName[rm.Name] = rm;
                if(rm.AltNames != null)
                  foreach(var a in rm.AltNames)
                    sByName[a] = rm;
              }
          }

      lock(sByName)
      {
        RawMaterial r;
        sByName.TryGetValue(name, out r);
        return r;
      }
    }

    /// <summary>
    /// Returns false when the material is unknown or a matching entry exists. With a positive
    /// thickness, a match needs the same thickness (by EqThk) and, if rmName is not blank, the same
    /// name; otherwise only the name is compared. Film, treatment and surface are applied only to a
    /// newly created entry.
    /// </summary>
    public static bool AddRawMaterial(string mtlName, string rmName, float rmThickness, EFilm film, ETreatment treatment, ESurface surface)
    {
      var added = false;

      var matl = Material.Find(mtlName);
      if(matl == null)
        return false;

      var rm = rmThickness > 0 ? matl.FindRaw(rmThickness, rmName) : matl.FindRaw(rmName);
      if(rm == null)
      {
        rm = new RawMaterial(matl, rmName, rmThickness) { Film = film, Treatment = treatment, Surface = surface };
        matl.AddRawMaterial(rm);
        added = true;
      }

      return added;
    }

    public static bool Delete(RawMaterial rm)
    {
      Vault.AssertPermissions(EFactoryData.Material);

      bool s;
      // A raw material whose name is not in the cache returns false here without any change.
      if((rm = Find(rm.Name)) == null) // Resolve Edit and New pointers
        return false;
      if(rm.IsInUse())
        return false;
      if(!Sheet.StartEditing())
        return false;
      var affected = Sheet.All.Where(x => x.RM == rm.Name).ToList();
      affected.AddRange(Remnant.AllRemnants.Where(x => x.Material == rm.Name).ToList());
      s = Sheet.Delete(affected);
      // The result is true if the sheet deletion reported true or if the entry left its material's
      // list; data is saved only in the second case.
      if(rm.Matl?.Remove(rm) == true)
      {
        Material.SaveAll();
        s = true;
      }
      return s;
    }

    internal static void ResetCache()
    {
      if(sByName != null)
        lock(sByName) // Synchronized
          sByName = null;
    }

    /// <summary>
    /// A null rm returns before the permission check. Only an already built cache is updated, with
    /// the alternate names written first and Name written last.
    /// </summary>
    internal static void Add(RawMaterial rm)
    {
      if(rm == null)
        return;
      Vault.AssertPermissions(EFactoryData.Material);
      var names = (rm.AltNames ?? Array.Empty<string>()).Concat(new[] { rm.Name });
      if(sByName != null)
        lock(sByName) // Synchronized
          if(!names.IsBlank())
            foreach(var name in names)
              sByName[name] = rm;
    }

    public override string ToString() => FName;
  }
}
