/*
 * Wraps a scrap cut whose AppLength and GridSize read and write ScrapGridAppLength and
 * ScrapGridSize on the cut's settings; Wrap keeps null as null.
 */
namespace Flux.API
{
  public class ScrapCut : LaserPathCut
  {
    internal readonly Flux.ScrapCut Q4;

    public float AppLength
    {
      get => Q4.Settings.ScrapGridAppLength;
      set => Q4.Settings.ScrapGridAppLength = value;
    }
    public float GridSize
    {
      get => Q4.Settings.ScrapGridSize;
      set => Q4.Settings.ScrapGridSize = value;
    }

    protected internal ScrapCut(Flux.ScrapCut q) : base(q) => Q4 = q;

    internal static new ScrapCut Wrap(Flux.ScrapCut q) => q == null ? null : new ScrapCut(q);

    public override string ToString() => Q4.ToString();
    public override int GetHashCode() => Q4.GetHashCode();
    public override bool Equals(object obj) => obj is ScrapCut q && q.Q.Equals(Q);
  }
}
