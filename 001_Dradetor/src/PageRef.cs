/*
 * PageRef identifies a laser book page by its 1-based MCAM material id, thickness, description and
 * API id, plus an optional default raw-material name. GetPages builds a per-machine list from one
 * of two sources: a pages.txt file for MCAM machines, or the FX laser book otherwise. Both paths
 * store the result in PageCache, keyed by machine id and configuration revision. Cached calls
 * reuse a list only while that revision still matches.
 */
namespace Dradetor;

/// <summary>A book page reference</summary>
/// <remarks>Cache is stored per-machine</remarks>
public struct PageRef
{
    /// <summary>Empty page ref</summary>
    public static readonly PageRef Nil;

    /// <summary>Mcam ID; 1-based index</summary>
    public int Material;
    /// <summary>Sheet thickness</summary>
    public float Thickness;
    /// <summary>Page Description</summary>
    public string Desc;
    /// <summary>API ID</summary>
    public int ID;
    /// <summary>Associated default raw material name, if any</summary>
    internal string DefaultRM;

    /// <summary>Ref from part data</summary>
    public PageRef(int mtlid, float thk, string desc, int id) =>
        (Material, Thickness, Desc, ID, DefaultRM) = (mtlid, thk, desc, id, null);

    /// <summary>Ref from API book data</summary>
    public PageRef(LaserBook.PageData data) :
        this(data.Material, data.Thickness / 10000f, data.Desc, data.ID) {}

    /// <summary>Display, for debugger</summary>
    public override string ToString() => $"{Material},{Thickness}: {Desc} ({DefaultRM})";

    /// <summary>Pages for machine</summary>
    public static List<PageRef> GetPages(int idMC, bool cached = false)
    {
        // Non-MCAM machines take their pages from the FX book instead of a file.
        if (!Machine.Get(idMC).IsMCAM) return GetFXPages(idMC, cached);

        var path = $"Machine/{idMC}/pages.txt";  // MCAM format file
        var uri = $"home:{path}";
        // rv is the revision the cache entry is checked against.
        Config.SyncLocal(out var rv, uri);

        // Only cached calls consult the cache; uncached calls rebuild the list and overwrite the
        // cache entry.
        var pages = cached ? PageCache.Get(idMC, rv) : null;
        if (pages != null) return pages;
        pages = new ();
        
        // The home: copy is preferred, then the mcam: location; if neither opens, an empty list is
        // returned without being cached.
        using var stream = PX.OpenRead(uri) ?? PX.OpenRead($"mcam:{path}");
        if (stream == null) return pages;
        
        foreach (var p in stream.ReadAllLines())
        {
            // Each line holds material id, thickness, a quoted description and page ID; the
            // description is taken between its quotes, so it may contain spaces.
            var x = p.Split();
            var q0 = p.IndexOf('"');
            var q1 = p.LastIndexOf('"');
            var desc = q1 > q0 ? p.Substring(q0 + 1, q1 - q0 - 1) : x[2].Trim('"');
            var id = q1 > q0 ? p.Substring(q1 + 1).Trim() : x[3];
            pages.Add(new (int.Parse(x[0]), float.Parse(x[1]), desc, int.Parse(id)));
        }
        PageCache.Set(idMC, rv, pages);
        return pages;
    }

    // FX Pages
    static List<PageRef> GetFXPages(int idMC, bool cached = false)
    {
        var matls = Dradetor.Material.MCAM;  // list of mtl names
        FX.SyncLocal(out var rv);

        var pages = cached ? PageCache.Get(idMC, rv) : null;
        if (pages != null) return pages;
        pages = new ();

        var mc = Flux.API.CutMachine.Get(idMC);
        if (mc == null) return pages;

        var db = mc.LaserDB;
        var all = db.AllowedPages;
        var outdated = false;
        foreach (var p in all)
        {
            // A book material unknown to MCAM is appended, giving it id Count+1, and the list is
            // saved further down.
            var midx = matls.IndexOf(p.MatrlName);
            if (midx == -1)
            {
                midx = matls.Count;
                matls.Add(p.MatrlName);
                outdated = true;
            }
            pages.Add(new () { ID = p.ID, Material = midx+1, Thickness = p.Thickness, Desc = p.Name });
        }

        var mats = Dradetor.Material.GetAll();
        foreach (var mat in mats)
        {
            // The FX material is looked up by bend material, then by name; a name-only match
            // counts only if that name is among its AltNames.
            var fm = Flux.API.Material.Find(mat.BendMaterial);
            if (fm == null) fm = Flux.API.Material.Find(mat.Name);
            if (mat.BendMaterial.IsBlank() && fm != null && !fm.AltNames.Any(x => x.EqualsIC(mat.Name))) fm = null;
            if (fm == null) continue;

            foreach (var rm in mat.RawMaterials)
            {
                var page = db.GetDefaultPage(fm, rm.Thickness, EntityUtils.ToFX(rm.Film), EntityUtils.ToFX(rm.Treatment));
                if (page == null)
                {
                    // With no default page, plain stock is skipped; a filmed or treated one
                    // accepts the best page only if its thickness matches.
                    if (rm.Film == EFilm.None && rm.Treatment == ETreatment.None) continue;

                    page = db.GetBestPage(fm, rm.Thickness, EntityUtils.ToFX(rm.Film), EntityUtils.ToFX(rm.Treatment));
                    if (!page!.Thickness.EqThk(rm.Thickness)) page = null;
                    if (page == null) continue;
                }

                var pdx = pages.IndexOf(x => x.ID == page.ID);
                if (pdx < 0) continue;

                var pref = pages[pdx];
                // The first raw material to claim a page keeps it; the struct copy must be written
                // back for the change to persist.
                if (pref.DefaultRM.IsBlank())
                {
                    pref.DefaultRM = rm.Name;
                    pages[pdx] = pref;
                }
            }
        }

        if (outdated) Dradetor.Material.SaveAll();

        PageCache.Set(idMC, rv, pages);
        return pages;
    }

    /// <summary>Computed page data</summary>
    internal record PageCache(ulong RV, List<PageRef> Pages)
    {
        static readonly Dictionary<int,PageCache> sCaches = new ();
        
        public static List<PageRef> Get(int idMC, ulong rvCfg)
        {
            // A missing entry or stale revision returns null, so the caller rebuilds.
            if (!sCaches.TryGetValue(idMC, out PageCache cache)) return null;
            if (cache.RV != rvCfg) return null;
            return cache.Pages;
        }
        
        public static void Set(int idMC, ulong rvCfg, List<PageRef> pages) =>
            sCaches[idMC] = new (rvCfg, pages);
    }
}
