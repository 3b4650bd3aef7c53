/*
 * Base wrapper for laser steps that follow a path, adding the cut condition, path length and
 * source polyline. Wrap dispatches to the wrapper for the concrete internal type and throws for
 * any type it does not map.
 */
namespace Flux.API
{
  public class LaserPathCut : LaserStep
  {
    internal readonly Flux.LaserPathCut Q3;

    // Link to laser condition (aka process parameters).
    public LaserCondition CutCondition
    {
      get => LaserCondition.Wrap(Q3.CC);
      // Only the condition's Id is stored, so the getter afterwards returns whatever condition the
      // internal cut resolves for that Id; a null value throws.
      set => Q3.CCId = value.Id;
    }

    protected internal LaserPathCut(Flux.LaserPathCut q) : base(q) => Q3 = q;

    /// <summary>
    /// Types are tested in the order StitchCut, ScrapCut, SliceCut, TraceCut, and the first match
    /// wins.
    /// </summary>
    internal static LaserPathCut Wrap(Flux.LaserPathCut q) => q == null ? null :
      q is Flux.StitchCut wjc ? StitchCut.Wrap(wjc) : q is Flux.ScrapCut scr ? ScrapCut.Wrap(scr) :
      q is Flux.SliceCut slc ? SliceCut.Wrap(slc) : q is Flux.TraceCut trc ? TraceCut.Wrap(trc) :
      throw new Exception("Unmapped type " + q.GetType().FullName);

    public override string ToString() => Q3.ToString();
    public override int GetHashCode() => Q3.GetHashCode();
    public override bool Equals(object obj) => obj is LaserPathCut q && q.Q.Equals(Q);

    // Projected length along X,Y of this path.
    public double CutLength => Q3.CutLength;
    public E2Pline EntityPline => E2Pline.Wrap(Q3.EntityPline);
  }
}
