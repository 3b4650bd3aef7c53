/*
 * Small lookups for part file names and for the cut page that a machine uses.
 */
using Dradetor;

using static Dradetor.PX;

namespace Dradetor.API {
/// <summary>Utility functions</summary>
public class Util {

public static (string Name, string Extn) GetPartnameAndExtn(string filepath) => DB.GetPartNameAndExtn(filepath);

public static string GetLTTPageName(int macID, string rawmaterial) {
  // A machine id that is not a cut machine gives an empty string; a missing page entry gives null.
  if(CutMachine.Get(macID).IsNull()) return "";
  var rm = Dradetor.RawMaterial.Find(rawmaterial);
  return PageMap.GetFor(macID)?.Find(rm.Matl.Name)?.Find(rm.Thickness, rm.Name)?.Page.Desc;
}

} // Util
} // Dradetor.API
