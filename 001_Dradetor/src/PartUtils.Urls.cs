namespace Dradetor
{
  public static partial class PartUtils
  {
    /// <summary>The url of a part's FX content: "_.fx" for the base file, the machine's ID for the
    /// machine-specific file (the names Local.GetFile reads them back by).</summary>
    public static string FXUrl(this Document P, Machine mac = null) => mac == null ? "_.fx" : mac.ID.ToString();

    /// <summary>The status triple as the CSV text <see cref="Parse"/> reads back.</summary>
    public static string ToS(this (St S, S State, E Error) st) => $"{(short)st.S},{(short)st.State},{(short)st.Error}";

    /// <summary>The part's base FX file, loaded through the local cache.</summary>
    public static Flux.API.Part LoadFX(this Part P) => P.GetFPart();
  }
}
