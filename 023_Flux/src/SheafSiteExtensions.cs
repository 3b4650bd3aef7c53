/*
 * Adds key checks on an ISheafSite whose dictionary may be null, and a comparison of two settings
 * dictionaries by content.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows.Automation;
using System.Windows.Media.Media3D;

namespace Flux;
public static class SheafSiteExtensions
{
  public static bool ContainsKey( this ISheafSite site, SH key ) { return site.SHDict != null && site.SHDict.ContainsKey(key); }
  public static bool RemoveKey( this ISheafSite site, SH key ) { return site.SHDict != null && site.SHDict.Remove(key); }
  /// <summary>
  /// Null dictionaries count as empty, so null equals an empty dictionary. Matching counts plus
  /// every key found in the other with FX.Equal values means both hold the same keys and values.
  /// </summary>
  public static bool EQ(this Dictionary<SH, object?> dict, Dictionary<SH, object?> other) {
    if(dict == null) dict = new Dictionary<SH, object?>();
    if(other == null) other = new Dictionary<SH, object?>();
    if(dict.Count != other.Count)
      return false;

    foreach(SH sh in dict.Keys) {
      if(!other.TryGetValue(sh, out var obj))
        return false;
      if(!FX.Equal(obj, dict[sh]))
        return false;
    }

    return true;
  }
}
