/*
 * Maps between a machine's material, thickness and raw-material names and the pages of its laser
 * book. Materials are identified by 1-based positions in Material.MCAM, and ids above MCAM's count
 * are treated as virtual and skipped. Lookups combine the per-machine PageMap table, which
 * SetPageMap saves or removes, with the page lists from PageRef.GetPages. MapPage turns a
 * raw-material name plus material and thickness into a page description, and LocateMaterial goes
 * the other way. GetCompatiblePages picks a page and lists the pages that share its material and
 * thickness.
 */
namespace Dradetor;

public static class LaserExtensions
{
    /// <summary>Test if a mc has at least one page for each matl (and any thk)</summary>
    public static bool HasAllPages(this LaserBook db, int idMC, IEnumerable<(string Name, float Thickness)> mtls)
    {
        // Entries are grouped by Material and thickness, and the Material is used as a 1-based
        // index into db.Materials.
        var pages = PageRef.GetPages(idMC)
            .Select(x => (x.Material, x.Thickness))
            .Distinct()
            .Select(pair => (Mtl: db.Materials[pair.Material - 1], pair.Thickness));
        
        // Each requested name and thickness must match some page, with the name compared
        // case-insensitively and the thickness compared by EQ; an empty mtls gives true.
        return mtls.All(x => pages.Any(y => y.Mtl.EqualsIC(x.Name) && y.Thickness.EQ(x.Thickness)));
    }

    /// <summary>Set and Save tables</summary>
    public static void SetPageMap(this PageMap? map, int mcid)
    {
        // A null map deletes the stored table for the machine instead of saving an empty one.
        if (map == null) PageMap.Remove(mcid);
        else map.SaveFor(mcid);
    }
    
    public static bool MapPage(this Machine mac, ref string mtl, ref float thk, ref string? page)
    {
        // page is cleared before the laser check, so a non-laser machine returns false with page
        // null.
        page = null;
        if (!mac.IsLaser()) return false;
        return MapPage(mac.ID, ref mtl, ref thk, ref page);
    }

    public static bool MapPage(this Machine mac, string mtl, float thk, string rm, out string? page)
    {
        page = null;
        if (!mac.IsLaser()) return false;
        // The raw-material name travels in the page argument; the int overload reads it from there
        // before clearing it.
        page = rm;  // mirror
        return MapPage(mac.ID, ref mtl, ref thk, ref page);
    }

    /// <summary>Page lookup for matl/thk from hardware RM</summary>
    public static bool MapPage(int idMC, ref string mtl, ref float thk, ref string? page)
    {
        // rm keeps the incoming page value, which callers use to pass the raw-material name.
        var rm = page;
        page = null;
        
        var map = PageMap.GetFor(idMC);
        if (map == null) return false;

        var m = map.Find(mtl);
        // A material id beyond MCAM's count is virtual, so nothing is mapped and mtl is left
        // unchanged.
        if (m?.Page.Material > Material.MCAM.Count)  // skip virtual
            return false;

        var idMetal = m?.Page.Material ?? 0;
        // mtl is rewritten to its MCAM name here, even if the thickness lookup below then fails.
        if (m is { Page.Material: > 0 }) 
            mtl = Material.MCAM[idMetal - 1];

        m = m?.Find(thk, rm);
        // A virtual thickness entry returns true but leaves page null.
        if (m?.Page.Material > Material.MCAM.Count)  // skip virtual
            return true;

        // As a fallback, the unique cached page with the same material and an EqThk thickness is
        // accepted; zero or several candidates give false.
        if (m == null)
        {
            if (idMetal > 0)
            {
                var qt = thk;
                var pages = PageRef.GetPages(idMC, true)
                    .Where(x => x.Material == idMetal && x.Thickness.EqThk(qt));
                if (pages.Count() == 1)
                {
                    page = pages.First().Desc;
                    return true;
                }
            }
            return false;
        }

        if (m.Page.Material > 0) 
            mtl = Material.MCAM[m.Page.Material - 1];
        // On success, all three ref arguments take the entry's values.
        thk = m.Page.Thickness;
        page = m.Page.Desc;
        return true;
    }

    public static bool LocateMaterial(this CutMachine mac, (string mtl, float thk, string? page) page, out string? rm)
    {
        rm = null;
        if (!mac.IsLaser()) return false;
        
        int idMC = mac.ID;

        var pm = PageMap.GetFor(idMC);
        if (pm == null) return false;

        // IndexOf gives -1 for an unknown name, which becomes 0 and is rejected.
        int mcamid = Material.MCAM.IndexOf(page.mtl) + 1;
        if (mcamid <= 0) return false;

        IEnumerable<PageRef> pages = PageRef.GetPages(idMC, true);
        if (pages.IsBlank()) return false;

        pages = pages.Where(x => x.Material == mcamid && x.Thickness.EqThk(page.thk));

        // Prefers the page whose Desc equals the requested page, then the first page of that
        // material and thickness; PageRef is a struct, so an empty match has ID 0.
        var pref = pages.FirstOrDefault(x => page.page.IsBlank() || x.Desc == page.page);
        if (pref.ID == 0 && !page.page.IsBlank()) pref = pages.FirstOrDefault();
        if (pref.ID == 0) return false;

        var found = pm.Find(pref);
        // Only a single map entry for the page yields an RM; several entries give false.
        if (found.Count() == 1) 
        {
            rm = found.First().RM;
            return true;
        }

        return false;
    }

    internal static IEnumerable<PageRef> GetCompatiblePages(this RawMaterial rm, int idMC, out PageRef defaultPage) =>
        GetCompatiblePages(rm, idMC, null, out defaultPage);

    internal static IEnumerable<PageRef> GetCompatiblePages(this RawMaterial rm, int idMC, string pagename) =>
        GetCompatiblePages(rm, idMC, pagename, out _);

    private static IEnumerable<PageRef> GetCompatiblePages(RawMaterial rm, int idMC, string? pagename, out PageRef defaultPage)
    {
        defaultPage = PageRef.Nil;
        if (rm == null) return Array.Empty<PageRef>();

        var pages = PageRef.GetPages(idMC);

        // With no page name given, MapPage derives one from the RM's material, thickness and name;
        // its changes to mtl and thk are discarded.
        if (pagename.IsBlank())
        {
            // Look up by name alone
            string mtl = rm.Matl.Name;
            float thk = rm.Thickness;
            pagename = rm.Name;
            MapPage(idMC, ref mtl, ref thk, ref pagename);
        }

        // match by default, or by pagename
        var pref = pagename.IsBlank()
            ? pages.FirstOrDefault(x => x.DefaultRM == rm.Name)
            : pages.FirstOrDefault(x => x.Desc == pagename);

        // defaultPage receives the chosen page; ID 0 means no page matched, and the list is
        // emptied and returned.
        if ((defaultPage = pref).ID == 0)
        {
            pages.Clear();
            return pages;
        }

        // Iterates backwards so RemoveAt doesn't shift entries not yet visited; only pages with
        // pref's material and thickness survive.
        for (int i = pages.Count - 1; i >= 0; --i)
        {
            var p = pages[i];
            if (p.ID == pref.ID) continue;  // Keep suggested default
            if (pref.Material != p.Material || !(pref.Thickness.EqThk(p.Thickness)))
                pages.RemoveAt(i);
        }
        return pages;
    }

    /// <summary>Try to get a baked mtl/thk/page name combo</summary>
    public static bool GetValues(this PageRef page, out string? mtl, out float thk, out string? pagename)
    {
        mtl = null!;
        thk = page.Thickness;
        pagename = page.Desc;
        // Material ids outside 1..MCAM.Count give false, although thk and pagename are already
        // filled.
        if (page.Material <= 0 || page.Material > Material.MCAM.Count) return false;
        mtl = Material.MCAM[page.Material - 1];
        return true;
    }
}
