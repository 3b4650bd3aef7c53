/*
 * Exposes a part's descriptive data as editable settings. Comments pass straight through to the
 * PartInfo object, while identifiers and enum choices are stored as strings in its dictionary. The
 * constructor takes the part from the site directly, or from a Tech site's Owner.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Metadata.Ecma335;
namespace Flux;
public class PartInfoSettings : Sheaf
{
  private PartInfo mInfo;
  private Dictionary<string,string>? mDict;

  public PartInfoSettings(ISheafSite site) : base(site)
  {
    Part? part = site as Part;

    if(part == null) {
      if( site is Tech tech)
        part = tech.Owner;
    }

    // When no part is found, a PartInfo on a new Part is used, so the properties still work but
    // edit that new object.
    mInfo = part?.Info ?? new PartInfo(new Part());
    mDict = mInfo.Dict;
  }

  [GroupNom(820)]
  [Wide]
  [MultiLine]
  public string Comments
  {
    get => mInfo.Comments;
    set => mInfo.Comments = value;
  }

  public string PartID
  {
    // PartID is stored under the key DwgNumber, not PartID.
    get => mDict.SafeGet("DwgNumber");
    set => mDict["DwgNumber"] = value;
  }

  public string Customer
  {
    get => mDict.SafeGet("Customer");
    set => mDict["Customer"] = value;
  }

  public string Author
  {
    get => mDict.SafeGet("Author");
    set => mDict["Author"] = value;
  }

  public string JobNumber
  {
    get => mDict.SafeGet("JobNumber");
    set => mDict["JobNumber"] = value;
  }

  public string Tags
  {
    // Only Tags maps a null from SafeGet to an empty string.
    get => mDict.SafeGet("Tags") ?? "";
    set => mDict["Tags"] = value;
  }

  [GroupNom(821)]
  public ESurface Surface
  {
    get
    {
      // A missing key, or text that does not parse as ESurface, yields Std. The setter stores the
      // enum name, which this parse reads back. Film, Treatment and Grain follow the same pattern
      // with None as the fallback.
      if(mDict.TryGetValue("Surface", out string? s) && Enum.TryParse(s, out ESurface state))
        return state;
      return ESurface.Std;
    }
    set => mDict["Surface"] = value.ToString();
  }

  public EFilm Film
  {
    get
    {
      if(mDict.TryGetValue("Film", out string? s) && Enum.TryParse(s, out EFilm state))
        return state;
      return EFilm.None;
    }
    set => mDict["Film"] = value.ToString();
  }

  public ETreatment Treatment
  {
    get
    {
      if(mDict.TryGetValue("Treatment", out string? s) && Enum.TryParse(s, out ETreatment state))
        return state;
      return ETreatment.None;
    }
    set => mDict["Treatment"] = value.ToString();
  }

  public EGrain Grain
  {
    get
    {
      if(mDict.TryGetValue("Grain", out string? s) && Enum.TryParse(s, out EGrain state))
        return state;
      return EGrain.None;
    }
    set => mDict["Grain"] = value.ToString();
  }
}
