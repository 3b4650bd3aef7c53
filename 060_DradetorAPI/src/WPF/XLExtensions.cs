/*
 * Translates a key using the SetXL table first, where later entries replace earlier ones, then
 * BA.Xlate, and finally the key itself.
 */
using System.Collections.Generic;
using Dradetor;

namespace Dradetor.API.WPF;

public static class XLExtensions
{
  private static readonly Dictionary<string, string> sXlations = [];

  public static void SetXL(this IDictionary<string, string> dict)
  {
    dict?.ForEach(x =>
    {
      sXlations[x.Key] = x.Value;
    });
  }
  
  public static string XL(this string key) =>
    sXlations.TryGetValue(key, out var value) ? value : BA.Xlate(key) ?? key;
}
