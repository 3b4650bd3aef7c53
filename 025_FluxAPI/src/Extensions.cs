namespace Flux.API {
  static class Extensions {
    /// <summary>
    /// Thin forwarder to Array.IndexOf; returns -1 when the item is not found.
    /// </summary>
    public static int IndexOf<T>(T[] array, T obj) => Array.IndexOf(array, obj);

    /// <summary>
    /// The number as text, without grouping and independent of the culture.
    /// </summary>
    public static string ToS(this int n) => n.ToString(System.Globalization.CultureInfo.InvariantCulture);
  }
}
