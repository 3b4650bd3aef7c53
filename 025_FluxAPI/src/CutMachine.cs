/*
 * Wraps an internal Flux.CutMachine, kept in Q2 alongside the base Machine's Q. It exposes the
 * machine's laser database, its settings groups and its table stroke. Each settings property
 * builds a new wrapper over Q2.FullSettings. SaveSettings writes the whole FullSettings tree to
 * the machine's settings.curl file.
 */
namespace Flux.API
{
  public class CutMachine : Machine
  {
    internal readonly Flux.CutMachine Q2;

    /// <summary>
    /// Hides Machine.Get so callers receive the cut-specific wrapper; an id with no machine yields
    /// null.
    /// </summary>
    public static new CutMachine Get(int id)
    {
      var mc = Flux.CutMachine.Get(id);
      return mc == null ? null : Wrap(mc);
    }

    public static CutMachine Get(string id)
    {
      var mc = Flux.CutMachine.Get(id);
      return mc == null ? null : Wrap(mc);
    }

    /// <summary>Laser database for the machine.</summary>
    public LaserDBBook LaserDB => Q2.Cut == null ? null : new LaserDBBook(Flux.LaserDBBook.Get(Q2.Id));

    /// <summary>Configuration settings frequently used by outside clients, such as layout settings.</summary>
    public LayoutSettings SettingsLayout => new LayoutSettings(Q2.FullSettings.Cut.Layout);

    public CutCAMSettings SettingsCAM => new CutCAMSettings(Q2.FullSettings.Cut);

    public IOSettings SettingsIO => new IOSettings(Q2.FullSettings.IO);

    public Size2 Stroke => new Size2(Q2.Table.Stroke);

    public void ImportVulcanLaserDB(string laserDBFilepath)
    {
      // The using declaration keeps the stream open until the method returns, so the XML is fully
      // loaded before disposal.
      using var fs = BA.OpenRead(laserDBFilepath);
      {
        var vdb = new VulcanLaserDB(System.Xml.Linq.XElement.Load(fs));
        // Converts the parsed XML into a Flux laser database for this machine id and saves it.
        // Only then is the book for that id unloaded.
        vdb.ToFluxLaserDB(Q.Id).Save();
        Flux.LaserDBBook.Unload(Q.Id);
      }
    }

    public void SaveSettings()
    {
      // The writer is disposed before the stream, so its buffered text reaches the stream first.
      using (var stm = BA.OpenWrite("mc:" + Q.Id + "/settings.curl"))
        using (var wfr = new StreamWriter(stm))
          Q2.FullSettings.Save(wfr, true);
    }

    protected internal CutMachine(Flux.CutMachine q) : base(q) => Q2 = q;

    internal static new CutMachine Wrap(Flux.CutMachine q) => q == null ? null : new CutMachine(q);

    public override string ToString() => Q2.ToString();
    public override int GetHashCode() => Q2.GetHashCode();
    /// <summary>
    /// Equality is decided by the base wrapper's Q, not by Q2.
    /// </summary>
    public override bool Equals(object obj) => obj is CutMachine q && q.Q.Equals(Q);

    public string TechDesc => Q2.TechDesc;
  }
}
